/*
 * Reads and writes uncompressed 44.1 kHz stereo 16-bit WAV as float samples in roughly [-1, 1].
 * ReadStereo walks the RIFF chunk list to find the format and data chunks, rejects any other
 * layout, and returns one array per channel. WriteStereo takes both channels in one planar array
 * and writes a fixed 44-byte header followed by interleaved samples.
 */
using System.Text;

namespace NorroRia.Audio;

/// <summary>44.1kHz stereo 16bit の WAV を読み書きする。</summary>
public static class Wav16
{
    public static (float[][] ch, int sr) ReadStereo(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("RIFF/WAVE でない");
        // fmt ends up holding the channel count read at offset 10 of the fmt chunk; data stays -1
        // until a data chunk is found.
        int p = 12, fmt = 0, sr = 0, bits = 0, data = -1, len = 0;
        while (p + 8 <= b.Length)
        {
            var tag = Encoding.ASCII.GetString(b, p, 4);
            long sz = BitConverter.ToUInt32(b, p + 4);
            if (tag == "fmt ")
            {
                if (sz < 16 || p + 24 > b.Length)
                    throw new InvalidDataException("fmt チャンクが短い");
                fmt = BitConverter.ToInt16(b, p + 10);
                sr = BitConverter.ToInt32(b, p + 12);
                bits = BitConverter.ToInt16(b, p + 22);
            }
            else if (tag == "data")
            {
                data = p + 8;
                // The length is clipped to the bytes actually present, so a truncated file still
                // yields the samples it has.
                len = (int)Math.Min(sz, b.Length - data);
                break;
            }
            // Chunks are padded to an even size, so an odd sz skips one extra byte.
            long next = p + 8L + sz + (sz & 1);
            if (next > b.Length) break;
            p = (int)next;
        }
        if (fmt != 2 || bits != 16 || sr != 44100 || data < 0)
            throw new InvalidDataException($"{sr}Hz・{fmt}ch・{bits}bit は扱わない");
        // Each stereo frame is 4 bytes and a trailing partial frame is dropped; for example, len
        // 10 gives 2 frames.
        var n = len / 4;
        var ch = new[] { new float[n], new float[n] };
        for (int i = 0; i < n; i++)
        {
            ch[0][i] = BitConverter.ToInt16(b, data + i * 4) / 32768f;
            ch[1][i] = BitConverter.ToInt16(b, data + i * 4 + 2) / 32768f;
        }
        return (ch, sr);
    }

    /// <summary>
    /// planar holds the left channel in [0, n) and the right channel in [n, 2n).
    /// </summary>
    public static void WriteStereo(string path, float[] planar, int n, int sr)
    {
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        int data = n * 4;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
        w.Write(sr); w.Write(sr * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        for (int i = 0; i < n; i++)
        {
            // Samples are clamped to [-1, 1] and scaled by 32767, while reading divides by 32768.
            w.Write((short)(Math.Clamp(planar[i], -1f, 1f) * 32767f));
            w.Write((short)(Math.Clamp(planar[n + i], -1f, 1f) * 32767f));
        }
    }
}
