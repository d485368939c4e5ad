// Stand-in for the game's Inventory: a grid of item stacks that adds, removes, counts and saves items.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private string m_name;
    private Sprite m_bkg;
    private int m_width = 4;
    private int m_height = 4;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    private void Changed() => m_onChanged?.Invoke();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var it in m_inventory) if (it.m_equipped) list.Add(it);
        return list;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        foreach (var it in m_inventory)
            if (it.m_gridPos.x >= 0 && it.m_gridPos.x < m_width && it.m_gridPos.y >= 0 && it.m_gridPos.y < m_height) used++;
        return m_width * m_height - used;
    }

    public int NrOfItems() => m_inventory.Count;

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (var it in m_inventory) w += it.GetWeight();
        return w;
    }

    private int FreeStackSpace(string name, int quality = -1)
    {
        int free = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) free += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int room = FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds the stack, topping up existing stacks of the same item first, then free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var it in m_inventory)
            {
                if (left <= 0) break;
                if (it == item || it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality) continue;
                int add = Math.Min(left, it.m_shared.m_maxStackSize - it.m_stack);
                if (add <= 0) continue;
                it.m_stack += add;
                left -= add;
            }
        }
        bool first = true;
        while (left > 0)
        {
            if (!FindEmptySlot(out var pos)) break;
            ItemDrop.ItemData placed = first ? item : item.Clone();
            first = false;
            placed.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            placed.m_gridPos = pos;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return left <= 0;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            var it = m_inventory[i];
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (var it in m_inventory) if (it.m_shared.m_name == name) return true;
        return false;
    }

    /// <summary>
    /// matchWorldLevel is ignored here, as in HaveItem and as worldLevelBased is in RemoveItem; in
    /// the game these flags also filter items by their world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    // ---- persistence ----
    private const int c_version = 106;

    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : string.Empty);
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName ?? string.Empty);
            pkg.Write(it.m_customData.Count);
            foreach (var kv in it.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? string.Empty);
            }
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read but never used here; the game branches on it to read older save
        // layouts.
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) { string k = pkg.ReadString(); custom[k] = pkg.ReadString(); }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An item whose prefab is not found is kept with a bare SharedData that holds only its
            // name; the game skips such items when loading.
            ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            if (drop == null) item.m_shared = new ItemDrop.ItemData.SharedData { m_name = name };
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}
