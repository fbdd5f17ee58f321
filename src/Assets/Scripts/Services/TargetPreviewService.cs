/*
 * Shows which cards a held card would affect if dropped on a slot: it outlines them red for attack
 * or green for heal and logs a description. PreviewTargets first clears the previous preview, then
 * may run both the attack and the heal preview for the same card. Outlined cards are recorded so
 * that ClearPreview removes exactly those outlines, while damage to a soul is signalled through a
 * GameEvents flag instead of an outline. Attack targets come from AttackService, and heal targets
 * come from slot queries driven by the card's first heal tag.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Сервис для предпросмотра целей при перетаскивании карты.
/// </summary>
public class TargetPreviewService : ITargetPreviewService
{
    private readonly ISlotService _slotService;
    private readonly AttackService _attackService;
    
    private readonly Color _attackColor = Color.red;
    private readonly Color _healColor = Color.green;
    
    /// <summary>
    /// Cards currently outlined by this service. A card is added only if its outline was found, and
    /// ClearPreview empties the list.
    /// </summary>
    private List<Card> _previewTargetCards = new List<Card>();
    
    public TargetPreviewService(ISlotService slotService, AttackService attackService)
    {
        _slotService = slotService;
        _attackService = attackService;
    }
    
    public void PreviewTargets(Card selectedCard, Slot targetSlot)
    {
        ClearPreview();
        
        // An unavailable slot shows nothing, but the earlier preview has already been cleared.
        if (selectedCard == null || targetSlot == null || !targetSlot.IsAvailable)
            return;
        
        // Only creatures with positive damage get an attack preview. The heal preview below is
        // separate, so a creature with a heal tag gets both.
        if (selectedCard.Data.Type == CardType.Creature && selectedCard.Data.Damage > 0)
        {
            PreviewAttackTarget(selectedCard, targetSlot);
        }
        
        HealTagSO healTag = GetHealTag(selectedCard);
        if (healTag != null)
        {
            PreviewHealTarget(selectedCard, targetSlot, healTag);
        }
    }
    
    public void ClearPreview()
    {
        GameEvents.SetSoulDamagePreview(false);
        
        foreach (Card card in _previewTargetCards)
        {
            if (card != null)
            {
                SetCardOutline(card, false, Color.clear);
            }
        }
        _previewTargetCards.Clear();
    }
    
    private void PreviewAttackTarget(Card selectedCard, Slot targetSlot)
    {
        Damagable target = _attackService.FindTarget(selectedCard, targetSlot);
        if (target != null)
        {
            // A Damagable without a Card is treated as a player or bot soul. It raises the soul
            // damage flag instead of getting an outline, and its name in the log comes from
            // comparing it with the player's Damagable.
            Card targetCard = target.GetComponent<Card>();
            if (targetCard != null)
            {
                HighlightCard(targetCard, _attackColor);
                Debug.Log($"<color=red>Атака:</color> {selectedCard.name} нанесёт {selectedCard.Data.Damage} урона карте {targetCard.name}.");
            }
            else
            {
                GameEvents.SetSoulDamagePreview(true);
                string targetName = (target == _attackService.GetPlayerDamagable()) ? "игроку" : "боту";
                Debug.Log($"<color=red>Атака:</color> {selectedCard.name} нанесёт {selectedCard.Data.Damage} урона {targetName}.");
            }
        }
        else
        {
            Debug.Log($"<color=orange>Атака:</color> {selectedCard.name} не найдёт целей.");
        }
    }
    
    private void PreviewHealTarget(Card selectedCard, Slot targetSlot, HealTagSO healTag)
    {
        List<Card> targets = GetHealTargets(selectedCard, targetSlot, healTag);
        
        if (targets.Count > 0)
        {
            foreach (Card target in targets)
            {
                HighlightCard(target, _healColor);
            }
            
            int healAmount = GetHealAmount(selectedCard);
            string targetNames = string.Join(", ", targets.ConvertAll(c => c.name));
            Debug.Log($"<color=green>Лечение:</color> {selectedCard.name} вылечит {targetNames} на {healAmount} здоровья.");
        }
        else
        {
            Debug.Log($"<color=orange>Лечение:</color> {selectedCard.name} не найдёт целей для лечения.");
        }
    }
    
    private List<Card> GetHealTargets(Card selectedCard, Slot targetSlot, HealTagSO healTag)
    {
        List<Card> targets = new List<Card>();
        HealTarget targetType = healTag.Target;
        ISlotService slotService = _slotService;
        
        switch (targetType)
        {
            case HealTarget.ColumnAlly:
                // Uses the column of the drop slot, not the card's current position. A slot not on
                // the map gives -1, so there are no targets.
                int column = slotService.GetColumnNumber(targetSlot);
                if (column != -1)
                {
                    List<Card> alliesInColumn = slotService.GetAlliesInColumn(column, selectedCard.TypeOfCard);
                    foreach (Card ally in alliesInColumn)
                    {
                        // An ally is listed only if it is damaged and is not the held card itself.
                        if (ally != selectedCard && ally.Damagable.CurrentHealth < ally.Damagable.MaxHealth)
                        {
                            targets.Add(ally);
                        }
                    }
                }
                break;
                
            case HealTarget.RandomAlly:
                List<Card> potentialTargets = slotService.GetAllies(selectedCard.TypeOfCard);
                potentialTargets = potentialTargets.FindAll(a => 
                    a != selectedCard && 
                    a.Damagable.CurrentHealth < a.Damagable.MaxHealth
                );
                
                if (potentialTargets.Count > 0)
                {
                    // The ally is picked anew on each preview call, so repeated previews can
                    // highlight different allies.
                    Card randomTarget = potentialTargets[Random.Range(0, potentialTargets.Count)];
                    targets.Add(randomTarget);
                }
                break;
                
            case HealTarget.AllAllies:
                List<Card> allAllies = slotService.GetAllies(selectedCard.TypeOfCard);
                foreach (Card ally in allAllies)
                {
                    if (ally != selectedCard && ally.Damagable.CurrentHealth < ally.Damagable.MaxHealth)
                    {
                        targets.Add(ally);
                    }
                }
                break;
                
            case HealTarget.Target:
                if (targetSlot.IsOccupied)
                {
                    Card target = targetSlot.CurrentCard;
                    // Only a card on the drop slot with the same TypeOfCard as the held card,
                    // other than the held card itself, qualifies.
                    if (target != null && target != selectedCard && target.TypeOfCard == selectedCard.TypeOfCard)
                    {
                        targets.Add(target);
                    }
                }
                break;
                
            // Self and Owner produce no highlighted targets.
            case HealTarget.Self:
                break;
                
            case HealTarget.Owner:
                break;
        }
        
        return targets;
    }
    
    /// <summary>
    /// Only the first heal binding counts, whatever its trigger.
    /// </summary>
    private HealTagSO GetHealTag(Card card)
    {
        foreach (TagTriggerBinding binding in card.TagBindings)
        {
            if (binding.tag is HealTagSO healTag)
            {
                return healTag;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Получает количество лечения для карты.
    /// </summary>
    private int GetHealAmount(Card card)
    {
        foreach (TagTriggerBinding binding in card.TagBindings)
        {
            if (binding.tag is HealTagSO healTag)
            {
                // A resolved value of zero or less falls back to the tag's own amount; for
                // example, resolved 0 with a tag amount of 3 gives 3.
                int healAmount = binding.ResolveValue(card);
                return healAmount > 0 ? healAmount : healTag.GetHealAmount();
            }
        }
        return 0;
    }
    
    private void HighlightCard(Card card, Color color)
    {
        if (card == null) return;
        // Cards without an outline component are not recorded, so ClearPreview never touches them.
        if (!SetCardOutline(card, true, color)) return;
        if (!_previewTargetCards.Contains(card))
        {
            _previewTargetCards.Add(card);
        }
    }
    
    private static bool SetCardOutline(Card card, bool visible, Color color)
    {
        if (card == null) return false;
        
        // У карт в отдельном Canvas (HandBlock/MapBlock) компонент CardOutline не лежит на том же объекте,
        // что и компонент Card — берём обводку из ссылки CardUI.UIOutline или ищем по детям карты.
        CardUI ui = card.GetComponent<CardUI>();
        // When CardUI exists, its UIOutline is used even if it is unset, and the children are not
        // searched.
        CardOutline outline = ui != null ? ui.UIOutline : card.GetComponentInChildren<CardOutline>(true);
        if (outline == null) return false;
        
        outline.OutlineVisible = visible;
        // Hiding leaves the colour unchanged; only showing sets it.
        if (visible)
        {
            outline.OutlineColor = color;
        }
        return true;
    }
}
