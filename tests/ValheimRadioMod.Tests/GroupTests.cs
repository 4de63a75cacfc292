/*
 * Checks radio groups: naming a group in the text box, sharing station, volume and on state among
 * a group's members, and the group card opened with Shift + E. The card is read back from
 * GUI.Drawn, where its rows are the drawn buttons and the selection is the one highlighted button.
 * Keys, controller buttons and mouse clicks on a row drive the card through the same frame loop as
 * other input.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimRadioMod.Tests
{
    public class GroupTests
    {
        private static string[] CardRows() => GUI.Drawn.Where(d => d.Kind == "button").Select(d => d.Text).ToArray();
        /// <summary>
        /// Single throws unless exactly one row is highlighted, so this also checks that the
        /// selection is unique.
        /// </summary>
        private static string SelectedRow() => GUI.Drawn.Single(d => d.Kind == "button" && d.Highlighted).Text;

        /// <summary>Presses the named key, or clicks the card's row with the left or right button.</summary>
        private static void PressOrClick(string action, string row)
        {
            // A left click is mouse button 0 and a right click is button 1. Any other action must
            // be a KeyCode member name, or Enum.Parse throws.
            if (action.EndsWith("click"))
                Assert.True(Event.Click(row, action == "click" ? 0 : 1));
            else
                Host.Press(System.Enum.Parse<KeyCode>(action));
        }

        private static RadioBehaviour OpenCard(params string[] otherGroups)
        {
            Host.StartWithStations();
            // One extra radio is built per name, duplicates included, before the hovered radio, so
            // the card lists groups that other radios carry.
            foreach (string group in otherGroups)
                Host.Build().SetGroup(group);
            var radio = Host.BuildAndLook();
            Host.Press(KeyCode.LeftShift, KeyCode.E);
            return radio;
        }

        [Fact]
        public void TypedNameSetsTheGroupTrimmedAndCutAtTwentyCharactersAndABlankNameLeaves()
        {
            var radio = OpenCard();

            // The 24-character entry is cut to its first 20 characters, '  A very long group ',
            // and then trimmed, which gives the 17-character result. Trimming first would have
            // kept 'A very long group na'.
            TextInput.instance.m_inputField.text = "  A very long group name";
            Host.Press(KeyCode.Return);

            Assert.Equal("A very long group", radio.Group);
            Assert.False(TextInput.IsVisible());
            radio.SetText("   ");
            Assert.Equal("", radio.Group);
        }

        [Fact]
        public void JoiningTakesTheGroupsStateAndChangesReachEveryMember()
        {
            Host.StartWithStations();
            var first = Host.Build();
            var second = Host.Build();
            PlayerLoop.Frame();
            first.SetGroup("Home");
            first.SetStation("B");
            first.SetVolume(0.3f);

            second.SetGroup("Home");
            // Joining takes the group's existing state, so second gets first's station, volume and
            // on state.
            Assert.Equal(("B", 0.3f, true), (second.CurrentStation, second.Volume, second.IsOn));

            second.SetOn(false);
            second.SetStation("A");
            second.SetVolume(0.7f);
            Assert.Equal(("A", 0.7f, false), (first.CurrentStation, first.Volume, first.IsOn));

            // After second leaves with an empty name, its changes no longer reach first.
            second.SetGroup("");
            second.SetVolume(0.1f);
            Assert.Equal(0.7f, first.Volume);
        }

        [Fact]
        public void CardListsTheGroupsOnceSortedAndTheSelectionMovesWithinThem()
        {
            OpenCard("Kitchen", "Home", "Kitchen");
            // Kitchen is listed once although two radios carry it, and the names are sorted.
            // Travel and Work appear although no radio carries them, and the selection starts on
            // the first row.
            Assert.Equal(new[] { "Home", "Kitchen", "Travel", "Work" }, CardRows());
            Assert.Equal("Home", SelectedRow());

            // Down goes to Kitchen, and button 6 steps down to Travel and then Work. Its third
            // press stays on Work, so the selection does not wrap; Up and button 4 step back to
            // Kitchen.
            Host.Press(KeyCode.DownArrow);
            Host.Press(KeyCode.JoystickButton6);
            Host.Press(KeyCode.JoystickButton6);
            Host.Press(KeyCode.JoystickButton6);
            Assert.Equal("Work", SelectedRow());
            Host.Press(KeyCode.UpArrow);
            Host.Press(KeyCode.JoystickButton4);
            Assert.Equal("Kitchen", SelectedRow());

            PlayerLoop.Run(0.2);
            // Starting from Kitchen, button 11 and then button 10 leave the selection one row
            // down, on Travel.
            Host.Press(KeyCode.JoystickButton11);
            Host.Press(KeyCode.JoystickButton10);
            Assert.Equal("Travel", SelectedRow());
        }

        [Theory]
        [InlineData("JoystickButton0")]
        [InlineData("JoystickButton2")]
        [InlineData("Return")]
        [InlineData("click")]
        public void ConfirmingAssignsTheSelectedGroupClosesTheBoxAndDoesNotToggle(string confirm)
        {
            var radio = OpenCard();
            // The card here lists Home, Travel and Work, so one step down selects Travel.
            Host.Press(KeyCode.DownArrow);

            PressOrClick(confirm, "Travel");
            // The radio is still on after 0.5 s of frames, so the confirming input, button 0 and
            // Return included, did not also toggle it.
            PlayerLoop.Run(0.5);

            Assert.Equal("Travel", radio.Group);
            Assert.False(TextInput.IsVisible());
            Assert.True(radio.IsOn);
        }

        [Theory]
        [InlineData("JoystickButton3")]
        [InlineData("Delete")]
        [InlineData("rightclick")]
        public void RemovingTakesTheSelectedGroupOffEveryRadio(string remove)
        {
            var radio = OpenCard("Kitchen");
            radio.SetGroup("Kitchen");
            // The rows are Home, Kitchen, Travel and Work, so one step down selects Kitchen, which
            // both radios carry.
            Host.Press(KeyCode.DownArrow);

            PressOrClick(remove, "Kitchen");
            PlayerLoop.Run(0.04);

            Assert.All(RadioBehaviour.AllRadios, r => Assert.Equal("", r.Group));
            Assert.Equal(new[] { "Home", "Travel", "Work" }, CardRows());
        }
    }
}
