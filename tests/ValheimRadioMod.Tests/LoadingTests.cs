/*
 * Checks how stations are found and loaded, and how the length of an audio file is read. Each
 * folder under Audio that holds audio is a station, and its tracks are ordered and logged with
 * their lengths. Loading starts only after ten seconds of frames, while an overlay shows progress.
 * DurationReaderTests calls DurationReader directly on files it writes: a WAV with an extra chunk,
 * a tagged MP3 frame, and inputs that should give 0.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimRadioMod.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void StationsAreAudioFoldersWithTracksInNumberThenNameOrder()
        {
            Host.Start(dir =>
            {
                string rock = Path.Combine(dir, "Audio", "Rock");
                Host.Wav(Path.Combine(rock, "intro.wav"), 1.5f);
                // Tracks are ordered by their leading number as a number, so 2 comes before 10.
                // 99999999999, beyond the int range, still sorts after 10, and intro, a name
                // without a number, comes last.
                Host.Wav(Path.Combine(rock, "10 b.wav"), 3f);
                Host.Wav(Path.Combine(rock, "99999999999 big.wav"), 1f);
                Host.Wav(Path.Combine(rock, "2 a.wav"), 2f);
                // notes.txt is not taken as a track, and the Empty folder, holding only a text
                // file, is not a station.
                File.WriteAllText(Path.Combine(rock, "notes.txt"), "not audio");
                Directory.CreateDirectory(Path.Combine(dir, "Audio", "Empty"));
                File.WriteAllText(Path.Combine(dir, "Audio", "Empty", "notes.txt"), "not audio");
            });
            PlayerLoop.Run(11);

            Assert.Equal(new[] { "Rock" }, AudioManager.Instance.StationNames);
            string log = Host.Log.ToString();
            // Each line must appear in the log, at rising positions in this order. The total of 2
            // + 3 + 1 + 1.5 is the 7.5 s shown in the header line.
            int[] order = new[] { "[01] 2 a (2.0s)", "[02] 10 b (3.0s)", "[03] 99999999999 big (1.0s)", "[04] intro (1.5s)" }.Select(line => log.IndexOf(line)).ToArray();
            Assert.DoesNotContain(-1, order);
            Assert.Equal(order.OrderBy(i => i), order);
            Assert.Contains("=== Playlist 'Rock' (4 tracks, 7.5s) ===", log);
        }

        [Fact]
        public void TracksLoadAfterTenSecondsAndAFailedTrackKeepsItsSlot()
        {
            Host.Start(dir =>
            {
                string jazz = Path.Combine(dir, "Audio", "Jazz");
                Host.Wav(Path.Combine(jazz, "1 good.wav"), 2f);
                File.WriteAllText(Path.Combine(jazz, "2 broken.wav"), "no header");
                File.WriteAllText(Path.Combine(jazz, "3 song.m4a"), "aac");
            });
            // At 9.9 s nothing is loaded yet, so the current clip of Jazz is still null.
            PlayerLoop.Run(9.9);
            Assert.Null(AudioManager.Instance.GetCurrentPlayback("Jazz").clip);

            PlayerLoop.Run(1.1);

            string log = Host.Log.ToString();
            Assert.Contains("[01] 1 good (2.0s)", log);
            // Tracks that fail to load keep their numbers with 0.0 s, so 3 song stays [03].
            Assert.Contains("[02] 2 broken (0.0s)", log);
            Assert.Contains("[03] 3 song (0.0s)", log);
            Assert.Contains("Failed to load " + Path.Combine(Path.GetDirectoryName(Host.Plugin.Info.Location), "Audio", "Jazz", "3 song.m4a"), log);
            // With the two failed tracks at 0 s, the station's current clip is still the good
            // track.
            var (clip, _) = AudioManager.Instance.GetCurrentPlayback("Jazz");
            Assert.Equal(("1 good", 2f), (clip.name, clip.length));
        }

        [Fact]
        public void OverlayShowsProgressWhileLoadingAndNothingAfter()
        {
            Host.Start(dir =>
            {
                for (int i = 1; i <= 3; i++)
                    Host.Wav(Path.Combine(dir, "Audio", "Rock", $"{i} song.wav"), 1f);
            });
            // At 10.04 s loading is under way, so the overlay is drawn with the station and one of
            // its tracks.
            PlayerLoop.Run(10.04);

            var texts = GUI.Drawn.Select(d => d.Text).ToList();
            Assert.Equal(new[] { "", "Valheim Radio Mod", "Loading the radio stations, please wait...",
                "The radios play once every station has loaded.", "", "", "Station 1/1: Rock" }, texts.Take(7));
            // The back reference makes the track number agree with the song number in its name.
            Assert.Matches(@"^Track (\d)/3: \1 song$", texts[7]);

            PlayerLoop.Run(1);
            // One second later loading is done and nothing is drawn.
            Assert.Empty(GUI.Drawn);
        }
    }

    public class DurationReaderTests
    {
        /// <summary>
        /// Each call makes a new temporary folder, so every file starts absent.
        /// </summary>
        private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

        [Fact]
        public void WavLengthComesFromTheDataChunkPastOtherChunks()
        {
            string path = TempFile("a.wav");
            // 1.5 s of 8 kHz 16-bit mono is 24000 data bytes at 16000 bytes a second, read past
            // the LIST chunk.
            Host.Wav(path, 1.5f, extraChunk: true);

            Assert.Equal(1.5f, DurationReader.GetDuration(path), 3);
        }

        [Fact]
        public void Mp3LengthComesFromTheBitrateOfTheFirstFrameAfterTheId3Tag()
        {
            string path = TempFile("a.mp3");
            // The ID3 header's size field gives 20 tag bytes, which follow as zeros, so the frame
            // starts at byte 30.
            var tag = new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 20 }.Concat(new byte[20]);
            // A 128 kbps frame header, then 16000 bytes from the frame's start: one second.
            var audio = new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.Concat(new byte[15996]);
            File.WriteAllBytes(path, tag.Concat(audio).ToArray());

            // 16000 bytes × 8 / 128000 bit/s = 1 s; the 30 tag bytes are not counted.
            Assert.Equal(1f, DurationReader.GetDuration(path), 3);
        }

        [Theory]
        [InlineData("missing.wav", null)]
        [InlineData("a.ogg", "OggS")]
        [InlineData("a.wav", "RIFX....WAVE")]
        public void MissingOtherOrBrokenFilesGiveZero(string name, string content)
        {
            string path = TempFile(name);
            if (content != null) File.WriteAllText(path, content);

            // A missing file, an Ogg file and a WAV whose header starts with RIFX instead of RIFF
            // all give 0 rather than throwing.
            Assert.Equal(0f, DurationReader.GetDuration(path));
        }
    }
}
