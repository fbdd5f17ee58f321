using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>A battle in the game scene, started as the scene starts it.</summary>
    public abstract class BattleTest : GameTest
    {
        /// <summary>
        /// Node paths end in the node's name; "b1" is the first battle.
        /// </summary>
        public const string Nodes = "Map/Map Card/Scroll/Viewport/Content/Nodes/";
        /// <summary>The demon's speech bubble, shown while a line is up.</summary>
        public const string Bubble = "Dialogue/DialogueBubble_limba/Bubble";

        protected BattleTest() : this(true) { }

        /// <summary>
        /// Pass false to start the scene some other way.
        /// </summary>
        protected BattleTest(bool startBattle)
        {
            if (startBattle) StartBattle();
        }

        /// <summary>Starts the game scene and enters the map's first battle, as a player does: the intro leaves the camera on the demon, so the player looks down at the hand.</summary>
        protected void StartBattle()
        {
            Start(GameScene.Name);
            ToMap();
            Do($"click {Nodes}b1", "wait 2", "key S");
        }

        /// <summary>Waits (clicking through the demon's lines) until the location's map is shown.</summary>
        protected void ToMap()
        {
            var flow = Find<LocationFlowController>();
            // At most 60 rounds of half a second, so a flow that never reaches the map can't hang
            // the test.
            for (int i = 0; i < 60 && flow.CurrentState != LocationFlowState.Map; i++)
            {
                SkipLines();
                Do("wait 0.5");
            }
            Do("wait 1");
        }

        /// <summary>Clicks the demon's bubble until its lines are done: the first click shows a line whole, the next goes on.</summary>
        protected void SkipLines()
        {
            for (int i = 0; i < 20 && At(Bubble) != null; i++)
                Do("click " + Bubble, "wait 0.2");
        }

        protected static HandManager Hand => Find<HandManager>();
        protected static Damagable PlayerSouls => At("Player").GetComponent<Damagable>();
        protected static Damagable DemonSouls => At("Demon").GetComponent<Damagable>();
        protected static BattleStateMachine Battle => Find<BattleStateMachine>();
        /// <summary>
        /// Slots are named by column, then line.
        /// </summary>
        protected static Slot SlotAt(int column, int line) => At($"Board/Slot {column}-{line}").GetComponent<Slot>();

        /// <summary>The card design asset of the player's deck.</summary>
        protected static CardDataSO Design(string name) =>
            Find<DeckManager>().GetCardInstances().First(i => i.Design.cardName == name).Design;

        /// <summary>The hand card with that name; drawn into the hand when the deal didn't bring it.</summary>
        protected Card InHand(string name)
        {
            Card card = Hand.CardsInHand.FirstOrDefault(c => c.Data.Data.cardName == name);
            if (card != null) return card;
            Hand.AddCard(Design(name));
            Do("wait 0.5");
            // The drawn card joins the end of the hand once the wait has let it arrive.
            return Hand.CardsInHand.Last();
        }

        protected Card Play(string name, int column, int line)
        {
            Card card = InHand(name);
            Click(card);
            if (card.CurrentState != Card.State.Selected) Click(card); // the first click brings the camera to the hand
            // The wait after the slot click lets the placement play out.
            Do("wait 0.5", $"click Board/Slot {column}-{line}", "wait 1.5");
            return card;
        }

        /// <summary>A card put on a slot as the demon's brain puts it.</summary>
        protected Card Spawn(string name, BattleManager.Type side, int column, int line)
        {
            // The hand's own private prefab, so a spawned card is built like a dealt one.
            var prefab = (GameObject)Serialized.Get(Hand, "_cardPrefab");
            Slot slot = SlotAt(column, line);
            Card card = new CardFactory(prefab).CreateCard(Design(name), slot.transform);
            card.TypeOfCard = side;
            card.ForcePlaceOnSlot(slot);
            // The short wait lets placement effects, such as armour from a card behind, apply
            // before callers read them.
            Do("wait 0.2");
            return card;
        }

        /// <summary>Swaps the hand's first card through the mulligan button: a card of another design comes, and the button goes.</summary>
        protected void Mulligan()
        {
            Card old = Hand.CardsInHand[0];
            string oldDesign = old.Data.Data.DesignId;
            Do("click Table/Mulligan Button", "wait 0.5");
            Assert.NotNull(At("Mulligan Panel"));
            Click(old);
            Do("wait 1.5");
            Assert.True(old == null);
            // The swap leaves the hand at five cards.
            Assert.Equal(5, Hand.CardsInHand.Count);
            Assert.NotEqual(oldDesign, Hand.CardsInHand.Last().Data.Data.DesignId);
            Assert.Null(At("Table/Mulligan Button"));
            Assert.Null(At("Mulligan Panel"));
        }

        protected void PullLever() => Do("click Table/Lever", "wait 12");
    }
}
