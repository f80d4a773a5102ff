/*
 * Appends a ward power line to the tooltip of any configured core item and a fuel line to the fuel
 * item's tooltip, but not when the tooltip is being appended to.
 */
using HarmonyLib;
using WardCores.Core;

namespace WardCores.Patches
{
    internal static class TooltipPatch
    {
        internal static void Apply(Harmony harmony) =>
            harmony.Patch(WardAccess.ItemTooltip, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(TooltipPostfix)));

        private static void TooltipPostfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            if (appending || item == null) return;

            string prefab = Items.PrefabOf(item);
            if (prefab != null && Settings.Cores.TryGetMax(prefab, out float max))
                __result += "\n\n" + Lang.WardPower(max);

            // Checked apart from the core lookup, so an item that is both gets both lines.
            if (prefab != null && Settings.FuelEnabled && prefab == Settings.Fuel)
                __result += "\n\n" + Lang.WardFuel(Settings.FuelSecondsPerItem.Value, Settings.FuelRechargePercentPerSecond.Value);
        }
    }
}
