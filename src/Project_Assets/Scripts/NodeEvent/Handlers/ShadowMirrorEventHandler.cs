/*
 * Turns every copy of one deck design into copies of another. The player picks a cloneable source
 * and a removable replacement, and the replacement's whole design group is rebuilt as copies of
 * the source design, as many as the source already has. NodeEventContext provides the exchange
 * view and the deck indices. After the exchange animation the deck replacement runs, and the
 * resulting counts are checked and logged on mismatch before the event finishes.
 */
using UnityEngine;

namespace LimbaRun
{
    public sealed class ShadowMirrorEventHandler : INodeEventHandler
    {
        private readonly NodeEventContext _context;
        private readonly ShadowMirrorMechanicSO _mechanic;

        public ShadowMirrorEventHandler(NodeEventContext context, ShadowMirrorMechanicSO mechanic)
        {
            _context = context;
            _mechanic = mechanic;
        }

        public void Start()
        {
            _context.View.ResetInteraction();

            // Source and replacement use different rules, so one design may qualify for both
            // roles, but the context still requires two different designs. Picking a source and
            // completing a pair each play a dialogue.
            var shown = _context.ShowUniqueDeckCardExchange(
                (card, _) => IsCloneable(card),
                (card, _) => card != null && card.Removable,
                ApplyExchange,
                _ => _context.RunDialogue("limba.event.shadow_mirror.source_selected", null),
                () => _context.RunDialogue("limba.event.shadow_mirror.before_confirm", null));

            if (!shown)
            {
                Debug.LogWarning("[ShadowMirror] В колоде нет допустимой пары для обмена.");
                _context.Finish();
            }
        }

        private void ApplyExchange(int sourceIndex, int replacementIndex)
        {
            var cards = _context.Deck.GetCardInstances();
            if (sourceIndex < 0 || sourceIndex >= cards.Count ||
                replacementIndex < 0 || replacementIndex >= cards.Count)
            {
                return;
            }

            var source = cards[sourceIndex];
            var replacement = cards[replacementIndex];
            // The design ids and the copy count are captured before the animation starts, so the
            // deck contents at confirm time decide how many copies are made.
            var sourceDesignId = source.CardDesignId;
            var replacedDesignId = replacement.CardDesignId;
            // Example: three source copies and two replacement copies give copiesToCreate 3. The
            // checks below then expect 3 replaced, 0 replacement copies left and 6 source copies.
            var copiesToCreate = _context.Deck.CountInstancesOfDesignId(sourceDesignId);

            _context.View.AnimateShadowMirrorExchange(() =>
            {
                var replaced = _context.Deck.ReplaceDesignGroup(
                    replacedDesignId,
                    source.Design,
                    copiesToCreate,
                    CardInstanceOrigin.ShadowMirror);
                // A wrong replaced count finishes without the completion dialogue. The two later
                // mismatches are only logged, and the event still finishes with the completion
                // dialogue.
                if (replaced != copiesToCreate)
                {
                    Debug.LogError("[ShadowMirror] Не удалось заменить выбранную группу карт.");
                    _context.Finish();
                    return;
                }

                var remainingReplaced =
                    _context.Deck.CountInstancesOfDesignId(replacedDesignId);
                if (remainingReplaced != 0)
                {
                    Debug.LogError(
                        $"[ShadowMirror] После замены осталось {remainingReplaced} копий '{replacedDesignId}'.");
                }

                var totalSource = _context.Deck.CountInstancesOfDesignId(sourceDesignId);
                if (totalSource != copiesToCreate * 2)
                {
                    Debug.LogError(
                        $"[ShadowMirror] Ожидалось {copiesToCreate * 2} копий '{sourceDesignId}', найдено {totalSource}.");
                }

                _context.Finish(_mechanic.CompletionDialogueId);
            });
        }

        private static bool IsCloneable(CardInstance card)
        {
            // Copies created by a shadow mirror cannot be sources, and only the Standard and
            // Unique design categories qualify.
            return card?.Design != null &&
                   card.Design.cloneable &&
                   card.CreatedBy != CardInstanceOrigin.ShadowMirror &&
                   (card.Design.designCategory == CardDesignCategory.Standard ||
                    card.Design.designCategory == CardDesignCategory.Unique);
        }
    }
}
