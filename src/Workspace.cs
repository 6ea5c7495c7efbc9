using System;
using System.Collections.Generic;
using System.Linq;

namespace Kitbag;

/// <summary>
///     The inventories in play for one run.
///     <see cref="Preview" /> works on throwaway copies, so the panel's picture of what is about to
///     happen costs nothing; the real thing moves items through the game's own functions and
///     tags items taken from a chest with <see cref="SourceKey" /> / <see cref="DeathRunKey" />.
/// </summary>
internal sealed class Workspace
{
    public const string SourceKey = "kitbag.from";
    public const string DeathRunKey = "kitbag.deathrun";
    public readonly List<Store> Chests = new();
    public readonly bool DeathRun;
    public readonly Store Me;
    public readonly Player Player;
    public readonly bool Preview;

    /// <summary>Containers whose contents changed.</summary>
    public readonly HashSet<Container> Touched = new();

    /// <summary>Where the lines about the run are written, if anywhere.</summary>
    public Journal Journal;

    public Workspace(Player player, List<Container> chests, bool preview, bool deathRun)
    {
        Preview = preview;
        DeathRun = deathRun;
        Player = player;

        Inventory live = player.GetInventory();
        // In a preview every store is a copy, so nothing the run does reaches the game.
        Me = new Store(preview ? Copy(live) : live, null);
        foreach (Container container in chests)
        {
            Inventory inventory = container.GetInventory();
            Chests.Add(new Store(preview ? Copy(inventory) : inventory, container));
        }
    }

    public static bool IsDeathRunGear(ItemDrop.ItemData item)
    {
        return item.m_customData.ContainsKey(DeathRunKey);
    }

    public bool IsWorn(ItemDrop.ItemData item)
    {
        // Copies are not known to the player, so the preview reads the item's own flag instead.
        return Preview ? item.m_equipped : Player.IsItemEquiped(item);
    }

    public Store StoreFor(Container container)
    {
        return Chests.Find(c => c.Container == container);
    }

    /// <summary>The chest an item came from, by the stamp a run put on it; <c>null</c> otherwise.</summary>
    public Store SourceOf(ItemDrop.ItemData item)
    {
        // An id with no matching chest in this run gives null as well.
        return item.m_customData.TryGetValue(SourceKey, out string id) ? Chests.Find(c => c.Id == id) : null;
    }

    /// <summary>
    ///     Moves <paramref name="amount" /> of <paramref name="item" /> between two stores the
    ///     game's own way (<c>Inventory.AddItem</c>/<c>RemoveItem</c>). Stackable items top up
    ///     matching stacks first, those at <paramref name="preferred" /> before the rest; what is
    ///     left goes into empty cells, <paramref name="preferred" /> first and the cells in
    ///     <paramref name="avoid" /> last.
    /// </summary>
    /// <returns>How many actually moved.</returns>
    public int Transfer(Store from, Store to, ItemDrop.ItemData item, int amount,
        IList<Vector2i> preferred, ICollection<Vector2i> avoid, out ItemDrop.ItemData placed)
    {
        placed = null;
        // Asking for more than the stack holds is clamped, so zero or negative amounts return 0
        // here.
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || !from.Inv.ContainsItem(item))
        {
            return 0;
        }

        // Refuse outright, without having touched anything, if a chest can no longer be used.
        if (!Preview && ((!from.IsPlayer && !ChestRegistry.StillUsable(from.Container)) ||
                         (!to.IsPlayer && !ChestRegistry.StillUsable(to.Container))))
        {
            throw new KitbagSafetyException(
                "a chest stopped being usable mid-run (its owner changed or someone opened it)");
        }

        string name = Items.Prefab(item);
        // Counts are taken before the move for the balance check at the end.
        int fromBefore = Items.Count(from.Inv, name);
        int toBefore = Items.Count(to.Inv, name);

        // The grid position is kept now because the item may be removed before the journal line is
        // written.
        Vector2i origin = item.m_gridPos;
        int maxStack = item.m_shared.m_maxStackSize;

        // A single item going into a chest loses the tags a run put on it; they are put back
        // if it doesn't move after all.
        int moved = amount;
        string originSource = null, originDeathRun = null;
        // Only a single item moving into a chest is stripped, since it keeps its identity; stacks
        // merge and are not stamped.
        if (maxStack <= 1 && !to.IsPlayer)
        {
            if (item.m_customData.TryGetValue(SourceKey, out originSource))
            {
                item.m_customData.Remove(SourceKey);
            }

            if (item.m_customData.TryGetValue(DeathRunKey, out originDeathRun))
            {
                item.m_customData.Remove(DeathRunKey);
            }
        }

        if (maxStack > 1)
        {
            // How much arrived is read off the item's own stack after each AddItem.
            foreach (ItemDrop.ItemData stack in StacksToTopUp(to.Inv, item, preferred))
            {
                int before = item.m_stack;
                // Each top-up is capped at the room left in that stack, for example 7 into a stack
                // of 45 with a maximum of 50 gives 5.
                to.Inv.AddItem(item, Math.Min(moved, maxStack - stack.m_stack), stack.m_gridPos.x,
                    stack.m_gridPos.y, false);
                // What arrived is the drop in the source stack, so a partial add is counted
                // correctly.
                moved -= before - item.m_stack;
                placed = stack;
                if (moved <= 0)
                {
                    break;
                }
            }
        }

        while (moved > 0)
        {
            Vector2i slot = EmptySlot(to.Inv, preferred, avoid, to.Inv.TopFirst(item));
            // A full destination ends the loop, and whatever is left stays in the source.
            if (slot.x < 0)
            {
                break;
            }

            int before = item.m_stack;
            to.Inv.AddItem(item, Math.Min(moved, maxStack), slot.x, slot.y, false);
            int arrived = before - item.m_stack;
            // Without this a cell that takes nothing would loop forever.
            if (arrived <= 0)
            {
                break;
            }

            moved -= arrived;
            placed = to.Inv.GetItemAt(slot.x, slot.y);
            if (placed != null)
            {
                // A copy placed in a new cell must not count as worn there.
                placed.m_equipped = false;
            }
        }

        // For example, 20 asked for with 3 left over gives 17 moved.
        int done = amount - moved;

        if (maxStack <= 1)
        {
            // Nothing moved, so the tags stripped above are put back on the item that stayed.
            if (done == 0)
            {
                if (originSource != null)
                {
                    item.m_customData[SourceKey] = originSource;
                }

                if (originDeathRun != null)
                {
                    item.m_customData[DeathRunKey] = originDeathRun;
                }
            }
            else if (!from.IsPlayer && to.IsPlayer && placed != null)
            {
                placed.m_customData[SourceKey] = from.Id;
                if (DeathRun)
                {
                    placed.m_customData[DeathRunKey] = "1";
                }
                else
                {
                    placed.m_customData.Remove(DeathRunKey);
                }
            }
        }

        if (done > 0)
        {
            if (!from.IsPlayer)
            {
                Touched.Add(from.Container);
            }

            if (!to.IsPlayer)
            {
                Touched.Add(to.Container);
            }

            // An emptied stack is removed from the source, while a partial one only tells the
            // source that it changed.
            if (item.m_stack <= 0)
            {
                from.Inv.RemoveItem(item);
            }
            else
            {
                from.Inv.Changed(false, false);
            }
        }

        if (done > 0 && Journal != null)
        {
            // Slots on the player's side, counted from one.
            string arrived = placed != null && to.IsPlayer
                ? $" slot {placed.m_gridPos.x + 1},{placed.m_gridPos.y + 1}"
                : "";
            string departed = from.IsPlayer ? $" slot {origin.x + 1},{origin.y + 1}" : "";
            Journal.Line($"  move {name} x{done}: {from.Label}{departed} to {to.Label}{arrived}");
        }

        // Both sides must have changed by exactly what moved.
        int fromAfter = Items.Count(from.Inv, name);
        int toAfter = Items.Count(to.Inv, name);
        // Any mismatch, for example from a merge or a lost item, stops the run after the move
        // rather than letting it carry on.
        if (fromBefore - fromAfter != done || toAfter - toBefore != done)
        {
            throw new KitbagSafetyException(
                $"moving {done} {name} from {from.Label} to {to.Label} didn't add up: " +
                $"the source went from {fromBefore} to {fromAfter} and the destination from {toBefore} to {toAfter}");
        }

        return done;
    }

    /// <summary>
    ///     Equips for real on the player through the game, and in the preview works out, from
    ///     the item types, which of the worn items would have to come off.
    /// </summary>
    public bool Equip(ItemDrop.ItemData item)
    {
        if (!Preview)
        {
            return Player.EquipItem(item, true);
        }

        // Items with no equip slot cannot be worn in the preview.
        string slot = EquipSlot(item);
        if (slot == null)
        {
            return false;
        }

        foreach (ItemDrop.ItemData other in Me.Inv.GetAllItems())
        {
            // Taking something off here only imitates the game, which does its own unequipping for
            // real.
            if (other != item && other.m_equipped && Conflicts(slot, EquipSlot(other)))
            {
                other.m_equipped = false;
            }
        }

        item.m_equipped = true;
        return true;
    }

    public bool Unequip(ItemDrop.ItemData item)
    {
        if (Preview)
        {
            item.m_equipped = false;
            return true;
        }

        Player.UnequipItem(item, true);
        // Success is read back from the player, since the game may refuse to unequip.
        return !Player.IsItemEquiped(item);
    }

    /// <summary>What the two sides have between them, by name: the check.</summary>
    public Dictionary<string, int> Totals()
    {
        var totals = new Dictionary<string, int>();
        foreach (Store store in new[] { Me }.Concat(Chests))
        {
            foreach (ItemDrop.ItemData item in store.Inv.GetAllItems())
            {
                // Falls back to the shared name when there is no prefab name, so every item is
                // counted.
                string name = Items.Prefab(item) ?? item.m_shared.m_name;
                totals.TryGetValue(name, out int count);
                totals[name] = count + item.m_stack;
            }
        }

        return totals;
    }

    private static Inventory Copy(Inventory source)
    {
        var copy = new Inventory(source.m_name, null, source.GetWidth(), source.GetHeight());
        foreach (ItemDrop.ItemData item in source.GetAllItems())
        {
            // Clones are added straight into the list, so the copy holds the same cells without
            // going through AddItem.
            copy.m_inventory.Add(item.Clone());
        }

        return copy;
    }

    /// <summary>
    ///     The other stacks of <paramref name="item" />'s kind that still have room, those at
    ///     <paramref name="preferred" /> first.
    /// </summary>
    private static List<ItemDrop.ItemData> StacksToTopUp(Inventory inventory, ItemDrop.ItemData item,
        IList<Vector2i> preferred)
    {
        return inventory.GetAllItems()
            .Where(s => s != item && s.IsSameType(item) && s.m_stack < s.m_shared.m_maxStackSize)
            .OrderBy(s => preferred != null && preferred.Contains(s.m_gridPos) ? 0 : 1)
            .ToList();
    }

    /// <summary>
    ///     An empty cell: a free one from <paramref name="preferred" /> first, then row by row
    ///     from the top or the bottom, leaving the cells in <paramref name="avoid" /> until
    ///     nothing else is free; (-1, -1) when the inventory is full.
    /// </summary>
    private static Vector2i EmptySlot(Inventory inventory, IList<Vector2i> preferred, ICollection<Vector2i> avoid,
        bool topFirst)
    {
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();

        if (preferred != null)
        {
            foreach (Vector2i slot in preferred)
            {
                // Preferred cells outside the grid or already taken are skipped.
                if (slot.x >= 0 && slot.y >= 0 && slot.x < width && slot.y < height &&
                    inventory.GetItemAt(slot.x, slot.y) == null)
                {
                    return slot;
                }
            }
        }

        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < height; i++)
            {
                int row = topFirst ? i : height - 1 - i;
                for (int x = 0; x < width; x++)
                {
                    var slot = new Vector2i(x, row);
                    if (inventory.GetItemAt(x, row) != null)
                    {
                        continue;
                    }

                    // The first pass passes over avoided cells; the second takes any free cell.
                    if (pass == 1 || avoid == null || !avoid.Contains(slot))
                    {
                        return slot;
                    }
                }
            }

            // With nothing to avoid, the first pass has already seen every cell.
            if (avoid == null)
            {
                break;
            }
        }

        return new Vector2i(-1, -1);
    }

    private static string EquipSlot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
            case ItemDrop.ItemData.ItemType.Chest: return "chest";
            case ItemDrop.ItemData.ItemType.Legs: return "legs";
            case ItemDrop.ItemData.ItemType.Shoulder: return "shoulder";
            case ItemDrop.ItemData.ItemType.Utility: return "utility";
            case ItemDrop.ItemData.ItemType.Trinket: return "trinket";
            case ItemDrop.ItemData.ItemType.Ammo: return "ammo";
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return "right";
            case ItemDrop.ItemData.ItemType.Shield: return "left";
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return "both";
            default: return null;
        }
    }

    /// <summary>
    /// A slot that matches blocks, and so does anything held in both hands against any hand slot;
    /// right and left alone do not clash.
    /// </summary>
    private static bool Conflicts(string slot, string other)
    {
        if (slot == null || other == null)
        {
            return false;
        }

        if (slot == other)
        {
            return true;
        }

        bool hand1 = slot is "right" or "left" or "both";
        bool hand2 = other is "right" or "left" or "both";
        return hand1 && hand2 && (slot == "both" || other == "both");
    }
}
