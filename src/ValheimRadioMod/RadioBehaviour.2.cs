using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimRadioMod
{
  /// <summary>
  /// A placed radio whose state is kept in its ZDO and, for non-empty groups, copied to every
  /// loaded radio with the same group.
  /// </summary>
  public class RadioBehaviour : MonoBehaviour, Hoverable, Interactable, TextReceiver
  {
    // ===== Состояния =====
    private static readonly HashSet<RadioBehaviour> AllRadios = new();
    private static readonly HashSet<RadioBehaviour> HoveredRadios = new();

    public static bool IsAnyHovered => HoveredRadios.Count > 0;

    public string CurrentStation = "";
    public bool IsOn = true;
    public float Volume = 0.5f;

    public string Group = "";

    private float hoverEndTime = 0f;
    private float ePressTime = -1f;
    private AudioSource audioSource;
    private bool forceClipRefresh = false;
    private const float LongPressDuration = 0.6f;
    private ZNetView znetView;

    private void Awake()
    {
      audioSource = gameObject.AddComponent<AudioSource>();
      // Fully 3D with linear falloff, silent beyond 30 m.
      audioSource.spatialBlend = 1f;
      audioSource.rolloffMode = AudioRolloffMode.Linear;
      audioSource.maxDistance = 30f;
      audioSource.loop = false;
      audioSource.volume = Volume;
      znetView = GetComponent<ZNetView>();


      AllRadios.Add(this);

      Shader pieceShader = Shader.Find("Custom/Piece");
      if (pieceShader != null)
      {
        var renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers)
        {
          var mats = r.materials;
          for (int i = 0; i < mats.Length; ++i)
          {
            if (mats[i] != null)
            {
              mats[i].shader = pieceShader;
            }
          }
          r.materials = mats;
        }
      }
    }

    private void Start()
    {
      LoadFromZDO();

      // New radios take the first loaded station; StationNames is a key collection, so the loop
      // only picks its first element.
      if (string.IsNullOrEmpty(CurrentStation) && AudioManager.Instance != null && AudioManager.Instance.StationNames.Count > 0)
      {
        foreach (var s in AudioManager.Instance.StationNames)
        {
          CurrentStation = s;
          break;
        }

        SaveToZDO();
      }
    }

    private void OnDestroy()
    {
      AllRadios.Remove(this);
      HoveredRadios.Remove(this);
    }

    private void LoadFromZDO()
    {
      if (!znetView || !znetView.IsValid())
        return;

      CurrentStation = znetView.GetZDO().GetString("station", CurrentStation);
      IsOn = znetView.GetZDO().GetBool("on", IsOn);
      Volume = znetView.GetZDO().GetFloat("volume", Volume);
      Group = znetView.GetZDO().GetString("group", Group);
    }

    private void SaveToZDO()
    {
      // Only the owner writes; other peers' changes are replaced from the ZDO on the next frame by
      // Update.
      if (!znetView || !znetView.IsValid() || !znetView.IsOwner())
        return;

      var zdo = znetView.GetZDO();

      zdo.Set("station", CurrentStation);
      zdo.Set("on", IsOn);
      zdo.Set("volume", Volume);
      zdo.Set("group", Group);
    }


    private void Update()
    {
      // GetHoverText extends hoverEndTime each frame; once that stops for 0.2 s the radio no
      // longer counts as hovered and scroll returns to the game.
      if (Time.time >= hoverEndTime)
      {
        HoveredRadios.Remove(this);
      }

      audioSource.mute = Time.timeScale == 0f;

      if (Time.time < hoverEndTime && !TextInput.IsVisible())
      {
        // E held for 0.6 s changes station; a shorter press toggles power on release; ePressTime =
        // -1 marks a press already used.
        if (ZInput.GetKeyDown(KeyCode.E))
        {
          ePressTime = Time.time;
        }

        if (ZInput.GetKey(KeyCode.E) && ePressTime > 0f)
        {
          if (Time.time - ePressTime >= LongPressDuration)
          {
            CycleStation();
            ePressTime = -1f;
          }
        }

        if (ZInput.GetKeyUp(KeyCode.E))
        {
          if (ePressTime > 0f && (Time.time - ePressTime) < LongPressDuration)
          {
            SetOn(!IsOn);
          }
          ePressTime = -1f;
        }

        // Shift+E starts a press and opens the group prompt at once; resetting ePressTime stops
        // the release from also toggling.
        if (ZInput.GetKeyDown(KeyCode.E))
        {
          if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift))
          {
            OpenGroupRename();
            ePressTime = -1f;
          }
        }
      }

      if (znetView != null && znetView.IsValid())
      {
        // Reloads state every frame so owner or group changes from other peers apply here.
        LoadFromZDO();
      }

      if (!IsOn || AudioManager.Instance == null)
      {
        if (audioSource.isPlaying)
          audioSource.Stop();

        return;
      }

      var playback = AudioManager.Instance.GetCurrentPlayback(CurrentStation);
      AudioClip clip = playback.clip;
      float time = playback.time;

      if (clip == null)
      {
        return;
      }

      // A new clip or a forced refresh seeks and restarts; otherwise drift over 0.4 s is
      // corrected, smaller drift is left alone.
      if (audioSource.clip != clip || forceClipRefresh)
      {
        audioSource.clip = clip;
        audioSource.time = time;
        audioSource.Play();

        forceClipRefresh = false;
      }
      else
      {
        if (Mathf.Abs(audioSource.time - time) > 0.4f)
          audioSource.time = time;
      }

      audioSource.volume = Volume;

      if (Time.time < hoverEndTime)
      {
        float scroll = MouseScrollPatch.LastScrollDelta;
        if (scroll != 0f)
        {
          // One wheel notch (commonly ±0.1) changes volume by 5%; the delta is consumed so it
          // applies only once.
          SetVolume(Volume + scroll * 0.5f);
          MouseScrollPatch.LastScrollDelta = 0f;
        }
      }
    }

    private void OpenGroupRename()
    {
      TextInput.instance.RequestText(this, "$radio_group", 20);
    }

    public string GetText()
    {
      return Group ?? "";
    }

    public void SetText(string text)
    {
      SetGroup(text.Trim());
    }

    public string GetHoverText()
    {
      hoverEndTime = Time.time + 0.2f;
      HoveredRadios.Add(this);

      string status = IsOn
          ? Localization.instance.Localize("$radio_on")
          : Localization.instance.Localize("$radio_off");

      string groupStr = string.IsNullOrEmpty(Group)
          ? Localization.instance.Localize("$radio_no_group")
          : Group;

      string trackLine = "";

      if (IsOn && AudioManager.Instance != null && !string.IsNullOrEmpty(CurrentStation))
      {
        var (clip, _) = AudioManager.Instance.GetCurrentPlayback(CurrentStation);

        if (clip != null)
        {
          string track = CleanTrackName(clip.name);

          trackLine = $"\n<color=#FFD700>{CurrentStation}</color>\n<color=#AAAAAA>{track}</color>";
        }
      }

      return
          $"<size=16><b>{Localization.instance.Localize("$radio_name")}</b></size> ({status}){trackLine}\n" +
          "<color=#888888>────────────────</color>\n" +
          $"[<color=yellow><b>E</b></color>] {Localization.instance.Localize("$radio_toggle")}\n" +
          $"[<color=yellow><b>{Localization.instance.Localize("$radio_e_hold")}</b></color>] {Localization.instance.Localize("$radio_next_station")}\n" +
          $"[<color=yellow><b>Shift + E</b></color>] {Localization.instance.Localize("$radio_group")}: {groupStr}\n" +
          $"[<color=yellow><b>{Localization.instance.Localize("$radio_mouse_wheel")}</b></color>] {Localization.instance.Localize("$radio_volume")} ({Volume:P0})";
    }

    public string GetHoverName()
    {
      return "Radio";
    }

    public float GetHoverOffset() => 1.5f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      return false;
    }

    private void CycleStation()
    {
      if (AudioManager.Instance == null)
        return;

      var stations = new List<string>(AudioManager.Instance.StationNames);

      if (stations.Count == 0)
        return;

      int idx = stations.IndexOf(CurrentStation);
      // An unknown station gives index -1, so cycling starts at the first station.
      string next = stations[(idx + 1) % stations.Count];
      SetStation(next);
    }

    public void SetOn(bool value)
    {
      IsOn = value;
      forceClipRefresh = true;
      SaveToZDO();
      SyncGroup();
    }

    public void SetVolume(float value)
    {
      Volume = Mathf.Clamp01(value);
      SaveToZDO();
      SyncGroup();
    }

    public void SetStation(string station)
    {
      CurrentStation = station;
      forceClipRefresh = true;
      SaveToZDO();
      SyncGroup();
    }

    /// <summary>
    /// Joining a group takes on the first other member's settings, not the other way round; an
    /// empty group just leaves.
    /// </summary>
    public void SetGroup(string group)
    {
      Group = group ?? "";
      SaveToZDO();

      if (string.IsNullOrEmpty(Group))
        return;

      foreach (var r in AllRadios)
      {
        if (r == this)
          continue;

        if (r.Group != Group)
          continue;

        IsOn = r.IsOn;
        Volume = r.Volume;
        CurrentStation = r.CurrentStation;
        forceClipRefresh = true;

        SaveToZDO();
        break;
      }
    }

    /// <summary>
    /// Pushes this radio's state to all group members; each member saves only if this peer owns it.
    /// </summary>
    private void SyncGroup()
    {
      if (string.IsNullOrEmpty(Group))
        return;

      foreach (var r in AllRadios)
      {
        if (r == this)
          continue;

        if (r.Group != Group)
          continue;

        r.IsOn = IsOn;
        r.Volume = Volume;
        r.CurrentStation = CurrentStation;
        r.forceClipRefresh = true;

        r.SaveToZDO();
      }
    }

    private string CleanTrackName(string name)
    {
      if (string.IsNullOrEmpty(name))
        return name;

      // Strips a leading track number and separators, e.g. "03 - Song" becomes "Song".
      var match = System.Text.RegularExpressions.Regex.Match(name, @"^\d+[\s\.\-_]+");

      if (!match.Success)
        return name;

      return name.Substring(match.Length).Trim();
    }
  }
}
