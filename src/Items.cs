using System;
using System.Collections.Generic;
using System.Linq;

namespace Kitbag
{
    // ItemData.m_shared is the item definition, not a copy. An item without a
    // drop prefab can't go in a loadout.
    internal static class Items
    {
        public static string Prefab(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null ? item.m_dropPrefab.name : null;

        // Equipment is max stack 1.
        public static bool IsGear(ItemDrop.ItemData.SharedData shared) => shared.m_maxStackSize <= 1;

        public static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            if (ObjectDB.instance == null) return null;
            var obj = ObjectDB.instance.GetItemPrefab(prefab);
            return obj != null && obj.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Falls back to the prefab name when the item isn't in ObjectDB.
        /// </summary>
        public static string Name(string prefab) => Shared(prefab) is { } shared ? Localization.instance.Localize(shared.m_name) : prefab;

        public static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

        // The name with level, style and crafter where they apply.
        public static string Describe(ItemDrop.ItemData item)
        {
            var notes = new List<string>();
            // Level and style are only shown for items that have more than one of either.
            if (item.m_shared.m_maxQuality > 1) notes.Add($"level {item.m_quality}");
            if (item.m_shared.m_variants > 1) notes.Add($"style {item.m_variant}");
            if (!string.IsNullOrEmpty(item.m_crafterName)) notes.Add("by " + item.m_crafterName);
            return notes.Count > 0 ? $"{Name(item)} ({string.Join(", ", notes)})" : Name(item);
        }

        public static int Count(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Where(i => Prefab(i) == prefab).Sum(i => i.m_stack);

        // A slot with no requirements matches everything.
        public static bool Matches(LoadoutSlot slot, ItemDrop.ItemData item)
        {
            // Quality is a minimum: a higher-level copy still matches, a lower one doesn't.
            if (slot.Quality > 0 && item.m_quality < slot.Quality) return false;
            if (slot.Style >= 0 && item.m_variant != slot.Style) return false;
            if (slot.Crafter.Length > 0 && !string.Equals(item.m_crafterName, slot.Crafter, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Which copy to take first: one matching the slot beats a higher level
        // or less worn copy that doesn't match it.
        public static int Compare(LoadoutSlot slot, ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // bool CompareTo orders false before true, so a positive result means a is the better
            // pick; callers sorting ascending get the best copy last.
            var m = Matches(slot, a).CompareTo(Matches(slot, b));
            if (m != 0) return m;
            var q = a.m_quality.CompareTo(b.m_quality);
            // Ties go to higher quality, then higher durability.
            return q != 0 ? q : a.m_durability.CompareTo(b.m_durability);
        }
    }
}
