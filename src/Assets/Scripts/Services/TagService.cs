/*
 * Runs card tag effects for a trigger, either across the board or for one card, as Unity
 * coroutines that can wait on DOTween animations. It reads the board only through ISlotService and
 * updates slots with Slot.Clear and Slot.Occupy after each move tween finishes. Swap-position tags
 * are handled here instead of by the tag itself: the card moves to a free neighbouring slot on its
 * own side or trades places with an occupied one. The constructor subscribes to the static
 * GameEvents.OnCardDamaged event so that damage starts OnDamaged processing, and Dispose removes
 * that subscription.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Сервис для обработки тегов карт.
/// </summary>
public class TagService : ITagService, System.IDisposable
{
    private readonly ISlotService _slotService;
    
    /// <summary>
    /// Length of every move tween in seconds, used for both single moves and two-card swaps.
    /// </summary>
    private readonly float _moveDuration;
    
    public TagService(ISlotService slotService, float moveDuration = 0.3f)
    {
        _slotService = slotService;
        _moveDuration = moveDuration;
        // The static event holds a reference to this instance until Dispose runs, so the handler
        // keeps firing for damaged cards until then.
        GameEvents.OnCardDamaged += OnCardDamagedHandler;
    }

    /// <summary>Отписывает сервис от событий боя (при уничтожении сцены, которая его создала).</summary>
    public void Dispose()
    {
        GameEvents.OnCardDamaged -= OnCardDamagedHandler;
    }
    
    public IEnumerator ProcessTags(TagTrigger trigger)
    {
        return ProcessTags(trigger, null);
    }
    
    /// <summary>
    /// A null side means every occupied slot on the map; a side value limits processing to slots of
    /// that side. All cards are collected into a list before any tag runs, so positions changed by
    /// swap tags do not change which cards are visited.
    /// </summary>
    public IEnumerator ProcessTags(TagTrigger trigger, BattleManager.Type? side)
    {
        SlotsMap slotsMap = _slotService.GetSlotsMap();
        if (slotsMap == null) yield break;
        
        List<Card> cardsToProcess = new List<Card>();
        
        if (side.HasValue)
        {
            cardsToProcess = _slotService.GetCardsOnSideSlots(side.Value);
        }
        else
        {
            foreach (var cell in slotsMap.Map)
            {
                if (cell.SlotInCell.IsOccupied)
                {
                    cardsToProcess.Add(cell.SlotInCell.CurrentCard);
                }
            }
        }
        
        foreach (Card card in cardsToProcess)
        {
            if (card != null)
            {
                // Yielding the nested coroutine makes each card's tags, including any move
                // animation, finish before the next card starts.
                yield return ProcessTagsForCard(card, trigger);
            }
        }
    }
    
    /// <summary>
    /// Обрабатывает теги конкретной карты для указанной карты.
    /// Теги используются из списка card.TagBindings.
    /// </summary>
    /// <param name="card">Карта, от которой исходят теги</param>
    /// <param name="trigger">Триггер, по которому обрабатываются теги</param>
    /// <param name="targetCard">Цель для эффектов (если null, используется card). Для триггера OnCardPlayed используется playedCard.</param>
    /// <param name="sourceCard">Карта-источник для выполнения (если null, используется card). Определяет, чьи теги выполняются для playedCard.</param>
    public IEnumerator ProcessTagsForCard(Card card, TagTrigger trigger, Card targetCard = null, Card sourceCard = null)
    {
        if (card == null) yield break;
        
        if (targetCard == null)
        {
            targetCard = card;
        }
        
        // Nothing runs when the target has no Damagable or is already at zero health, so dead
        // cards trigger no tags.
        if (targetCard == null || targetCard.Damagable == null) yield break;
        
        if (targetCard.Damagable.CurrentHealth <= 0) yield break;
        
        // Tags always come from card.TagBindings; sourceCard only changes which card the effects
        // act on.
        Card executeCard = sourceCard ?? card;
        
        foreach (TagTriggerBinding binding in card.TagBindings)
        {
            // AlwaysExecute bindings run on every trigger, in addition to bindings that match this
            // one.
            if (binding.trigger == trigger || binding.trigger == TagTrigger.AlwaysExecute)
            {
                Debug.Log($"Выполнение тега {binding.tag.TagName} на {card.name} (триггер: {trigger}, значение: {binding.tagValue})");
                
                // Effects act on sourceCard if given, otherwise on card. The exception is
                // OnSpellCast with an explicit source, where they act on targetCard. Example: card
                // A with target B and source C acts on B for OnSpellCast and on C for any other
                // trigger.
                Card cardToExecuteOn = (trigger == TagTrigger.OnSpellCast && sourceCard != null) 
                    ? targetCard 
                    : executeCard;
                
                if (binding.tag is SwapPositionTagSO swapTag)
                {
                    // Swap tags always move targetCard and are awaited, so later bindings see the
                    // card's new position.
                    yield return ProcessSwapPosition(targetCard, swapTag);
                }
                else
                {
                    // The slot passed is always targetCard's slot, even when the effect acts on
                    // another card. It is null if targetCard is not on the board.
                    binding.tag.Execute(cardToExecuteOn, _slotService.GetSlotOfCard(targetCard), _slotService, binding.tagValue);
                    
                    if (binding.tag is TurnStateSoulTagSO)
                    {
                        TurnManager turnManager = Object.FindAnyObjectByType<TurnManager>();
                        if (turnManager != null)
                        {
                            // The alternate visual follows turn parity: TurnCount 4 gives true and
                            // 5 gives false. The TurnManager is looked up again for each such
                            // binding.
                            cardToExecuteOn.SetAlternateVisualState(turnManager.TurnCount % 2 == 0);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Обрабатывает SwapPositionTagSO для карты, анимирует перемещение.
    /// </summary>
    private IEnumerator ProcessSwapPosition(Card target, SwapPositionTagSO swapTag)
    {
        if (target == null || target.Damagable == null || target.Damagable.CurrentHealth <= 0)
        {
            yield break; // Карта мертва, не анимируем
        }
        
        Slot currentSlot = _slotService.GetSlotOfCard(target);
        if (currentSlot == null) yield break;
        
        int currentColumn = _slotService.GetColumnNumber(currentSlot);
        int currentLine = _slotService.GetLineNumber(currentSlot);
        BattleManager.Type cardSide = currentSlot.TypeOfSlot;
        
        int minLine = (cardSide == BattleManager.Type.Player) ? 3 : 1;
        int maxLine = (cardSide == BattleManager.Type.Player) ? 4 : 2;
        
        List<Slot> neighborSlots = new List<Slot>();
        
        if (swapTag.Axis == MoveAxis.Horizontal || swapTag.Axis == MoveAxis.Both)
        {
            // Neighbours are one column or one line away. Positions off the board give null, which
            // IsValidNeighborSlot rejects. The list is filled in the order left, right, up, down,
            // and SelectSlotWithPreference depends on that order.
            Slot leftSlot = _slotService.FindSlotByCoordinates(currentColumn - 1, currentLine);
            Slot rightSlot = _slotService.FindSlotByCoordinates(currentColumn + 1, currentLine);
            
            if (_slotService.IsValidNeighborSlot(leftSlot, cardSide, minLine, maxLine))
                neighborSlots.Add(leftSlot);
            if (_slotService.IsValidNeighborSlot(rightSlot, cardSide, minLine, maxLine))
                neighborSlots.Add(rightSlot);
        }
        
        if (swapTag.Axis == MoveAxis.Vertical || swapTag.Axis == MoveAxis.Both)
        {
            // Up means line minus one and down means line plus one.
            Slot upSlot = _slotService.FindSlotByCoordinates(currentColumn, currentLine - 1);
            Slot downSlot = _slotService.FindSlotByCoordinates(currentColumn, currentLine + 1);
            
            if (_slotService.IsValidNeighborSlot(upSlot, cardSide, minLine, maxLine))
                neighborSlots.Add(upSlot);
            if (_slotService.IsValidNeighborSlot(downSlot, cardSide, minLine, maxLine))
                neighborSlots.Add(downSlot);
        }
        
        if (neighborSlots.Count == 0) yield break;
        
        List<Slot> unoccupiedSlots = new List<Slot>();
        foreach (Slot slot in neighborSlots)
        {
            if (!slot.IsOccupied)
            {
                unoccupiedSlots.Add(slot);
            }
        }
        
        // Free neighbours are used first. The card trades places with a random neighbour only when
        // every valid neighbour is occupied.
        if (unoccupiedSlots.Count > 0)
        {
            Slot selectedSlot = SelectSlotWithPreference(unoccupiedSlots, swapTag.Preference, currentSlot);
            if (selectedSlot != null)
            {
                yield return SwapCardToSlot(target, currentSlot, selectedSlot);
            }
        }
        else
        {
            Slot selectedSlot = neighborSlots[Random.Range(0, neighborSlots.Count)];
            Card cardAtTarget = selectedSlot.CurrentCard;
            
            if (cardAtTarget != null)
            {
                yield return SwapCards(target, currentSlot, cardAtTarget, selectedSlot);
            }
        }
    }
    
    private Slot SelectSlotWithPreference(List<Slot> slots, MovePreference preference, Slot currentSlot)
    {
        if (slots.Count == 0) return null;
        
        int currentColumn = _slotService.GetColumnNumber(currentSlot);
        int currentLine = _slotService.GetLineNumber(currentSlot);
        
        foreach (Slot slot in slots)
        {
            int slotColumn = _slotService.GetColumnNumber(slot);
            int slotLine = _slotService.GetLineNumber(slot);
            
            if (preference == MovePreference.Left && slotColumn < currentColumn)
                return slot;
            if (preference == MovePreference.Right && slotColumn > currentColumn)
                return slot;
            if (preference == MovePreference.Up && slotLine < currentLine)
                return slot;
            if (preference == MovePreference.Down && slotLine > currentLine)
                return slot;
        }
        
        return slots[Random.Range(0, slots.Count)];
    }
    
    private IEnumerator SwapCardToSlot(Card card, Slot fromSlot, Slot toSlot)
    {
        if (card == null || fromSlot == null || toSlot == null) yield break;
        
        Tween moveTween = card.AnimateToSlot(toSlot, _moveDuration);
        
        // Slot records change only after the tween completes, so fromSlot still holds the card
        // during the move. A null tween skips the wait and the update happens at once.
        if (moveTween != null) yield return moveTween.WaitForCompletion();
        
        fromSlot.Clear();
        toSlot.Occupy(card);
    }
    
    private IEnumerator SwapCards(Card cardA, Slot slotA, Card cardB, Slot slotB)
    {
        if (cardA == null || cardB == null || slotA == null || slotB == null) yield break;
        
        Tween tweenA = cardA.AnimateToSlot(slotB, _moveDuration);
        Tween tweenB = cardB.AnimateToSlot(slotA, _moveDuration);
        
        // Both tweens are joined into one sequence so the cards move at the same time, and the
        // coroutine resumes when the longer tween ends.
        yield return DOTween.Sequence()
            .Join(tweenA)
            .Join(tweenB)
            .WaitForCompletion();
        
        // Both slots are emptied before either is refilled, so neither Occupy call runs on a slot
        // that still holds the other card.
        slotA.Clear();
        slotB.Clear();
        slotB.Occupy(cardA);
        slotA.Occupy(cardB);
    }
    
    private void OnCardDamagedHandler(Card card, int delta)
    {
        // Only negative deltas, meaning health lost, trigger OnDamaged. The coroutine runs on the
        // damaged card, so Unity stops it if that card's GameObject is destroyed or deactivated.
        if (card != null && delta < 0)
        {
            card.StartCoroutine(ProcessTagsForCard(card, TagTrigger.OnDamaged));
        }
    }
}
