/*
 * Checks how sinfulness is lost and restored, and checks that Escape closes the most recently
 * registered panel that is still open. Dispose resets the Player after each test.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RunRuleTests : System.IDisposable
    {
        public void Dispose() => Player.Reset();

        [Fact]
        public void SinfulnessIsLostOneByOneOrAllAndRestoredUpToTheMaximum()
        {
            var run = new GameObject("Run").AddComponent<RunManager>();
            var changes = new List<(int, int)>();
            run.SinfulnessChanged += (current, max) => changes.Add((current, max));

            // Starting at 2 of 2, the first loss gives (1,2) and returns true. The second loss
            // gives (0,2) and returns false. The third loss, at zero, returns false and records no
            // change. RestoreSin(5) is capped at 2, and LoseAllSin drops straight to 0.
            Assert.True(run.LoseSin());
            Assert.False(run.LoseSin());
            Assert.False(run.LoseSin());
            run.RestoreSin(5);
            run.LoseAllSin();

            Assert.Equal(new[] { (1, 2), (0, 2), (2, 2), (0, 2) }, changes);
            Assert.Equal(0, run.CurrentSinfulness);
        }

        private sealed class Panel : IEscapeDismissible
        {
            public bool IsOpen { get; set; } = true;
            public void Close() => IsOpen = false;
        }

        [Fact]
        public void EscapeClosesTheLastOpenedPanelFirst()
        {
            var first = new Panel();
            var second = new Panel();
            var closedElsewhere = new Panel();
            EscapeDismissRegistry.Register(first);
            EscapeDismissRegistry.Register(second);
            EscapeDismissRegistry.Register(closedElsewhere);
            // This panel sits on top but is already closed, so TryDismissTop passes over it to
            // `second`.
            closedElsewhere.IsOpen = false;

            Assert.True(EscapeDismissRegistry.TryDismissTop());
            Assert.False(second.IsOpen);
            Assert.True(first.IsOpen);
            Assert.True(EscapeDismissRegistry.TryDismissTop());
            Assert.False(first.IsOpen);
            // Once no registered panel is open, TryDismissTop returns false.
            Assert.False(EscapeDismissRegistry.TryDismissTop());
        }
    }
}
