using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kitbag
{
    /// <summary>
    /// Matches item IDs against a comma-separated list of names, with * as a wildcard, case-insensitive (Trophy*,stone_*).
    /// </summary>
    internal sealed class NameFilter
    {
        private readonly Regex _regex;

        public NameFilter(string list)
        {
            string[] names = (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
            // With no names _regex stays null, which Matches treats as matching nothing.
            if (names.Length == 0) return;
            // Each name is escaped and only * becomes .*, so other regex characters such as dots
            // match literally. "stone_*" matches "stone_wall" but not "bigstone_wall".
            string pattern = string.Join("|", names.Select(n => Regex.Escape(n).Replace(@"\*", ".*")));
            // Anchored at both ends, so a name without a wildcard has to match the whole ID.
            _regex = new Regex("^(?:" + pattern + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>True when the ID matches one of the names. An empty list matches nothing.</summary>
        public bool Matches(string name)
        {
            return _regex != null && name != null && _regex.IsMatch(name);
        }
    }
}
