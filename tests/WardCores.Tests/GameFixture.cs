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
        public readonly List<string> StartLog;
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "wardcores-" + Guid.NewGuid().ToString("N"));
        public readonly Player Player;

        public GameFixture()
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
            Host.StartPlugin(ConfigFolder);
            Host.BuildWorld();
            Player = Host.AddPlayer(1001L, "Ragnar", new Vector3(2f, 0f, 0f));
            Player.m_localPlayer = Player;
            StartLog = new List<string>(Log);
        }

        // Before each test: default settings from a fresh file, no wards, creatures, drops, messages or items.
        public void Reset()
        {
            File.Delete(ConfigFile);
            Settings.Bind(new BepInEx.Configuration.ConfigFile(ConfigFile, true));
            foreach (var ward in PrivateArea.m_allAreas.ToArray()) ZNetScene.instance.Destroy(ward.gameObject);
            foreach (var character in Character.GetAllCharacters().ToArray())
                if (character != Player) ZNetScene.instance.Destroy(character.gameObject);
            foreach (var drop in ItemDrop.s_instances) UnityEngine.Object.Destroy(drop.gameObject);
            ItemDrop.s_instances.Clear();
            Player.GetInventory().GetAllItems().Clear();
            Localization.instance.SetLanguage("English");
            Player.m_localPlayer = Player;
            MessageHud.Shown.Clear();
            Log.Clear();
        }

        public string ConfigFile => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
