/*
 * Builds the main menu scene. It registers the credits data; sets up audio, the cursor, a tagged
 * main camera, an event system and music; then lays out the title, six menu buttons, settings,
 * tutorial and tooltip window. A MenuController ties those buttons to their panels.
 * StartMenuDropdown drives the start button and gets the rects of the other five buttons, while
 * the controller takes the adventure button as its start button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The "Menu" scene: start dropdown, settings with the sound page, tutorial, credits, music, cursor.</summary>
    public static class MenuScene
    {
        /// <summary>
        /// Builds three entries, each a nickname and a role in the order shown; the new list is set
        /// as the asset's _entries.
        /// </summary>
        private static CreditsData Credits()
        {
            var credits = Asset<CreditsData>("CreditsData");
            var entries = new System.Collections.Generic.List<CreditsData.Entry>();
            foreach (var (nickname, role) in new[] { ("galveRel", "Геймдизайн, код"), ("chyornoe solntse", "Арт, анимация"), ("boti", "Музыка и звук") })
                entries.Add(new CreditsData.Entry().Set("_nickname", nickname).Set("_role", role));
            return credits.Set("_entries", entries);
        }

        public static void Build()
        {
            // Registered under "Credits/CreditsData" before anything else in the scene is built.
            Resources.Register("Credits/CreditsData", Credits());
            CommonUi.Audio();
            CommonUi.Cursor();
            // Tagged MainCamera, which is the tag Unity's Camera.main looks for.
            Obj("Main Camera", null, typeof(Camera)).tag = "MainCamera";
            Obj("EventSystem", null, typeof(EventSystem));
            CommonUi.SceneMusic("menu-theme");

            var canvas = UiObj("Canvas", null, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)).transform;
            var backdrop = UiObj("BlurredBackdrop", canvas, typeof(RawImage), typeof(CanvasGroup));
            // The backdrop starts inactive; the settings panel receives its RawImage and
            // CanvasGroup below.
            backdrop.SetActive(false);
            var title = Text(canvas, "Game Title", "LIMBO");
            CommonUi.WithTooltip(title.gameObject, "Карточный рогалик о сделках с демоном");

            var block = UiObj("Main Menu", canvas, typeof(CanvasGroup));
            var start = CommonUi.MenuButton(block.transform, "StartBTN", "НАЧАТЬ");
            var adventure = CommonUi.MenuButton(block.transform, "AdventureBTN", "ПРИКЛЮЧЕНИЕ");
            var tutorialButton = CommonUi.MenuButton(block.transform, "TutorialBTN", "ОБУЧЕНИЕ");
            var settingsButton = CommonUi.MenuButton(block.transform, "SettingsBTN", "НАСТРОЙКИ");
            var authors = CommonUi.MenuButton(block.transform, "AuthorsBTN", "АВТОРЫ");
            var exit = CommonUi.MenuButton(block.transform, "ExitBTN", "ВЫХОД");
            block.AddComponent<StartMenuDropdown>()
                .Set("_startButton", start).Set("_adventureButton", (RectTransform)adventure.transform)
                .Set("_tutorialButton", (RectTransform)tutorialButton.transform).Set("_settingsButton", (RectTransform)settingsButton.transform)
                .Set("_authorsButton", (RectTransform)authors.transform).Set("_exitButton", (RectTransform)exit.transform);

            var settings = CommonUi.Settings(canvas, (RectTransform)block.transform, block.GetComponent<CanvasGroup>(),
                new[] { block }, backdrop.GetComponent<RawImage>(), backdrop.GetComponent<CanvasGroup>());
            var tutorial = CommonUi.Tutorial(canvas);
            CommonUi.TooltipWindow(canvas);

            // The controls come from a fresh CommonUi.Controls() call, because this scene has no
            // GameSceneRefs. Unlike the game scene's pause menu, _enableEscapeMenu is not set
            // here.
            Obj("Menu").AddComponent<MenuController>()
                .Set("_settingsPanel", settings).Set("_tutorialPanel", tutorial)
                .Set("_startButton", adventure).Set("_tutorialButton", tutorialButton).Set("_settingsButton", settingsButton)
                .Set("_authorsButton", authors).Set("_exitButton", exit).Set("_inputActionAsset", CommonUi.Controls());
        }
    }
}
