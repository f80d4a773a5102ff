using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using WardCores.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WardCores.Tests
{
    // Harmony patches are process-wide: the plugin starts once, as the example starts it, for every test.
    public sealed class GameFixture : ILogListener
    {
        public readonly List<string> Log = new List<string>();
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "wardcores-" + Guid.NewGuid().ToString("N"));
        public readonly Player Player;

        public GameFixture()
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
            Host.StartPlugin(ConfigFolder);
            Host.BuildWorld();
            Player = Host.AddPlayer(1001L, "Ragnar", new Vector3(2f, 0f, 0f));
            Player.m_localPlayer = Player;
        }

        public string ConfigFile => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
