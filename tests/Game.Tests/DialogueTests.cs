/*
 * Checks what the demon says in the bubble and when. Every fact first enters a battle through
 * BattleTest's default constructor, and some restart the scene with Start to see the run's
 * opening. Said reads the bubble's text, and the constants hold the exact texts the game must
 * show. Most facts trigger a line through play, damage or waiting, then skip or click it to see
 * what follows. The last two facts call DialogueManager and DialogueLineData directly.
 */
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Limba's lines in the bubble: the run's intro, lines the flows start by id, the battle's trigger lines and hints.</summary>
    public class DialogueTests : BattleTest
    {
        private const string FirstRun = "Новая душа за моим столом? Я Лимба. Садись, сыграем.";
        private const string Hurt = "Больно? Это только начало.";
        private const string Reaper = "Жнец? Ты меня пугаешь.";
        private const string SecondTurn = "Второй ход. Теперь я играю всерьёз.";
        private const string LowSouls = "Твои души на исходе.";

        private static LocationFlowController Flow => Find<LocationFlowController>();
        private static NodeEventCardChoiceView[] EventCards => Find<NodeEventView>().GetComponentsInChildren<NodeEventCardChoiceView>();

        /// <summary>The line in the bubble, or null when no bubble is up.</summary>
        private static string Said => At(Bubble) == null ? null : At(Bubble + "/Text").GetComponent<TMP_Text>().text;

        [Fact]
        public void TheFirstRunOpensWithItsLineTheMapFollowsTheClickAndTheNextRunGetsARepeatLine()
        {
            DialogueRunStartState.ConsumeOpeningDialogueId(); // a run failed earlier in this process would open with its own line
            // Without this stored key the run counts as the first, so the first-run line must open
            // it.
            PlayerPrefs.DeleteKey("RAID.Dialogue.Limba.HasStarted");
            Start(GameScene.Name);
            Do("wait 3", "show Dialogue");
            Assert.Contains($"Text [text \"{FirstRun}\"]", Output.ToString());
            // Eight seconds in, the flow still waits in the intro and the map's first node is
            // absent: only a click on the bubble moves on.
            Do("wait 5");
            Assert.Equal(LocationFlowState.LocationIntro, Flow.CurrentState);
            Assert.Null(At(Nodes + "b1"));

            Do("click " + Bubble, "wait 1");
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
            Assert.Null(At(Bubble));
            Assert.NotNull(At(Nodes + "b1"));

            // Restarting from the pause menu starts a run that opens with a repeat line: its id
            // reaches the log and the bubble's text differs from the first-run line.
            Do("key Escape", "click Pause Canvas/Pause Menu/Buttons/RestartButton", "wait 3");
            Assert.Contains(Log, line => line.Contains("id=limba.run.start.repeat.0"));
            Assert.NotNull(Said);
            Assert.NotEqual(FirstRun, Said);
        }

        [Fact]
        public void PauseStopsTheLineAndResumeGoesOn()
        {
            Start(GameScene.Name);
            // Escape 0.5 s in pauses the line while it types; through 3 s and two clicks the typed
            // count stays, the bubble's canvas is hidden and the flow stays in the intro.
            Do("wait 0.5", "key Escape");
            var text = At(Bubble + "/Text").GetComponent<TMP_Text>();
            int typed = text.maxVisibleCharacters;
            Do("wait 3", "click " + Bubble, "click " + Bubble);
            Assert.Equal(typed, text.maxVisibleCharacters);
            Assert.False(At(Bubble).GetComponentInParent<Canvas>().enabled);
            Assert.Equal(LocationFlowState.LocationIntro, Flow.CurrentState);

            // Resuming shows the canvas again and typing goes on; then the first click shows the
            // line whole and the second ends it, so the map follows.
            Do("key Escape", "wait 0.5");
            Assert.True(At(Bubble).GetComponentInParent<Canvas>().enabled);
            Assert.True(text.maxVisibleCharacters > typed);
            Do("click " + Bubble, "click " + Bubble, "wait 1");
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
        }

        [Fact]
        public void TheConcessionOfferIsSpokenBeforeItsChoices()
        {
            Serialized.Set(Find<TurnManager>(), "_concessionAfterTurn", 1);
            PullLever();
            Do("click Table/Take Card", "wait 3");
            // The offer's text stands alone in the bubble; the choice panel exists only after the
            // line is skipped.
            Assert.Equal("Ничья? Могу отпустить тебя без потерь.", Said);
            Assert.Null(At("Choice Panel"));

            SkipLines();
            Assert.NotNull(At("Choice Panel/Content/Choice_1"));
        }

        [Fact]
        public void TheVictoryAndAnEventsIntroAreSpokenBeforeTheirChoices()
        {
            DemonSouls.TakeDamage(100);
            Do("wait 3");
            Assert.Equal("Ты победил. Возьми у меня карту.", Said);
            Assert.Empty(EventCards);

            SkipLines();
            Do("key W", "wait 1"); // the player looks down at the table, where the reward lies
            Click(EventCards[0]);
            Click(EventCards.Last(c => c.DisplayedData.cardName is "Mending" or "Lancer"));
            Do("click Node Event Canvas/Node Event/Complete");
            ToMap();
            // Any available node that is not a battle leads to an event, whose intro line must
            // come before its options or cards.
            MapNodeData node = Find<MapController>().CurrentMap.Nodes.First(n => n.State == NodeState.AVAILABLE && n.Type != NodeType.BATTLE);
            Do($"click {Nodes}{node.Id}", "wait 3");
            Assert.StartsWith("Лимба о событии: ", Said);
            Assert.Empty(Find<NodeEventView>().GetComponentsInChildren<NodeEventOptionChoiceView>());

            SkipLines();
            Assert.True(Find<NodeEventView>().GetComponentsInChildren<NodeEventOptionChoiceView>().Length + EventCards.Length > 0);
        }

        [Fact]
        public void TheSecondChanceIsSpokenBeforeTheRunGoesOn()
        {
            var contract = ScriptableObject.CreateInstance<RunContractSO>();
            Serialized.Set(contract, "_effect", RunContractEffect.SecondChance);
            Serialized.Set(contract, "_worksOnBossLoss", true);
            Find<RunContractManager>().Acquire(contract);
            Find<RunManager>().LoseSin();
            PlayerSouls.TakeDamage(100);
            Do("wait 6");
            Assert.Equal("Второй шанс. Не трать его зря.", Said);
            // The line is spoken in the node result state; the run goes back to the map only after
            // it is skipped, with sinfulness at 1.
            Assert.Equal(LocationFlowState.NodeResult, Flow.CurrentState);

            SkipLines();
            Do("wait 1");
            Assert.Equal(LocationFlowState.Map, Flow.CurrentState);
            Assert.Equal(1, Find<RunManager>().CurrentSinfulness);
        }

        [Fact]
        public void ACardLineFollowsItsConditionsAndAOneShotLineIsNotRepeatedInTheBattle()
        {
            // Playing the Ghoul says nothing, the Reaper's play brings its line, damage to the
            // Reaper brings the hurt line, and a second Reaper brings none, since that line is
            // spoken once per battle.
            Mulligan();
            Play("Ghoul", 1, 3);
            Assert.Null(Said);
            Card reaper = Play("Reaper", 2, 3);
            Assert.Equal(Reaper, Said);
            SkipLines();

            reaper.Damagable.TakeDamage(1);
            Do("wait 2");
            Assert.Equal(Hurt, Said);
            SkipLines();

            Play("Reaper", 3, 3);
            Assert.Null(Said);
        }

        [Fact]
        public void TheSecondTurnOpensWithItsLineAndLowSoulsCutInAndHandItBack()
        {
            PullLever();
            Do("click Table/Take Card", "wait 3");
            Assert.Equal(SecondTurn, Said);

            // Low souls interrupt the second-turn line; clicking through the low souls line hands
            // the bubble back to the second-turn line, and the next click clears it.
            PlayerSouls.TakeDamage(15);
            Do("wait 2");
            Assert.Equal(LowSouls, Said);
            Do("click " + Bubble, "wait 2");
            Assert.Equal(SecondTurn, Said);
            Do("click " + Bubble, "wait 1");
            Assert.Null(Said);
        }

        [Fact]
        public void AHandHintComesAfterTheIdleTime()
        {
            Mulligan();
            // The hand hint comes after 6 and by 9 seconds of idle time following the mulligan.
            Do("wait 6");
            Assert.Null(Said);
            Do("wait 3");
            Assert.Equal("Не спи. Посмотри на свои карты.", Said);
        }

        [Fact]
        public void TheFirstTurnLeftIdleGetsTheMulliganHint()
        {
            Do("wait 9");
            Assert.Equal("Не нравится рука? Одну карту можно сменить.", Said);
        }

        [Fact]
        public void ALineStartedByIdCallsItsFlowBackOnlyWhenItIsDoneDroppedOrHasNoBubble()
        {
            var dialogue = Find<DialogueManager>();
            var completed = new System.Collections.Generic.List<string>();
            dialogue.OnDialogueCompleted += completed.Add;
            dialogue.StartDialogue("limba.battle.won");
            Do("wait 1");
            Assert.NotNull(Said);
            // Resetting the run memory drops the shown line and still reports its id as completed.
            dialogue.ResetRunMemory();
            Assert.Equal(new[] { "limba.battle.won" }, completed);
            Assert.Null(Said);

            GameObject bubble = At("Dialogue/DialogueBubble_limba");
            dialogue.StartDialogue("limba.location.enter");
            // Toggling presentation while the bubble is inactive makes the bubble refuse the line:
            // it is not completed, and waits until presentation is toggled again with the bubble
            // active.
            DialogueEvents.SetPresentationAvailable(false);
            bubble.SetActive(false);
            DialogueEvents.SetPresentationAvailable(true); // the bubble refuses the line, which waits for it
            Assert.Single(completed);
            bubble.SetActive(true);
            DialogueEvents.SetPresentationAvailable(false);
            DialogueEvents.SetPresentationAvailable(true);
            Do("wait 1");
            Assert.Equal("Лимб ждёт. Выбирай дорогу.", Said);
            SkipLines();
            Assert.Equal(new[] { "limba.battle.won", "limba.location.enter" }, completed);

            // With the bubble destroyed, a started line has nowhere to show, so its id is reported
            // completed at once.
            Object.Destroy(At("Dialogue/DialogueBubble_limba"));
            Do("wait 0.1");
            dialogue.StartDialogue("limba.contract.second_chance");
            Assert.Equal("limba.contract.second_chance", completed.Last());
        }

        [Fact]
        public void ADemonSetUpWhileALineHoldsTheCameraHandsItBack()
        {
            var cameras = Find<CameraManager>();
            PlayerSouls.TakeDamage(15);
            Do("wait 2");
            Assert.Equal(LowSouls, Said);
            // The low souls line holds the camera in its Return view; a demon setup request drops
            // the line and gives the hand view back with switching allowed.
            Assert.Equal(CameraManager.CameraView.Return, cameras.CurrentView);

            LocationEvents.InvokeDemonSetupRequested("limba");
            Do("wait 0.5");
            Assert.Null(Said);
            Assert.Equal(CameraManager.CameraView.Hand, cameras.CurrentView);
            Assert.True(cameras.CanSwitchView);
        }

        [Fact]
        public void AConditionComparesNumbersAndTextAndALineKeepsToItsTriggerAndDemon()
        {
            // Matches needs the demon, the trigger and every condition: souls at most 5 and a side
            // payload not equal to Enemy.
            var line = new DialogueLineData
            {
                DemonId = "limba",
                Triggers = { DialogueTriggerType.CardPlayed },
                Conditions =
                {
                    new DialogueCondition { Field = DialogueConditionField.PlayerSouls, Comparison = DialogueComparison.LessOrEqual, NumberValue = 5 },
                    new DialogueCondition { Field = DialogueConditionField.Payload, PayloadKey = "side", Comparison = DialogueComparison.NotEquals, StringValue = "Enemy" },
                }
            };
            DialogueContext Context(string demon, DialogueTriggerType trigger, int souls, string side) => new DialogueContext
            {
                DemonId = demon, TriggerType = trigger, PlayerSouls = souls,
                Payload = { new DialoguePayloadEntry { Key = "Side", Value = side } }
            };
            // This context passes though the demon id and the payload key differ in case, so both
            // are matched without case.
            Assert.True(line.Matches(Context("Limba", DialogueTriggerType.CardPlayed, 5, "Player")));
            Assert.False(line.Matches(Context("limba", DialogueTriggerType.CardPlayed, 6, "Player")));
            // The text comparison also ignores case: "enemy" counts as Enemy and fails NotEquals.
            Assert.False(line.Matches(Context("limba", DialogueTriggerType.CardPlayed, 5, "enemy")));
            Assert.False(line.Matches(Context("limba", DialogueTriggerType.CardDamaged, 5, "Player")));
            Assert.False(line.Matches(Context("other", DialogueTriggerType.CardPlayed, 5, "Player")));
        }
    }
}
