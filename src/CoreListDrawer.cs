/*
 * Edits a config string of cores as a list of rows, each a prefab and a max, drawn on every IMGUI
 * pass by Draw. The stored string is parsed into the static Draft on the first draw, or whenever
 * the entry's value no longer matches _source, and all edits happen there. Each pass checks every
 * row and draws a note under it. Apply is enabled only when the draft differs from what was loaded
 * and no row has a problem, and it joins the rows back into the entry's value. All state is
 * static, so every entry using this drawer shares one draft.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WardCores
{
    // ConfigurationManager custom drawer that edits a cores list as rows. The value is assigned only on
    // Apply, never per keystroke.
    internal static class CoreListDrawer
    {
        private const int NoRow = -1;
        private const float PrefabMinWidth = 150f;
        private const float MaxFieldWidth = 60f;
        private const float RemoveButtonWidth = 24f;
        private const float NoteIndent = 16f;
        private const string ListedTwice = "listed twice";
        private const string NotFound = "not found in the game";

        private static readonly Color ProblemColor = new Color(1f, 0.5f, 0.5f);
        private static readonly Color UnknownColor = new Color(0.5f, 0.85f, 1f);

        private static readonly List<Row> Draft = new List<Row>();
        private static string _source;
        private static string _loadedText;
        /// <summary>
        /// Index of the row whose item picker is open, or NoRow; at most one row has its picker
        /// open at a time.
        /// </summary>
        private static int _openRow = NoRow;
        /// <summary>
        /// The open row for the next pass. Clicks during the loop write here, and Draw copies it
        /// into _openRow only after every row is drawn, so all rows of one pass agree on which
        /// panel is shown.
        /// </summary>
        private static int _nextOpenRow = NoRow;

        internal static void Draw(ConfigEntryBase entry)
        {
            string value = entry.BoxedValue as string ?? "";
            // On the first draw, or when the value was changed outside this drawer, the draft is
            // replaced and any unapplied edits are dropped.
            if (value != _source)
            {
                Load(value);
            }

            int problems = 0;
            int removeRow = NoRow;
            bool lookups = Core.Items.CanLookUp;
            // Built once before the loop so the picker can mark items that other rows already use.
            HashSet<string> listed = Listed();
            _nextOpenRow = _openRow;

            GUILayout.BeginVertical();
            for (int index = 0; index < Draft.Count; index++)
            {
                Row row = Draft[index];

                GUILayout.BeginHorizontal();
                // With no item lookup available, the prefab is typed as free text instead of
                // picked.
                if (!lookups)
                {
                    row.Prefab = GUILayout.TextField(row.Prefab, GUILayout.MinWidth(PrefabMinWidth), GUILayout.ExpandWidth(true));
                }
                else if (ItemPicker.Button(row.Prefab.Trim(), index == _openRow, PrefabMinWidth))
                {
                    // Clicking the open row's button closes its picker; clicking any other row's
                    // button opens that row instead.
                    _nextOpenRow = index == _openRow ? NoRow : index;
                }
                row.Max = GUILayout.TextField(row.Max, GUILayout.Width(MaxFieldWidth));
                if (GUILayout.Button("x", GUILayout.Width(RemoveButtonWidth)))
                {
                    // Only recorded here, because removing inside the loop would shift the rows
                    // still to be drawn.
                    removeRow = index;
                }
                GUILayout.EndHorizontal();

                if (lookups && index == _openRow)
                {
                    string picked = ItemPicker.Panel(row.Prefab.Trim(), listed, NoteIndent);
                    if (picked != null)
                    {
                        row.Prefab = picked;
                        _nextOpenRow = NoRow;
                    }
                }

                string problem = Problem(index);
                if (problem != null)
                {
                    problems++;
                }

                Note(problem, row.Prefab.Trim());
            }

            if (removeRow != NoRow)
            {
                Draft.RemoveAt(removeRow);
                // Both open-row indexes are shifted so the same row stays open after the removal.
                _openRow = AfterRemoval(_openRow, removeRow);
                _nextOpenRow = AfterRemoval(_nextOpenRow, removeRow);
            }

            Buttons(entry, value, problems);
            GUILayout.EndVertical();

            if (_nextOpenRow != _openRow)
            {
                _openRow = _nextOpenRow;
                if (_openRow != NoRow)
                {
                    ItemPicker.Opened();
                }
            }
        }

        /// <summary>
        /// Maps a row index across a removal. With row 3 open, removing row 1 gives 2, removing row
        /// 3 gives NoRow, and removing row 5 keeps 3.
        /// </summary>
        private static int AfterRemoval(int row, int removed)
        {
            if (row == removed)
            {
                return NoRow;
            }
            return row > removed ? row - 1 : row;
        }

        private static HashSet<string> Listed()
        {
            var listed = new HashSet<string>(StringComparer.Ordinal);
            foreach (Row row in Draft)
            {
                listed.Add(row.Prefab.Trim());
            }
            return listed;
        }

        // Add keeps the rows' own problems visible; only Apply waits for a clean draft. What is typed but not
        // applied changes nothing; Revert drops it.
        private static void Buttons(ConfigEntryBase entry, string value, int problems)
        {
            // The comparison uses normalized text, so a draft edited back to what was loaded
            // counts as unedited.
            bool edited = DraftText() != _loadedText;
            // The caller's enabled state is saved so a disabled drawer stays disabled, and so
            // these buttons never enable a control drawn later.
            bool enabled = GUI.enabled;

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Add core"))
            {
                Draft.Add(new Row { Prefab = "", Max = "" });
                // The new row's picker opens on the next pass.
                _nextOpenRow = Draft.Count - 1;
            }

            GUI.enabled = enabled && edited && problems == 0;
            if (GUILayout.Button("Apply"))
            {
                entry.BoxedValue = Core.CoreTable.Join(Entries());
                // Reloading from the stored value makes _source match it, so the next Draw does
                // not treat this write as an outside change.
                Load(entry.BoxedValue as string ?? "");
            }

            GUI.enabled = enabled && edited;
            if (GUILayout.Button("Revert"))
            {
                // value is the entry's value as read at the top of this pass.
                Load(value);
            }

            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        private static void Load(string value)
        {
            Draft.Clear();
            foreach (Core.CorePart core in Core.CoreTable.Split(value))
            {
                // A core without a number gets an empty max field.
                Draft.Add(new Row { Prefab = core.Prefab, Max = core.Number ?? "" });
            }
            _source = value;
            // The baseline that Buttons compares against to decide whether anything was edited.
            _loadedText = DraftText();
            _openRow = NoRow;
            _nextOpenRow = NoRow;
        }

        // The parser's answer, or a note that the prefab already appears on an earlier row.
        private static string Problem(int index)
        {
            Row row = Draft[index];
            string prefab = row.Prefab.Trim();
            string problem = Core.CoreTable.Check(prefab, row.Max.Trim(), out _);
            if (problem != null)
            {
                return problem;
            }
            // Only earlier rows are checked, so when two rows name the same prefab only the later
            // one is flagged. Rows 0 and 2 with one prefab leave row 0 clean and mark row 2.
            for (int earlier = 0; earlier < index; earlier++)
            {
                if (Draft[earlier].Prefab.Trim() == prefab)
                {
                    return ListedTwice;
                }
            }
            return null;
        }

        // One line under every row. An item the game does not know is a note, not a problem with the list.
        private static void Note(string problem, string prefab)
        {
            Color color = GUI.contentColor;
            string text = "";
            if (problem != null)
            {
                GUI.contentColor = ProblemColor;
                text = problem;
            }
            else if (Core.Items.CanLookUp && !Core.Items.IsKnown(prefab))
            {
                GUI.contentColor = UnknownColor;
                text = NotFound;
            }
            else if (Core.Items.CanLookUp)
            {
                // With lookups, a known item's prefab id is shown under its button, which itself
                // shows the display name. Without lookups the line stays empty.
                text = prefab;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(NoteIndent);
            GUILayout.Label(text, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            GUI.contentColor = color;
        }

        private static IEnumerable<Core.CoreEntry> Entries()
        {
            foreach (Row row in Draft)
            {
                float max;
                // Apply is enabled only when no row has a problem, so Check succeeds here and only
                // its parsed max is used.
                Core.CoreTable.Check(row.Prefab.Trim(), row.Max.Trim(), out max);
                yield return new Core.CoreEntry(row.Prefab.Trim(), max);
            }
        }

        /// <summary>
        /// A comparison key, not the stored format: rows (A, "10") and (B, "") give "A:10, B:".
        /// </summary>
        private static string DraftText()
        {
            var parts = new List<string>();
            foreach (Row row in Draft)
            {
                parts.Add(row.Prefab.Trim() + ":" + row.Max.Trim());
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Both fields hold the raw text as typed; they are trimmed only when read.
        /// </summary>
        private sealed class Row
        {
            internal string Prefab;
            internal string Max;
        }
    }
}
