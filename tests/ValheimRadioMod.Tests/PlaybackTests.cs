/*
 * Checks how the shared clock of a station becomes sound. AudioManager.GetCurrentPlayback maps the
 * network time onto a station's looping playlist and gives a clip and an offset. Each radio's
 * AudioSource is expected to play that clip at that offset, stop when off and mute while the game
 * is paused. Radio state lives in the radio's ZDO, so it survives a reload and follows writes made
 * by another owner.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimRadioMod.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void CurrentPlaybackMapsTheClockOntoTheLoopingPlaylist()
        {
            Host.Start(dir =>
            {
                Host.Wav(Path.Combine(dir, "Audio", "S", "1 a.wav"), 2f);
                File.WriteAllText(Path.Combine(dir, "Audio", "S", "2 bad.wav"), "broken");
                Host.Wav(Path.Combine(dir, "Audio", "S", "3 c.wav"), 1f);
            });
            // Playlist S loops every 3 s: 2 s of 1 a, 0 s of the broken track, and 1 s of 3 c.
            PlayerLoop.Run(11);

            for (int frame = 0; frame < 200; frame++, PlayerLoop.Frame())
            {
                // For example, at 2.5 s into a loop the station gives 3 c at 0.5 s, and at 1.97 s
                // it gives 1 a at 1.95 s.
                double now = ZNet.instance.GetTimeSeconds() % 3;
                // The 0 s track is skipped, and the offset stays 0.05 s before the clip's end.
                var expected = now < 2 ? ("1 a", Math.Min(now, 1.95)) : ("3 c", Math.Min(now - 2, 0.95));
                var (clip, offset) = AudioManager.Instance.GetCurrentPlayback("S");
                Assert.Equal(expected.Item1, clip.name);
                Assert.Equal(expected.Item2, offset, 0.001);
            }
        }

        [Fact]
        public void PlacedRadioTakesTheFirstStationAndPlaysInStepFromTrackToTrack()
        {
            Host.StartWithStations();
            var radio = Host.Build();
            PlayerLoop.Frame();

            string first = AudioManager.Instance.StationNames.First();
            Assert.Equal(first, radio.CurrentStation);
            // The station is stored in the ZDO as well as on the component.
            Assert.Equal(first, radio.GetComponent<ZNetView>().GetZDO().GetString("station"));
            var source = radio.GetComponent<AudioSource>();
            // Follow switches the radio's station and records, for each of the given frames, the
            // clip the station plays. It also checks that the source plays the same clip at the
            // same time, within 0.03 s.
            string[] Follow(string station, int frames)
            {
                radio.SetStation(station);
                PlayerLoop.Frame();
                string[] heard = new string[frames];
                for (int frame = 0; frame < frames; frame++, PlayerLoop.Frame())
                {
                    var (clip, time) = AudioManager.Instance.GetCurrentPlayback(station);
                    heard[frame] = clip.name;
                    // At a clip's very end the source may have stopped until the next frame.
                    if (time > clip.length - 0.1f) continue;
                    Assert.Same(clip, source.clip);
                    Assert.True(source.isPlaying);
                    Assert.Equal(time, source.time, 0.03);
                }
                return heard;
            }

            // Over 400 frames both tracks of A are heard, so the source changes clip when the
            // station moves on.
            Assert.Equal(new[] { "1 one", "2 two" }, Follow("A", 400).Distinct().OrderBy(n => n));
            // A station of one track starts its clip again after the end.
            Follow("B", 250);

            // After the source is moved a second ahead, one frame brings it back in step with the
            // station's offset.
            source.time += 1f;
            PlayerLoop.Frame();
            Assert.Equal(AudioManager.Instance.GetCurrentPlayback("B").offset, source.time, 0.03);
        }

        [Fact]
        public void RadioStopsWhenOffAndIsMutedWhilePaused()
        {
            Host.StartWithStations();
            var radio = Host.Build();
            var source = radio.GetComponent<AudioSource>();
            PlayerLoop.Frame();

            radio.SetOn(false);
            PlayerLoop.Frame();
            Assert.False(source.isPlaying);

            radio.SetOn(true);
            Game.Paused = true;
            // While paused, the source keeps playing but muted, and the mute is lifted on the
            // first frame after the game is unpaused.
            PlayerLoop.Frame();
            Assert.True(source.isPlaying);
            Assert.True(source.mute);

            Game.Paused = false;
            PlayerLoop.Frame();
            Assert.False(source.mute);
        }

        [Fact]
        public void RadioRecreatedFromItsZdoKeepsItsState()
        {
            Host.StartWithStations();
            var radio = Host.Build();
            PlayerLoop.Frame();
            radio.SetStation("B");
            radio.SetVolume(0.3f);
            radio.SetGroup("Home");
            radio.SetOn(false);

            // Reload rebuilds the objects from their ZDOs. The old component then compares equal
            // to null, and the new one reads every value back.
            var again = ZNet.instance.Reload().Single().GetComponent<RadioBehaviour>();
            PlayerLoop.Frame();

            Assert.True(radio == null);
            Assert.Equal(("B", 0.3f, "Home", false), (again.CurrentStation, again.Volume, again.Group, again.IsOn));
        }

        [Fact]
        public void SettersClaimAnotherPeersZdoAndThatPeersWritesTakeEffect()
        {
            Host.StartWithStations();
            var radio = Host.Build();
            var zdo = radio.GetComponent<ZNetView>().GetZDO();
            PlayerLoop.Frame();

            // With peer 2 as owner, SetVolume makes the local peer the owner again before it
            // writes the volume.
            zdo.SetOwner(2);
            radio.SetVolume(0.8f);
            Assert.True(zdo.IsOwner());
            Assert.Equal(0.8f, zdo.GetFloat("volume"));

            // A write made while peer 2 owns the ZDO is picked up on the next frame, so the radio
            // turns off and its source stops.
            zdo.SetOwner(2);
            zdo.Set("on", false);
            PlayerLoop.Frame();
            Assert.False(radio.IsOn);
            Assert.False(radio.GetComponent<AudioSource>().isPlaying);
        }
    }
}
