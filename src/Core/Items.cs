/*
 * Resolves item prefab names through ObjectDB.instance into display names, icons, shared names,
 * and real items given to or dropped near a player. Every lookup goes through Drop, which returns
 * null while ObjectDB is missing or the name is empty or unknown. Each caller then falls back to
 * null, the prefab name, or a logged warning.
 */
using UnityEngine;

namespace WardCores.Core
{
    // Item lookups in the ObjectDB by prefab name.
    internal static class Items
    {
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;

            // The item's own drop prefab is preferred; only when it has none is the prefab looked
            // up from its shared data.
            var prefab = item.m_dropPrefab;
            if (prefab == null && ObjectDB.instance != null)
                prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
            return prefab != null ? Utils.GetPrefabName(prefab) : null;
        }

        internal static bool CanLookUp => ObjectDB.instance != null;

        internal static bool IsKnown(string prefab) => Drop(prefab) != null;

        internal static string DisplayName(string prefab)
        {
            var drop = Drop(prefab);
            // An unknown prefab shows its raw name, so messages still read sensibly.
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        // Into the user's inventory, or on the ground above them when it is full.
        internal static void Give(Humanoid user, string prefab)
        {
            var drop = Drop(prefab);
            if (drop == null)
            {
                Plugin.Log.LogWarning("Cannot return core '" + prefab + "': the game has no such item");
                return;
            }

            var inventory = user.GetInventory();
            // Checking room first means a full inventory does not lose the core; it lands one unit
            // above the user instead.
            if (inventory.CanAddItem(drop.gameObject, 1))
            {
                inventory.AddItem(drop.gameObject, 1);
                return;
            }
            DropAt(prefab, user.transform.position + Vector3.up);
        }

        internal static void DropAt(string prefab, Vector3 position, int count = 1)
        {
            var drop = Drop(prefab);
            if (drop == null)
            {
                Plugin.Log.LogWarning("Cannot drop '" + prefab + "': the game has no such item");
                return;
            }

            // The count is split into stacks no larger than the item's maximum, and the floor of 1
            // stops a zero size from looping forever. For example, a count of 25 with a maximum of
            // 10 drops 10, 10 and 5, while a count of 0 drops nothing.
            var maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            for (var left = count; left > 0; left -= maxStack)
            {
                var amount = Mathf.Min(maxStack, left);
                // Each stack gets its own clone, with its drop prefab set so PrefabOf resolves a
                // picked-up item directly.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = drop.gameObject;
                data.m_stack = amount;
                ItemDrop.DropItem(data, amount, position, Quaternion.identity);
            }
        }

        internal static string SharedName(string prefab)
        {
            var drop = Drop(prefab);
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        internal static Sprite Icon(string prefab)
        {
            var drop = Drop(prefab);
            var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            return icons == null || icons.Length == 0 ? null : icons[0];
        }

        /// <summary>
        /// A sprite's texture rectangle can only be read when the sprite is not tightly packed.
        /// </summary>
        internal static bool HasIconRect(Sprite icon) =>
            icon != null && icon.texture != null && (!icon.packed || icon.packingMode != SpritePackingMode.Tight);

        private static ItemDrop Drop(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;

            var item = ObjectDB.instance.GetItemPrefab(prefab);
            return item != null ? item.GetComponent<ItemDrop>() : null;
        }
    }
}
