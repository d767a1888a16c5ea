/*
 * The WAV reading and writing the audio stand-ins share: the format and length from a WAV
 * stream's header, its samples as mono floats, and a 16-bit PCM WAV file from samples.
 */
using System.Buffers.Binary;

namespace Plugin.Maui.Audio;

/// <summary>A WAV stream's format and PCM data.</summary>
sealed class WavData
{
    public int SampleRate;
    public int Channels;
    public int BitsPerSample;
    /// <summary>1 for integer PCM, 3 for IEEE float.</summary>
    public int Format;
    public byte[] Data = [];

    public double Seconds => SampleRate > 0 && Channels > 0 && BitsPerSample > 0
        ? (double)Data.Length / (SampleRate * Channels * (BitsPerSample / 8)) : 0;

    /// <summary>Reads a RIFF/WAVE stream; throws when the stream is not one.</summary>
    public static WavData Read(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var b = ms.GetBuffer().AsSpan(0, (int)ms.Length);
        // Anything but a RIFF/WAVE stream throws here, unlike Plugin.Maui.Audio, whose platform
        // players also take compressed formats such as MP3.
        if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b[..4]) != "RIFF" || System.Text.Encoding.ASCII.GetString(b[8..12]) != "WAVE")
            throw new NotSupportedException("Only WAV audio can be played here.");
        var wav = new WavData();
        int pos = 12;
        bool haveFormat = false;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b.Slice(pos, 4));
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b[(pos + 4)..]), (uint)(b.Length - pos - 8));
            var body = b.Slice(pos + 8, size);
            if (id == "fmt " && size >= 16)
            {
                wav.Format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                wav.Channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                wav.SampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
                wav.BitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format.
                if (wav.Format == 0xFFFE && size >= 26) wav.Format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
                haveFormat = true;
            }
            else if (id == "data" && haveFormat)
            {
                wav.Data = body.ToArray();
                return wav;
            }
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("The WAV stream has no format or data chunk.");
    }

    /// <summary>The samples as mono floats in -1..1 (channels averaged).</summary>
    public float[] Mono()
    {
        int bytes = BitsPerSample / 8;
        if (Channels <= 0 || bytes <= 0) return [];
        int frames = Data.Length / (bytes * Channels);
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < Channels; c++)
            {
                var s = Data.AsSpan((f * Channels + c) * bytes, bytes);
                sum += (Format, bytes) switch
                {
                    (3, 4) => BinaryPrimitives.ReadSingleLittleEndian(s),
                    (_, 1) => (s[0] - 128) / 128f,
                    (_, 2) => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                    (_, 3) => ((s[0] | s[1] << 8 | (sbyte)s[2] << 16)) / 8388608f,
                    (_, 4) => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
                    _ => 0f,
                };
            }
            mono[f] = sum / Channels;
        }
        return mono;
    }

    /// <summary>Writes mono samples as a 16-bit PCM WAV file.</summary>
    public static void WriteMono16(string path, float[] samples, int sampleRate)
    {
        var bytes = new byte[44 + samples.Length * 2];
        var b = bytes.AsSpan();
        System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(b);
        BinaryPrimitives.WriteUInt32LittleEndian(b[4..], (uint)(bytes.Length - 8));
        System.Text.Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(b[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(b[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(b[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(b[22..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(b[24..], (uint)sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(b[28..], (uint)(sampleRate * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(b[32..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(b[34..], 16);
        System.Text.Encoding.ASCII.GetBytes("data").CopyTo(b[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(b[40..], (uint)(samples.Length * 2));
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(b[(44 + i * 2)..], (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 32767f));
        File.WriteAllBytes(path, bytes);
    }
}
