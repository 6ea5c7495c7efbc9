using System.Linq;

namespace Kitbag
{
    // Switching to the death-run loadout when a grave is made, and back to the
    // usual loadout once that grave has been emptied. Each switch is saved and
    // the player is told what happened.
    internal static class DeathRun
    {
        // A grave was created; if it is this player's, switch to the death run
        // and remember which grave to wait for.
        public static void OnGraveCreated(TombStone grave, long ownerId)
        {
            if (!Plugin.Enabled.Value || Game.instance == null) return;
            // Graves of other players also pass through here; only this profile's own grave
            // triggers a switch.
            if (ownerId != Game.instance.GetPlayerProfile().GetPlayerID()) return;

            var book = LoadoutStore.Current;
            // A second death during a run keeps waiting for the first grave and keeps the original
            // ReturnTo.
            if (book == null || book.Recovering) return;

            var deathRun = book.Find(book.DeathRun);
            var usual = book.ActiveLoadout;
            // Nothing happens without both loadouts, or when the death-run loadout is already
            // active.
            if (deathRun == null || usual == null || ReferenceEquals(usual, deathRun)) return;

            // The ZDO id is stored as a string so it survives the loadout file; OnGraveEmptied
            // compares against the same ToString form.
            book.Grave = grave.m_nview.GetZDO().m_uid.ToString();
            book.ReturnTo = usual.Name;
            // Stored with the grave because ZDO ids are only meaningful within one world.
            book.GraveWorld = WorldId();
            book.GraveWorldName = ZNet.instance != null ? (ZNet.instance.GetWorldName() ?? "") : "";
            book.Active = deathRun.Name;

            if (LoadoutStore.Save() == null)
                Plugin.Log.LogInfo($"Death run: switched from {usual.Name} to {deathRun.Name}, waiting for grave {book.Grave}");

            Ui.KitbagPanel.Refresh();
        }

        // Reminds the player of the death run in progress after respawning.
        public static void OnSpawned(Player player)
        {
            var book = LoadoutStore.Current;
            if (book == null || !book.Recovering) return;

            player.Message(MessageHud.MessageType.TopLeft,
                $"Kitbag: {book.Active} is active. Press {Plugin.Key.Value} near your chests to kit up; {book.ReturnTo} comes back when you loot your grave{Where(book)}.");
        }

        // Names the grave's world when it isn't the one currently loaded.
        public static string Where(LoadoutBook book)
        {
            // An empty GraveWorld means the world was unknown at death, treated as the current
            // one.
            if (book.GraveWorld.Length == 0 || book.GraveWorld == WorldId()) return "";
            return book.GraveWorldName.Length > 0 ? " in " + book.GraveWorldName : " in another world";
        }

        private static string WorldId()
        {
            var zNet = ZNet.instance;
            // Empty when no world is loaded, for example on the main menu.
            return zNet != null && zNet.GetWorld() != null ? zNet.GetWorldUID().ToString() : "";
        }

        // The switch back happens when the grave being waited for is emptied.
        public static void OnGraveEmptied(TombStone grave)
        {
            var book = LoadoutStore.Current;
            if (book == null || !book.Recovering) return;
            if (grave.m_nview == null || !grave.m_nview.IsValid()) return;
            if (grave.m_nview.GetZDO().m_uid.ToString() != book.Grave) return;
            // A grave in another world can carry the same id string, so the world must match too.
            if (book.GraveWorld.Length > 0 && book.GraveWorld != WorldId()) return;

            var returnTo = book.Find(book.ReturnTo);
            var wasActive = book.Active;
            // EndRecovery runs before Active is reassigned; it does not touch Active.
            book.EndRecovery();
            if (returnTo != null) book.Active = returnTo.Name;
            // If saving fails the player is not told, though the book in memory has already
            // switched back.
            if (LoadoutStore.Save() != null) return;

            // `returnTo` is null if the loadout you came back on was deleted
            // mid-run: the death-run loadout stays active then.
            Ui.KitbagPanel.Refresh();
            var player = Player.m_localPlayer;
            if (player == null || returnTo == null) return;

            var restored = "";
            if (Plugin.AutoEquip.Value)
            {
                // Only worn items are put on here; the rest waits for a normal run.
                var worn = Restocker.EquipOnly(player, returnTo);
                if (worn > 0) restored = $" Put on {worn} items.";
            }
            player.Message(MessageHud.MessageType.TopLeft,
                $"Kitbag: you got your gear back. {returnTo.Name} is active again.{restored} Press {Plugin.Key.Value} near your chests to put the {wasActive} gear away.");
        }
    }
}
