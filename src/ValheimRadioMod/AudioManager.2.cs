using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimRadioMod
{
  /// <summary>
  /// Singleton that loads every station's clips once and maps the shared clock to a track and
  /// offset, so every radio on the same station plays the same moment.
  /// </summary>
  internal class AudioManager : MonoBehaviour
  {
    public static AudioManager Instance { get; private set; }

    private Dictionary<string, List<string>> stationFiles = new();
    private Dictionary<string, List<AudioClip>> stationClips = new();
    private Dictionary<string, List<float>> stationDurations = new();
    private Dictionary<string, float> stationTotalDuration = new();

    public IReadOnlyCollection<string> StationNames => stationFiles.Keys;
    public string CurrentStationName { get; private set; } = "";
    public int TotalStations { get; private set; } = 0;
    public int LoadedStations { get; private set; } = 0;
    public int CurrentStationTracks { get; private set; } = 0;
    public int CurrentTrackIndex { get; private set; } = 0;
    public string CurrentTrackName { get; private set; } = "";
    public bool IsLoading { get; private set; } = false;

    private void Awake()
    {
      if (Instance != null)
      {
        // Only this component is removed, not its GameObject, so the first instance stays the one
        // in use.
        Destroy(this);
        return;
      }
      Instance = this;
    }

    public void LoadStations(string modPath)
    {
      string audioRoot = Path.Combine(modPath, "Audio");

      if (!Directory.Exists(audioRoot))
      {
        Jotunn.Logger.LogWarning("Audio folder not found: " + audioRoot);
        return;
      }

      foreach (string stationDir in Directory.GetDirectories(audioRoot))
      {
        string stationName = Path.GetFileName(stationDir);

        // Tracks sort by leading number, then by file name; unnumbered files go last, so "2-a"
        // plays before "10-b".
        var files = Directory.GetFiles(stationDir)
            .Where(f =>
            {
              string ext = Path.GetExtension(f).ToLowerInvariant();
              return ext == ".mp3" || ext == ".ogg" || ext == ".wav" || ext == ".m4a";
            })
            .OrderBy(f => ExtractOrder(Path.GetFileNameWithoutExtension(f)))
            .ThenBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Folders with no supported audio are left out, so every listed station has at least one
        // file.
        if (files.Count == 0)
          continue;

        stationFiles[stationName] = files;
        stationClips[stationName] = new List<AudioClip>();
        stationDurations[stationName] = new List<float>();
      }

      StartCoroutine(LoadAllTracksDelayed());
    }

    private int ExtractOrder(string name)
    {
      // ищем цифры в начале строки: "03-track", "5_track", "12 something"
      var match = Regex.Match(name, @"^(\d+)");
      if (!match.Success)
        return int.MaxValue; // без префикса — в самый конец

      // A prefix too large for int also sorts last.
      return int.TryParse(match.Value, out int order) ? order : int.MaxValue;
    }

    private IEnumerator LoadAllTracksDelayed()
    {
      // Loading is held back for 10 s and IsLoading stays false until then, so the overlay only
      // appears after the wait.
      yield return new WaitForSeconds(10);

      Jotunn.Logger.LogInfo("Starting full station load...");

      IsLoading = true;
      TotalStations = stationFiles.Count;
      LoadedStations = 0;

      foreach (var station in stationFiles.Keys)
      {
        CurrentStationName = station;

        // Stations load one after another; progress fields describe only the current one.
        yield return StartCoroutine(LoadEntireStation(station));

        LoadedStations++;
        yield return new WaitForSeconds(0.1f);
      }
      IsLoading = false;
      Jotunn.Logger.LogInfo("All stations loaded.");
    }

    private IEnumerator LoadEntireStation(string station)
    {
      var files = stationFiles[station];
      float totalDuration = 0;

      CurrentStationTracks = files.Count;

      // Clips and durations are appended once per file, failures included, so their indexes stay
      // aligned with stationFiles.
      for (int i = 0; i < files.Count; i++)
      {
        CurrentTrackIndex = i + 1;

        CurrentTrackName = Path.GetFileNameWithoutExtension(files[i]);

        string file = files[i];

        string url = "file://" + file.Replace("\\", "/");

        AudioType type = AudioType.UNKNOWN;
        string ext = Path.GetExtension(file).ToLowerInvariant();

        if (ext == ".mp3")
          type = AudioType.MPEG;
        else if (ext == ".ogg")
          type = AudioType.OGGVORBIS;
        else if (ext == ".wav")
          type = AudioType.WAV;

        using var www = UnityWebRequestMultimedia.GetAudioClip(url, type);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
          var clip = DownloadHandlerAudioClip.GetContent(www);
          clip.name = Path.GetFileNameWithoutExtension(file);

          stationClips[station].Add(clip);
          stationDurations[station].Add(clip.length);

          totalDuration += clip.length;
        }
        else
        {
          Jotunn.Logger.LogWarning("Failed to load " + file);
          // A placeholder keeps the lists aligned; its 0 duration makes GetCurrentPlayback skip
          // it.
          stationClips[station].Add(null);
          stationDurations[station].Add(0);
        }

        // ГЛАВНОЕ: даём Unity время упаковать clip
        if (i % 2 == 0)
          yield return null;
      }

      stationTotalDuration[station] = totalDuration;

      Jotunn.Logger.LogInfo($"Station '{station}' loaded: {files.Count} tracks, total {totalDuration:F1}s");
    }

    /// <summary>
    /// Returns (null, 0) until the station's total duration is stored, i.e. until it has fully
    /// loaded.
    /// </summary>
    public (AudioClip clip, float time) GetCurrentPlayback(string station)
    {
      if (!stationClips.TryGetValue(station, out var clips) || clips.Count == 0)
        return (null, 0);

      if (!stationTotalDuration.TryGetValue(station, out float total) || total <= 0)
        return (null, 0);

      // Network time when connected, so all peers share the position; the modulo loops the
      // playlist, e.g. 1000 s into a 600 s station means 400 s in.
      float global =
          (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble) % total);

      float acc = 0;
      int trackIndex = 0;
      float innerTime = 0;

      var durations = stationDurations[station];

      for (int i = 0; i < durations.Count; i++)
      {
        float d = durations[i];
        if (d <= 0)
          continue;

        if (global < acc + d)
        {
          trackIndex = i;
          innerTime = global - acc;
          break;
        }

        acc += d;
      }

      var clip = clips[trackIndex];
      if (clip == null)
        return (null, 0);

      // Keeps the seek 0.05 s before the clip end so playback does not start exactly at the end.
      innerTime = Mathf.Clamp(innerTime, 0, clip.length - 0.05f);

      return (clip, innerTime);
    }

  }
}
