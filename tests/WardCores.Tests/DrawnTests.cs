/*
 * Draws the Ward Cores List setting through scripted GUI frames and reads back each drawn control,
 * so adding, picking, editing, applying, removing and reverting cores can be checked as a user
 * would see them. A second test renders the ward's hover line with TextMeshPro and checks that a
 * core's item icon arrives as a sprite asset built from the item's own texture. It also checks
 * that the line falls back to plain text when the icon or the sprite shader cannot be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using WardCores.Example;
using Xunit;

namespace WardCores.Tests
{
    // What other programs draw: the configuration manager's List editor and TextMeshPro's hover icons.
    [Collection("Game")]
    public sealed class DrawnTests
    {
        private readonly GameFixture _game;

        public DrawnTests(GameFixture game)
        {
            _game = game;
            _game.Reset();
        }

        // One GUI frame of the List setting as the configuration manager draws it, with what the host queued.
        private static List<string> Draw(string click = null, params (int field, string text)[] typed)
        {
            ConfigEntryBase entry = Settings.CoreList;
            var attributes = (ConfigurationManagerAttributes)entry.Description.Tags.Single(tag => tag is ConfigurationManagerAttributes);
            // Clicks go by button label and typed text by field index, queued before the frame so
            // the drawer sees them within it.
            if (click != null) GUIScreen.Clicks.Add(click);
            foreach (var (field, text) in typed) GUIScreen.Typed[field] = text;
            GUIScreen.Frame(() => attributes.CustomDrawer(entry));
            return GUIScreen.Drawn.Select(control => control.ToString()).ToList();
        }

        [Fact]
        public void ListEditorAddsPicksEditsAppliesRemovesAndReverts()
        {
            // Each core draws a picker button, an amount field, a remove button and its prefab
            // name; Apply and Revert stay disabled while nothing is edited.
            Settings.CoreList.Value = "SurtlingCore:600, Thunderstone:1000";
            Assert.Equal(new[]
            {
                "Button 'Surtling Core  ▾'", "TextField '600'", "Button 'x'", "Label 'SurtlingCore'",
                "Button 'Thunder Stone  ▾'", "TextField '1000'", "Button 'x'", "Label 'Thunderstone'",
                "Button '+ Add core'", "Button 'Apply' (disabled)", "Button 'Revert' (disabled)",
            }, Draw());

            // Adding opens a row whose picker lists search fields and the game's items, with those
            // already listed disabled; the empty row's error keeps Apply disabled.
            Draw("+ Add core");
            List<string> picker = Draw();
            Assert.Equal(new[]
            {
                "Button 'Pick an item  ▴'", "TextField ''", "Button 'x'", "TextField ''", "Button 'Sap   Sap'",
                "Button 'Surtling Core   SurtlingCore   (listed)' (disabled)", "Button 'Thunder Stone   Thunderstone   (listed)' (disabled)",
                "Label 'the prefab name is empty or contains spaces'",
            }, picker.Skip(8).Take(8));
            Assert.Contains("Button 'Apply' (disabled)", picker);

            // Typing Resin into the search offers it as a typed entry and filters Sap out. Once
            // picked with an amount of 50, the row reports the game has no such item but can still
            // be applied.
            Draw(null, (3, "Resin"));
            List<string> searched = Draw();
            Assert.Contains("Button 'Use 'Resin''", searched);
            Assert.DoesNotContain("Button 'Sap   Sap'", searched);
            Draw("Use 'Resin'");
            List<string> picked = Draw(null, (2, "50"));
            Assert.Contains("Button 'Resin  ▾'", picked);
            Assert.Contains("Label 'not found in the game'", picked);
            Assert.Contains("Button 'Apply'", Draw());
            Draw("Apply");
            // Apply writes the rows back in order as prefab:amount joined by a comma and space,
            // and logs the new count.
            Assert.Equal("SurtlingCore:600, Thunderstone:1000, Resin:50", Settings.CoreList.Value);
            Assert.Contains("[Info   :Ward Cores] 3 cores configured", _game.Log);

            ObjectDB db = ObjectDB.instance;
            ObjectDB.instance = null;
            // With ObjectDB unset, Thunderstone typed into field 0 is reported as listed twice and
            // blocks Apply.
            List<string> typed = Draw(null, (0, "Thunderstone"));
            ObjectDB.instance = db;
            Assert.Contains("Label 'listed twice'", typed);
            Assert.Contains("Button 'Apply' (disabled)", typed);
            // Revert drops that edit, then x removes the first row in the editor only. The first
            // label now reads Thunderstone while the setting keeps all three cores.
            Draw("Revert");
            Draw("x");
            Assert.Equal("SurtlingCore:600, Thunderstone:1000, Resin:50", Settings.CoreList.Value);
            Assert.Equal("Label 'Thunderstone'", Draw()[3]);

            Settings.CoreList.Value = "Sap:5";
            // A value set from outside redraws the editor from the new list.
            Assert.Equal("Button 'Sap  ▾'", Draw()[0]);
        }

        /// <summary>
        /// Resets ItemIcons' private state by reflection: _shader is cleared, _off set to false and
        /// the built Assets emptied, so the next hover builds its icons anew.
        /// </summary>
        private static void IconsOn()
        {
            foreach (string name in new[] { "_shader", "_off" })
                typeof(ItemIcons).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, name == "_off" ? false : null);
            ((System.Collections.IDictionary)typeof(ItemIcons).GetField("Assets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        [Fact]
        public void HoverCoreLineCarriesTheItemIconAsASpriteAsset()
        {
            PrivateArea ward = Host.AddWard(_game.Player, Vector3.zero);
            string line = ward.GetHoverText().Split('\n')[1];
            Assert.Equal("Core: <sprite=\"wardcores.SurtlingCore\" index=0> Surtling Core", line);

            var text = new GameObject("hover").AddComponent<TMP_Text>();
            text.text = line;
            // The sprite tag resolves to a single sprite asset whose sheet is the item's own icon
            // texture, with one 64-wide glyph found by the prefab name at index 0.
            TMP_SpriteAsset asset = text.spriteAssets.Single();
            Sprite icon = ObjectDB.instance.GetItemPrefab("SurtlingCore").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            Assert.Same(icon.texture, asset.spriteSheet);
            Assert.Equal("1.1.0", asset.version);
            Assert.Equal(64, asset.spriteGlyphTable.Single().glyphRect.width);
            Assert.Equal(0, asset.GetSpriteIndexFromName("SurtlingCore"));

            // A tightly packed icon gets no sprite tag, leaving just the item name.
            icon.packed = true;
            icon.packingMode = SpritePackingMode.Tight;
            IconsOn();
            Assert.Equal("Core: Surtling Core", ward.GetHoverText().Split('\n')[1]);
            icon.packed = false;

            // Without the TextMeshPro/Sprite shader the icon is dropped as well, and across two
            // hovers the warning is logged only once.
            Shader.Removed.Add("TextMeshPro/Sprite");
            IconsOn();
            Assert.Equal("Core: Surtling Core", ward.GetHoverText().Split('\n')[1]);
            Assert.Equal("Core: Surtling Core", ward.GetHoverText().Split('\n')[1]);
            Shader.Removed.Clear();
            Assert.Single(_game.Log, log => log == "[Warning:Ward Cores] TextMeshPro lacks the shader 'TextMeshPro/Sprite'; the hover shows cores without their icon");
            IconsOn();
        }
    }
}
