// Stand-in for the host: the game's items, their prefabs in ObjectDB and the localisation that
// names them. Not the game itself; plain rules only.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>A cell of an inventory grid: column x, row y, from 0.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object other) => other is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
}

/// <summary>The item prefabs, each a game object with an ItemDrop.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy,
            TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, Trinket,
        }

        /// <summary>What every copy of the item shares.</summary>
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public string m_crafterName = "";
        public long m_crafterID;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Copies that can share a stack.</summary>
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;

        public bool IsEquipable() => Player.EquipSlot(this) != null;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetWeight() => m_shared.m_weight * m_stack;
    }
}

/// <summary>Turns the tokens in a text ($item_wood) into their words.</summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_words[key] = value;

    public string Localize(string text) =>
        string.Join(" ", (text ?? "").Split(' ').Select(w => w.StartsWith("$") && m_words.TryGetValue(w.Substring(1), out string word) ? word : w));
}

/// <summary>Keeps a label in the player's language: on waking, its token becomes the word.</summary>
public class Localize : MonoBehaviour
{
    private string m_key;

    private void Awake()
    {
        var label = GetComponent<TMP_Text>();
        if (label == null) return;
        m_key ??= label.text;
        label.text = Localization.instance.Localize(m_key);
    }
}
