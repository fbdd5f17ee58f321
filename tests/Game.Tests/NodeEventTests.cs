/*
 * Checks each map node event's effect on the run: contracts held, card stats, deck size and
 * contents, node states and what the event shows. Each test reaches its event through ToEvent,
 * which restarts the game scene and searches map seeds for one with that event in the first
 * section. Because of that restart, held contracts and the deck begin fresh each time. Held and
 * Stats read the results; Stats sums health and damage so that one assertion sees a change to
 * either.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class NodeEventTests : NodeEventTest
    {
        private List<RunContractSO> Held()
        {
            var held = new List<RunContractSO>();
            Contracts.GetActiveDefinitions(held);
            return held;
        }

        private static int Stats(CardDataSO card) => card.maxHealth + card.damage;

        [Fact]
        public void BurningChoiceIsDeclinedOrAcceptedForItsContract()
        {
            // Three rounds, each on a freshly started scene: decline, accept, then accept again
            // after the database change below.
            string node = ToEvent("EVENT_UNIVERSAL_BURNING_CHOICE");
            Choose("ОТКАЗАТЬ");
            Assert.True(OnMap);
            Assert.Empty(Held());
            Assert.Equal(NodeState.COMPLETED, Map.CurrentMap.FindNode(node).State);

            ToEvent("EVENT_UNIVERSAL_BURNING_CHOICE");
            Choose("ПРОДОЛЖИТЬ");
            Assert.True(OnMap);
            Assert.Equal(RunContractEffect.BurningSouls, Assert.Single(Held()).Effect);

            node = ToEvent("EVENT_UNIVERSAL_BURNING_CHOICE"); // the mechanic's contract left unassigned: the event still ends
            var database = (NodeEventDatabaseSO)Serialized.Get(Find<LimbaRun.NodeEventSystem>(), "_database");
            // The database asset is changed in place after the event has opened, before the choice
            // is made.
            Serialized.Set(database.Find("EVENT_UNIVERSAL_BURNING_CHOICE").Mechanic, "_contract", null);
            Choose("ПРОДОЛЖИТЬ");
            Assert.True(OnMap);
            Assert.Empty(Held());
            Assert.Equal(NodeState.COMPLETED, Map.CurrentMap.FindNode(node).State);
        }

        [Fact]
        public void BurningChoiceShowsItsChoicesOnTheTableAndTheyGoWithTheEvent()
        {
            const string Anchor = "Event World Anchor";
            ToEvent("EVENT_UNIVERSAL_BURNING_CHOICE");
            // This event shows its choices on the table rather than as view options.
            Assert.Empty(Options);
            // Showing the anchor before and after key W lists Choice 1 both as not interactable
            // and as interactable; Choice 1 declines, as the dialogue key in the output shows.
            Do("show " + Anchor, "key W", "show " + Anchor, $"click {Anchor}/Event Surface(Clone)/Choice 1", "show Dialogue");
            foreach (string line in new[] { "Event Surface(Clone)", "Choice 1 [button, not interactable]", "Choice 1 [button]",
                         "Label [text \"ОТКАЗАТЬ\"]", "Label [text \"ПРОДОЛЖИТЬ\"]", "burning_choice.decline" })
                Assert.Contains(line, Output.ToString());
            WaitFor(() => OnMap);
            Assert.Empty(Held());
            Assert.Null(At(Anchor + "/Event Surface(Clone)"));
        }

        [Fact]
        public void DrainingWellLowersAStatOfThePickedCard()
        {
            ToEvent("EVENT_UNIVERSAL_DRAINING_WELL");
            int before = Stats(InDeck("Warden").RuntimeData);
            Click(Tile("Warden"));
            Do("wait 1");
            Confirm();
            // The pick lowers health plus damage by exactly 1.
            Assert.Equal(before - 1, Stats(InDeck("Warden").RuntimeData));
        }

        [Fact]
        public void PocketRiddleGrowsTheDeckForTheRightAnswerAndShrinksItForAWrongOne()
        {
            ToEvent("EVENT_LIMBO_POCKET_RIDDLE");
            int size = Deck.MaxDeckSize, count = Deck.Count;
            Choose("Пустота");
            // The right answer adds one card and one deck slot, the added card is last with design
            // id void, and a single SecondChance contract is held.
            Assert.Equal((size + 1, count + 1), (Deck.MaxDeckSize, Deck.Count));
            Assert.Equal("void", Deck.GetCardInstances().Last().CardDesignId);
            Assert.Equal(RunContractEffect.SecondChance, Assert.Single(Held()).Effect);

            ToEvent("EVENT_LIMBO_POCKET_RIDDLE");
            // Choose clicks the same option again and then waits for the cards to pick from.
            Click(Option("Души")); // a second click during Limba's answer is not a second answer
            Choose("Души");
            Click(Tile("Ghoul"));
            Confirm();
            // A wrong answer removes the chosen Ghoul and one deck slot, leaving no ghoul design
            // in the deck.
            Assert.Equal((size - 1, count - 1), (Deck.MaxDeckSize, Deck.Count));
            Assert.Equal(0, Deck.CountInstancesOfDesignId("ghoul"));
        }

        [Fact]
        public void RebirthGivesACardItsModifiers()
        {
            ToEvent("EVENT_LIMBO_REBIRTH");
            Click(Tile("Warden"));
            Do("wait 1");
            Confirm();
            CardDataSO warden = InDeck("Warden").RuntimeData;
            // The expected Warden after rebirth has 4 health, 0 damage and 2 tag triggers.
            Assert.Equal((4, 0, 2), (warden.maxHealth, warden.damage, warden.tagTriggers.Count));
        }

        [Fact]
        public void ShadowMirrorPutsOneDesignOverAnothersCopies()
        {
            ToEvent("EVENT_LIMBO_SHADOW_MIRROR");
            Click(Tile("Ghoul"));
            Click(Tile("Drifter"));
            Confirm();
            // With Ghoul picked first and Drifter second, the result is 2 ghouls, no drifter and 8
            // cards.
            Assert.Equal((2, 0, 8), (Deck.CountInstancesOfDesignId("ghoul"), Deck.CountInstancesOfDesignId("drifter"), Deck.Count));
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, -1)]
        public void ShadowRitualRaisesOrLowersAStatByTheRoll(int seed, int change)
        {
            ToEvent("EVENT_LIMBO_SHADOW_RITUAL");
            int before = Stats(InDeck("Warden").RuntimeData);
            Click(Tile("Warden"));
            Do("wait 1");
            // Seeding just before Confirm fixes the roll: seed 1 gives +1 and seed 2 gives −1 to
            // health plus damage.
            Random.InitState(seed);
            Confirm();
            Assert.Equal(before + change, Stats(InDeck("Warden").RuntimeData));
        }

        [Fact]
        public void SoulTrialGivesTheChosenContractAndDisablesChoicesThatCantBeHad()
        {
            string node = ToEvent("EVENT_LIMBO_SOUL_TRIAL");
            Do("key W");
            Assert.Equal(new[] { true, true }, WorldLabels.Select(l => WorldChoice(l.text).Interactable));
            Choose("Мешок душ");
            Assert.Equal(RunContractEffect.SoulBag, Assert.Single(Held()).Effect);

            // The next location, begun on the same seed, offers the event again; with Soul Bag
            // held both choices are disabled, and declining keeps the one contract.
            NextLocation(node);
            Do("key W");
            Assert.Equal(new[] { false, false }, WorldLabels.Select(l => WorldChoice(l.text).Interactable));
            Do($"click {View}/Decline");
            WaitFor(() => OnMap);
            Assert.Single(Held());
        }

        [Fact]
        public void ARunModifierReachesItsOwnCopyOrEveryCopyButNeverAMirrorCopy()
        {
            Start(global::Host.GameScene.Name);
            CardInstance ghoul = InDeck("Ghoul");
            // Two more ghoul copies are added, one as deck generation and one as a shadow mirror
            // copy.
            Deck.AddInstance(Deck.CreateInstance(ghoul.Design, CardInstanceOrigin.DeckGeneration));
            Deck.AddInstance(Deck.CreateInstance(ghoul.Design, CardInstanceOrigin.ShadowMirror));
            Deck.AddRunModifier(new CardRuntimeModifier { CardDesignId = "ghoul", CardInstanceId = ghoul.CardInstanceId, Stat = CardRuntimeStat.Health, Delta = -1 });
            // The damage modifier names the design in upper case yet still reaches the lower-case
            // ghoul copies, so design ids match without regard to case.
            Deck.AddRunModifier(new CardRuntimeModifier { CardDesignId = "GHOUL", Stat = CardRuntimeStat.Damage, Delta = 2 });
            var copies = Deck.GetCardInstances().Where(i => i.CardDesignId == "ghoul").Select(i => (i.RuntimeData.maxHealth, i.RuntimeData.damage));
            // Traced from the mirror copy's untouched (3, 2): the first ghoul gets −1 health and
            // +2 damage, giving (2, 4), and the generated copy gets only +2 damage, giving (3, 4).
            Assert.Equal(new[] { (2, 4), (3, 4), (3, 2) }, copies);
        }

        [Fact]
        public void AWonBattleTradesADemonCardOrWithBurningSoulsTheBossBurnsASoulATurnAndItsWinGivesTwoOfFive()
        {
            ToEvent("EVENT_UNIVERSAL_BURNING_CHOICE"); // the first battle's reward: a demon card for Mending or Lancer
            Assert.Single(Deck.GetCardInstances(), i => i.CreatedBy == CardInstanceOrigin.EventGenerated);
            Assert.Equal(1, Deck.CountInstancesOfDesignId("mending") + Deck.CountInstancesOfDesignId("lancer"));

            Choose("ПРОДОЛЖИТЬ");
            Do("wait 1", $"click {Nodes}b2", "wait 2");
            // With BurningSouls held, an ordinary battle burns nothing at turn start, while the
            // boss below burns 1.
            Assert.Equal(0, SoulsBurnedAtTurnStart());
            DemonSouls.TakeDamage(100);
            WaitFor(() => OnMap || Cards.Length > 0);
            TakeReward();
            ToBoss();

            int size = Deck.MaxDeckSize, count = Deck.Count;
            Do($"click {Nodes}boss", "wait 2");
            Assert.Equal(1, SoulsBurnedAtTurnStart());
            DemonSouls.TakeDamage(100);
            WaitFor(() => Cards.Length > 0);
            // The boss reward offers 5 cards; taking 2 grows deck size and count by 2, and no
            // contract is held once the result panel shows.
            Assert.Equal(5, Cards.Length);
            Do("key W");
            Click(Cards[0]);
            Click(Cards[1]);
            Do($"click {View}/Complete", "wait 3");
            Assert.Equal((size + 2, count + 2), (Deck.MaxDeckSize, Deck.Count));
            Assert.Empty(Held());
            Assert.NotNull(At("Result Canvas/Result"));
        }

        /// <summary>Pulls the lever and gives how many souls the player lost when the turn started.</summary>
        private int SoulsBurnedAtTurnStart()
        {
            // atStart is updated by the OnTurnStarted handler during PullLever; if no turn starts
            // it stays equal to before and the result is 0. The handler is removed afterwards so
            // later turns cannot change it.
            Damagable souls = PlayerSouls;
            int before = souls.CurrentHealth, atStart = before;
            UnityEngine.Events.UnityAction started = () => atStart = souls.CurrentHealth;
            GameEvents.OnTurnStarted += started;
            PullLever();
            GameEvents.OnTurnStarted -= started;
            return before - atStart;
        }

        [Fact]
        public void AnEventIsDeclinedAndWhenDoneShowsOnlyItsEndAndTheMapGoesOn()
        {
            string node = ToEvent("EVENT_LIMBO_SHADOW_MIRROR");
            Do($"click {View}/Decline");
            WaitFor(() => OnMap);
            Assert.DoesNotContain(Deck.GetCardInstances(), i => i.CreatedBy == CardInstanceOrigin.ShadowMirror);
            Assert.Equal(NodeState.AVAILABLE, Map.CurrentMap.FindNode("b2").State);

            NextLocation(node);
            // On the next location, begun on the same seed, the declined event shows only its end:
            // no cards and no decline button, just confirm.
            Assert.Empty(Cards);
            Assert.Null(At(View + "/Decline"));
            Confirm();
            Assert.Equal(NodeState.COMPLETED, Map.CurrentMap.FindNode(node).State);
            Assert.Equal(NodeState.AVAILABLE, Map.CurrentMap.FindNode("b2").State);
        }
    }
}
