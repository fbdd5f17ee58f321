/*
 * Builds the node-event view, Limba's seven events, the map's event pool and the win-battle
 * reward. One NodeEventView serves both the NodeEventSystem and the WinBattleEvent. The same
 * definitions array goes to the event database and, wrapped one by one in MapEventDef assets, to
 * refs.EventPool for LocationScene.BuildFlow. It reads the contracts, contract manager, dialogue
 * manager, deck, hand, camera and card prefab from refs, so it runs after the parts that set them.
 */
using Data;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The node-event part of the game scene: the event system, its view and presentation, and the win-battle reward.</summary>
    internal static class NodeEventScene
    {
        public static void Build(GameSceneRefs refs)
        {
            var canvas = UiObj("Node Event Canvas", null, typeof(Canvas), typeof(GraphicRaycaster)).transform;
            var root = UiObj("Node Event", canvas);
            var upper = UiObj("Upper Cards", root.transform);
            var cards = UiObj("Cards", root.transform);
            var decline = Button(root.transform, "Decline", "ОТКАЗАТЬСЯ");
            var complete = Button(root.transform, "Complete", "ДАЛЕЕ");
            var tile = UiObj("Card Choice", null, typeof(Image));
            // The card choice tile and the option button are made without a parent because they
            // are only used as prefabs.
            var option = Button(null, "Choice", "");
            // The card field prefab has two rows of five slots. The option prefab's label is the
            // button's TMP_Text, found with GetComponentInChildren.
            var view = root.AddComponent<NodeEventView>()
                .Set("_contentRoot", (RectTransform)cards.transform).Set("_upperCardContainer", (RectTransform)upper.transform)
                .Set("_cardFieldPrefab", Field("Card Field", 2, 5, false))
                .Set("_cardChoicePrefab", Player.Prefab(tile.AddComponent<NodeEventCardChoiceView>().Set("_cardPrefab", refs.CardPrefab.GetComponent<Card>())))
                .Set("_optionChoicePrefab", Player.Prefab(option.gameObject.AddComponent<NodeEventOptionChoiceView>()
                    .Set("_button", option).Set("_label", option.GetComponentInChildren<TMP_Text>())))
                .Set("_declineButton", decline).Set("_completeButton", complete)
                .Set("_completeButtonText", complete.GetComponentInChildren<TMP_Text>());
            var anchor = Obj("Event World Anchor").transform;
            Obj("Node Event Presentation").AddComponent<NodeEventPresentationController>()
                .Set("_cameraManager", refs.CameraManager).Set("_playerHand", refs.Hand.gameObject).Set("_eventView", view)
                .Set("_eventWorldPresentationAnchor", anchor);
            // One choice surface prefab is shared by burning choice and soul trial, the two events
            // that Event gives the Intermission presentation.
            var surface = ChoiceSurface();

            var voidCard = BattleContent.Card("void", "Void", CardType.Landscape, 0, 0, 1, "Пустой карман.");
            // The void card goes only to the pocket riddle and can be neither played, removed nor
            // cloned.
            voidCard.isPlayable = voidCard.removable = voidCard.cloneable = false;
            // Burning choice, draining well and soul trial are repeatable; the other four are not.
            // In the pocket riddle only the first of three choices is correct and carries a
            // contract, SecondChance. Soul trial's two choices carry the soul trial and soul bag
            // contracts.
            var events = new[]
            {
                Event("EVENT_UNIVERSAL_BURNING_CHOICE", "Горящий выбор", EventType.RISK_REWARD, true,
                    Asset<BurningChoiceMechanicSO>("Burning Choice").Set("_contract", refs.BurningSouls)
                        .Set("_completionDialogueId", "limba.event.burning_choice.complete"), surface),
                Event("EVENT_UNIVERSAL_DRAINING_WELL", "Иссушающий колодец", EventType.DECK_EDIT, true,
                    Asset<DrainingWellMechanicSO>("Draining Well")),
                Event("EVENT_LIMBO_POCKET_RIDDLE", "Загадка кармана", EventType.SPECIAL, false,
                    Asset<PocketRiddleMechanicSO>("Pocket Riddle").Set("_voidCard", voidCard).Set("_choices", new[]
                    {
                        Choice("Пустота", "limba.event.pocket_riddle.right", refs.SecondChance, true),
                        Choice("Души", "limba.event.pocket_riddle.wrong"),
                        Choice("Ключ", "limba.event.pocket_riddle.wrong"),
                    })),
                Event("EVENT_LIMBO_REBIRTH", "Перерождение", EventType.DECK_EDIT, false, Asset<RebirthMechanicSO>("Rebirth")),
                Event("EVENT_LIMBO_SHADOW_MIRROR", "Теневое зеркало", EventType.DECK_EDIT, false,
                    Asset<ShadowMirrorMechanicSO>("Shadow Mirror").Set("_completionDialogueId", "limba.event.shadow_mirror.complete")),
                Event("EVENT_LIMBO_SHADOW_RITUAL", "Теневой ритуал", EventType.RISK_REWARD, false,
                    Asset<ShadowRitualMechanicSO>("Shadow Ritual")
                        .Set("_successDialogueId", "limba.event.shadow_ritual.success").Set("_failureDialogueId", "limba.event.shadow_ritual.failure")),
                Event("EVENT_LIMBO_SOUL_TRIAL", "Испытание душ", EventType.CONTRACT, true,
                    Asset<SoulTrialMechanicSO>("Soul Trial").Set("_choices", new[]
                    {
                        Choice("Испытание душ", "limba.event.soul_trial.trial", refs.SoulTrial),
                        Choice("Мешок душ", "limba.event.soul_trial.bag", refs.SoulBag),
                    }), surface),
            };
            // Each definition becomes one MapEventDef named by its display name. It copies the
            // technical id, name and category and keeps the definition itself as
            // _runtimeDefinition.
            var pool = new List<MapEventDef>();
            foreach (var definition in events)
                pool.Add(Asset<MapEventDef>(definition.DisplayName).Set("_eventId", definition.TechnicalId)
                    .Set("_displayName", definition.DisplayName).Set("_category", definition.Category).Set("_runtimeDefinition", definition));
            // Stored in refs so that LocationScene.BuildFlow uses this pool instead of its empty
            // fallback.
            refs.EventPool = Asset<EventPoolSO>("Event Pool").Set("_events", pool.ToArray());

            // The database holds the same events array the pool was built from.
            Obj("Node Events").AddComponent<LimbaRun.NodeEventSystem>()
                .Set("_database", Asset<NodeEventDatabaseSO>("Node Event Database").Set("_events", events))
                .Set("_deckManager", refs.Deck).Set("_contractManager", refs.Contracts)
                .Set("_dialogueSystemRef", refs.Dialogue).Set("_view", view);

            // Enough designs for a run: four battle trades, then five to choose from for the burning-souls reward.
            var demonDeck = Asset<DeckDataSO>("Demon Deck");
            demonDeck.cards = new List<CardDataSO>();
            foreach (var (id, name, cost, damage, health) in new[]
            {
                ("imp", "Imp", 1, 1, 2), ("brute", "Brute", 3, 2, 4), ("wraith", "Wraith", 2, 2, 2), ("harpy", "Harpy", 1, 2, 1),
                ("fury", "Fury", 2, 3, 2), ("ghast", "Ghast", 2, 1, 4), ("hellhound", "Hellhound", 2, 3, 1),
                ("succubus", "Succubus", 3, 2, 3), ("cerberus", "Cerberus", 4, 3, 5),
            })
                demonDeck.cards.Add(BattleContent.Card(id, name, CardType.Creature, cost, damage, health, "Бьёт на {damage}."));
            // Shares the event view with the node-event system. Its demon field is one row of five
            // slots with leading slots only, while the node-event card field is two rows of five.
            refs.WinBattle = Obj("Win Battle Event").AddComponent<WinBattleEvent>()
                .Set("_demonDeck", demonDeck).Set("_playerDeck", refs.Deck).Set("_contractManager", refs.Contracts)
                .Set("_dialogueSystemRef", refs.Dialogue).Set("_view", view).Set("_demonCardChoiceField", Field("Demon Field", 1, 5, true));
        }

        /// <summary>
        /// Fills a definition from its mechanic. Burning choice and soul trial get Intermission and
        /// every other mechanic gets Table. Only the pocket riddle cannot be declined. The intro
        /// dialogue id is the mechanic's name lowercased with spaces turned into underscores, so a
        /// mechanic named "Shadow Mirror" gives limba.event.shadow_mirror.intro, an id that
        /// DialogueScene's Lines creates.
        /// </summary>
        private static NodeEventDefinitionSO Event(string id, string name, EventType category, bool repeatable, NodeEventMechanicSO mechanic,
            GameObject world = null)
        {
            bool table = !(mechanic is BurningChoiceMechanicSO || mechanic is SoulTrialMechanicSO);
            // ToLowerInvariant keeps the derived id independent of the current culture's casing
            // rules.
            return Asset<NodeEventDefinitionSO>(name)
                .Set("_technicalId", id).Set("_displayName", name).Set("_category", category).Set("_mechanic", mechanic)
                .Set("_presentation", table ? NodeEventPresentation.Table : NodeEventPresentation.Intermission)
                .Set("_canDecline", !(mechanic is PocketRiddleMechanicSO)).Set("_repeatable", repeatable).Set("_worldPresentationPrefab", world)
                .Set("_introDialogueId", "limba.event." + mechanic.name.ToLowerInvariant().Replace(' ', '_') + ".intro");
        }

        /// <summary>
        /// By default a choice has no contract and is not the correct answer.
        /// </summary>
        private static NodeEventChoice Choice(string label, string resultDialogueId, RunContractSO contract = null, bool correct = false) =>
            new NodeEventChoice { Label = label, ResultDialogueId = resultDialogueId, Contract = contract, IsCorrect = correct };

        /// <summary>The events' 3D prefab for two option choices: a surface that drops in, with a table button and a label per choice.</summary>
        private static GameObject ChoiceSurface()
        {
            // The root carries the entrance animation, and its choice view gets the two-element
            // buttons and labels arrays built below.
            var root = Obj("Event Surface");
            root.AddComponent<NodeEventWorldEntranceAnimation>();
            var buttons = new InteractableButton[2];
            var labels = new TMP_Text[2];
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = Obj("Choice " + (i + 1), root.transform, typeof(BoxCollider)).AddComponent<InteractableButton>().Set("_interactable", false);
                // i − 0.5 puts the two buttons at x −0.5 and 0.5, one unit apart and centred on
                // the root. They start non-interactable, and their TextMeshPro labels start
                // hidden.
                buttons[i].transform.localPosition = new Vector3(i - 0.5f, 0f, 0f);
                labels[i] = Obj("Label", buttons[i].transform).AddComponent<TextMeshPro>();
                labels[i].gameObject.SetActive(false);
            }
            root.AddComponent<NodeEventWorldChoiceView>().Set("_buttons", buttons).Set("_labels", labels);
            return Player.Prefab(root);
        }

        /// <summary>A card field prefab: rows of leaf slots.</summary>
        private static NodeEventCardFieldView Field(string name, int rows, int perRow, bool leadingOnly)
        {
            // Rows and slots are numbered from 1 in their names. For example, Field("Card Field",
            // 2, 5, false) makes Row 1 and Row 2, each with Slot 1 to Slot 5, ten empty slot
            // objects in all.
            var field = UiObj(name, null);
            for (int r = 1; r <= rows; r++)
            {
                var row = UiObj("Row " + r, field.transform);
                for (int s = 1; s <= perRow; s++) UiObj("Slot " + s, row.transform);
            }
            return Player.Prefab(field.AddComponent<NodeEventCardFieldView>().Set("_useLeadingSlotsOnly", leadingOnly));
        }
    }
}
