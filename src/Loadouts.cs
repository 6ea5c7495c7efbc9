using System.Collections.Generic;
using UnityEngine;

namespace Kitbag
{
    // One inventory slot of a loadout: where it goes, which item, how many,
    // whether it is worn, and what a matching copy must have.
    internal sealed class LoadoutSlot
    {
        /// <summary>
        /// Zero-based column and row; row 0 is the hotbar.
        /// </summary>
        public Vector2i Pos;
        public string Prefab;
        public int Amount = 1;
        public bool Worn;
        /// <summary>
        /// Style -1 and Quality 0 mean any; an empty Crafter means any crafter.
        /// </summary>
        public int Quality;
        public int Style = -1;
        public string Crafter = "";
    }

    internal sealed class Loadout
    {
        public string Name;
        public readonly List<LoadoutSlot> Slots = new List<LoadoutSlot>();
    }
}
