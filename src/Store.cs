using UnityEngine;

namespace Kitbag;

/// <summary>
///     Where an item is stored, as far as Kitbag is concerned: the player's own inventory
///     has <see cref="Container" /> unset, a chest has it set.
/// </summary>
internal sealed class Store
{
    public readonly Container Container;
    public readonly string Id;
    public readonly Inventory Inv;

    public Store(Inventory inventory, Container container)
    {
        Inv = inventory;
        Container = container;
        // The player's own store has an empty id, so it never matches a stamp put on an item taken
        // from a chest.
        Id = container == null ? "" : container.m_nview.GetZDO().m_uid.ToString();
    }

    /// <summary>
    /// Only the inventory has no container.
    /// </summary>
    public bool IsPlayer => Container == null;

    /// <summary>What the journal calls out places by -- the chest's name and where it is.</summary>
    public string Label
    {
        get
        {
            if (IsPlayer)
            {
                return "inventory";
            }

            Vector3 at = Container.transform.position;
            // The clone suffix is stripped so that the label shows the prefab's own name.
            return $"{Container.gameObject.name.Replace("(Clone)", "")} {Container.m_nview.GetZDO().m_uid} at " +
                   $"({at.x:0}, {at.y:0}, {at.z:0})";
        }
    }
}
