using System;
using System.Globalization;

namespace WardCores.Core
{
    /// <summary>
    /// Everything kept on the ward's ZDO: the installed core, its charge and fuel, and whether it shut
    /// down for lack of charge.
    /// </summary>
    internal static class WardStore
    {
        /// <summary>
        /// Charge at or below this counts as empty, which absorbs float residue left after
        /// draining.
        /// </summary>
        internal const float Empty = 0.001f;

        private const string ItemKey = "wardcore_item";
        private const string EnergyKey = "wardcore_energy";
        /// <summary>
        /// The key name does not match its meaning: it holds the end of the cooldown, and zero
        /// marks a ward that was never stored.
        /// </summary>
        private const string RechargeFromKey = "wardcore_time";
        private const string StoredAtKey = "wardcore_stored";
        private const string FuelKey = "wardcore_fuel";

        // Tolerance for float error when turning fuel seconds into whole items.
        private const double FuelRounding = 0.0001;

        // Set when the ward shut down because its charge ran out.
        private const string DepletedKey = "wardcore_depleted";

        internal static long Now()
        {
            return ZNet.instance.GetTime().Ticks;
        }

        /// <summary>Whether the ward belongs to the players' faction.</summary>
        internal static bool IsPlayerWard(PrivateArea area)
        {
            // Only the players' faction counts; any other faction's ward is excluded.
            return area.m_ownerFaction == Character.Faction.Players;
        }

        /// <summary>Reads through the live component.</summary>
        internal static ZDO Zdo(PrivateArea area)
        {
            ZNetView view = area.GetComponent<ZNetView>();
            // Null when the network view is gone or invalid; unlike OwnedZdo, no ownership is
            // required for reading.
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        internal static string InstalledItem(ZDO zdo)
        {
            return zdo.GetString(ItemKey, "");
        }

        /// <summary>The core actually installed, falling back to the built-in one.</summary>
        internal static string CorePrefab(ZDO zdo)
        {
            string installed = InstalledItem(zdo);
            // An empty item string falls back to the configured built-in core.
            return installed.Length > 0 ? installed : Settings.BuiltIn.Value;
        }

        internal static bool TryGetMax(ZDO zdo, out float max)
        {
            return Settings.TryGetMax(InstalledItem(zdo), out max);
        }

        /// <summary>Which payback this ward's core strikes with, if its effect is enabled.</summary>
        internal static StrikeKind PaybackOf(PrivateArea area)
        {
            ZDO zdo = Zdo(area);
            // Without a ZDO, core stays null and matches neither effect.
            string core = zdo != null ? CorePrefab(zdo) : null;
            if (core == Thunderstone.Prefab && Settings.ThunderstoneEnabled.Value)
                return StrikeKind.Lightning;
            if (core == MoltenCore.Prefab && Settings.MoltenEnabled.Value)
                return StrikeKind.Fire;
            return StrikeKind.None;
        }

        internal static bool IsDepleted(ZDO zdo)
        {
            return zdo.GetBool(DepletedKey, false);
        }

        /// <summary>The charge right now, advanced from the moment it was stored — see WardMath for the rates.</summary>
        internal static float Energy(ZDO zdo, float max, long now)
        {
            if (!Stored(zdo, now, out StoredCharge stored))
                return 0f;
            return WardMath.At(stored, now, max, Settings.Recharge).Energy;
        }

        /// <summary>Seconds of fuel in the tank right now.</summary>
        internal static float FuelSeconds(ZDO zdo, long now)
        {
            return ChargeAt(zdo, now, out _).Fuel;
        }

        /// <summary>
        /// Fuel as whole items: with countBurning the item being burnt counts as one, otherwise only full
        /// items count.
        /// </summary>
        internal static int FuelItems(float seconds, bool countBurning)
        {
            double items = (double)seconds / Settings.FuelSecondsPerItem.Value;
            // Example at 60 s per item: 90 s counts as 2 while burning and 1 as full items;
            // FuelRounding keeps 120.00001 s from counting as 3.
            return countBurning
                ? (int)Math.Ceiling(items - FuelRounding)
                : (int)Math.Floor(items + FuelRounding);
        }

        internal static double SecondsUntilReady(ZDO zdo, float max, long now)
        {
            // A never-stored ward reads as empty with no cooldown, so the estimate starts from
            // zero.
            Stored(zdo, now, out StoredCharge stored);
            return WardMath.SecondsUntil(stored, now, max, Settings.Recharge, Settings.ReactivateAtPercent.Value);
        }

        /// <summary>An enabled ward is ready on its own; a disabled one waits for the threshold.</summary>
        internal static bool IsReady(PrivateArea area, float energy, float max)
        {
            return WardAccess.IsEnabled(area) || ReachedThreshold(energy, max);
        }

        /// <summary>The charge as a percentage of the installed core's capacity.</summary>
        internal static float ChargePercent(float energy, float max)
        {
            // No guard for max zero; callers pass a known capacity.
            return energy * 100f / max;
        }

        internal static float Holds(float energy, float max)
        {
            return WardMath.Holds(ChargePercent(energy, max), Settings.BleedBelowPercent.Value, Settings.BleedMaxPercent.Value);
        }

        /// <summary>The creator of a built ward and anyone vanilla has permitted to it.</summary>
        internal static bool HasAccess(PrivateArea area, long playerId)
        {
            Piece piece = area.GetComponent<Piece>();
            return (piece != null && piece.GetCreator() == playerId)
                || WardAccess.IsPermitted(area, playerId);
        }

        /// <summary>
        /// Gives a fresh ward a stored charge, shuts an enabled ward down once it runs empty and brings a
        /// depleted one back once it reaches the reactivation threshold.
        /// </summary>
        internal static void Settle(PrivateArea area)
        {
            ZDO zdo = OwnedZdo(area);
            if (zdo == null)
                return;

            long now = Now();
            // A ward is stored once on first settle so later reads have a start time to advance
            // from.
            if (!Stored(zdo, now, out _))
                Store(zdo, new Charge(0f, 0f), now, now);

            if (!TryGetMax(zdo, out float max))
                return;

            float energy = Energy(zdo, max, now);
            bool enabled = WardAccess.IsEnabled(area);
            bool depleted = IsDepleted(zdo);

            // Only a ward that runs empty while enabled is marked depleted; a ward disabled by a
            // player is never re-enabled here.
            if (enabled && energy <= Empty)
            {
                zdo.Set(DepletedKey, true);
                WardAccess.SetEnabled(area, false);
            }
            else if (!enabled && depleted && ReachedThreshold(energy, max))
            {
                zdo.Set(DepletedKey, false);
                WardAccess.SetEnabled(area, true);
            }
        }

        /// <summary>Hits drain the charge, and every drain restarts the cooldown from now.</summary>
        internal static void Drain(PrivateArea area, float amount)
        {
            Take(area, amount, restartCooldown: true);
        }

        /// <summary>A payback's cost out of a ward's charge; unlike a hit it does not restart the cooldown.</summary>
        internal static void Pay(PrivateArea area, float amount)
        {
            Take(area, amount, restartCooldown: false);
        }

        private static void Take(PrivateArea area, float amount, bool restartCooldown)
        {
            ZDO zdo = OwnedZdo(area);
            if (zdo == null || !TryGetMax(zdo, out float max))
                return;

            long now = Now();
            StoredCharge stored = StoredOrEmpty(zdo, now);
            Charge advanced = WardMath.At(stored, now, max, Settings.Recharge);
            // A hit pushes full rate back by the cooldown; a payback keeps any cooldown already
            // running, but never sets one in the past.
            long rechargeFrom = restartCooldown
                ? now + (long)(Settings.RechargeCooldownSeconds.Value * TimeSpan.TicksPerSecond)
                : Math.Max(now, stored.FullFromTicks);
            // The recharge is folded in up to now before subtracting, so the new record starts
            // fresh at now.
            Store(zdo, new Charge(Math.Max(0f, advanced.Energy - amount), advanced.Fuel), now, rechargeFrom);
            // Settling straight after shuts the ward down if this drained it empty.
            Settle(area);
        }

        /// <summary>Rewrites the installed core's record.</summary>
        internal static void Install(PrivateArea area, string prefab)
        {
            ZDO zdo = OwnedZdo(area);
            if (zdo == null)
                return;

            // The tank belongs to the ward rather than the core, so swapping the core keeps the fuel,
            // while the new shield's charge starts from nothing.
            long now = Now();
            float fuel = ChargeAt(zdo, now, out _).Fuel;
            zdo.Set(ItemKey, prefab);
            Store(zdo, new Charge(0f, fuel), now, now);
            Settle(area);
        }

        /// <summary>Adds fuel items to the tank, capped at the configured capacity.</summary>
        internal static void Feed(PrivateArea area, int count)
        {
            ZDO zdo = OwnedZdo(area);
            if (zdo == null || count <= 0)
                return;

            long now = Now();
            Charge advanced = ChargeAt(zdo, now, out StoredCharge stored);
            // Fuel over capacity is discarded, not kept for later.
            float fuel = Math.Min(Settings.FuelCapacitySeconds, advanced.Fuel + count * Settings.FuelSecondsPerItem.Value);
            Store(zdo, new Charge(advanced.Energy, fuel), now, Math.Max(now, stored.FullFromTicks));
            Settle(area);

            if (Settings.LogAbsorb.Value)
                Plugin.Log.LogInfo(Plugin.Stamp()
                    + "Fed " + count + " " + Settings.Fuel + ": " + FuelItems(fuel, true)
                    + " / " + Settings.FuelCapacity.Value + " (" + fuel.ToString("0.#", CultureInfo.InvariantCulture) + " s)");
        }

        /// <summary>
        /// Whether a RPC_ToggleEnabled may apply, recording an attempt to reactivate while below the
        /// threshold in its place. Disabling always succeeds.
        /// </summary>
        internal static bool ToggleRequested(PrivateArea area)
        {
            ZDO zdo = OwnedZdo(area);
            // Peers that do not own the ward never block the toggle.
            if (zdo == null)
                return true;
            if (WardAccess.IsEnabled(area))
            {
                // Turning off by hand clears the depleted mark, so Settle will not bring the ward
                // back on its own.
                zdo.Set(DepletedKey, false);
                return true;
            }

            // A ward whose core has no known capacity has no threshold to be short of.
            if (!TryGetMax(zdo, out float max) || ReachedThreshold(Energy(zdo, max, Now()), max))
            {
                zdo.Set(DepletedKey, false);
                return true;
            }

            // A refused attempt flips the mark, so repeated presses switch automatic reactivation
            // on and off.
            zdo.Set(DepletedKey, !IsDepleted(zdo));
            return false;
        }

        /// <summary>The ward's ZDO, only when this peer owns it.</summary>
        private static ZDO OwnedZdo(PrivateArea area)
        {
            ZNetView view = area.GetComponent<ZNetView>();
            // Writes are limited to the owning peer so that two peers cannot store conflicting
            // charge.
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        private static bool ReachedThreshold(float energy, float max)
        {
            return WardMath.HasReached(energy, max, Settings.ReactivateAtPercent.Value);
        }

        private static Charge ChargeAt(ZDO zdo, long now, out StoredCharge stored)
        {
            stored = StoredOrEmpty(zdo, now);

            // A core with no known capacity has nothing to advance toward.
            if (!TryGetMax(zdo, out float max))
                return new Charge(stored.Energy, stored.Fuel);

            return WardMath.At(stored, now, max, Settings.Recharge);
        }

        private static StoredCharge StoredOrEmpty(ZDO zdo, long now)
        {
            Stored(zdo, now, out StoredCharge stored);
            return stored;
        }

        private static bool Stored(ZDO zdo, long now, out StoredCharge stored)
        {
            long fullFrom = zdo.GetLong(RechargeFromKey, 0L);
            if (fullFrom == 0L)
            {
                stored = new StoredCharge(0f, 0f, now, now);
                return false;
            }

            stored = new StoredCharge(
                zdo.GetFloat(EnergyKey, 0f),
                zdo.GetFloat(FuelKey, 0f),
                zdo.GetLong(StoredAtKey, fullFrom),
                fullFrom);
            return true;
        }

        private static void Store(ZDO zdo, Charge charge, long storedAt, long fullFrom)
        {
            zdo.Set(EnergyKey, charge.Energy);
            zdo.Set(FuelKey, charge.Fuel);
            zdo.Set(StoredAtKey, storedAt);
            zdo.Set(RechargeFromKey, fullFrom);
        }
    }
}
