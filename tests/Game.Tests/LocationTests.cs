/*
 * Plays the location flow end to end from the map's first battle. It covers map generation by
 * seed, node clicks, battle wins and losses, the boss, contracts, events, the contract panel, the
 * camera hint and the result panel. The constructor leaves every test inside that first battle,
 * and tests needing the map from its start call Start on the game scene and then ToMap. The
 * private helpers chain base-class steps so that one call wins, loses or moves on to the next
 * battle.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The location flow, from the map's first battle (BattleTest enters it).</summary>
    public class LocationTests : NodeEventTest
    {
        /// <summary>
        /// Every test starts inside the first battle, so WinBattle, LoseBattle and the concession
        /// steps can run at once.
        /// </summary>
        public LocationTests() => StartBattle();

        private static NodeState StateOf(string id) => Map.CurrentMap.FindNode(id).State;

        /// <summary>Wins the battle on the table and takes its reward.</summary>
        private void WinBattle()
        {
            // 100 damage is taken as enough to end the battle; WaitFor then accepts either the map
            // or a reward to take before ToMap.
            DemonSouls.TakeDamage(100);
            WaitFor(() => OnMap || Cards.Length > 0);
            TakeReward();
            ToMap();
        }

        private void LoseBattle()
        {
            // A loss waits a fixed 5 seconds rather than for a state, so the tests check the map
            // or the failed run themselves afterwards.
            PlayerSouls.TakeDamage(100);
            Do("wait 5");
        }

        /// <summary>
        /// Builds an unsaved contract asset by writing its private serialized fields by name, so
        /// each string must match its field exactly; every contract made here has _worksOnBossLoss
        /// set.
        /// </summary>
        private static RunContractSO Contract(string id, string name, RunContractEffect effect, string description)
        {
            var contract = ScriptableObject.CreateInstance<RunContractSO>();
            contract.name = name;
            Serialized.Set(contract, "_contractId", id);
            Serialized.Set(contract, "_displayName", name);
            Serialized.Set(contract, "_description", description);
            Serialized.Set(contract, "_effect", effect);
            Serialized.Set(contract, "_worksOnBossLoss", true);
            return contract;
        }

        [Fact]
        public void ALocationStartsWithItsMusicAndTheSameSeedGivesTheSameMap()
        {
            // Joins each node's id, type and position, then every section's assigned event ids, so
            // two equal strings mean the same map with the same events.
            string Layout() => string.Join(";", Map.CurrentMap.Nodes.Select(n => $"{n.Id}:{n.Type}:{n.X}:{n.Y}"))
                + string.Join(";", Map.CurrentMap.Sections.SelectMany(s => s.AssignedEventIds));
            Assert.Contains(Log, line => line.Contains("[LocationFlow] Локация: Лимб (seed=7"));
            Assert.Contains(Log, line => line.Contains("[SceneTransition] -> Location Intro"));
            Assert.Null(At(Nodes + "b1"));

            Start(global::Host.GameScene.Name);
            ToMap();
            string first = Layout();
            Do("show AudioManager");
            Assert.Contains("Music [audio limbo-theme, playing]", Output.ToString());
            Assert.NotNull(At(Nodes + "boss"));

            Start(global::Host.GameScene.Name);
            ToMap();
            Assert.Equal(first, Layout());
            // A generator on a fresh default config and no event pool, on seed 8, is expected to
            // give a different node layout.
            Assert.NotEqual(first, string.Join(";", new LocationMapGenerator(ScriptableObject.CreateInstance<MapConfigSO>(), null)
                .Generate(8, true).Nodes.Select(n => $"{n.Id}:{n.Type}:{n.X}:{n.Y}")));
        }

        [Fact]
        public void AnAvailableNodeMovesTheMarkerAndStartsItsBattleALockedOneRefuses()
        {
            Start(global::Host.GameScene.Name);
            ToMap();
            // s0_a is not available yet, so the click leaves the flow on the map and the marker at
            // the start node.
            Do($"click {Nodes}s0_a", "wait 1");
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
            Assert.NotNull(At(Nodes + "start/Marker"));

            // b1 is available, so its battle starts with a hand of 5 in the preparation state.
            Do($"click {Nodes}b1", "wait 2");
            Assert.Equal(LocationFlowState.NodeContent, Flow.CurrentState);
            Assert.True(Map.CurrentMap.FindNode("b1").IsActive);
            Assert.Equal(5, Hand.CardsInHand.Count);
            Assert.IsType<PreparationState>(Battle.CurrentState);
        }

        [Fact]
        public void AWonBattleOpensTheNextNodesAndTheBossWinShowsTheVictoryPanel()
        {
            WinBattle();
            Assert.Equal(NodeState.COMPLETED, StateOf("b1"));
            Assert.Contains(Map.CurrentMap.Nodes, n => n.SectionIndex == 0 && n.State == NodeState.AVAILABLE);

            ToBoss();
            WinBoss();
            Assert.Equal(LocationFlowState.LocationComplete, Flow.CurrentState);
            // The result panel appears a moment after the flow reaches LocationComplete, hence the
            // wait before showing it.
            Do("wait 2", "show Result Canvas");
            Assert.NotNull(At("Result Canvas/Result"));
            Assert.Contains(Output.ToString().Split('\n'), line => line.Contains("Title [text"));
        }

        [Fact]
        public void LostBattlesPutOutTheFlamesOneByOneAndTheLastFailsTheRun()
        {
            // Sinfulness starts at 2, as the concession test asserts, so one loss leaves 1, puts
            // out Flame 1 and keeps Flame 2 lit.
            LoseBattle();
            Assert.Equal(1, Run.CurrentSinfulness);
            Assert.Null(At("Sinfulness/Flame 1"));
            Assert.NotNull(At("Sinfulness/Flame 2"));
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);

            // LoseSin lowers sinfulness again, so the next loss is the one that fails the run and
            // shows the result panel.
            Run.LoseSin();
            StartNextBattle();
            LoseBattle();
            Assert.Equal(LocationFlowState.RunFailed, Flow.CurrentState);
            Assert.NotNull(At("Result Canvas/Result"));
        }

        private void WinBoss()
        {
            Do($"click {Nodes}boss", "wait 2");
            DemonSouls.TakeDamage(100);
            // A boss win can show its reward cards or go straight to LocationComplete, so either
            // one ends the wait.
            WaitFor(() => Cards.Length > 0 || Flow.CurrentState == LocationFlowState.LocationComplete);
            TakeReward();
        }

        [Fact]
        public void TheBossOffersNoDrawAndALossSavedBySecondChanceLeavesItToPlayAgain()
        {
            // The contract is acquired before the first battle is won and is still held at the
            // boss loss below.
            Contracts.Acquire(Contract("second_chance", "Второй шанс", RunContractEffect.SecondChance, "Ещё одна попытка."));
            WinBattle();
            ToBoss();
            Do($"click {Nodes}boss", "wait 2");
            // With concession offered after turn 1, a normal battle ends in a choice (see the
            // concession test); at the boss, taking a card only moves to turn 2 and back to
            // preparation.
            Serialized.Set(Find<TurnManager>(), "_concessionAfterTurn", 1);
            PullLever();
            Do("click Table/Take Card", "wait 2");
            Assert.Equal(2, Find<TurnManager>().TurnCount);
            Assert.IsType<PreparationState>(Battle.CurrentState);

            LoseBattle();
            ToMap();
            // The second chance keeps the boss node available instead of failing the run, so the
            // boss can be fought again.
            Assert.Equal(NodeState.AVAILABLE, StateOf("boss"));
            WinBoss();
            Do("wait 2");
            Assert.Equal(LocationFlowState.LocationComplete, Flow.CurrentState);
            Assert.NotNull(At("Result Canvas/Result"));
        }

        [Fact]
        public void TheSoulBagStartsTheNextBattleWith24SoulsAndTheOneAfterWith22()
        {
            ToEvent("EVENT_LIMBO_SOUL_TRIAL");
            Choose("Мешок душ");
            StartNextBattle();
            Assert.Equal(24, PlayerSouls.CurrentHealth);
            WinBattle();
            StartNextBattle();
            Assert.Equal(22, PlayerSouls.CurrentHealth);
        }

        private void StartNextBattle()
        {
            // At most 6 nodes are tried, always the first available one. Each event is passed, and
            // the first battle node reached returns; First throws if no node is available.
            for (int step = 0; step < 6; step++)
            {
                MapNodeData next = Map.CurrentMap.Nodes.First(n => n.State == NodeState.AVAILABLE);
                Do($"click {Nodes}{next.Id}", "wait 2");
                if (next.Type == NodeType.BATTLE) return;
                PassEvent();
            }
        }

        [Fact]
        public void EachBattleOfTheRunOffersItsMulligan()
        {
            Mulligan();
            WinBattle();
            StartNextBattle();
            Mulligan();
        }

        [Fact]
        public void TheSecondChanceContractRestoresASinAndTheRunGoesOn()
        {
            Find<RunContractManager>().Acquire(Contract("second_chance", "Второй шанс", RunContractEffect.SecondChance, "Ещё одна попытка."));
            // Together with the loss this would end the run; the contract is expected to restore a
            // sin, leaving 1 and the flow on the map.
            Run.LoseSin();
            LoseBattle();
            ToMap();
            Assert.Equal(1, Run.CurrentSinfulness);
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
            Assert.Null(At("Result Canvas/Result"));
        }

        [Fact]
        public void TheNextBattleFromTheMapStartsWithTheSoulsItsContractsSet()
        {
            var trial = Contract("soul_trial", "Испытание душ", RunContractEffect.None, "Бои с 8 душами.");
            // With _initialSouls at 8, the player's souls in the next battle are 8, while the
            // demon still starts at 20.
            Serialized.Set(trial, "_initialSouls", 8);
            Find<RunContractManager>().Acquire(trial);
            WinBattle();
            StartNextBattle();
            Assert.Equal(8, PlayerSouls.CurrentHealth);
            Assert.Equal(20, DemonSouls.CurrentHealth);
        }

        [Fact]
        public void AConcededBattleReturnsToTheMapWithNoLoss()
        {
            Serialized.Set(Find<TurnManager>(), "_concessionAfterTurn", 1);
            PullLever();
            Do("click Table/Take Card", "wait 2");
            // After SkipLines, Choice_1 takes the concession, so sinfulness stays at 2 and b1
            // counts as completed.
            SkipLines();
            Do("click Choice Panel/Content/Choice_1", "wait 1");
            ToMap();
            Assert.Equal(2, Run.CurrentSinfulness);
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
            Assert.Equal(NodeState.COMPLETED, StateOf("b1"));
        }

        [Fact]
        public void AnEventNodeStartsItsEventAndTheMapGoesOnWhenItCompletes()
        {
            WinBattle();
            string requested = null;
            // The handler keeps the node id passed with the request, to compare it with the
            // clicked node.
            MapEvents.OnEventRequested += (node, eventId, type) => requested = node;
            MapNodeData node = Map.CurrentMap.Nodes.First(n => n.State == NodeState.AVAILABLE);
            Do($"click {Nodes}{node.Id}", "wait 1");
            Assert.Equal(node.Id, requested);
            Assert.Equal(LocationFlowState.NodeContent, Flow.CurrentState);

            PassEvent();
            Assert.Equal(NodeState.COMPLETED, StateOf(node.Id));
            Assert.Equal(NodeState.AVAILABLE, StateOf("b2"));
        }

        [Fact]
        public void ContractsAreListedInThePanelWhichOpensShowsDescriptionsAndClosesWithEscape()
        {
            WinBattle();
            var contracts = Find<RunContractManager>();
            contracts.Acquire(Contract("second_chance", "Второй шанс", RunContractEffect.SecondChance, "Ещё одна попытка."));
            contracts.Acquire(Contract("burning", "Горящие души", RunContractEffect.BurningSouls, "Босс жжёт души."));

            Do("click Contract Book", "wait 1", "show Location Canvas/Contract Panel");
            Assert.Contains("Второй шанс", Output.ToString());
            Assert.Contains("Горящие души", Output.ToString());
            Do("click Location Canvas/Contract Panel/Content/Contract(Clone)#1", "wait 1");
            Assert.Equal("Ещё одна попытка.", At("Location Canvas/Contract Panel/Content/Contract(Clone)#1/Description").GetComponent<TMPro.TMP_Text>().text);

            // Escape closes the contract panel without also opening the pause menu.
            Do("key Escape", "wait 1");
            Assert.Null(At("Location Canvas/Contract Panel"));
            Assert.Null(At("Pause Canvas/Pause Menu"));
        }

        [Fact]
        public void TheCameraHintAppearsAfterIdlingOnTheMapAndHidesOnACameraSwitch()
        {
            WinBattle();
            var hint = At("Location Canvas/Camera Hint").GetComponent<RawImage>();
            // 16 seconds of idling on the map shows the hint; key S switches the camera, and then
            // the hint must be off or almost transparent.
            Do("wait 16");
            Assert.True(hint.enabled && hint.color.a > 0.5f);
            Do("key S", "wait 1");
            Assert.False(hint.enabled && hint.color.a > 0.01f);
        }

        [Fact]
        public void TheResultPanelRestartsTheSceneOrGoesBackToTheMenu()
        {
            Run.LoseSin();
            LoseBattle();
            var flow = Flow;
            Do("click Result Canvas/Result/ResetButton", "wait 1", "scene");
            // The old reference compares equal to null because Unity's equality treats destroyed
            // objects as null, which proves the scene was reloaded.
            Assert.True(flow == null);
            Assert.EndsWith(global::Host.GameScene.Name, Output.ToString().Trim());
            Assert.Equal(1f, Time.timeScale);

            // The second round loses again on the reloaded scene and leaves through the menu
            // button.
            Run.LoseSin();
            ToMap();
            Do($"click {Nodes}b1", "wait 2");
            LoseBattle();
            Do("click Result Canvas/Result/MenuButton", "wait 1", "scene");
            Assert.EndsWith("Menu", Output.ToString().Trim());
        }
    }
}
