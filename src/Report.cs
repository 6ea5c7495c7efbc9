/*
 * Collects what one restock run did and turns it into text. Callers record counts through the
 * short recording methods, each into its own Tally of item IDs kept in first-seen order, along
 * with notes, a stop reason and chest handover results. Summary builds the one-line message,
 * Details the attention lines for the screen, and Full the journal text, which contains both. The
 * preview flag only changes the wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kitbag
{
    /// <summary>What one run did, for the short message and the journal file.</summary>
    internal sealed class Report
    {
        /// <summary>
        /// Set once at construction. _chests appears only in Full and _skips only in the
        /// skipped-chests line of Details.
        /// </summary>
        private readonly string _loadout;
        private readonly bool _preview;
        private readonly int _chests;
        private readonly ChestSkips _skips;
        /// <summary>
        /// One tally per category; the category decides which output shows it.
        /// </summary>
        private readonly Tally _took = new Tally();
        private readonly Tally _putAway = new Tally();
        private readonly Tally _dumped = new Tally();
        private readonly Tally _missing = new Tally();
        private readonly Tally _noRoom = new Tally();
        private readonly Tally _noChest = new Tally();
        private readonly Tally _chestsFull = new Tally();
        private readonly List<string> _equipped = new List<string>();

        /// <summary>
        /// Sums the moves from every Arranged call.
        /// </summary>
        private int _arranged;
        private readonly List<string> _notes = new List<string>();
        private string _stopped;
        private int _wouldAsk;
        /// <summary>
        /// Stays null until Handover is called, which is why Details and Full check it first.
        /// </summary>
        private HandoverResult _handover;

        public Report(string loadout, bool preview, int chests, ChestSkips skips)
        {
            _loadout = loadout;
            _preview = preview;
            _chests = chests;
            _skips = skips;
        }

        /// <summary>
        /// Amounts of 0 or less are dropped by Tally.Add, so they never make a category appear.
        /// </summary>
        public void Took(string prefab, int amount) { _took.Add(prefab, amount); }
        public void PutAway(string prefab, int amount) { _putAway.Add(prefab, amount); }
        public void Dumped(string prefab, int amount) { _dumped.Add(prefab, amount); }
        public void Missing(string prefab, int amount) { _missing.Add(prefab, amount); }
        public void NoRoom(string prefab, int amount) { _noRoom.Add(prefab, amount); }
        public void NoChest(string prefab, int amount) { _noChest.Add(prefab, amount); }
        public void ChestsFull(string prefab, int amount) { _chestsFull.Add(prefab, amount); }
        /// <summary>
        /// Stores the display name, not the ID, and keeps duplicates, so EquippedCount is the
        /// number of calls.
        /// </summary>
        public void Equipped(ItemDrop.ItemData item) { _equipped.Add(Items.Name(item)); }
        public void Arranged(int moves) { _arranged += moves; }
        public void Note(string text) { _notes.Add(text); }

        /// <summary>The first reason given sticks.</summary>
        public void Stopped(string reason)
        {
            // Later reasons are ignored, so the report names the first thing that stopped the run.
            if (_stopped == null) _stopped = reason;
        }

        /// <summary>Chests another player's game controls that the run would ask for.</summary>
        public void WouldAsk(int chests)
        {
            // Replaces the earlier count rather than adding to it.
            _wouldAsk = chests;
        }

        /// <summary>What asking for those chests got back.</summary>
        public void Handover(HandoverResult result)
        {
            _handover = result;
        }

        public bool WasStopped
        {
            get { return _stopped != null; }
        }

        public int EquippedCount
        {
            get { return _equipped.Count; }
        }

        /// <summary>
        /// The short version, for the message at top left: what happened, and what needs attention.
        /// </summary>
        public string Summary()
        {
            // A stop overrides the rest: a preview shows the reason, while a real run points to
            // the journal.
            if (_stopped != null)
                return _preview ? "Kitbag preview stopped: " + _stopped : "Kitbag stopped to keep your items safe. See the journal.";

            var done = new List<string>();
            if (_took.Any) done.Add(string.Format("{0} {1}", _preview ? "would take" : "took", _took.Total));
            if (_putAway.Any) done.Add(string.Format("{0} {1}", _preview ? "would put away" : "put away", _putAway.Total));
            if (_dumped.Any) done.Add(string.Format("{0} {1}", _preview ? "would dump" : "dumped", _dumped.Total));
            if (_arranged > 0) done.Add(string.Format("{0} {1} into place", _preview ? "would move" : "moved", _arranged));
            if (_equipped.Count > 0) done.Add(string.Format("{0} {1}", _preview ? "would equip" : "equipped", _equipped.Count));

            // Missing 3 and no room for 2 gives "5 short"; items with no chest or full chests
            // count separately, as items that stayed with the player.
            int shortOf = _missing.Total + _noRoom.Total;
            int needAttention = _noChest.Total + _chestsFull.Total;
            string head = _preview ? "Kitbag preview, nothing moved" : "Kitbag";
            var attention = new List<string>();
            if (shortOf > 0) attention.Add(shortOf + " short");
            if (needAttention > 0) attention.Add(string.Format("{0} {1} with you, see top left", needAttention, _preview ? "would stay" : "stayed"));
            string tail = attention.Count > 0 ? " " + string.Join("; ", attention) + "." : "";
            // "All set" needs nothing done and nothing short, but the tail can still follow: with
            // 4 items that had no chest, this reads "Kitbag: Boss is all set. 4 stayed with you,
            // see top left."
            if (done.Count == 0 && shortOf == 0)
                return head + ": " + _loadout + " is all set." + tail;
            // Nothing done while short of 3 gives "Kitbag: nothing to do. 3 short."
            string action = done.Count == 0 ? "nothing to do" : string.Join(", ", done);
            return head + ": " + action + "." + tail;
        }

        /// <summary>Everything that needs the player's attention, one line per category, for the top left of the screen and the journal.</summary>
        public List<string> Details(int maxEntries = 5)
        {
            // The stop reason comes first, then at most maxEntries items per category, then notes
            // as given.
            var lines = new List<string>();
            if (_stopped != null) lines.Add("Stopped: " + _stopped);
            AddList(lines, "Missing", _missing, maxEntries);
            AddList(lines, "No room in your inventory for", _noRoom, maxEntries);
            AddList(lines, "Chests full for", _chestsFull, maxEntries);
            AddList(lines, "No chest for", _noChest, maxEntries);
            lines.AddRange(_notes);

            // One line for the chests that couldn't be used: someone has one open, you can't open it, or another player's game kept it.
            var skipped = new List<string>();
            // Chest skip counts share one line, and the line is left out when every count is 0.
            if (_skips.InUse > 0) skipped.Add(_skips.InUse + " someone has open");
            if (_skips.NoAccess > 0) skipped.Add(_skips.NoAccess + " you can't open");
            if (_handover != null && _handover.Refused > 0) skipped.Add(_handover.Refused + " another player's game wouldn't hand over (usually because it's open)");
            if (_handover != null && _handover.NoAnswer > 0) skipped.Add(_handover.NoAnswer + " not handed over in time");
            if (skipped.Count > 0) lines.Add("Skipped chests: " + string.Join(", ", skipped));
            return lines;
        }

        /// <summary>The full report, for the journal file.</summary>
        public List<string> Full()
        {
            // Summary first, then the number of chests in range.
            var lines = new List<string> { Summary(), string.Format("Used {0} chests in range.", _chests) };
            if (_wouldAsk > 0)
                lines.Add(string.Format("Would ask for {0} chests another player's game controls.", _wouldAsk));
            if (_handover != null && _handover.TookOver > 0)
                lines.Add(string.Format("Took over {0} of {1} chests another player's game controlled.", _handover.TookOver, _handover.Asked));
            // int.MaxValue lists every item, with no "and N more".
            AddList(lines, _preview ? "Would take" : "Took", _took, int.MaxValue);
            AddList(lines, _preview ? "Would put away" : "Put away", _putAway, int.MaxValue);
            AddList(lines, _preview ? "Would dump" : "Dumped", _dumped, int.MaxValue);
            if (_equipped.Count > 0) lines.Add((_preview ? "Would equip" : "Equipped") + ": " + string.Join(", ", _equipped));
            // Details without a cap, so the journal lists every missing or stranded item.
            lines.AddRange(Details(int.MaxValue));
            return lines;
        }

        private static void AddList(List<string> lines, string label, Tally tally, int maxEntries)
        {
            // Empty tallies add no line at all.
            if (tally.Any) lines.Add(label + ": " + tally.Join(maxEntries));
        }

        /// <summary>Item IDs in the order they were counted, with their totals.</summary>
        private sealed class Tally
        {
            /// <summary>
            /// The list keeps first-seen order, which the dictionary's enumeration order does not
            /// promise.
            /// </summary>
            private readonly List<string> _order = new List<string>();
            private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

            public void Add(string prefab, int amount)
            {
                // Returning early keeps an ID recorded only with 0 out of the order list, so Any
                // stays false.
                if (amount <= 0) return;
                if (!_counts.ContainsKey(prefab)) { _order.Add(prefab); _counts[prefab] = 0; }
                _counts[prefab] += amount;
            }

            public int Total
            {
                get { return _counts.Values.Sum(); }
            }

            public bool Any
            {
                get { return _order.Count > 0; }
            }

            public string Join(int maxEntries)
            {
                string text = string.Join(", ", _order.Take(maxEntries).Select(p => string.Format("{0} x{1}", Items.Name(p), _counts[p])));
                // With 7 IDs and maxEntries 5, the first five are listed followed by "and 2 more".
                return _order.Count <= maxEntries ? text : string.Format("{0} and {1} more", text, _order.Count - maxEntries);
            }
        }
    }
}
