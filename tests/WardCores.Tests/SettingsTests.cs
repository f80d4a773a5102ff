/*
 * Checks how the plugin's settings are written, read, clamped, migrated and applied. Each test
 * rebinds Settings, either on the fixture's freshly reset file or through Start on a hand-written
 * config in its own subfolder. It then asserts on the bound values, the rewritten file text and
 * the lines in the shared log. Other tests drive the game side directly: they change the core list
 * while a ward exists, wake a second ObjectDB to see the status effects and warnings it produces,
 * read item tooltips, and feed strings to CoreTable's parse, append and join rules.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ConditionalConfigSync;
using UnityEngine;
using WardCores.Core;
using WardCores.Example;
using Xunit;

namespace WardCores.Tests
{
    [Collection("Game")]
    public sealed class SettingsTests
    {
        private readonly GameFixture _game;

        public SettingsTests(GameFixture game)
        {
            _game = game;
            // Reset rebinds Settings on a fresh default file, so each test starts from defaults
            // whatever the previous one changed.
            _game.Reset();
        }

        // A start of the settings on a config file made by hand.
        private string Start(string text)
        {
            // A fresh subfolder per call keeps the hand-written file apart from the fixture's
            // default file and from earlier calls.
            string folder = Path.Combine(_game.ConfigFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Plugin.Guid + ".cfg");
            File.WriteAllText(path, text);
            Settings.Bind(new ConfigFile(path, true));
            // Read back after binding, so tests see the file as the plugin rewrote it, for example
            // with a migrated section removed.
            return File.ReadAllText(path);
        }

        [Fact]
        public void FirstStartWritesEverySettingWithItsDescriptionAndSyncsAllButLogging()
        {
            string file = File.ReadAllText(_game.ConfigFile);
            foreach (string section in new[] { "Cores", "Energy", "Fuel", "Thunder", "Fire", "Frost", "Debug" })
                Assert.Contains("[" + section + "]", file);
            Assert.Contains("## Fuel items a ward can hold.\nFuelCapacity = 50\n", file);
            Assert.Contains("LogAbsorb = false", file);
            // Counts the key = value lines that are not comments, 30 settings in all.
            Assert.Equal(30, file.Split('\n').Count(line => !line.StartsWith("#") && line.Contains(" = ")));

            var synced = ConfigSync.All.Last().Synced;
            // One fewer than the 30 written, because LogAbsorb is left out of syncing.
            Assert.Equal(29, synced.Count);
            Assert.DoesNotContain(synced, entry => entry.Definition.Key == "LogAbsorb");
        }

        [Fact]
        public void EditedValuesAreUsedAtTheNextStartAndClampedToTheirRange()
        {
            Start("[Energy]\nReactivateAtPercent = 12.5\nRechargePercentPerSecond = 500\n# a comment\n[Fuel]\nFuelCapacity = lots\n");

            Assert.Equal(12.5f, Settings.ReactivateAtPercent.Value);
            // 500 is out of range and comes back clamped to 100, and the unparsable 'lots' for
            // FuelCapacity falls back to its default of 50.
            Assert.Equal(100f, Settings.RechargePercentPerSecond.Value);
            Assert.Equal(50, Settings.FuelCapacity.Value);
        }

        [Fact]
        public void BrokenListEntriesAreSkippedWithOneWarningEach()
        {
            Start("[Cores]\nList = SurtlingCore:600, Bad Name:5, NoColon, Thunderstone:abc, SurtlingCore:700, Sap:0, DragonTear:1600\n");

            // Five entries are broken: the space in 'Bad Name', the missing colon, the non-number
            // 'abc', the second SurtlingCore and the zero for Sap. SurtlingCore:600 and
            // DragonTear:1600 remain, hence 2 cores.
            Assert.Equal(5, _game.Log.Count(line => line.StartsWith("[Warning:Ward Cores] [Cores] List: ") && line.EndsWith(" — skipped")));
            Assert.Contains("[Info   :Ward Cores] 2 cores configured", _game.Log);
            Assert.True(Settings.Cores.TryGetMax("DragonTear", out float max) && max == 1600f);
        }

        [Fact]
        public void SettingTheListWhileRunningRebuildsTheCores()
        {
            PrivateArea ward = Host.AddWard(_game.Player, Vector3.zero);
            Host.Give(_game.Player, "Thunderstone", 1);
            Settings.CoreList.Value = "Thunderstone:1000";

            // The ward's Surtling Core is no longer in the list, so it has no shield; after the
            // listed Thunderstone is installed, its charge starts at 0 of 1000.
            Assert.Contains("Not configured - no shield", ward.GetHoverText());
            Assert.True(ward.UseItem(_game.Player, _game.Player.GetInventory().GetAllItems()[0]));
            Assert.Contains("Charge: <color=#5AB4FF>0 / 1000", ward.GetHoverText());
        }

        [Fact]
        public void OldThunderstoneSectionMovesIntoThunderAndItsMaxIntoTheList()
        {
            string file = Start("[Cores]\nList = SurtlingCore:600\n[Thunderstone]\nEnabled = true\nRetaliationDamageFactor = 1.5\nFullRetaliation = false\nStaggerAttackers = false\nMaxEnergy = 1234.5\n");

            Assert.Equal(1.5f, Settings.RetaliationDamageFactor.Value);
            Assert.False(Settings.FullRetaliation.Value);
            Assert.False(Settings.StaggerAttackers.Value);
            // MaxEnergy is appended to the existing list because the strike was enabled and
            // Thunderstone was not listed yet.
            Assert.Equal("SurtlingCore:600, Thunderstone:1234.5", Settings.CoreList.Value);
            Assert.DoesNotContain("[Thunderstone]", file);
            Assert.Contains("[Info   :Ward Cores] [Thunderstone] MaxEnergy 1234.5 moved into [Cores] List", _game.Log);
            Assert.Contains("[Info   :Ward Cores] [Thunderstone] settings moved into [Thunder]", _game.Log);
        }

        [Fact]
        public void OldMaxEnergyIsNotMovedWhenTheStrikeWasOffOrThunderstoneIsListed()
        {
            Start("[Cores]\nList = SurtlingCore:600\n[Thunderstone]\nEnabled = false\nMaxEnergy = 900\n");
            Assert.Equal("SurtlingCore:600", Settings.CoreList.Value);
            Assert.False(Settings.ThunderstoneEnabled.Value);

            Start("[Cores]\nList = Thunderstone:500\n[Thunderstone]\nMaxEnergy = 900\n");
            Assert.Equal("Thunderstone:500", Settings.CoreList.Value);

            // Cleared so that only the third start's lines are checked: a file without
            // [Thunderstone] must log nothing about it.
            _game.Log.Clear();
            Start("[Thunder]\nRetaliationDamageFactor = 2\n");
            Assert.DoesNotContain(_game.Log, line => line.Contains("[Thunderstone]"));
        }

        [Fact]
        public void ObjectDbWakeRegistersTheEffectsAndWarnsOfWhatTheGameLacks()
        {
            ObjectDB game = ObjectDB.instance;
            Settings.CoreList.Value = "Thunderstone:1000, Missing:5";
            Settings.FuelItem.Value = "Resin";
            var go = new GameObject("ObjectDB");
            // Added while inactive so that ObjectDB.Awake runs only at SetActive(true), after the
            // game's items and status effects are copied in.
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(game.m_items);
            db.m_StatusEffects.AddRange(game.m_StatusEffects);
            go.SetActive(true);
            // Puts the game's own ObjectDB back as the shared instance for the tests that follow.
            ObjectDB.instance = game;

            StatusEffect frost = db.GetStatusEffect(SEMan.s_statusEffectFrost);
            StatusEffect chill = db.GetStatusEffect("WardCores_Chilled".GetStableHashCode());
            var burning = (SE_Burning)db.GetStatusEffect(SEMan.s_statusEffectBurning);
            var burn = db.GetStatusEffect("WardCores_Burn".GetStableHashCode());
            // The added effects reuse the start effects of the game's frost and burning effects
            // instead of having their own.
            Assert.Same(frost.m_startEffects, chill.m_startEffects);
            Assert.Equal("Chilled", chill.m_name);
            Assert.Same(burning.m_startEffects, burn.m_startEffects);
            Assert.Equal(burning.m_name, burn.m_name);
            Assert.Contains("[Warning:Ward Cores] [Cores] List: the game has no item 'Missing', nobody can install it", _game.Log);
            Assert.Contains("[Warning:Ward Cores] [Cores] BuiltIn 'SurtlingCore' is not in the list: wards without an installed core have no shield", _game.Log);
            Assert.Contains("[Warning:Ward Cores] [Fuel] FuelItem: the game has no item 'Resin', nobody can feed wards", _game.Log);
        }

        [Fact]
        public void TooltipsOfCoresAndFuelEndWithTheirWardLinesUnlessAppending()
        {
            ItemDrop.ItemData core = ObjectDB.instance.GetItemPrefab("Thunderstone").GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData fuel = ObjectDB.instance.GetItemPrefab("Sap").GetComponent<ItemDrop>().m_itemData;

            Assert.EndsWith("\n\nWard Power: <color=orange>1000</color>", ItemDrop.ItemData.GetTooltip(core, 1, false, 0f, -1, false));
            // One Sap lasts 60 s, shown as 1m 0s, and the tooltip gives its +1 %/s rate.
            Assert.EndsWith("\n\nWard Fuel: <color=orange>1m 0s</color> at +1 %/s", ItemDrop.ItemData.GetTooltip(fuel, 1, false, 0f, -1, false));
            // With the last argument true, no ward lines are added at all.
            Assert.DoesNotContain("Ward", ItemDrop.ItemData.GetTooltip(core, 1, false, 0f, -1, true));
        }

        [Fact]
        public void CoreListRulesParseAppendAndJoin()
        {
            CoreTable table = CoreTable.Parse(" A:1 ,, B:2.5, A:3, C, D:x, E:-1, F G:2, :4");
            // Only A:1 and B:2.5 survive. The empty entry between the two commas is dropped
            // without a problem, and the duplicate A:3 loses to the first A.
            Assert.Equal("A:1, B:2.5", CoreTable.Join(table.Entries));
            Assert.Equal(new[]
            {
                "'A:3': A is listed twice, the first entry is used", "'C': expected Prefab:MaxEnergy",
                "'D:x': max energy must be a number above 0", "'E:-1': max energy must be a number above 0",
                "'F G:2': the prefab name is empty or contains spaces", "':4': the prefab name is empty or contains spaces",
            }, table.Problems);

            // The trailing separator of the first argument is not doubled, an already listed
            // prefab leaves the list unchanged, and an empty list gets just the new entry.
            Assert.Equal("A:1, B:2", CoreTable.Append("A:1, ", "B", 2f));
            Assert.Equal("A:1", CoreTable.Append("A:1", "A", 5f));
            Assert.Equal("B:0.5", CoreTable.Append("", "B", 0.5f));
        }
    }
}
