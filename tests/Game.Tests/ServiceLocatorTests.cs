/*
 * Checks that a later registration replaces an earlier one for the same type, and that Clear
 * empties the locator.
 */
using Xunit;

namespace Game.Tests
{
    public class ServiceLocatorTests
    {
        private interface IClock { }
        private sealed class Clock : IClock { }

        [Fact]
        public void ALaterRegistrationReplacesTheServiceUntilCleared()
        {
            // Registrations are static, so the test clears them first.
            ServiceLocator.Clear();
            var first = new Clock();
            var second = new Clock();

            ServiceLocator.Register<IClock>(first);
            ServiceLocator.Register(typeof(IClock), second);
            // Registering null for Clock leaves Clock unregistered.
            ServiceLocator.Register(typeof(Clock), null);

            Assert.Same(second, ServiceLocator.Get<IClock>());
            Assert.False(ServiceLocator.IsRegistered<Clock>());

            ServiceLocator.Clear();
            Assert.False(ServiceLocator.IsRegistered<IClock>());
            Assert.Null(ServiceLocator.Get<IClock>());
        }
    }
}
