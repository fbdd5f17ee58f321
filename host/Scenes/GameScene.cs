/*
 * Assembles the game scene by calling each part's builder in a fixed order on one shared
 * GameSceneRefs, then wires the pause menu. The order matters because later parts read what
 * earlier ones put in refs. Dialogue reads the battle's health objects, node events read the
 * contracts from LocationScene.BuildRun, and LocationScene.BuildFlow reads the event pool and
 * win-battle reward that NodeEventScene.Build stores.
 */
using UnityEngine;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The "MapDialogueSystems_Sandbox" scene: pause menu, battle, dialogue, run, node events and the location's map.</summary>
    public static class GameScene
    {
        public const string Name = "MapDialogueSystems_Sandbox";

        public static void Build()
        {
            // One input asset is made here and shared: refs keeps it, and the pause menu's
            // MenuController gets the same object.
            var refs = new GameSceneRefs { Controls = CommonUi.Controls() };
            CommonUi.Audio();
            CommonUi.Cursor();
            CommonUi.SceneMusic("limbo-theme");
            PauseMenu(refs.Controls);
            BattleScene.Build(refs);
            DialogueScene.Build(refs);
            LocationScene.BuildRun(refs);
            NodeEventScene.Build(refs);
            // Runs last because the flow links the map, dialogue, run, session and contracts. It
            // also uses refs.EventPool and refs.WinBattle, both set by NodeEventScene.Build on the
            // line above.
            LocationScene.BuildFlow(refs);
        }

        /// <summary>The pause menu (Continue, Restart, Settings, Main menu, Exit) on "Gameplay/Escape".</summary>
        private static void PauseMenu(UnityEngine.InputSystem.InputActionAsset controls)
        {
            var canvas = UiObj("Pause Canvas", null, typeof(Canvas), typeof(GraphicRaycaster)).transform;
            var menu = UiObj("Pause Menu", canvas);
            var backdrop = UiObj("BlurredBackdrop", menu.transform, typeof(RawImage), typeof(CanvasGroup));
            var block = UiObj("Buttons", menu.transform, typeof(CanvasGroup));
            var resume = CommonUi.MenuButton(block.transform, "ContinueButton", "ПРОДОЛЖИТЬ");
            var restart = CommonUi.MenuButton(block.transform, "RestartButton", "ЗАНОВО");
            var settingsButton = CommonUi.MenuButton(block.transform, "SettingsButton", "НАСТРОЙКИ");
            var mainMenu = CommonUi.MenuButton(block.transform, "MainMenuButton", "В МЕНЮ");
            var exit = CommonUi.MenuButton(block.transform, "ExitButton", "ВЫХОД");
            // The settings panel gets the button block, its canvas group and the backdrop's
            // RawImage and CanvasGroup, the same backdrop pieces the escape menu view receives
            // below.
            var settings = CommonUi.Settings(menu.transform, (RectTransform)block.transform, block.GetComponent<CanvasGroup>(),
                new[] { block }, backdrop.GetComponent<RawImage>(), backdrop.GetComponent<CanvasGroup>());
            var view = menu.AddComponent<EscapeMenuView>()
                .Set("_settingsPanel", settings).Set("_blurredBackdrop", backdrop.GetComponent<RawImage>())
                .Set("_backdropCanvasGroup", backdrop.GetComponent<CanvasGroup>())
                .Set("_continueButton", resume).Set("_restartButton", restart).Set("_settingsButton", settingsButton)
                .Set("_mainMenuButton", mainMenu).Set("_exitButton", exit);
            var tutorial = CommonUi.Tutorial(canvas);
            CommonUi.TooltipWindow(canvas);
            // The controller gets the view and tutorial panel built above and the controls passed
            // in. _enableEscapeMenu is set to true here, while the menu scene's MenuController
            // does not set it.
            Obj("Pause").AddComponent<MenuController>()
                .Set("_enableEscapeMenu", true).Set("_escapeMenuView", view).Set("_tutorialPanel", tutorial)
                .Set("_inputActionAsset", controls);
        }
    }
}
