/*
 * Lets the player pick one non-spell deck card design with max health above 1, then applies
 * instance-level modifiers to the picked copy. Health drops by one, damage is offset to zero, and
 * DamageIncreaseBlocked and AbilityActivationsPerTurn modifiers of 1 are added. Selection goes
 * through NodeEventContext's one-card-per-design ritual view. The modifiers reach the deck only
 * after the health animation ends, followed by a completion dialogue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LimbaRun
{
    public sealed class RebirthEventHandler : INodeEventHandler
    {
        private readonly NodeEventContext _context;
        private readonly RebirthMechanicSO _mechanic;

        public RebirthEventHandler(NodeEventContext context, RebirthMechanicSO mechanic)
        {
            _context = context;
            _mechanic = mechanic;
        }

        public void Start()
        {
            _context.View.ResetInteraction();

            // Apply is itself the selection callback, with no confirm dialogue in between.
            // cardSelected only plays a select dialogue with no continuation. If nothing
            // qualifies, the event finishes immediately.
            if (!_context.ShowUniqueDeckCards(
                    IsEligible,
                    Apply,
                    _mechanic.ConfirmationText,
                    true,
                    cardSelected: _ =>
                        _context.RunDialogue("limba.event.rebirth.select", null)))
            {
                Debug.LogWarning("[Rebirth] В колоде нет объектов с MaxHealth > 1.");
                _context.Finish();
            }
        }

        private static bool IsEligible(CardInstance instance, int _)
        {
            var card = instance?.RuntimeData != null ? instance.RuntimeData : instance?.Design;
            return card != null && card.cardType != CardType.Spell && card.maxHealth > 1;
        }

        private void Apply(int index)
        {
            var deckCards = _context.Deck.GetCardInstances();
            if (index < 0 || index >= deckCards.Count)
            {
                return;
            }

            var instance = deckCards[index];
            var card = instance?.RuntimeData != null ? instance.RuntimeData : instance?.Design;
            // Eligibility is checked again against the deck as it is now. A stale or ineligible
            // pick returns without finishing the event.
            if (instance == null || card == null || !IsEligible(instance, index))
            {
                return;
            }

            // Example: max health 4 animates from 4 to 3.
            var resultingMaxHealth = card.maxHealth - 1;
            var modifiers = new List<CardRuntimeModifier>
            {
                CreateModifier(instance, CardRuntimeStat.Health, -1),
                CreateModifier(instance, CardRuntimeStat.DamageIncreaseBlocked, 1),
                CreateModifier(instance, CardRuntimeStat.AbilityActivationsPerTurn, 1)
            };

            // The damage reset is skipped only for a landscape card with no damage. Any other card
            // gets a delta of minus its damage; for example, damage 4 gives -4, and damage 0 on a
            // non-landscape card adds a delta of 0.
            if (card.cardType != CardType.Landscape || card.damage > 0)
                modifiers.Add(CreateModifier(instance, CardRuntimeStat.Damage, -card.damage));

            _context.View.AnimateRitualResolution(
                CardRuntimeStat.Health,
                card.maxHealth,
                resultingMaxHealth,
                () =>
                {
                    _context.Deck.AddRunModifiers(modifiers);
                    _context.Finish("limba.event.rebirth.complete");
                });
        }

        /// <summary>
        /// Every modifier here carries the instance id, so it applies to the chosen copy and not to
        /// the whole design.
        /// </summary>
        private CardRuntimeModifier CreateModifier(
            CardInstance card, CardRuntimeStat stat, int delta)
        {
            return new CardRuntimeModifier
            {
                CardDesignId = card.CardDesignId,
                CardInstanceId = card.CardInstanceId,
                Stat = stat,
                Delta = delta,
                SourceEventId = _context.Definition.TechnicalId
            };
        }
    }
}
