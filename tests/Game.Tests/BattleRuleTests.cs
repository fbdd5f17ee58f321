using System.Linq;
using UnityEngine;
using Xunit;
using Side = BattleManager.Type;

namespace Game.Tests
{
    public class BattleRuleTests : BattleTest
    {
        private static IAttackService Attacks => ServiceLocator.Get<IAttackService>();

        /// <summary>
        /// The attack is a coroutine, so it needs a live MonoBehaviour to run on. The three-second
        /// wait lets it finish before the caller reads the board.
        /// </summary>
        private void Attack(Card attacker)
        {
            Find<AutoBattleManager>().StartCoroutine(Attacks.PerformAttackForCard(attacker, attacker.GetComponentInParent<Slot>()));
            Do("wait 3");
        }

        [Fact]
        public void TargetsFollowTheRowRules()
        {
            ContractManager.Instance.SetActive(false); // the rules alone: a kill leaves no contract card in the way
            Card back = Spawn("Ghoul", Side.Player, 2, 4);
            Card enemyBack = Spawn("Ghoul", Side.Enemy, 2, 1);
            Card enemyFront = Spawn("Drifter", Side.Enemy, 2, 2);
            // From the back line the target is the enemy's back card, not the one in front of it.
            Assert.Same(enemyBack.Damagable, Attacks.FindTarget(back, SlotAt(2, 4)));
            Card front = Spawn("Ghoul", Side.Player, 2, 3);
            Assert.Same(enemyFront.Damagable, Attacks.FindTarget(front, SlotAt(2, 3)));

            Card blocker = Spawn("Warden", Side.Enemy, 3, 2);
            Spawn("Ghoul", Side.Enemy, 3, 1);
            Card lancer = Spawn("Lancer", Side.Player, 3, 4);
            // A Lancer on the back line hits the Warden in front rather than the Ghoul behind.
            Assert.Same(blocker.Damagable, Attacks.FindTarget(lancer, SlotAt(3, 4)));
            Card neutral = Spawn("Warden", Side.None, 3, 3);
            // A neutral card in the attacker's column, even on the player's own line, is hit
            // before the enemy.
            Assert.Same(neutral.Damagable, Attacks.FindTarget(lancer, SlotAt(3, 4)));

            // This is the card the battle began with. The wait lets its death clear the slot.
            SlotAt(1, 2).CurrentCard.Damagable.TakeDamage(10);
            Do("wait 1");
            // With the enemy side of the column empty, the front card hits the demon. The card
            // behind it has no target.
            Assert.Same(DemonSouls, Attacks.FindTarget(Spawn("Ghoul", Side.Player, 1, 3), SlotAt(1, 3)));
            Assert.Null(Attacks.FindTarget(Spawn("Ghoul", Side.Player, 1, 4), SlotAt(1, 4)));
        }

        [Fact]
        public void PiercingAttackAllAndMultipleAttacksDealTheirDamage()
        {
            ContractManager.Instance.SetActive(false); // the rules alone: a kill leaves no contract card in the way
            Card drifter = Spawn("Drifter", Side.Enemy, 3, 2);
            Card ghoul = Spawn("Ghoul", Side.Enemy, 3, 1);
            Card lancer = Spawn("Lancer", Side.Player, 3, 3);
            Attack(lancer);
            Assert.True(drifter == null);
            // The damage left after the Drifter dies pierces into the Ghoul, which keeps 2 of its
            // 3.
            Assert.Equal(2, ghoul.Damagable.CurrentHealth);

            ghoul.Damagable.TakeDamage(10);
            Do("wait 1");
            Attack(lancer);
            Assert.Equal(17, DemonSouls.CurrentHealth);

            Card warden = Spawn("Warden", Side.Enemy, 2, 2);
            Card behind = Spawn("Ghoul", Side.Enemy, 2, 1);
            Attack(Spawn("Reaper", Side.Player, 2, 3));
            // The Reaper hits both enemy cards in the column for 2 each: 5 to 3 and 3 to 1.
            Assert.Equal(3, warden.Damagable.CurrentHealth);
            Assert.Equal(1, behind.Damagable.CurrentHealth);

            Attack(Spawn("Twin Fang", Side.Player, 2, 4));
            Assert.Equal(1, warden.Damagable.CurrentHealth);

            // This edits the deck's design asset, so every Lancer spawned after it carries the
            // tag.
            Design("Lancer").tagTriggers.Add(Design("Twin Fang").tagTriggers[0]); // a piercing card that attacks twice
            Card wall = Spawn("Warden", Side.Enemy, 1, 2);
            Attack(Spawn("Lancer", Side.Player, 1, 3));
            Assert.True(wall == null); // 3, then the 2 left of its 5
        }

        [Fact]
        public void AHurtCardRunsItsOnDamagedTags()
        {
            TagSO heal = Design("Mending").tagTriggers[0].tag; // heals the card it runs on by 3
            Design("Warden").tagTriggers.Add(new TagTriggerBinding { tag = heal, trigger = TagTrigger.OnDamaged });
            Card warden = Spawn("Warden", Side.Player, 2, 3);
            warden.Damagable.TakeDamage(4);
            Do("wait 0.5");
            // 5 - 4 = 1; then the OnDamaged heal of 3 gives 4.
            Assert.Equal(4, warden.Damagable.CurrentHealth);
        }

        [Fact]
        public void ShieldArmourReducesDamageUntilItsSourceDiesAndTheDeadCardIsDiscarded()
        {
            Card bearer = Spawn("Shieldbearer", Side.Player, 2, 4);
            Card ghoul = Spawn("Ghoul", Side.Player, 2, 3);
            // The Shieldbearer behind the Ghoul gives it 1 armour.
            Assert.Equal(1, ghoul.Damagable.Armor);

            ghoul.Damagable.TakeDamage(2);
            // The armour soaks 1 of the 2, so 3 - 1 = 2.
            Assert.Equal(2, ghoul.Damagable.CurrentHealth);

            int discarded = Find<DiscardPileManager>().DiscardPileCount;
            bearer.Damagable.TakeDamage(10);
            Do("wait 1");
            Assert.True(bearer == null);
            Assert.Equal(0, ghoul.Damagable.Armor);
            // The dead player card goes to the discard pile.
            Assert.Equal(discarded + 1, Find<DiscardPileManager>().DiscardPileCount);
        }

        [Fact]
        public void HealthChangesAreReportedAndHealingStopsAtTheMaximum()
        {
            var reports = new System.Collections.Generic.List<int>();
            GameEvents.OnUnitHealthChanged += (unit, current, max) => { if (unit == PlayerSouls) reports.Add(current); };
            var damage = new System.Collections.Generic.List<int>();
            Card ghoul = Spawn("Ghoul", Side.Player, 3, 3);
            GameEvents.OnCardDamaged += (card, delta) => { if (card == ghoul) damage.Add(delta); };

            PlayerSouls.TakeDamage(4);
            PlayerSouls.Heal(10);
            var ui = ghoul.GetComponent<CardUI>();
            var health = At("Board/Slot 3-3/Card(Clone)/Visual/Health").GetComponent<TMPro.TMP_Text>();
            Color increased = (Color)Serialized.Get(ui, "_increasedStatColor");
            bool shown = false;
            ui.AnimateStatChange(CardRuntimeStat.Damage, 2, 3, () => shown = true);
            Assert.Equal(increased, At("Board/Slot 3-3/Card(Clone)/Visual/Damage").GetComponent<TMPro.TMP_Text>().color);
            ghoul.Damagable.TakeDamage(1);
            Assert.True(shown); // the damage cut the stat's animation short, and its caller still heard the end
            Assert.Equal(Design("Ghoul").statDecreaseColor, health.color);
            ghoul.Damagable.Heal(5);
            Assert.Equal(increased, health.color);
            Do("wait 0.5");

            // The player begins at 20: 20 - 4 = 16, then 16 + 10 = 26, still under 30.
            Assert.Equal(new[] { 16, 26 }, reports); // the player's maximum is 30
            // The Ghoul goes from 3 to 2. The heal of 5 stops at its maximum 3, so only +1 is
            // reported.
            Assert.Equal(new[] { -1, 1 }, damage);
            Assert.Equal("3", health.text);
            Assert.Equal(Design("Ghoul").healthColor, health.color);
        }

        [Fact]
        public void TheTurnStartsOnceAndRewardsWaitForTheDrawChoice()
        {
            // No reward can be delivered while the draw choice is pending.
            Assert.False(Battle.TryBeginRewardDelivery());
            Assert.True(Battle.TryReserveTurnStart());
            Assert.False(Battle.TryReserveTurnStart());
        }

        [Fact]
        public void TheDrawPileRefillsFromTheDiscardAndAMulliganNeverRedrawsTheSameDesign()
        {
            var piles = Find<DiscardPileManager>();
            CardDataSO ghoul = Design("Ghoul");
            // The bound of 20 ends the loop even if draws never empty the pile.
            for (int i = 0; i < 20 && piles.DrawDeckCount > 0; i++)
                piles.AddToDiscard(piles.DrawRandomFromDrawDeck());
            Assert.Equal(0, piles.DrawDeckCount);

            // An empty draw pile takes the whole discard pile back before drawing.
            Assert.NotNull(piles.DrawRandomFromDrawDeck());
            Assert.Equal(0, piles.DiscardPileCount);
            // The draw is random, so it is tried ten times.
            for (int i = 0; i < 10; i++)
                Assert.False(CardDataSO.HasSameDesign(ghoul, piles.DrawRandomDifferent(ghoul)));
        }

        [Fact]
        public void RunDeckChangesAreSeenInTheNextBattlesCards()
        {
            var deck = Find<DeckManager>();
            deck.AddRunModifier(new CardRuntimeModifier { CardDesignId = "ghoul", Stat = CardRuntimeStat.Damage, Delta = 2 });
            deck.AddRunModifier(new CardRuntimeModifier { CardDesignId = "warden", Stat = CardRuntimeStat.DamageIncreaseBlocked, Delta = 1 });
            deck.AddRunModifier(new CardRuntimeModifier { CardDesignId = "reaper", Stat = CardRuntimeStat.AbilityActivationsPerTurn, Delta = 1 });
            deck.AddCard(Design("Ghoul"));
            deck.RemoveCard(Design("Lancer"));
            int drifter = deck.GetCardInstances().ToList().FindIndex(i => i.Design.cardName == "Drifter");
            deck.ReplaceCardAt(drifter, Design("Mending"));

            var piles = Find<DiscardPileManager>();
            piles.ResetForNewBattle();
            var drawn = Enumerable.Range(0, piles.DrawDeckCount).Select(_ => piles.DrawRandomFromDrawDeck()).ToList();

            Assert.Equal(8, drawn.Count);
            Assert.DoesNotContain(drawn, c => c.cardName == "Lancer");
            Assert.DoesNotContain(drawn, c => c.cardName == "Drifter");
            // The run modifier also reaches the Ghoul added after it: both have +2 damage.
            Assert.Equal(new[] { 4, 4 }, drawn.Where(c => c.cardName == "Ghoul").Select(c => c.damage));
            Assert.Equal(0, drawn.Single(c => c.cardName == "Warden").damage);
            Assert.Equal(2, drawn.Single(c => c.cardName == "Reaper").tagTriggers.Count);
            // One Mending was in the deck already; the other took the Drifter's place.
            Assert.Equal(2, drawn.Count(c => c.cardName == "Mending"));
        }
    }
}
