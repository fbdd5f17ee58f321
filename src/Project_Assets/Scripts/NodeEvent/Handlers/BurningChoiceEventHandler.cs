/*
 * Runs a two-option risk event. A risk dialogue plays first, then the view offers decline and
 * continue choices. Decline finishes with its own dialogue. Continue plays an accept dialogue and
 * then tries to acquire the mechanic's contract, and it finishes with the completion dialogue only
 * when that acquisition succeeds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LimbaRun
{
    public sealed class BurningChoiceEventHandler : INodeEventHandler
    {
        private readonly NodeEventContext _context;
        private readonly BurningChoiceMechanicSO _mechanic;

        public BurningChoiceEventHandler(NodeEventContext context, BurningChoiceMechanicSO mechanic)
        {
            _context = context;
            _mechanic = mechanic;
        }

        public void Start()
        {
            _context.RunDialogue("limba.event.burning_choice.risk", ShowChoices);
        }

        private void ShowChoices()
        {
            _context.View.ResetInteraction();
            _context.View.ShowChoices(
                new List<string> { _mechanic.DeclineLabel, _mechanic.ContinueLabel },
                Resolve);
        }

        /// <summary>
        /// Index 0 is DeclineLabel and index 1 is ContinueLabel, matching the order of the list
        /// built in ShowChoices. Any other index returns without finishing, so the event stays
        /// open.
        /// </summary>
        private void Resolve(int index)
        {
            if (index == 0)
            {
                _context.Finish("limba.event.burning_choice.decline");
                return;
            }

            if (index != 1)
                return;

            _context.RunDialogue("limba.event.burning_choice.accept", () =>
            {
                // When there is no contract manager or Acquire returns false, the event still
                // finishes, but with no closing dialogue.
                if (_context.Contracts != null && _context.Contracts.Acquire(_mechanic.Contract))
                    _context.Finish(_mechanic.CompletionDialogueId);
                else
                    _context.Finish();
            });
        }
    }
}
