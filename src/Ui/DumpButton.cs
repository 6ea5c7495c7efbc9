using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Kitbag.Ui;

/// <summary>
///     A "Dump extras" button in a box beside the chest's own Stack all button, which runs
///     Restocker's dump for the open chest. Shown only with Kitbag switched on, and only for
///     a chest, not a tombstone.
/// </summary>
internal static class DumpButton
{
    public const string Name = "KitbagDump";

    /// <summary>How far the box sits either side of the native Stack all button.</summary>
    private const float Padding = 8f;

    /// <summary>Horizontal gap between the chest panel and the box.</summary>
    private const float Gap = 6f;

    /// <summary>The box around the button, built once.</summary>
    private static GameObject _box;

    private static Container _shownFor;
    private static bool _shownEnabled;

    public static void Ensure()
    {
        InventoryGui gui = InventoryGui.instance;
        // It is built once, and only after the game panel and Jotunn's manager exist.
        if (_box != null || gui == null || gui.m_container == null || gui.m_stackAllButton == null ||
            GUIManager.Instance == null)
        {
            return;
        }

        // Parent it to the chest's own panel, so it shows and hides along with it.
        RectTransform panel = gui.m_container;
        var native = (RectTransform)gui.m_stackAllButton.transform;
        Vector2 size = native.rect.size;
        _box = GUIManager.Instance.CreateWoodpanel(panel, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), Vector2.zero, size.x + 2 * Padding, size.y + 2 * Padding, false);
        _box.name = Name;

        var box = (RectTransform)_box.transform;
        box.pivot = new Vector2(0f, 0.5f);
        // The box is lined up with the native button when that button sits directly in the panel,
        // and otherwise with the top of the panel.
        float y = native.parent == panel
            ? RowCenterY(native)
            : panel.rect.yMax - size.y / 2f - Padding;
        // The pivot sits at the left edge, so the box starts a gap beyond the panel's right edge.
        box.localPosition = new Vector3(panel.rect.xMax + Gap, y, 0f);

        GameObject source = gui.m_stackAllButton.gameObject;
        // The native button is cloned so that it looks the same as the game's own.
        GameObject button = Object.Instantiate(source, box);
        button.name = "Button";
        var rect = (RectTransform)button.transform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = Vector3.one;

        Button component = button.GetComponent<Button>();
        // The click handlers are replaced, so the cloned Stack all action is not run as well.
        component.onClick = new Button.ButtonClickedEvent();
        component.onClick.AddListener(OnClick);
        foreach (Localize localize in button.GetComponentsInChildren<Localize>(true))
        {
            // Localize components are removed so they do not overwrite the new label text.
            Object.DestroyImmediate(localize);
        }

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = "Dump extras";
        }
    }

    /// <summary>Shows it for a live chest with Kitbag on; hides it otherwise (tombstones, the player's own inventory).</summary>
    public static void UpdateFor(Container container)
    {
        bool enabled = Plugin.Enabled.Value;
        // The visibility is set only when the chest or the enabled setting changes.
        if (_box == null || (container == _shownFor && enabled == _shownEnabled))
        {
            return;
        }

        _shownFor = container;
        _shownEnabled = enabled;
        _box.SetActive(enabled && container != null && container.GetComponent<TombStone>() == null);
    }

    /// <summary>The vertical centre of a button, in its parent's coordinates.</summary>
    private static float RowCenterY(RectTransform rect)
    {
        // The rect's centre offset is scaled, so the result holds when the pivot is not centred.
        return rect.localPosition.y + rect.rect.center.y * rect.localScale.y;
    }

    private static void OnClick()
    {
        InventoryGui gui = InventoryGui.instance;
        Player player = Player.m_localPlayer;
        if (gui == null || player == null || gui.m_currentContainer == null || player.IsTeleporting())
        {
            return;
        }

        // Any item being dragged is dropped before the dump, so it is not held in the cursor while
        // items move.
        gui.SetupDragItem(null, null, 1);
        Restocker.Dump(player, gui.m_currentContainer);
    }
}
