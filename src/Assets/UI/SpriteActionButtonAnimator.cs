/*
 * Animates a Button with DOTween: pointer enter and exit and selection scale it up or back, and a
 * left-button press plays a short overshoot and settle while cross-fading from an idle image to a
 * pressed image. Release fades back and returns to the hover or base scale depending on whether it
 * is still hovered. Every scale is a multiple of the local scale captured at first initialization,
 * and every tween runs in unscaled time. Update watches the button's interactable state and resets
 * all visuals when it changes, dimming the idle image while disabled.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Adds a standard responsive scale treatment to a button using sprite swapping.
/// </summary>
[RequireComponent(typeof(Button))]
public sealed class SpriteActionButtonAnimator :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerUpHandler,
    ISelectHandler,
    IDeselectHandler
{
    [SerializeField] private Image _idleImage;
    [SerializeField] private Image _pressedImage;
    /// <summary>
    /// Multipliers of the base scale; with a base of 1 a hover reaches 1.06 and a press peaks at
    /// 1.10 and settles at 0.94.
    /// </summary>
    [SerializeField, Min(1f)] private float _hoverScale = 1.06f;
    [SerializeField, Min(1f)] private float _pressPeakScale = 1.10f;
    [SerializeField, Range(0.1f, 1f)] private float _pressScale = 0.94f;
    [SerializeField, Min(0f)] private float _hoverDuration = 0.12f;
    /// <summary>
    /// The press rises to the peak in half this time (0.04 s) and then settles over the full time
    /// (0.08 s), 0.12 s in total.
    /// </summary>
    [SerializeField, Min(0f)] private float _pressDuration = 0.08f;
    [SerializeField, Min(0f)] private float _spriteFadeDuration = 0.08f;
    [SerializeField, Range(0f, 1f)] private float _disabledAlpha = 0.5f;

    private Button _button;
    /// <summary>
    /// Captured once, so later resets return to the scale the object had at first initialization.
    /// </summary>
    private Vector3 _baseScale;
    private bool _isHovered;
    private bool _isPressed;
    private bool _wasInteractable;
    private Tween _scaleTween;
    private Tween _idleFadeTween;
    private Tween _pressedFadeTween;
    /// <summary>
    /// Initialize runs from both Awake and OnEnable; this flag keeps the base scale and button
    /// reference from being captured twice.
    /// </summary>
    private bool _initialized;

    private void Awake()
    {
        Initialize();
    }

    private void OnEnable()
    {
        Initialize();
        ResetVisuals();
    }

    private void Update()
    {
        // A missing Button counts as interactable.
        bool interactable = _button == null || _button.interactable;
        if (_wasInteractable == interactable)
        {
            return;
        }

        _wasInteractable = interactable;
        // Any change of interactable state drops hover and press and snaps scale and image alphas
        // to their resting values.
        ResetVisuals();
    }

    private void OnDisable()
    {
        // Without initialization there is no base scale to restore.
        if (!_initialized)
        {
            return;
        }

        KillTweens();
        _isHovered = false;
        _isPressed = false;
        transform.localScale = _baseScale;
        SetImageAlpha(_idleImage, _button != null && !_button.interactable ? _disabledAlpha : 1f);
        SetImageAlpha(_pressedImage, 0f);
    }

    private void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _button = GetComponent<Button>();
        _baseScale = transform.localScale;
        _wasInteractable = _button == null || _button.interactable;
        _initialized = true;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        SetHovered(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        SetHovered(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button starts a press, and only while the button is active and
        // interactable.
        if (!CanAnimate() || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        _isPressed = true;
        CrossFadeToPressed(true);
        // The press sequence replaces any running hover tween on the scale.
        _scaleTween?.Kill();
        _scaleTween = DOTween.Sequence()
            .SetUpdate(true)
            .Append(transform.DOScale(_baseScale * _pressPeakScale, _pressDuration * 0.5f)
                .SetEase(Ease.OutQuad))
            .Append(transform.DOScale(_baseScale * _pressScale, _pressDuration)
                .SetEase(Ease.InOutQuad));
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // A release with no matching press, such as one after pressing while disabled, changes
        // nothing.
        if (!_isPressed || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        _isPressed = false;
        CrossFadeToPressed(false);
        AnimateScale(_isHovered ? _hoverScale : 1f, _hoverDuration, Ease.OutBack);
    }

    public void OnSelect(BaseEventData eventData)
    {
        SetHovered(true);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        SetHovered(false);
    }

    private bool CanAnimate()
    {
        return isActiveAndEnabled && (_button == null || _button.interactable);
    }

    private void SetHovered(bool hovered)
    {
        // Hover is recorded only while the button can animate, so hovering a disabled button keeps
        // the base scale.
        _isHovered = hovered && CanAnimate();
        // While pressed, hover changes only update the flag; the release then picks the hover or
        // base scale.
        if (!_isPressed)
        {
            AnimateScale(_isHovered ? _hoverScale : 1f, _hoverDuration, Ease.OutQuad);
        }
    }

    private void AnimateScale(float multiplier, float duration, Ease ease)
    {
        _scaleTween?.Kill();
        _scaleTween = transform.DOScale(_baseScale * multiplier, duration)
            .SetEase(ease)
            .SetUpdate(true);
    }

    private void CrossFadeToPressed(bool pressed)
    {
        // Both fades are stopped first so an unfinished opposite fade cannot fight the new one.
        _idleFadeTween?.Kill();
        _pressedFadeTween?.Kill();
        if (_idleImage != null)
        {
            _idleFadeTween = _idleImage.DOFade(pressed ? 0f : 1f, _spriteFadeDuration)
                .SetUpdate(true);
        }

        if (_pressedImage != null)
        {
            _pressedFadeTween = _pressedImage.DOFade(pressed ? 1f : 0f, _spriteFadeDuration)
                .SetUpdate(true);
        }
    }

    private void ResetVisuals()
    {
        KillTweens();
        _isHovered = false;
        _isPressed = false;
        transform.localScale = _baseScale;
        SetImageAlpha(_idleImage, _button != null && !_button.interactable ? _disabledAlpha : 1f);
        SetImageAlpha(_pressedImage, 0f);
    }

    private void KillTweens()
    {
        _scaleTween?.Kill();
        _idleFadeTween?.Kill();
        _pressedFadeTween?.Kill();
    }

    private static void SetImageAlpha(Graphic graphic, float alpha)
    {
        if (graphic == null)
        {
            return;
        }

        // Only the alpha is replaced; the graphic's color channels are kept.
        Color color = graphic.color;
        color.a = alpha;
        graphic.color = color;
    }
}
