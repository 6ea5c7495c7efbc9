using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Kitbag
{
    // What a search passed over. The panel reports it, so a chest that was
    // skipped doesn't look as if Kitbag missed it for no reason.
    internal sealed class ChestSkips
    {
        public int InUse;
        public int NoAccess;
        public int Total => InUse + NoAccess;
    }

    internal static class ChestRegistry
    {
        // Every container that has been added, whatever its prefab.
        private static readonly HashSet<Container> All = new HashSet<Container>();

        public static void Add(Container container) => All.Add(container);

        public static List<Container> Find(Player player, float range, ChestSkips skips)
        {
            // Unity's overloaded == makes a destroyed container compare equal to null, so this
            // drops chests that were unloaded or broken since they were added.
            All.RemoveWhere(c => c == null);
            var found = new List<Container>();
            var origin = player.transform.position;
            var playerId = player.GetPlayerID();
            // The chest this player has open, if any; it is exempt from the in-use check below.
            var open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;

            foreach (var container in All)
            {
                var nview = container.m_nview;
                if (nview == null || !nview.IsValid() || container.GetInventory() == null) continue;
                // Range is a straight-line distance in world units, height included.
                if (Vector3.Distance(origin, container.transform.position) > range) continue;
                if (!IsPlayerChest(container)) continue;

                // CheckAccess only knows about locks. The guard stone is checked
                // as well, the same way the vanilla UI does.
                if (!container.CheckAccess(playerId) ||
                    (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)))
                {
                    skips.NoAccess++;
                    continue;
                }

                // A chest somebody else has open is theirs for the moment. The
                // one this player has open is fine, so that stocking from the
                // chest you're standing at works.
                if (container != open && OpenBySomeone(container)) { skips.InUse++; continue; }
                found.Add(container);
            }

            // Nearest first, so a run draws from the closest chest before farther ones.
            return found.OrderBy(c => Vector3.Distance(origin, c.transform.position)).ToList();
        }

        // Whether this client owns the chest's network object.
        public static bool Owned(Container container) =>
            container.m_nview != null && container.m_nview.IsValid() && container.m_nview.IsOwner();

        // Whether the panel should go on asking before each step.
        public static bool StillUsable(Container container)
        {
            if (container == null || !Owned(container)) return false;
            var open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            // Owned is required because only the owning client may change the chest's contents;
            // the open-by-me exception matches Find.
            return !container.IsInUse() || container == open;
        }

        // Don't stock from a chest someone is standing at.
        private static bool OpenBySomeone(Container container)
        {
            var nview = container.m_nview;
            // Only the owner's Container tracks IsInUse locally; other clients read the shared
            // in-use flag from the ZDO, which is 1 while someone has it open.
            return nview.IsOwner() ? container.IsInUse() : nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        // Only pieces a player built count.
        // - wagon: a cart belongs to whoever is hauling it and moves about.
        // - TombStone: graves are not chests.
        // - Ship: a ship's storage isn't a base chest.
        // - Creator is zero on things the world was generated with.
        private static bool IsPlayerChest(Container container)
        {
            // Each exclusion returns before the creator check, so a player-built cart, grave or
            // ship storage is still skipped.
            if (container.m_wagon != null) return false;
            if (container.GetComponent<TombStone>() != null) return false;
            if (container.GetComponentInParent<Ship>() != null) return false;
            var piece = container.m_piece;
            // A chest without a Piece also fails here.
            return piece != null && piece.GetCreator() != 0L;
        }
    }
}
