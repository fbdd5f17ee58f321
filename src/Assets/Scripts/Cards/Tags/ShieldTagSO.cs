/*
 * Grants armor tied to a source card. Execute gives it to the resolved targets when the tag fires,
 * and ApplyShieldToNewCard lets a card placed later collect armor from shield tags already on its
 * allies. Both use a positive binding value, or else the asset's _armorAmount.
 */
using UnityEngine;

/// <summary>Даёт броню союзникам, пока карта-источник жива.</summary>
[CreateAssetMenu(fileName = "New_ShieldTag", menuName = "Cards/Tags/Shield")]
public class ShieldTagSO : TagSO
{
    [SerializeField] private ShieldTarget _target = ShieldTarget.ColumnAlly;
    [SerializeField, Min(0)] private int _armorAmount = 1;

    public override void Execute(Card target, Slot slot, ISlotService slotService, int value)
    {
        if (target == null)
            return;

        int amount = value > 0 ? value : _armorAmount;
        // Accepts every candidate, so RandomAlly picks among all allies except the owner.
        foreach (Card card in ResolveTargets(_target, target, slot, slotService, c => true))
        {
            if (card != null && card.Damagable != null)
                card.Damagable.AddArmorFromSource(target, amount);
        }
    }

    /// <summary>Новая карта получает броню от уже стоящих союзников со щитом на всех или на колонку.</summary>
    public static void ApplyShieldToNewCard(Card card, ISlotService slotService)
    {
        if (card == null || card.Damagable == null || slotService == null)
            return;

        Slot cardSlot = slotService.GetSlotOfCard(card);
        foreach (Card source in slotService.GetAllies(card.TypeOfCard))
        {
            if (source == null || source == card)
                continue;

            foreach (TagTriggerBinding binding in source.TagBindings)
            {
                if (!(binding?.tag is ShieldTagSO shield))
                    continue;

                // AllAllies always covers the new card. ColumnAlly covers it only when the new
                // card has a slot in the same column as the source. Any other target kind gives
                // the new card no armor.
                bool covers = shield._target == ShieldTarget.AllAllies
                              || (shield._target == ShieldTarget.ColumnAlly && cardSlot != null
                                  && slotService.GetColumnNumber(slotService.GetSlotOfCard(source)) == slotService.GetColumnNumber(cardSlot));
                if (!covers)
                    continue;

                int value = binding.ResolveValue(source);
                card.Damagable.AddArmorFromSource(source, value > 0 ? value : shield._armorAmount);
            }
        }
    }
}
