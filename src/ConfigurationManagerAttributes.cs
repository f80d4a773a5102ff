using System;
using BepInEx.Configuration;

namespace WardCores
{
    // Duck typing against ConfigurationManager.ConfigurationManagerAttributes: ConfigurationManager reads
    // these public fields off a config entry tagged with an instance of this class.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager matches these fields by name, so they must keep these names and
        /// types.
        /// </summary>
        public Action<ConfigEntryBase> CustomDrawer;
        public int? Order;
        public string Category;
        public string DispName;
    }
}
