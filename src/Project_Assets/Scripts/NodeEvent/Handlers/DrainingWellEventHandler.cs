/*
 * Lets the player pick one deck card design whose health or damage exceeds 1, then lowers one of
 * those stats by one and the card's cost by one. NodeEventContext shows one ritual card per
 * eligible design and maps the pick back to a deck index. A confirm dialogue then leads to Apply,
 * which builds run modifiers and plays the ritual animation. The modifiers are stored only after
 * the animation, followed by a dialogue for the stat that dropped. If no card qualifies, the event
 * finishes at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LimbaRun
{
    public sealed class DrainingWellEventHandler : INodeEventHandler
    {
        private readonly NodeEventContext _context;
        private readonly DrainingWellMechanicSO _mechanic;

        public DrainingWellEventHandler(NodeEventContext context, DrainingWellMechanicSO mechanic)
        {
            _context = context;
            _mechanic = mechanic;
        }

        public void Start()
        {
            _context.View.ResetInteraction();

            // Passing true routes the cards to the ritual view, the only branch that uses the
            // confirmation text and cardSelected. Selecting a card plays a hint dialogue with no
            // continuation.
            if (!_context.ShowUniqueDeckCards(
                    IsEligible,
                    Confirm,
                    _mechanic.ConfirmationText,
                    true,
                    cardSelected: _ =>
                        _context.RunDialogue("limba.event.draining_well.before_confirm", null)))
            {
                Debug.LogWarning("[DrainingWell] В колоде нет карты с HEALTH или DAMAGE больше 1.");
                _context.Finish();
            }
        }

        private static bool IsEligible(CardInstance instance, int _)
        {
            // The instance's runtime data takes priority over its base design when both exist.
            var definition = instance?.RuntimeData != null ? instance.RuntimeData : instance?.Design;
            return definition != null && (definition.maxHealth > 1 || definition.damage > 1);
        }

        private void Confirm(int index)
        {
            _context.RunDialogue("limba.event.draining_well.confirm", () => Apply(index));
        }

        private void Apply(int index)
        {
            var deckCards = _context.Deck.GetCardInstances();
            // The deck is read again at apply time. An index that no longer fits the list returns
            // without finishing the event.
            if (index < 0 || index >= deckCards.Count)
            {
                return;
            }

            var instance = deckCards[index];
            var card = instance?.RuntimeData != null ? instance.RuntimeData : instance?.Design;
            if (instance == null || card == null || !IsEligible(instance, index))
            {
                return;
            }

            var canReduceHealth = card.maxHealth > 1;
            var canReduceDamage = card.damage > 1;
            // When both stats exceed 1, a coin flip on Random.value picks one; otherwise the only
            // stat that can drop is used. Example: health 3 and damage 1 gives Health, while
            // health 3 and damage 2 picks either with equal odds.
            var reducedStat = canReduceHealth && canReduceDamage
                ? (Random.value < .5f ? CardRuntimeStat.Health : CardRuntimeStat.Damage)
                : canReduceHealth ? CardRuntimeStat.Health : CardRuntimeStat.Damage;
            var currentValue = reducedStat == CardRuntimeStat.Health ? card.maxHealth : card.damage;

            // The cost modifier passes false, so its CardInstanceId is null and it is keyed only
            // by design id. Its delta is 0 when cost is already 0. The stat modifier targets the
            // chosen instance.
            var modifiers = new List<CardRuntimeModifier>
            {
                CreateModifier(instance, CardRuntimeStat.Cost, card.cost > 0 ? -1 : 0, false),
                CreateModifier(instance, reducedStat, -1)
            };

            // The modifiers reach the deck only inside the animation callback, so the animation
            // runs from currentValue to currentValue - 1 before anything is stored.
            _context.View.AnimateRitualResolution(
                reducedStat,
                currentValue,
                currentValue - 1,
                () =>
                {
                    _context.Deck.AddRunModifiers(modifiers);
                    _context.Finish(reducedStat == CardRuntimeStat.Health
                        ? "limba.event.draining_well.health"
                        : "limba.event.draining_well.damage");
                });
        }

        private CardRuntimeModifier CreateModifier(
            CardInstance card, CardRuntimeStat stat, int delta, bool targetInstance = true)
        {
            return new CardRuntimeModifier
            {
                CardDesignId = card.CardDesignId,
                CardInstanceId = targetInstance ? card.CardInstanceId : null,
                Stat = stat,
                Delta = delta,
                SourceEventId = _context.Definition.TechnicalId
            };
        }
    }
}
