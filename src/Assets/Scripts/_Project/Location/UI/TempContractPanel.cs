/*
 * Lists the run's active contracts in a panel that slides down from above the screen and fades in
 * through a CanvasGroup, and it can be dismissed with Escape. Awake measures the authored position
 * and shifts the panel's shown position toward the parent's right edge. Open activates the object,
 * which registers it and rebuilds the list in OnEnable, and then runs the slide transition. Close
 * slides the panel back up and deactivates it. Rebuild re-creates one item view per contract
 * whenever the manager reports a change. RebuildLayout stacks the item views top-down by hand and
 * sizes the content to fit them, and items call it back when their height changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class TempContractPanel : MonoBehaviour, IEscapeDismissible
{
    [Header("Data")]
    [SerializeField] private RunContractManager _contractManager;

    [Header("View")]
    [SerializeField] private RectTransform _content;
    [SerializeField] private TempContractItemView _itemPrefab;
    [SerializeField] private GameObject _emptyState;
    [SerializeField] private Button _closeButton;

    [Header("Layout")]
    [Tooltip("Доля свободного пространства справа, на которую панель сдвигается к краю экрана.")]
    [SerializeField, Range(0f, 1f)] private float _rightGapReduction = 0.5f;
    [Tooltip("Прозрачный отступ внутри правого края изображения свитка в долях ширины.")]
    [SerializeField, Range(0f, 0.2f)] private float _rightVisualInset = 0.045f;
    [SerializeField, Min(0f)] private float _topPadding;
    [SerializeField, Min(0f)] private float _spacing = 8f;
    [SerializeField, Min(0f)] private float _bottomPadding;

    [Tooltip("Группа используется для плавного появления и блокировки ввода во время перехода.")]
    [SerializeField] private CanvasGroup _canvasGroup;
    [Header("Animation")]
    [SerializeField, Min(0f)] private float _transitionDuration = 0.28f;
    [SerializeField] private bool _useUnscaledTime = true;
    [SerializeField] private AnimationCurve _transitionCurve;

    /// <summary>
    /// Reused buffer that the manager fills on each Rebuild.
    /// </summary>
    private readonly List<RunContractSO> _contracts = new List<RunContractSO>();
    private readonly List<TempContractItemView> _items = new List<TempContractItemView>();
    private RectTransform _rectTransform;
    private Vector2 _authoredPosition;
    /// <summary>
    /// Target of the opening slide. Closing returns the panel here before deactivating, so the next
    /// Open can detect it and start from hidden.
    /// </summary>
    private Vector2 _shownPosition;
    /// <summary>
    /// Keeps OnRectTransformDimensionsChange from repositioning the panel before Awake has recorded
    /// _authoredPosition.
    /// </summary>
    private bool _layoutInitialized;
    private Coroutine _transition;

    public bool IsOpen => gameObject.activeSelf;

    private void Awake()
    {
        _rectTransform = transform as RectTransform;
        if (_canvasGroup == null)
            _canvasGroup = GetComponent<CanvasGroup>();

        if (_rectTransform != null)
        {
            // Recorded once; ApplyHorizontalPlacement always measures from this position, so
            // repeated calls do not accumulate offsets.
            _authoredPosition = _rectTransform.anchoredPosition;
            ApplyHorizontalPlacement();
            _layoutInitialized = true;
        }

        if (_closeButton != null)
            _closeButton.onClick.AddListener(Close);
    }

    private void OnEnable()
    {
        EscapeDismissRegistry.Register(this);

        if (_contractManager != null)
            _contractManager.ActiveContractsChanged += Rebuild;

        Rebuild();
    }

    private void OnDisable()
    {
        // Coroutines stop when the object is deactivated, so the handle is cleared to let the next
        // transition start fresh and to unblock layout updates.
        _transition = null;
        EscapeDismissRegistry.Unregister(this);

        if (_contractManager != null)
            _contractManager.ActiveContractsChanged -= Rebuild;
    }

    private void OnDestroy()
    {
        if (_closeButton != null)
            _closeButton.onClick.RemoveListener(Close);
    }

    public void Open()
    {
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);
        StartTransition(opening: true);
    }

    public void Close()
    {
        if (!gameObject.activeSelf)
            return;
        StartTransition(opening: false);
    }

    /// <summary>
    /// Reversing mid-way is smooth because TransitionRoutine reads the current position and alpha
    /// as its start.
    /// </summary>
    private void StartTransition(bool opening)
    {
        // Without a RectTransform there is nothing to animate, so only the active state is
        // toggled.
        if (_rectTransform == null)
        {
            gameObject.SetActive(opening);
            return;
        }

        if (_transition != null)
            StopCoroutine(_transition);

        // Brings rect sizes up to date so GetHiddenPosition measures the current layout.
        Canvas.ForceUpdateCanvases();
        Vector2 target = opening ? _shownPosition : GetHiddenPosition();

        // Если панель уже стоит в показанном положении, открытие начинается
        // из скрытого состояния.
        if (opening
            && _rectTransform.anchoredPosition == _shownPosition
            && _transitionDuration > 0f)
        {
            _rectTransform.anchoredPosition = GetHiddenPosition();
            SetPanelAlpha(0f);
        }

        // Input stays off during the slide; TransitionRoutine turns it back on only after a
        // completed opening.
        if (_canvasGroup != null)
        {
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

        _transition = StartCoroutine(TransitionRoutine(target, opening));
    }

    private void OnRectTransformDimensionsChange()
    {
        if (!Application.isPlaying || !_layoutInitialized || _transition != null)
            return;
        ApplyHorizontalPlacement();
    }

    private System.Collections.IEnumerator TransitionRoutine(
        Vector2 target,
        bool opening)
    {
        Vector2 start = _rectTransform.anchoredPosition;
        float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;
        float targetAlpha = opening ? 1f : 0f;
        float duration = Mathf.Max(0f, _transitionDuration);

        if (duration <= 0f)
        {
            _rectTransform.anchoredPosition = target;
            SetPanelAlpha(targetAlpha);
        }
        else
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += _useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float eased = EvaluateTransition(normalized, opening);
                // LerpUnclamped lets a custom curve overshoot the target position, while alpha
                // uses a clamped Lerp.
                _rectTransform.anchoredPosition = Vector2.LerpUnclamped(start, target, eased);
                SetPanelAlpha(Mathf.Lerp(startAlpha, targetAlpha, eased));
                yield return null;
            }

            _rectTransform.anchoredPosition = target;
            SetPanelAlpha(targetAlpha);
        }

        _transition = null;

        if (_canvasGroup != null)
        {
            _canvasGroup.interactable = opening;
            _canvasGroup.blocksRaycasts = opening;
        }

        // Resetting to the shown position before deactivating is what makes the next Open start
        // from hidden.
        if (!opening)
        {
            _rectTransform.anchoredPosition = _shownPosition;
            gameObject.SetActive(false);
        }
    }

    private Vector2 GetHiddenPosition()
    {
        RectTransform parent = _rectTransform.parent as RectTransform;
        float parentHeight = parent != null ? parent.rect.height : 0f;
        float panelHeight = _rectTransform.rect.height;
        // Example: parent 1080 high, panel 600 and screen 1080 give 1112, so the panel sits fully
        // above the visible area.
        float distance = Mathf.Max(1f, parentHeight, panelHeight, Screen.height) + 32f;
        return _shownPosition + Vector2.up * distance;
    }

    private void ApplyHorizontalPlacement()
    {
        if (_rectTransform == null)
            return;

        RectTransform parent = _rectTransform.parent as RectTransform;
        // Placement is measured from the authored position, not from wherever the panel currently
        // is.
        _rectTransform.anchoredPosition = _authoredPosition;
        if (parent == null)
        {
            _shownPosition = _authoredPosition;
            return;
        }

        Canvas.ForceUpdateCanvases();
        Vector3[] corners = new Vector3[4];
        _rectTransform.GetWorldCorners(corners);
        // The top-right world corner is converted into the parent's local space so it can be
        // compared with parent.rect.xMax.
        float rightEdge = parent.InverseTransformPoint(corners[2]).x;
        float visualWidth = _rectTransform.rect.width * _rightVisualInset;
        // Example: xMax 960, right edge 700 and width 400 with inset 0.045 (18) give a gap of 278;
        // with reduction 0.5 the panel moves 139 right. A negative gap gives no shift.
        float remainingGap = parent.rect.xMax - (rightEdge - visualWidth);
        float horizontalOffset = Mathf.Max(0f, remainingGap) * _rightGapReduction;
        _shownPosition = _authoredPosition + Vector2.right * horizontalOffset;
        _rectTransform.anchoredPosition = _shownPosition;
    }

    private float EvaluateTransition(float normalized, bool opening)
    {
        normalized = Mathf.Clamp01(normalized);
        if (_transitionCurve == null || _transitionCurve.length == 0)
            return Mathf.SmoothStep(0f, 1f, normalized);

        // Closing mirrors the curve (1 - f(1 - t)), so the panel leaves the way it arrived, played
        // in reverse.
        return opening
            ? _transitionCurve.Evaluate(normalized)
            : 1f - _transitionCurve.Evaluate(1f - normalized);
    }

    public void SetContractManager(RunContractManager contractManager)
    {
        if (_contractManager == contractManager)
            return;

        // Subscriptions are only swapped while the component is active; otherwise OnEnable and
        // OnDisable handle them. Setting the same manager does nothing.
        if (isActiveAndEnabled && _contractManager != null)
            _contractManager.ActiveContractsChanged -= Rebuild;

        _contractManager = contractManager;

        if (isActiveAndEnabled && _contractManager != null)
            _contractManager.ActiveContractsChanged += Rebuild;

        Rebuild();
    }

    public void Rebuild()
    {
        ClearItems();

        // Every item view is destroyed and re-created on each call; without a manager the list
        // becomes empty.
        if (_contractManager != null)
            _contractManager.GetActiveDefinitions(_contracts);
        else
            _contracts.Clear();

        bool hasContracts = _contracts.Count > 0;
        // The empty-state object is updated even when the content or prefab is missing and no
        // items are built.
        if (_emptyState != null)
            _emptyState.SetActive(!hasContracts);

        if (_content == null || _itemPrefab == null)
            return;

        foreach (RunContractSO contract in _contracts)
        {
            TempContractItemView item =
                Instantiate(_itemPrefab, _content);
            // Items get RebuildLayout as a callback, so a height change in one item re-stacks all
            // of them.
            item.Setup(contract, RebuildLayout);
            _items.Add(item);
        }

        RebuildLayout();
    }

    private void ClearItems()
    {
        foreach (TempContractItemView item in _items)
        {
            if (item != null)
                Destroy(item.gameObject);
        }

        _items.Clear();
    }

    private void RebuildLayout()
    {
        if (_content == null)
            return;

        // Example: top padding 10, spacing 8 and heights 100 and 50 place the items at -10 and
        // -118, ending with y at -176.
        float y = -_topPadding;
        foreach (TempContractItemView item in _items)
        {
            if (item == null)
                continue;

            item.SetTopPosition(y);
            y -= item.CurrentHeight + _spacing;
        }

        float contentHeight = _topPadding + _bottomPadding;
        // Continuing the example, 176 - 10 - 8 = 158 is the two heights plus one gap, so the
        // height is 168 plus the bottom padding. With no items only the paddings count.
        if (_items.Count > 0)
            contentHeight += -y - _topPadding - _spacing;

        Vector2 size = _content.sizeDelta;
        size.y = contentHeight;
        _content.sizeDelta = size;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
    }

    private void SetPanelAlpha(float alpha)
    {
        // Without a CanvasGroup the panel only slides and never fades.
        if (_canvasGroup != null)
            _canvasGroup.alpha = Mathf.Clamp01(alpha);
    }
}
