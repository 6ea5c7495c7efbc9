/*
 * Checks how a run, started by the O key or kitbag run, moves items between the player and the
 * named chests of the test world. It covers where put-away items go, what the report says when
 * room, chests or items are missing, how gear is picked by level, style and crafter, how stacks
 * are split into slots, and that a run stops when a chest changes state partway through. Edit
 * patches the saved file by text replacement, so each search string must match the padded layout
 * that a save writes.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Kitbag.Tests
{
    public class RunRuleTests
    {
        /// <summary>
        /// Replace leaves the text as it was when from is absent, so a mismatch quietly leaves the
        /// loadout unchanged.
        /// </summary>
        private static void Edit(Play play, string from, string to)
        {
            File.WriteAllText(play.LoadoutFile, File.ReadAllText(play.LoadoutFile).Replace(from, to));
            play.Do("kitbag reload");
        }

        [Fact]
        public void PutAwayGoesBackToItsChestThenToChestsOfOnlyThatItemThenMixedOnes()
        {
            var play = new Play();
            play.Do("kitbag save Main");
            // Asking for a level 3 sword makes the first run fetch one from the chests.
            Edit(play, "SwordIron          x1  worn  level 2", "SwordIron x1 worn level 3");
            Assert.Contains("took 1", play.Do("key O"));
            // The stone chest is emptied and given a level 1 sword. Dropping the sword line then
            // leaves the fetched level 3 sword as one to put away.
            Inventory swords = play.World.Chests["stone"].GetInventory();
            swords.m_inventory.Clear();
            swords.AddItem(Host.World.Item("SwordIron", 1, 1, 0, ""));
            Edit(play, "1,1  SwordIron x1 worn level 3", "");
            play.Do("spawn SwordIron 1 4", "spawn Resin 70", "spawn TrophyDeer 1");
            // The filter keeps the trophy with the player.
            Plugin.NeverPutAway.Value = "Trophy*";

            string run = play.Do("key O");
            // 72 is the level 3 sword, the level 4 sword and 70 Resin (1 + 1 + 70); the trophy is
            // not counted.
            Assert.Contains("put away 72", run);
            Assert.DoesNotContain("Deer trophy", run);
            // The level 3 sword goes back to gear, where it was taken from. The level 4 sword
            // joins the chest that already holds only swords, and the Resin goes to the mixed
            // chest.
            Assert.Contains("SwordIron x1 level 3", play.Holds("gear"));
            Assert.Equal("stone: SwordIron x1 level 1, SwordIron x1 level 4", play.Holds("stone"));
            Assert.StartsWith("mixed: Resin x50, Raspberry x15, Stone x10, ArrowWood x50, Resin x40", play.Holds("mixed"));

            // With MixedChests off, the 5 Resin have nowhere to go and stay with the player,
            // reported under No chest for.
            Plugin.MixedChests.Value = false;
            play.Do("spawn Resin 5");
            Assert.Contains("[TopLeft] No chest for: Resin x5", play.Do("key O"));
        }
    
        [Fact]
        public void RefillReportsWhatThereIsNoRoomFor()
        {
            var play = new Play();
            // The player's Wood goes into the wood chest, and 420 trophies, which are never put
            // away, then leave no room for the 30 Wood the loadout asks for.
            play.Do("kitbag save Main", "inventory", "open wood", "cell player 1,2", "cell chest 6,3", "close", "spawn TrophyDeer 420");
            Plugin.NeverPutAway.Value = "TrophyDeer";

            string run = play.Do("key O");

            Assert.Contains("Kitbag: nothing to do. 30 short.", run);
            Assert.Contains("[TopLeft] No room in your inventory for: Wood x30", run);
        }

        [Fact]
        public void GearIsFetchedByLevelStyleAndCrafter()
        {
            var play = new Play();
            play.Do("kitbag save Main");
            // The sword must be made by ragnar and matches one by Ragnar, so case is ignored. The
            // shield asks only for style 0, with no level given.
            Edit(play, "SwordIron          x1  worn  level 2", "SwordIron x1 worn level 2 by ragnar");
            Edit(play, "ShieldWood         x1  worn  level 1  style 1", "ShieldWood x1 worn style 0");
            Plugin.AutoEquip.Value = true;

            string run = play.Do("key O");

            Assert.Contains("took 2", run);
            // The worn sword and shield are swapped for matching ones (took 2), and the ones they
            // replace end up in the gear chest.
            Assert.Equal("SwordIron x1 level 2 by Ragnar (worn)", play.Cell(1, 1));
            Assert.Equal("ShieldWood x1 level 1 style 0 (worn)", play.Cell(2, 1));
            Assert.EndsWith("SwordIron x1 level 2, ShieldWood x1 level 1 style 1", play.Holds("gear"));
        }

        [Fact]
        public void StacksAreArrangedAndSplitIntoTheLoadoutsSlots()
        {
            var play = new Play();
            play.Do("kitbag save Main");
            // Main's 30 Wood becomes two slots of 20 plus a new Raspberry x4 slot. The player then
            // moves the stack in 3,2 to 5,4.
            Edit(play, "  1,2  Wood               x30", "  1,2 Wood x20\n  8,4 Wood x20\n  7,4 Raspberry x4");
            play.Do("inventory", "cell player 3,2", "cell player 5,4", "close");

            string run = play.Do("key O");

            // 14 is the 10 Wood that turn the 30 held into two slots of 20, plus 4 Raspberry for
            // the new slot; the moved stack goes back to 3,2.
            Assert.Contains("took 14", run);
            Assert.Equal("Wood x20", play.Cell(1, 2));
            Assert.Equal("Wood x20", play.Cell(8, 4));
            Assert.Equal("Raspberry x10", play.Cell(3, 2));
            Assert.Equal("Raspberry x4", play.Cell(7, 4));
            Assert.Null(play.Cell(5, 4));
        }

        [Fact]
        public void OnlyChestsInRangeThatTheRulesAllowAreUsed()
        {
            var play = new Play();
            // The player's Wood goes into the wood chest, which is then marked busy, so the run
            // reports 30 Wood missing. The six other chests that hold Wood must each still hold
            // 50.
            play.Do("kitbag save Main", "inventory", "open wood", "cell player 1,2", "cell chest 6,3", "close", "busy wood");

            string run = play.Do("key O");

            Assert.Contains("[TopLeft] Missing: Wood x30", run);
            Assert.Contains("[TopLeft] Skipped chests: 1 someone has open, 2 you can't open", run);
            foreach (string chest in new[] { "far", "cart", "ship", "world", "locked", "warded" }) Assert.Equal(chest + ": Wood x50", play.Holds(chest));
        }

        [Fact]
        public void ReportShowsMessageLinesAndSendsTheRestToTheJournal()
        {
            var play = new Play();
            play.Do("kitbag save Main", "inventory", "open wood", "cell player 1,2", "cell chest 6,3", "close", "busy wood", "spawn TrophyDeer 1");
            Edit(play, "loadout: Main", "loadout: Main\n  8,1 Bogus x1");
            // MessageLines 2 shows two report lines at the top left, and a third line counts the 2
            // sent to the journal.
            Plugin.MessageLines.Value = 2;

            string run = play.Do("kitbag run");

            // The trophy counts as one item that stayed with the player.
            Assert.Contains("[Center] Kitbag: nothing to do. 30 short; 1 stayed with you, see top left.", run);
            Assert.Contains("[TopLeft] Missing: Wood x30\n[TopLeft] No chest for: Deer trophy x1\n[TopLeft] And 2 more in the journal", run);
            Assert.Contains("Unknown item ID Bogus in Main, skipped\nSkipped chests: 1 someone has open, 2 you can't open", play.Journal);
        }

        [Fact]
        public void RunStopsWhenAChestStopsBeingUsableMidRun()
        {
            var play = new Play();
            play.Do("kitbag save Main", "inventory", "open wood", "cell player 1,2", "cell chest 6,3", "close");
            Edit(play, "  1,2  Wood               x30", "  1,2 Wood x50\n  8,4 Wood x50");
            Container wood = play.World.Chests["wood"];
            // The original change callback is kept and wrapped, so the first change the run makes
            // also puts the chest in use, and the run must then stop.
            System.Action saved = wood.GetInventory().m_onChanged;
            wood.GetInventory().m_onChanged = () => { saved(); wood.SetInUse(true); };

            string run = play.Do("key O");

            Assert.Contains("[Center] Kitbag stopped to keep your items safe. See the journal.", run);
            Assert.Contains("Stopped: a chest stopped being usable mid-run", play.Journal);
        }

        [Fact]
        public void KeyIsIgnoredWhileTypingAndRunsAnswerMistakes()
        {
            var play = new Play();
            // O answers no loadout yet when none exist. Once the active Main is deleted with Spare
            // left, it answers that no loadout is active.
            Assert.Contains("Kitbag: no loadout yet.", play.Do("key O"));
            play.Do("kitbag save Main", "kitbag save Spare", "kitbag delete Main");
            Assert.Contains("Kitbag: no loadout is active.", play.Do("key O"));
            play.Do("kitbag use Spare");
            // Console.m_open is static, so finally resets it even if the assertion throws, keeping
            // it out of later tests.
            global::Console.m_open = true;
            try { Assert.DoesNotContain("Kitbag", play.Do("key O")); }
            finally { global::Console.m_open = false; }
            Assert.Contains("Spare is all set", play.Do("key O"));
        }
    }
}
