/*
 * Drives the kitbag console command through a fresh Play in each test. Command lines go through
 * Do, the returned text is checked, and the settings and loadout files are read and rewritten on
 * disk between steps. Order matters, because each command sees the loadouts, the active name and
 * the files that earlier commands left behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Kitbag.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void LoadingWritesTheSettingsAndReadsThemAtTheNextStart()
        {
            var play = new Play();
            Assert.Contains("Kitbag 0.1.0 loaded", play.World.Started);
            string settings = File.ReadAllText(play.Path("com.callazo.kitbag.cfg"));
            // The check looks for a newline before each key name, so every setting must start its
            // own line in the written file.
            foreach (string key in new[] { "Enabled", "Key", "Preview", "AutoEquip", "Range", "MixedChests", "NeverPutAway", "MessageLines", "LogReports" })
                Assert.Contains($"\n{key} = ", settings);
            Assert.Contains("kitbag list", play.Do("kitbag"));

            // Enabled is turned off on disk only, then Start runs again; the changed answer proves
            // the setting is read at start-up.
            File.WriteAllText(play.Path("com.callazo.kitbag.cfg"), settings.Replace("Enabled = true", "Enabled = false"));
            play.Start();
            Assert.Contains("Kitbag is turned off in its settings.", play.Do("kitbag list"));
        }

        [Fact]
        public void ConsoleSavesListsShowsUsesAndDeletesLoadouts()
        {
            var play = new Play();
            // The first saved loadout becomes active by itself; saving a second one leaves the
            // active name alone.
            Assert.Contains("Saved Main: 12 slots, 7 worn. It's the active loadout.", play.Do("kitbag save Main"));
            Assert.Contains("The active loadout is still Main", play.Do("kitbag save Boss run"));
            Assert.Contains("* Main: 12 slots", play.Do("kitbag list"));
            // Everything after the subcommand is taken as the name, so Boss run, with its space,
            // is one loadout.
            Assert.Contains("1,1  Iron sword (SwordIron) x1, worn, level 2", play.Do("kitbag show Boss run"));
            Assert.Contains("Active loadout: Boss run", play.Do("kitbag use Boss run"));
            Assert.Contains("* Boss run", play.Do("kitbag list"));
            Assert.Contains("Deleted Boss run.", play.Do("kitbag delete Boss run"));
            Assert.DoesNotContain("Boss run", play.Do("kitbag list"));
        }

        [Fact]
        public void ConsoleAnswersMistakes()
        {
            var play = new Play();
            // Each subcommand is sent in a broken form, mostly before anything is saved, and each
            // must reply with its own hint.
            Assert.Contains("No loadouts yet", play.Do("kitbag list"));
            Assert.Contains("Name the loadout", play.Do("kitbag save"));
            Assert.Contains("There's no loadout called Nope", play.Do("kitbag use Nope"));
            Assert.Contains("Which loadout?", play.Do("kitbag delete"));
            Assert.Contains("No loadout is active", play.Do("kitbag show"));
            Assert.Contains("Kitbag doesn't know \"frob\"", play.Do("kitbag frob"));
        }

        [Fact]
        public void LoadoutFileIsWrittenOnEachChangeAndReloadReportsBadLines()
        {
            var play = new Play();
            play.Do("kitbag save Main", "kitbag save Spare");
            string text = File.ReadAllText(play.LoadoutFile);
            Assert.Contains("active: Main", text);
            Assert.Contains("loadout: Spare", text);
            Assert.Contains("  6,1  ArrowWood          x40  worn", text);

            // Two bad lines are planted: an item line straight after the active line, before any
            // loadout line, and a slot with a letter for its row at the end.
            File.WriteAllText(play.LoadoutFile, text.Replace("active: Main", "active: Main\n1,1 Stone x5") + "  9,x Wood\n");
            int bad = text.Split('\n').Length + 1;
            string reload = play.Do("kitbag reload");
            // Bad lines are skipped and reported rather than stopping the read, so both loadouts
            // survive and Main stays active.
            Assert.Contains("Read 2 loadouts. Active: Main.", reload);
            Assert.Contains("Skipped line 13: an item line needs a \"loadout:\" line above it", reload);
            Assert.Contains($"Skipped line {bad}: \"9,x\" isn't a slot", reload);
            Assert.Contains("* Main: 12 slots", play.Do("kitbag list"));
        }
    }
}
