using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace Kitbag
{
    /// <summary>
    /// Reads and writes BepInEx/config/Kitbag/{character}.txt, one file per player, and keeps the current one on hand.
    /// </summary>
    internal static class LoadoutStore
    {
        private static string _key;
        private static string _characterName;
        private static LoadoutBook _book;

        /// <summary>BepInEx/config/Kitbag, where the per-character loadout files and the journals live.</summary>
        public static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "Kitbag"); }
        }

        /// <summary>
        /// The character's file name, so each character gets its own file, or null before a world is loaded.
        /// </summary>
        public static string CharacterKey
        {
            get
            {
                if (Game.instance == null) return null;
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                return profile == null ? null : profile.GetFilename();
            }
        }

        /// <summary>
        /// The current character's book, loaded on first use, or null before a world is loaded. Unreadable entries are logged on the way
        /// in, the same as after a reload.
        /// </summary>
        public static LoadoutBook Current
        {
            get
            {
                string key = CharacterKey;
                if (key == null) return null;
                // Reloads when the character changes, so switching characters never shows the
                // previous one's loadouts.
                if (_book == null || key != _key)
                    foreach (string error in Load(key))
                        Plugin.Log.LogWarning(FilePath(key) + ", " + error);
                return _book;
            }
        }

        public static string FilePath(string key)
        {
            return Path.Combine(Folder, key + ".txt");
        }

        /// <summary>Re-reads the current character's file. Returns its problems, for chat.</summary>
        public static List<string> Reload()
        {
            string key = CharacterKey;
            return key == null ? new List<string> { "not in a game" } : Load(key);
        }

        /// <summary>
        /// Sets _key before reading, so a file that fails to read still yields an empty book tied
        /// to this character. Current then doesn't retry it on every access.
        /// </summary>
        private static List<string> Load(string key)
        {
            var errors = new List<string>();
            _key = key;
            _characterName = Game.instance.GetPlayerProfile().GetName();
            string path = FilePath(key);
            try
            {
                // A missing file isn't an error; the character simply starts with no loadouts.
                _book = File.Exists(path) ? LoadoutFile.Read(File.ReadAllText(path), errors) : new LoadoutBook();
            }
            catch (Exception ex)
            {
                errors.Add("couldn't be read: " + ex.Message);
                _book = new LoadoutBook();
            }
            return errors;
        }

        /// <summary>Writes the current book to its file. Returns null on success, or the problem, for chat.</summary>
        public static string Save()
        {
            if (_book == null || _key == null) return "not in a game";
            try
            {
                Directory.CreateDirectory(Folder);
                // UTF-8 without a byte order mark, so the first line is a plain # comment when
                // opened in other tools.
                File.WriteAllText(FilePath(_key), LoadoutFile.Write(_book, _characterName), new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Couldn't save {0}: {1}", FilePath(_key), ex));
                return ex.Message;
            }
        }

        /// <summary>
        /// A loadout of what the player is carrying, every slot with its position and item level, style and crafter. Items Kitbag can't
        /// bring back (no prefab name to use) are left out; the count goes in <paramref name="skipped"/>.
        /// </summary>
        public static Loadout Capture(Player player, string name, out int skipped)
        {
            var loadout = new Loadout { Name = name };
            skipped = 0;
            // Ordered by row and then column, so a captured loadout is written hotbar first, left
            // to right.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                LoadoutSlot slot = SlotFor(player, item);
                if (slot == null) { skipped++; continue; }
                loadout.Slots.Add(slot);
            }
            return loadout;
        }

        /// <summary>
        /// A slot for an item the player carries, settings included, or null when Kitbag can't bring the piece back: no prefab name to use.
        /// </summary>
        public static LoadoutSlot SlotFor(Player player, ItemDrop.ItemData item)
        {
            string prefab = Items.Prefab(item);
            if (prefab == null) return null;
            var slot = new LoadoutSlot { Pos = item.m_gridPos, Prefab = prefab, Amount = item.m_stack, Worn = player.IsItemEquiped(item) };
            // Level, style and crafter are only recorded for gear, and only when the item can
            // actually vary. Fetching then isn't pinned to values every copy shares.
            if (Items.IsGear(item.m_shared))
            {
                if (item.m_shared.m_maxQuality > 1) slot.Quality = item.m_quality;
                if (item.m_shared.m_variants > 1) slot.Style = item.m_variant;
                if (!string.IsNullOrEmpty(item.m_crafterName)) slot.Crafter = item.m_crafterName;
            }
            return slot;
        }
    }
}
