/*
 * A board cell that holds at most one Card and shows hover and click feedback through DOTween
 * scale tweens. Game logic calls SetAvailable to mark the slot as a target, either an empty slot
 * for a card or an occupied slot for a spell. Mouse handlers raise GameEvents only while the slot
 * is available and the table view is active. Occupy and Clear decide which collider gets the
 * mouse: the slot's own collider when it is empty, the card's collider when it is occupied. During
 * spell targeting the card's collider is turned off so clicks reach the slot.
 */
using DG.Tweening;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class Slot : MonoBehaviour
{
    [Header("Slot Settings")]
    [Tooltip("Сторона, которой принадлежит слот.")]
    [SerializeField] private BattleManager.Type _typeOfSlot;

    [Header("Visual Feedback")]
    [Tooltip("Визуальный компонент (SpriteRenderer или Image).")]
    [SerializeField] private MonoBehaviour _visualComponent;
    [Tooltip("Цвет при наведении (доступный слот).")]
    [SerializeField] private Color _hoverColor = new Color(1f, 1f, 1f, 0.6f);
    [Tooltip("Цвет по умолчанию.")]
    [SerializeField] private Color _defaultColor = new Color(1f, 1f, 1f, 0.15f);
    [Tooltip("Множитель масштаба при наведении.")]
    [SerializeField] private float _hoverScale = 1.1f;
    [Tooltip("Длительность анимации.")]
    [SerializeField] private float _animDuration = 0.15f;

    private Card _currentCard;
    private bool _isAvailable;
    private bool _isSpellTarget;
    private Tweener _scaleTween;
    private Collider _slotCollider;
    private Vector3 _initialScale;

    public BattleManager.Type TypeOfSlot => _typeOfSlot;
    public bool IsOccupied => _currentCard != null;
    public Card CurrentCard => _currentCard;
    public bool IsAvailable => _isAvailable;

    private void Awake()
    {
        // Captured once, before any tween runs. Every hover, press and reset scales relative to
        // this value.
        _initialScale = transform.localScale;
        _currentCard = null;
        _isAvailable = false;
        _isSpellTarget = false;
        _slotCollider = GetComponent<Collider>();
    }

    /// <summary>
    /// The scale is reset first so that a hover enlargement is not left on a slot that is now
    /// occupied. The slot's collider is then disabled so that raycasts hit the placed card instead.
    /// </summary>
    public void Occupy(Card card)
    {
        ResetVisualScale();
        _currentCard = card;
        card.SetPlacedSlot(this);
        _isAvailable = false;
        if (_slotCollider != null) _slotCollider.enabled = false;
        EnableCardCollider(true);
    }

    /// <summary>
    /// Turns the slot's collider back on so an empty slot can be hovered and clicked again. The
    /// removed card's collider and its slot link are left alone.
    /// </summary>
    public void Clear()
    {
        ResetVisualScale();
        _currentCard = null;
        _isAvailable = false;
        if (_slotCollider != null) _slotCollider.enabled = true;
    }

    /// <summary>
    /// In spell mode only an occupied slot can be available, and while it is, the card's collider
    /// is off so the slot receives the click. In normal mode only an empty slot can be available.
    /// Example: an occupied slot given SetAvailable(true, false) ends with _isAvailable false, and
    /// its collider is false || false, so disabled.
    /// </summary>
    public void SetAvailable(bool available, bool isSpell = false)
    {
        if (isSpell)
        {
            _isAvailable = available && IsOccupied;
            EnableCardCollider(!_isAvailable);
        }
        else
        {
            _isAvailable = available && !IsOccupied;
            EnableCardCollider(true);
        }
        _isSpellTarget = isSpell && _isAvailable;
        // The slot's collider is on when the slot is a target or is empty. An occupied, untargeted
        // slot leaves clicks to its card.
        if (_slotCollider != null) _slotCollider.enabled = _isAvailable || !IsOccupied;
        if (!_isAvailable) ResetVisualScale();
    }

    private void OnMouseEnter()
    {
        if (GamePauseEvents.IsPaused) return;
        if (_isAvailable && GameEvents.IsTableViewActive)
        {
            // Killing the running tween stops an earlier shrink and this grow from fighting over
            // the scale. Example: initial scale 1 and _hoverScale 1.1 grow to 1.1 over 0.15 s.
            _scaleTween?.Kill();
            _scaleTween = transform.DOScale(_initialScale * _hoverScale, _animDuration).SetEase(Ease.OutBack);
            GameEvents.InvokeSlotHoverEnter(this);
        }
    }

    private void OnMouseExit()
    {
        // There is no pause check here, so the scale still returns while paused. The hover-exit
        // event is raised only while the table view is active.
        if (_isAvailable)
        {
            _scaleTween?.Kill();
            _scaleTween = transform.DOScale(_initialScale, _animDuration).SetEase(Ease.OutQuad);
            if (GameEvents.IsTableViewActive)
                GameEvents.InvokeSlotHoverExit(this);
        }
    }

    private void OnMouseDown()
    {
        if (GamePauseEvents.IsPaused) return;
        if (_isAvailable && GameEvents.IsTableViewActive)
        {
            // A press dips to 90 % over 0.1 s, then returns to hover scale over 0.1 s. This tween
            // is not stored in _scaleTween, so only DOKill in ResetVisualScale stops it. The click
            // event fires at once, not after the dip.
            transform.DOScale(_initialScale * 0.9f, 0.1f).SetEase(Ease.OutQuad)
                .OnComplete(() =>
                {
                    transform.DOScale(_initialScale * _hoverScale, 0.1f).SetEase(Ease.OutQuad);
                });
            GameEvents.InvokeSlotClicked(this);
        }
    }

    private void EnableCardCollider(bool enable)
    {
        // This is a no-op for an empty slot or for a card that has no Collider.
        if (_currentCard == null) return;
        Collider col = _currentCard.GetComponent<Collider>();
        if (col != null) col.enabled = enable;
    }

    private void ResetVisualScale()
    {
        _scaleTween?.Kill();
        _scaleTween = null;
        // DOKill(false) stops every tween on this transform without completing it, including the
        // untracked press tweens. The scale is then snapped back to its starting value.
        transform.DOKill(false);
        transform.localScale = _initialScale;
    }
}
