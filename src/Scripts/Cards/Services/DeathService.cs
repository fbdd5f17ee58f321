/*
 * Scans the board for cards whose health has reached zero and kills them. Cards flagged for
 * delayed death are skipped there and die only when ProcessDelayedDeathForCard is called for them.
 */
using System.Collections.Generic;
using UnityEngine;

public class DeathService : IDeathService
{
    private readonly ISlotService _slotService;

    public DeathService(ISlotService slotService)
    {
        _slotService = slotService;
    }

    public void ProcessDeaths()
    {
        List<Card> cardsToProcess = new List<Card>();
        foreach (SlotCellData cellData in _slotService.GetSlotsMap().Map)
        {
            Slot slot = cellData.SlotInCell;
            if (!slot.IsOccupied || slot.CurrentCard == null) continue;
            if (slot.CurrentCard.Damagable.CurrentHealth <= 0 && !slot.CurrentCard.HasDelayedDeath)
                cardsToProcess.Add(slot.CurrentCard);
        }
        // Killing runs as a second pass, after the scan of the slot map has finished.
        if (cardsToProcess.Count > 0)
        {
            Debug.Log($"DeathService: обрабатываем {cardsToProcess.Count} карт.");
            foreach (Card card in cardsToProcess)
                if (card != null && card.Damagable != null)
                    card.Damagable.Die(null);
        }
    }

    public void ProcessDelayedDeathForCard(Card card)
    {
        if (card == null || !card.HasDelayedDeath) return;
        // A card dies here only if it is flagged and its health is zero or less. A flagged card
        // that was healed keeps its flag.
        if (card.Damagable == null || card.Damagable.CurrentHealth > 0) return;
        card.Damagable.Die(null);
        card.ClearDelayedDeath();
    }
}
