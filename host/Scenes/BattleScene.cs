/*
 * Assembles the battle half of the game scene in code: cameras, the two heroes, a board of 3
 * columns by 4 lines, the card prefab and all the battle managers. The parts are connected by
 * passing references through Set. Managers that need each other are created first and linked
 * afterwards. The objects the rest of the scene needs, such as health, hand, deck, concession and
 * session controllers, go back through GameSceneRefs. Helpers build each hero's souls display, the
 * demon's soul column, and the shared card and choice-option prefabs.
 */
using Data;
using System.Collections.Generic;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The battle part of "MapDialogueSystems_Sandbox": board, hand, heroes, turn loop, bot and their buttons.</summary>
    internal static class BattleScene
    {
        /// <summary>
        /// Slots per line; each of the four lines gets this many.
        /// </summary>
        public const int Columns = 3;

        /// <summary>
        /// Reads the controls from refs and writes its results into the same object. refs.Controls
        /// should be set before the call, and the other fields are filled only when Build returns.
        /// </summary>
        public static void Build(GameSceneRefs refs)
        {
            InputActionAsset input = refs.Controls;
            // ── Cameras and input ──
            var mainCamera = Obj("Main Camera", null, typeof(Camera), typeof(CinemachineBrain));
            mainCamera.tag = "MainCamera";
            var cameras = Obj("Cameras");
            // The three views go into _normalCameras in this order; the candles camera is passed
            // separately.
            var views = new[] { "Hand Camera", "Return Camera", "Table Camera" };
            var vcams = new CinemachineCamera[views.Length];
            for (int i = 0; i < views.Length; i++) vcams[i] = Obj(views[i], cameras.transform).AddComponent<CinemachineCamera>();
            var cameraManager = Add<CameraManager>(Obj("Camera Manager"))
                .Set("_normalCameras", vcams)
                .Set("_candlesCamera", Obj("Candles Camera", cameras.transform).AddComponent<CinemachineCamera>())
                .Set("_brain", mainCamera.GetComponent<CinemachineBrain>());
            Obj("EventSystem", null, typeof(EventSystem));

            // ── Heroes ──
            var player = Obj("Player");
            player.tag = "Player";
            var playerHealth = player.AddComponent<UnitDamagable>().Set("_maxHealth", 30).Set("_startHealth", 20); // room for the Soul Bag's 24
            SoulsDisplay(player.transform);
            var demon = Obj("Demon");
            // Only the player's start health is set here; the demon's is left to UnitDamagable.
            var demonHealth = demon.AddComponent<UnitDamagable>().Set("_maxHealth", 20);
            SoulsDisplay(demon.transform);
            SoulColumn(demon.transform);

            // ── Board ──
            var board = Obj("Board");
            var cells = new List<SlotCellData>();
            for (int line = 1; line <= 4; line++)
                for (int column = 1; column <= Columns; column++)
                {
                    var slotObject = Obj($"Slot {column}-{line}", board.transform, typeof(BoxCollider));
                    slotObject.transform.localPosition = new Vector3(column - 2, 0f, 2.5f - line);
                    var slot = slotObject.AddComponent<Slot>().Set("_typeOfSlot", line <= 2 ? BattleManager.Type.Enemy : BattleManager.Type.Player);
                    cells.Add(new SlotCellData { Coordinates = new SlotCoordinates { Column = column, Line = line }, SlotInCell = slot });
                }
            var slotsMap = board.AddComponent<SlotsMap>().Set("_map", cells.ToArray());

            // ── Card prefab ──
            GameObject cardPrefab = CardPrefab();

            // ── Hand ──
            var hand = UiObj("Hand", null);
            ((RectTransform)hand.transform).sizeDelta = new Vector2(6f, 1f);
            // Placed at world (0, 1, -2) and given to SelectionManager as _cardWaitPosition.
            var waitPosition = Obj("Card Wait Position");
            waitPosition.transform.position = new Vector3(0f, 1f, -2f);

            // ── Managers ──
            var battle = Obj("Battle");
            // This single DeckManager is shared with the discard pile and the bootstrapper.
            var deckManager = Add<DeckManager>(Obj("Deck", battle.transform)).Set("_deckData", BattleContent.PlayerDeck());
            var discard = Add<DiscardPileManager>(Obj("Discard Pile", battle.transform)).Set("_deckManager", deckManager);
            Add<GameBootstrapper>(Obj("Bootstrapper", battle.transform))
                .Set("_slotsMap", slotsMap).Set("_playerDamagable", playerHealth).Set("_botDamagable", demonHealth)
                .Set("_deckManager", deckManager).Set("_discardPileManager", discard);
            var handManager = hand.AddComponent<HandManager>()
                .Set("_cardPrefab", cardPrefab).Set("_handParent", hand.transform).Set("_playerDamagable", playerHealth);
            // Starts inactive and is handed to MulliganManager as _mulliganPanel.
            var mulliganPanel = UiObj("Mulligan Panel", null);
            Text(mulliganPanel.transform, "Hint", "Выберите карту для замены");
            mulliganPanel.SetActive(false);
            var mulligan = Add<MulliganManager>(Obj("Mulligan", battle.transform))
                .Set("_discardPileManager", discard).Set("_handManager", handManager).Set("_mulliganPanel", mulliganPanel)
                .Set("_maxMulligansAmount", 1); // one card swapped a battle
            var selection = Add<SelectionManager>(Obj("Selection", battle.transform))
                .Set("_cameraManager", cameraManager).Set("_cardWaitPosition", waitPosition.transform)
                .Set("_playerDamagable", playerHealth).Set("_mulliganManager", mulligan);
            Add<BattleManager>(Obj("Battle Input", battle.transform))
                .Set("_selectionManager", selection).Set("_mulliganManager", mulligan).Set("_inputActionAsset", input);
            // Created bare because the references it needs (the state machine, the lever and the
            // table buttons) don't exist yet; it is completed further down.
            var turnManager = Add<TurnManager>(Obj("Turns", battle.transform));
            var autoBattle = Add<AutoBattleManager>(Obj("Auto Battle", battle.transform))
                .Set("_playerDamagable", playerHealth).Set("_botDamagable", demonHealth).Set("_turnManager", turnManager);
            // modules[0] to modules[2] are intensities 1 to 3, in the order DemonModules returns
            // them.
            var modules = BattleContent.DemonModules();
            // The same card prefab goes to the hand, this bot and the contract manager.
            Add<BotManager>(Obj("Demon Brain", battle.transform))
                .Set("_slotsMap", slotsMap).Set("_turnManager", turnManager).Set("_cardPrefab", cardPrefab)
                .Set("_autoBattleManager", autoBattle).Set("_botDamagable", demonHealth)
                .Set("_modulesIntensity1", modules[0]).Set("_modulesIntensity2", modules[1]).Set("_modulesIntensity3", modules[2]);
            Add<RewardManager>(Obj("Rewards", battle.transform)).Set("_playerDamagable", playerHealth).Set("_enemyDamagable", demonHealth);
            // The contract card is a Landscape card built by BattleContent.Card, with 2 health and
            // no cost or damage.
            Add<ContractManager>(Obj("Contract Cards", battle.transform))
                .Set("_playerDamagable", playerHealth).Set("_enemyDamagable", demonHealth).Set("_cardPrefab", cardPrefab)
                .Set("_contractCardData", BattleContent.Card("contract", "Contract", CardType.Landscape, 0, 0, 2, "Души тому, кто его заберёт."))
                .Set("_spawnAnimationDuration", 0.2f); // the dead card, which runs this, is destroyed 0.5 s after its death

            // ── Table buttons: lever, mulligan, post-battle draw ──
            var table = Obj("Table");
            // Each table button pairs a BoxCollider with an InteractableButton. The lever also
            // gets a LeverController that receives the Handle child as _leverTransform.
            var lever = Obj("Lever", table.transform, typeof(BoxCollider));
            var handle = Obj("Handle", lever.transform);
            var leverButton = lever.AddComponent<InteractableButton>();
            var leverPresentation = lever.AddComponent<LeverController>().Set("_leverTransform", handle.transform);
            var mulliganButton = Obj("Mulligan Button", table.transform, typeof(BoxCollider)).AddComponent<InteractableButton>();
            mulliganButton.gameObject.AddComponent<MulliganButtonAnimations>().Set("_mulliganManager", mulligan).Set("_interactableButton", mulliganButton);
            var takeCard = Obj("Take Card", table.transform, typeof(BoxCollider)).AddComponent<InteractableButton>();
            var takeSouls = Obj("Take Souls", table.transform, typeof(BoxCollider)).AddComponent<InteractableButton>();

            // The state machine and the turn manager both receive the same lever, Take Card and
            // Take Souls buttons.
            var stateMachine = Add<BattleStateMachine>(Obj("Battle State", battle.transform))
                .Set("_turnManager", turnManager).Set("_autoBattleManager", autoBattle).Set("_cameraManager", cameraManager)
                .Set("_playerDamagable", playerHealth)
                .Set("_startTurnButton", leverButton).Set("_takeCardButton", takeCard).Set("_takeSoulsButton", takeSouls);
            // Completes the turn manager now that the state machine and the lever presentation
            // exist. One card is added to the hand, and the mulligan button is passed as a
            // one-element array.
            turnManager
                .Set("_discardPileManager", discard).Set("_handManager", handManager).Set("_mulliganManager", mulligan)
                .Set("_autoBattleManager", autoBattle).Set("_battleStateMachine", stateMachine).Set("_selectionManager", selection)
                .Set("_turnStartPresentationRef", leverPresentation).Set("_cardsToAddInHand", 1)
                .Set("_startTurnButton", leverButton).Set("_takeCardButton", takeCard).Set("_takeSoulsButton", takeSouls)
                .Set("_mulliganButtons", new[] { mulliganButton });
            // Closes the loop between mulligan and the state machine, which did not exist when
            // mulligan was created.
            mulligan.Set("_battleStateMachine", stateMachine);

            // ── Concession offer ──
            var choicePanel = UiObj("Choice Panel", null);
            var content = UiObj("Content", choicePanel.transform);
            var panel = choicePanel.AddComponent<PlayerChoicePanel>()
                .Set("_contentRoot", (RectTransform)content.transform).Set("_optionPrefab", OptionPrefab());
            // Starts inactive. The PlayerChoicePanel holds Content as its root and the option
            // prefab for its entries.
            choicePanel.SetActive(false);
            refs.Concession = Add<BattleConcessionController>(Obj("Concession", battle.transform))
                .Set("_turnManager", turnManager).Set("_cameraManager", cameraManager)
                .Set("_handManager", handManager).Set("_playerChoiceView", panel);

            // ── HUD ──
            var hud = UiObj("HUD", null, typeof(Canvas));
            // The HUD's Turn and Module texts go to DebugInfoDisplay.
            Add<DebugInfoDisplay>(hud).Set("_turnText", Text(hud.transform, "Turn")).Set("_moduleText", Text(hud.transform, "Module"));
            Add<CursorInteractionDetector>(Obj("Cursor Detector"))
                .Set("_interactiveLayerMask", (LayerMask)~0).Set("_slotLayerMask", (LayerMask)~0);
            var light = Obj("Soul Damage Light", null, typeof(Light));
            light.AddComponent<SoulDamagePreviewLight>();

            refs.CameraManager = cameraManager;
            refs.PlayerHealth = playerHealth;
            refs.DemonHealth = demonHealth;
            refs.Demon = demon;
            refs.Hand = handManager;
            refs.Deck = deckManager;
            refs.Lever = leverPresentation;
            refs.CardPrefab = cardPrefab;
            // The session controller receives nearly every manager. Its BotManager is looked up
            // again by the child name "Demon Brain", so renaming that object breaks the lookup.
            refs.Session = Add<BattleSessionController>(Obj("Session", battle.transform))
                .Set("_slotsMap", slotsMap).Set("_handManager", handManager).Set("_selectionManager", selection)
                .Set("_mulliganManager", mulligan).Set("_autoBattleManager", autoBattle).Set("_turnManager", turnManager)
                .Set("_battleStateMachine", stateMachine).Set("_discardPileManager", discard)
                .Set("_botManager", battle.transform.Find("Demon Brain").GetComponent<BotManager>())
                .Set("_cameraManager", cameraManager);
            // These four roots are collected in refs.BattleObjects.
            refs.BattleObjects.AddRange(new[] { hand, board, table, waitPosition });
        }

        private static void SoulsDisplay(Transform hero)
        {
            // A Slider object under the hero with a "Value" text child; HealthDisplay receives
            // both.
            var display = UiObj("Souls", hero, typeof(Slider));
            var text = Text(display.transform, "Value");
            display.AddComponent<HealthDisplay>().Set("_healthText", text).Set("_healthSlider", display.GetComponent<Slider>());
        }

        private static void SoulColumn(Transform hero)
        {
            var column = Obj("Soul Column", hero, typeof(MeshFilter), typeof(MeshRenderer));
            // One Mesh instance is shared by all three spheres, which are stacked 0.5 apart at
            // local y 0, 0.5 and 1.0.
            var mesh = new Mesh { name = "Sphere" };
            for (int i = 0; i < 3; i++)
            {
                var sphere = Obj("Sphere " + (i + 1), column.transform, typeof(MeshFilter), typeof(MeshRenderer));
                sphere.transform.localPosition = new Vector3(0f, 0.5f * i, 0f);
                sphere.GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            // SoulSpheres is added only after the three spheres already exist as children.
            column.AddComponent<SoulSpheres>();
        }

        /// <summary>The card prefab: Card, CardUI, CardData, CardDamagable, a collider, a canvas with texts and a CardOutline.</summary>
        public static GameObject CardPrefab()
        {
            var root = Obj("Card", null, typeof(BoxCollider));
            var data = root.AddComponent<CardData>().Set("_bounty", 2); // the contract takes one, the killer gets the rest
            var health = root.AddComponent<CardDamagable>();
            // CardData and CardDamagable are added first so Card can be given both directly.
            var card = root.AddComponent<Card>().Set("_cardData", data).Set("_damagable", health);
            var visual = UiObj("Visual", root.transform, typeof(Canvas));
            var ui = root.AddComponent<CardUI>()
                .Set("_nameText", Text(visual.transform, "Name"))
                .Set("_costText", Text(visual.transform, "Cost"))
                .Set("_damageText", Text(visual.transform, "Damage"))
                .Set("_healthText", Text(visual.transform, "Health"))
                .Set("_cardDescriptionText", Text(visual.transform, "Description"))
                .Set("_cardTypeText", Text(visual.transform, "Type"))
                .Set("_artworkImage", UiObj("Artwork", visual.transform, typeof(Image)).GetComponent<Image>());
            UiObj("Outline", visual.transform).AddComponent<CardOutline>();
            // The finished root goes through Player.Prefab, and the returned object is what the
            // hand, the bot and the contract manager receive.
            return Player.Prefab(root);
        }

        private static NodeEventOptionChoiceView OptionPrefab()
        {
            var button = Button(null, "Choice", "");
            // _label is the first TMP_Text found under the button, which is the text the Button
            // helper creates with it.
            var option = button.gameObject.AddComponent<NodeEventOptionChoiceView>()
                .Set("_button", button).Set("_label", button.GetComponentInChildren<TMP_Text>());
            // Returned as the NodeEventOptionChoiceView component, the type PlayerChoicePanel's
            // _optionPrefab holds.
            return Player.Prefab(option);
        }
    }
}
