/*
 * Handles picking a hand card and placing it on a board slot. A hand click is ignored while a
 * mandatory draw or a mulligan is pending, and outside hand view it only moves the camera.
 * Otherwise SelectCard moves the card to the wait point, highlights every slot
 * IsSlotAvailableForCard approves, and hooks hover previews. A slot click leads to TryPlaceCard,
 * which checks the health cost, places the card, deselects it, takes the cost from the player and
 * schedules the camera's return. Deselection and ResetForNewBattle clear highlights, unhook
 * previews and raise CardDeselected. The slot list is built once in Awake from the slot map.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

public class SelectionManager : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Менеджер камер.")]
    [SerializeField] private CameraManager _cameraManager;

    [Tooltip("Позиция ожидания для выбранной карты.")]
    [SerializeField] private Transform _cardWaitPosition;

    [Tooltip("Damagable игрока (для стоимости).")]
    [SerializeField] private Damagable _playerDamagable;

    [Tooltip("Менеджер муллигана.")]
    [SerializeField] private MulliganManager _mulliganManager;

    [Tooltip("Время возврата камеры после выставления карты.")]
    [SerializeField] private float _returnDelay = 1f;

    // сервис который будем хранить сами
    private ISlotService _slotService;
    private ITargetPreviewService _targetPreviewService;

    /// <summary>
    /// Filled once in Awake; slots added to the map later are never highlighted.
    /// </summary>
    private List<Slot> _slots = new List<Slot>();
    private Card _selectedCard = null;
    /// <summary>
    /// Non-null while a camera return is pending; it is cleared when the coroutine finishes or is
    /// stopped.
    /// </summary>
    private Coroutine _returnCoroutine;
    /// <summary>
    /// Mirrors whether the camera's last reported view is Hand.
    /// </summary>
    private bool _isHandModeActive;
    public Card SelectedCard => _selectedCard;
    public bool IsReturnScheduled => _returnCoroutine != null;


    private void Awake()
    {
        _slotService = ServiceLocator.Get<ISlotService>();
        if (_slotService == null)
        {
            // Fallback: the scene's SlotsMap is wrapped in a new service and registered, so later
            // lookups find it.
            Debug.LogWarning("SelectionManager: ISlotService не зарегистрирован, ищем SlotsMap вручную...");
            SlotsMap map = FindAnyObjectByType<SlotsMap>();
            if (map != null)
            {
                _slotService = new SlotService(map);
                ServiceLocator.Register<ISlotService>(_slotService);
                Debug.Log("SelectionManager: SlotsMap найден, сервис создан и зарегистрирован.");
            }
            else
            {
                Debug.LogError("SelectionManager: SlotsMap не найден!");
            }
        }

        _targetPreviewService = ServiceLocator.Get<ITargetPreviewService>();
        if (_targetPreviewService == null)
            Debug.LogWarning("SelectionManager: ITargetPreviewService не зарегистрирован!");

        if (_slotService != null)
        {
            SlotsMap map = _slotService.GetSlotsMap();
            if (map != null)
            {
                _slots.Clear();
                // One slot per map cell, in map order.
                foreach (var cell in map.Map)
                {
                    _slots.Add(cell.SlotInCell);
                }
                Debug.Log($"SelectionManager: загружено {_slots.Count} слотов.");
            }
            else
            {
                Debug.LogError("SelectionManager: GetSlotsMap() вернул null! Проверьте, что SlotsMap назначен в GameBootstrapper.");
            }
        }
        else
        {
            Debug.LogError("SelectionManager: не удалось получить ISlotService!");
        }

        // A missing Inspector reference is looked up in the scene, and the player by its tag.
        if (_cameraManager == null)
            _cameraManager = FindAnyObjectByType<CameraManager>();

        if (_playerDamagable == null)
        {
            GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
            if (playerObj != null)
                _playerDamagable = playerObj.GetComponent<Damagable>();
        }

        if (_mulliganManager == null)
            _mulliganManager = FindAnyObjectByType<MulliganManager>();

        if (_cardWaitPosition == null)
            Debug.LogError("SelectionManager: CardWaitPosition не назначен!");
    }


    private void OnEnable()
    {
        GameEvents.OnCardClickedInHand += OnCardClickedInHand;
        GameEvents.OnSlotClicked += OnSlotClicked;
        GameEvents.OnCameraChanged += OnCameraChanged;

        // Syncs the hand-mode flag with the current view at once, since a view change before
        // enabling was not received.
        if (_cameraManager != null)
            OnCameraChanged(_cameraManager.CurrentView);
    }

    private void OnDisable()
    {
        GameEvents.OnCardClickedInHand -= OnCardClickedInHand;
        GameEvents.OnSlotClicked -= OnSlotClicked;
        GameEvents.OnCameraChanged -= OnCameraChanged;
    }


    public void SelectCard(Card card)
    {
        // Selecting the already selected card does nothing; a different selection is returned to
        // the hand first.
        if (_selectedCard == card)
            return;

        if (_selectedCard != null && _selectedCard != card)
            DeselectCard();

        _selectedCard = card;
        card.SelectCard();
        // The card may refuse selection. The state is checked afterwards, and if the card is not
        // Selected the selection is dropped with no camera move or highlights.
        if (card.CurrentState != Card.State.Selected)
        {
            _selectedCard = null;
            return;
        }

        _cameraManager?.MoveToTable();

        if (_cardWaitPosition != null)
            card.MoveTo(_cardWaitPosition.position, _cardWaitPosition.rotation);
        else
            Debug.LogError("CardWaitPosition is null!");

        // Each slot is rated on its own; the count is only for the log.
        bool isSpell = card.Data.Type == CardType.Spell;
        int availableCount = 0;
        foreach (var slot in _slots)
        {
            bool available = IsSlotAvailableForCard(card, slot, isSpell);
            slot.SetAvailable(available, isSpell);
            if (available) availableCount++;
        }
        Debug.Log($"SelectionManager: подсвечено {availableCount} слотов из {_slots.Count} для карты {card.name} (TypeOfCard={card.TypeOfCard})");

        // A new selection cancels any pending camera return, so the camera stays at the table.
        if (_returnCoroutine != null)
        {
            StopCoroutine(_returnCoroutine);
            _returnCoroutine = null;
        }

        if (_targetPreviewService != null)
        {
            // Hover handlers are added for each selection and removed by ReturnSelectedCardToHand
            // or ResetForNewBattle.
            GameEvents.OnSlotHoverEnter += OnSlotHoverEnterForPreview;
            GameEvents.OnSlotHoverExit += OnSlotHoverExitForPreview;
        }
    }

    public void DeselectCard()
    {
        ReturnSelectedCardToHand(null);
    }

    /// <summary>
    /// The completed callback runs at once when nothing is selected or no tween is running;
    /// otherwise it runs when the deselect tween finishes.
    /// </summary>
    public void ReturnSelectedCardToHand(System.Action completed)
    {
        if (_selectedCard == null)
        {
            completed?.Invoke();
            return;
        }

        Card cardToDeselect = _selectedCard;
        // The field is cleared before the events and the animation, so CardDeselected handlers see
        // no selection.
        _selectedCard = null;
        ClearHighlights();
        GameEvents.InvokeCardDeselected();

        if (_returnCoroutine != null)
        {
            StopCoroutine(_returnCoroutine);
            _returnCoroutine = null;
        }

        if (_targetPreviewService != null)
        {
            GameEvents.OnSlotHoverEnter -= OnSlotHoverEnterForPreview;
            GameEvents.OnSlotHoverExit -= OnSlotHoverExitForPreview;
            _targetPreviewService.ClearPreview();
        }

        var animation = cardToDeselect.DeselectCardAnimated();
        if (animation == null || !animation.active)
        {
            completed?.Invoke();
            return;
        }

        animation.OnComplete(() => completed?.Invoke());
    }

    public void TryPlaceCard(Slot slot)
    {
        // Placing requires table view, a selection and a slot marked available.
        if (!GameEvents.IsTableViewActive || _selectedCard == null || !slot.IsAvailable)
            return;

        bool isSpell = _selectedCard.Data.Type == CardType.Spell;
        int cost = _selectedCard.Data.Data.cost;

        // The cost must leave at least 1 health. With 5 health, cost 4 passes; cost 5 is refused,
        // and the log reports 6 needed.
        if (_playerDamagable != null && (_playerDamagable.CurrentHealth - cost) <= 0)
        {
            Debug.Log($"Недостаточно здоровья! Нужно {cost + 1}, есть {_playerDamagable.CurrentHealth}");
            GameEvents.InvokeInsufficientSouls();
            return;
        }

        // A spell is paid for before it is placed, and the camera returns at once. A unit is
        // placed first and paid for after, and the camera returns after _returnDelay.
        if (isSpell)
        {
            if (_playerDamagable != null)
                _playerDamagable.TakeDamage(cost, null);

            _selectedCard.PlaceOnSlot(slot);
            DeselectCard();
            _cameraManager?.MoveToReturn();

            if (_returnCoroutine != null)
            {
                StopCoroutine(_returnCoroutine);
                _returnCoroutine = null;
            }
        }
        else
        {
            _selectedCard.PlaceOnSlot(slot);
            DeselectCard();

            if (_playerDamagable != null)
                _playerDamagable.TakeDamage(cost, null);

            if (_returnCoroutine != null)
                StopCoroutine(_returnCoroutine);

            // Any earlier coroutine is stopped first, so only one return is ever pending.
            _returnCoroutine = StartCoroutine(ReturnCameraAfterDelay());
        }
    }

    public void ForceReturnCamera()
    {
        if (_returnCoroutine != null)
        {
            StopCoroutine(_returnCoroutine);
            _returnCoroutine = null;
        }
        _cameraManager?.MoveToReturn();
        DeselectCard();
    }

    public void ForceMoveCameraForward()
    {
        _cameraManager?.MoveNext();
    }

    public void ForceMoveCameraBackward()
    {
        _cameraManager?.MovePrevious();
    }

    public void ResetForNewBattle()
    {
        if (_returnCoroutine != null)
        {
            StopCoroutine(_returnCoroutine);
            _returnCoroutine = null;
        }
        // Kills the selected card's running tweens so it stops moving after the reset.
        if (_selectedCard != null)
            _selectedCard.transform.DOKill();

        // Unhooks the previews only when a selection exists, since that is the only time they are
        // hooked.
        if (_selectedCard != null && _targetPreviewService != null)
        {
            GameEvents.OnSlotHoverEnter -= OnSlotHoverEnterForPreview;
            GameEvents.OnSlotHoverExit -= OnSlotHoverExitForPreview;
            _targetPreviewService.ClearPreview();
        }

        _selectedCard = null;
        _isHandModeActive = false;
        ClearHighlights();
        GameEvents.InvokeCardDeselected();
    }

    public bool IsSlotAvailableForCard(Card card, Slot slot, bool isSpell)
    {
        // A null card, slot or card data makes the slot unavailable.
        if (card == null || slot == null || card.Data?.Data == null)
            return false;

        CardDataSO cardData = card.Data.Data;

        if (isSpell)
        {
            // A spell needs an occupied slot that holds a card.
            if (!slot.IsOccupied)
                return false;

            Card targetCard = slot.CurrentCard;
            if (targetCard == null)
                return false;

            foreach (var binding in card.TagBindings)
            {
                // A heal-target binding needs a Damagable target below max health; a unit at 10 of
                // 10 is not offered.
                if (binding.tag is HealTagSO healTag && healTag.Target == HealTarget.Target)
                {
                    if (targetCard.Damagable == null || targetCard.Damagable.CurrentHealth >= targetCard.Damagable.MaxHealth)
                        return false;
                }
            }

            SpellTargetType targetType = cardData.spellTargetType;
            // Neutral cards count as enemy-side targets, so they allow Any or EnemyOnly.
            if (targetCard.TypeOfCard == BattleManager.Type.None)
                return targetType == SpellTargetType.Any || targetType == SpellTargetType.EnemyOnly;

            BattleManager.Type owner = targetCard.TypeOfCard;
            return (targetType == SpellTargetType.Any)
                || (targetType == SpellTargetType.PlayerOnly && owner == BattleManager.Type.Player)
                || (targetType == SpellTargetType.EnemyOnly && owner == BattleManager.Type.Enemy);
        }
        else
        {
            // A unit needs an empty slot of its own side.
            if (!slot.IsOccupied)
                return slot.TypeOfSlot == card.TypeOfCard;
            return false;
        }
    }


    private void OnCameraChanged(CameraManager.CameraView view)
    {
        bool wasHandActive = _isHandModeActive;
        _isHandModeActive = view == CameraManager.CameraView.Hand;
        // Leaving hand view with nothing selected clears highlights; with a selection, the
        // highlights stay.
        if (wasHandActive && !_isHandModeActive && _selectedCard == null)
            ClearHighlights();
    }

    private void OnCardClickedInHand(Card card)
    {
        TurnManager turnManager = FindAnyObjectByType<TurnManager>();
        if (turnManager != null && turnManager.IsWaitingForPostBattleDraw)
        {
            Debug.Log("Выбор карт заблокирован до завершения обязательного добора.");
            return;
        }

        if (_mulliganManager != null && _mulliganManager.IsActive)
        {
            Debug.Log("Мулиган активен, выбор карты заблокирован.");
            return;
        }

        // The camera manager decides hand mode when present, otherwise the cached flag does. A
        // click outside hand view only moves the camera to the hand.
        bool isHandActive = _cameraManager != null ? _cameraManager.IsHandModeActive : _isHandModeActive;
        _isHandModeActive = isHandActive;
        if (!isHandActive)
        {
            _cameraManager?.MoveToHand();
            return;
        }
        SelectCard(card);
    }

    private void OnSlotClicked(Slot slot)
    {
        // TryPlaceCard checks availability again along with its other conditions.
        if (slot.IsAvailable)
            TryPlaceCard(slot);
    }

    private void ClearHighlights()
    {
        foreach (var slot in _slots)
            slot.SetAvailable(false);
    }


    private IEnumerator ReturnCameraAfterDelay()
    {
        yield return new WaitForSeconds(_returnDelay);
        _cameraManager?.MoveToReturn();
        // Clearing the field makes IsReturnScheduled false once the return has happened.
        _returnCoroutine = null;
    }

    private void OnSlotHoverEnterForPreview(Slot slot)
    {
        if (_selectedCard != null && _targetPreviewService != null)
            _targetPreviewService.PreviewTargets(_selectedCard, slot);
    }

    private void OnSlotHoverExitForPreview(Slot slot)
    {
        // Leaving any slot clears the whole preview, whichever slot it was.
        if (_targetPreviewService != null)
            _targetPreviewService.ClearPreview();
    }
}
