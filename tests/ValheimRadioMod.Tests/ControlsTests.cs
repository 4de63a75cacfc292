/*
 * Checks how a placed radio responds to keyboard, controller and scroll input while the local
 * player hovers it, and how the same input behaves once nothing is hovered. Each test starts a
 * fresh host with stations A and B, builds a radio and looks at it. It then feeds key sets through
 * Host.Press, or one-frame axis values through Scroll. The frames of PlayerLoop carry the input
 * into the radio, so the holding time in seconds decides whether a press counts as short or held.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimRadioMod.Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// The axis value lasts one frame only, so each call is a single wheel notch as the radio
        /// sees it, whatever the size of the delta.
        /// </summary>
        private static void Scroll(float delta)
        {
            Input.SetAxis("Mouse ScrollWheel", delta);
            PlayerLoop.Frame();
        }

        [Fact]
        public void HoverTextShowsTheStateAndTheKeysOfTheLastInputDevice()
        {
            Host.StartWithStations();
            var radio = Host.BuildAndLook();
            radio.SetStation("B");
            PlayerLoop.Frame();

            // Host.Start cleared the last-input flag, so the labels are the keyboard ones until a
            // controller button is pressed.
            string text = Hud.instance.m_hoverText;
            Assert.StartsWith("<size=16><b>Radio</b></size> (on)\n<color=#FFD700>B</color>\n<color=#AAAAAA>Hit</color>\n", text);
            Assert.Contains("[<color=yellow><b>E</b></color>] Turn on/off\n[<color=yellow><b>Hold E</b></color>] Next station\n" +
                            "[<color=yellow><b>Shift + E</b></color>] Group: no group\n[<color=yellow><b>Mouse wheel</b></color>] Volume (50 %)", text);

            // One press of a controller button is enough to switch every label to the controller's
            // button names.
            Host.Press(0.1, KeyCode.JoystickButton1);
            Assert.Contains("[<color=yellow><b>A</b></color>] Turn on/off\n[<color=yellow><b>X</b></color>] Next station\n" +
                            "[<color=yellow><b>Y</b></color>] Group", Hud.instance.m_hoverText);
        }

        [Fact]
        public void EShortTogglesAndEHeldGoesToTheNextStationOnceAndWraps()
        {
            Host.StartWithStations();
            var radio = Host.BuildAndLook();
            string[] stations = AudioManager.Instance.StationNames.ToArray();

            Host.Press(KeyCode.E);
            Assert.False(radio.IsOn);
            Host.Press(KeyCode.E);
            Assert.True(radio.IsOn);

            // A 1.5 s hold counts as one long press, so it steps A to B only once and not once per
            // frame. The next hold wraps from the last of the two stations back to the first
            // without turning the radio off.
            Host.Press(1.5, KeyCode.E);
            Assert.Equal(stations[1], radio.CurrentStation);
            Host.Press(1.5, KeyCode.E);
            Assert.Equal(stations[0], radio.CurrentStation);
            Assert.True(radio.IsOn);
        }

        [Fact]
        public void ShiftEOpensTheGroupBoxWithoutToggling()
        {
            Host.StartWithStations();
            var radio = Host.BuildAndLook();

            Host.Press(KeyCode.LeftShift, KeyCode.E);

            Assert.True(TextInput.IsVisible());
            Assert.Equal("Group", TextInput.instance.m_topic);
            Assert.True(radio.IsOn);
        }

        [Fact]
        public void WheelStepsTheHoveredRadiosVolumeWithinItsRangeElseZoomsTheCamera()
        {
            Host.StartWithStations();
            var radio = Host.BuildAndLook();
            float zoom = GameCamera.instance.m_distance;

            // The volume starts at 0.5 and moves 0.05 per notch. +1 gives 0.55, and -3 gives 0.5
            // again rather than 0.4, since only the sign counts; at 1 the step up is clamped.
            Scroll(1f);
            Assert.Equal(0.55f, radio.Volume, 0.001f);
            Scroll(-3f);
            Assert.Equal(0.5f, radio.Volume, 0.001f);
            radio.SetVolume(1f);
            Scroll(1f);
            Assert.Equal(1f, radio.Volume);
            // While a radio is hovered, the wheel is taken from the camera, so the zoom distance
            // is unchanged.
            Assert.Equal(zoom, GameCamera.instance.m_distance);

            Player.m_localPlayer.m_hovering = null;
            // After the hover is dropped, the loop runs 0.3 s before scrolling; the notch then
            // zooms the camera and leaves the volume alone.
            PlayerLoop.Run(0.3);
            Scroll(1f);
            Assert.Equal(1f, radio.Volume);
            Assert.NotEqual(zoom, GameCamera.instance.m_distance);
        }

        [Fact]
        public void ControllerButtonsToggleChangeStationVolumeAndOpenTheGroupBox()
        {
            Host.StartWithStations();
            var radio = Host.BuildAndLook();
            string first = radio.CurrentStation;

            Host.Press(KeyCode.JoystickButton0);
            Assert.False(radio.IsOn);
            Host.Press(KeyCode.JoystickButton0);
            Assert.True(radio.IsOn);

            // Holding button 0 for 1.3 s lowers the volume from 0.5 to 0.4 instead of toggling.
            // Holding button 3 as long raises it back without opening the group box.
            Host.Press(1.3, KeyCode.JoystickButton0);
            Assert.Equal((0.4f, true), ((float)System.Math.Round(radio.Volume, 3), radio.IsOn));
            Host.Press(1.3, KeyCode.JoystickButton3);
            Assert.Equal(0.5f, radio.Volume, 0.001f);
            Assert.False(TextInput.IsVisible());

            // With two stations a second step would return to the first, so an unchanged station
            // after two quick presses shows that the second press was ignored. After 0.5 s a press
            // counts again and wraps back.
            Host.Press(KeyCode.JoystickButton2);
            Host.Press(KeyCode.JoystickButton2);
            Assert.NotEqual(first, radio.CurrentStation);
            PlayerLoop.Run(0.5);
            Host.Press(KeyCode.JoystickButton2);
            Assert.Equal(first, radio.CurrentStation);

            // A short press of button 3 opens the group box, unlike the long hold above.
            Host.Press(KeyCode.JoystickButton3);
            Assert.True(TextInput.IsVisible());
        }

        [Fact]
        public void EmoteAndInventoryAreRefusedOnlyWhileARadioIsHovered()
        {
            Host.StartWithStations();
            Host.BuildAndLook();

            // While a radio is hovered, StartEmote returns false and Show leaves the inventory
            // hidden. Both work again once the hover is cleared and frames have run.
            Assert.False(Player.m_localPlayer.StartEmote("wave"));
            InventoryGui.instance.Show();
            Assert.False(InventoryGui.instance.m_visible);

            Player.m_localPlayer.m_hovering = null;
            PlayerLoop.Run(0.3);
            Assert.True(Player.m_localPlayer.StartEmote("wave"));
            InventoryGui.instance.Show();
            Assert.True(InventoryGui.instance.m_visible);
        }
    }
}
