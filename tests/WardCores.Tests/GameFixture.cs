/*
 * Shared game host for every test class in the "Game" collection. Its constructor starts the
 * plugin once against a temporary config folder, builds a world with one local player and records
 * what start-up logged, and Reset returns that world to defaults before each test. A BepInEx log
 * listener copies every log line into Log, which tests search for expected infos and warnings.
 * Helpers add creatures and building pieces, read the in-world texts and a ward's current charge,
 * and move world time forward. Tests run one at a time because all of them share this world and
 * the static game state it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using WardCores.Core;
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
            // Registered before the plugin starts so that its start-up lines also reach Log.
            BepInEx.Logging.Logger.Listeners.Add(this);
            Host.StartPlugin(ConfigFolder);
            Host.BuildWorld();
            Player = Host.AddPlayer(1001L, "Ragnar", new Vector3(2f, 0f, 0f));
            Player.m_localPlayer = Player;
            // A copy of the start-up lines, kept because Reset clears Log before each test.
            StartLog = new List<string>(Log);
        }

        // Before each test: default settings from a fresh file, no wards, creatures, drops, messages or items.
        public void Reset()
        {
            // Deleting first makes the new ConfigFile write every setting at its default, as on a
            // first start.
            File.Delete(ConfigFile);
            Settings.Bind(new BepInEx.Configuration.ConfigFile(ConfigFile, true));
            // Loops over copies of the live collections while destroying their members.
            foreach (var ward in PrivateArea.m_allAreas.ToArray()) ZNetScene.instance.Destroy(ward.gameObject);
            foreach (var character in Character.GetAllCharacters().ToArray())
                if (character != Player) ZNetScene.instance.Destroy(character.gameObject);
            foreach (var drop in ItemDrop.s_instances) UnityEngine.Object.Destroy(drop.gameObject);
            ItemDrop.s_instances.Clear();
            Player.GetInventory().GetAllItems().Clear();
            Localization.instance.SetLanguage("English");
            // Tests switch the local player to strangers, so the owner is put back here.
            Player.m_localPlayer = Player;
            MessageHud.Shown.Clear();
            Transform texts = DamageText.instance.transform;
            while (texts.childCount > 0) UnityEngine.Object.Destroy(texts.GetChild(0).gameObject);
            Log.Clear();
        }

        // A hostile monster with the given health, stagger factor and modifiers.
        public Character AddCreature(Vector3 position, float health = 100f, float staggerFactor = 0.5f)
        {
            var go = new GameObject("Greydwarf");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            var creature = go.AddComponent<Character>();
            creature.m_name = "Greydwarf";
            creature.m_health = health;
            creature.m_staggerDamageFactor = staggerFactor;
            return creature;
        }

        public WearNTear AddPiece(Vector3 position)
        {
            var go = new GameObject("wood_wall");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<Collider>();
            return go.AddComponent<WearNTear>();
        }

        // The in-world texts shown since the reset, with whether rich text is on.
        public List<string> Texts()
        {
            var texts = new List<string>();
            Transform root = DamageText.instance.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                var text = root.GetChild(i).GetComponent<TMPro.TMP_Text>();
                // The suffix lets tests tell rich-text labels from plain ones in one string
                // comparison.
                texts.Add(text.text + (text.richText ? " (rich)" : ""));
            }
            return texts;
        }

        // The ward's charge right now, out of its core's max.
        public static float Energy(PrivateArea ward)
        {
            ZDO zdo = WardStore.Zdo(ward);
            // The charge is worked out from the values stored in the ward's ZDO at the current
            // world time, out of the max its installed core allows.
            WardStore.TryGetMax(zdo, out float max);
            return WardStore.Energy(zdo, max, WardStore.Now());
        }

        // As a player sleeping: world time jumps.
        public void Skip(float seconds) => ZNet.instance.SetTime(ZNet.instance.GetTime().AddSeconds(seconds));

        public string ConfigFile => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());
    }

    /// <summary>
    /// Binds one GameFixture to every class marked [Collection("Game")], so the plugin and world
    /// are built once for all of them.
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
