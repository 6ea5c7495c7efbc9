/*
 * Covers two things reached through the O key and death. One is taking over chests that another
 * player's game owns before a run. The other is a death run that switches to a spare loadout until
 * the grave is looted. The helpers save Main, patch the loadout file on disk and send kitbag
 * reload, so each test starts from hand-edited lines. Assertions read the messages Do returns, the
 * journal, chest contents and chest owners.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Kitbag.Tests
{
    public class DeathRunTests
    {
        /// <summary>
        /// Names Spare as the death-run loadout just under the active line, and appends Spare with
        /// three worn pieces and ten Wood; the reload puts both into effect.
        /// </summary>
        private static Play WithSpare()
        {
            var play = new Play();
            play.Do("kitbag save Main");
            File.WriteAllText(play.LoadoutFile, File.ReadAllText(play.LoadoutFile).Replace("active: Main", "active: Main\ndeathrun: Spare") +
                "\nloadout: Spare\n  1,1 Club x1 worn\n  2,1 ShieldWood x1 worn\n  1,3 HelmetLeather x1 worn\n  1,2 Wood x10\n");
            play.Do("kitbag reload");
            return play;
        }

        /// <summary>
        /// Main is the only loadout after one save, so the appended Flint line joins Main's slots.
        /// </summary>
        private static void WantFlint(Play play)
        {
            play.Do("kitbag save Main");
            File.WriteAllText(play.LoadoutFile, File.ReadAllText(play.LoadoutFile) + "  4,2 Flint x5\n");
            play.Do("kitbag reload");
        }

        [Fact]
        public void HandOverAsksForAnotherGamesChestWaitsAndThenRuns()
        {
            var play = new Play();
            WantFlint(play);

            // The preview moves nothing, yet it already plans to take 5 and counts the friend's
            // chest as one to ask for; the chest's owner is still the friend's peer afterwards.
            Assert.Equal("[Center] Kitbag preview, nothing moved: would take 5.", play.Do("kitbag test").Split('\n')[0]);
            Assert.Contains("Would ask for 1 chests another player's game controls.", play.Journal);
            Assert.Equal(Host.World.FriendPeer, play.World.Chests["friend"].m_nview.GetZDO().GetOwner());

            // The press itself must print nothing from Kitbag. The run waits for the handover, and
            // only after a one-second wait does it report and move the Flint.
            Assert.DoesNotContain("Kitbag", play.Do("key O"));
            Assert.Contains("[Center] Kitbag: took 5.", play.Do("wait 1"));
            Assert.Equal("Flint x5", play.Cell(4, 2));
            // The friend's chest ends with 25 after 5 were taken, so it started with 30, which is
            // what the refusal test expects to be left.
            Assert.Equal("friend: Flint x25", play.Holds("friend"));
            Assert.Contains("Took over 1 of 1 chests another player's game controlled.", play.Journal);
        }

        [Fact]
        public void DeathRunSwitchesLoadoutsUntilTheGraveIsLooted()
        {
            var play = WithSpare();
            // With AutoEquip on, the run also puts on Spare's three worn pieces: took 13 is those
            // 3 plus 10 Wood, and equipped 3 is the club, shield and helmet.
            Plugin.AutoEquip.Value = true;

            string death = play.Do("die");
            Assert.Contains("Death run: switched from Main to Spare", death);
            Assert.Contains("[TopLeft] Kitbag: Spare is active. Press O near your chests to kit up; Main comes back when you loot your grave.", death);
            Assert.Contains("[Center] Kitbag: took 13, equipped 3.", play.Do("key O"));
            Assert.Equal("Club x1 level 1 (worn)", play.Cell(1, 1));

            // Taking everything from the grave ends the death run: Main becomes active again and
            // its 7 worn items are put on.
            string loot = play.Do("open grave", "click Take all");
            Assert.Contains("[TopLeft] Kitbag: you got your gear back. Main is active again. Put on 7 items.", loot);
            Assert.Contains("* Main", play.Do("kitbag list"));
            // The next run puts Spare's 13 items away and brings Main's gear back, so the iron
            // sword returns to slot 1,1 and the club, shield and helmet end up in the gear chest.
            Assert.Contains("put away 13", play.Do("close", "key O"));
            Assert.Equal("SwordIron x1 level 2 (worn)", play.Cell(1, 1));
            Assert.EndsWith("Club x1 level 1, ShieldWood x1 level 1 style 0, HelmetLeather x1 level 1", play.Holds("gear"));
        }
    
        [Fact]
        public void HandOverSkipsOpenChestsAndReportsRefusedAndUnansweredOnes()
        {
            var play = new Play();
            WantFlint(play);

            // With the friend's chest busy, the run skips it as open instead of asking for it; the
            // message must also carry the two chests counted as ones the player can't open.
            Assert.Contains("[TopLeft] Skipped chests: 1 someone has open, 2 you can't open", play.Do("busy friend", "key O"));
            // The press falls between two busy commands, and one second later the friend's game
            // has refused; the owner stays the friend's peer.
            play.Do("busy friend", "key O", "busy friend");
            Assert.Contains("1 another player's game wouldn't hand over (usually because it's open)", play.Do("wait 1"));
            Assert.Equal(Host.World.FriendPeer, play.World.Chests["friend"].m_nview.GetZDO().GetOwner());

            play.Do("busy friend", "key O");
            // Setting another owner by hand gives no reply at all. The first two-second wait stays
            // silent, and the second reports the chest as not handed over in time; Flint x30 shows
            // that nothing was taken.
            play.World.Chests["friend"].m_nview.GetZDO().SetOwner(3);
            Assert.DoesNotContain("Kitbag", play.Do("wait 2"));
            Assert.Contains("Skipped chests: 2 you can't open, 1 not handed over in time", play.Do("wait 2"));
            Assert.Equal("friend: Flint x30", play.Holds("friend"));
        }

        [Fact]
        public void AReplyForAChestKitbagDidntAskAboutIsLeftToTheGame()
        {
            var play = new Play();
            // The player stacks into the friend's chest by hand, and the game's own handling must
            // go through, so 30 plus 5 gives 35.
            play.Do("spawn Flint 5", "inventory", "open friend", "click Stack all");

            Assert.Contains("[Center] Stacked 5 items", play.Do("wait 1"));
            Assert.Equal("friend: Flint x35", play.Holds("friend"));
        }

        [Fact]
        public void AnotherPlayersGraveAndAGraveInAnotherWorldAreIgnored()
        {
            var play = WithSpare();
            // A grave set up for another player, made before any death, must leave Main active.
            var grave = new GameObject("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            grave.GetComponent<TombStone>().Setup("Bjorn", Host.World.Other);
            Assert.Contains("* Main", play.Do("kitbag list"));

            play.Do("die");
            // After a switch of worlds, the second death still points at the grave world, Meadows,
            // and looting a grave in the new world leaves Spare active.
            ZNet.instance.m_world = new global::World { m_name = "Ashlands", m_uid = 77 };
            Assert.Contains("Main comes back when you loot your grave in Meadows.", play.Do("die"));
            play.Do("open grave", "click Take all", "close", "wait 2");
            Assert.Contains("* Spare", play.Do("kitbag list"));
        }

        [Fact]
        public void AGraveEmptiedItemByItemEndsTheDeathRunAfterASecondDeath()
        {
            var play = WithSpare();
            // After two deaths, the grave is emptied one item at a time, and the death run must
            // end only once the chest is closed.
            play.Do("die", "die");
            Assert.Contains("* Spare", play.Do("kitbag list"));

            play.Do("open grave");
            // ToArray copies the items so that moving them does not change the list being looped.
            // Each item goes from its chest cell to the same player cell, with its 0-based grid
            // position raised by one for the command.
            foreach (ItemDrop.ItemData item in play.World.Chests["grave"].GetInventory().GetAllItems().ToArray())
                play.Do($"cell chest {item.m_gridPos.x + 1},{item.m_gridPos.y + 1}", $"cell player {item.m_gridPos.x + 1},{item.m_gridPos.y + 1}");
            Assert.DoesNotContain("Main is active again", play.Do("wait 2"));
            Assert.Contains("Main is active again", play.Do("close", "wait 2"));
        }

        [Fact]
        public void ADeathRunOutlivesItsReturnLoadoutBeingDeleted()
        {
            var play = WithSpare();
            // Main is deleted during the death run. The reload then sees only Spare, and after a
            // restart, picking Spare reports that the death run ended.
            play.Do("die", "kitbag delete Main");

            Assert.Contains("Read 1 loadouts. Active: Spare.\n", play.Do("kitbag reload"));
            play.Start();
            Assert.Contains("Active loadout: Spare. That ended the death run.", play.Do("kitbag use Spare"));
        }
    }
}
