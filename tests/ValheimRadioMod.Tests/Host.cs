/*
 * Sets up each test's world: a new temporary plug-in folder with the built mod's files, the
 * BepInEx chainloader loading the plug-in from it, and a started game world. Start resets the
 * shared static state first, since every test runs in one process and parallelization is turned
 * off for the assembly. The other helpers place radios, point the player's hover at one, hold keys
 * for a number of seconds and write silent WAV files for stations.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimRadioMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimRadioMod.Tests
{
    /// <summary>Starts the plug-in as the host does: a fresh plug-in folder, the chainloader, a world.</summary>
    internal static class Host
    {
        /// <summary>
        /// This is the folder of the compiled mod, from which Start copies the files a plug-in
        /// folder needs.
        /// </summary>
        private static readonly string Built = Path.GetDirectoryName(typeof(RadioBehaviour).Assembly.Location);
        /// <summary>
        /// Log is replaced on every Start and becomes the console's output, so a test reads only
        /// its own log lines.
        /// </summary>
        public static StringWriter Log = new StringWriter();
        public static BaseUnityPlugin Plugin;

        public static string Start(Action<string> prepare = null)
        {
            PlayerLoop.Clear();
            Game.Paused = false;
            Input.SetKeys();
            // This private static flag outlives a test, so it is cleared by reflection. Otherwise
            // a controller press in one test would change another test's hover labels.
            typeof(RadioBehaviour).GetField("lastInputWasController", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // A new, uniquely named folder on every start keeps files written by an earlier test
            // out of this one.
            string dir = Path.Combine(Path.GetTempPath(), "radio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "ValheimRadioMod.dll", "Localization.json", "icon_build.png", "radio" })
                File.Copy(Path.Combine(Built, file), Path.Combine(dir, file));
            // prepare runs after the copy and before loading, so it can add audio or replace or
            // delete Localization.json.
            prepare?.Invoke(dir);
            Log = new StringWriter();
            Console.SetOut(Log);
            // Single throws unless exactly one plug-in is found in the folder.
            Plugin = Chainloader.LoadPlugins(dir).Single();
            Game.StartWorld();
            return dir;
        }

        /// <summary>Two loaded stations, A (1 one 2 s, 2 two 3 s) and B (01 - Hit 4 s).</summary>
        public static void StartWithStations()
        {
            Start(dir =>
            {
                Wav(Path.Combine(dir, "Audio", "A", "1 one.wav"), 2f);
                Wav(Path.Combine(dir, "Audio", "A", "2 two.wav"), 3f);
                Wav(Path.Combine(dir, "Audio", "B", "01 - Hit.wav"), 4f);
            });
            // Tracks load only after ten seconds, so 11 s of frames leave both stations loaded.
            PlayerLoop.Run(11);
        }

        public static RadioBehaviour Build() => Player.m_localPlayer.PlacePiece("Radio").GetComponent<RadioBehaviour>();

        public static RadioBehaviour BuildAndLook()
        {
            var radio = Build();
            Player.m_localPlayer.m_hovering = radio.gameObject;
            // One frame lets the radio see the hover before the caller acts.
            PlayerLoop.Frame();
            return radio;
        }

        /// <summary>Holds the keys for the time given (one frame by default), then lets go.</summary>
        public static void Press(double seconds, params KeyCode[] keys)
        {
            Input.SetKeys(keys);
            PlayerLoop.Run(seconds);
            Input.SetKeys();
            // The frame after the release lets the radio see the key-up, so each Press ends with
            // no keys held.
            PlayerLoop.Frame();
        }

        public static void Press(params KeyCode[] keys) => Press(PlayerLoop.Step, keys);

        /// <summary>A 8 kHz mono 16-bit WAV, with an optional extra chunk before the data.</summary>
        public static void Wav(string path, float seconds, bool extraChunk = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each 16-bit mono sample takes two bytes, so 1.5 s gives 12000 samples and 24000 data
            // bytes.
            int data = (int)(8000 * seconds) * 2;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8);
            // The RIFF size counts everything after its own field: 36 bytes of header and fmt
            // chunk, then the data. The LIST chunk adds 12 more for its id, its size and the four
            // bytes of INFO.
            w.Write(36 + data + (extraChunk ? 12 : 0));
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            // The byte rate of 16000 is 8000 samples times 2 bytes, and the block align is 2.
            w.Write(8000);
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            // The LIST chunk sits between fmt and data, so a reader must skip it to find the data
            // chunk.
            if (extraChunk)
            {
                w.Write("LIST"u8);
                w.Write(4);
                w.Write("INFO"u8);
            }
            w.Write("data"u8);
            w.Write(data);
            w.Write(new byte[data]);
        }
    }
}
