using System;
using HarmonyLib;
using Jotunn.Utils;
using Kitbag.Ui;
using TMPro;
using UnityEngine;

namespace Kitbag.Patches
{
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                // Only containers that have a network object with a ZDO are registered.
                if (__instance.m_nview != null && __instance.m_nview.GetZDO() != null) ChestRegistry.Add(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't register a container: {e}"); }
        }
    }

    /// <summary>
    /// Hands the server's answer to a stack request to the chest handover first; the game's
    /// own handler runs only if the handover didn't take it.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
    internal static class StackResponsePatch
    {
        private static bool Prefix(Container __instance, bool granted)
        {
            // Any exception lets the game's handler run, so a reply is never lost.
            try { return !Handover.OnResponse(__instance, granted); }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't check a chest handover reply: {e}"); return true; }
        }
    }

    /// <summary>Adds the Kitbag buttons whenever the inventory is drawn.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryShowPatch
    {
        private static void Postfix()
        {
            try
            {
                InventoryButton.Ensure();
                DumpButton.Ensure();
            }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't add the Kitbag buttons: {e}"); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class InventoryHidePatch
    {
        private static void Postfix() => KitbagPanel.Close();
    }

    /// <summary>Shows or hides the Dump button when a container appears in the window.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class ContainerShownPatch
    {
        private static void Postfix(InventoryGui __instance) => DumpButton.UpdateFor(__instance.m_currentContainer);
    }

    /// <summary>
    /// While the loadout window is open, the game's click handlers stand down for a click
    /// that window has used, because such a click must only ever change the loadout.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class SelectItemPatch
    {
        /// <summary>
        /// A click on another grid while holding a loadout slot removes that slot instead of moving
        /// a real item.
        /// </summary>
        private static bool Prefix() => !LoadoutWindow.UsesClick();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class RightClickPatch
    {
        private static bool Prefix() => !LoadoutWindow.UsedClickThisFrame();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
    internal static class DropOutsidePatch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!LoadoutWindow.IsOpen) return true;
            // A dragged item is let go here instead of being dropped in the world.
            __instance.SetupDragItem(null, null, 1);
            return false;
        }
    }

    /// <summary>A death run starts when the grave is made and ends when it is looted.</summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    internal static class GraveCreatedPatch
    {
        private static void Postfix(TombStone __instance, long ownerUID)
        {
            try { DeathRun.OnGraveCreated(__instance, ownerUID); }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't start the death run: {e}"); }
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
    internal static class GraveLootedPatch
    {
        private static void Postfix(TombStone __instance)
        {
            try { DeathRun.OnGraveEmptied(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't end the death run: {e}"); }
        }
    }

    /// <summary>
    /// A grave emptied item by item ends the death run too: its owner finds the
    /// container not in use and holding nothing in <c>UpdateDespawn</c>.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.UpdateDespawn))]
    internal static class GraveEmptiedPatch
    {
        private static void Prefix(TombStone __instance)
        {
            try
            {
                var nview = __instance.m_nview;
                var container = __instance.m_container;
                // Only the grave's owner decides this, and only when the grave isn't in use and is
                // empty. The check runs every time UpdateDespawn is called, so OnGraveEmptied can
                // be called more than once.
                if (nview != null && nview.IsValid() && nview.IsOwner() && container != null && !container.IsInUse() && container.GetInventory().NrOfItems() == 0)
                    DeathRun.OnGraveEmptied(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't check a grave: {e}"); }
        }
    }

    /// <summary>Tells the death run when the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class SpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Other players spawning don't affect the local death run.
            if (__instance == Player.m_localPlayer) DeathRun.OnSpawned(__instance);
        }
    }

    /// <summary>Adds the kitbag commands once the game has built its own.</summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class TerminalInitPatch
    {
        private static void Postfix()
        {
            try { Commands.Register(); }
            catch (Exception e) { Plugin.Log.LogError($"Couldn't add the kitbag command: {e}"); }
        }
    }
}
