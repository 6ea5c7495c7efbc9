/*
 * Turns a LoadoutBook into the loadouts text file and parses that text back into a book. Write
 * emits a commented header, then the book-level lines (active, and when set deathrun, recovering
 * and grave world), then each loadout followed by one line per slot. Read walks the lines in order
 * and keeps the loadout opened by the latest valid "loadout:" line as the target for slot lines,
 * which ReadSlot parses one at a time. Problems go into the caller's error list and the bad line
 * is skipped, so a partly broken file still loads. Slot positions are 1-based in the text and
 * 0-based in memory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Kitbag
{
    /// <summary>The per-character loadouts file's text format.</summary>
    internal static class LoadoutFile
    {
        /// <summary>
        /// The character name only appears in the header comment; Read skips it like any other #
        /// line.
        /// </summary>
        public static string Write(LoadoutBook book, string characterName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Kitbag loadouts for " + characterName + ".");
            sb.AppendLine("# Each loadout starts with a \"loadout:\" line, followed by one line per inventory slot:");
            sb.AppendLine("#   <column>,<row>  <item ID>  x<amount>  [worn]  [level <n>]  [style <n>]  [by <crafter>]");
            sb.AppendLine("# Columns and rows count from 1 at the top left; row 1 is the hotbar. Item IDs are the names the spawn");
            sb.AppendLine("# command uses. \"worn\" equips the item after a run if AutoEquip is on. Level, style and crafter pick which copy of a piece of");
            sb.AppendLine("# gear to fetch; a higher level still counts. \"by\" must come last on its line.");
            sb.AppendLine("# \"deathrun:\" names the loadout Kitbag switches to when you die. While you're on a death run, \"recovering:\" holds");
            sb.AppendLine("# the grave with your gear and the loadout to switch back to once you loot it, and \"grave world:\" the world");
            sb.AppendLine("# it's in. End death run in the panel clears them, for a grave that's gone (after a save rollback, say).");
            sb.AppendLine("# Edit this file with the game closed, or type /kitbag reload in chat after saving it.");
            sb.AppendLine();
            // Written even when empty; Read stores whatever follows "active:", so an empty value
            // comes back as an empty string.
            sb.AppendLine("active: " + book.Active);
            if (book.DeathRun.Length > 0) sb.AppendLine("deathrun: " + book.DeathRun);
            if (book.Recovering)
            {
                // The grave goes first because Read splits at the first space only and keeps the
                // rest, spaces included, as the loadout to return to.
                sb.AppendLine("recovering: " + book.Grave + " " + book.ReturnTo);
                if (book.GraveWorld.Length > 0)
                    sb.AppendLine("grave world: " + book.GraveWorld + " " + book.GraveWorldName);
            }
            foreach (Loadout loadout in book.Loadouts)
            {
                sb.AppendLine();
                sb.AppendLine("loadout: " + loadout.Name);
                // The longest item ID sets the column width, so IDs "Wood" and "SwordIron" pad
                // "Wood" to nine characters and the amounts line up; an empty loadout uses 0,
                // since Max throws on an empty sequence.
                int width = loadout.Slots.Count == 0 ? 0 : loadout.Slots.Max(s => s.Prefab.Length);
                foreach (LoadoutSlot s in loadout.Slots)
                {
                    // Positions are stored 0-based, so Pos (2,0) is written as "3,1". The amount
                    // is always written.
                    sb.Append(string.Format("  {0},{1}  {2}  x{3}", s.Pos.x + 1, s.Pos.y + 1, s.Prefab.PadRight(width), s.Amount));
                    if (s.Worn) sb.Append("  worn");
                    // Only levels above 0 are written, matching ReadSlot, which accepts only
                    // "level n" with n greater than 0.
                    if (s.Quality > 0) sb.Append(string.Format("  level {0}", s.Quality));
                    // A negative style means none and is left out; ReadSlot accepts 0 and up.
                    if (s.Style >= 0) sb.Append(string.Format("  style {0}", s.Style));
                    // Crafter must be last: ReadSlot joins every token after "by" into the name,
                    // so a crafter name with spaces survives the round trip.
                    if (s.Crafter.Length > 0) sb.Append("  by " + s.Crafter);
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        public static LoadoutBook Read(string text, List<string> errors)
        {
            var book = new LoadoutBook();
            Loadout current = null;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                // Trim also removes any stray carriage return left after the split.
                string line = lines[n].Trim();
                int number = n + 1;
                // Blank lines and # comments are skipped, including the header Write emits.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Keywords match case-insensitively as a prefix of the trimmed line; none of them
                // is a prefix of another, so the order of these checks does not matter.
                if (StartsWithWord(line, "active:")) book.Active = line.Substring("active:".Length).Trim();
                else if (StartsWithWord(line, "deathrun:")) book.DeathRun = line.Substring("deathrun:".Length).Trim();
                else if (StartsWithWord(line, "recovering:"))
                {
                    // Only the first space splits the line, so "recovering: g1 Boss run" gives
                    // grave "g1" and loadout "Boss run". The loadout is empty when it was deleted
                    // mid-run.
                    string[] parts = line.Substring("recovering:".Length).Trim().Split(new[] { ' ' }, 2,
                        System.StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 1)
                    {
                        book.Grave = parts[0];
                        book.ReturnTo = parts.Length == 2 ? parts[1].Trim() : "";
                    }
                    else errors.Add(string.Format("line {0}: expected the grave after \"recovering:\"", number));
                }
                else if (StartsWithWord(line, "grave world:"))
                {
                    string[] parts = line.Substring("grave world:".Length).Trim().Split(new[] { ' ' }, 2,
                        System.StringSplitOptions.RemoveEmptyEntries);
                    // Unlike "recovering:", an empty value here adds no error and leaves the grave
                    // world fields unchanged.
                    if (parts.Length >= 1)
                    {
                        book.GraveWorld = parts[0];
                        book.GraveWorldName = parts.Length == 2 ? parts[1].Trim() : "";
                    }
                }
                else if (StartsWithWord(line, "loadout:"))
                {
                    string name = line.Substring("loadout:".Length).Trim();
                    if (name.Length == 0)
                    {
                        errors.Add(string.Format("line {0}: a loadout needs a name", number));
                        // Clearing current makes the following item lines report a missing
                        // "loadout:" line rather than fill the previous loadout.
                        current = null;
                    }
                    else if (book.Find(name) != null)
                    {
                        // When book.Find already returns a loadout for this name, the first one
                        // wins and this block's item lines are reported one by one.
                        errors.Add(string.Format("line {0}: there's already a loadout called {1}; skipping this one", number, name));
                        current = null;
                    }
                    else
                    {
                        current = new Loadout { Name = name };
                        // Added straight away, so a loadout with no item lines is kept.
                        book.Loadouts.Add(current);
                    }
                }
                else if (current == null)
                {
                    errors.Add(string.Format("line {0}: an item line needs a \"loadout:\" line above it", number));
                }
                else
                {
                    string error;
                    LoadoutSlot slot = ReadSlot(line, out error);
                    if (slot == null) errors.Add(string.Format("line {0}: {1}", number, error));
                    else if (current.Slots.Any(s => s.Pos.x == slot.Pos.x && s.Pos.y == slot.Pos.y))
                        errors.Add(string.Format("line {0}: slot {1},{2} is already used in {3}", number, slot.Pos.x + 1, slot.Pos.y + 1, current.Name));
                    else current.Slots.Add(slot);
                }
            }
            return book;
        }

        /// <summary>
        /// Returns the slot with error null, or null with error set; one unreadable token rejects
        /// the whole line.
        /// </summary>
        private static LoadoutSlot ReadSlot(string line, out string error)
        {
            error = null;
            // A null separator splits on any whitespace, and RemoveEmptyEntries absorbs the
            // padding Write adds.
            string[] tokens = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                error = "expected a slot and an item ID, like 1,1 SwordIron x1";
                return null;
            }
            string[] cell = tokens[0].Split(',');
            int x, y;
            // Cells below 1 are rejected, so "0,1" fails while "3,1" becomes Pos (2,0).
            if (cell.Length != 2 || !TryInt(cell[0], out x) || !TryInt(cell[1], out y) || x < 1 || y < 1)
            {
                error = "\"" + tokens[0] + "\" isn't a slot; write column,row counting from 1, like 3,1";
                return null;
            }
            var slot = new LoadoutSlot { Pos = new Vector2i(x - 1, y - 1), Prefab = tokens[1] };
            // Options after the item ID may come in any order. "level" and "style" consume the
            // next token through i++, and "by" consumes the rest of the line. "level 0" fails its
            // check and ends up as "didn't understand level".
            for (int i = 2; i < tokens.Length; i++)
            {
                string t = tokens[i];
                int n;
                // Length above 1 keeps a bare "x" from matching; "x5" and "X5" both set 5. Without
                // this token Amount keeps its default.
                if (t.Length > 1 && (t[0] == 'x' || t[0] == 'X') && TryInt(t.Substring(1), out n) && n > 0) slot.Amount = n;
                else if (Is(t, "worn")) slot.Worn = true;
                else if (Is(t, "level") && i + 1 < tokens.Length && TryInt(tokens[i + 1], out n) && n > 0) { slot.Quality = n; i++; }
                else if (Is(t, "style") && i + 1 < tokens.Length && TryInt(tokens[i + 1], out n) && n >= 0) { slot.Style = n; i++; }
                else if (Is(t, "by") && i + 1 < tokens.Length) { slot.Crafter = string.Join(" ", tokens, i + 1, tokens.Length - i - 1); break; }
                else
                {
                    error = "didn't understand \"" + t + "\"";
                    return null;
                }
            }
            return slot;
        }

        private static bool StartsWithWord(string line, string word)
        {
            return line.StartsWith(word, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool Is(string word, string expected)
        {
            return string.Equals(word, expected, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryInt(string s, out int value)
        {
            // Invariant culture with NumberStyles.Integer allows a sign and surrounding
            // whitespace, so "-3" parses and the callers' range checks reject it.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
