/*
 * Builds the parts both scenes share: the controls asset, the audio manager and scene music, the
 * drawn cursor, tooltips, the settings panel, the tutorial panel and menu buttons. Each method
 * creates its objects under the given parent, or at the root when given null, and wires them with
 * Set or button listeners. Settings is returned already inactive.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Host.SceneKit;

namespace Host
{
    /// <summary>What both scenes hold: audio, cursor, tooltip window, settings panel, tutorial panel, input.</summary>
    internal static class CommonUi
    {
        /// <summary>
        /// Each name becomes a cursor state whose sprites are looked up as "cursor.&lt;name&gt;.64"
        /// and "cursor.&lt;name&gt;.128", for example "cursor.HoverSlot.64".
        /// </summary>
        public static readonly string[] CursorStates = { "Default", "HoverSlot", "HoverInteractive", "HoverPlacedCard" };

        /// <summary>The controls asset: map "Gameplay" with Return (S), Forward (W) and Escape.</summary>
        public static InputActionAsset Controls()
        {
            var input = Asset<InputActionAsset>("Controls");
            // A single map holds all three actions, and each action is built from its name and one
            // key.
            var gameplay = new InputActionMap("Gameplay");
            gameplay.actions.Add(new InputAction("Return", "S"));
            gameplay.actions.Add(new InputAction("Forward", "W"));
            gameplay.actions.Add(new InputAction("Escape", "Escape"));
            input.actionMaps.Add(gameplay);
            return input;
        }

        public static void Audio()
        {
            var root = Obj("AudioManager");
            var music = Obj("Music", root.transform).AddComponent<AudioSource>();
            // Music loops and SFX does not. Both sources sit under the AudioManager object.
            music.loop = true;
            var sfx = Obj("SFX", root.transform).AddComponent<AudioSource>();
            // The mixer is given the two volume names MusicVolume and SfxVolume and a single
            // Master group.
            var mixer = new AudioMixer("MusicVolume", "SfxVolume") { name = "Mixer" };
            mixer.Groups.Add(new AudioMixerGroup { name = "Master", audioMixer = mixer });
            root.AddComponent<AudioManager>()
                .Set("_musicSource", music).Set("_sfxSource", sfx).Set("_audioMixer", mixer)
                .Set("_uiHoverSound", AudioClip.Blank("ui-hover", 0.1f)).Set("_uiClickSound", AudioClip.Blank("ui-click", 0.1f));
        }

        public static void SceneMusic(string clip)
        {
            // Each call adds a Scene Music object with a looping blank clip 60 s long under the
            // given name.
            Obj("Scene Music").AddComponent<SceneMusicPlayer>().Set("_music", AudioClip.Blank(clip, 60f)).Set("_loop", true);
        }

        public static void Cursor()
        {
            // The cursor image sits on its own canvas. CursorManager gets one CursorStateData per
            // CursorStates entry, in that order.
            var canvas = UiObj("Cursor Canvas", null, typeof(Canvas));
            var image = UiObj("Cursor", canvas.transform, typeof(Image)).GetComponent<Image>();
            var states = new List<CursorStateData>();
            foreach (string state in CursorStates)
                states.Add(new CursorStateData { stateName = state, sprite64 = Art("cursor." + state + ".64"), sprite128 = Art("cursor." + state + ".128") });
            canvas.AddComponent<CursorManager>().Set("_states", states).Set("_cursorImage", image);
        }

        public static void TooltipWindow(Transform canvas)
        {
            var tooltip = UiObj("Tooltip", canvas);
            var window = UiObj("Window", tooltip.transform);
            var text = Text(window.transform, "Text");
            // The window is passed twice: once as the object and once as its RectTransform for
            // _tooltipRect.
            tooltip.AddComponent<TooltipController>()
                .Set("_tooltipWindow", window).Set("_tooltipText", text).Set("_tooltipRect", (RectTransform)window.transform);
        }

        /// <summary>A Tooltip on the object, shown and hidden by an EventTrigger on pointer enter and exit.</summary>
        public static void WithTooltip(GameObject go, string text)
        {
            var tooltip = go.AddComponent<Tooltip>().Set("_tooltipText", text);
            var trigger = go.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => tooltip.ShowTooltip());
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => tooltip.HideTooltip());
            // Both entries go on the single EventTrigger added here, and each listener ignores the
            // event data it is given.
            trigger.triggers.Add(enter);
            trigger.triggers.Add(exit);
        }

        /// <summary>The settings panel: categories (SoundBTN), the sound page with its sliders, and Back.</summary>
        public static GameObject Settings(Transform parent, RectTransform mainMenuBlock, CanvasGroup mainMenuGroup, GameObject[] mainButtons,
            RawImage backdrop, CanvasGroup backdropGroup)
        {
            var settings = UiObj("Settings", parent);
            var content = UiObj("SettingsContentRoot", settings.transform, typeof(CanvasGroup));
            var soundButton = Button(content.transform, "SoundBTN", "ЗВУК");
            var back = Button(content.transform, "BackBTN", "НАЗАД");
            var soundPage = UiObj("Sound Page", content.transform);
            Text(soundPage.transform, "EffectsLabel", "ЭФФЕКТЫ");
            var sfx = UiObj("SfxSlider", soundPage.transform, typeof(Slider)).GetComponent<Slider>();
            Text(soundPage.transform, "MusicLabel", "МУЗЫКА");
            var music = UiObj("MusicSlider", soundPage.transform, typeof(Slider)).GetComponent<Slider>();
            soundPage.AddComponent<SoundSettingsUI>().Set("_musicSlider", music).Set("_sfxSlider", sfx);

            // The transition gets both sides: the caller's main menu block and canvas group, and
            // this panel's content root with its own CanvasGroup, plus the backdrop.
            var transition = settings.AddComponent<SettingsMenuTransition>()
                .Set("_mainMenuBlock", mainMenuBlock).Set("_mainMenuCanvasGroup", mainMenuGroup)
                .Set("_settingsContent", (RectTransform)content.transform).Set("_settingsCanvasGroup", content.GetComponent<CanvasGroup>())
                .Set("_blurredBackdrop", backdrop).Set("_backdropCanvasGroup", backdropGroup);
            var panel = settings.AddComponent<SettingsMenuPanel>()
                .Set("_mainMenuButtons", mainButtons).Set("_categoryObjects", new[] { soundButton.gameObject })
                .Set("_soundPage", soundPage).Set("_transition", transition);
            // Both buttons are wired here by listener: the first opens the sound page, and Back
            // asks the panel to close.
            soundButton.onClick.AddListener(panel.OpenSoundPage);
            back.onClick.AddListener(panel.RequestCloseSettings);
            // The settings root is returned inactive.
            settings.SetActive(false);
            return settings;
        }

        public static TutorialPanelController Tutorial(Transform parent)
        {
            var panel = UiObj("Tutorial", parent);
            Text(panel.transform, "Text", "Выкладывайте карты на свою сторону стола и тяните рычаг: демон отвечает своим ходом.");
            // The back button is only handed to the controller as _backButton; no listener is
            // added here.
            var tutorial = panel.AddComponent<TutorialPanelController>().Set("_backButton", Button(panel.transform, "BackBTN", "НАЗАД"));
            return tutorial;
        }

        public static Button MenuButton(Transform parent, string name, string label)
        {
            var button = Button(parent, name, label);
            // Same as Button, plus a UIButtonHoverAnimator.
            button.gameObject.AddComponent<UIButtonHoverAnimator>();
            return button;
        }
    }
}
