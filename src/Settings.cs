/*
 * Declares every BepInEx setting of the plugin and builds the core table from them. Bind must be
 * called once before anything else reads a setting, because each entry field is null until then.
 * Most entries go through Server, which also adds them to the ConfigSync instance, so their values
 * follow the server. LogAbsorb goes through Entry alone and stays a per-machine setting. After
 * binding, settings from an old Thunderstone section are moved into their current places. The core
 * list is then parsed into Cores, and parsed again whenever it changes.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using ConditionalConfigSync;
using WardCores.Core;

namespace WardCores
{
    internal static class Settings
    {
        /// <summary>
        /// Section names as they appear in the .cfg file. Thunder and Fire both have keys named
        /// RetaliationDamageFactor and FullRetaliation; they don't collide because they sit in
        /// different sections.
        /// </summary>
        private const string CoresSection = "Cores";
        private const string EnergySection = "Energy";
        private const string FuelSection = "Fuel";
        private const string ThunderSection = "Thunder";
        private const string FireSection = "Fire";
        private const string FrostSection = "Frost";
        /// <summary>
        /// Used as the Category shown in the configuration manager, grouping the Liquid Frost
        /// entries under their own heading inside the Frost section.
        /// </summary>
        private const string LiquidFrostHeading = "Frost · Liquid Frost";
        /// <summary>
        /// Only read by MoveLegacyThunderstone to find and empty the old section.
        /// </summary>
        private const string LegacyThunderstoneSection = "Thunderstone";
        private const string DefaultCores = CoreTable.DefaultList;

        internal static ConfigEntry<string> CoreList;
        internal static ConfigEntry<string> BuiltIn;

        internal static ConfigEntry<float> RechargePercentPerSecond;
        internal static ConfigEntry<float> RechargeCooldownSeconds;
        internal static ConfigEntry<float> CooldownRechargeFactor;
        internal static ConfigEntry<float> ReactivateAtPercent;
        internal static ConfigEntry<float> BleedBelowPercent;
        internal static ConfigEntry<float> BleedMaxPercent;
        internal static ConfigEntry<float> DamageToEnergyFactor;
        internal static ConfigEntry<float> ToolDamageFactor;

        internal static ConfigEntry<string> FuelItem;
        internal static ConfigEntry<float> FuelRechargePercentPerSecond;
        internal static ConfigEntry<float> FuelSecondsPerItem;
        internal static ConfigEntry<int> FuelCapacity;

        internal static ConfigEntry<bool> ThunderstoneEnabled;
        internal static ConfigEntry<float> RetaliationDamageFactor;
        internal static ConfigEntry<bool> FullRetaliation;
        internal static ConfigEntry<bool> StaggerAttackers;

        internal static ConfigEntry<bool> MoltenEnabled;
        internal static ConfigEntry<float> MoltenRetaliationDamageFactor;
        internal static ConfigEntry<bool> MoltenFullRetaliation;
        internal static ConfigEntry<float> MoltenBurnSeconds;
        internal static ConfigEntry<int> MoltenMaxStacks;

        internal static ConfigEntry<bool> FrostcoreEnabled;
        internal static ConfigEntry<float> FrostSlowPercent;
        internal static ConfigEntry<float> FrostSlowStepPercent;
        internal static ConfigEntry<bool> LiquidFrostEnabled;
        internal static ConfigEntry<float> LiquidFrostDamagePercent;
        internal static ConfigEntry<float> LiquidFrostEnergyPerDamage;

        internal static ConfigEntry<bool> LogAbsorb;

        /// <summary>
        /// Starts as the table parsed from an empty string, so reads before Bind find a table
        /// instead of null. Rebuild replaces it.
        /// </summary>
        internal static CoreTable Cores { get; private set; } = CoreTable.Parse("");

        /// <summary>
        /// Set in Bind before any entry is made, as Server and Entry both read them.
        /// </summary>
        private static ConfigSync _sync;
        private static ConfigFile _config;
        /// <summary>
        /// Starts at 0 and goes down by one per entry, so the first entry bound gets 0, the next
        /// -1, and so on.
        /// </summary>
        private static int _order;

        /// <summary>
        /// The legacy MaxEnergy lookup's default, marking a key missing from the file.
        /// </summary>
        private const float NotInFile = -1f;

        internal static void Bind(ConfigFile config)
        {
            _config = config;
            // The minimum required version equals the current version and the mod is marked
            // required, so ConfigSync asks for the same plugin version on both sides.
            _sync = new ConfigSync(Plugin.Guid) { DisplayName = Plugin.Name, CurrentVersion = Plugin.Version, MinimumRequiredVersion = Plugin.Version, ModRequired = true };

            // Drawn with CoreListDrawer.Draw in the configuration manager instead of a plain text
            // field. Its value is parsed by Rebuild.
            CoreList = Server(CoresSection, "List", DefaultCores,
                "Prefab:MaxEnergy, comma separated, e.g. DragonTear:1600. Names are case-sensitive, decimals use a dot; broken entries are skipped with a warning in the log. A ward whose core is removed from the list has no shield until a listed core is installed. Items from other mods work by their prefab name.",
                drawer: CoreListDrawer.Draw);
            // Used by TryGetMax whenever a ward names no core.
            BuiltIn = Server(CoresSection, "BuiltIn", "SurtlingCore", "Core every ward carries until another is installed. It must also be in List, or those wards have no shield. Never returned by a swap: it comes back through the ward's recipe.");

            // The AcceptableValueRange objects give BepInEx the allowed bounds for each value, for
            // example 0 to 100 percent here.
            RechargePercentPerSecond = Server(EnergySection, "RechargePercentPerSecond", 1f, "Percent of max energy a ward regains per second of world time, also while nobody is near and while players sleep. A change applies at once, also to recharge already under way. 0 = wards recharge only while fuel burns.", new AcceptableValueRange<float>(0f, 100f));
            RechargeCooldownSeconds = Server(EnergySection, "RechargeCooldownSeconds", 5f, "After absorbing a hit, a ward recharges only at CooldownRechargeFactor of its rate for this long; every further hit restarts it. 0 = no cooldown.", new AcceptableValueRange<float>(0f, 60f));
            CooldownRechargeFactor = Server(EnergySection, "CooldownRechargeFactor", 0.25f, "Share of the normal recharge rate a ward keeps during the cooldown after a hit: 0 = it pauses, 0.5 = half speed, 1 = no slowdown.", new AcceptableValueRange<float>(0f, 1f));
            ReactivateAtPercent = Server(EnergySection, "ReactivateAtPercent", 30f, "A drained ward switches back on at this percent of max energy. The same point decides when the hover says Ready, and when a ward switched on with E below it comes on.", new AcceptableValueRange<float>(1f, 100f));
            BleedBelowPercent = Server(EnergySection, "BleedBelowPercent", 30f, "Below this charge a ward lets part of its share of a hit through: none at this value, more the emptier it is. Wards at or above it take over what bleeds through. What no ward takes over reaches the piece. 0 turns bleeding off.", new AcceptableValueRange<float>(0f, 100f));
            BleedMaxPercent = Server(EnergySection, "BleedMaxPercent", 50f, "The most of its share a weakened ward lets through, reached when it is empty (the bleed grows linearly up to it), so it still pays something for every hit and runs dry instead of fading forever. 0 = no bleed, 100 = no cap (a ward then never quite runs dry).", new AcceptableValueRange<float>(0f, 100f));
            DamageToEnergyFactor = Server(EnergySection, "DamageToEnergyFactor", 1f, "Energy a ward pays per point of damage it absorbs, counted on the reshaped hit (resistances apply, weaknesses don't, chop and pickaxe scaled by ToolDamageFactor). 1 = 1:1, 0.5 = half, 2 = double.", new AcceptableValueRange<float>(0.01f, 100f));
            ToolDamageFactor = Server(EnergySection, "ToolDamageFactor", 1f, "Share of chop and pickaxe damage that counts in a hit on a protected piece: its wards pay for it, and only what bleeds through reaches the piece. 0 = none, 1 = full. Weaknesses never apply while protected.", new AcceptableValueRange<float>(0f, 1f));

            FuelItem = Server(FuelSection, "FuelItem", "Sap", "Item fed to wards with Shift+E to speed up their recharge (prefab ID). Empty turns feeding off.");
            FuelRechargePercentPerSecond = Server(FuelSection, "FuelRechargePercentPerSecond", 1f, "Percent of max energy per second a ward recharges on top of RechargePercentPerSecond while fuel burns. The cooldown after a hit slows it like the rest of the rate.", new AcceptableValueRange<float>(0f, 100f));
            FuelSecondsPerItem = Server(FuelSection, "FuelSecondsPerItem", 60f, "Seconds of recharging one fuel item lasts; it burns only while the ward recharges.", new AcceptableValueRange<float>(1f, 3600f));
            FuelCapacity = Server(FuelSection, "FuelCapacity", 50, "Fuel items a ward can hold.", new AcceptableValueRange<int>(1, 1000));

            ThunderstoneEnabled = Server(ThunderSection, "ThunderstoneEnabled", true, "Whether wards running the Thunder Stone strike back with lightning. Whether it is a core at all, and its max energy, come from [Cores] List. Off: it works like any other core.");
            RetaliationDamageFactor = Server(ThunderSection, "RetaliationDamageFactor", Retaliation.DefaultFactor, "Share of the absorbed damage the lightning strike returns to the attacker, once per attack (FullRetaliation sets which wards' absorption counts): 0 = stagger only, 1 = all of it.", new AcceptableValueRange<float>(0f, 2f));
            // FullRetaliationText builds this description and the Fire one from the same sentence,
            // with only the verb and core name swapped.
            FullRetaliation = Server(ThunderSection, "FullRetaliation", Retaliation.DefaultFull, FullRetaliationText("strike", "Thunder Stone"));
            StaggerAttackers = Server(ThunderSection, "StaggerAttackers", true, "Whether the strike staggers the attacker. Creatures the game never staggers, like bosses, stay unstaggered.");

            MoltenEnabled = Server(FireSection, "MoltenCoreEnabled", true, "Whether wards running the Molten Core burn every attacker they absorb. Whether it is a core at all, and its max energy, come from [Cores] List. Off: it works like any other core.");
            // Shares the key RetaliationDamageFactor with the Thunder entry but lives in the Fire
            // section, so each core has its own value.
            MoltenRetaliationDamageFactor = Server(FireSection, "RetaliationDamageFactor", Retaliation.DefaultFactor, "Share of the absorbed damage that comes back as fire, once per attack, burning over a few seconds (FullRetaliation sets which wards' absorption counts): 0 = none, 1 = all of it.", new AcceptableValueRange<float>(0f, 2f));
            MoltenFullRetaliation = Server(FireSection, "FullRetaliation", Retaliation.DefaultFull, FullRetaliationText("burn", "Molten Core"));
            MoltenBurnSeconds = Server(FireSection, "BurnSeconds", MoltenCore.DefaultBurnSeconds, "How long each attack's burn lasts. Every attack adds its own stack, burning its fire evenly over this time, and the stacks burn side by side. Water makes them run out six times as fast.", new AcceptableValueRange<float>(1f, 30f));
            MoltenMaxStacks = Server(FireSection, "MaxStacks", MoltenCore.DefaultMaxStacks, "The most burn stacks one attacker carries at once; an attack beyond it replaces the oldest stack. 0 = no limit.", new AcceptableValueRange<int>(0, 100));

            FrostcoreEnabled = Server(FrostSection, "FrostcoreEnabled", true, "Whether wards running the Frostcore chill hostile creatures, and players without access who have PvP on, inside their radius. Whether it is a core at all, and its max energy, come from [Cores] List. Off: it works like any other core.");
            FrostSlowPercent = Server(FrostSection, "SlowPercent", Frostcore.DefaultSlowPercent, "The most a chill slows its target, in percent, before frost resistance. Frostcore and Liquid Frost alike.", new AcceptableValueRange<float>(0f, 100f));
            FrostSlowStepPercent = Server(FrostSection, "SlowStepPercent", Frostcore.DefaultStepPercent, "How much the chill grows each second inside the radius, and thaws each second outside, in percent, before frost resistance. Frostcore and Liquid Frost alike.", new AcceptableValueRange<float>(1f, 100f));
            LiquidFrostEnabled = Server(FrostSection, "LiquidFrostEnabled", true, "Whether wards running the Liquid Frost chill like a Frostcore and also freeze their targets with frost damage each second, paid from their energy. Whether it is a core at all, and its max energy, come from [Cores] List. Off: it works like any other core.", heading: LiquidFrostHeading);
            // Stored under the key LiquidFrostDamagePercent, but shown in the configuration
            // manager as DamagePercent under the Liquid Frost heading.
            LiquidFrostDamagePercent = Server(FrostSection, "LiquidFrostDamagePercent", LiquidFrost.DefaultDamagePercent, "Frost damage each second to a target inside a Liquid Frost ward, in percent of its max health, before frost resistance and armour.", new AcceptableValueRange<float>(0f, 100f), heading: LiquidFrostHeading, displayName: "DamagePercent");
            LiquidFrostEnergyPerDamage = Server(FrostSection, "LiquidFrostEnergyPerDamage", LiquidFrost.DefaultEnergyPerDamage, "Energy the Liquid Frost wards pay per point of frost damage actually dealt, split evenly between them. It does not start the recharge cooldown.", new AcceptableValueRange<float>(0f, 10f), heading: LiquidFrostHeading, displayName: "EnergyPerDamage");

            // Bound through Entry, not Server, so it is not added to ConfigSync and each machine
            // keeps its own value.
            LogAbsorb = Entry("Debug", "LogAbsorb", false, "Log every absorbed hit (piece, vanilla and reshaped damage, wards, shares, what reaches the piece), every splash charge, every Thunder Stone strike, every Molten Core burn, every chill step, every Liquid Frost freeze and every feed, with frame and time.");

            // Has to run after the Thunder entries and CoreList are bound, because it writes into
            // them.
            MoveLegacyThunderstone();

            // The handler is attached only after the legacy move, so a CoreList change made there
            // does not trigger Rebuild; the explicit call on the next line parses the final value.
            CoreList.SettingChanged += (sender, args) => Rebuild();
            Rebuild();
        }

        private static ConfigEntry<T> Server<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null, string heading = null, string displayName = null,
            Action<ConfigEntryBase> drawer = null)
        {
            // The entry is made through Entry first and then registered for syncing.
            ConfigEntry<T> entry = Entry(section, key, value, description, range, heading, displayName, drawer);
            _sync.AddConfigEntry(entry);
            return entry;
        }

        // Each new entry gets the next, lower order number, keeping the binding order.
        private static ConfigEntry<T> Entry<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null, string heading = null, string displayName = null,
            Action<ConfigEntryBase> drawer = null)
        {
            // Null heading, displayName or drawer leave the configuration manager's defaults in
            // place.
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                Order = _order--,
                Category = heading,
                DispName = displayName,
                CustomDrawer = drawer,
            };
            // Bind returns the entry already holding the file's value if the key exists, otherwise
            // the given default.
            return _config.Bind(section, key, value, new ConfigDescription(description, range, attributes));
        }

        // Blank switches feeding off.
        internal static string Fuel => FuelItem.Value.Trim();
        /// <summary>
        /// A FuelItem of only spaces trims to empty and counts as off.
        /// </summary>
        internal static bool FuelEnabled => Fuel.Length > 0;

        /// <summary>
        /// Built anew on each read from the current values; when feeding is off, the fuel rate
        /// passed in is 0 whatever FuelRechargePercentPerSecond holds.
        /// </summary>
        internal static RechargeRule Recharge => new RechargeRule(RechargePercentPerSecond.Value,
            FuelEnabled ? FuelRechargePercentPerSecond.Value : 0f, CooldownRechargeFactor.Value);
        /// <summary>
        /// With the defaults, 50 items at 60 seconds each give 3000 seconds of fuel.
        /// </summary>
        internal static float FuelCapacitySeconds => FuelCapacity.Value * FuelSecondsPerItem.Value;

        private static string FullRetaliationText(string payback, string core) =>
            $"Whether the {payback} also counts the normal wards covering the hit, its share of them beside other striking cores, so sharing the hit doesn't weaken it. Off: only the {core} wards' own part counts. Damage that bleeds through to the piece never counts.";

        /// The max a core's entry gives it; an empty prefab stands for the built-in core.
        internal static bool TryGetMax(string prefab, out float max) =>
            Cores.TryGetMax(string.IsNullOrEmpty(prefab) ? BuiltIn.Value : prefab, out max);

        // Settings from the old [Thunderstone] section move into [Thunder], its max energy into List.
        private static void MoveLegacyThunderstone()
        {
            // A plain text search of the file for the section header; without the file or without
            // the header nothing is moved or saved.
            if (!File.Exists(_config.ConfigFilePath) || !File.ReadAllText(_config.ConfigFilePath).Contains($"[{LegacyThunderstoneSection}]"))
            {
                return;
            }
            // Each Move binds the old key, copies its value into the current entry and drops the
            // old definition.
            Move("Enabled", ThunderstoneEnabled);
            Move("RetaliationDamageFactor", RetaliationDamageFactor);
            Move("FullRetaliation", FullRetaliation);
            Move("StaggerAttackers", StaggerAttackers);

            // The NotInFile default marks a key missing from the file, and the legacy > 0 check below
            // skips it.
            ConfigEntry<float> max = _config.Bind(LegacyThunderstoneSection, "MaxEnergy", NotInFile, "");
            // Read before the definition is removed, which keeps the value in hand for the check
            // below.
            float legacy = max.Value;
            _config.Remove(max.Definition);
            // The old max energy is added to the list only while ThunderstoneEnabled holds true
            // after the move above.
            if (legacy > 0f && ThunderstoneEnabled.Value)
            {
                // Assigning CoreList.Value changes the setting, but no Rebuild follows here, since
                // the handler is attached only after this method returns.
                CoreList.Value = CoreTable.Append(CoreList.Value, Thunderstone.Prefab, legacy);
                Plugin.Log.LogInfo($"[{LegacyThunderstoneSection}] MaxEnergy {legacy.ToString(CultureInfo.InvariantCulture)} moved into [Cores] List");
            }
            // Writes the moved values into the file.
            _config.Save();
            Plugin.Log.LogInfo($"[{LegacyThunderstoneSection}] settings moved into [{ThunderSection}]");
        }

        private static void Move<T>(string key, ConfigEntry<T> target)
        {
            // The current value is the default, so a key missing from the old section leaves the
            // target as it was.
            ConfigEntry<T> legacy = _config.Bind(LegacyThunderstoneSection, key, target.Value, "");
            target.Value = legacy.Value;
            // Removing the definition keeps the old key from being bound in the section again.
            _config.Remove(legacy.Definition);
        }

        private static void Rebuild()
        {
            // Parsing replaces the table as a whole; entries it rejects end up in Problems instead
            // of the table.
            Cores = CoreTable.Parse(CoreList.Value);
            // Each rejected entry gets its own warning, and the rest of the list still applies.
            foreach (string problem in Cores.Problems)
            {
                Plugin.Log.LogWarning($"[Cores] List: {problem} — skipped");
            }
            // The count covers only the entries that parsed, so a list with one broken entry out
            // of three reports 2 cores.
            Plugin.Log.LogInfo($"{Cores.Entries.Count} cores configured");
        }
    }
}
