/*
 * Checks the loadout file format and the item-ID filter without the game. LoadoutFile.Write turns
 * a LoadoutBook into text, and LoadoutFile.Read parses it back, adding one message per bad line to
 * the list it is given. NameFilter is built from a comma-separated list and matched against whole
 * IDs.
 */
using System.Collections.Generic;
using Xunit;

namespace Kitbag.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LoadoutFileReadsBackWhatItWrites()
        {
            // Every book-level field is set, so that the round trip proves each one survives.
            var book = new LoadoutBook { Active = "Boss run", DeathRun = "Spare", Grave = "1:7", ReturnTo = "Boss run", GraveWorld = "4242", GraveWorldName = "Meadows" };
            var loadout = new Loadout { Name = "Boss run" };
            loadout.Slots.Add(new LoadoutSlot { Pos = new Vector2i(2, 0), Prefab = "SwordIron", Worn = true, Quality = 3, Style = 1, Crafter = "Old Ragnar" });
            loadout.Slots.Add(new LoadoutSlot { Pos = new Vector2i(0, 3), Prefab = "Wood", Amount = 40 });
            book.Loadouts.Add(loadout);

            var errors = new List<string>();
            LoadoutBook read = LoadoutFile.Read(LoadoutFile.Write(book, "Astrid"), errors);

            Assert.Empty(errors);
            Assert.Equal(("Boss run", "Spare", "1:7", "Boss run", "4242", "Meadows"), (read.Active, read.DeathRun, read.Grave, read.ReturnTo, read.GraveWorld, read.GraveWorldName));
            // Find matches names without regard to case. The sword's Amount reads back as 1,
            // though it was never set.
            LoadoutSlot sword = read.Find("boss RUN").Slots[0];
            Assert.Equal((2, 0, "SwordIron", 1, true, 3, 1, "Old Ragnar"), (sword.Pos.x, sword.Pos.y, sword.Prefab, sword.Amount, sword.Worn, sword.Quality, sword.Style, sword.Crafter));
            Assert.Equal(40, read.Loadouts[0].Slots[1].Amount);
        }

        [Fact]
        public void LoadoutFileSkipsBadLinesAndKeepsTheRest()
        {
            var errors = new List<string>();
            LoadoutBook book = LoadoutFile.Read(string.Join("\n",
                "1,1 Wood x5",
                "loadout: Main",
                "  1,1 Wood x5",
                "  1,1 Stone",
                "  0,2 Stone",
                "  2,1 Stone x0",
                "  3,1",
                "loadout: main",
                "  4,1 Stone",
                "loadout:",
                "  5,1 Resin"), errors);

            Assert.Equal(new[]
            {
                "line 1: an item line needs a \"loadout:\" line above it",
                "line 4: slot 1,1 is already used in Main",
                "line 5: \"0,2\" isn't a slot; write column,row counting from 1, like 3,1",
                "line 6: didn't understand \"x0\"",
                "line 7: expected a slot and an item ID, like 1,1 SwordIron x1",
                "line 8: there's already a loadout called main; skipping this one",
                "line 9: an item line needs a \"loadout:\" line above it",
                "line 10: a loadout needs a name",
                "line 11: an item line needs a \"loadout:\" line above it",
            }, errors);
            // Only the first Main and its first Wood line survive.
            Assert.Single(book.Loadouts);
            Assert.Single(book.Loadouts[0].Slots);
        }

        [Fact]
        public void LoadoutFileReadsRecoveringAndGraveWorldLinesWithoutTheirNames()
        {
            var errors = new List<string>();
            // A recovering line with a grave but no name sets Recovering and the grave and leaves
            // ReturnTo empty. The grave world line leaves GraveWorldName empty in the same way. A
            // bare recovering line is an error.
            LoadoutBook book = LoadoutFile.Read("recovering: 1:12 \ngrave world: 4242\nrecovering:\n", errors);

            Assert.True(book.Recovering);
            Assert.Equal(("1:12", "", "4242", ""), (book.Grave, book.ReturnTo, book.GraveWorld, book.GraveWorldName));
            Assert.Equal(new[] { "line 3: expected the grave after \"recovering:\"" }, errors);
        }

        [Fact]
        public void NameFilterMatchesWholeIdsWithWildcards()
        {
            // Entries are trimmed and empty ones ignored. A star matches any ending, case is
            // ignored, and the dot is literal, so WoodXLog fails. The whole ID must match, so
            // bigstone_wall and plain Wood fail, and an empty filter matches nothing.
            var filter = new NameFilter(" Trophy* , stone_*,Wood.Log,");
            Assert.True(filter.Matches("TrophyDeer"));
            Assert.True(filter.Matches("STONE_wall"));
            Assert.True(filter.Matches("Wood.Log"));
            Assert.False(filter.Matches("bigstone_wall"));
            Assert.False(filter.Matches("WoodXLog"));
            Assert.False(filter.Matches("Wood"));
            Assert.False(new NameFilter("").Matches("Wood"));
        }
    }
}
