/*
 * Adds a group picker beside the game's text input dialog. Whenever TextInput is visible, it lists
 * the default suggestions plus every group used by a radio, navigable by arrows, D-pad, mouse or
 * gamepad. Confirming assigns the chosen group, or on Enter the typed text, to the hovered radio
 * and closes the dialog. Deleting clears that group from all radios. Update sets isOpen and
 * rebuilds displayGroups each frame, and OnGUI draws from those fields.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;

namespace ValheimRadioMod
{
    public class GroupSelectionUI : MonoBehaviour
    {
        private List<string> displayGroups = new List<string>();
        public static GroupSelectionUI Instance { get; private set; }
        /// <summary>
        /// Set to Time.time whenever a confirm writes a group or text to a radio and closes the
        /// dialog.
        /// </summary>
        public static float LastConfirmTime = 0f;

        private int selectedIndex;
        private bool isOpen;
        /// <summary>
        /// Time of the last accepted D-pad move, shared by up and down for the 0.2 s debounce.
        /// </summary>
        private float lastDpadTime;

        private static readonly string[] DefaultSuggestions = new[] { "Home", "Work", "Travel" };

        private void Awake()
        {
            if (Instance != null) { Destroy(this); return; }
            Instance = this;
        }

        private void Update()
        {
            isOpen = TextInput.IsVisible();
            if (!isOpen) return;

            RefreshGroupList();

            // Controller buttons / arrow keys
            if (Input.GetKeyDown(KeyCode.JoystickButton4) || Input.GetKeyDown(KeyCode.UpArrow))
                selectedIndex = Mathf.Max(0, selectedIndex - 1);
            if (Input.GetKeyDown(KeyCode.JoystickButton6) || Input.GetKeyDown(KeyCode.DownArrow))
                selectedIndex = Mathf.Min(displayGroups.Count - 1, selectedIndex + 1);

            // Controller navigation (with debounce)
            if (ZInput.GetButtonDown("JoyDPadUp"))
            {
                if (Time.time - lastDpadTime > 0.2f)
                {
                    selectedIndex = Mathf.Max(0, selectedIndex - 1);
                    lastDpadTime = Time.time;
                }
            }
            if (ZInput.GetButtonDown("JoyDPadDown"))
            {
                if (Time.time - lastDpadTime > 0.2f)
                {
                    selectedIndex = Mathf.Min(displayGroups.Count - 1, selectedIndex + 1);
                    lastDpadTime = Time.time;
                }
            }

            // Confirm: A / X
            if (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonX") || Input.GetKeyDown(KeyCode.JoystickButton0))
                ConfirmSelected();

            // Enter: use typed text, otherwise the selected group
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Non-blank typed text takes precedence and is written, trimmed, to the hovered
                // radio. With blank text or no hovered radio, the highlighted group is confirmed
                // instead. Returning skips the delete check in the same frame.
                string typed = TryGetTextInputContent();
                if (!string.IsNullOrWhiteSpace(typed))
                {
                    var radio = RadioBehaviour.GetFirstHovered();
                    if (radio != null)
                    {
                        radio.SetText(typed.Trim());
                        LastConfirmTime = Time.time;
                        TextInput.instance?.Hide();
                        return;
                    }
                }
                ConfirmSelected();
                return;
            }

            // Delete: Y / Delete key
            if (ZInput.GetButtonDown("JoyButtonY") || Input.GetKeyDown(KeyCode.JoystickButton3) || Input.GetKeyDown(KeyCode.Delete))
                DeleteSelected();
        }

        private void OnGUI()
        {
            if (!isOpen || displayGroups.Count == 0) return;

            float width = 300f;
            float rowHeight = 26f;
            // Room for the title, one 26-pixel row per group and a hint line. Three groups give 32
            // + 78 + 24 = 134 pixels.
            float panelHeight = 32f + displayGroups.Count * rowHeight + 24f;
            float x = (Screen.width - width) / 2f;
            float y = Screen.height * 0.3f;

            GUI.Box(new Rect(x, y, width, panelHeight), "Gruppe wählen");

            for (int i = 0; i < displayGroups.Count; i++)
            {
                Rect optionRect = new Rect(x + 8f, y + 30f + i * rowHeight, width - 16f, rowHeight - 2f);
                GUI.backgroundColor = (i == selectedIndex) ? new Color(1f, 0.9f, 0.4f) : Color.white;

                if (GUI.Button(optionRect, displayGroups[i]))
                {
                    selectedIndex = i;
                    ConfirmSelected();
                }

                // Right-click to delete
                if (Event.current.type == EventType.MouseDown && Event.current.button == 1 && optionRect.Contains(Event.current.mousePosition))
                {
                    selectedIndex = i;
                    DeleteSelected();
                    Event.current.Use();
                }

                // Reset so the highlight colour does not spill onto the next row or later
                // controls.
                GUI.backgroundColor = Color.white;
            }

            // Hint line
            GUI.Label(new Rect(x + 8f, y + panelHeight - 22f, width - 16f, 20f),
                "Enter/A = wählen    Y/Entf/Rechtsklick = löschen");
        }

        private void RefreshGroupList()
        {
            // Seeding with the defaults keeps them listed even after a delete. The set drops
            // duplicate names, and empty groups are skipped.
            var set = new HashSet<string>(DefaultSuggestions);

            foreach (var radio in RadioBehaviour.AllRadios)
            {
                if (radio == null) continue;
                if (!string.IsNullOrEmpty(radio.Group))
                    set.Add(radio.Group);
            }

            displayGroups = set.OrderBy(g => g).ToList();
            // Pulls the selection back when the list shrank, such as after a delete.
            if (selectedIndex >= displayGroups.Count)
                selectedIndex = Mathf.Max(0, displayGroups.Count - 1);
        }

        /// <summary>
        /// A/X/Enter: assign the selected group to the hovered radio and close the text input.
        /// </summary>
        private void ConfirmSelected()
        {
            if (selectedIndex < 0 || selectedIndex >= displayGroups.Count) return;

            string selectedGroup = displayGroups[selectedIndex];
            var hoveredRadio = RadioBehaviour.GetFirstHovered();
            // Without a hovered radio nothing changes and the dialog stays open.
            if (hoveredRadio != null)
            {
                hoveredRadio.SetGroup(selectedGroup);
                LastConfirmTime = Time.time;
                TextInput.instance?.Hide();
            }
        }

        /// <summary>
        /// Y/Delete/Right-click: Remove the selected group from all radios.
        /// </summary>
        private void DeleteSelected()
        {
            if (selectedIndex < 0 || selectedIndex >= displayGroups.Count) return;

            string groupToDelete = displayGroups[selectedIndex];
            foreach (var radio in RadioBehaviour.AllRadios)
            {
                if (radio != null && radio.Group == groupToDelete)
                    radio.SetGroup("");
            }

            // The deleted name drops out of the list unless it is one of the defaults.
            RefreshGroupList();
        }

        private string TryGetTextInputContent()
        {
            try
            {
                if (TextInput.instance == null) return "";
                // Reads the dialog's private field under either of two names, then its text
                // property by reflection, so the field's type does not matter. Any missing piece
                // or exception yields an empty string, which makes Enter fall back to the
                // highlighted group.
                var field = AccessTools.Field(typeof(TextInput), "m_textField")
                         ?? AccessTools.Field(typeof(TextInput), "m_inputField");
                if (field == null) return "";

                var value = field.GetValue(TextInput.instance);
                if (value == null) return "";

                return value.GetType().GetProperty("text")?.GetValue(value)?.ToString() ?? "";
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"Could not read TextInput content: {ex.Message}");
                return "";
            }
        }
    }
}
