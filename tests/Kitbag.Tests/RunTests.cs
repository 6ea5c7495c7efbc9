/*
 * Tests drive a scripted session through Play: each one feeds commands to Do, then checks the
 * printed messages, what cells and containers hold, and the journal. They cover a full run on key
 * O, a preview run, and the Dump extras button on an open chest.
 */
using System.IO;
using Xunit;

namespace Kitbag.Tests
{
    public class RunTests
    {
        [Fact]
        public void RunPutsAwayRefillsAndArrangesIntoTheLoadout()
        {
            var play = new Play();
            play.Do("kitbag save Main", "spawn Stone 30", "spawn SwordIron 1 1", "spawn TrophyDeer 1",
                "inventory", "open wood", "cell player 1,2", "cell chest 6,3", "cell player 2,2", "cell player 8,4", "close");
            // Checks that slot 1,2 is empty before the run, so the Wood found there afterwards
            // must have been placed by the run.
            Assert.Null(play.Cell(1, 2));

            string run = play.Do("key O");

            Assert.Contains("[Center] Kitbag: took 30, put away 31, moved 1 into place. 1 stayed with you, see top left.", run);
            Assert.Contains("[TopLeft] No chest for: Deer trophy x1", run);
            Assert.Equal("Wood x30", play.Cell(1, 2));
            Assert.Equal("Stone x20", play.Cell(2, 2));
            Assert.Null(play.Cell(5, 1));
            // The stack of 30 lands in the stone chest next to the existing 50, matching the
            // journal line checked below.
            Assert.Equal("stone: Stone x50, Stone x30", play.Holds("stone"));
            Assert.EndsWith("SwordIron x1 level 1", play.Holds("gear"));
            Assert.Contains("  move Stone x30: inventory slot 8,4 to stone", play.Journal);
            Assert.Contains("Took: Wood x30", play.Journal);
        }

        [Fact]
        public void PreviewReportsWhatItWouldDoAndMovesNothing()
        {
            var play = new Play();
            play.Do("kitbag save Main", "spawn Stone 30", "spawn Resin 5");
            string before = play.Do("show");

            string preview = play.Do("kitbag test");

            Assert.Contains("[Center] Kitbag preview, nothing moved: would put away 35.", preview);
            // Identical show output before and after proves the preview moved nothing.
            Assert.Equal(before, play.Do("show"));
            Assert.Contains("Preview run of \"Main\"", play.Journal);
        }

        [Fact]
        public void DumpExtrasPutsWhatTheLoadoutDoesntKeepIntoTheOpenChest()
        {
            var play = new Play();
            play.Do("kitbag save Main", "spawn TrophyDeer 2", "spawn Club 1", "inventory", "open mixed");
            Assert.Contains("[Dump extras]", play.Do("screen"));

            Assert.Contains("[Center] Kitbag: put away 1, dumped 2.", play.Do("click Dump extras"));
            Assert.EndsWith("ArrowWood x50, TrophyDeer x2", play.Holds("mixed"));
            Assert.EndsWith("Club x1 level 1", play.Holds("gear"));

            // After dying, the open container is a grave, and the button must not appear there.
            play.Do("close", "die", "open grave");
            Assert.DoesNotContain("[Dump extras]", play.Do("screen"));
            // With the plugin disabled, the button must not appear even on a normal chest.
            Plugin.Enabled.Value = false;
            play.Do("open mixed");
            Assert.DoesNotContain("[Dump extras]", play.Do("screen"));
        }
    }
}
