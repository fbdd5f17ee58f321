/*
 * Animates a button's visual target with DOTween on pointer events. Hover enlarges and lifts it, a
 * press shrinks it, and a release returns it to hover or rest scale. Every tween targets values
 * relative to the scale and anchored position captured in Awake and OnEnable, and disabling kills
 * the tweens and restores that captured state. The target defaults to the first TextMeshProUGUI
 * found on this object or its children (inactive ones included), else the button's own rect. The
 * label is also forced into non-wrapping, auto-sized text, and raycasts can optionally be narrowed
 * to the padded text bounds.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public sealed class UIButtonHoverAnimator : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ICanvasRaycastFilter
{
    [Header("Target")]
    [SerializeField] private RectTransform _target;

    [Header("Hover")]
    [SerializeField] private float _hoverScale = 1.08f;
    [SerializeField] private float _hoverOffsetY = 7f;
    [SerializeField] private float _duration = 0.18f;

    [Header("Press")]
    [SerializeField] private float _pressedScale = 0.98f;

    [Header("Interaction Area")]
    [SerializeField] private bool _limitRaycastToLabelBounds = false;
    [SerializeField] private Vector2 _labelHitPadding = new Vector2(12f, 8f);

    private Vector3 _initialScale;
    private Vector2 _initialPosition;
    private RectTransform _buttonRect;
    private TextMeshProUGUI _label;
    private bool _isHovered;

    private void Awake()
    {
        _buttonRect = transform as RectTransform;
        _label = GetComponentInChildren<TextMeshProUGUI>(true);
        ConfigureLabelLayout();

        if (_target == null)
            _target = FindLabelTarget();

        RememberInitialState();
    }

    private void OnEnable()
    {
        ConfigureLabelLayout();
        // Recaptures the rest state on each enable, after OnDisable has put the previous values
        // back, so a target resized while disabled becomes the new baseline.
        RememberInitialState();
    }

    private void OnDisable()
    {
        StopAnimations();
        if (_target == null)
            return;

        _target.localScale = _initialScale;
        _target.anchoredPosition = _initialPosition;
        _isHovered = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        AnimateTo(_hoverScale, _hoverOffsetY);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        AnimateTo(1f, 0f);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        AnimateScale(_pressedScale);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Uses the hover scale only if the pointer is still over the button, since OnPointerExit
        // clears the flag.
        AnimateScale(_isHovered ? _hoverScale : 1f);
    }

    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        if (!_limitRaycastToLabelBounds)
            return true;

        if (_buttonRect == null)
            _buttonRect = transform as RectTransform;

        if (_label == null)
            _label = GetComponentInChildren<TextMeshProUGUI>(true);

        if (_buttonRect == null || _label == null)
            return true;

        // A point that cannot be mapped into the label's local space rejects the hit.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_label.rectTransform, screenPoint, eventCamera, out Vector2 localPoint))
            return false;

        Bounds textBounds = _label.textBounds;
        // Empty or not-yet-laid-out text gives zero-size bounds, so the whole button rect is used
        // instead.
        if (textBounds.size.x <= Mathf.Epsilon || textBounds.size.y <= Mathf.Epsilon)
            return RectTransformUtility.RectangleContainsScreenPoint(_buttonRect, screenPoint, eventCamera);

        // For example, bounds with min (-50,-20) and size (100,40) plus padding (12,8) give a rect
        // from (-62,-28) of size 124x56.
        Rect labelHitRect = new Rect(
            textBounds.min.x - _labelHitPadding.x,
            textBounds.min.y - _labelHitPadding.y,
            textBounds.size.x + _labelHitPadding.x * 2f,
            textBounds.size.y + _labelHitPadding.y * 2f);

        return labelHitRect.Contains(localPoint);
    }

    private void AnimateTo(float scaleMultiplier, float offsetY)
    {
        if (_target == null)
            return;

        StopAnimations();
        // SetUpdate(true) runs the tweens on unscaled time, so they still play while
        // Time.timeScale is zero.
        _target.DOScale(_initialScale * scaleMultiplier, _duration)
            .SetEase(Ease.OutBack)
            .SetUpdate(true);

        _target.DOAnchorPos(_initialPosition + Vector2.up * offsetY, _duration)
            .SetEase(Ease.OutCubic)
            .SetUpdate(true);
    }

    private void AnimateScale(float scaleMultiplier)
    {
        if (_target == null)
            return;

        // Kills every tween on the target, including the lift, so a press during hover leaves the
        // position where it stopped.
        _target.DOKill();
        // A press runs at 65% of the hover duration, so 0.18 s becomes about 0.117 s.
        _target.DOScale(_initialScale * scaleMultiplier, _duration * 0.65f)
            .SetEase(Ease.OutCubic)
            .SetUpdate(true);
    }

    private void RememberInitialState()
    {
        if (_target == null)
            _target = FindLabelTarget();

        if (_target == null)
            return;

        _initialScale = _target.localScale;
        _initialPosition = _target.anchoredPosition;
    }

    private void StopAnimations()
    {
        if (_target != null)
            _target.DOKill();
    }

    private void ConfigureLabelLayout()
    {
        if (_label == null)
            _label = GetComponentInChildren<TextMeshProUGUI>(true);

        if (_label == null)
            return;

        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Overflow;
        _label.enableAutoSizing = true;
        // Auto-size may shrink the text to 54 or to the current size, whichever is smaller. The
        // maximum is never set below the current size.
        _label.fontSizeMin = Mathf.Min(54f, _label.fontSize);
        _label.fontSizeMax = Mathf.Max(_label.fontSizeMax, _label.fontSize);
    }

    private RectTransform FindLabelTarget()
    {
        TextMeshProUGUI label = GetComponentInChildren<TextMeshProUGUI>(true);
        return label != null ? label.rectTransform : transform as RectTransform;
    }
}
