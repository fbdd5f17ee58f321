/*
 * Builds the dialogue objects of the game scene and fills Limba's line database in code. Build
 * makes a bubble view and turns it into the database's bubble prefab. It then puts a hint emitter,
 * a battle bridge and a DialogueManager on one "Dialogue" object and stores the manager in refs
 * for the parts built later. Lines builds every DialogueLineData through local helpers that share
 * one list: ById for story lines, On for trigger-driven reactions, and Hint, which goes through
 * On, for tutorial hints.
 */
using Data;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The dialogue part of the game scene: DialogueManager with its database and bubble, the battle bridge and hints.</summary>
    internal static class DialogueScene
    {
        public static void Build(GameSceneRefs refs)
        {
            var root = UiObj("Dialogue Bubble", null, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var visual = UiObj("Bubble", root.transform, typeof(Image));
            // The bubble is built in the scene and passed through Player.Prefab, so the database
            // gets that prefab rather than the scene object. Its text sits on the child "Bubble"
            // visual, not on the canvas root.
            var bubble = root.AddComponent<DialogueBubbleView>()
                .Set("_canvas", root.GetComponent<Canvas>()).Set("_raycaster", root.GetComponent<GraphicRaycaster>())
                .Set("_bubbleVisual", visual).Set("_text", Text(visual.transform, "Text"));
            // The database id and demon id are both "limba", matching the DemonId that every line
            // built below carries.
            var database = Asset<DialogueDatabaseSO>("DialogueDB_Limba")
                .Set("_databaseId", "limba").Set("_demonId", "limba").Set("_bubblePrefab", Player.Prefab(bubble)).Set("_lines", Lines());

            var dialogue = Obj("Dialogue");
            // Created in this order because each later component takes the one before it as a
            // field: the emitter goes into the bridge, and the bridge goes into the manager as its
            // context provider source.
            var hints = dialogue.AddComponent<DialogueHintEmitter>();
            var bridge = dialogue.AddComponent<DialogueBattleBridge>()
                .Set("_player", refs.PlayerHealth).Set("_enemy", refs.DemonHealth).Set("_hintEmitter", hints);
            refs.Dialogue = dialogue.AddComponent<DialogueManager>()
                .Set("_databases", new[] { database }).Set("_contextProviderSource", bridge);
            // Build reads refs.PlayerHealth, refs.DemonHealth and refs.Concession, so those come
            // from a part built before this one; in GameScene.Build only BattleScene.Build runs
            // earlier. NodeEventScene and LocationScene.BuildFlow later receive the same manager
            // from refs.Dialogue.
            refs.Concession.Set("_dialogueSystemRef", refs.Dialogue);
        }

        /// <summary>Limba's lines: those the flows start by id, then the battle's trigger lines and the hints.</summary>
        private static List<DialogueLineData> Lines()
        {
            var lines = new List<DialogueLineData>();
            // Story lines: each is Critical, MustPlay and not interruptible, and it gets no
            // triggers, conditions or one-shot scope, unlike the lines made by On.
            void ById(string id, string text) => lines.Add(new DialogueLineData
            {
                Id = id, DemonId = "limba", PrototypeText = text, Purpose = DialoguePurpose.Story,
                Priority = DialoguePriority.Critical, DeliveryPolicy = DialogueDeliveryPolicy.MustPlay, Interruptible = false
            });
            ById("limba.run.start.first", "Новая душа за моим столом? Я Лимба. Садись, сыграем.");
            ById("limba.run.start.repeat.01", "Снова ты. Души не учатся, правда?");
            ById("limba.run.start.repeat.02", "Вернулся? Стол тебя помнит.");
            ById("limba.run.start.repeat.03", "Опять за стол. Мне нравится твоё упрямство.");
            ById("limba.run.start.after_failure", "Проиграл и пришёл снова. Хорошо.");
            ById("limba.location.enter", "Лимб ждёт. Выбирай дорогу.");
            ById("limba.location.enter.02", "Снова в Лимбе. Дороги те же, ты другой.");
            ById("limba.contract.second_chance", "Второй шанс. Не трать его зря.");
            ById("limba.battle.won", "Ты победил. Возьми у меня карту.");
            ById("lim_tut_concession_01", "Ничья? Могу отпустить тебя без потерь.");
            // Each event id gets the prefix "limba.event." and a PrototypeText built from the id,
            // so "rebirth.intro" becomes line limba.event.rebirth.intro. NodeEventScene derives
            // intro ids the same way from each mechanic's name. It also names the complete,
            // success, failure, right, wrong, trial and bag ids directly, so the ids here have to
            // stay in step with those strings.
            foreach (string id in new[]
            {
                "burning_choice.intro", "burning_choice.risk", "burning_choice.accept", "burning_choice.decline",
                "burning_choice.complete", "burning_choice.victory",
                "draining_well.intro", "draining_well.before_confirm", "draining_well.confirm", "draining_well.damage",
                "draining_well.health", "draining_well.decline",
                "pocket_riddle.intro", "pocket_riddle.right", "pocket_riddle.wrong", "pocket_riddle.stuffed_pockets",
                "pocket_riddle.void_pocket",
                "rebirth.intro", "rebirth.select", "rebirth.complete",
                "shadow_mirror.intro", "shadow_mirror.before_confirm", "shadow_mirror.source_selected",
                "shadow_mirror.complete", "shadow_mirror.decline",
                "shadow_ritual.intro", "shadow_ritual.stat_choice", "shadow_ritual.success", "shadow_ritual.failure",
                "soul_trial.intro", "soul_trial.before_choice.01", "soul_trial.before_choice.02", "soul_trial.trial",
                "soul_trial.bag", "soul_trial.soul_bag",
            })
                ById("limba.event." + id, "Лимба о событии: " + id + ".");

            // The triggers and conditions are copied into new lists, and the line is both added
            // and returned, so a caller can still change it afterwards, as Hint does with Purpose.
            // Because that assignment compiles on the returned value, DialogueLineData is a class,
            // and the change is visible through the list.
            DialogueLineData On(string id, string text, DialoguePriority priority, DialogueDeliveryPolicy policy,
                DialogueOneShotScope oneShot, DialogueTriggerType[] triggers, params DialogueCondition[] conditions)
            {
                var line = new DialogueLineData
                {
                    Id = id, DemonId = "limba", PrototypeText = text, Purpose = DialoguePurpose.Reaction, Priority = priority,
                    DeliveryPolicy = policy, OneShotScope = oneShot, Triggers = new List<DialogueTriggerType>(triggers),
                    Conditions = new List<DialogueCondition>(conditions)
                };
                lines.Add(line);
                return line;
            }
            // The condition is payload key "card" with value "Reaper", and the one-shot scope is
            // PerBattle.
            On("limba.card.reaper", "Жнец? Ты меня пугаешь.", DialoguePriority.Normal, DialogueDeliveryPolicy.Preserve,
                DialogueOneShotScope.PerBattle, new[] { DialogueTriggerType.CardPlayed }, Payload("card", "Reaper"));
            On("limba.card.damaged", "Больно? Это только начало.", DialoguePriority.Normal, DialogueDeliveryPolicy.Preserve,
                DialogueOneShotScope.PerBattle, new[] { DialogueTriggerType.CardDamaged }, Payload("healthChange.type", "damage"));
            // This is the only line here with High priority and the Disposable policy, and the
            // only reaction with an empty condition list, so the PlayerSoulsLow trigger alone
            // selects it.
            On("limba.souls.low", "Твои души на исходе.", DialoguePriority.High, DialogueDeliveryPolicy.Disposable,
                DialogueOneShotScope.PerBattle, new[] { DialogueTriggerType.PlayerSoulsLow });
            // Listens to both draw triggers, with a TurnNumber condition of value 2, and uses the
            // PerRun scope where the card lines use PerBattle.
            On("limba.turn.second", "Второй ход. Теперь я играю всерьёз.", DialoguePriority.Normal, DialogueDeliveryPolicy.Preserve,
                DialogueOneShotScope.PerRun, new[] { DialogueTriggerType.PlayerDrawMain, DialogueTriggerType.PlayerDrawSoul },
                new DialogueCondition { Field = DialogueConditionField.TurnNumber, NumberValue = 2 });
            // Each hint needs an expected action plus HintLevel 1 and has scope None. Its Purpose
            // is switched from Reaction to Tutorial on the line that On returned.
            void Hint(string id, DialogueExpectedAction action, string text) => On(id, text, DialoguePriority.Normal,
                DialogueDeliveryPolicy.Preserve, DialogueOneShotScope.None, new[] { DialogueTriggerType.TutorialHint },
                new DialogueCondition { Field = DialogueConditionField.ExpectedAction, ExpectedActionValue = action },
                new DialogueCondition { Field = DialogueConditionField.HintLevel, NumberValue = 1 }).Purpose = DialoguePurpose.Tutorial;
            Hint("limba.hint.mulligan", DialogueExpectedAction.ResolveMulligan, "Не нравится рука? Одну карту можно сменить.");
            Hint("limba.hint.hand", DialogueExpectedAction.InspectHand, "Не спи. Посмотри на свои карты.");
            Hint("limba.hint.concession", DialogueExpectedAction.ResolveConcession, "Решай: уйти без потерь или биться дальше.");
            return lines;
        }

        /// <summary>
        /// Builds a Payload condition whose key names a payload entry and whose StringValue is the
        /// value that entry is matched against.
        /// </summary>
        private static DialogueCondition Payload(string key, string value) =>
            new DialogueCondition { Field = DialogueConditionField.Payload, PayloadKey = key, StringValue = value };
    }
}
