/*
 * Builds the run and map halves of the location and links them to battle, dialogue and node events
 * through GameSceneRefs. BuildRun makes the four run contracts, the RunManager and
 * RunContractManager, the sinfulness flames, the contract panel with its in-world trigger, and the
 * camera hint. It has to run before NodeEventScene.Build, which hands those contracts to its
 * events. BuildFlow makes the location asset, the scrollable map, the scene transition, the result
 * panel and the LocationFlowController, and it ends by giving the map controller its flow.
 */
using Data;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The location part of the game scene: run, sinfulness, contracts and their panel, map, flow and result panel.</summary>
    internal static class LocationScene
    {
        /// <summary>
        /// Any parameter left out keeps these defaults: no starting souls, no change per battle, an
        /// end threshold of 10 and no effect on a boss loss. The display name is also the name
        /// passed to Asset.
        /// </summary>
        public static RunContractSO Contract(string id, string name, RunContractEffect effect, string description,
            int initialSouls = 0, int soulsPerBattle = 0, int endThreshold = 10, bool worksOnBossLoss = false) =>
            Asset<RunContractSO>(name)
                .Set("_contractId", id).Set("_displayName", name).Set("_description", description).Set("_effect", effect)
                .Set("_initialSouls", initialSouls).Set("_soulsChangePerBattle", soulsPerBattle)
                .Set("_endThreshold", endThreshold).Set("_worksOnBossLoss", worksOnBossLoss);

        /// <summary>Run state: sinfulness with its flames, the contracts with their panel and table trigger, the camera hint.</summary>
        public static void BuildRun(GameSceneRefs refs)
        {
            // This is the only contract built with worksOnBossLoss true, and it keeps the defaults
            // for every number.
            refs.SecondChance = Contract("second_chance", "Второй шанс", RunContractEffect.SecondChance,
                "Когда забег должен закончиться, вернуть одну Греховность.", worksOnBossLoss: true);
            refs.BurningSouls = Contract("burning_souls", "Горящие души", RunContractEffect.BurningSouls,
                "В бою с боссом каждый ход стоит душу; победа приносит награду.");
            // The positional numbers are initial souls, change per battle and end threshold. They
            // are 8, +1 and 12 here, and 24, −2 and 16 for the soul bag. By the descriptions, the
            // trial climbs 8, 9, 10, 11, 12 and the bag falls 24, 22, 20, 18, 16. The soul trial's
            // effect is None.
            refs.SoulTrial = Contract("soul_trial", "Испытание душ", RunContractEffect.None,
                "Бои начинаются с 8 душами; каждый бой добавляет одну, до 12.", 8, 1, 12);
            refs.SoulBag = Contract("soul_bag", "Мешок душ", RunContractEffect.SoulBag,
                "Бои начинаются с 24 душами; каждый бой отнимает две, до 16.", 24, -2, 16);
            refs.Run = Obj("Run").AddComponent<RunManager>();
            // The base of 20 starting souls sits on the manager, while the soul trial and soul bag
            // contracts carry their own starting values of 8 and 24.
            refs.Contracts = Obj("Contracts").AddComponent<RunContractManager>()
                .Set("_player", refs.PlayerHealth).Set("_baseStartingSouls", 20);

            var candles = Obj("Sinfulness");
            // FlameVisual is a non-public nested type, so it is found by reflection.
            // Array.CreateInstance then makes a real FlameVisual[] of length 2 rather than an
            // object[], which is the array type the _flames field can take. If GetNestedType found
            // nothing it would return null, and CreateInstance would throw.
            Type flameType = typeof(SinfulnessView).GetNestedType("FlameVisual", System.Reflection.BindingFlags.NonPublic);
            var flames = Array.CreateInstance(flameType, 2);
            for (int i = 0; i < flames.Length; i++)
            {
                var flame = Obj($"Flame {i + 1}", candles.transform, typeof(Light), typeof(ParticleSystem));
                // Each element is a new FlameVisual whose _visualRoots holds only its own flame's
                // transform, so element 0 drives "Flame 1" and element 1 drives "Flame 2".
                flames.SetValue(Serialized.Set(Nested(typeof(SinfulnessView), "FlameVisual"), "_visualRoots", new[] { flame.transform }), i);
            }
            // The view takes refs.Run, set a few lines up, and refs.CameraManager, which an
            // earlier part has to have filled.
            candles.AddComponent<SinfulnessView>().Set("_runManagerRef", refs.Run).Set("_cameraManager", refs.CameraManager).Set("_flames", flames);

            var canvas = UiObj("Location Canvas", null, typeof(Canvas)).transform;
            var panelObject = UiObj("Contract Panel", canvas, typeof(CanvasGroup));
            var content = UiObj("Content", panelObject.transform);
            var empty = Text(panelObject.transform, "Empty", "Контрактов нет");
            var close = Button(panelObject.transform, "CloseBTN", "ЗАКРЫТЬ");
            // The row prefab comes from ContractItemPrefab. The empty-state text and close button
            // are children of the panel object itself.
            var panel = panelObject.AddComponent<TempContractPanel>()
                .Set("_contractManager", refs.Contracts).Set("_content", (RectTransform)content.transform)
                .Set("_itemPrefab", ContractItemPrefab()).Set("_emptyState", empty.gameObject).Set("_closeButton", close);
            // Deactivated only after every field is set, so the panel starts inactive while the
            // book trigger keeps it in _panel.
            panelObject.SetActive(false);
            // The contract book is a world object, not UI: a BoxCollider with an
            // InteractableButton, both handed to the trigger together with the panel.
            var book = Obj("Contract Book", null, typeof(BoxCollider));
            var bookButton = book.AddComponent<InteractableButton>();
            book.AddComponent<TempContractPanelTrigger>().Set("_panel", panel).Set("_button", bookButton);

            var hint = UiObj("Camera Hint", canvas, typeof(RawImage));
            hint.AddComponent<CameraSwitchHint>().Set("_image", hint.GetComponent<RawImage>())
                .Set("_frames", new[] { new Texture2D(1, 1) { name = "hint.1" }, new Texture2D(1, 1) { name = "hint.2" } });
        }

        /// <summary>
        /// Builds the prefab the panel gets as _itemPrefab. The whole row is the toggle button,
        /// with Title, Arrow and Description texts as children.
        /// </summary>
        private static TempContractItemView ContractItemPrefab()
        {
            var item = UiObj("Contract", null, typeof(Button));
            var description = Text(item.transform, "Description");
            // The CanvasGroup is added before the view is wired, so GetComponent below finds it
            // and hands it over as _descriptionCanvasGroup.
            description.gameObject.AddComponent<CanvasGroup>();
            var view = item.AddComponent<TempContractItemView>()
                .Set("_toggleButton", item.GetComponent<Button>()).Set("_rectTransform", (RectTransform)item.transform)
                .Set("_titleText", Text(item.transform, "Title")).Set("_descriptionText", description)
                .Set("_arrowText", Text(item.transform, "Arrow")).Set("_descriptionCanvasGroup", description.GetComponent<CanvasGroup>());
            return Player.Prefab(view);
        }

        /// <summary>The location "limba", its map (renderer, node and edge prefabs), the flow and the result panel.</summary>
        public static void BuildFlow(GameSceneRefs refs)
        {
            // The location id is "limbo" while its demon id is "limba", the id the dialogue
            // database and its lines use. The map seed is fixed at 7.
            var location = Asset<LocationDefinition>("Limbo")
                .Set("_locationId", "limbo").Set("_displayName", "Лимб").Set("_demonId", "limba")
                .Set("_mapSeed", 7).Set("_music", AudioClip.Blank("limbo-theme", 60f));
            // The event named Placeholder has category SPECIAL and goes to the map controller
            // separately from the pool.
            var placeholder = Asset<MapEventDef>("Placeholder").Set("_eventId", "placeholder").Set("_category", EventType.SPECIAL);
            // Uses the pool NodeEventScene.Build stored in refs. An empty pool with no events is
            // used only when that field is null.
            var pool = refs.EventPool ?? Asset<EventPoolSO>("Event Pool").Set("_events", new MapEventDef[0]);

            var map = UiObj("Map", null, typeof(Canvas));
            var card = UiObj("Map Card", map.transform);
            var scroll = UiObj("Scroll", card.transform, typeof(ScrollRect));
            var viewport = UiObj("Viewport", scroll.transform, typeof(RectMask2D));
            var content = UiObj("Content", viewport.transform);
            // Edges are created before nodes under the same content, so as earlier siblings they
            // draw beneath the nodes.
            var edges = UiObj("Edges", content.transform);
            var nodes = UiObj("Nodes", content.transform);
            var scrollRect = scroll.GetComponent<ScrollRect>();
            // viewport and content are public ScrollRect properties, so they are assigned directly
            // instead of through Set.
            scrollRect.viewport = (RectTransform)viewport.transform;
            scrollRect.content = (RectTransform)content.transform;
            var renderer = map.AddComponent<MapRenderer>()
                .Set("_nodePrefab", NodePrefab()).Set("_edgePrefab", EdgePrefab())
                .Set("_nodesContainer", nodes.transform).Set("_edgesContainer", edges.transform)
                .Set("_scrollContent", (RectTransform)content.transform).Set("_scrollRect", scrollRect).Set("_cardObject", card);
            card.AddComponent<ScrollRevealController>().Set("_mapRenderer", renderer).Set("_scrollObject", scroll);
            // The map controller takes its config, the pool, the Placeholder event and the
            // renderer. Its flow controller is set at the end of BuildFlow, once the flow exists.
            var mapController = map.AddComponent<MapController>()
                .Set("_config", Asset<MapConfigSO>("Map Config")).Set("_eventPool", pool)
                .Set("_placeholderEvent", placeholder).Set("_renderer", renderer);

            // Battle objects are looked up by name in refs.BattleObjects. List.Find returns null
            // when no object has that name, and that null is then passed on as is.
            var table = refs.BattleObjects.Find(o => o.name == "Table");
            // FindAnyObjectByType with FindObjectsInactive.Include also finds an inactive
            // BotManager, so one has to exist in the scene already. The single result becomes the
            // one-element enemy brains array.
            Obj("Scene Transition").AddComponent<SceneTransitionController>()
                .Set("_cameraManager", refs.CameraManager).Set("_mapSystem", map).Set("_mapContent", card)
                .Set("_mapController", mapController).Set("_playerHand", refs.Hand.gameObject).Set("_enemyCharacter", refs.Demon)
                .Set("_enemyBrains", new MonoBehaviour[] { UnityEngine.Object.FindAnyObjectByType<BotManager>(FindObjectsInactive.Include) })
                .Set("_cardWaitPosition", refs.BattleObjects.Find(o => o.name == "Card Wait Position"))
                .Set("_slotsHolder", refs.BattleObjects.Find(o => o.name == "Board"))
                .Set("_additionalBattleObjects", new List<GameObject> { table })
                .Set("_leverController", refs.Lever);

            var loader = Obj("Scene Loader").AddComponent<SceneLoader>();
            var resultCanvas = UiObj("Result Canvas", null, typeof(Canvas)).transform;
            var result = UiObj("Result", resultCanvas, typeof(Image));
            var restart = Button(result.transform, "ResetButton", "ЗАНОВО");
            var menu = Button(result.transform, "MenuButton", "В МЕНЮ");
            var resultPanel = Obj("Result Panel").AddComponent<ResultPanelManager>()
                .Set("_resultPanel", result).Set("_resultText", Text(result.transform, "Title"))
                .Set("_sceneLoader", loader)
                .Set("_winMusic", AudioClip.Blank("victory", 30f)).Set("_gameOverMusic", AudioClip.Blank("game-over", 30f));
            // The clicks are hooked with AddListener while the scene is built, going straight to
            // the result panel manager's restart and menu handlers.
            restart.onClick.AddListener(resultPanel.OnRestartButton);
            menu.onClick.AddListener(resultPanel.OnMenuButton);
            // The battle session built earlier in refs gets this result panel manager.
            refs.Session.Set("_resultPanelManager", resultPanel);

            // The flow gets this one location as both current and only available location, and
            // receives the contract manager through its event contract service field.
            var flow = Obj("Location Flow").AddComponent<LocationFlowController>()
                .Set("_currentLocation", location).Set("_availableLocations", new[] { location })
                .Set("_mapController", mapController).Set("_dialogueSystemRef", refs.Dialogue).Set("_runManagerRef", refs.Run)
                .Set("_battleSessionRef", refs.Session).Set("_eventContractServiceRef", refs.Contracts)
                .Set("_winBattleEventRef", refs.WinBattle);
            // Closes the cycle: the flow needed the map controller first, so the map controller's
            // link back to the flow can only be set now.
            mapController.Set("_flowController", flow);
        }

        private static GameObject NodePrefab()
        {
            var node = UiObj("Node", null, typeof(Image));
            var marker = UiObj("Marker", node.transform, typeof(Image));
            marker.GetComponent<Image>().sprite = Art("marker");
            // Builds one sprite per NodeState value, in the order Enum.GetValues returns
            // (ascending by value). Each is looked up as "node." plus the state's name.
            var states = Array.ConvertAll((NodeState[])Enum.GetValues(typeof(NodeState)), s => Art("node." + s));
            node.AddComponent<MapNodeView>()
                .Set("_icon", node.GetComponent<Image>()).Set("_activeMarker", (RectTransform)marker.transform)
                .Set("_label", Text(node.transform, "Type")).Set("_stateSprites", states);
            return Player.Prefab(node);
        }

        private static GameObject EdgePrefab()
        {
            // An edge has no children; the prefab is a bare UI object with a MapEdgeView.
            var edge = UiObj("Edge", null);
            edge.AddComponent<MapEdgeView>();
            return Player.Prefab(edge);
        }
    }
}
