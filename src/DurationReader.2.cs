using System.IO;
using System;

/// <summary>
/// Returns track length in seconds from file headers alone, or 0 when the file is missing,
/// unreadable or not .wav/.mp3; callers must treat 0 as unknown.
/// </summary>
public static class DurationReader
{
  public static float GetDuration(string path)
  {
    if (!File.Exists(path))
    {
      return 0f;
    }

    string ext = Path.GetExtension(path).ToLowerInvariant();

    try
    {
      switch (ext)
      {
        case ".wav":
          return GetWavDuration(path);
        case ".mp3":
          return GetMp3Duration(path);
        default:
          return 0f;
      }
    }
    catch
    {
      return 0f;
    }
  }

  private static float GetWavDuration(string path)
  {
    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
    using (BinaryReader br = new BinaryReader(fs))
    {
      // RIFF header
      string riffID = new string(br.ReadChars(4)); // "RIFF"
      if (riffID != "RIFF")
      {
        return 0f;
      }
      int fileSize = br.ReadInt32(); // File size
      string fileType = new string(br.ReadChars(4)); // "WAVE"
      if (fileType != "WAVE")
      {
        return 0f;
      }

      short channels = 0;
      short bitDepth = 0;
      int sampleRate = 0;
      int dataSize = 0;

      // Walks chunks until "data"; stopping 8 bytes short keeps a chunk header read inside the
      // file, and the break leaves dataSize as the data chunk's declared size.
      while (fs.Position < fs.Length - 8)
      {
        string chunkID = new string(br.ReadChars(4));
        int chunkSize = br.ReadInt32();

        if (chunkID == "fmt ")
        {
          short audioFormat = br.ReadInt16();
          channels = br.ReadInt16();
          sampleRate = br.ReadInt32();
          int byteRate = br.ReadInt32();
          short blockAlign = br.ReadInt16();
          bitDepth = br.ReadInt16();

          // пропускаем остаток chunk'а
          if (chunkSize > 16)
          {
            br.ReadBytes(chunkSize - 16);
          }
        }
        else if (chunkID == "data")
        {
          dataSize = chunkSize;
          break;
        }
        else
        {
          br.ReadBytes(chunkSize);
        }
      }

      if (sampleRate == 0 || channels == 0 || bitDepth == 0)
      {
        return 0f;
      }

      // Bytes per second = rate * channels * bytes per sample, e.g. 44100 * 2 * 2 = 176400, so a
      // 1764000-byte data chunk gives 10 s.
      float duration = (float)dataSize / (sampleRate * channels * (bitDepth / 8));
      return duration;
    }


  }

  private static float GetMp3Duration(string path)
  {
    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
    using (BinaryReader br = new BinaryReader(fs))
    {
      // Skip optional ID3v2 tag
      if (fs.Length > 10)
      {
        string id3 = new string(br.ReadChars(3));
        if (id3 == "ID3")
        {
          br.ReadBytes(3); // version + flags
          // ID3v2 size is four 7-bit bytes, 28 bits in all; the tag body starts after the 10-byte
          // header.
          int size = ((br.ReadByte() & 0x7F) << 21) |
                           ((br.ReadByte() & 0x7F) << 14) |
                           ((br.ReadByte() & 0x7F) << 7) |
                           (br.ReadByte() & 0x7F);
          fs.Position = 10 + size;
        }
        else
        {
          fs.Position = 0;
        }
      }

      // Потоковый поиск frame header
      while (fs.Position < fs.Length - 4)
      {
        byte b1 = br.ReadByte();
        if (b1 == 0xFF)
        {
          byte b2 = br.ReadByte();
          if ((b2 & 0xE0) == 0xE0) // frame sync
          {
            fs.Position -= 2;
            byte[] header = br.ReadBytes(4);
            int bitrate = GetBitrate(header);
            if (bitrate > 0)
            {
              // Assumes a constant bitrate: remaining bytes * 8 / (kbps * 1000), e.g. 4000000
              // bytes at 128 kbps gives 250 s.
              return (float)((fs.Length - fs.Position + 4) * 8) / (float)(bitrate * 1000);
            }
          }
        }
      }

      return 0f;
    }

  }

  private static int GetBitrate(byte[] h)
  {
    // The bitrate index is the high nibble of header byte 2; indices 0 and 15 map to 0, which
    // makes the scan go on.
    int bitrateIndex = (h[2] >> 4) & 0x0F;
    int[] bitrateTable = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };

    if (bitrateIndex >= bitrateTable.Length)
    {
      return 0;
    }

    return bitrateTable[bitrateIndex];
  }

}
