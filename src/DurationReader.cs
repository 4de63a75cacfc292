/*
 * Reads a playing time in seconds from a WAV or MP3 file's bytes without decoding any audio.
 * GetDuration chooses a parser by file extension. The WAV parser walks RIFF chunks to collect the
 * format fields and the data size. The MP3 parser skips an ID3 tag, finds the first frame header
 * with a nonzero bitrate and divides the remaining bits by that rate. Every failure path yields 0
 * instead of throwing.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Jotunn.Configs;

public static class DurationReader
{
    public static float GetDuration(string path)
    {
        // A missing file, an extension other than .wav or .mp3, and any exception inside the
        // parsers all return 0.
        if (!File.Exists(path)) return 0f;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            return ext switch
            {
                ".wav" => GetWavDuration(path),
                ".mp3" => GetMp3Duration(path),
                _ => 0f
            };
        }
        catch { return 0f; }
    }

    private static float GetWavDuration(string path)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        using (BinaryReader br = new BinaryReader(fs))
        {
            if (new string(br.ReadChars(4)) != "RIFF") return 0f;
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") return 0f;

            short numChannels = 0;
            short bitsPerSample = 0;
            int sampleRate = 0;
            int dataSize = 0;

            // Stops once fewer than 8 bytes remain, which is the size of a chunk id plus its
            // length. Chunks other than fmt and data are skipped by their declared size.
            while (fs.Position < fs.Length - 8)
            {
                string chunkId = new string(br.ReadChars(4));
                int chunkSize = br.ReadInt32();

                if (chunkId == "fmt ")
                {
                    // Skips the format code. The following fields are read in standard WAV fmt
                    // order: channels, sample rate, byte rate (skipped), block align (skipped) and
                    // bits per sample.
                    br.ReadInt16();
                    numChannels = br.ReadInt16();
                    sampleRate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
                    bitsPerSample = br.ReadInt16();
                    if (chunkSize > 16) br.ReadBytes(chunkSize - 16);
                }
                else if (chunkId == "data")
                {
                    dataSize = chunkSize;
                    break;
                }
                else
                {
                    br.ReadBytes(chunkSize);
                }
            }

            if (sampleRate == 0 || numChannels == 0 || bitsPerSample == 0) return 0f;
            // Data bytes divided by bytes per second. For example, 1,764,000 bytes at 44100 Hz, 2
            // channels and 16 bits gives 1764000 / (44100*2*2) = 10 s.
            return (float)dataSize / (sampleRate * numChannels * (bitsPerSample / 8));
        }
    }

    private static float GetMp3Duration(string path)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        using (BinaryReader br = new BinaryReader(fs))
        {
            if (fs.Length > 10 && new string(br.ReadChars(3)) == "ID3")
            {
                // Skips the two version bytes and the flags byte that follow the ID3 marker.
                br.ReadBytes(3);
                // The ID3 tag size uses 7 bits per byte. The tag body starts after its 10-byte
                // header, hence 10 + tagSize.
                int tagSize = ((br.ReadByte() & 0x7F) << 21) |
                              ((br.ReadByte() & 0x7F) << 14) |
                              ((br.ReadByte() & 0x7F) << 7) |
                              (br.ReadByte() & 0x7F);
                fs.Position = 10 + tagSize;
            }
            else
            {
                fs.Position = 0;
            }

            while (fs.Position < fs.Length - 4)
            {
                if (br.ReadByte() == 0xFF && (br.ReadByte() & 0xE0) == 0xE0)
                {
                    // Rewinds to the sync byte so the 4-byte header is read whole. A header whose
                    // bitrate lookup gives 0 is passed over, and the scan resumes after it.
                    fs.Position -= 2;
                    int bitrate = GetBitrate(br.ReadBytes(4));
                    // Position is now 4 bytes past the frame start, so Length - Position + 4
                    // counts bytes from the frame start. For example, 4,000,000 bytes at 128 gives
                    // 32,000,000 / 128,000 = 250 s.
                    if (bitrate > 0)
                        return ((fs.Length - fs.Position + 4) * 8.0f) / (bitrate * 1000);
                }
            }
            return 0f;
        }
    }

    private static int GetBitrate(byte[] header)
    {
        // The index is the high nibble of the third header byte, so it runs from 0 to 15 and
        // always fits the 16-entry table. Entries 0 and 15 yield 0, which makes the caller keep
        // scanning.
        int bitrateIndex = (header[2] >> 4) & 0x0F;
        int[] tbl = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        return bitrateIndex < tbl.Length ? tbl[bitrateIndex] : 0;
    }
}
