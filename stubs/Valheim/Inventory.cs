// Stand-in for the game's Inventory: a grid of items, saved to and loaded from a package.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    // How many of the items with that name ("$item_..."), of any quality or of the one asked.
    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    // Onto stacks of the same item first, the rest into free slots; false when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int move = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (move <= 0) continue;
            stack.m_stack += move;
            left -= move;
        }
        // The item itself takes the first free slot, so the caller's reference is the one held.
        ItemDrop.ItemData copy = item;
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            if (m_inventory.Contains(copy)) copy = item.Clone();
            copy.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = slot;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return left == 0;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isNew = false) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, isNew, true);

    // A new item of that prefab at the position, or in the first free slot when the position is
    // taken or (-1, -1) and findFreeSlot; null when there is no room or no such prefab.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool isNew, bool findFreeSlot)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        if (!IsEmptySlot(position) && !(findFreeSlot && FindEmptySlot(out position))) return null;

        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes that many of the items with that name ("$item_..."), of the quality asked or any.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    // Replaces the contents with what the package holds; items whose prefab is unknown are left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var position = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            AddItem(name, stack, quality, variant, crafterID, crafterName, position, false, false, true);
        }
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();

    private bool IsEmptySlot(Vector2i slot)
    {
        if (slot.x < 0 || slot.y < 0 || slot.x >= m_width || slot.y >= m_height) return false;
        return !m_inventory.Exists(item => item.m_gridPos.x == slot.x && item.m_gridPos.y == slot.y);
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                slot = new Vector2i(x, y);
                if (IsEmptySlot(slot)) return true;
            }
        }
        slot = new Vector2i(-1, -1);
        return false;
    }
}
