/*
 * Registers one kitbag console command and routes its first argument to a handler. The read-only
 * handlers only print, while the handlers that change the current LoadoutBook write it through
 * SaveOrSay, which prints any write error and holds back their success message. Run checks the
 * Enabled setting first and answers help without a world. The other subcommands need a local
 * player and a loaded book. The run and test subcommands hand off to Restocker, and test always
 * passes preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kitbag
{
    // Console access to loadouts. The panel is the better way to build one,
    // but you're here, so.
    internal static class Commands
    {
        /// <summary>
        /// Keeps a second Register call from creating a second console command.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// The console offers these as completions for the first argument, so each one needs a case
        /// in Run's switch.
        /// </summary>
        private static readonly List<string> Subcommands = new List<string>
        {
            "help", "list", "save", "use", "show", "delete", "run", "test", "reload",
        };

        public static void Register()
        {
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand(
                "kitbag",
                "Kitbag loadouts. kitbag help lists what it can do.",
                Run,
                optionsFetcher: () => Subcommands);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var output = args.Context;

            if (!Plugin.Enabled.Value)
            {
                output.AddString("Kitbag is turned off in its settings.");
                return;
            }

            // args[0] is the command word itself, so with nothing after it the subcommand falls
            // back to help. Lowercasing makes SAVE and save the same.
            var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
            // The words after the subcommand are joined back with single spaces, so kitbag save My
            // Kit names the loadout My Kit. An empty rest is what the handlers treat as a missing
            // name.
            var rest = string.Join(" ", args.Args.Skip(2)).Trim();

            // Help is answered before the player check so it also works outside a world.
            if (sub == "help") { Help(output); return; }

            var player = Player.m_localPlayer;
            var book = LoadoutStore.Current;
            if (player == null || book == null)
            {
                output.AddString("Kitbag: load into a world first.");
                return;
            }

            switch (sub)
            {
                case "list":  List(output, book); break;
                case "save":  Save(output, player, book, rest); break;
                case "use":   Use(output, book, rest); break;
                case "show":  Show(output, book, rest); break;
                case "delete": Delete(output, book, rest); break;
                // run follows the Preview setting, while test passes true so it only reports.
                case "run":   Restocker.Run(player, Plugin.Preview.Value); break;
                case "test":  Restocker.Run(player, true); break;
                case "reload": Reload(output); break;
                default:
                    output.AddString($"Kitbag doesn't know \"{sub}\". Try kitbag help.");
                    break;
            }
        }

        private static void Help(Terminal output)
        {
            output.AddString("Kitbag commands. In chat, put a / in front: /kitbag save Main");
            output.AddString("  kitbag list: your loadouts; * marks the active one");
            output.AddString("  kitbag save <name>: save your inventory as it is now as a loadout, replacing one with that name");
            output.AddString("  kitbag use <name>: make a loadout the active one");
            output.AddString("  kitbag show [name]: list a loadout's slots (the active one if you leave out the name)");
            output.AddString("  kitbag delete <name>: delete a loadout");
            output.AddString($"  kitbag run: the same as pressing {Plugin.Key.Value}");
            output.AddString("  kitbag test: a preview run, which reports but moves nothing");
            output.AddString("  kitbag reload: read the loadout file again after editing it");
            if (Plugin.Preview.Value) output.AddString("The Preview setting is on, so runs only report. Turn it off in the config to move items.");
            output.AddString("Loadouts are in " + LoadoutStore.Folder + ".");
        }

        private static void List(Terminal output, LoadoutBook book)
        {
            if (book.Loadouts.Count == 0)
            {
                output.AddString("No loadouts yet. kitbag save <name> saves your inventory as one.");
                return;
            }
            foreach (var loadout in book.Loadouts)
            {
                // This is a reference comparison against ActiveLoadout, which finds the first
                // loadout whose name matches Active ignoring case, so at most one line gets the
                // star.
                var mark = ReferenceEquals(loadout, book.ActiveLoadout) ? "*" : " ";
                output.AddString($"{mark} {loadout.Name}: {loadout.Slots.Count} slots, {loadout.Slots.Count(s => s.Worn)} worn");
            }
        }

        private static void Save(Terminal output, Player player, LoadoutBook book, string name)
        {
            if (name.Length == 0) { output.AddString("Name the loadout: kitbag save <name>"); return; }

            // Capture builds the new loadout from the inventory as it is now and counts the items
            // it had to leave out in skipped.
            var loadout = LoadoutStore.Capture(player, name, out var skipped);

            // Find ignores case, so kitbag save main replaces an existing Main.
            var existing = book.Find(name);
            if (existing != null)
            {
                // Saving over the active one keeps it active.
                if (book.Active == existing.Name) book.Active = loadout.Name;
                // Replacing in place keeps the loadout at the same position in the order that list
                // prints.
                book.Loadouts[book.Loadouts.IndexOf(existing)] = loadout;
            }
            else book.Loadouts.Add(loadout);

            // With no active loadout, the one just saved becomes active.
            if (book.ActiveLoadout == null) book.Active = loadout.Name;

            // On a failed write the in-memory book has already changed, but no success line is
            // printed.
            if (!SaveOrSay(output)) return;

            // For example, with Main active, saving Tools leaves Main active and the message
            // points to kitbag use Tools.
            var active = ReferenceEquals(book.ActiveLoadout, loadout) ? "It's the active loadout." : $"The active loadout is still {book.Active}; kitbag use {loadout.Name} switches.";
            output.AddString($"{(existing != null ? "Replaced" : "Saved")} {loadout.Name}: {loadout.Slots.Count} slots, " +
                             $"{loadout.Slots.Count(s => s.Worn)} worn. {active}");
            if (skipped > 0) output.AddString($"Left out {skipped} items that have no item ID.");
        }

        private static void Use(Terminal output, LoadoutBook book, string name)
        {
            var loadout = Find(output, book, name);
            if (loadout == null) return;

            // This is read before Use, because Use calls EndRecovery and clears Grave, after which
            // Recovering is always false.
            var recovering = book.Recovering;
            book.Use(loadout.Name);
            if (!SaveOrSay(output)) return;
            output.AddString($"Active loadout: {loadout.Name}" + (recovering ? ". That ended the death run." : ""));
        }

        private static void Show(Terminal output, LoadoutBook book, string name)
        {
            // When a named loadout isn't found, Find has already printed why, so only the
            // no-active case is reported here.
            var loadout = name.Length == 0 ? book.ActiveLoadout : Find(output, book, name);
            if (loadout == null)
            {
                if (name.Length == 0) output.AddString("No loadout is active. kitbag show <name> shows another one.");
                return;
            }

            output.AddString(loadout.Name + " (column,row from the top left; row 1 is the hotbar):");
            // Slots are listed by row, then column. Pos is zero-based and one is added when
            // printing, so slot 0,0 shows as 1,1.
            foreach (var slot in loadout.Slots.OrderBy(s => s.Pos.y).ThenBy(s => s.Pos.x))
            {
                var notes = new List<string> { $"x{slot.Amount}" };
                if (slot.Worn) notes.Add("worn");
                if (slot.Quality > 0) notes.Add($"level {slot.Quality}");
                if (slot.Style >= 0) notes.Add($"style {slot.Style}");
                if (slot.Crafter.Length > 0) notes.Add("by " + slot.Crafter);
                output.AddString($"  {slot.Pos.x + 1},{slot.Pos.y + 1}  {Items.Name(slot.Prefab)} ({slot.Prefab}) {string.Join(", ", notes)}");
            }
        }

        private static void Delete(Terminal output, LoadoutBook book, string name)
        {
            var loadout = Find(output, book, name);
            if (loadout == null) return;

            book.Loadouts.Remove(loadout);
            if (book.Active == loadout.Name) book.Active = "";
            // The death run in progress is not ended here. With ReturnTo cleared, emptying the
            // grave finds no loadout to return to and the death-run loadout stays active.
            if (string.Equals(book.DeathRun, loadout.Name, StringComparison.OrdinalIgnoreCase)) book.DeathRun = "";
            if (string.Equals(book.ReturnTo, loadout.Name, StringComparison.OrdinalIgnoreCase)) book.ReturnTo = "";

            if (SaveOrSay(output)) output.AddString($"Deleted {loadout.Name}.");
        }

        private static void Reload(Terminal output)
        {
            // Reload returns one line for each entry it skipped, and each is printed under the
            // summary.
            var skipped = LoadoutStore.Reload();
            var book = LoadoutStore.Current;
            output.AddString($"Read {book.Loadouts.Count} loadouts. Active: {book.ActiveLoadout?.Name ?? "none"}.");
            foreach (var line in skipped) output.AddString("  Skipped " + line);
        }

        /// <summary>
        /// This is the shared lookup for use, show and delete. It prints a message for an empty or
        /// unknown name and returns null, and the callers then simply return.
        /// </summary>
        private static Loadout Find(Terminal output, LoadoutBook book, string name)
        {
            if (name.Length == 0) { output.AddString("Which loadout? kitbag list shows them."); return null; }
            var loadout = book.Find(name);
            if (loadout == null) output.AddString($"There's no loadout called {name}. kitbag list shows them.");
            return loadout;
        }

        /// <summary>
        /// LoadoutStore.Save returns null when the write worked and an error text when it didn't.
        /// </summary>
        private static bool SaveOrSay(Terminal output)
        {
            var error = LoadoutStore.Save();
            if (error != null) output.AddString("Kitbag couldn't save the loadout file: " + error);
            return error == null;
        }
    }
}
