/*
 * Turns a comma-separated "Prefab:MaxEnergy" list into core entries with a lookup by prefab name,
 * and records a readable problem for each entry it rejects instead of throwing. Parse runs Split
 * over the text and passes each part through Add, which uses Check, so the first valid entry for a
 * prefab wins. Join and Append go the other way, writing entries back out with invariant-culture
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WardCores.Core
{
    // A core a ward accepts, with the most energy it holds.
    internal sealed class CoreEntry
    {
        internal CoreEntry(string prefab, float max)
        {
            Prefab = prefab;
            Max = max;
        }

        internal string Prefab { get; }
        internal float Max { get; }
    }

    // One entry of the list as written, with its two halves around the colon
    // (Number is null where there is no colon).
    internal sealed class CorePart
    {
        internal CorePart(string text, string prefab, string number)
        {
            Text = text;
            Prefab = prefab;
            Number = number;
        }

        internal string Text { get; }
        internal string Prefab { get; }
        internal string Number { get; }
    }

    // The list of accepted cores, "Prefab:MaxEnergy" entries separated by commas.
    internal sealed class CoreTable
    {
        internal const string DefaultList = "SurtlingCore:600, Upgrader0Armor:800, Upgrader1Armor:1000, Thunderstone:1000, Upgrader2Armor:1200, FrostCore:1400, DragonTear:1600, Upgrader3Armor:1800, YagluthDrop:2000, Upgrader4Armor:2200, Wisp:2400, BlackCore:2600, Upgrader5Armor:2800, MoltenCore:3000, FaderEmber:3200, Upgrader6Armor:3400, FrozenFuel:3600, OrbFrostFire:3800, OrbThunderBlood:3800, Upgrader7Armor:4000";

        private readonly List<CoreEntry> _entries = new List<CoreEntry>();
        private readonly Dictionary<string, CoreEntry> _byPrefab = new Dictionary<string, CoreEntry>(StringComparer.Ordinal);
        private readonly List<string> _problems = new List<string>();

        internal IReadOnlyList<CoreEntry> Entries => _entries;

        internal IReadOnlyList<string> Problems => _problems;

        internal static CoreTable Parse(string list)
        {
            var table = new CoreTable();
            foreach (var part in Split(list)) table.Add(part);
            return table;
        }

        /// <summary>
        /// Empty or whitespace-only text gives no parts. Each comma-separated piece is trimmed and
        /// blank pieces are skipped, so "A:1,, B:2," yields two parts. Only the first colon splits,
        /// so "A:1:2" gets Number "1:2", which Check then rejects.
        /// </summary>
        internal static List<CorePart> Split(string list)
        {
            var parts = new List<CorePart>();
            if (string.IsNullOrWhiteSpace(list)) return parts;

            foreach (var raw in list.Split(','))
            {
                var text = raw.Trim();
                if (text.Length == 0) continue;

                var colon = text.IndexOf(':');
                parts.Add(colon < 0
                    ? new CorePart(text, text, null)
                    : new CorePart(text, text.Substring(0, colon).Trim(), text.Substring(colon + 1).Trim()));
            }
            return parts;
        }

        // The problem with an entry, or null when it is sound.
        internal static string Check(string prefab, string number, out float max)
        {
            max = 0f;
            // A missing colon is reported before the name is looked at, so "Wisp" alone gets this
            // message rather than a name error.
            if (number == null) return "expected Prefab:MaxEnergy";
            if (string.IsNullOrEmpty(prefab) || HasWhitespace(prefab)) return "the prefab name is empty or contains spaces";

            // Invariant culture keeps "1.5" meaning one and a half on any system. NaN, infinity,
            // zero and negative values are all refused, and max is reset to 0 so a failed entry
            // never leaves a parsed value behind.
            if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out max)
                || float.IsNaN(max) || float.IsInfinity(max) || max <= 0f)
            {
                max = 0f;
                return "max energy must be a number above 0";
            }
            return null;
        }

        internal static string Join(IEnumerable<CoreEntry> entries)
        {
            var texts = new List<string>();
            foreach (var entry in entries)
                texts.Add(entry.Prefab + ":" + entry.Max.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", texts);
        }

        // The list with the core added at its end, unless it is listed already.
        internal static string Append(string list, string prefab, float max)
        {
            // The match is on the split prefab, so an existing entry returns the list unchanged
            // even when its number is invalid.
            foreach (var part in Split(list))
                if (part.Prefab == prefab) return list;

            // Trailing whitespace and commas are stripped before joining, so "A:1, " becomes "A:1,
            // FrostCore:1400" instead of doubling the separator; a null or blank list gives the
            // new entry alone.
            var head = (list ?? "").TrimEnd().TrimEnd(',').TrimEnd();
            var entry = Join(new[] { new CoreEntry(prefab, max) });
            return head.Length != 0 ? head + ", " + entry : entry;
        }

        internal bool TryGetMax(string prefab, out float max)
        {
            // A null prefab returns false here, because the dictionary cannot take a null key.
            if (prefab != null && _byPrefab.TryGetValue(prefab, out var entry))
            {
                max = entry.Max;
                return true;
            }
            max = 0f;
            return false;
        }

        private void Add(CorePart part)
        {
            var problem = Check(part.Prefab, part.Number, out var max);
            // Duplicates are only counted against entries that were accepted, so in "X:0, X:5" the
            // first is rejected as a bad number and the second is kept.
            if (problem == null && _byPrefab.ContainsKey(part.Prefab))
                problem = part.Prefab + " is listed twice, the first entry is used";

            if (problem != null)
            {
                _problems.Add("'" + part.Text + "': " + problem);
                return;
            }

            var entry = new CoreEntry(part.Prefab, max);
            _entries.Add(entry);
            _byPrefab.Add(part.Prefab, entry);
        }

        /// <summary>
        /// char.IsWhiteSpace also catches tabs and other Unicode spaces, not just the plain space.
        /// </summary>
        private static bool HasWhitespace(string text)
        {
            foreach (var c in text)
                if (char.IsWhiteSpace(c)) return true;
            return false;
        }
    }
}
