/*
 * Shows one contract as a collapsible row: Setup fills the title and description and starts
 * collapsed without notifying, and the button toggles between fixed collapsed and expanded
 * heights, hiding or showing the description and swapping the arrow glyph. Each notified change
 * invokes the layout callback, and CurrentHeight and SetTopPosition let the row be measured and
 * placed.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public sealed class TempContractItemView : MonoBehaviour
{
    [Header("Interaction")]
    [SerializeField] private Button _toggleButton;
    [SerializeField] private RectTransform _rectTransform;

    [Header("Content")]
    [SerializeField] private TMP_Text _titleText;
    [SerializeField] private TMP_Text _descriptionText;
    [SerializeField] private TMP_Text _arrowText;
    [Tooltip("CanvasGroup описания для плавного появления текста.")]
    [SerializeField] private CanvasGroup _descriptionCanvasGroup;

    [Header("Arrow Symbols")]
    [SerializeField] private string _collapsedArrow = "▶";
    [SerializeField] private string _expandedArrow = "▼";

    [Header("Layout")]
    [SerializeField, Min(1f)] private float _collapsedHeight = 48f;
    [SerializeField, Min(1f)] private float _expandedHeight = 140f;

    private bool _isExpanded;
    /// <summary>
    /// Callback from Setup, invoked only after calls made with notifyLayout true, such as Toggle.
    /// </summary>
    private UnityAction _layoutChanged;

    public float CurrentHeight => _isExpanded ? _expandedHeight : _collapsedHeight;

    private void Awake()
    {
        if (_descriptionCanvasGroup == null && _descriptionText != null)
        {
            // Falls back to a CanvasGroup on the description object when none is assigned; if
            // neither exists, the alpha step is skipped.
            _descriptionCanvasGroup = _descriptionText.GetComponent<CanvasGroup>();
        }

        if (_toggleButton != null)
        {
            _toggleButton.onClick.AddListener(Toggle);
        }
    }

    private void OnDestroy()
    {
        if (_toggleButton != null)
        {
            _toggleButton.onClick.RemoveListener(Toggle);
        }
    }

    public void Setup(RunContractSO contract, UnityAction layoutChanged)
    {
        _layoutChanged = layoutChanged;

        if (_titleText != null)
        {
            _titleText.text = contract != null ? contract.DisplayName : string.Empty;
        }

        if (_descriptionText != null)
        {
            _descriptionText.text = contract != null ? contract.Description : string.Empty;
        }

        // Setup always starts collapsed and stays silent, so filling rows does not trigger a
        // layout callback for each item.
        SetExpanded(false, notifyLayout: false);
    }

    public void Toggle()
    {
        SetExpanded(!_isExpanded, notifyLayout: true);
    }

    public void SetExpanded(bool expanded, bool notifyLayout = true)
    {
        _isExpanded = expanded;

        if (_descriptionText != null)
        {
            // Deactivating the description as well as zeroing its alpha takes it out of rendering
            // and raycasts while the row is collapsed.
            _descriptionText.gameObject.SetActive(expanded);
        }

        if (_descriptionCanvasGroup != null)
        {
            _descriptionCanvasGroup.alpha = expanded ? 1f : 0f;
        }

        if (_arrowText != null)
        {
            _arrowText.text = expanded ? _expandedArrow : _collapsedArrow;
        }

        ApplyHeight();

        if (notifyLayout)
        {
            _layoutChanged?.Invoke();
        }
    }

    public void SetTopPosition(float y)
    {
        RectTransform rectTransform = GetRectTransform();
        if (rectTransform != null)
        {
            // Only the anchored y changes; x stays as laid out.
            rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, y);
        }
    }

    private void ApplyHeight()
    {
        RectTransform rectTransform = GetRectTransform();
        if (rectTransform == null)
        {
            return;
        }

        Vector2 size = rectTransform.sizeDelta;
        // Height snaps to 48 or 140 with the defaults; the width in sizeDelta is left untouched.
        size.y = CurrentHeight;
        rectTransform.sizeDelta = size;
    }

    private RectTransform GetRectTransform()
    {
        if (_rectTransform == null)
        {
            // Cached from this object's own transform when unassigned; it stays null on a non-UI
            // object, and callers then do nothing.
            _rectTransform = transform as RectTransform;
        }

        return _rectTransform;
    }
}
