/*
 * Scans the mod's Audio folder into per-station playlists, loads every track into an AudioClip on
 * a coroutine, and works out where a station's looping playlist stands at the current time.
 * LoadStations must run first: it fills stationFiles and starts the delayed load. That load walks
 * the stations one after another and updates the progress properties read by RadioLoadingUI.
 * GetCurrentPlayback derives a clip and offset from the game clock, so callers asking at the same
 * moment get the same position. The first instance is kept in Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimRadioMod
{
    internal class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        /// <summary>
        /// All four maps are keyed by station folder name. The clip and duration lists stay
        /// index-aligned with stationFiles, because a failed load still adds a null clip and a 0
        /// duration.
        /// </summary>
        private Dictionary<string, List<string>> stationFiles = new();
        private Dictionary<string, List<AudioClip>> stationClips = new();
        private Dictionary<string, List<float>> stationDurations = new();
        /// <summary>
        /// Written only after a whole station finishes loading, so GetCurrentPlayback returns
        /// (null, 0) for a station still in progress.
        /// </summary>
        private Dictionary<string, float> stationTotalDuration = new();

        /// <summary>
        /// Includes stations whose tracks are not loaded yet.
        /// </summary>
        public IReadOnlyCollection<string> StationNames => stationFiles.Keys;

        public int TotalStations { get; private set; }
        public int LoadedStations { get; private set; }

        public int CurrentStationTracks { get; private set; } = 0;
        public int CurrentTrackIndex { get; private set; } = 0;

        public bool IsLoading { get; private set; } = false;

        public string CurrentStationName { get; private set; } = "";
        public string CurrentTrackName { get; private set; } = "";


        private void Awake()
        {
            if (Instance != null)
            {
                // Only the duplicate component is removed; its GameObject stays.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        public void LoadStations(string modPath)
        {
            var audioFolder = Path.Combine(modPath, "Audio");
            if (!Directory.Exists(audioFolder))
            {
                Jotunn.Logger.LogWarning($"Audio folder not found: {audioFolder}");
                return;
            }

            foreach (var stationDir in Directory.GetDirectories(audioFolder))
            {
                var stationName = Path.GetFileName(stationDir);
                // Tracks sort by numeric filename prefix, then by name ignoring case. For example,
                // '2 b', '10 a' and 'intro' play in that order, since 'intro' gets int.MaxValue.
                // An .m4a file is accepted here but later requested as AudioType.UNKNOWN.
                var tracks = Directory.GetFiles(stationDir)
                    .Where(f => {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".mp3" || ext == ".ogg" || ext == ".wav" || ext == ".m4a";
                    })
                    .OrderBy(f => ExtractOrder(Path.GetFileNameWithoutExtension(f)))
                    .ThenBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Folders without audio files are left out of every map and out of StationNames.
                if (tracks.Count == 0)
                    continue;

                stationFiles[stationName] = tracks;
                stationClips[stationName] = new List<AudioClip>();
                stationDurations[stationName] = new List<float>();
            }

            StartCoroutine(LoadAllTracksDelayed());
        }

        private int ExtractOrder(string name)
        {
            var m = Regex.Match(name, @"^(\d+)");
            // A prefix too large for an int also sorts last.
            return m.Success && int.TryParse(m.Value, out int order) ? order : int.MaxValue;
        }

        private IEnumerator LoadAllTracksDelayed()
        {
            // IsLoading stays false during this wait, so the loading box appears only once loading
            // actually starts.
            yield return new WaitForSeconds(10.0f);
            
            Jotunn.Logger.LogInfo("Starting full station load...");
            IsLoading = true;
            
            TotalStations = stationFiles.Count;
            LoadedStations = 0;
            
            foreach (var station in stationFiles.Keys)
            {
                CurrentStationName = station;
                
                // Waiting on the nested coroutine loads stations strictly one at a time. This
                // keeps the single set of Current* progress properties describing one station.
                yield return StartCoroutine(LoadEntireStation(station));
                
                LoadedStations++;
                yield return new WaitForSeconds(0.1f); // kleine Pause zwischen Stationen
            }
            
            IsLoading = false;
            Jotunn.Logger.LogInfo("All stations loaded.");
        }

        private IEnumerator LoadEntireStation(string station)
        {
            var files = stationFiles[station];
            float totalDuration = 0f;

            CurrentStationTracks = files.Count;

            for (int i = 0; i < files.Count; i++)
            {
                CurrentTrackIndex = i + 1;
                CurrentTrackName = Path.GetFileNameWithoutExtension(files[i]);
        
                string path = files[i];
                // Backslashes become forward slashes so Windows paths form a file URI for
                // UnityWebRequest.
                string uri = "file://" + path.Replace("\\", "/");
        
                AudioType unityType = AudioType.UNKNOWN;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mp3") unityType = AudioType.MPEG;
                else if (ext == ".ogg") unityType = AudioType.OGGVORBIS;
                else if (ext == ".wav") unityType = AudioType.WAV;
        
                using var www = UnityWebRequestMultimedia.GetAudioClip(uri, unityType);
                yield return www.SendWebRequest();
        
                if (www.result == UnityWebRequest.Result.Success)
                {
                    var clip = DownloadHandlerAudioClip.GetContent(www);
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    stationClips[station].Add(clip);
                    stationDurations[station].Add(clip.length);
                    totalDuration += clip.length;
                }
                else
                {
                    Jotunn.Logger.LogWarning($"Failed to load {path}");
                    stationClips[station].Add(null);
                    stationDurations[station].Add(0f);
                }
        
                // Yields one extra frame after each even-indexed track.
                if (i % 2 == 0) yield return null;
            }
        
            stationTotalDuration[station] = totalDuration;
            Jotunn.Logger.LogInfo($"Station '{station}' loaded: {files.Count} tracks, total {totalDuration:F1}s");
            Jotunn.Logger.LogInfo($"=== Playlist '{station}' ({files.Count} tracks, {totalDuration:F1}s) ===");
            for (int i = 0; i < files.Count; i++)
            {
                string trackName = Path.GetFileNameWithoutExtension(files[i]);
                float dur = stationDurations[station][i];
                Jotunn.Logger.LogInfo($"  [{i+1:D2}] {trackName} ({dur:F1}s)");
            }
            Jotunn.Logger.LogInfo($"=== End of '{station}' ===");
        }
        
        public (AudioClip clip, float offset) GetCurrentPlayback(string station)
        {
            // Wenn die Station noch nicht geladen ist → (null, 0)
            if (!stationClips.TryGetValue(station, out var clips) || clips.Count == 0)
                return (null, 0f);
        
            if (!stationTotalDuration.TryGetValue(station, out float total) || total <= 0f)
                return (null, 0f);
        
            // Uses ZNet's game time when a network instance exists, otherwise Unity's local time
            // since startup.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // The modulo loops the playlist. With a 300 s total, time 1250 maps to 250 s into it.
            float present = (float)(now % total);
        
            float acc      = 0f;
            int   index    = 0;
            float offset   = 0f;
            var   durations = stationDurations[station];
        
            // Example: durations [120, 0, 180] and present 250. Track 0 ends at 120, the failed
            // zero-length track is skipped, and 250 < 300 selects track 2 at offset 130. If no
            // track matches, index and offset stay 0.
            for (int i = 0; i < durations.Count; i++)
            {
                float dur = durations[i];
                if (dur <= 0f) continue;
        
                if (present < acc + dur)
                {
                    index  = i;
                    offset = present - acc;
                    break;
                }
                acc += dur;
            }
        
            var clip = clips[index];
            if (clip == null)
                return (null, 0f);
            
            // The clamp starts playback at least 0.05 s before the clip's end.
            return (clip, Mathf.Clamp(offset, 0f, clip.length - 0.05f));
        }
    }
}
