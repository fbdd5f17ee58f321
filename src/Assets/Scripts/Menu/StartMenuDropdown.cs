/*
 * Turns the start button into a toggle for a dropdown: the adventure and tutorial buttons slide
 * down from above while fading in, and the settings, optional authors and exit buttons slide down
 * to make room. Collapse reverses these moves. Rest positions come from the scene layout in Awake,
 * where sub-buttons sit at their expanded spots and lower buttons at their collapsed spots. All
 * offsets are values for a 1080-high reference and are scaled to the parent's height. Sub-buttons
 * accept input only after the expand tween ends, and they are deactivated after the collapse fade;
 * disabling the object snaps everything back collapsed.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class StartMenuDropdown : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private Button _startButton;
    [SerializeField] private RectTransform _adventureButton;
    [SerializeField] private RectTransform _tutorialButton;
    [SerializeField] private RectTransform _settingsButton;
    [SerializeField] private RectTransform _authorsButton;
    [SerializeField] private RectTransform _exitButton;

    [Header("Animation")]
    [SerializeField] private float _duration = 0.24f;
    /// <summary>
    /// Pixel offsets at a 1080 reference height; ScaleVerticalOffset rescales them. Each sub-button
    /// starts this far above its rest position.
    /// </summary>
    [SerializeField] private float _adventureStartOffset = 108f;
    [SerializeField] private float _tutorialStartOffset = 216f;
    [SerializeField] private float _lowerButtonsOffset = 170f;
    [Header("Start Label")]
    [SerializeField] private Color _expandedLabelColor = new Color32(0xA7, 0xA7, 0xD2, 0xFF);
    private const float ReferenceCanvasHeight = 1080f;

    private Vector2 _adventurePosition;
    private Vector2 _tutorialPosition;
    private Vector2 _settingsPosition;
    private Vector2 _authorsPosition;
    private Vector2 _exitPosition;
    private CanvasGroup _adventureCanvasGroup;
    private CanvasGroup _tutorialCanvasGroup;
    private TextMeshProUGUI _startLabel;
    /// <summary>
    /// Taken from the label in the scene and restored whenever the menu collapses.
    /// </summary>
    private Color _collapsedLabelColor;
    private bool _isExpanded;

    private void Awake()
    {
        // Only the authors button is optional here; the start, adventure, tutorial, settings and
        // exit references are used unchecked.
        _adventurePosition = _adventureButton.anchoredPosition;
        _tutorialPosition = _tutorialButton.anchoredPosition;
        _settingsPosition = _settingsButton.anchoredPosition;
        if (_authorsButton != null)
            _authorsPosition = _authorsButton.anchoredPosition;
        _exitPosition = _exitButton.anchoredPosition;
        _adventureCanvasGroup = GetOrAddCanvasGroup(_adventureButton.gameObject);
        _tutorialCanvasGroup = GetOrAddCanvasGroup(_tutorialButton.gameObject);
        _startLabel = _startButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (_startLabel != null)
            _collapsedLabelColor = _startLabel.color;

        _startButton.onClick.AddListener(Toggle);
        // Starts collapsed, with both sub-buttons inactive and non-interactive.
        ResetImmediately();
    }

    private void OnDestroy()
    {
        if (_startButton != null)
            _startButton.onClick.RemoveListener(Toggle);
    }

    private void OnDisable()
    {
        // Re-enabling then shows the collapsed layout without leftover tweens.
        ResetImmediately();
    }

    public void Toggle()
    {
        if (_isExpanded)
            Collapse();
        else
            Expand();
    }

    public void ResetMenuImmediately()
    {
        ResetImmediately();
    }

    public void Expand()
    {
        if (_isExpanded)
            return;

        _isExpanded = true;
        SetStartLabelExpanded(true);
        // Killing the previous tweens stops a running collapse so its moves and callbacks do not
        // fight the expand tweens.
        KillTweens();

        // Example: a parent 540 high gives 108 * 540 / 1080 = 54, so adventure starts 54 units
        // above its rest spot.
        PrepareSubButton(_adventureButton, _adventureCanvasGroup, _adventurePosition, ScaleVerticalOffset(_adventureStartOffset));
        PrepareSubButton(_tutorialButton, _tutorialCanvasGroup, _tutorialPosition, ScaleVerticalOffset(_tutorialStartOffset));

        var lowerButtonsOffset = ScaleVerticalOffset(_lowerButtonsOffset);
        _adventureButton.DOAnchorPos(_adventurePosition, _duration, false).SetEase(Ease.OutCubic).SetUpdate(true);
        // The tutorial tween runs 0.05 s longer and its completion enables both sub-buttons at
        // once.
        _tutorialButton.DOAnchorPos(_tutorialPosition, _duration + 0.05f, false).SetEase(Ease.OutCubic).SetUpdate(true).OnComplete(EnableSubButtons);
        _adventureCanvasGroup.DOFade(1f, _duration * 0.8f).SetUpdate(true);
        _tutorialCanvasGroup.DOFade(1f, _duration).SetUpdate(true);

        _settingsButton.DOAnchorPos(_settingsPosition + Vector2.down * lowerButtonsOffset, _duration, false)
            .SetEase(Ease.OutCubic).SetUpdate(true);
        if (_authorsButton != null)
            _authorsButton.DOAnchorPos(_authorsPosition + Vector2.down * lowerButtonsOffset, _duration, false)
                .SetEase(Ease.OutCubic).SetUpdate(true);
        _exitButton.DOAnchorPos(_exitPosition + Vector2.down * lowerButtonsOffset, _duration, false)
            .SetEase(Ease.OutCubic).SetUpdate(true);
    }

    public void Collapse()
    {
        if (!_isExpanded)
            return;

        _isExpanded = false;
        SetStartLabelExpanded(false);
        KillTweens();
        // Input is cut at the start of collapse so sub-buttons cannot be clicked while they
        // retreat.
        SetSubButtonsInteractable(false);

        _adventureButton.DOAnchorPos(_adventurePosition + Vector2.up * ScaleVerticalOffset(_adventureStartOffset), _duration * 0.8f, false)
            .SetEase(Ease.InCubic).SetUpdate(true);
        _tutorialButton.DOAnchorPos(_tutorialPosition + Vector2.up * ScaleVerticalOffset(_tutorialStartOffset), _duration, false)
            .SetEase(Ease.InCubic).SetUpdate(true);
        _adventureCanvasGroup.DOFade(0f, _duration * 0.65f).SetUpdate(true);
        // The tutorial fade (0.75 × duration) outlasts the adventure fade (0.65 ×), so its
        // completion hides both.
        _tutorialCanvasGroup.DOFade(0f, _duration * 0.75f).SetUpdate(true).OnComplete(HideSubButtons);

        _settingsButton.DOAnchorPos(_settingsPosition, _duration, false)
            .SetEase(Ease.OutCubic).SetUpdate(true);
        if (_authorsButton != null)
            _authorsButton.DOAnchorPos(_authorsPosition, _duration, false)
                .SetEase(Ease.OutCubic).SetUpdate(true);
        _exitButton.DOAnchorPos(_exitPosition, _duration, false)
            .SetEase(Ease.OutCubic).SetUpdate(true);
    }

    private void PrepareSubButton(RectTransform button, CanvasGroup group, Vector2 target, float offset)
    {
        button.gameObject.SetActive(true);
        button.anchoredPosition = target + Vector2.up * offset;
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
    }

    private void EnableSubButtons()
    {
        // Skips enabling if the menu was collapsed before the callback fired.
        if (_isExpanded)
            SetSubButtonsInteractable(true);
    }

    private void SetSubButtonsInteractable(bool interactable)
    {
        if (_adventureCanvasGroup != null)
        {
            _adventureCanvasGroup.interactable = interactable;
            _adventureCanvasGroup.blocksRaycasts = interactable;
        }

        if (_tutorialCanvasGroup != null)
        {
            _tutorialCanvasGroup.interactable = interactable;
            _tutorialCanvasGroup.blocksRaycasts = interactable;
        }
    }

    private void HideSubButtons()
    {
        // Skips hiding if the menu was expanded again before the fade callback fired.
        if (_isExpanded)
            return;

        _adventureButton.gameObject.SetActive(false);
        _tutorialButton.gameObject.SetActive(false);
    }

    private void ResetImmediately()
    {
        KillTweens();
        _isExpanded = false;
        SetStartLabelExpanded(false);
        SetSubButtonsInteractable(false);

        // Snaps every button to its cached rest position and deactivates both sub-buttons, with no
        // animation.
        if (_adventureButton != null)
        {
            _adventureButton.anchoredPosition = _adventurePosition;
            _adventureButton.gameObject.SetActive(false);
        }

        if (_tutorialButton != null)
        {
            _tutorialButton.anchoredPosition = _tutorialPosition;
            _tutorialButton.gameObject.SetActive(false);
        }

        if (_settingsButton != null)
            _settingsButton.anchoredPosition = _settingsPosition;
        if (_authorsButton != null)
            _authorsButton.anchoredPosition = _authorsPosition;
        if (_exitButton != null)
            _exitButton.anchoredPosition = _exitPosition;
    }

    private void KillTweens()
    {
        // DOKill on a component kills the shortcut tweens that target it: positions on the rects
        // and fades on the groups.
        _adventureButton?.DOKill();
        _tutorialButton?.DOKill();
        _settingsButton?.DOKill();
        _authorsButton?.DOKill();
        _exitButton?.DOKill();
        _adventureCanvasGroup?.DOKill();
        _tutorialCanvasGroup?.DOKill();
    }

    private void SetStartLabelExpanded(bool isExpanded)
    {
        if (_startLabel != null)
            _startLabel.color = isExpanded ? _expandedLabelColor : _collapsedLabelColor;
    }

    private float ScaleVerticalOffset(float referenceOffset)
    {
        // Falls back to the unscaled reference value when the parent is not a RectTransform or has
        // no height yet.
        if (transform.parent is not RectTransform canvasRect || canvasRect.rect.height <= 0f)
            return referenceOffset;

        return referenceOffset * canvasRect.rect.height / ReferenceCanvasHeight;
    }

    private static CanvasGroup GetOrAddCanvasGroup(GameObject target)
    {
        var group = target.GetComponent<CanvasGroup>();
        // Adds a CanvasGroup only when the object has none, so an existing group's settings are
        // reused.
        return group != null ? group : target.AddComponent<CanvasGroup>();
    }
}
