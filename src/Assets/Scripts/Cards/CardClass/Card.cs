/*
 * Drives one card's MonoBehaviour through three states: Idle in the hand, Selected after a click,
 * and Placed on a board slot. In the hand, hovering animates a separate visual child while the
 * collider stays put, and clicks are routed out through GameEvents. Selection disables the
 * collider until the card is placed or deselected. Placement reparents the card under the slot
 * with DOTween, occupies the slot, raises placed and placement-completed events and runs
 * OnEntrance tag bindings; spells go to AutoBattleManager's pending queue instead. In table view,
 * placed cards can be zoomed. On death the card clears its slot, strips shield armor it granted
 * and destroys itself after a delay.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;

[RequireComponent(typeof(Collider))]
public class Card : MonoBehaviour
{
    /// <summary>
    /// The state moves from Idle to Selected to Placed. Only DeselectCardAnimated goes back, from
    /// Selected to Idle, and nothing in this class moves a card out of Placed.
    /// </summary>
    public enum State
    {
        Idle,      // В колоде поставленный
        Selected,  // В руке выбранный 
        Placed     // Установлен на карту
    }

    [Header("State")]
    [Tooltip("Текущее состояние карты.")]

    [SerializeField] private State _currentState = State.Idle;

    [Header("Components")]
    [SerializeField] private CardDamagable _damagable;
    [SerializeField] private CardData _cardData;

    [Header("Animations")]
    [Tooltip("Длительность перемещения карты (сек).")]
    [SerializeField] private float _moveDuration = 0.5f;
    [Tooltip("График перемещения и плавного поворота при выборе карты и возврате в руку.")]
    [SerializeField] private AnimationCurve _selectionEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Tooltip("Множитель масштаба при наведении.")]
    [SerializeField] private float _hoverScaleMultiplier = 1.1f;
    [Tooltip("Длительность анимации наведения (сек).")]
    [SerializeField] private float _hoverAnimDuration = 0.2f;
    [Tooltip("График подъёма и масштаба карты при наведении и уходе курсора.")]
    [SerializeField] private AnimationCurve _hoverEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [Tooltip("Смещение визуала карты к камере при наведении.")]
    [SerializeField] private float _hoverLift = 0.025f;
    [Tooltip("Подъём визуала карты строго вверх по мировой оси Y при наведении.")]
    [SerializeField] private float _hoverUpwardLift = 0.08f;
    [Tooltip("Visual child animated on hover. The card collider remains stationary.")]
    [SerializeField] private Transform _hoverVisual;

    [Header("Placed Card Zoom")]
    [SerializeField, Min(1f)] private float _placedZoomScaleMultiplier = 1.75f;
    [SerializeField, Min(0f)] private float _placedZoomLift = 0.08f;
    [Tooltip("Дополнительное смещение карты второго ряда к центру поля при зуме.")]
    [SerializeField, Min(0f)] private float _backRowZoomCenterOffset = 0.1f;
    [SerializeField, Min(0f)] private float _placedZoomDuration = 0.2f;
    [Tooltip("График приближения карты на поле и возврата из приближения.")]
    [SerializeField] private AnimationCurve _placedZoomEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// These sorting orders go on the card's canvas: the first while the card lies on the slot, the
    /// second while it is zoomed, so a zoomed card draws over its neighbours.
    /// </summary>
    [SerializeField] private int _placedSortingOrder = 10;
    [SerializeField] private int _placedZoomSortingOrder = 1000;
    /// <summary>
    /// _moveTween holds only MoveTo's sequence, so each MoveTo cancels the previous one.
    /// _placementTween is the slot move whose completion raises the placement-completed event, and
    /// SetPlacedZoom completes it early.
    /// </summary>
    private Tween _moveTween;
    private Tween _placementTween;

    /// <summary>
    /// StoreInitialState records this hand pose, and DeselectCardAnimated tweens back to it.
    /// </summary>
    private Vector3 _initialLocalPosition;
    private Quaternion _initialLocalRotation;
    private Transform _initialParent;

    public BattleManager.Type TypeOfCard;
    private Slot _placedSlot;

    private bool _isDead = false;
    private float _initialLocalZ;

    /// <summary>
    /// Awake captures this baseline of the hover visual and its canvas sorting, and
    /// RestoreHoverVisual returns to it. The sorting pair is later overwritten by
    /// SetHandSortingOrder and SetCanvasSortingOrder, so a restore uses the latest assigned order.
    /// </summary>
    private Vector3 _hoverVisualInitialPosition;
    private Vector3 _initialScale = Vector3.one;
    private Vector3 _hoverVisualInitialScale = Vector3.one;
    private Canvas _hoverCanvas;
    private bool _hoverCanvasOverrideSorting;
    private int _hoverCanvasSortingOrder;
    private bool _isHoverVisualRaised;
    private Collider _interactionCollider;
    private BoxCollider _boxCollider;
    /// <summary>
    /// These are the full box collider dimensions from Awake. ConfigureHandCollider trims from
    /// them, and RestoreFullCollider puts them back.
    /// </summary>
    private Vector3 _fullColliderCenter;
    private Vector3 _fullColliderSize;
    private Quaternion _handBaseLocalRotation;
    private bool _handInteractionEnabled = true;
    private bool _isPlacedZoomed;
    /// <summary>
    /// This is the unzoomed placed pose that SetPlacedZoom returns to and scales from.
    /// PreparePlacedVisualState and NormalizePlacedTransform set it.
    /// </summary>
    private Vector3 _placedBaseScale = Vector3.one;
    private Vector3 _placedBaseLocalPosition;
    /// <summary>
    /// This is the slot-local origin where a placed unit card finally rests.
    /// </summary>
    private static readonly Vector3 PlacedLocalPosition = Vector3.zero;

    [Header("Placement Animation")]
    [SerializeField, Min(0f)] private float _placementDuration = 0.3f;
    [Tooltip("График движения карты из выбора в слот.")]
    [SerializeField] private AnimationCurve _placementEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Tags")]
    [Tooltip("Список тегов и их триггеров.")]
    [SerializeField] private List<TagTriggerBinding> _tagBindings = new();
    public State CurrentState => _currentState;
    public CardDamagable Damagable => _damagable;
    public CardData Data => _cardData;
    public IReadOnlyList<TagTriggerBinding> TagBindings => _tagBindings;
    /// <summary>
    /// This class only sets and clears the flag; other code reads it through HasDelayedDeath.
    /// </summary>
    private bool _delayedDeath = false;
    public bool HasDelayedDeath => _delayedDeath;
    public bool IsSpell => Data != null && Data.Type == CardType.Spell;
    public bool IsGenerated => Data != null && Data.IsGenerated;

    public Damagable OwnerDamagable { get; set; }
    public void SetIsContractCard(bool value)
    {
        IsContractCard = value;
    }
    public bool IsContractCard { get; private set; } = false;

    /// <summary>
    /// Each stat falls back to 0 when no CardData is present, so a card without data reads as zero
    /// bounty, damage, health and armor.
    /// </summary>
    public int Bounty => Data?.Bounty ?? 0;
    public int Damage => Data?.Damage ?? 0;
    public int CurrentHealth => Data?.CurrentHealth ?? 0;
    public int MaxHealth => Data?.MaxHealth ?? 0;
    public int Armor => Data?.Armor ?? 0;
    public bool GeneratedCanBeDeleted => Data != null && Data.GeneratedCanBeDeleted;
    public float InitialLocalZ => _initialLocalZ;
    public Quaternion HandBaseLocalRotation => _handBaseLocalRotation;

    /// <summary>
    /// These bounty and deletion helpers forward to CardData. Without it they do nothing, and
    /// CanBeDeletedNow returns false.
    /// </summary>
    public void MarkForDeletion()
    {
        Data?.MarkForDeletion();
    }

    public bool CanBeDeletedNow()
    {
        return Data != null && Data.CanBeDeletedNow();
    }

    public void SetBounty(int value)
    {
        Data?.SetBounty(value);
    }

    public void ReduceBounty(int amount)
    {
        Data?.ReduceBounty(amount);
    }

    public void BlockBounty()
    {
        Data?.BlockBounty();
    }

    public void MarkForDelayedDeath()
    {
        _delayedDeath = true;
    }

    public void ClearDelayedDeath()
    {
        _delayedDeath = false;
    }



    /// <summary>
    /// Sets health and armor on CardDamagable, copies the asset into CardData, rebuilds the tag
    /// list and sets up the hand UI. Health goes into the damagable first, so UpdateHealth can take
    /// its value and fall back to the asset's maxHealth only when no damagable exists.
    /// </summary>
    public void Initialize(CardDataSO data, bool generated = false)
    {
        _damagable = GetComponent<CardDamagable>();
        if (_damagable != null)
        {
            _damagable.InitializeHealth(data.maxHealth, fromSaveLoad: true);
            _damagable.InitializeArmor(data.armor);

            // The death handler is subscribed only when a CardDamagable exists and the card is not
            // a spell. OnDestroy removes the subscription.
            if (!IsSpell)
                GameEvents.OnCardDied += OnCardDeath;
        }
        if (_cardData != null)
        {
            _cardData.Initialize(data, generated);
            _cardData.UpdateHealth(_damagable?.CurrentHealth ?? data.maxHealth);
        }

        // Clearing first makes a repeated Initialize replace the bindings instead of appending to
        // them. Each entry of the asset's tagTriggers is copied field by field into a new binding,
        // keeping the asset's order.
        _tagBindings.Clear();
        if (data.tagTriggers != null)
        {
            foreach (var binding in data.tagTriggers)
            {
                _tagBindings.Add(new TagTriggerBinding
                {
                    tag = binding.tag,
                    trigger = binding.trigger,
                    tagValue = binding.tagValue,
                    valueSource = binding.valueSource
                });
            }
        }

        var ui = GetComponent<CardUI>();
        if (ui != null)
        {
            ui.InitializeUI(data, CardUI.VisualMode.Hand);
        }
    }

    public void RefreshUI()
    {
        var ui = GetComponent<CardUI>();
        if (ui != null)
        {
            ui.UpdateUI();
        }
    }

    public void SetAlternateVisualState(bool active)
    {
        var ui = GetComponent<CardUI>();
        if (ui != null)
        {
            ui.SetAlternateVisualState(active);
        }
    }

    /// <summary>
    /// Call this while the card sits in its hand layout. Until it has run, deselection would return
    /// the card to position zero, identity rotation and no parent.
    /// </summary>
    public void StoreInitialState()
    {
        _initialLocalPosition = transform.localPosition;
        _initialLocalRotation = transform.localRotation;
        _initialParent = transform.parent;
        _initialScale = transform.localScale;
        _initialLocalZ = transform.localPosition.z;
    }

    public void SelectCard()
    {
        // Selection needs hand interaction enabled, the Idle state and playable card data.
        // Otherwise the call does nothing and no event is raised.
        if (!_handInteractionEnabled)
        {
            return;
        }

        if (_currentState != State.Idle) return;
        if (_cardData == null || _cardData.Data == null || !_cardData.Data.isPlayable) return;

        // The hover lift is dropped first, because OnMouseExit only restores it in Idle and the
        // collider is switched off right after.
        RestoreHoverVisual();
        _currentState = State.Selected;
        SetInteractionCollider(false);
        GameEvents.InvokeCardSelected(this);
    }

    /// <summary>
    /// The flag is always stored, but the collider is only toggled in Idle. Selected keeps it off,
    /// and Placed needs it for zoom and slot hover.
    /// </summary>
    public void SetHandInteractionEnabled(bool enabled)
    {
        _handInteractionEnabled = enabled;
        if (_currentState != State.Idle)
        {
            return;
        }

        SetInteractionCollider(enabled);
        if (!enabled)
        {
            RestoreHoverVisual();
        }
    }

    public void DeselectCard() => DeselectCardAnimated();
    /// <summary>
    /// Returns null unless the card is Selected. Otherwise it re-enables the collider only if hand
    /// interaction is on, and returns the sequence so callers can wait for it.
    /// </summary>
    public Tween DeselectCardAnimated()
    {
        if (_currentState != State.Selected) return null;

        _currentState = State.Idle;
        SetInteractionCollider(_handInteractionEnabled);
        transform.DOKill();
        // worldPositionStays false keeps the current local values under the hand parent. The three
        // joined tweens then bring position, rotation and scale back in parallel over
        // _moveDuration.
        transform.SetParent(_initialParent, false);
        Sequence deselectSequence = DOTween.Sequence();
        deselectSequence.Join(transform
            .DOLocalMove(_initialLocalPosition, _moveDuration)
            .SetEase(TweenEaseUtility.Resolve(_selectionEase)));

        deselectSequence.Join(transform
            .DOLocalRotateQuaternion(_initialLocalRotation, _moveDuration)
            .SetEase(TweenEaseUtility.Resolve(_selectionEase)));

        deselectSequence.Join(transform
            .DOScale(_initialScale, _moveDuration)
            .SetEase(TweenEaseUtility.Resolve(_selectionEase)));

        return deselectSequence;
    }

    /// <summary>
    /// Moves and rotates in world space. Killing the previous sequence makes a new call start from
    /// the current pose; with duration null the default is _moveDuration, 0.5 s unless changed in
    /// the inspector.
    /// </summary>
    public void MoveTo(Vector3 position, Quaternion rotation, float? duration = null)
    {
        _moveTween?.Kill();

        float moveDuration = duration ?? _moveDuration;

        // A zero-length, NaN or infinite quaternion is replaced by the current rotation, so the
        // tween never targets an unusable rotation.
        if (!IsValidRotation(rotation))
            rotation = transform.rotation;

        _moveTween = DOTween.Sequence()
            .Join(transform.DOMove(position, moveDuration).SetEase(TweenEaseUtility.Resolve(_selectionEase)))
            .Join(transform.DORotateQuaternion(rotation.normalized, moveDuration).SetEase(TweenEaseUtility.Resolve(_selectionEase)));
    }


    public void SetPlacedSlot(Slot slot)
    {
        _placedSlot = slot;
    }

    /// <summary>
    /// The order is: animate to the slot, occupy it, raise the placed event, hook completion to the
    /// tween, then run OnEntrance tags. The tags therefore run at once, not when the move finishes.
    /// </summary>
    public void PlaceOnSlot(Slot slot)
    {
        if (_currentState != State.Selected)
            return;
        if (IsSpell)
        {
            AddSpellToQueue(slot);
            return;
        }
        Tween placementTween = AnimateToSlot(slot, _placementDuration);
        slot.Occupy(this);
        GameEvents.InvokeCardPlaced(this);
        NotifyPlacementCompletedAfter(placementTween);

        InvokeTag(TagTrigger.OnEntrance);
    }


    /// <summary>
    /// Принудительная установка карты на слот без проверки состояния и с опциональной анимацией.
    /// </summary>
    public void ForcePlaceOnSlot(Slot slot, bool animate = false)
    {
        if (IsSpell)
        {
            AddSpellToQueue(slot);
            return;
        }
        // With animate false the duration is 0, so AnimateToSlot snaps and returns null, and the
        // placement-completed event fires inside this call.
        float duration = animate ? _placementDuration : 0f;
        Tween placementTween = AnimateToSlot(slot, duration);

        slot.Occupy(this);
        GameEvents.InvokeCardPlaced(this);
        NotifyPlacementCompletedAfter(placementTween);

        InvokeTag(TagTrigger.OnEntrance);
    }

    /// <summary>
    /// Starts ContractManager's death coroutine on this card, then raises OnCardDied. OnCardDeath
    /// reacts only when the event names this card.
    /// </summary>
    public void ProcessDeath(Card killer)
    {
        if (ContractManager.Instance != null)
        {
            StartCoroutine(ContractManager.Instance.ProcessCardDeath(this));
        }

        GameEvents.InvokeCardDied(this, killer);
    }

    private void Awake()
    {
        // The collider is cached once, and only a BoxCollider can be trimmed or restored. Any
        // other collider type skips those steps.
        _interactionCollider = GetComponent<Collider>();
        _boxCollider = _interactionCollider as BoxCollider;
        if (_boxCollider != null)
        {
            _fullColliderCenter = _boxCollider.center;
            _fullColliderSize = _boxCollider.size;
        }
        _handBaseLocalRotation = transform.localRotation;

        if (_hoverVisual == null)
        {
            // With no hover visual assigned, the first Canvas among the children, inactive ones
            // included, becomes the hover visual.
            Canvas visualCanvas = GetComponentInChildren<Canvas>(true);
            if (visualCanvas != null)
            {
                _hoverVisual = visualCanvas.transform;
            }
        }

        if (_hoverVisual == null)
        {
            return;
        }

        _hoverVisualInitialPosition = _hoverVisual.localPosition;
        _hoverVisualInitialScale = _hoverVisual.localScale;
        _hoverCanvas = _hoverVisual.GetComponent<Canvas>();
        if (_hoverCanvas == null)
        {
            return;
        }

        // The canvas's own sorting is saved so hover can later be undone exactly.
        _hoverCanvasOverrideSorting = _hoverCanvas.overrideSorting;
        _hoverCanvasSortingOrder = _hoverCanvas.sortingOrder;
    }

    private void OnEnable()
    {
        GameEvents.OnTableViewChanged += HandleTableViewChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnTableViewChanged -= HandleTableViewChanged;
        // A disabled card snaps out of zoom without animation, so it does not come back enabled at
        // zoom scale.
        SetPlacedZoom(false, false);
    }

    /// <summary>
    /// Sets state Placed and table visual mode, restores the full collider and reparents to the
    /// slot. Rotation and scale snap at once; only position is tweened. With slot null it returns
    /// null and changes nothing.
    /// </summary>
    public Tween AnimateToSlot(Slot slot, float duration)
    {
        if (slot == null)
        {
            return null;
        }

        transform.DOKill();
        _moveTween?.Kill();

        _currentState = State.Placed;
        SetCardVisualMode(CardUI.VisualMode.Table);
        RestoreFullCollider();
        _placedSlot = slot;
        // worldPositionStays true keeps the card where it is on screen, so the local move below
        // travels from there to the slot origin.
        transform.SetParent(slot.transform, true);
        Vector3 placedLocalPosition = _cardData.Data.cardType == CardType.Spell ? new Vector3(PlacedLocalPosition.x, PlacedLocalPosition.y + 0.05f, PlacedLocalPosition.z) : PlacedLocalPosition;
        PreparePlacedVisualState(placedLocalPosition, Vector3.one);
        transform.localScale = Vector3.one;
        transform.localRotation = Quaternion.identity;

        // A zero or negative duration snaps through NormalizePlacedTransform and returns null,
        // which NotifyPlacementCompletedAfter treats as already finished.
        if (duration <= 0f)
        {
            NormalizePlacedTransform(slot);
            return null;
        }

        return transform
            .DOLocalMove(PlacedLocalPosition, duration)
            .SetEase(TweenEaseUtility.Resolve(_placementEase))
            .OnComplete(() => NormalizePlacedTransform(slot));
    }

    private void OnDestroy()
    {
        GameEvents.OnCardDied -= OnCardDeath;
        _moveTween?.Kill();
        if (_hoverVisual != null)
        {
            _hoverVisual.DOKill();
        }
        transform.DOKill();
    }

    /// <summary>
    /// Nothing happens while paused. An Idle click is reported to GameEvents only with hand
    /// interaction on, and a Placed click toggles zoom only in table view.
    /// </summary>
    private void OnMouseDown()
    {
        if (GamePauseEvents.IsPaused)
        {
            return;
        }

        switch (_currentState)
        {
            case State.Idle:
                if (!_handInteractionEnabled)
                {
                    return;
                }

                GameEvents.InvokeCardClickedInHand(this);
                break;

            case State.Placed:
                if (!GameEvents.IsTableViewActive)
                {
                    return;
                }

                TogglePlacedZoom();
                break;
        }
    }

    private void OnMouseEnter()
    {
        if (GamePauseEvents.IsPaused)
        {
            return;
        }

        if (_currentState == State.Idle)
        {
            if (!_handInteractionEnabled)
            {
                return;
            }

            if (_isHoverVisualRaised)
            {
                return;
            }

            GameEvents.InvokeCardHoveredInHand(this);
            _isHoverVisualRaised = true;
            if (_hoverVisual != null)
            {
                _hoverVisual.DOKill();
                // Only the visual child is scaled and lifted, so the collider stays put under the
                // cursor. This keeps enter and exit from flickering while the visual moves.
                _hoverVisual.DOScale(_hoverVisualInitialScale * _hoverScaleMultiplier, _hoverAnimDuration).SetEase(TweenEaseUtility.Resolve(_hoverEase));
                // World up is converted into the parent's local space, so this part of the lift is
                // straight up however the hand is tilted. For example, 0.025 along local up plus
                // 0.08 along world up.
                Vector3 upwardLift = _hoverVisual.parent != null
                    ? _hoverVisual.parent.InverseTransformVector(Vector3.up * _hoverUpwardLift)
                    : Vector3.up * _hoverUpwardLift;
                Vector3 hoverPosition = _hoverVisualInitialPosition + Vector3.up * _hoverLift + upwardLift;
                _hoverVisual
                    .DOLocalMove(hoverPosition, _hoverAnimDuration)
                    .SetEase(TweenEaseUtility.Resolve(_hoverEase));
                if (_hoverCanvas != null)
                {
                    _hoverCanvas.overrideSorting = true;
                    // 32767 is the highest sortingOrder Unity accepts, so the raised card draws
                    // above every other canvas order.
                    _hoverCanvas.sortingOrder = 32767;
                }
            }
        }
        else if (_currentState == State.Placed)
        {
            // In table view, hovering a placed card is reported as hovering its slot.
            if (_placedSlot != null && GameEvents.IsTableViewActive)
            {
                GameEvents.InvokeSlotHoverEnter(_placedSlot);
            }
        }
    }

    private void OnMouseOver()
    {
        // Maintains the visible lift when the cursor returns to the raised visual.
        if (_currentState == State.Idle
            && _handInteractionEnabled
            && !_isHoverVisualRaised)
        {
            // OnMouseEnter returns early while the visual is raised, so this call only re-raises a
            // card whose hover was reset while the cursor stayed on the collider.
            OnMouseEnter();
        }
    }

    private void OnMouseExit()
    {
        if (_currentState == State.Idle)
        {
            RestoreHoverVisual();
        }
        else if (_currentState == State.Placed)
        {
            if (_placedSlot != null)
            {
                // The exit event is sent whenever the card has a slot, without the table-view
                // check used on enter.
                GameEvents.InvokeSlotHoverExit(_placedSlot);
            }
        }
    }

    /// <summary>
    /// Clears the raised flag even without a visual, then tweens scale and position back and
    /// restores the saved canvas sorting.
    /// </summary>
    private void RestoreHoverVisual()
    {
        _isHoverVisualRaised = false;
        if (_hoverVisual == null)
        {
            return;
        }

        _hoverVisual.DOKill();
        _hoverVisual.DOScale(_hoverVisualInitialScale, _hoverAnimDuration).SetEase(TweenEaseUtility.Resolve(_hoverEase));
        _hoverVisual.DOLocalMove(_hoverVisualInitialPosition, _hoverAnimDuration).SetEase(TweenEaseUtility.Resolve(_hoverEase));
        if (_hoverCanvas != null)
        {
            _hoverCanvas.overrideSorting = _hoverCanvasOverrideSorting;
            _hoverCanvas.sortingOrder = _hoverCanvasSortingOrder;
        }
    }

    /// <summary>
    /// The order is stored as the one to restore. It is applied at once only when the card is not
    /// raised, so a hovered card stays on top until RestoreHoverVisual applies it.
    /// </summary>
    public void SetHandSortingOrder(int sortingOrder)
    {
        _hoverCanvasOverrideSorting = true;
        _hoverCanvasSortingOrder = sortingOrder;
        if (_hoverCanvas == null || _isHoverVisualRaised)
        {
            return;
        }

        _hoverCanvas.overrideSorting = true;
        _hoverCanvas.sortingOrder = sortingOrder;
    }

    /// <summary>
    /// Trims the collider's right side so neighbouring hand cards do not overlap, keeping the left
    /// edge in place. With full width 1.0, spacing 0.6 and inset 0.05, the width becomes 0.55 and
    /// the center moves left by 0.225. The rightmost card, or spacing at least the full width,
    /// keeps the full collider. The width is clamped to between 0.01 and the full width.
    /// </summary>
    public void ConfigureHandCollider(float spacing, bool isRightmost, float seamInset)
    {
        if (_boxCollider == null)
        {
            return;
        }

        if (isRightmost || spacing >= _fullColliderSize.x)
        {
            RestoreFullCollider();
            return;
        }

        float width = Mathf.Clamp(spacing - seamInset, 0.01f, _fullColliderSize.x);
        Vector3 size = _fullColliderSize;
        size.x = width;
        Vector3 center = _fullColliderCenter;
        center.x -= (_fullColliderSize.x - width) * 0.5f;
        _boxCollider.size = size;
        _boxCollider.center = center;
    }

    private void RestoreFullCollider()
    {
        if (_boxCollider == null)
        {
            return;
        }

        _boxCollider.center = _fullColliderCenter;
        _boxCollider.size = _fullColliderSize;
    }

    /// <summary>
    /// Resets zoom, switches to table visuals and records the base pose that later zoom toggles
    /// return to.
    /// </summary>
    private void PreparePlacedVisualState(Vector3 localPosition, Vector3 localScale)
    {
        _isPlacedZoomed = false;
        SetCardVisualMode(CardUI.VisualMode.Table);
        _placedBaseLocalPosition = localPosition;
        _placedBaseScale = localScale;
        SetCanvasSortingOrder(_placedSortingOrder);
    }

    /// <summary>
    /// Does nothing if the card is no longer a child of this slot. Otherwise it snaps to the slot
    /// origin with identity rotation and unit scale, and resets the zoom base to match.
    /// </summary>
    private void NormalizePlacedTransform(Slot slot)
    {
        if (slot == null || transform.parent != slot.transform)
        {
            return;
        }

        _isPlacedZoomed = false;
        SetCardVisualMode(CardUI.VisualMode.Table);
        _placedSlot = slot;
        _placedBaseLocalPosition = PlacedLocalPosition;
        _placedBaseScale = Vector3.one;
        transform.localPosition = PlacedLocalPosition;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        SetCanvasSortingOrder(_placedSortingOrder);
    }

    private void TogglePlacedZoom()
    {
        if (_currentState != State.Placed || !GameEvents.IsTableViewActive)
        {
            return;
        }

        SetPlacedZoom(!_isPlacedZoomed, true);
    }

    private void HandleTableViewChanged(bool isTableViewActive)
    {
        if (isTableViewActive || _currentState != State.Placed)
        {
            return;
        }

        SetPlacedZoom(false, true);
    }

    /// <summary>
    /// Zooming in needs Placed and table view, while zooming out needs only Placed. Repeated
    /// requests for the current state are ignored.
    /// </summary>
    private void SetPlacedZoom(bool zoomed, bool animate)
    {
        if (_currentState != State.Placed || (zoomed && !GameEvents.IsTableViewActive))
        {
            return;
        }

        if (_isPlacedZoomed == zoomed)
        {
            return;
        }

        // Kill(true) completes the placement tween, running its completion callbacks
        // (normalization and the completed event) before the zoom flag is set. Normalization
        // resets the flag, so this order matters.
        _placementTween?.Kill(true);
        _isPlacedZoomed = zoomed;
        transform.DOKill();

        CardUI.VisualMode visualMode = zoomed ? CardUI.VisualMode.TableZoom : CardUI.VisualMode.Table;
        if (animate)
        {
            MorphCardVisualMode(visualMode, _placedZoomDuration, _placedZoomEase);
        }
        else
        {
            SetCardVisualMode(visualMode);
        }

        // Zoomed target: base position plus the lift and back-row offset, and base scale times the
        // multiplier. With base one, 1.75 and a lift of 0.08, that is scale 1.75 at 0.08 above the
        // base.
        Vector3 targetLocalPosition = _isPlacedZoomed ? _placedBaseLocalPosition + GetPlacedZoomOffset() : _placedBaseLocalPosition;
        Vector3 targetScale = _isPlacedZoomed ? _placedBaseScale * _placedZoomScaleMultiplier : _placedBaseScale;
        if (animate && _placedZoomDuration > 0f)
        {
            transform
                .DOLocalMove(targetLocalPosition, _placedZoomDuration)
                .SetEase(TweenEaseUtility.Resolve(_placedZoomEase));
            transform
                .DOScale(targetScale, _placedZoomDuration)
                .SetEase(TweenEaseUtility.Resolve(_placedZoomEase));
        }
        else
        {
            transform.localPosition = targetLocalPosition;
            transform.localScale = targetScale;
        }

        SetCanvasSortingOrder(_isPlacedZoomed ? _placedZoomSortingOrder : _placedSortingOrder);
    }

    /// <summary>
    /// Returns a vertical lift, plus, for a back-row card, a push toward the front slot in the same
    /// column. Any missing service, slot or offset falls back to the lift alone.
    /// </summary>
    private Vector3 GetPlacedZoomOffset()
    {
        Vector3 verticalLift = Vector3.up * _placedZoomLift;
        if (_placedSlot == null || _backRowZoomCenterOffset <= 0f)
        {
            return verticalLift;
        }

        ISlotService slotService = ServiceLocator.Get<ISlotService>();
        if (slotService == null)
        {
            return verticalLift;
        }

        int placedLine = slotService.GetLineNumber(_placedSlot);
        BattleManager.Type side = _placedSlot.TypeOfSlot;
        bool isBackRow = (side == BattleManager.Type.Player && placedLine == 4)
                         || (side == BattleManager.Type.Enemy && placedLine == 1);
        if (!isBackRow)
        {
            return verticalLift;
        }

        int column = slotService.GetColumnNumber(_placedSlot);
        int frontLine = side == BattleManager.Type.Player ? 3 : 2;
        Slot frontSlot = slotService.FindSlotByCoordinates(column, frontLine);
        if (frontSlot == null)
        {
            return verticalLift;
        }

        Vector3 slotUp = _placedSlot.transform.up;
        Vector3 towardCenter = Vector3.ProjectOnPlane(
            frontSlot.transform.position - _placedSlot.transform.position, slotUp);
        // The direction is projected onto the slot's plane. A near-zero result, such as two slots
        // at the same spot, is not normalized, and the plain lift is used.
        if (towardCenter.sqrMagnitude <= 0.000001f)
        {
            return verticalLift;
        }

        // Scaled to _backRowZoomCenterOffset, such as 0.1 world units, and converted into the
        // parent's local space, because the zoom moves localPosition.
        towardCenter = towardCenter.normalized * _backRowZoomCenterOffset;
        Transform parent = transform.parent;
        Vector3 localCenterOffset = parent != null
            ? parent.InverseTransformVector(towardCenter)
            : towardCenter;
        return verticalLift + localCenterOffset;
    }

    /// <summary>
    /// Unlike SetHandSortingOrder, this applies the order even while the hover visual is raised,
    /// and stores it as the value to restore.
    /// </summary>
    private void SetCanvasSortingOrder(int sortingOrder)
    {
        _hoverCanvasOverrideSorting = true;
        _hoverCanvasSortingOrder = sortingOrder;
        if (_hoverCanvas == null)
        {
            return;
        }

        _hoverCanvas.overrideSorting = true;
        _hoverCanvas.sortingOrder = sortingOrder;
    }

    /// <summary>
    /// The collider is fetched lazily when Awake has not cached it yet.
    /// </summary>
    private void SetInteractionCollider(bool enabled)
    {
        if (_interactionCollider == null)
        {
            _interactionCollider = GetComponent<Collider>();
        }

        if (_interactionCollider != null)
        {
            _interactionCollider.enabled = enabled;
        }
    }

    /// <summary>
    /// A null tween means placement already finished, so the completed event fires at once.
    /// </summary>
    private void NotifyPlacementCompletedAfter(Tween placementTween)
    {
        _placementTween = placementTween;
        if (placementTween == null)
        {
            GameEvents.InvokeCardPlacementCompleted(this);
            return;
        }

        // Using += instead of OnComplete keeps the NormalizePlacedTransform callback from
        // AnimateToSlot. The transform is normalized first, then listeners are told.
        placementTween.onComplete += () => GameEvents.InvokeCardPlacementCompleted(this);
    }

    /// <summary>
    /// A spell does not occupy the slot or run tags. It is queued, its collider is switched off,
    /// and it is animated onto the slot at 0.8 of its hand scale, slightly raised.
    /// </summary>
    private void AddSpellToQueue(Slot slot)
    {
        // 1. Добавляем в очередь AutoBattleManager
        AutoBattleManager autoBattle = Object.FindAnyObjectByType<AutoBattleManager>();
        if (autoBattle != null)
        {
            autoBattle.AddPendingSpell(this, slot);
        }
        else
        {
            // The card is still moved onto the slot even if no AutoBattleManager is found.
            Debug.LogError("AutoBattleManager не найден!");
        }

        RestoreFullCollider();
        Collider col = GetComponent<Collider>();
        if (col != null) col.enabled = false;

        // 2. Перемещаем карту на слот
        _moveTween?.Kill();
        _placedSlot = slot;
        transform.SetParent(slot.transform, true);
        PreparePlacedVisualState(new Vector3(0f, 0.015f, 0f), _initialScale * 0.8f);

        // Only the move tween drives the completion event; rotation and scale run alongside it
        // over the same duration.
        Tween placementTween = transform
            .DOLocalMove(_placedBaseLocalPosition, _placementDuration)
            .SetEase(TweenEaseUtility.Resolve(_placementEase));

        transform
            .DOLocalRotate(Vector3.zero, _placementDuration)
            .SetEase(TweenEaseUtility.Resolve(_placementEase));

        transform
            .DOScale(_placedBaseScale, _placementDuration)
            .SetEase(TweenEaseUtility.Resolve(_placementEase));

        GameEvents.InvokeCardPlaced(this);
        NotifyPlacementCompletedAfter(placementTween);
        // The state becomes Placed only after the placed event is raised, so listeners of that
        // event still see the earlier state.
        _currentState = State.Placed;
    }

    /// <summary>
    /// Every subscribed card receives every death, so it checks the dying card is itself. _isDead
    /// keeps repeated events from running the death twice.
    /// </summary>
    private void OnCardDeath(Card card, Card killerCard)
    {
        if (IsSpell || card != this || _isDead)
            return;

        _isDead = true;

        // A card with the Shield tag removes the armor it gave before its OnDeath tags run.
        if (CardExtensions.HasTag(this, "Shield"))
            RemoveAllShieldArmor();
        InvokeTag(TagTrigger.OnDeath);

        // The slot is cleared only if it still holds this card, so a slot that has taken a new
        // card is left alone.
        if (_placedSlot != null && _placedSlot.CurrentCard == this)
            _placedSlot.Clear();

        Debug.Log($"Карта {gameObject.name} умерла, убираем с поля.");
        // The 0.5 s delay keeps the object alive a little longer after the slot is cleared.
        Destroy(gameObject, 0.5f);
    }
    private void RemoveAllShieldArmor()
    {
        // Unity's overloaded equality makes this true for a destroyed component.
        if (this == null) return;

        var slotService = ServiceLocator.Get<ISlotService>();
        if (slotService == null)
        {
            Debug.LogWarning("Card: ISlotService не зарегистрирован, не могу удалить броню.");
            return;
        }

        var occupiedSlots = slotService.GetOccupiedSlots();
        foreach (var slot in occupiedSlots)
        {
            var card = slot.CurrentCard;
            if (card == null || card.Damagable == null) continue;

            var damagable = card.Damagable;

            // Every card on an occupied slot loses armor whose source is this card; cards without
            // a damagable are skipped.
            if (damagable != null)
                damagable.RemoveArmorFromSource(this);

        }
    }
    private void SetCardVisualMode(CardUI.VisualMode mode)
    {
        CardUI ui = GetComponent<CardUI>();
        if (ui != null)
        {
            ui.SetVisualMode(mode);
        }
    }

    private void MorphCardVisualMode(
        CardUI.VisualMode mode,
        float duration,
        AnimationCurve ease)
    {
        CardUI ui = GetComponent<CardUI>();
        if (ui != null)
        {
            ui.MorphToVisualMode(mode, duration, ease);
        }
    }

    /// <summary>
    /// Computes the squared length by hand. It must be above 1e-6 and finite for the rotation to
    /// count as usable.
    /// </summary>
    private static bool IsValidRotation(Quaternion rotation)
    {
        float sqrMagnitude = rotation.x * rotation.x
                             + rotation.y * rotation.y
                             + rotation.z * rotation.z
                             + rotation.w * rotation.w;
        return sqrMagnitude > 0.000001f && !float.IsNaN(sqrMagnitude) && !float.IsInfinity(sqrMagnitude);
    }
    /// <summary>
    /// Without a slot service no tags run. On entrance, the shield step runs before the card's own
    /// bindings. Each binding whose trigger matches executes in list order with its resolved value
    /// and the card's current slot.
    /// </summary>
    private void InvokeTag(TagTrigger trigger)
    {
        var slotService = ServiceLocator.Get<ISlotService>();
        if (slotService == null)
        {
            Debug.LogError("Card: ISlotService не зарегистрирован, теги не будут выполнены!");
            return;
        }
        if (trigger == TagTrigger.OnEntrance)
        {
            ShieldTagSO.ApplyShieldToNewCard(this, slotService);
        }
        foreach (var binding in _tagBindings)
        {
            if (binding.trigger == trigger)
            {
                binding.tag.Execute(this, _placedSlot, slotService, binding.ResolveValue(this));
            }
        }
    }


}
