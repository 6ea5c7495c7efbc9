// Stand-in for the host: the game's chests and the pieces around them (the builder, wards,
// carts, ships and graves), with their plain rules. Not the game itself.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;
    public Piece m_piece;
    public Vagon m_wagon;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_wagon = GetComponentInParent<Vagon>();
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>A private chest opens only for the one who built it.</summary>
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID;

    public bool IsInUse() => m_inUse;

    /// <summary>Marks it open on the game that runs this; that game tells the others when it owns the chest.</summary>
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Reads the contents from the ZDO, as the owner last saved them.</summary>
    public void Load()
    {
        m_inventory.m_inventory = m_nview.GetZDO().m_items.Select(i => i.Clone()).ToList();
        m_inventory.UpdateTotalWeight();
    }

    /// <summary>Moves what the player carries of the items this chest holds into it.</summary>
    public void StackAll(Player player)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
        {
            if (player.IsItemEquiped(item) || !m_inventory.GetAllItems().Any(i => i.IsSameType(item))) continue;
            int before = item.m_stack;
            m_inventory.AddItem(item);
            moved += before - item.m_stack;
            if (item.m_stack == 0) player.GetInventory().RemoveItem(item);
        }
        player.GetInventory().Changed();
        player.Message(MessageHud.MessageType.Center, $"Stacked {moved} items");
    }

    // Runs on the owner's game: refused while someone there has it open, else the asker owns it now.
    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse();
        if (granted)
        {
            Save();
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) StackAll(Player.m_localPlayer);
    }

    private void Save() => m_nview.GetZDO().m_items = m_inventory.GetAllItems().Select(i => i.Clone()).ToList();

    private void OnContainerChanged()
    {
        if (m_nview.IsOwner()) Save();
    }
}

public class Piece : MonoBehaviour
{
    private long m_creator;

    public long GetCreator() => m_creator;

    public void SetCreator(long uid) => m_creator = uid;
}

/// <summary>A ward: within its radius only its builder may open things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> All = new List<PrivateArea>();

    public float m_radius = 32f;

    private void Awake() => All.Add(this);

    private void OnDestroy() => All.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        All.All(w => Vector3.Distance(w.transform.position, point) > w.m_radius + radius || w.HaveLocalAccess());

    private bool HaveLocalAccess()
    {
        var piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
    }
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public Container m_container;
    private string m_ownerName;
    private long m_owner;
    private float m_nextCheck;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        m_nextCheck = Time.time + 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
        name = $"Grave of {ownerName}";
    }

    /// <summary>Called when its owner took everything at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAllSuccess()
    {
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_owner)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"{m_ownerName} recovered their grave");
    }

    // Checked once a second.
    private void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck += 1f;
        UpdateDespawn();
    }

    /// <summary>An empty grave that nobody has open crumbles away on its owner's game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDespawn()
    {
        if (m_nview.IsOwner() && !m_container.IsInUse() && m_container.GetInventory().NrOfItems() == 0) Destroy(gameObject);
    }
}
