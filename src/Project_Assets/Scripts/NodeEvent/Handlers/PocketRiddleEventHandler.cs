using System.Collections.Generic;
using UnityEngine;

namespace LimbaRun
{
    public sealed class PocketRiddleEventHandler : INodeEventHandler
    {
        private readonly NodeEventContext _context;
        private readonly PocketRiddleMechanicSO _mechanic;

        public PocketRiddleEventHandler(NodeEventContext context, PocketRiddleMechanicSO mechanic)
        {
            _context = context;
            _mechanic = mechanic;
        }

        public void Start()
        {
            var labels = new List<string>();
            foreach (var choice in _mechanic.Choices)
                labels.Add(choice.Label);

            if (labels.Count == 0)
            {
                Debug.LogWarning("[PocketRiddle] В механике события не заданы варианты ответа.");
                _context.Finish();
                return;
            }

            _context.View.ResetInteraction();
            _context.View.ShowChoices(labels, Resolve);
        }

        private void Resolve(int index)
        {
            if (index < 0 || index >= _mechanic.Choices.Length)
                return;

            var choice = _mechanic.Choices[index];
            // The sign of DeckSizeDelta is dropped. A correct answer always raises the maximum
            // deck size and a wrong one always lowers it, so -2 and 2 both give a change of 2.
            var deckSizeChange = Mathf.Abs(_mechanic.DeckSizeDelta);
            if (choice.IsCorrect)
            {
                _context.Deck.AdjustMaxDeckSize(deckSizeChange);
                if (_mechanic.VoidCard != null)
                {
                    _context.Deck.AddInstance(_context.Deck.CreateInstance(
                        _mechanic.VoidCard, CardInstanceOrigin.EventGenerated));
                }

                AcquireContract(choice);
                _context.RunDialogue(choice.ResultDialogueId, () =>
                    _context.Finish("limba.event.pocket_riddle.void_pocket"));
                return;
            }

            _context.Deck.AdjustMaxDeckSize(-deckSizeChange);
            _context.RunDialogue(choice.ResultDialogueId, () => ShowRemovalCards(choice));
        }

        private void ShowRemovalCards(NodeEventChoice choice)
        {
            var shown = _context.ShowUniqueDeckCards(
                (card, _) => card != null && card.Removable,
                deckIndex =>
                {
                    // The contract is acquired only after the removal, then the event ends.
                    _context.Deck.RemoveInstanceAt(deckIndex);
                    AcquireContract(choice);
                    _context.Finish("limba.event.pocket_riddle.stuffed_pockets");
                });

            // With no removable card, the contract is still acquired and the event ends with the
            // same dialogue.
            if (!shown)
            {
                AcquireContract(choice);
                _context.Finish("limba.event.pocket_riddle.stuffed_pockets");
            }
        }

        /// <summary>
        /// A missing choice, contract or contract manager is skipped silently.
        /// </summary>
        private void AcquireContract(NodeEventChoice choice)
        {
            if (choice?.Contract != null)
                _context.Contracts?.Acquire(choice.Contract);
        }
    }
}
