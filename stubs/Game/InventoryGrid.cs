// Stand-in for the host: the game's inventory grid, one element per cell under its root, and
// the clicks on those cells. Not the game itself; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public class Element
    {
        public Vector2i Position;
        public GameObject m_go;
        public GameObject m_selected;
    }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<Element> m_elements = new List<Element>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    private Inventory m_inventory;

    // By default a dragged item lands on another only within one inventory, as a swap.
    public InventoryGrid() => CanDropDragOntoItem = item => InventoryGui.instance.m_dragInventory == m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the inventory: one element per cell, which the clicks go to.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight() || m_elements.Any(e => e.m_go == null)) Build(inventory);
    }

    /// <summary>Scrolls back to the top.</summary>
    public void ResetView() => m_gridRoot.anchoredPosition = Vector2.zero;

    /// <summary>A click on a cell, the left button or the right.</summary>
    public void Click(Vector2i pos, bool right = false)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (right)
        {
            m_onRightClick?.Invoke(this, item, pos);
            return;
        }
        if (item != null && InventoryGui.instance.m_dragItem != null && !CanDropDragOntoItem(item)) return;
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, item, pos, mod);
    }

    private void Build(Inventory inventory)
    {
        for (int i = m_gridRoot.childCount - 1; i >= 0; i--) Destroy(m_gridRoot.GetChild(i).gameObject);
        m_elements.Clear();
        var topLeft = new Vector2(0f, 1f);
        for (int y = 0; y < inventory.GetHeight(); y++)
        for (int x = 0; x < inventory.GetWidth(); x++)
        {
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(m_gridRoot, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = topLeft;
            rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
            rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
            m_elements.Add(new Element
            {
                Position = new Vector2i(x, y),
                m_go = go,
                m_selected = Selected(go),
            });
        }
    }

    // The highlight of a selected cell, off until something selects it.
    private static GameObject Selected(GameObject element)
    {
        var selected = new GameObject("selected", typeof(RectTransform));
        selected.transform.SetParent(element.transform, false);
        selected.SetActive(false);
        return selected;
    }
}
