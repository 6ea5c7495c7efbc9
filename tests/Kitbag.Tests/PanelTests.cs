/*
 * Drives the Kitbag panel, opened from the inventory, and its loadout-editing window. It uses
 * simulated clicks, field text, keys, the wheel and the pointer, and reads the drawn UI back
 * through the screen command. Panel gives each test two saved loadouts with Main active. Click
 * pairs a button press with a screen read, so an assertion sees the state the press left. Delete
 * and Replace act only on a second press.
 */
using System.IO;
using Xunit;

namespace Kitbag.Tests
{
    public class PanelTests
    {
        private static Play Panel()
        {
            var play = new Play();
            play.Do("kitbag save Main", "kitbag save Boss run", "inventory", "click Kitbag");
            return play;
        }

        private static string Click(Play play, string label) => play.Do("click " + label, "screen");

        [Fact]
        public void PanelListsLoadoutsAndItsButtonsActOnThem()
        {
            var play = Panel();
            string screen = play.Do("screen");
            // Each loadout is a button with the active one tagged, and field 1 starts with the
            // selected loadout's name.
            Assert.Contains("[Main  (active)]\n[Boss run]\nfield 1: \"Main\"", screen);
            Assert.Contains("Pick a loadout. Use makes it the one O refills from.", screen);

            // While field 1 has focus, the O key does nothing and the reply is empty; Return ends
            // the edit, and O then runs.
            Assert.Equal("", play.Do("field 1 Farm", "key O"));
            Assert.Contains("Kitbag: Main is all set.", play.Do("key Return", "key O"));
            // Save as new takes the name typed into the field, Farm, and does not make it active.
            Assert.Contains("Saved Farm: 12 slots. Press Use to make it the active one.", Click(play, "Save as new"));
            // Clicking an entry selects it, and the field is then overwritten with the new name
            // for Rename.
            play.Do("click Boss run", "field 1 Boss fight");
            Assert.Contains("Renamed Boss run to Boss fight.", Click(play, "Rename"));
            Assert.Contains("Boss fight is the active loadout. O refills from it.", Click(play, "Use"));
            // Death run marks the selected loadout, and both tags show together on its button.
            Assert.Contains("[Boss fight  (active, death run)]", Click(play, "Death run"));
            Assert.Contains("[Equip worn items: on]", Click(play, "Equip worn items"));
            // The toggle reaches the settings file at once, with no separate save step.
            Assert.Contains("AutoEquip = true", File.ReadAllText(play.Path("com.callazo.kitbag.cfg")));
            Assert.Contains("Kitbag: Boss fight is all set.", Click(play, "Run now"));
            // The first Delete press only asks; the second deletes the loadout and removes it from
            // the file.
            Assert.Contains("Press Delete again to delete Boss fight.", Click(play, "Delete"));
            Assert.Contains("Deleted Boss fight.", Click(play, "Delete"));
            Assert.DoesNotContain("Boss fight", File.ReadAllText(play.LoadoutFile));
            // Closing the inventory hides the panel entirely, so screen returns nothing.
            Assert.Equal("", play.Do("close", "screen"));
        }

        [Fact]
        public void LoadoutWindowEditsTheSelectedLoadout()
        {
            var play = Panel();
            string window = play.Do("click Edit loadout", "screen");
            Assert.Contains("Editing Main", window);
            Assert.Contains("Loadout: Main\n126\nloadout grid:\n  1,1  SwordIron x1 level 2 (worn)", window);

            // Clicking a player cell and then an empty loadout cell copies that item into the
            // slot, keeping its level and style, and marks it worn.
            string added = play.Do("cell player 2,1", "cell loadout 5,2", "screen");
            Assert.Contains("Added Wood shield (level 1, style 1) to Main, slot 5,2.", added);
            Assert.Contains("Wood shield, slot 5,2 (one per slot)\n[Worn: yes]", added);
            // The pattern allows any run of spaces, because the file pads the prefab column.
            Assert.Matches(@"  5,2  ShieldWood +x1  worn  level 1  style 1", File.ReadAllText(play.LoadoutFile));

            // Clicking the filled slot and then an empty one moves the entry from 5,2 to 6,2; the
            // Worn toggle then drops the worn flag from the file line.
            Assert.Contains("Wood shield, slot 6,2 (one per slot)\n[Worn: no]", play.Do("cell loadout 5,2", "cell loadout 6,2", "click Worn: yes", "screen"));
            Assert.Matches(@"  6,2  ShieldWood +x1  level 1  style 1", File.ReadAllText(play.LoadoutFile));
            Assert.Contains("[Main  (active)]", play.Do("click Done editing", "screen"));
        }
    
        [Fact]
        public void DeleteAndReplaceConfirmOnlyTheSamePressOnTheSameLoadoutInTime()
        {
            var play = Panel();
            // A pending Replace press must not count as the first Delete press, so Delete asks for
            // confirmation.
            play.Do("click Replace");
            Assert.Contains("Press Delete again to delete Main.", Click(play, "Delete"));
            // Selecting a different loadout drops the pending confirmation, so Delete asks again.
            play.Do("click Boss run");
            Assert.Contains("Press Delete again to delete Boss run.", Click(play, "Delete"));
            // After a five-second wait the pending Delete has lapsed, so the next press asks once
            // more.
            play.Do("wait 5");
            Assert.Contains("Press Delete again to delete Boss run.", Click(play, "Delete"));
            // Three spawned Resin fill one more cell, so the replaced loadout has 13 slots instead
            // of 12.
            play.Do("spawn Resin 3");
            Assert.Contains("Replaced Boss run: 13 slots.", play.Do("click Replace", "click Replace", "screen"));
            Assert.Contains("Boss run: 13 slots", play.Do("kitbag list"));
        }

        [Fact]
        public void RenameCarriesTheActiveAndDeathRunNamesAndDeleteClearsThem()
        {
            var play = Panel();
            // Boss run is marked as the death run, and the death makes it active. Main and Boss
            // run are then renamed to Home and Boss fight.
            play.Do("click Boss run", "click Death run", "die", "click Main", "field 1 Home", "click Rename", "click Boss run", "field 1 Boss fight", "click Rename");
            Assert.Contains("[Home]\n[Boss fight  (active, death run)]", play.Do("screen"));
            string file = File.ReadAllText(play.LoadoutFile);
            Assert.Contains("active: Boss fight\ndeathrun: Boss fight\n", file);
            // The recovering line holds the grave as digits and colons, followed by the name to
            // return to, which the rename carried to Home.
            Assert.Matches("recovering: [0-9:]+ Home\n", file);

            // Deleting both loadouts empties the active name and drops the deathrun line. The
            // recovering line keeps the grave but loses the return name.
            play.Do("click Delete", "click Delete", "click Home", "click Delete", "click Delete");
            file = File.ReadAllText(play.LoadoutFile);
            Assert.Contains("active: \n", file);
            Assert.DoesNotContain("\ndeathrun:", file);
            Assert.Matches("recovering: [0-9:]+ \n", file);
        }

        [Fact]
        public void SaveAsNewTakesTheNextFreeNameAndRefusesATakenOne()
        {
            var play = Panel();
            // The field holds Loadout 1 when it is saved, and is then cleared, so the next unnamed
            // saves count on to Loadout 2 and Loadout 3.
            play.Do("field 1 Loadout 1", "click Save as new", "field 1");
            Assert.Contains("Saved Loadout 2: 12 slots.", Click(play, "Save as new"));
            Assert.Contains("Saved Loadout 3: 12 slots.", Click(play, "Save as new"));
            // Names are compared without regard to case, so boss RUN collides with Boss run.
            play.Do("field 1 boss RUN");
            Assert.Contains("There's already a loadout called boss RUN.", Click(play, "Save as new"));
        }

        [Fact]
        public void ListScrollsPastSixOnlyUnderThePointer()
        {
            var play = Panel();
            // Five unnamed saves make seven loadouts, one more than the six the list shows.
            play.Do("field 1", "click Save as new", "click Save as new", "click Save as new", "click Save as new", "click Save as new");
            // The wheel scrolls only while the pointer is over the list: the first turn does
            // nothing, the one over Loadouts hides Main and shows Loadout 5, and turning back
            // shows Main again.
            Assert.Contains("[Main  (active)]", play.Do("wheel -1", "screen"));
            string scrolled = play.Do("point Loadouts", "wheel -1", "screen");
            Assert.DoesNotContain("[Main", scrolled);
            Assert.Contains("[Loadout 5]", scrolled);
            Assert.Contains("[Main  (active)]", play.Do("wheel 1", "screen"));
        }

        [Fact]
        public void WindowAddsStacksMovesSwapsAndRemovesSlots()
        {
            var play = Panel();
            play.Do("click Edit loadout");
            // Wood from player cell 1,2 lands on the loadout's Wood slot and adds to it: 30 + 20 =
            // 50.
            Assert.Contains("Added Wood x20 to slot 1,2: x50 now.", play.Do("cell player 1,2", "cell loadout 1,2", "screen"));
            // The Stone goes into empty slot 8,4 first; it is then picked up again and dropped
            // onto the Stone already in 2,2, which merges the two.
            Assert.Contains("Stacked Stone: x40 in slot 2,2.", play.Do("cell player 2,2", "cell loadout 8,4", "cell loadout 8,4", "cell loadout 2,2", "screen"));
            // Clicking one filled slot and then another swaps them, so Wood and Stone trade
            // places.
            play.Do("cell loadout 1,2", "cell loadout 2,2");
            Assert.Contains("loadout grid:\n  1,1  SwordIron x1 level 2 (worn)\n  2,1  ShieldWood x1 level 1 style 1 (worn)\n  3,1  Bow x1 level 1\n  4,1  Hammer x1\n  6,1  ArrowWood x40 (worn)\n  1,2  Stone x40\n  2,2  Wood x50",
                play.Do("screen"));

            // The Bow is dropped with a click away from the grid, the Hammer is dropped on the
            // Kitbag button, the arrows get a right click, and the sword uses the Take out button.
            // All go except the Hammer.
            play.Do("cell loadout 3,1", "point 5 5", "mouse 0", "cell loadout 4,1", "point Kitbag", "mouse 0", "cell loadout 6,1 right", "cell loadout 1,1", "click Take out of the loadout");
            string left = play.Do("kitbag show");
            Assert.DoesNotContain("Bow", left);
            Assert.Contains("Hammer", left);
            Assert.DoesNotContain("Arrow", left);
            Assert.DoesNotContain("Iron sword", left);
        }

        [Fact]
        public void AmountStaysBetweenOneAndTheStackSize()
        {
            var play = Panel();
            play.Do("click Edit loadout", "cell loadout 1,2", "cell loadout 1,2");
            // Field 1 holds the selected slot's amount. Plus adds 1 (30 to 31) and adds 10 with
            // Shift held (41); the minus presses stop at 1.
            Assert.Contains("field 1: \"31\"", play.Do("click +", "screen"));
            Assert.Contains("field 1: \"41\"", play.Do("hold LeftShift", "click +", "screen"));
            Assert.Contains("field 1: \"1\"", play.Do("click -", "click -", "click -", "click -", "click -", "screen"));
            // Max sets Wood's stack size, 50. Typed text keeps only its digits, so 7x gives 7, and
            // 900 is cut back to 50.
            Assert.Contains("field 1: \"50\"", play.Do("release LeftShift", "click Max", "screen"));
            Assert.Contains("field 1: \"7\"", play.Do("field 1 7x", "key Return", "screen"));
            Assert.Contains("field 1: \"50\"", play.Do("field 1 900", "key Return", "screen"));
            Assert.Contains("1,2  Wood (Wood) x50", play.Do("kitbag show"));
        }
    }
}
