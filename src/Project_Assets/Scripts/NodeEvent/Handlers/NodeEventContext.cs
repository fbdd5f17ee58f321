/*
 * Gives event handlers a shared way to show deck cards, run dialogues and end an event. The
 * selection helpers collapse the deck to one visible card per design id and translate the view's
 * visible indices back to deck indices before calling the handler. RunDialogue keeps at most one
 * pending dialogue: it subscribes to the dialogue system's completion event and runs the stored
 * continuation when the matching id completes. Finish resets the view and chains an optional
 * closing dialogue into the owner's completion callback.
 */
using System;
using System.Collections.Generic;

namespace LimbaRun
{
    public sealed class NodeEventContext
    {
        /// <summary>
        /// The owner's teardown callback. It is reached only through Finish.
        /// </summary>
        private readonly Action _complete;
        private readonly IDialogueSystem _dialogue;
        /// <summary>
        /// These three fields describe the single outstanding dialogue. CancelPendingDialogue
        /// clears them together with the event subscription.
        /// </summary>
        private string _pendingDialogueId;
        private Action _pendingDialogueCompleted;
        private bool _returnToInteractionAfterDialogue;

        public NodeEventDefinitionSO Definition { get; }
        public DeckManager Deck { get; }
        public RunContractManager Contracts { get; }
        public NodeEventView View { get; }

        public NodeEventContext(
            NodeEventDefinitionSO definition,
            DeckManager deck,
            RunContractManager contracts,
            NodeEventView view,
            IDialogueSystem dialogue,
            Action complete)
        {
            Definition = definition;
            Deck = deck;
            Contracts = contracts;
            View = view;
            _dialogue = dialogue;
            _complete = complete;
        }

        /// <summary>
        /// Returns false without touching the view when no instance passes the predicate with a
        /// non-empty design id, which lets the caller finish the event instead.
        /// </summary>
        public bool ShowUniqueDeckCards(
            Func<CardInstance, int, bool> predicate,
            Action<int> selected,
            string confirmationText = null,
            bool animateToUpperContainer = false,
            UnityEngine.GameObject ritualSlotPrefab = null,
            Action<int> cardSelected = null)
        {
            var sourceIndices = new List<int>();
            var cards = new List<CardDataSO>();
            // Design ids are compared ignoring case, so "A" and "a" count as one design. The first
            // passing deck instance represents its design.
            var seenDesigns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deckCards = Deck.GetCardInstances();

            for (var i = 0; i < deckCards.Count; i++)
            {
                var instance = deckCards[i];
                if (instance == null || !predicate(instance, i))
                {
                    continue;
                }

                var designId = instance.CardDesignId;
                if (string.IsNullOrEmpty(designId) || !seenDesigns.Add(designId))
                {
                    continue;
                }

                sourceIndices.Add(i);
                // Runtime data is displayed in preference to the base design.
                cards.Add(instance.RuntimeData != null ? instance.RuntimeData : instance.Design);
            }

            if (cards.Count == 0)
            {
                return false;
            }

            // Maps a visible slot back to a deck index. Example: a deck [X, Y, X, Z] where every
            // card passes gives sourceIndices [0, 1, 3], so visible slot 2 selects deck index 3.
            void Select(int visibleIndex) => selected(sourceIndices[visibleIndex]);

            // Only the ritual view receives the confirmation text, slot prefab and cardSelected
            // callback. The plain card view gets just the cards and Select.
            if (animateToUpperContainer)
            {
                View.ShowRitualCards(
                    cards,
                    confirmationText,
                    Select,
                    ritualSlotPrefab,
                    visibleIndex => cardSelected?.Invoke(sourceIndices[visibleIndex]));
            }
            else
            {
                View.ShowCards(cards, Select);
            }

            return true;
        }

        /// <summary>
        /// Each visible design can be offered as a source, a replacement or both. The first deck
        /// instance that allows a role supplies that role's deck index. Returns false when no pair
        /// of two different designs exists in which one can be a source and the other a
        /// replacement.
        /// </summary>
        public bool ShowUniqueDeckCardExchange(
            Func<CardInstance, int, bool> canBeSource,
            Func<CardInstance, int, bool> canBeReplacement,
            Action<int, int> confirmed,
            Action<int> sourceSelected = null,
            Action pairReady = null)
        {
            var sourceIndices = new List<int>();
            var replacementIndices = new List<int>();
            var cards = new List<CardDataSO>();
            var canSelectSource = new List<bool>();
            var canSelectReplacement = new List<bool>();
            var visibleByDesignId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var deckCards = Deck.GetCardInstances();

            for (var deckIndex = 0; deckIndex < deckCards.Count; deckIndex++)
            {
                var instance = deckCards[deckIndex];
                if (instance == null)
                {
                    continue;
                }

                // Both predicates are evaluated for every non-null instance, including later
                // copies of a design already seen, so a later copy can unlock a role the first
                // copy lacked.
                var sourceAllowed = canBeSource(instance, deckIndex);
                var replacementAllowed = canBeReplacement(instance, deckIndex);
                if (!sourceAllowed && !replacementAllowed)
                {
                    continue;
                }

                var designId = GetDesignKey(instance);
                if (string.IsNullOrEmpty(designId))
                {
                    continue;
                }

                if (!visibleByDesignId.TryGetValue(designId, out var visibleIndex))
                {
                    visibleIndex = cards.Count;
                    visibleByDesignId.Add(designId, visibleIndex);
                    cards.Add(instance.RuntimeData != null ? instance.RuntimeData : instance.Design);
                    canSelectSource.Add(sourceAllowed);
                    canSelectReplacement.Add(replacementAllowed);
                    // -1 marks a role this design cannot take so far. It is overwritten if a later
                    // copy allows the role.
                    sourceIndices.Add(sourceAllowed ? deckIndex : -1);
                    replacementIndices.Add(replacementAllowed ? deckIndex : -1);
                    continue;
                }

                // When a later copy first unlocks the source role, its data also replaces the
                // displayed card, so a source-capable design is shown through a source-capable
                // instance.
                if (sourceAllowed && !canSelectSource[visibleIndex])
                {
                    canSelectSource[visibleIndex] = true;
                    sourceIndices[visibleIndex] = deckIndex;
                    cards[visibleIndex] = instance.RuntimeData != null
                        ? instance.RuntimeData
                        : instance.Design;
                }

                if (replacementAllowed && !canSelectReplacement[visibleIndex])
                {
                    canSelectReplacement[visibleIndex] = true;
                    replacementIndices[visibleIndex] = deckIndex;
                }
            }

            // Example: design A allowed only as source and design B allowed only as replacement
            // give the pair A to B. A single design allowing both roles gives no pair, because
            // source and replacement must be different visible slots.
            var hasValidPair = false;
            for (var source = 0; source < cards.Count && !hasValidPair; source++)
            {
                for (var replacement = 0; replacement < cards.Count; replacement++)
                {
                    if (source == replacement ||
                        !canSelectSource[source] ||
                        !canSelectReplacement[replacement])
                    {
                        continue;
                    }

                    hasValidPair = true;
                    break;
                }
            }

            if (!hasValidPair)
            {
                return false;
            }

            // The confirm and source callbacks translate visible indices into deck indices.
            // pairReady is passed through unchanged.
            View.ShowCardExchange(
                cards,
                canSelectSource,
                canSelectReplacement,
                (source, replacement) =>
                    confirmed(sourceIndices[source], replacementIndices[replacement]),
                source => sourceSelected?.Invoke(sourceIndices[source]),
                pairReady);
            return true;
        }

        /// <summary>
        /// Clears the view first, then plays the optional closing dialogue with returnToInteraction
        /// false, so interaction is not announced again before the owner's callback runs. A null or
        /// blank id completes immediately.
        /// </summary>
        public void Finish(string dialogueId = null)
        {
            View.ResetInteraction();
            RunDialogue(dialogueId, _complete, false);
        }

        public void RunDialogue(string dialogueId, Action completed, bool returnToInteraction = true)
        {
            // Starting any dialogue drops the previous continuation and subscription, so only the
            // latest request can resume and a superseded continuation never runs.
            CancelPendingDialogue();

            // Without a dialogue system, or with a blank id, the continuation runs synchronously.
            // This is why handlers can pass null as a continuation or a dialogue id.
            if (_dialogue == null || string.IsNullOrWhiteSpace(dialogueId))
            {
                completed?.Invoke();
                return;
            }

            _pendingDialogueId = dialogueId;
            _pendingDialogueCompleted = completed;
            _returnToInteractionAfterDialogue = returnToInteraction;
            // CancelPendingDialogue unsubscribes just before this, so the handler is never
            // attached twice.
            _dialogue.OnDialogueCompleted += HandleDialogueCompleted;
            NodeEventEvents.RaiseDialogueStarted(Definition);
            _dialogue.StartDialogue(dialogueId);
        }

        public void CancelPendingDialogue()
        {
            if (_dialogue != null)
                _dialogue.OnDialogueCompleted -= HandleDialogueCompleted;

            _pendingDialogueId = null;
            _pendingDialogueCompleted = null;
            _returnToInteractionAfterDialogue = false;
        }

        private void HandleDialogueCompleted(string completedId)
        {
            // Completions of other ids, such as the owner's intro dialogue, are ignored. The id
            // match ignores case.
            if (!string.Equals(completedId, _pendingDialogueId, StringComparison.OrdinalIgnoreCase))
                return;

            var next = _pendingDialogueCompleted;
            var returnToInteraction = _returnToInteractionAfterDialogue;
            // The state is copied and cleared before the continuation runs, because the
            // continuation often starts another dialogue or Finish, and clearing afterwards would
            // wipe that new state.
            CancelPendingDialogue();
            // Announces that the event's own interaction resumes after a mid-event dialogue.
            // Finish skips this because it passes false.
            if (returnToInteraction)
                NodeEventEvents.RaiseInteractionStarted(Definition);
            next?.Invoke();
        }

        private static string GetDesignKey(CardInstance instance)
        {
            return instance?.CardDesignId;
        }
    }
}
