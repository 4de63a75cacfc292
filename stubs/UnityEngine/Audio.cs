// Stand-in for Unity's audio (a device): clips know their length, sources keep their settings and
// a clock that runs while playing; no sound is made. The audio request reads the file behind a
// file:// address for real through the NAudio.Core, NLayer and NVorbis decoders.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV,
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
    }

    public sealed class AudioClip : Object
    {
        public float length { get; }

        internal AudioClip(float length)
        {
            this.length = length;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float maxDistance { get; set; } = 500f;

        public void Play() => isPlaying = clip != null;

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        internal void Advance(float seconds)
        {
            if (!isPlaying || !enabled) return;
            time += seconds;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
            isDone = true;
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private readonly string uri;
        private readonly AudioType type;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType type)
        {
            this.uri = uri;
            this.type = type;
        }

        public Result result { get; private set; } = Result.InProgress;

        /// <summary>
        /// Unlike Unity, where the request runs in the background and finishes in a later frame,
        /// this stub reads the file at once and returns an operation that is already done.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = uri.StartsWith("file://") ? uri.Substring("file://".Length) : uri;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                return new UnityWebRequestAsyncOperation();
            }
            try
            {
                double seconds = type switch
                {
                    AudioType.WAV => ReadWav(path),
                    AudioType.MPEG => ReadMpeg(path),
                    AudioType.OGGVORBIS => ReadVorbis(path),
                    _ => 0,
                };
                if (seconds > 0)
                    clip = new AudioClip((float)seconds);
            }
            catch (Exception)
            {
                clip = null;
            }
            result = clip != null ? Result.Success : Result.DataProcessingError;
            return new UnityWebRequestAsyncOperation();
        }

        private static double ReadWav(string path)
        {
            using var reader = new NAudio.Wave.WaveFileReader(path);
            return reader.TotalTime.TotalSeconds;
        }

        private static double ReadMpeg(string path)
        {
            using var reader = new NLayer.MpegFile(path);
            return reader.Duration.TotalSeconds;
        }

        private static double ReadVorbis(string path)
        {
            using var reader = new NVorbis.VorbisReader(path);
            return reader.TotalTime.TotalSeconds;
        }

        /// <summary>
        /// Empty in this stub; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
