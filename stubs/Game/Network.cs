// Stand-in for the host: the game's network. Every networked object has a ZDO with an owner,
// this game's peer or another's. Remote calls wait for the next frame and then run on the
// owner's side, so a chest that another player's game controls answers as that game would.
// Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetHashCode();
}

/// <summary>An object's shared data: its id, its owner and its values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public long GetOwner() => m_owner;

    public void SetOwner(long owner) => m_owner = owner;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZNet.instance.GetUID();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // A new object belongs to this game until it is handed on.
    private void Awake() => m_zdo = ZNet.instance.CreateZDO();

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && !m_destroyed;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;

    /// <summary>Calls the function on the owner's side, from the next frame.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    /// <summary>Calls the function on one peer's side, from the next frame.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters) => ZNet.instance.Send(this, target, method, parameters);

    internal void Receive(long sender, string method, object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Delegate function))
            function.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

/// <summary>The session: this game's peer id, the world, and the calls on their way.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public World m_world;
    public long m_uid;
    private uint m_nextId;
    private long m_running;
    private readonly List<(ZNetView view, long sender, long target, string method, object[] parameters)> m_calls =
        new List<(ZNetView, long, long, string, object[])>();

    private void Awake() => instance = this;

    /// <summary>The peer id of the game whose code runs: this game's own, or, while a call runs on another game's side, that game's.</summary>
    public long GetUID() => m_running != 0L ? m_running : m_uid;

    public World GetWorld() => m_world;

    public string GetWorldName() => m_world?.m_name;

    public long GetWorldUID() => m_world?.m_uid ?? 0L;

    internal ZDO CreateZDO() => new ZDO(new ZDOID(m_uid, ++m_nextId), m_uid);

    internal void Send(ZNetView view, long target, string method, object[] parameters) =>
        m_calls.Add((view, GetUID(), target, method, parameters));

    // The calls sent before this frame arrive now; each runs as the peer it was sent to.
    private void Update()
    {
        var arrived = m_calls.ToList();
        m_calls.Clear();
        foreach (var call in arrived)
        {
            m_running = call.target;
            try { call.view.Receive(call.sender, call.method, call.parameters); }
            finally { m_running = 0L; }
        }
    }
}
