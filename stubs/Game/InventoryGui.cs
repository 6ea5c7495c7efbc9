// Stand-in for the host: the game's inventory screen. A player panel with the player's grid and
// a chest panel with the chest's name, weight, Take all, Stack all and grid; picking items up,
// putting them down, equipping and dropping them. Not the game itself; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_dragItemPrefab;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    private GameObject m_root;

    // Builds the screen the way the game's prefab has it.
    private void Awake()
    {
        instance = this;
        var rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        m_root = Panel("root", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        var topLeft = new Vector2(0f, 1f);
        m_player = Panel("Player", m_root.transform, topLeft, topLeft, new Vector2(200f, -100f), new Vector2(600f, 400f));
        m_player.gameObject.AddComponent<Image>();
        m_playerGrid = Grid(m_player, -100f);
        m_container = Panel("Container", m_root.transform, topLeft, topLeft, new Vector2(200f, -540f), new Vector2(600f, 400f));
        m_container.gameObject.AddComponent<Image>();
        m_containerName = Panel("Name", m_container, topLeft, topLeft, new Vector2(20f, -20f), new Vector2(300f, 30f)).gameObject.AddComponent<TMP_Text>();
        m_containerWeight = Panel("Weight", m_container, topLeft, topLeft, new Vector2(480f, -20f), new Vector2(100f, 30f)).gameObject.AddComponent<TMP_Text>();
        m_takeAllButton = AddButton("TakeAll", "$inventory_takeall", new Vector2(20f, -60f), OnTakeAll);
        m_stackAllButton = AddButton("StackAll", "$inventory_stackall", new Vector2(180f, -60f), OnStackAll);
        m_containerGrid = Grid(m_container, -100f);
        m_container.gameObject.SetActive(false);
        m_root.SetActive(false);

        m_dragItemPrefab = new GameObject("InventoryDragItem", typeof(RectTransform));
        m_dragItemPrefab.SetActive(false);
        Panel("icon", m_dragItemPrefab.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        Panel("name", m_dragItemPrefab.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(64f, 20f)).gameObject.AddComponent<TMP_Text>();
        Panel("amount", m_dragItemPrefab.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(64f, 20f)).gameObject.AddComponent<TMP_Text>();
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_root.SetActive(true);
        if (container != m_currentContainer) CloseContainer();
        m_currentContainer = container;
        // A chest another game controls is in use on that game, not on this one.
        if (container != null && container.m_nview.IsOwner()) container.SetInUse(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_root.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null && m_currentContainer.m_nview.IsOwner()) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        if (!GUIManager.InputBlocked && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab)))
        {
            Hide();
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        if (m_dragGo == null) return;
        m_dragGo.transform.position = ZInput.pointerPosition;
        // This stub only removes the whole item and prints a message. The game's drop goes through
        // Player.DropItem with the dragged amount and leaves the item lying in the world.
        if (ZInput.GetMouseButtonDown(0) && !OverPanel()) OnDropOutside();
    }

    /// <summary>Shows the open chest, if there is one, each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
        m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
        m_containerGrid.UpdateInventory(inventory, player, m_dragItem);
    }

    /// <summary>Picks up, puts down in an empty cell of either grid, or swaps within one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // mod is ignored here, and a drop onto an occupied cell neither stacks nor swaps across
        // grids. In the game, Split and Move modifiers split a stack or move it to the other
        // inventory, and dropping onto a like item stacks onto it.
        Inventory inventory = grid.GetInventory();
        if (m_dragItem == null || !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(item, inventory, item?.m_stack ?? 1);
            return;
        }
        if (item == null && inventory == m_dragInventory) m_dragItem.m_gridPos = pos;
        else if (item == null)
        {
            Player.m_localPlayer.UnequipItem(m_dragItem);
            inventory.AddItem(m_dragItem, m_dragAmount, pos.x, pos.y);
            if (m_dragItem.m_stack <= 0) m_dragInventory.RemoveItem(m_dragItem);
            else m_dragInventory.Changed();
        }
        else if (inventory == m_dragInventory && item != m_dragItem)
        {
            item.m_gridPos = m_dragItem.m_gridPos;
            m_dragItem.m_gridPos = pos;
        }
        else if (item != m_dragItem) return;
        inventory.Changed();
        SetupDragItem(null, null, 1);
    }

    /// <summary>Right-clicking an item of the player's puts it on or takes it off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        // This stub only toggles equipping. In the game, a right-click on the player's item uses
        // it through Player.UseItem, which also eats food.
        if (item == null || grid.GetInventory() != player.GetInventory()) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    /// <summary>A click outside the panels while dragging drops the item out of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem != null && m_dragInventory.ContainsItem(m_dragItem))
        {
            Player.m_localPlayer.UnequipItem(m_dragItem);
            m_dragInventory.RemoveItem(m_dragItem);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Dropped {Localization.instance.Localize(m_dragItem.m_shared.m_name)}");
        }
        SetupDragItem(null, null, 1);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform);
        m_dragGo.SetActive(true);
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
        m_dragGo.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(item.m_shared.m_name);
        m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = amount > 1 ? amount.ToString() : "";
    }

    // Moves everything from the chest to the player; a grave taken whole is told so.
    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            player.GetInventory().AddItem(item);
            if (item.m_stack == 0) from.RemoveItem(item);
        }
        from.Changed();
        if (from.NrOfItems() == 0 && m_currentContainer.GetComponent<TombStone>() is TombStone grave && grave != null) grave.OnTakeAllSuccess();
    }

    // Stacks into a chest this game owns at once; another game's chest is asked for first.
    private void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        if (m_currentContainer.m_nview.IsOwner()) m_currentContainer.StackAll(player);
        else m_currentContainer.m_nview.InvokeRPC("RPC_RequestStack", player.GetPlayerID());
    }

    // Whether the pointer is over one of the screen's panels or anything else that catches clicks.
    private bool OverPanel() =>
        m_root.GetComponentsInChildren<Image>().Any(i => i.transform is RectTransform r && RectTransformUtility.RectangleContainsScreenPoint(r, ZInput.pointerPosition));

    private static RectTransform Panel(string name, Transform parent, Vector2 anchor, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        var rect = (RectTransform)obj.transform;
        rect.anchorMin = anchor;
        rect.anchorMax = anchorMax;
        rect.pivot = anchor == anchorMax ? anchor : new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private Button AddButton(string name, string label, Vector2 position, Action onClick)
    {
        var topLeft = new Vector2(0f, 1f);
        var button = Panel(name, m_container, topLeft, topLeft, position, new Vector2(150f, 32f)).gameObject.AddComponent<Button>();
        button.gameObject.AddComponent<Image>();
        button.onClick.AddListener(() => onClick());
        var text = Panel("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        text.AddComponent<TMP_Text>().text = label;
        text.AddComponent<Localize>();
        return button;
    }

    private InventoryGrid Grid(RectTransform panel, float top)
    {
        var topLeft = new Vector2(0f, 1f);
        RectTransform rect = Panel("Grid", panel, topLeft, topLeft, new Vector2(20f, top), new Vector2(560f, 280f));
        Panel("Root", rect, topLeft, topLeft, Vector2.zero, new Vector2(560f, 280f));
        var grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)rect.Find("Root");
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }
}
