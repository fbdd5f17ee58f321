/*
 * Drives the main menu through typed clicks, hovers and keys. It checks what opens, closes, plays
 * and changes: the start dropdown, tutorial, settings sliders, credits, music, button sounds, the
 * tooltip and hover scaling. Each test begins in the Menu scene one second after loading.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class MenuTests : GameTest
    {
        private const string Buttons = "Canvas/Main Menu/";

        public MenuTests()
        {
            Start("Menu");
            Do("wait 1");
        }

        /// <summary>
        /// Reads the private mixer from AudioManager and returns the exposed parameter's current
        /// value, which the assertions below compare in decibels.
        /// </summary>
        private static float Mixer(string parameter)
        {
            var mixer = (UnityEngine.Audio.AudioMixer)Serialized.Get(AudioManager.Instance, "_audioMixer");
            mixer.GetFloat(parameter, out float value);
            return value;
        }

        [Fact]
        public void TheStartDropdownOpensAndClosesAdventureStartsTheGameAndExitQuits()
        {
            // The adventure button exists only while the start dropdown is open, and a second
            // click on StartBTN closes it.
            Assert.Null(At(Buttons + "AdventureBTN"));
            Do($"click {Buttons}StartBTN", "wait 1");
            Assert.NotNull(At(Buttons + "TutorialBTN"));
            Do($"click {Buttons}StartBTN", "wait 1");
            Assert.Null(At(Buttons + "AdventureBTN"));

            Do($"click {Buttons}StartBTN", "wait 1", $"click {Buttons}AdventureBTN", "wait 1", "scene");
            Assert.EndsWith(global::Host.GameScene.Name, Output.ToString().Trim());

            Start("Menu");
            Do("wait 1", $"click {Buttons}ExitBTN");
            // Exit only has to set the host's QuitRequested flag.
            Assert.True(Host.QuitRequested);
        }

        [Fact]
        public void TheTutorialOpensAndClosesWithBackOrEscape()
        {
            Do($"click {Buttons}StartBTN", "wait 1", $"click {Buttons}TutorialBTN", "wait 0.5");
            Assert.NotNull(At("Canvas/Tutorial"));
            Do("click Canvas/Tutorial/BackBTN", "wait 0.5");
            Assert.Null(At("Canvas/Tutorial"));

            // TutorialBTN is clicked without reopening the dropdown, so the dropdown is expected
            // to stay open after the tutorial closes.
            Do($"click {Buttons}TutorialBTN", "wait 0.5", "key Escape", "wait 0.5");
            Assert.Null(At("Canvas/Tutorial"));
        }

        [Fact]
        public void SettingsOpenAndCloseAndTheSoundSlidersSetTheVolumes()
        {
            Do($"click {Buttons}SettingsBTN", "wait 1", "click Canvas/Settings/SettingsContentRoot/SoundBTN");
            string page = "Canvas/Settings/SettingsContentRoot/Sound Page/";
            Assert.NotNull(At(page + "VoiceSlider"));
            Assert.Equal("ГОЛОС", At(page + "VoiceLabel").GetComponent<TMP_Text>().text);

            // Each slider is focused by a click and moved by arrow keys. The expected values fit
            // every slider starting at 0.33 and moving 0.1 per key: music +1 to 0.43, sfx −1 to
            // 0.23, voice +2 to 0.53.
            Do($"click {page}MusicSlider", "key RightArrow", $"click {page}SfxSlider", "key LeftArrow", $"click {page}VoiceSlider", "key RightArrow", "key RightArrow");
            Assert.Equal(0.43f, AudioManager.Instance.MusicVolumeMultiplier, 3);
            Assert.Equal(0.23f, AudioManager.Instance.SfxVolumeMultiplier, 3);
            Assert.Equal(0.53f, AudioManager.Instance.VoiceVolumeMultiplier, 3);
            // The mixer holds 20·log10 of the multiplier, so 0.43 gives about −7.33 dB and 0.23
            // about −12.77 dB.
            Assert.Equal(20f * Mathf.Log10(0.43f), Mixer("MusicVolume"), 3);
            Assert.Equal(20f * Mathf.Log10(0.23f), Mixer("SfxVolume"), 3);

            Do("click Canvas/Settings/SettingsContentRoot/BackBTN", "wait 1");
            Assert.Null(At("Canvas/Settings"));
            Assert.NotNull(At(Buttons + "SettingsBTN"));
        }

        [Fact]
        public void CreditsOpenWithTheirEntriesAndCloseWithBackOrEscape()
        {
            Do($"click {Buttons}AuthorsBTN", "wait 1", "show Canvas/CreditsPanel");
            Assert.Contains("galveRel", Output.ToString());
            Assert.Contains("Музыка и звук", Output.ToString());

            // The Back button is found among inactive children too and clicked directly rather
            // than by path.
            var back = Find<CreditsPanelController>().GetComponentsInChildren<Button>(true).First(b => b.name == "BackBTN");
            Click(back);
            Do("wait 1");
            Assert.Null(At("Canvas/CreditsPanel"));

            Do($"click {Buttons}AuthorsBTN", "wait 1", "key Escape", "wait 1");
            Assert.Null(At("Canvas/CreditsPanel"));
        }

        [Fact]
        public void EachSceneStartsItsMusicAndButtonsSoundOnHoverAndClick()
        {
            Do("show AudioManager");
            Assert.Contains("Music [audio menu-theme, playing]", Output.ToString());

            Do($"hover {Buttons}SettingsBTN");
            // The SFX object may hold several sources, so any one of them playing the hover clip
            // passes.
            Assert.Contains(At("AudioManager/SFX").GetComponents<AudioSource>(), s => s.clip?.name == "ui-hover" && s.isPlaying);
            Do($"click {Buttons}StartBTN");
            Assert.Contains(At("AudioManager/SFX").GetComponents<AudioSource>(), s => s.clip?.name == "ui-click" && s.isPlaying);

            Do("wait 1", $"click {Buttons}AdventureBTN", "wait 3", "show AudioManager");
            Assert.Contains("Music [audio limbo-theme, playing]", Output.ToString());
            // After the game scene loads, the limbo theme plays and just one AudioManager exists,
            // so the menu's manager is not duplicated.
            Assert.Single(Object.FindObjectsByType<AudioManager>(FindObjectsSortMode.None));
        }

        [Fact]
        public void ATooltipShowsItsTextAndHidesAndButtonsGrowOnHover()
        {
            Do("hover Canvas/Game Title", "wait 0.5");
            Assert.Equal("Карточный рогалик о сделках с демоном", At("Canvas/Tooltip/Window/Text").GetComponent<TMP_Text>().text);
            // The tooltip window is gone one second after the pointer leaves.
            Do("leave Canvas/Game Title", "wait 1");
            Assert.Null(At("Canvas/Tooltip/Window"));

            var label = At(Buttons + "SettingsBTN/Label").transform;
            Do($"hover {Buttons}SettingsBTN", "wait 0.5");
            // Hovering scales the label above 1.01, and leaving returns it to 1 within half a
            // second.
            Assert.True(label.localScale.x > 1.01f);
            Do($"leave {Buttons}SettingsBTN", "wait 0.5");
            Assert.Equal(1f, label.localScale.x, 3);
        }
    }
}
