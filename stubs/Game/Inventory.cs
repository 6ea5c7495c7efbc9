// Stand-in for the host: the game's inventory grid of width x height cells, with its plain
// rules for adding, stacking and removing items. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public Sprite GetBkg() => m_bkg;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Weapons, tools and shields fill from the top (the hotbar); the rest from the bottom.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Moves up to <paramref name="amount" /> of <paramref name="item" /> into cell x,y: into an
    /// empty cell as a copy, or onto a stack of the same item with room. Lowers the item's own
    /// stack by what went in, and says whether all of it did.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify = true)
    {
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        int moved;
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(Math.Min(amount, item.m_stack), item.m_shared.m_maxStackSize);
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            moved = copy.m_stack;
        }
        else if (there != item && there.IsSameType(item))
        {
            moved = Math.Max(0, Math.Min(Math.Min(amount, item.m_stack), there.m_shared.m_maxStackSize - there.m_stack));
            there.m_stack += moved;
        }
        else return false;

        item.m_stack -= moved;
        if (notify) Changed();
        return moved == amount;
    }

    /// <summary>Adds the whole stack where the game would: onto stacks with room, then into empty cells.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i != item && i.IsSameType(item)).ToList())
            if (item.m_stack > 0) AddItem(item, item.m_stack, stack.m_gridPos.x, stack.m_gridPos.y, false);
        while (item.m_stack > 0 && FindEmptySlot(TopFirst(item)) is Vector2i cell && cell.x >= 0)
            AddItem(item, item.m_stack, cell.x, cell.y, false);
        Changed();
        return item.m_stack == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Recounts the weight unless told not to, and tells the listeners unless quiet.</summary>
    public void Changed(bool updateWeight = true, bool quiet = false)
    {
        if (updateWeight) UpdateTotalWeight();
        if (!quiet) m_onChanged?.Invoke();
    }

    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());

    public float GetTotalWeight() => m_totalWeight;

    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int row = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, row) == null) return new Vector2i(x, row);
        }
        return new Vector2i(-1, -1);
    }
}
