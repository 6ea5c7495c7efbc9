using System;
using System.Collections.Generic;

namespace Kitbag
{
    internal sealed class LoadoutBook
    {
        public string Active = "";
        public readonly List<Loadout> Loadouts = new List<Loadout>();

        // The loadout switched to when a grave is created.
        public string DeathRun = "";

        // Set when the death run starts, cleared when the gear comes back.
        // An empty Grave means no death run is in progress.
        public string Grave = "";   // ZDOID of the grave being waited for
        public string ReturnTo = ""; // the loadout the death run switched away from
        public string GraveWorld = ""; // the world the grave is in
        public string GraveWorldName = "";

        /// <summary>
        /// Grave alone decides recovery; ReturnTo may be empty if its loadout was deleted mid-run.
        /// </summary>
        public bool Recovering => Grave.Length > 0;

        // Switching by hand ends a death run.
        public void Use(string name)
        {
            // Active is set before EndRecovery, which leaves it alone.
            Active = name;
            EndRecovery();
        }

        public void EndRecovery()
        {
            Grave = "";
            ReturnTo = "";
            GraveWorld = "";
            GraveWorldName = "";
        }

        /// <summary>
        /// Returns the first match, so of two names differing only in case the earlier one wins.
        /// </summary>
        public Loadout Find(string name) => Loadouts.Find(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        // Looked up by name, ignoring case.
        public Loadout ActiveLoadout => !string.IsNullOrEmpty(Active) ? Find(Active) : null;
    }
}
