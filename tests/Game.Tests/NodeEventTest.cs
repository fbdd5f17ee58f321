using System;
using System.Linq;
using Host;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>The game scene played up to a map node event: the location begun on a chosen seed, its first battle won, its reward taken, the event's node clicked.</summary>
    public abstract class NodeEventTest : BattleTest
    {
        protected NodeEventTest() : base(false) { }

        protected const string View = "Node Event Canvas/Node Event";

        protected static LocationFlowController Flow => Find<LocationFlowController>();
        protected static MapController Map => Find<MapController>();
        protected static RunManager Run => Find<RunManager>();
        protected static DeckManager Deck => Find<DeckManager>();
        protected static RunContractManager Contracts => Find<RunContractManager>();
        protected static NodeEventView EventView => Find<NodeEventView>();
        /// <summary>
        /// Set by ToEvent and reused by NextLocation, so every later location is generated from the
        /// same map seed.
        /// </summary>
        protected int Seed;

        /// <summary>Starts the game, begins the location on the first map seed whose first section holds EVENTID and enters that event.</summary>
        protected string ToEvent(string eventId)
        {
            // Starting the game scene resets the run, so each call begins without earlier
            // contracts or deck changes.
            Start(GameScene.Name);
            WaitFor(() => OnMap);
            // The generator is built from the map's own config and event pool, so it predicts the
            // same sections the map will make.
            var generator = new LocationMapGenerator((MapConfigSO)Serialized.Get(Map, "_config"), (EventPoolSO)Serialized.Get(Map, "_eventPool"));
            string letter = null;
            // Seeds are tried from 1 upward, since Seed is incremented before Generate. A missing
            // event yields a default pair with a null Key, which keeps the loop going. An event
            // that no seed places in section 0 keeps it going forever.
            for (Seed = 0; letter == null;)
                letter = generator.Generate(++Seed, true).Sections[0].AssignedEventIds.FirstOrDefault(p => p.Value == eventId).Key;
            // Node ids are "s0_" plus the section's letter, for example "s0_" + "c" gives "s0_c".
            NextLocation("s0_" + letter, true);
            return "s0_" + letter;
        }

        /// <summary>Begins the location on Seed, as the run begins each location, wins its first battle, takes the reward and enters NODE.</summary>
        protected void NextLocation(string node, bool first = false)
        {
            // The location is read from Flow's private _currentLocation and replayed on Seed, so
            // the map layout repeats.
            Flow.BeginLocation((LocationDefinition)Serialized.Get(Flow, "_currentLocation"), Seed, first);
            WaitFor(() => OnMap);
            // "b1" is the location's first battle.
            WinBattle("b1");
            TakeReward();
            Enter(node);
        }

        /// <summary>Clicks the node and waits for the event's view.</summary>
        protected void Enter(string node)
        {
            Do("wait 1", $"click {Nodes}{node}");
            // This waits for the map to close first, so the next wait cannot pass while the map is
            // still showing.
            WaitFor(() => !OnMap);
            WaitFor(() => OnMap || Options.Length > 0 || WorldLabels.Length > 0 || Cards.Length > 0 || At(View + "/Complete") != null);
        }

        protected void WinBattle(string node)
        {
            Do("wait 1", $"click {Nodes}{node}", "wait 2");
            // 100 damage ends the battle.
            At("Demon").GetComponent<Damagable>().TakeDamage(100);
            WaitFor(() => OnMap || Cards.Length > 0);
        }

        /// <summary>The win-battle reward, when shown: the first demon card for the player's Mending or Lancer (else the last card).</summary>
        protected void TakeReward()
        {
            // No cards means no reward was offered.
            if (Cards.Length == 0) return;
            Do("key W"); // the reward opens on the demon's view; its cards answer on the table's
            Click(Cards[0]);
            // The last Mending or Lancer is picked, else the last card.
            Click(Cards.LastOrDefault(c => c.DisplayedData.cardName is "Mending" or "Lancer") ?? Cards.Last());
            Confirm();
        }

        /// <summary>Declines the event, or gives the riddle's right answer, and waits for the map.</summary>
        protected void PassEvent()
        {
            // An event may show Decline, text options, or finish on its own.
            WaitFor(() => OnMap || At(View + "/Decline") != null || Options.Length > 0);
            if (At(View + "/Decline") != null) Do($"click {View}/Decline");
            else if (Options.Length > 0) Click(Options.FirstOrDefault(o => o.GetComponentInChildren<TMPro.TMP_Text>().text == "Пустота") ?? Options[0]);
            WaitFor(() => OnMap);
        }

        /// <summary>Plays the map's first available node, winning battles and passing events, until the boss is available.</summary>
        protected void ToBoss()
        {
            // Capped at 20 steps, so a boss that never opens ends the loop instead of hanging.
            for (int step = 0; step < 20 && Map.CurrentMap.FindNode("boss").State != NodeState.AVAILABLE; step++)
            {
                // First throws if no node is available.
                MapNodeData next = Map.CurrentMap.Nodes.First(n => n.State == NodeState.AVAILABLE);
                if (next.Type == NodeType.BATTLE)
                {
                    WinBattle(next.Id);
                    TakeReward();
                }
                else
                {
                    Enter(next.Id);
                    PassEvent();
                }
            }
        }

        protected static bool OnMap => Flow.CurrentState == LocationFlowState.Map;

        /// <summary>Clicks the option with that label (a 3D one from the table's view where the event shows its choices there) and waits for the event to go on.</summary>
        protected void Choose(string label)
        {
            // Choices shown on the table are only clickable from the table's view, which "key W"
            // switches to.
            if (WorldLabels.Any(l => l.text == label))
                Do("key W", "click " + PathOf(WorldChoice(label).gameObject));
            else
                Click(Option(label));
            // A choice either ends the event or moves on to a card pick.
            WaitFor(() => OnMap || Cards.Length > 0);
        }

        /// <summary>Clicks the view's confirm button and waits for the map.</summary>
        protected void Confirm()
        {
            Do($"click {View}/Complete");
            WaitFor(() => OnMap);
        }

        protected NodeEventOptionChoiceView[] Options => EventView.GetComponentsInChildren<NodeEventOptionChoiceView>();
        protected NodeEventCardChoiceView[] Cards => EventView.GetComponentsInChildren<NodeEventCardChoiceView>();

        /// <summary>The labels of the choices on the event's 3D presentation.</summary>
        protected static TMPro.TMP_Text[] WorldLabels =>
            Find<NodeEventWorldChoiceView>()?.GetComponentsInChildren<TMPro.TMP_Text>() ?? Array.Empty<TMPro.TMP_Text>();

        protected static InteractableButton WorldChoice(string label) =>
            WorldLabels.First(l => l.text == label).GetComponentInParent<InteractableButton>();

        protected NodeEventOptionChoiceView Option(string label) =>
            Options.First(o => o.GetComponentInChildren<TMPro.TMP_Text>().text == label);

        protected NodeEventCardChoiceView Tile(string name) => Cards.First(c => c.DisplayedData.cardName == name);

        protected CardInstance InDeck(string name) => Deck.GetCardInstances().First(i => i.Design.cardName == name);

        /// <summary>Runs frames, clicking through the demon's lines, until DONE.</summary>
        protected void WaitFor(Func<bool> done, float seconds = 40f)
        {
            // done is checked before each half-second step, so the method returns at once if it
            // already holds. On timeout, 40 s is 80 steps, and the method returns without failing,
            // leaving the caller's asserts to catch it.
            for (float t = 0; t < seconds && !done(); t += 0.5f)
            {
                if (At(Bubble) != null) Do("click " + Bubble); // the demon's line goes on
                Do("wait 0.5");
            }
        }
    }
}
