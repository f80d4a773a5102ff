// Stand-in for Valheim's items (ItemDrop, ItemDrop.ItemData, Inventory, ObjectDB): not the real game. Items are
// prefabs with an ItemDrop in the ObjectDB, an inventory is a grid of slots holding stacks, and dropped items
// are kept in a list and written to the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// ItemData here keeps only shared data, stack and drop prefab, while the game's items also carry
/// quality, durability and equipped state.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        // The item's name and description, then the stack when there is more than one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            string text = Localization.instance.Localize(item.m_shared.m_name + "\n" + item.m_shared.m_description);
            // qualityLevel, crafting, worldLevel and appending are ignored here. The game's
            // tooltip uses them and also lists stats such as quality, durability and weight.
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            return stack > 1 ? text + "\n" + stack + " / " + item.m_shared.m_maxStackSize : text;
        }
    }

    // A new object in the world carrying the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        s_instances.Add(drop);
        Console.WriteLine("[drop] " + amount + " " + Localization.instance.Localize(item.m_shared.m_name) + " at " + position);
        return drop;
    }
}

/// <summary>
/// Stacks here have no grid position and no weight, while the game's inventory puts each stack in a
/// grid cell and sums the weight of its items.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height) => m_slots = width * height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private static ItemDrop.ItemData Data(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData;

    // Room in stacks of the same item plus the free slots.
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var shared = Data(prefab).m_shared;
        int room = (m_slots - m_inventory.Count) * shared.m_maxStackSize;
        foreach (var item in m_inventory)
            if (item.m_shared == shared) room += shared.m_maxStackSize - item.m_stack;
        return room >= (stack < 0 ? 1 : stack);
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount)) return null;
        var data = Data(prefab);
        ItemDrop.ItemData last = null;
        foreach (var item in m_inventory)
        {
            if (amount <= 0) break;
            if (item.m_shared != data.m_shared || item.m_stack >= data.m_shared.m_maxStackSize) continue;
            int add = Math.Min(amount, data.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += add;
            amount -= add;
            last = item;
        }
        while (amount > 0)
        {
            last = data.Clone();
            last.m_dropPrefab = prefab;
            last.m_stack = Math.Min(amount, data.m_shared.m_maxStackSize);
            amount -= last.m_stack;
            m_inventory.Add(last);
        }
        return last;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name) => CountItems(name) > 0;

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && Utils.GetPrefabName(item) == name);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.Find(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}
