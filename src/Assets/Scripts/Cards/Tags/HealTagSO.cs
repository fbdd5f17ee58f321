/*
 * Heals the cards resolved from the configured target kind by the trigger's value or the asset's
 * default, and raises a healed event for each card it heals.
 */
using UnityEngine;

/// <summary>Лечит союзников по выбранной цели.</summary>
[CreateAssetMenu(fileName = "New_HealTag", menuName = "Cards/Tags/Heal")]
public class HealTagSO : TagSO
{
    [SerializeField] private HealTarget _target = HealTarget.Self;
    [SerializeField, Min(0)] private int _healAmount = 1;

    public HealTarget Target => _target;

    public int GetHealAmount() => _healAmount;

    public override void Execute(Card target, Slot slot, ISlotService slotService, int value)
    {
        if (target == null)
            return;

        // A positive value wins; 0 or below falls back to _healAmount.
        int amount = value > 0 ? value : _healAmount;
        // The filter only affects RandomAlly, which picks among allies below max health.
        foreach (Card card in ResolveTargets(_target, target, slot, slotService, c => c.Damagable != null && c.Damagable.CurrentHealth < c.Damagable.MaxHealth))
        {
            // Skips cards with no health left.
            if (card == null || card.Damagable == null || card.Damagable.CurrentHealth <= 0)
                continue;
            card.Damagable.Heal(amount);
            GameEvents.InvokeUnitHealed(card.Damagable, amount);
        }
    }
}
