/*
 * Runs the contract mechanic: when a card that is not itself a contract card dies with positive
 * bounty, ProcessCardDeath lowers that bounty by one and spawns a card from the configured data
 * into the dead card's slot. Awake must run first, because it fetches the slot service from
 * ServiceLocator and builds the card factory from the prefab, and both are used later. The spawned
 * card takes its owner's Damagable from the slot's side, grows in from zero scale, and then
 * TryMoveToFrontLine may shift it forward. The _isActive flag, changed through SetActive, gates
 * the whole process.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Управляет обработкой контрактов карт.
/// Когда карта с bounty умирает, уменьшает её bounty на 1
/// и создаёт на том же слоте контрактную карту.
/// </summary>
public class ContractManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake that runs; any later instance leaves it unchanged and only logs a
    /// warning.
    /// </summary>
    private static ContractManager _instance;
    
    /// <summary>
    /// Singleton-экземпляр менеджера контрактов.
    /// </summary>
    public static ContractManager Instance => _instance;

    /// <summary>
    /// Активна ли механика контракта.
    /// </summary>
    public bool IsActive => _isActive;

    /// <summary>
    /// The player and enemy fields become the owner of a spawned contract card by slot side; a slot
    /// of any other side gets neither.
    /// </summary>
    [Header("References")]
    [SerializeField] private Damagable _playerDamagable;   // Оборона игрока
    [SerializeField] private Damagable _enemyDamagable;    // Оборона врага

    [Header("Contract Settings")]
    [Tooltip("Активна ли механика контракта.")]
    [SerializeField] private bool _isActive = true;

    [Header("Card Data for Contract")]
    [Tooltip("Данные карты, которая будет создаваться по контракту.")]
    [SerializeField] private CardDataSO _contractCardData;

    [Header("Prefab")]
    [Tooltip("Префаб карты для инстанциирования.")]
    [SerializeField] private GameObject _cardPrefab;

    [Header("Animation")]
    [Tooltip("Длительность анимации появления контрактной карты (сек).")]
    [SerializeField] private float _spawnAnimationDuration = 0.4f;

    /// <summary>
    /// Created in Awake only when a prefab is assigned; otherwise it stays null.
    /// </summary>
    private ICardFactory _cardFactory;
    private ISlotService _slotService;

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Debug.LogWarning("ContractManager уже существует!");
        }

        _slotService = ServiceLocator.Get<ISlotService>();
        if (_slotService == null)
        {
            Debug.LogError("ContractManager: ISlotService не зарегистрирован в ServiceLocator!");
        }

        if (_cardPrefab != null)
        {
            _cardFactory = new CardFactory(_cardPrefab);
        }
        else
        {
            Debug.LogError("ContractManager: CardPrefab not assigned!");
        }
    }

    /// <summary>
    /// Обрабатывает смерть карты с контрактом.
    /// Уменьшает bounty карты на 1 и создаёт на её слоте контрактную карту.
    /// </summary>
    public IEnumerator ProcessCardDeath(Card deadCard)
    {
        // Contract cards never spawn another contract card, so chains stop here. Example: bounty 2
        // drops to 1 on the first death and to 0 on the next, and after that nothing spawns.
        if (!_isActive || deadCard == null || deadCard.IsContractCard || deadCard.Bounty <= 0)
        {
            yield break;
        }

        // The bounty drops before the slot lookup, so it is reduced even when no slot is found.
        deadCard.ReduceBounty(1);

        // The slot is read before the delay, so the new card goes where the dead card was at
        // death.
        Slot slot = _slotService.GetSlotOfCard(deadCard);
        if (slot == null)
        {
            yield break;
        }

        yield return new WaitForSeconds(0.25f);
        // The card is parented to the slot's parent, not to the slot; ForcePlaceOnSlot then binds
        // it to the slot.
        Card newCard = _cardFactory.CreateCard(_contractCardData, slot.transform.parent);

        if (newCard == null)
        {
            yield break;
        }

        // The card has no side of its own; ownership is carried only by OwnerDamagable below.
        newCard.TypeOfCard = BattleManager.Type.None;
        newCard.SetIsContractCard(true);

        if (slot.TypeOfSlot == BattleManager.Type.Player)
        {
            newCard.OwnerDamagable = _playerDamagable;
        }
        else if (slot.TypeOfSlot == BattleManager.Type.Enemy)
        {
            newCard.OwnerDamagable = _enemyDamagable;
        }

        newCard.ForcePlaceOnSlot(slot, false);

        // --- Анимация появления из нулевого масштаба ---
        Transform cardTransform = newCard.transform;
        // Starting from zero scale lets the OutBack ease grow the card in with a slight overshoot.
        cardTransform.localScale = Vector3.zero;

        // Waiting for the tween ensures the front-line move starts only after the card has fully
        // appeared.
        yield return cardTransform
            .DOScale(Vector3.one, _spawnAnimationDuration)
            .SetEase(Ease.OutBack)
            .WaitForCompletion();

        // После анимации пытаемся переместить контрактную карту на переднюю линию
        TryMoveToFrontLine(newCard, slot);

        Debug.Log($"Контракт: создана карта {newCard.name} на месте {deadCard.name}. Остаток bounty: {deadCard.Bounty}");
    }

    /// <summary>
    /// Пытается переместить контрактную карту на переднюю линию.
    /// </summary>
    private void TryMoveToFrontLine(Card card, Slot currentSlot)
    {
        if (card == null || currentSlot == null)
        {
            return;
        }

        int column = _slotService.GetColumnNumber(currentSlot);
        int line = _slotService.GetLineNumber(currentSlot);
        bool isPlayer = currentSlot.TypeOfSlot == BattleManager.Type.Player;

        int backLine = isPlayer ? 4 : 1;
        int frontLine = isPlayer ? 3 : 2;

        if (line == backLine)
        {
            Slot frontSlot = _slotService.FindSlotByCoordinates(column, frontLine);
            if (frontSlot != null && !frontSlot.IsOccupied)
            {
                card.AnimateToSlot(frontSlot, 0.3f);
                
                // The slot bookkeeping changes at once while the card is still moving over 0.3 s;
                // Clear before Occupy leaves the card held by only the front slot.
                currentSlot.Clear();
                frontSlot.Occupy(card);

                Debug.Log($"Контрактная карта {card.name} перемещена на переднюю линию.");
            }
        }
    }

    /// <summary>
    /// Устанавливает активность механики контракта.
    /// </summary>
    public void SetActive(bool active)
    {
        _isActive = active;
    }
}
