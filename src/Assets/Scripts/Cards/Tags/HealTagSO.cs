using System.Collections.Generic;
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

        int amount = value > 0 ? value : _healAmount;
        foreach (Card card in ResolveTargets(target, slot, slotService))
        {
            if (card == null || card.Damagable == null || card.Damagable.CurrentHealth <= 0)
                continue;
            card.Damagable.Heal(amount);
            GameEvents.InvokeUnitHealed(card.Damagable, amount);
        }
    }

    private List<Card> ResolveTargets(Card owner, Slot slot, ISlotService slotService)
    {
        var targets = new List<Card>();
        switch (_target)
        {
            case HealTarget.Self:
            case HealTarget.Owner:
                targets.Add(owner);
                break;
            case HealTarget.Target:
                targets.Add(slot != null && slot.CurrentCard != null ? slot.CurrentCard : owner);
                break;
            case HealTarget.ColumnAlly:
                if (slot != null)
                    targets.AddRange(slotService.GetAlliesInColumn(slotService.GetColumnNumber(slot), owner.TypeOfCard).FindAll(c => c != owner));
                break;
            case HealTarget.AllAllies:
                targets.AddRange(slotService.GetAllies(owner.TypeOfCard).FindAll(c => c != owner));
                break;
            case HealTarget.RandomAlly:
                List<Card> damaged = slotService.GetAllies(owner.TypeOfCard)
                    .FindAll(c => c != owner && c.Damagable != null && c.Damagable.CurrentHealth < c.Damagable.MaxHealth);
                if (damaged.Count > 0)
                    targets.Add(damaged[Random.Range(0, damaged.Count)]);
                break;
        }
        return targets;
    }
}
