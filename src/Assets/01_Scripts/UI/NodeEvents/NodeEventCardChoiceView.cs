/*
 * Shows one card as a pickable choice in a node event. Bind or ReplaceDisplayedCard spawns an
 * inert copy of the game card prefab as a child. Pointer events on this view then zoom the card,
 * pin it with a coloured outline, or pass a left click to the owner's callback. Every un-zoom
 * returns to the scale, position and sibling order recorded by CaptureLayoutPose, which runs
 * lazily if never called. Zoom needs an active table view, enabled input and no suppression.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class NodeEventCardChoiceView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [Header("Content")]
    [SerializeField] private Button _button;
    [SerializeField] private Image _selectionFrame;

    [Tooltip("Полный игровой prefab карты. Используется только как визуал.")]
    [SerializeField] private Card _cardPrefab;

    [Header("Card Visual Pose")]
    [SerializeField] private Vector3 _cardLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 _cardLocalEulerAngles = new Vector3(-90f, 0f, 0f);
    [SerializeField, Min(0.01f)] private float _cardLocalScale = 200f;

    [Header("Preview")]
    [SerializeField, Min(1f)] private float _zoomScaleMultiplier = 1.75f;
    [SerializeField] private Vector2 _zoomOffset = new Vector2(0f, 18f);
    [SerializeField, Min(0f)] private float _zoomDuration = 0.18f;
    [Tooltip("График увеличения карты при наведении и возврата к исходному размеру.")]
    [SerializeField] private AnimationCurve _zoomEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Min(0f)] private float _hoverDelayAfterUnpin = 2f;

    [Header("Selection Highlight")]
    [SerializeField] private Color _neutralSelectionColor = Color.white;
    [SerializeField] private Color _replacementSelectionColor = new Color(0.2f, 1f, 0.25f, 1f);
    [SerializeField] private Color _replacedSelectionColor = new Color(1f, 0.18f, 0.12f, 1f);

    public bool IsPinned => _isPinned;
    public CardDataSO DisplayedData { get; private set; }

    private Action<NodeEventCardChoiceView> _clicked;
    private RectTransform _rectTransform;
    private Vector3 _baseScale;
    private Vector2 _basePosition;
    /// <summary>
    /// Index among the parent's children at capture time. The zoom moves the view last so it draws
    /// over its neighbours, and un-zooming puts it back here.
    /// </summary>
    private int _baseSiblingIndex;
    private bool _isPinned;
    private bool _inputEnabled = true;
    /// <summary>
    /// While true the view is held at its captured pose: pointer enter and click are ignored, and
    /// no zoom or delayed hover starts.
    /// </summary>
    private bool _previewSuppressed;
    private bool _isPointerInside;
    private bool _isBound;
    private Card _spawnedCard;
    private CardOutline _cardOutline;
    private Coroutine _delayedHoverRoutine;

    private void OnEnable()
    {
        GameEvents.OnTableViewChanged += HandleTableViewChanged;
    }

    /// <summary>
    /// An unpinned view snaps to its captured pose with no tween, while a pinned one is left where
    /// it is.
    /// </summary>
    private void OnDisable()
    {
        GameEvents.OnTableViewChanged -= HandleTableViewChanged;
        CancelDelayedHover();
        _isPointerInside = false;
        transform.DOKill();

        if (_isPinned == false)
        {
            transform.localScale = _baseScale;
            if (_rectTransform != null)
                _rectTransform.anchoredPosition = _basePosition;
        }
    }

    public void Bind(CardDataSO card, Action<NodeEventCardChoiceView> clicked)
    {
        // Rebinding resets pin and input state, so a reused view starts unpinned and clickable. A
        // null card leaves it unbound, with no visual and a non-interactable button.
        DisplayedData = card;
        _clicked = clicked;
        _isBound = card != null;
        _inputEnabled = true;
        _isPinned = false;

        if (_selectionFrame != null)
            _selectionFrame.gameObject.SetActive(false);
        CreateCardVisual(card);

        if (_button != null)
        {
            _button.onClick.RemoveAllListeners();
            _button.interactable = card != null;
        }
    }

    private void CreateCardVisual(CardDataSO dataSource)
    {
        // Deactivating first hides the old clone at once, since Destroy only removes it at the end
        // of the frame.
        if (_spawnedCard != null)
        {
            _spawnedCard.gameObject.SetActive(false);
            Destroy(_spawnedCard.gameObject);
        }

        _spawnedCard = null;

        if (dataSource == null || _cardPrefab == null)
            return;

        // Parenting with worldPositionStays false makes the serialized pose below relative to this
        // view, and disabling Card keeps the clone out of play.
        _spawnedCard = Instantiate(_cardPrefab, transform, false);
        Transform cardRoot = _spawnedCard.transform;
        cardRoot.localPosition = _cardLocalPosition;
        cardRoot.localEulerAngles = _cardLocalEulerAngles;
        cardRoot.localScale = Vector3.one * _cardLocalScale;
        _spawnedCard.enabled = false;

        CardData cardData = cardRoot.GetComponent<CardData>();
        if (cardData != null)
            cardData.Initialize(dataSource, false);

        CardUI ui = cardRoot.GetComponent<CardUI>();
        if (ui != null)
            ui.InitializeUI(dataSource, CardUI.VisualMode.Table);

        _cardOutline = ui != null
            ? ui.UIOutline
            : cardRoot.GetComponentInChildren<CardOutline>(true);

        if (_cardOutline != null)
            _cardOutline.OutlineVisible = false;

        // Colliders, raycast targets and raycasters are switched off so pointer events reach this
        // view, not the clone. The card's UI, data and damage components are then disabled.
        foreach (Collider collider in cardRoot.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;

        foreach (Graphic graphic in cardRoot.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;

        foreach (GraphicRaycaster raycaster in cardRoot.GetComponentsInChildren<GraphicRaycaster>(true))
            raycaster.enabled = false;

        if (ui != null)
            ui.enabled = false;
        if (cardData != null)
            cardData.enabled = false;

        CardDamagable damagable = cardRoot.GetComponent<CardDamagable>();
        if (damagable != null)
            damagable.enabled = false;
    }

    public void CaptureLayoutPose()
    {
        _rectTransform = transform as RectTransform;
        _baseScale = transform.localScale;
        _basePosition = _rectTransform != null ? _rectTransform.anchoredPosition : Vector2.zero;
        _baseSiblingIndex = transform.GetSiblingIndex();
    }

    /// <summary>
    /// The outline takes the replacement, replaced or neutral colour and shows only while pinned.
    /// Pinning and unpinning both tween back to rest, and an unpin under the pointer schedules the
    /// delayed hover.
    /// </summary>
    public void SetPinned(bool pinned, CardSelectionHighlight highlight = CardSelectionHighlight.Neutral)
    {
        bool wasPinned = _isPinned;
        _isPinned = pinned;
        CancelDelayedHover();

        if (_cardOutline != null)
        {
            Color outlineColor = highlight switch
            {
                CardSelectionHighlight.Replacement => _replacementSelectionColor,
                CardSelectionHighlight.Replaced => _replacedSelectionColor,
                _ => _neutralSelectionColor
            };

            _cardOutline.OutlineColor = outlineColor;
            _cardOutline.OutlineVisible = pinned;
        }

        ApplyPreview(false);

        if (wasPinned && pinned == false && _isPointerInside && _previewSuppressed == false)
            _delayedHoverRoutine = StartCoroutine(ApplyHoverAfterDelay());
    }

    public void SetPreviewSuppressed(bool suppressed)
    {
        _previewSuppressed = suppressed;
        CancelDelayedHover();

        // Snaps to the captured pose with no tween. The sibling index is clamped to the current
        // child count: index 4 under a parent now holding 3 children becomes 2.
        if (suppressed)
        {
            if (_rectTransform == null)
                CaptureLayoutPose();
            transform.DOKill();
            transform.localScale = _baseScale;
            _rectTransform.anchoredPosition = _basePosition;
            if (gameObject.activeInHierarchy
                && transform.parent != null
                && transform.parent.gameObject.activeInHierarchy)
                transform.SetSiblingIndex(Mathf.Clamp(_baseSiblingIndex, 0, transform.parent.childCount - 1));
        }
        else if (_isPointerInside && _isPinned == false)
        {
            _delayedHoverRoutine = StartCoroutine(ApplyHoverAfterDelay());
        }
    }

    public void ReplaceDisplayedCard(CardDataSO card)
    {
        DisplayedData = card;
        _isBound = card != null;
        CreateCardVisual(card);
    }

    public void AnimateStatChange(CardRuntimeStat stat, int previousValue, int currentValue, Action completed)
    {
        // With no clone or no CardUI the completion callback still fires at once, so a caller
        // chaining on it is never left waiting.
        CardUI ui = _spawnedCard != null ? _spawnedCard.GetComponent<CardUI>() : null;
        if (ui == null)
        {
            completed?.Invoke();
            return;
        }

        ui.AnimateStatChange(stat, previousValue, currentValue, completed);
    }

    public void PrepareForResolutionAnimation()
    {
        // Input and pointer are cleared before unpinning, so SetPinned schedules no delayed hover.
        // Suppression has already snapped the view to rest, and unpinning hides the outline.
        _inputEnabled = false;
        _isPointerInside = false;
        SetPreviewSuppressed(true);
        SetPinned(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_isBound == false || _inputEnabled == false || _previewSuppressed || GameEvents.IsTableViewActive == false)
            return;

        _isPointerInside = true;

        if (_isPinned)
            return;

        ApplyPreview(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exit is not gated like enter, so it always clears the pointer and any pending hover.
        _isPointerInside = false;
        CancelDelayedHover();

        if (_isPinned == false && _previewSuppressed == false)
            ApplyPreview(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only left clicks that pass the same checks as pointer enter reach the owner's callback.
        if (_isBound == false || _inputEnabled == false || _previewSuppressed || GameEvents.IsTableViewActive == false
            || eventData.button != PointerEventData.InputButton.Left)
            return;

        _clicked?.Invoke(this);
    }

    private void HandleTableViewChanged(bool isTableViewActive)
    {
        // Leaving the table view acts like a pointer exit, so no card stays zoomed while the table
        // isn't shown.
        if (isTableViewActive)
            return;

        _isPointerInside = false;
        CancelDelayedHover();

        if (_isPinned == false && _previewSuppressed == false)
            ApplyPreview(false);
    }

    private void ApplyPreview(bool zoomed)
    {
        if (_rectTransform == null)
            CaptureLayoutPose();

        // Killing the running tweens first stops a half-finished zoom from fighting the new one.
        transform.DOKill();
        MorphCardVisualMode(zoomed ? CardUI.VisualMode.TableZoom : CardUI.VisualMode.Table);

        if (zoomed)
        {
            if (gameObject.activeInHierarchy
                && transform.parent != null
                && transform.parent.gameObject.activeInHierarchy)
                transform.SetAsLastSibling();

            // With the default multiplier 1.75 and offset (0, 18), a view at scale 1 and position
            // (100, 0) tweens to 1.75 and (100, 18). SetUpdate(true) runs on unscaled time, so
            // this also plays while Time.timeScale is 0.
            transform.DOScale(_baseScale * _zoomScaleMultiplier, _zoomDuration)
                .SetEase(TweenEaseUtility.Resolve(_zoomEase))
                .SetUpdate(true);

            _rectTransform.DOAnchorPos(_basePosition + _zoomOffset, _zoomDuration)
                .SetEase(TweenEaseUtility.Resolve(_zoomEase))
                .SetUpdate(true);
            return;
        }

        // Restores the captured sibling index, clamped in case the parent now has fewer children,
        // before tweening back to the rest scale and position.
        if (gameObject.activeInHierarchy
            && transform.parent != null
            && transform.parent.gameObject.activeInHierarchy)
            transform.SetSiblingIndex(Mathf.Clamp(_baseSiblingIndex, 0, transform.parent.childCount - 1));
        transform.DOScale(_baseScale, _zoomDuration)
            .SetEase(TweenEaseUtility.Resolve(_zoomEase))
            .SetUpdate(true);

        _rectTransform.DOAnchorPos(_basePosition, _zoomDuration)
            .SetEase(TweenEaseUtility.Resolve(_zoomEase))
            .SetUpdate(true);
    }

    private void OnDestroy()
    {
        transform.DOKill();
    }

    private void SetCardVisualMode(CardUI.VisualMode mode)
    {
        if (_spawnedCard == null)
            return;

        CardUI ui = _spawnedCard.GetComponent<CardUI>();
        if (ui != null)
            ui.SetVisualMode(mode);
    }

    private void MorphCardVisualMode(CardUI.VisualMode mode)
    {
        if (_spawnedCard == null)
            return;

        CardUI ui = _spawnedCard.GetComponent<CardUI>();
        if (ui != null)
            ui.MorphToVisualMode(mode, _zoomDuration, _zoomEase, true);
    }

    private IEnumerator ApplyHoverAfterDelay()
    {
        yield return new WaitForSecondsRealtime(_hoverDelayAfterUnpin);
        // Clearing the handle first keeps CancelDelayedHover from stopping a finished routine.
        // Pointer, pin, suppression and table view are re-checked because they may have changed
        // during the wait.
        _delayedHoverRoutine = null;

        if (_isPointerInside && _isPinned == false && _previewSuppressed == false && GameEvents.IsTableViewActive)
            ApplyPreview(true);
    }

    private void CancelDelayedHover()
    {
        if (_delayedHoverRoutine == null)
            return;

        StopCoroutine(_delayedHoverRoutine);
        _delayedHoverRoutine = null;
    }

}
