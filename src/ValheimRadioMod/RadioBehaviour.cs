/*
 * Attaches to each placed radio piece, plays a station through a 3D AudioSource, and lets the
 * hovering player toggle it, change station, change volume and set a group name with keyboard,
 * mouse or controller. Station, on/off, volume and group live in public fields that are mirrored
 * to the networked ZDO. Each setter claims ownership, changes the field, saves it, then pushes the
 * same values to every other loaded radio with the same group name. Each Update re-reads the ZDO
 * so changes made elsewhere arrive, then keeps the AudioSource in step with the clip and position
 * AudioManager reports for the station. Hover is a short time window that GetHoverText reopens on
 * each call, and static sets let Harmony patches see whether any radio is hovered.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimRadioMod
{
    /// <summary>
    /// Interact and UseItem always return false, so the game's own use action does nothing here;
    /// all radio input is read directly in Update while the hover window is open.
    /// </summary>
    public class RadioBehaviour : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        public string CurrentStation = "";
        public bool IsOn = true;
        public float Volume = 0.5f;
        public string Group = "";
        /// <summary>
        /// Press timestamps use -1 for "no press in progress"; the input checks test &gt; 0.
        /// </summary>
        private float ePressTime = -1f;
        private float aPressTime = -1f;
        private float yPressTime = -1f;
        /// <summary>
        /// A release before 0.6 s counts as a short press, and holding at least 0.6 s counts as a
        /// hold.
        /// </summary>
        private const float LongPressDuration = 0.6f;
        /// <summary>
        /// The last IsOn value Update has seen, used to detect on/off changes that arrive from the
        /// ZDO and force a clip restart.
        /// </summary>
        private bool wasOn = false;
        private bool initialized = false;
        private float lastInputSwitchTime = -1f;
        /// <summary>
        /// Keyboard and controller modes can switch at most once per 0.3 s; the same delay
        /// debounces input after GroupSelectionUI confirms.
        /// </summary>
        private const float InputSwitchDelay = 0.3f;

        // A/Y volume hold tracking
        private float lastVolumeTick = -1f;
        private const float VolumeHoldDelay = 0.6f;
        /// <summary>
        /// Trace: A pressed at t=0 lowers volume at 0.6, 1.2 and 1.8 s, which is 0.15 in total; A
        /// and Y share lastVolumeTick.
        /// </summary>
        private const float VolumeTickInterval = 0.6f;

        /// <summary>
        /// Holds every radio between Awake and OnDestroy, and is used for group sync and
        /// GetFirstHovered.
        /// </summary>
        public static readonly HashSet<RadioBehaviour> AllRadios = new HashSet<RadioBehaviour>();
        /// <summary>
        /// Entries are added in GetHoverText and removed by Update once the window closes, or in
        /// OnDestroy.
        /// </summary>
        private static readonly HashSet<RadioBehaviour> HoveredRadios = new HashSet<RadioBehaviour>();
        /// <summary>
        /// Static, so every radio shows the same prompt style and reacts to the same mode.
        /// </summary>
        private static bool lastInputWasController = false;

        // Cooldown after cycling stations to prevent rapid double-changes
        private float lastStationChangeTime = -1f;

        /// <summary>
        /// Read by the Harmony prefixes that block emotes and the inventory.
        /// </summary>
        public static bool IsAnyHovered => HoveredRadios.Count > 0;
        public float HoverEndTime => hoverEndTime;

        public static RadioBehaviour GetFirstHovered()
        {
            // Tests the hover window itself rather than HoveredRadios, so a radio counts before
            // Update prunes it; with several hovered, HashSet order decides which is returned.
            foreach (var r in AllRadios)
            {
                if (r != null && Time.time < r.hoverEndTime)
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Time.time until which this radio counts as hovered; 0 means never hovered.
        /// </summary>
        private float hoverEndTime = 0f;
        private AudioSource audioSource;
        /// <summary>
        /// Makes the next playback step reassign the clip and seek, even if the same clip is
        /// playing.
        /// </summary>
        private bool forceClipRefresh = false;
        private ZNetView znetView;

        /// <summary>
        /// Loop is off, so when a clip ends isPlaying turns false and Update restarts playback from
        /// whatever GetCurrentPlayback returns; linear rolloff fades to silence at 30 units.
        /// </summary>
        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.maxDistance = 30f;
            audioSource.loop = false;
            audioSource.volume = Volume;

            znetView = GetComponent<ZNetView>();

            AllRadios.Add(this);

            // Moves every material, including on inactive children, to the piece shader when it
            // exists; the edited array is assigned back so the renderer uses it.
            Shader pieceShader = Shader.Find("Custom/Piece");
            if (pieceShader != null)
            {
                Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    Material[] mats = r.materials;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        if (mats[j] != null)
                            mats[j].shader = pieceShader;
                    }
                    r.materials = mats;
                }
            }
        }

        /// <summary>
        /// wasOn is seeded after the ZDO load, so the first Update does not see a false on/off
        /// change.
        /// </summary>
        private void Start()
        {
            LoadFromZDO();
            wasOn = IsOn;
            initialized = true;

            // Pick first station if unset
            if (string.IsNullOrEmpty(CurrentStation) && AudioManager.Instance != null && AudioManager.Instance.StationNames.Count > 0)
            {
                // The loop only takes the first name in StationNames enumeration order.
                foreach (var s in AudioManager.Instance.StationNames)
                {
                    CurrentStation = s;
                    break;
                }
                // This only persists if this client owns the ZDO.
                SaveToZDO();
            }

            // Force refresh on world load so AudioSource gets the clip
            if (IsOn)
                forceClipRefresh = true;
        }

        /// <summary>
        /// Removing from both static sets stops them from holding destroyed radios.
        /// </summary>
        private void OnDestroy()
        {
            AllRadios.Remove(this);
            HoveredRadios.Remove(this);
        }

        /// <summary>
        /// Each key falls back to the current field value when the ZDO does not have it.
        /// </summary>
        private void LoadFromZDO()
        {
            if (znetView == null || !znetView.IsValid()) return;
            CurrentStation = znetView.GetZDO().GetString("station", CurrentStation);
            IsOn = znetView.GetZDO().GetBool("on", IsOn);
            Volume = znetView.GetZDO().GetFloat("volume", Volume);
            Group = znetView.GetZDO().GetString("group", Group);
        }

        private void SaveToZDO()
        {
            // Only the owner writes; a non-owner's change is overwritten by the next LoadFromZDO,
            // which is why the setters claim ownership first.
            if (znetView == null || !znetView.IsValid() || !znetView.IsOwner()) return;
            znetView.GetZDO().Set("station", CurrentStation);
            znetView.GetZDO().Set("on", IsOn);
            znetView.GetZDO().Set("volume", Volume);
            znetView.GetZDO().Set("group", Group);
        }

        /// <summary>
        /// Order of steps: input-mode detection, hover pruning, hovered input, ZDO reload, on/off
        /// change detection, playback sync, and scroll volume.
        /// </summary>
        private void Update()
        {
            bool controllerInputNow = IsAnyControllerInput();
            // Mouse movement counts only above 1 unit per frame, so small drift does not switch
            // modes.
            bool mouseMovedOrKeyboard = Input.anyKeyDown || Mathf.Abs(Input.GetAxis("Mouse X")) > 1f || Mathf.Abs(Input.GetAxis("Mouse Y")) > 1f || Mathf.Abs(Input.GetAxis("Mouse ScrollWheel")) > 0.01f;

            if (Time.time - lastInputSwitchTime > InputSwitchDelay)
            {
                // Each branch needs the other input type to be absent in the same frame.
                if (controllerInputNow && !mouseMovedOrKeyboard && !lastInputWasController)
                {
                    lastInputWasController = true;
                    lastInputSwitchTime = Time.time;
                }
                else if (mouseMovedOrKeyboard && !controllerInputNow && lastInputWasController)
                {
                    lastInputWasController = false;
                    lastInputSwitchTime = Time.time;
                }
            }
            if (Time.time >= hoverEndTime)
            {
                HoveredRadios.Remove(this);
            }

            // Mutes while timeScale is 0 without stopping playback, so the position is kept.
            audioSource.mute = Time.timeScale == 0f;

            // Handle interaction while hovered
            if (Time.time < hoverEndTime && !TextInput.IsVisible())
            {
                // Debounce: if A was just pressed to confirm the GroupSelector, do not
                // let it immediately trigger turn-off on this radio.
                if (GroupSelectionUI.LastConfirmTime > 0f && Time.time - GroupSelectionUI.LastConfirmTime < InputSwitchDelay)
                {
                    // The return also skips the ZDO reload and playback sync for up to 0.3 s after
                    // a confirm.
                    return;
                }

                // Controller A pressed: start timing for toggle / volume hold
                if (Input.GetKeyDown(KeyCode.JoystickButton0) || ZInput.GetButtonDown("JoyButtonA"))
                {
                    if (Time.time - GroupSelectionUI.LastConfirmTime > InputSwitchDelay)
                    {
                        aPressTime = Time.time;
                    }
                }

                // Controller A for turn off/on (with A/Y hold for volume)
                if (Input.GetKey(KeyCode.JoystickButton0) || ZInput.GetButton("JoyButtonA"))
                {
                    if (aPressTime > 0 && (Time.time - aPressTime >= LongPressDuration) && (Time.time - lastVolumeTick >= VolumeTickInterval))
                    {
                        SetVolume(Volume - 0.05f);
                        lastVolumeTick = Time.time;
                    }
                }

                if (Input.GetKeyUp(KeyCode.JoystickButton0) || ZInput.GetButtonUp("JoyButtonA"))
                {
                    // Example: press at 10.0 and release at 10.4 toggles; release at 11.0 only
                    // ends the volume steps.
                    if (aPressTime > 0 && (Time.time - aPressTime < LongPressDuration))
                    {
                        SetOn(!IsOn);
                    }
                    aPressTime = -1f;
                }

                // Controller X = next station (short press only)
                if (ZInput.GetButtonDown("JoyButtonX") || Input.GetKeyDown(KeyCode.JoystickButton2))
                {
                    // X changes station at most once per 0.5 s.
                    if (Time.time - lastStationChangeTime > 0.5f)
                    {
                        CycleStation();
                        lastStationChangeTime = Time.time;
                    }
                }

                // Controller Y opens Renaming / Y hold for volume
                if (Input.GetKeyDown(KeyCode.JoystickButton3))
                {
                    yPressTime = Time.time;
                }

                if (Input.GetKey(KeyCode.JoystickButton3) && yPressTime > 0 && (Time.time - yPressTime >= LongPressDuration) && (Time.time - lastVolumeTick >= VolumeTickInterval))
                {
                    SetVolume(Volume + 0.05f);
                    lastVolumeTick = Time.time;
                }

                if (Input.GetKeyUp(KeyCode.JoystickButton3))
                {
                    if (yPressTime > 0 && (Time.time - yPressTime < LongPressDuration))
                    {
                        // A short Y press opens the rename prompt; a hold raises volume instead.
                        OpenGroupRename();
                    }
                    yPressTime = -1f;
                }

                // Keyboard
                if (!lastInputWasController)
                {
                    // E short press toggle, E hold cycle
                    if (ZInput.GetKeyDown(KeyCode.E))
                    {
                        ePressTime = Time.time;
                    }
                    if (ZInput.GetKey(KeyCode.E) && ePressTime > 0 && (Time.time - ePressTime >= LongPressDuration))
                    {
                        // Cycles once as soon as 0.6 s pass, then clears the timestamp so holding
                        // longer does not cycle again and the release does not toggle.
                        CycleStation();
                        ePressTime = -1f;
                    }
                    if (ZInput.GetKeyUp(KeyCode.E) && ePressTime > 0 && (Time.time - ePressTime < LongPressDuration))
                    {
                        SetOn(!IsOn);
                        ePressTime = -1f;
                    }

                    // Shift+E rename
                    if (ZInput.GetKeyDown(KeyCode.E) && (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)))
                    {
                        // The same key-down set ePressTime above, so clearing it stops the release
                        // from also toggling.
                        OpenGroupRename();
                        ePressTime = -1f;
                    }
                }
            }
            else
            {
                // Leaving hover cancels any pending press, so a later release does not act on this
                // radio.
                aPressTime = -1f;
                yPressTime = -1f;
                ePressTime = -1f;
            }

            // Always try to load from ZDO for multiplayer sync
            if (znetView != null && znetView.IsValid())
            {
                // Runs every frame, so the fields always take the ZDO values, including this
                // client's own saved ones.
                LoadFromZDO();
            }

            // Catches on/off changes from any source, including other players via the ZDO, and
            // forces a restart.
            if (initialized && IsOn != wasOn)
            {
                forceClipRefresh = true;
                wasOn = IsOn;
            }

            // This return also skips the scroll handling below.
            if (!IsOn || AudioManager.Instance == null || !isActiveAndEnabled)
            {
                if (audioSource != null && audioSource.isPlaying)
                    audioSource.Stop();
                return;
            }

            if (audioSource != null && !audioSource.enabled)
                audioSource.enabled = true;

            var (clip, time) = AudioManager.Instance.GetCurrentPlayback(CurrentStation);
            // With no clip, nothing is started, seeked or changed.
            if (clip == null)
            {
                return;
            }

            // Restarts at the reported position when the clip changed, a refresh is forced, or
            // playback ended.
            if (audioSource.clip != clip || forceClipRefresh || !audioSource.isPlaying)
            {
                audioSource.clip = clip;
                audioSource.time = time;
                audioSource.Play();
                forceClipRefresh = false;
            }
            else if (Mathf.Abs(audioSource.time - time) > 0.2f)
            {
                audioSource.time = time;
            }
            // Applied each frame, so volume changes from the ZDO take effect.
            audioSource.volume = Volume;

            if (Time.time < hoverEndTime)
            {
                float rawScroll = MouseScrollPatch.LastScrollDelta;
                if (rawScroll != 0f)
                {
                    // Only the sign is used, so each nonzero delta is ±0.05; resetting it to 0
                    // consumes it so it applies once.
                    SetVolume(Volume + Mathf.Sign(rawScroll) * 0.05f);
                    MouseScrollPatch.LastScrollDelta = 0f;
                }
            }

        }

        /// <summary>Check if any gamepad input is happening (left/right stick, DPad, buttons, etc.)</summary>
        private bool IsAnyControllerInput()
        {
            // Any gamepad button/axis
            for (int i = 0; i < 20; i++)
            {
                // Checks JoystickButton0 to JoystickButton19 by KeyCode offset.
                if (Input.GetKey((KeyCode)((int)KeyCode.JoystickButton0 + i)))
                    return true;
            }
            // Stick deflect
            try
            {
                if (Mathf.Abs(ZInput.GetJoyLeftStickX()) > 0.2f ||
                    Mathf.Abs(ZInput.GetJoyLeftStickY()) > 0.2f ||
                    Mathf.Abs(ZInput.GetJoyRightStickX()) > 0.2f ||
                    Mathf.Abs(ZInput.GetJoyRightStickY()) > 0.2f)
                    return true;
            }
            catch { }
            // JoyButton-based inputs
            if (ZInput.GetButton("JoyButtonA") || ZInput.GetButton("JoyButtonB") ||
                ZInput.GetButton("JoyButtonX") || ZInput.GetButton("JoyButtonY") ||
                ZInput.GetButton("JoyDPadUp") || ZInput.GetButton("JoyDPadDown") ||
                ZInput.GetButton("JoyDPadLeft") || ZInput.GetButton("JoyDPadRight") ||
                ZInput.GetButton("JoyUse") || ZInput.GetButton("JoyAltUse"))
                return true;
            return false;
        }

        private void OpenGroupRename()
        {
            // Limits the name to 20 characters; the result comes back through SetText and the
            // prompt's initial text through GetText.
            TextInput.instance.RequestText(this, "$radio_group", 20);
        }

        // TextReceiver
        public string GetText() => Group ?? "";

        public void SetText(string text)
        {
            // Empty or whitespace text clears the group.
            SetGroup(text.Trim());
        }

        // Hoverable
        public string GetHoverText()
        {
            // Each call extends the window by 0.2 s, so the radio stops counting as hovered about
            // 0.2 s after the calls stop.
            hoverEndTime = Time.time + 0.2f;
            HoveredRadios.Add(this);

            string status = IsOn ? Localization.instance.Localize("$radio_on") : Localization.instance.Localize("$radio_off");
            string groupText = string.IsNullOrEmpty(Group) ? Localization.instance.Localize("$radio_no_group") : Group;

            string trackInfo = "";
            if (IsOn && AudioManager.Instance != null && !string.IsNullOrEmpty(CurrentStation))
            {
                var (clip, time) = AudioManager.Instance.GetCurrentPlayback(CurrentStation);
                if (clip != null)
                {
                    // Example: "03 - Song" shows as "Song".
                    string trackName = CleanTrackName(clip.name);
                    trackInfo = $"\n<color=#FFD700>{CurrentStation}</color>\n<color=#AAAAAA>{trackName}</color>";
                }
            }

            // Prompt labels follow the last detected input mode.
            string btnA = lastInputWasController ? "A" : "E";
            string btnX = lastInputWasController ? "X" : Localization.instance.Localize("$radio_e_hold");
            string btnY = lastInputWasController ? "Y" : "Shift + E";
            string btnVolume = lastInputWasController ? "A/Y halten" : Localization.instance.Localize("$radio_mouse_wheel");

            // Volume:P0 shows a whole percentage, so 0.45 shows as 45 percent.
            return $"<size=16><b>{Localization.instance.Localize("$radio_name")}</b></size> ({status}){trackInfo}\n" +
                   $"<color=#888888>────────────────</color>\n" +
                   $"[<color=yellow><b>{btnA}</b></color>] {Localization.instance.Localize("$radio_toggle")}\n" +
                   $"[<color=yellow><b>{btnX}</b></color>] {Localization.instance.Localize("$radio_next_station")}\n" +
                   $"[<color=yellow><b>{btnY}</b></color>] {Localization.instance.Localize("$radio_group")}: {groupText}\n" +
                   $"[<color=yellow><b>{btnVolume}</b></color>] {Localization.instance.Localize("$radio_volume")} ({Volume:P0})";
        }

        public string GetHoverName() => "Radio";
        public float GetHoverOffset() => 1.5f;
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void CycleStation()
        {
            if (AudioManager.Instance == null || AudioManager.Instance.StationNames.Count == 0) return;

            // IndexOf gives -1 for an unknown station, so (-1 + 1) % n picks the first one; with 3
            // stations, index 2 wraps to 0.
            List<string> allStations = new List<string>(AudioManager.Instance.StationNames);

            int idx = allStations.IndexOf(CurrentStation);
            string next = allStations[(idx + 1) % allStations.Count];
            SetStation(next);
        }

        public void SetOn(bool value)
        {
            if (znetView != null && znetView.IsValid() && !znetView.IsOwner())
                znetView.ClaimOwnership();

            IsOn = value;
            forceClipRefresh = true;
            SaveToZDO();
            SyncGroup();
        }

        public void SetVolume(float value)
        {
            if (znetView != null && znetView.IsValid() && !znetView.IsOwner())
                znetView.ClaimOwnership();

            // Clamped to 0..1, so 0.05 steps stop at either end.
            Volume = Mathf.Clamp01(value);
            SaveToZDO();
            SyncGroup();
        }

        public void SetStation(string station)
        {
            if (znetView != null && znetView.IsValid() && !znetView.IsOwner())
                znetView.ClaimOwnership();

            CurrentStation = station;
            forceClipRefresh = true;
            SaveToZDO();
            SyncGroup();
        }

        /// <summary>
        /// When joining a group, this radio takes the state of the first other member found in
        /// HashSet order, then SyncGroup sends it back out, so it follows the group instead of
        /// overriding it.
        /// </summary>
        public void SetGroup(string group)
        {
            if (znetView != null && znetView.IsValid() && !znetView.IsOwner())
                znetView.ClaimOwnership();

            Group = group ?? "";
            SaveToZDO();

            if (string.IsNullOrEmpty(Group)) return;

            // Adopt state from any radio already in this group
            foreach (var r in AllRadios)
            {
                if (r == this) continue;
                if (r.Group != Group) continue;

                IsOn = r.IsOn;
                Volume = r.Volume;
                CurrentStation = r.CurrentStation;
                forceClipRefresh = true;
                SaveToZDO();
                break;
            }
            SyncGroup();
        }

        private void SyncGroup()
        {
            // Group names match by exact, case-sensitive string equality, and only radios loaded
            // on this client are reached.
            if (string.IsNullOrEmpty(Group)) return;

            foreach (var r in AllRadios)
            {
                if (r == this) continue;
                if (r.Group != Group) continue;

                // Claims each member so its SaveToZDO write is kept.
                if (r.znetView != null && r.znetView.IsValid() && !r.znetView.IsOwner())
                    r.znetView.ClaimOwnership();

                r.IsOn = IsOn;
                r.Volume = Volume;
                r.CurrentStation = CurrentStation;
                r.forceClipRefresh = true;
                r.SaveToZDO();
            }
        }

        private string CleanTrackName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Strip track-number prefix like "01 ", "01. ", "01. -", "01-", "01_", "01- -"
            var match = Regex.Match(name, @"^\d+[\s\.\-_]+");
            if (!match.Success) return name;
            // Remove the prefix, then trim surrounding whitespace
            return name.Substring(match.Length).Trim();
        }
    }
}
