// Stand-in for the game's Inventory: a width x height grid of item stacks, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background sprite are ignored in this stub, unlike the game's Inventory, which
    /// keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => Math.Max(0, m_width * m_height - m_inventory.Count);

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel) free += Math.Max(0, MaxStack(item) - item.m_stack);
        }
        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * MaxStack(item) >= stack;
    }

    // Tops up the stacks of the same kind first, then fills empty slots; the item itself takes the first of those.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_worldLevel != item.m_worldLevel) continue;
            int take = Math.Min(left, MaxStack(stack) - stack.m_stack);
            if (take <= 0) continue;
            stack.m_stack += take;
            left -= take;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            part.m_stack = Math.Min(left, MaxStack(item));
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    // How many of a kind of item (by its shared name) the inventory holds.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    // Takes amount of a kind of item, from the smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData stack in stacks)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, stack.m_stack);
            stack.m_stack -= take;
            amount -= take;
            if (stack.m_stack <= 0) m_inventory.Remove(stack);
        }
        Changed();
    }

    // Items are written by their prefab's name and found again through ObjectDB on loading.
    public void Save(ZPackage pkg)
    {
        // This stub writes only the name, stack, quality, variant, world level and grid slot, with
        // no version number. The game's Inventory also saves each item's durability, equipped
        // state and crafter, so packages from the two cannot be read by each other.
        var saved = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(saved.Count);
        foreach (ItemDrop.ItemData item in saved)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || GetEmptySlots() == 0) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_equipped = false;
            item.m_gridPos = SlotFree(pos) ? pos : FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
    }

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private bool SlotFree(Vector2i pos) =>
        pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && !m_inventory.Exists(i => i.m_gridPos.x == pos.x && i.m_gridPos.y == pos.y);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (SlotFree(new Vector2i(x, y))) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    private void Changed() => m_onChanged?.Invoke();
}
