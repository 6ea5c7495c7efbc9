using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Kitbag.Ui;

/// <summary>
///     The button on the inventory's player panel that opens the loadout panel in its own
///     window. Shown only with Kitbag switched on.
/// </summary>
internal static class InventoryButton
{
    private const float Width = 100f;
    private const float Height = 32f;
    private static GameObject _button;

    public static void Ensure()
    {
        if (_button == null && InventoryGui.instance != null && InventoryGui.instance.m_player != null)
        {
            var pivot = new Vector2(1f, 1f);
            // The button is anchored to the top-right corner of the player panel.
            _button = GUIManager.Instance.CreateButton("Kitbag", InventoryGui.instance.m_player, pivot, pivot,
                new Vector2(58f, -16f), Width, Height);
            _button.name = "KitbagButton";
            _button.GetComponent<Button>().onClick.AddListener(KitbagPanel.Toggle);
        }

        if (_button != null)
        {
            // Runs every call, so switching Kitbag on or off shows or hides a button that already
            // exists.
            _button.SetActive(Plugin.Enabled.Value);
        }
    }
}
