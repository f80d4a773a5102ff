/*
 * Checks the start-up log recorded by the shared fixture: no game member was reported as not
 * found, and the plugin announced itself ready.
 */
using Xunit;

namespace WardCores.Tests
{
    [Collection("Game")]
    public sealed class StartTests
    {
        private readonly GameFixture _game;

        public StartTests(GameFixture game) => _game = game;

        [Fact]
        public void PluginStartsWithEveryMemberFoundAndLogsReady()
        {
            Assert.DoesNotContain(_game.StartLog, line => line.Contains("Not found in this Valheim version"));
            Assert.Contains("[Info   :Ward Cores] Ward Cores 1.2.0 ready", _game.StartLog);
        }
    }
}
