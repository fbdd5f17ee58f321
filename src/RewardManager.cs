/*
 * Heals the side that made a kill by the dead card's bounty. When a card dies, the killer's own
 * type picks the player or enemy Damagable. A killer of type None is attributed through the slot
 * service, by the side of the slot it stands in. Only health actually gained is reported, through
 * SoulRewardGained.
 */
using UnityEngine;

public class RewardManager : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Damagable игрока.")]
    [SerializeField] private Damagable _playerDamagable;

    [Tooltip("Damagable врага.")]
    [SerializeField] private Damagable _enemyDamagable;

    private ISlotService _slotService;

    private void Awake()
    {
        // If the service is missing, only the neutral-killer branch is affected; it logs an error
        // and returns.
        _slotService = ServiceLocator.Get<ISlotService>();

        if (_slotService == null)
            Debug.LogError("RewardManager: ISlotService не зарегистрирован в ServiceLocator!");
    }

    private void OnEnable()
    {
        GameEvents.OnCardDied += OnCardDied;
    }

    private void OnDisable()
    {
        GameEvents.OnCardDied -= OnCardDied;
    }

    private void OnCardDied(Card deadCard, Card killer)
    {
        if (deadCard == null)
            return;

        // A card whose data forbids bounty gives nothing, whoever killed it.
        if (!deadCard.Data.CanGiveBounty)
            return;

        Damagable beneficiaryDamagable = null;

        if (killer != null)
        {
            if (killer.TypeOfCard == BattleManager.Type.Player)
            {
                beneficiaryDamagable = _playerDamagable;
            }
            else if (killer.TypeOfCard == BattleManager.Type.Enemy)
            {
                beneficiaryDamagable = _enemyDamagable;
            }
            else if (killer.TypeOfCard == BattleManager.Type.None)
            {
                // A neutral killer's side comes from the slot it occupies. A killer found in no
                // slot leaves the beneficiary null.
                if (_slotService == null)
                {
                    Debug.LogError("RewardManager: ISlotService не доступен!");
                    return;
                }

                Slot killerSlot = _slotService.GetSlotOfCard(killer);

                if (killerSlot != null)
                {
                    if (killerSlot.TypeOfSlot == BattleManager.Type.Player)
                    {
                        beneficiaryDamagable = _playerDamagable;
                    }
                    else if (killerSlot.TypeOfSlot == BattleManager.Type.Enemy)
                    {
                        beneficiaryDamagable = _enemyDamagable;
                    }
                }
            }
        }

        // Null here covers no killer, an unknown killer type, or a neutral killer outside any
        // player or enemy slot.
        if (beneficiaryDamagable == null)
        {
            Debug.Log($"Смерть {deadCard.name} произошла без убийцы или убийца не на поле, награда никому не выдана.");
            return;
        }

        int bounty = deadCard.Bounty;
        // A zero or negative bounty skips both the heal and the event.
        if (bounty > 0)
        {
            int beforeHealth = beneficiaryDamagable.CurrentHealth;
            beneficiaryDamagable.Heal(bounty);
            // The event gets the real gain, not the bounty. If Heal stops at a cap, for example 8
            // to 10 with bounty 5, it receives 2.
            int actualHealed = beneficiaryDamagable.CurrentHealth - beforeHealth;
            if (actualHealed > 0)
            {
                // With no health gained, no event fires, though the log still reports the bounty.
                GameEvents.InvokeSoulRewardGained(beneficiaryDamagable, actualHealed, deadCard);
            }
            Debug.Log($"Награда {bounty} душ за убийство {deadCard.name} (убийца: {killer?.name ?? "none"})");
        }
    }
}
