/*
 * Hooks PrivateArea and ObjectDB to give player wards an installed core, a charge and optional
 * fuel. Awake registers the ward RPCs, hooks destruction to drop the core and fuel, and settles
 * the store, which UpdateStatus repeats. The hover text reads the same ZDO to show charge, fuel,
 * status and hints. Using a core item installs it and the alternate interaction feeds fuel, both
 * through WardRpc, while the toggle prefixes let WardStore rule on enabling. When ObjectDB wakes,
 * effects are registered and the configured items are checked.
 */
using HarmonyLib;
using UnityEngine;
using WardCores.Core;
using WardCores.Net;

namespace WardCores.Patches
{
    internal static class WardPatches
    {
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(WardAccess.AreaAwake, postfix: new HarmonyMethod(typeof(WardPatches), nameof(AwakePostfix)));
            harmony.Patch(WardAccess.AreaUpdateStatus, postfix: new HarmonyMethod(typeof(WardPatches), nameof(UpdateStatusPostfix)));
            harmony.Patch(WardAccess.AreaGetHoverText, postfix: new HarmonyMethod(typeof(WardPatches), nameof(GetHoverTextPostfix)));
            harmony.Patch(WardAccess.AreaUseItem, prefix: new HarmonyMethod(typeof(WardPatches), nameof(UseItemPrefix)));
            harmony.Patch(WardAccess.AreaInteract, prefix: new HarmonyMethod(typeof(WardPatches), nameof(InteractPrefix)));
            harmony.Patch(WardAccess.AreaToggleEnabled, prefix: new HarmonyMethod(typeof(WardPatches), nameof(ToggleEnabledPrefix)));
            harmony.Patch(WardAccess.AreaTogglePermitted, prefix: new HarmonyMethod(typeof(WardPatches), nameof(TogglePermittedPrefix)));
            harmony.Patch(WardAccess.ObjectDbAwake, postfix: new HarmonyMethod(typeof(WardPatches), nameof(ObjectDbAwakePostfix)));
        }

        // Player wards only: they get the RPCs, drop their contents when destroyed and settle at once.
        private static void AwakePostfix(PrivateArea __instance)
        {
            var nview = __instance.GetComponent<ZNetView>();
            if (!WardStore.IsPlayerWard(__instance) || nview == null || !nview.IsValid()) return;
            WardRpc.Register(__instance, nview);
            var piece = __instance.GetComponent<WearNTear>();
            // The handler captures this ward, so destruction drops this ward's own contents.
            if (piece != null) piece.m_onDestroyed += () => DropContents(__instance);
            WardStore.Settle(__instance);
        }

        private static void UpdateStatusPostfix(PrivateArea __instance)
        {
            if (WardStore.IsPlayerWard(__instance)) WardStore.Settle(__instance);
        }

        private static void GetHoverTextPostfix(PrivateArea __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !WardStore.IsPlayerWard(__instance)) return;
            var zdo = WardStore.Zdo(__instance);
            if (zdo == null) return;

            long now = WardStore.Now();
            // Null when fuel is off, which hides the fuel line, the feed hint and the needs-fuel
            // status below.
            string fuel = Settings.FuelEnabled ? Items.DisplayName(Settings.Fuel) : null;
            string installed = WardStore.CorePrefab(zdo);
            __result += "\n" + Lang.Core(ItemIcons.Tag(installed) + Items.DisplayName(installed));

            bool configured = WardStore.TryGetMax(zdo, out float max);
            // Energy is only read for a ward with a configured maximum; otherwise it stays 0 and
            // the status line reports the ward as not configured.
            float energy = configured ? WardStore.Energy(zdo, max, now) : 0f;
            if (configured) __result += "\n" + Lang.Charge(energy, max);
            if (fuel != null)
            {
                float seconds = WardStore.FuelSeconds(zdo, now);
                __result += "\n" + Lang.Fuel(fuel, WardStore.FuelItems(seconds, true), Settings.FuelCapacity.Value, seconds);
            }

            __result += "\n" + (configured ? Status(__instance, zdo, energy, max, now, fuel) : Lang.NotConfigured);

            var local = Player.m_localPlayer;
            if (local != null && WardStore.HasAccess(__instance, local.GetPlayerID()))
            {
                __result += "\n" + Lang.InstallHint;
                if (fuel != null) __result += "\n" + Lang.FeedHint(fuel);
            }
        }

        private static string Status(PrivateArea area, ZDO zdo, float energy, float max, long now, string fuel)
        {
            float holds = WardStore.Holds(energy, max);
            if (WardStore.IsReady(area, energy, max)) return Lang.Ready(holds);
            double seconds = WardStore.SecondsUntilReady(zdo, max, now);
            // An infinite wait means the ward will not charge as things stand; with fuel enabled
            // that is reported as needing fuel.
            if (!double.IsInfinity(seconds)) return Lang.Charging(seconds, holds);
            return fuel == null ? Lang.NotCharging(holds) : Lang.NeedsFuel(fuel, holds);
        }

        // Core items on player wards are installed here; everything else goes on to the game.
        private static bool UseItemPrefix(PrivateArea __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            string prefab = Items.PrefabOf(item);
            var zdo = WardStore.Zdo(__instance);
            // Returning true hands anything but a configured core on a player ward to the game
            // unchanged.
            if (!WardStore.IsPlayerWard(__instance) || zdo == null ||
                prefab == null || !Settings.Cores.TryGetMax(prefab, out _)) return true;

            // From here the use counts as handled, and returning false keeps the game's own
            // handling from running, even on refusals.
            __result = true;
            if (!(user is Player player)) return false;
            string installing = Items.DisplayName(prefab);

            if (!WardStore.HasAccess(__instance, player.GetPlayerID()))
            {
                user.Message(MessageHud.MessageType.Center, Lang.NoAccess);
                return false;
            }
            if (WardStore.CorePrefab(zdo) == prefab)
            {
                user.Message(MessageHud.MessageType.Center, Lang.AlreadyInstalled(installing));
                return false;
            }

            string before = WardStore.InstalledItem(zdo);
            // The item is taken before anything else changes; if removal fails, no old core is
            // returned and no install is sent.
            if (!user.GetInventory().RemoveOneItem(item))
            {
                return false;
            }
            // A previously installed item goes back to the user before the new install request is
            // sent.
            if (before.Length > 0) Items.Give(user, before);
            WardRpc.SendInstall(__instance, prefab);
            user.Message(MessageHud.MessageType.Center, Lang.Installed(installing));
            return false;
        }

        private static float _lastFeed;
        private const float FeedRepeatSeconds = 0.2f;

        // The alternate use feeds one fuel item; held, it repeats every FeedRepeatSeconds.
        private static bool InteractPrefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Anything but the alternate use on a player ward with fuel enabled goes to the game
            // as usual.
            string fuel = alt && Settings.FuelEnabled && WardStore.IsPlayerWard(__instance) ? Items.SharedName(Settings.Fuel) : null;
            if (fuel == null) return true;

            __result = false;
            if (!(human is Player player)) return false;
            var zdo = WardStore.Zdo(__instance);
            // _lastFeed is static, so the repeat throttle is shared by all wards, and it only
            // advances on a successful feed, so a refused hold is tried again on the next call.
            if (zdo == null || hold && Time.time - _lastFeed < FeedRepeatSeconds) return false;
            if (!WardStore.HasAccess(__instance, player.GetPlayerID()))
            {
                // The no-access message appears only on a fresh press, not on every repeat of a
                // hold.
                if (!hold) human.Message(MessageHud.MessageType.Center, Lang.NoAccess);
                return false;
            }

            var inventory = human.GetInventory();
            if (!inventory.HaveItem(fuel))
            {
                human.Message(MessageHud.MessageType.Center, Lang.OutOf(fuel));
                return false;
            }

            // Stacks already on the way count towards the limit too.
            if (WardStore.FuelItems(WardStore.FuelSeconds(zdo, WardStore.Now()) + WardRpc.PendingFuelFor(zdo.m_uid), true) >= Settings.FuelCapacity.Value)
            {
                human.Message(MessageHud.MessageType.Center, Lang.CantAddMore(fuel));
                return false;
            }
            inventory.RemoveItem(fuel, 1);
            WardRpc.SendFeed(__instance, 1);
            human.Message(MessageHud.MessageType.Center, Lang.Adding(fuel));
            _lastFeed = Time.time;
            __result = true;
            return false;
        }

        private static bool ToggleEnabledPrefix(PrivateArea __instance, long playerID)
        {
            var piece = __instance.GetComponent<Piece>();
            // Only the creator of a player ward goes through WardStore.ToggleRequested, whose
            // result decides whether the game's toggle still runs; everyone else gets the game's
            // behaviour.
            if (!WardStore.IsPlayerWard(__instance) || piece == null || piece.GetCreator() != playerID) return true;

            return WardStore.ToggleRequested(__instance);
        }

        // A depleted player ward ignores the toggle.
        private static bool TogglePermittedPrefix(PrivateArea __instance)
        {
            var zdo = WardStore.Zdo(__instance);
            // Non-player wards and wards without a ZDO are never blocked.
            return !WardStore.IsPlayerWard(__instance) || zdo == null || !WardStore.IsDepleted(zdo);
        }

        private static void DropContents(PrivateArea area)
        {
            var nview = area.GetComponent<ZNetView>();
            // Only the ZDO owner drops, so the items are spawned by one machine rather than by
            // every machine that sees the destruction.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            var zdo = nview.GetZDO();
            var point = area.transform.position + Vector3.up;
            string installed = WardStore.InstalledItem(zdo);
            // Drops land 1 m above the ward: the core as one item, then the fuel as the item count
            // worked out from the remaining seconds.
            if (installed.Length > 0) Items.DropAt(installed, point, 1);

            int fuelItems = WardStore.FuelItems(WardStore.FuelSeconds(zdo, WardStore.Now()), false);
            if (Settings.FuelEnabled && fuelItems > 0) Items.DropAt(Settings.Fuel, point, fuelItems);
        }

        private static void ObjectDbAwakePostfix(ObjectDB __instance)
        {
            // Effects are registered on every ObjectDB awake, before the item checks below.
            Effects.EffectRegistry.Register(__instance);

            // The checks only run once the database has items, since every lookup would fail on an
            // empty list.
            if (__instance.m_items == null || __instance.m_items.Count == 0) return;
            // A configured core the game lacks is only warned about and stays in the settings.
            foreach (var entry in Settings.Cores.Entries)
                if (__instance.GetItemPrefab(entry.Prefab) == null)
                    Plugin.Log.LogWarning("[Cores] List: the game has no item '" + entry.Prefab + "', nobody can install it");
            if (!Settings.TryGetMax("", out _))
                Plugin.Log.LogWarning("[Cores] BuiltIn '" + Settings.BuiltIn.Value + "' is not in the list: wards without an installed core have no shield");
            if (Settings.FuelEnabled && __instance.GetItemPrefab(Settings.Fuel) == null)
                Plugin.Log.LogWarning("[Fuel] FuelItem: the game has no item '" + Settings.Fuel + "', nobody can feed wards");
        }
    }
}
