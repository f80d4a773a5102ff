/*
 * Draws the item-choice UI used by the core list drawer. Button shows a row's current item with
 * its icon and reports clicks, and Panel lists the matching items and returns the one picked. The
 * list comes from the game's object database, keeps only material and misc items, and is cached
 * until the database, its item count or the language changes. Opened must be called when a panel
 * opens: it resets the search and scroll and asks for focus on the search field. Icons are painted
 * over left padding that IconButton reserves in a shared button style.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WardCores.Core;

namespace WardCores
{
    // A dropdown of the game's items for the core config's prefabs: a search field over a scrolling list of
    // entries with their icons, drawn in a box under the value line.
    internal static class ItemPicker
    {
        private const float EntryHeight = 26f;
        private const int VisibleEntries = 8;
        private const float IconMargin = 3f;
        private const string SearchControl = "WardCores_ItemSearch";
        private const string Listed = "listed";
        private const string NoItem = "Pick an item";

        private static readonly List<Item> Catalog = new List<Item>();
        /// <summary>
        /// Together with the item count and the language, this decides whether Catalog is still
        /// current.
        /// </summary>
        private static ObjectDB _catalogDb;
        private static int _catalogCount;
        private static string _catalogLanguage;

        private static string _search = "";
        private static Vector2 _scroll;
        /// <summary>
        /// Set by Opened and cleared once focus has been given, so focus is taken only once per
        /// opening.
        /// </summary>
        private static bool _focus;

        private static GUIStyle _skinButton;
        private static GUIStyle _iconButton;

        internal static void Opened()
        {
            _search = "";
            _scroll = Vector2.zero;
            _focus = true;
        }

        internal static bool Button(string prefab, bool open, float minWidth)
        {
            // An empty prefab shows the prompt instead of a name; the arrow shows whether this
            // row's panel is open.
            var label = new GUIContent((prefab.Length > 0 ? Items.DisplayName(prefab) : NoItem) + (open ? "  ▴" : "  ▾"));
            GUIStyle style = IconButton();
            Rect area = GUILayoutUtility.GetRect(label, style, GUILayout.MinWidth(minWidth), GUILayout.ExpandWidth(true));
            bool clicked = GUI.Button(area, label, style);
            DrawIcon(Items.Icon(prefab), area);
            return clicked;
        }

        // The scrolling list; the chosen prefab comes back when an entry is picked, otherwise null.
        internal static string Panel(string current, HashSet<string> listed, float indent)
        {
            // Read before the text field below, so filtering uses the search as it stood at the
            // start of this event.
            string typed = _search.Trim();
            string chosen = null;

            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.BeginVertical(GUI.skin.box);

            GUI.SetNextControlName(SearchControl);
            _search = GUILayout.TextField(_search);
            // Focus is set during Repaint, after the named field has been drawn, and only once, so
            // clicking elsewhere afterwards is not overridden.
            if (_focus && Event.current.type == EventType.Repaint)
            {
                GUI.FocusControl(SearchControl);
                _focus = false;
            }

            // The height fits eight entries: 8 × 26 = 208 pixels.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(VisibleEntries * EntryHeight));
            bool exact = false;
            foreach (Item item in Offered())
            {
                if (!Matches(item, typed))
                {
                    continue;
                }
                // An exact prefab match, compared ordinally, hides the free-entry button below.
                exact |= item.Prefab == typed;
                // An item used on another row is shown disabled, while the row's own current item
                // stays selectable.
                bool taken = item.Prefab != current && listed.Contains(item.Prefab);
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && !taken;
                if (Entry(item, taken))
                {
                    chosen = item.Prefab;
                }
                GUI.enabled = enabled;
            }
            // Lets a prefab the catalog does not offer, such as an item outside the material and
            // misc types, be used exactly as typed.
            if (typed.Length > 0 && !exact && GUILayout.Button("Use '" + typed + "'", GUILayout.Height(EntryHeight)))
            {
                chosen = typed;
            }
            GUILayout.EndScrollView();

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            return chosen;
        }

        private static bool Entry(Item item, bool taken)
        {
            var label = new GUIContent(item.Name + "   " + item.Prefab + (taken ? "   (" + Listed + ")" : ""));
            GUIStyle style = IconButton();
            Rect area = GUILayoutUtility.GetRect(label, style, GUILayout.Height(EntryHeight), GUILayout.ExpandWidth(true));
            bool clicked = GUI.Button(area, label, style);
            DrawIcon(item.Icon, area);
            return clicked;
        }

        private static bool Matches(Item item, string typed)
        {
            // An empty search matches everything. Otherwise a case-insensitive substring of either
            // the display name or the prefab id matches, so an item can be found by its id even
            // when its translated name differs.
            return typed.Length == 0
                || item.Name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0
                || item.Prefab.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Materials and miscellaneous items, sorted by display name. Rebuilt when the world or the language
        // changes, so the search only filters.
        private static List<Item> Offered()
        {
            ObjectDB db = ObjectDB.instance;
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            // A missing database counts as zero items, so a null db is cached as an empty catalog
            // until a database appears.
            int count = db != null ? db.m_items.Count : 0;
            if (db == _catalogDb && count == _catalogCount && language == _catalogLanguage)
            {
                return Catalog;
            }
            _catalogDb = db;
            _catalogCount = count;
            _catalogLanguage = language;

            Catalog.Clear();
            if (db != null)
            {
                foreach (GameObject prefab in db.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                        && shared.m_itemType != ItemDrop.ItemData.ItemType.Misc)
                    {
                        continue;
                    }
                    // The prefab's name serves as the key, the search text and the lookup for its
                    // display name and icon.
                    string name = Utils.GetPrefabName(prefab);
                    Catalog.Add(new Item { Prefab = name, Name = Items.DisplayName(name), Icon = Items.Icon(name) });
                }
            }
            // Sorted in the current culture, ignoring case, so the order follows the player's
            // language.
            Catalog.Sort(delegate (Item a, Item b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
            return Catalog;
        }

        // Draws the sprite's own atlas rect as a square at the left edge of the button.
        private static void DrawIcon(Sprite icon, Rect rect)
        {
            if (Event.current.type != EventType.Repaint || !Items.HasIconRect(icon))
            {
                return;
            }
            // On a 26-high button, side = 26 − 6 = 20, placed 3 from the left and centred
            // vertically at y + 3.
            float side = Mathf.Min(rect.height, EntryHeight) - IconMargin * 2f;
            var area = new Rect(rect.x + IconMargin, rect.y + (rect.height - side) / 2f, side, side);
            Texture2D tex = icon.texture;
            Rect tr = icon.textureRect;
            // The texture coordinates are the sprite's rect divided by the texture size: rect (64,
            // 0, 32, 32) on a 256×256 texture gives (0.25, 0, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(area, tex, new Rect(tr.x / tex.width, tr.y / tex.height,
                tr.width / tex.width, tr.height / tex.height));
        }

        private static GUIStyle IconButton()
        {
            // Rebuilt when the skin's button style instance changes, so the copy follows the
            // current skin.
            if (_iconButton == null || _skinButton != GUI.skin.button)
            {
                _skinButton = GUI.skin.button;
                RectOffset p = _skinButton.padding;
                // Extra left padding of one entry height keeps the label clear of the icon that
                // DrawIcon paints.
                _iconButton = new GUIStyle(_skinButton)
                {
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(p.left + (int)EntryHeight, p.right, p.top, p.bottom)
                };
            }
            return _iconButton;
        }

        private sealed class Item
        {
            internal string Prefab;
            internal string Name;
            internal Sprite Icon;
        }
    }
}
