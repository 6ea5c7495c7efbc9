/*
 * BepInEx entry point for Kitbag. Awake binds the settings in three numbered sections and applies
 * the Harmony patches. Update runs every frame: it first updates the panel and loadout window,
 * then starts a restock run on the local player when the key goes down and no text field or menu
 * has focus. OnDestroy removes the patches again.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Kitbag
{
    /// <summary>
    /// Jotunn is required. NotEnforced tells Jotunn not to demand the mod on the other side of a
    /// connection, and the plugin loads only in valheim.exe.
    /// </summary>
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("valheim.exe")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static, so other classes can log and reach the plugin without a reference to it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Gates the restock key here; the setting's own text lists what else it covers.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<bool> Preview;
        internal static ConfigEntry<bool> AutoEquip;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> MixedChests;
        internal static ConfigEntry<string> NeverPutAway;
        internal static ConfigEntry<int> MessageLines;
        internal static ConfigEntry<bool> LogReports;

        // Section names sort alphabetically in the config file and in Configuration Manager, hence the numbers.
        private const string GeneralSection = "1 - General";
        private const string ChestsSection = "2 - Chests";
        private const string ReportSection = "3 - Report";

        /// <summary>
        /// Keyed by the plugin GUID, so UnpatchSelf removes only this plugin's patches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModInfo.Guid);

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Saving per bind is switched off so the config file is written once, after every
            // entry exists; switching it back on lets later changes, such as edits in
            // Configuration Manager, save straight away.
            Config.SaveOnConfigSet = false;
            Enabled = Config.Bind(GeneralSection, "Enabled", true, "Turn Kitbag on or off: the key, the Kitbag and Dump extras buttons, the chat commands and starting death runs.");
            Key = Config.Bind(GeneralSection, "Key", KeyCode.O, "Puts away what your active loadout doesn't need, refills what's missing from nearby chests and puts each item in its slot.");
            Preview = Config.Bind(GeneralSection, "Preview", false, "While on, the key and Dump extras work out what they would do and show the report, but move nothing.");
            AutoEquip = Config.Bind(GeneralSection, "AutoEquip", false,
                "Also put on what your loadout wears (the items marked worn in its file) at the end of each run. Off: Kitbag fetches and arranges that gear but never changes what you're wearing.");
            // BepInEx clamps this to 1 to 2000 meters.
            Range = Config.Bind(ChestsSection, "Range", 100f,
                new ConfigDescription("How far away a chest can be, in meters, and still be used. Only chests you or another player built count; carts, ships and graves never do.",
                    new AcceptableValueRange<float>(1f, 2000f)));
            MixedChests = Config.Bind(ChestsSection, "MixedChests", true,
                "Items are put away into chests that already hold them, the ones holding nothing but that item (like a box of wood) first. On: chests that hold it among other things come next. Off: only chests that hold nothing else.");
            NeverPutAway = Config.Bind(ChestsSection, "NeverPutAway", "",
                "Comma-separated item IDs (the names the spawn command uses) that are never put away, even when they're not in your loadout. * is a wildcard: Trophy* keeps every trophy.");
            // Clamped to 0 to 20; at 0 the report appears only in the journal.
            MessageLines = Config.Bind(ReportSection, "MessageLines", 6,
                new ConfigDescription("How many lines of the report (what's missing, what had no room and what had no chest) show at the top left of the screen. The full report is always in the journal file, BepInEx/config/Kitbag/<character>.journal.txt.",
                    new AcceptableValueRange<int>(0, 20)));
            LogReports = Config.Bind(ReportSection, "LogReports", false, "Also write each report to BepInEx/LogOutput.log. Leave off unless you're reporting a problem.");
            Config.Save();
            Config.SaveOnConfigSet = true;

            // Applies every Harmony patch class in this assembly.
            _harmony.PatchAll();
            Logger.LogInfo($"{ModInfo.Name} {ModInfo.Version} loaded");
        }

        private void Update()
        {
            // Runs before the Enabled and key checks, so the UI keeps updating when Kitbag is off
            // or the key is not pressed.
            Ui.KitbagPanel.Update();
            Ui.LoadoutWindow.Update();
            // GetKeyDown is true only on the frame the key goes down, so holding the key starts
            // one run.
            if (!Enabled.Value || !ZInput.GetKeyDown(Key.Value, false)) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            // The key is ignored while typing in the console, chat, a sign or a map pin, or while
            // a menu or trader is open, so typing its letter starts no run.
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Minimap.InTextInput()) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // With Preview on, the run works everything out and reports it but moves nothing.
            Restocker.Run(player, Preview.Value);
        }

        private void OnDestroy()
        {
            // Removes the patches applied in Awake.
            _harmony.UnpatchSelf();
        }
    }
}
