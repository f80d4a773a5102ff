// Stand-in for the ConditionalConfigSync library (server-to-client config sync): not the real thing. There is
// no network here: a lone game is its own server, so a synced entry keeps its local value. It records which
// entries were registered for sync.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public sealed class ConfigSync
    {
        public static readonly List<ConfigSync> All = new List<ConfigSync>();

        public ConfigSync(string name)
        {
            Name = name;
            All.Add(this);
        }

        public string Name { get; }
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public readonly List<ConfigEntryBase> Synced = new List<ConfigEntryBase>();

        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            Synced.Add(configEntry);
            return configEntry;
        }
    }
}
