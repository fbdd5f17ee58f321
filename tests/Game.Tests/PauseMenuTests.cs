/*
 * Drives a running battle through string commands such as key presses, clicks, hovers and waits,
 * then checks what the scene shows. The first test checks the pause menu buttons against the time
 * scale and the shared pause flag. The second test checks which cursor sprite is shown.
 */
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class PauseMenuTests : BattleTest
    {
        private const string Menu = "Pause Canvas/Pause Menu";

        [Fact]
        public void EscapeOpensThePauseMenuWhichContinuesRestartsOpensSettingsAndLeaves()
        {
            Do("key Escape");
            Assert.NotNull(At(Menu));
            // Pausing stops time with a time scale of 0, and a second Escape brings it back to 1.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(GamePauseEvents.IsPaused);
            Do("key Escape");
            Assert.Null(At(Menu));
            Assert.Equal(1f, Time.timeScale);
            Assert.False(GamePauseEvents.IsPaused);

            Do("key Escape", $"click {Menu}/Buttons/ContinueButton");
            Assert.Null(At(Menu));

            Do("key Escape", $"click {Menu}/Buttons/SettingsButton", "wait 1");
            Assert.NotNull(At(Menu + "/Settings"));
            // With Settings open, Escape closes only Settings and leaves the pause menu in place.
            Do("key Escape");
            Assert.Null(At(Menu + "/Settings"));
            Assert.NotNull(At(Menu));

            // The controller is kept from before the restart. The `== null` check uses Unity's
            // overloaded equality, which reports destroyed objects as null.
            var pause = Find<MenuController>();
            Do($"click {Menu}/Buttons/RestartButton", "wait 1");
            Assert.True(pause == null);
            Assert.NotNull(Find<MenuController>());
            Assert.Equal(1f, Time.timeScale);
            // The restart must leave no exception in the log.
            Assert.DoesNotContain(Log, line => line.Contains("Exception"));

            Do("key Escape", $"click {Menu}/Buttons/MainMenuButton", "wait 1", "scene");
            Assert.EndsWith("Menu", Output.ToString().Trim());
            Assert.False(GamePauseEvents.IsPaused);

            // Leaving for the main menu ended the battle, so a new one is started before Exit is
            // tested.
            StartBattle();
            Do("key Escape", $"click {Menu}/Buttons/ExitButton");
            Assert.True(Host.QuitRequested);
        }

        [Fact]
        public void TheCursorFollowsWhatItIsOverAndIsDefaultWhilePaused()
        {
            // The sprite name is read again on each call, so every assertion sees the current
            // cursor.
            string Cursor() => At("Cursor Canvas/Cursor").GetComponent<UnityEngine.UI.Image>().sprite.name;
            Do("hover Table/Lever", "wait 0.1");
            Assert.Equal("cursor.HoverInteractive.64", Cursor());

            Card ghoul = InHand("Ghoul");
            Click(ghoul);
            Do("wait 0.5", "hover Board/Slot 2-3", "wait 0.1");
            Assert.Equal("cursor.HoverSlot.64", Cursor());
            Do("click Board/Slot 2-3", "wait 0.5");
            Do("hover " + PathOf(ghoul.gameObject), "wait 0.1");
            Assert.Equal("cursor.HoverPlacedCard.64", Cursor());

            // Pausing shows the Default cursor even though a placed card is still hovered.
            Do("key Escape", "wait 0.1");
            Assert.Equal("cursor.Default.64", Cursor());
        }
    }
}
