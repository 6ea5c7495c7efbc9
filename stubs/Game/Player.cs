// Stand-in for the host: the game's player with the game's equipping rules, its death and
// respawn, the game with its player profile, and the world. Not the game itself.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private readonly Dictionary<string, ItemDrop.ItemData> m_worn = new Dictionary<string, ItemDrop.ItemData>();
    private bool m_dead;
    public bool m_teleporting;

    public Player() => m_inventory.m_onChanged = TakeOffWhatIsGone;

    public Inventory GetInventory() => m_inventory;

    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();

    public bool IsDead() => m_dead;

    public bool IsTeleporting() => m_teleporting;

    public bool IsItemEquiped(ItemDrop.ItemData item) => m_worn.ContainsValue(item);

    /// <summary>
    /// Puts the item on in its slot: one helmet, chest, legs, shoulder, utility, trinket and
    /// ammo; a hand, or both for a bow or a two-handed weapon. What was in the way comes off.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        string slot = EquipSlot(item);
        if (slot == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        var clash = slot == "both" ? new[] { "right", "left", "both" } : slot == "right" || slot == "left" ? new[] { slot, "both" } : new[] { slot };
        foreach (string taken in clash)
            if (m_worn.TryGetValue(taken, out ItemDrop.ItemData other)) UnequipItem(other, triggerEquipEffects);
        m_worn[slot] = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        foreach (string slot in m_worn.Where(w => w.Value == item).Select(w => w.Key).ToList()) m_worn.Remove(slot);
        if (item != null) item.m_equipped = false;
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>Dies where it stands: a grave with all that is carried is made here.</summary>
    public void Die()
    {
        m_dead = true;
        var grave = new GameObject("Player_tombstone", typeof(ZNetView));
        grave.SetActive(false);
        grave.transform.position = transform.position;
        var container = grave.AddComponent<Container>();
        container.m_name = "$piece_tombstone";
        container.m_width = m_inventory.GetWidth();
        container.m_height = m_inventory.GetHeight();
        grave.AddComponent<TombStone>();
        grave.SetActive(true);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            UnequipItem(item);
            container.GetInventory().AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
            m_inventory.RemoveItem(item);
        }
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        grave.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
    }

    /// <summary>Comes back to life, empty-handed.</summary>
    public void Respawn()
    {
        m_dead = false;
        OnSpawned();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Message(MessageHud.MessageType.Center, "You wake up");

    /// <summary>Which of the player's slots an item goes in; null for what can't be worn.</summary>
    internal static string EquipSlot(ItemDrop.ItemData item)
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

    // What leaves the inventory comes off.
    private void TakeOffWhatIsGone()
    {
        foreach (ItemDrop.ItemData item in m_worn.Values.Where(i => !m_inventory.ContainsItem(i)).ToList()) UnequipItem(item);
    }
}

public class PlayerProfile
{
    private readonly string m_filename;
    private readonly string m_playerName;
    private readonly long m_playerID;

    public PlayerProfile(string filename, string playerName, long playerID)
    {
        m_filename = filename;
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public string GetFilename() => m_filename;

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class World
{
    public string m_name;
    public long m_uid;
}
