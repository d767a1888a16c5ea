/*
 * Reads a WAV file and turns its loudness into a mouth-opening envelope. ReadWav decodes PCM
 * (8, 16, 24 or 32 bit), 32-bit float and the extensible form of either into mono samples, and
 * says in a WavFormatException why a file could not be read. The envelope takes the RMS of each
 * 10 ms window in dB, maps the top RangeDb of it onto 0–1 (Raw), and smooths that with separate
 * attack and release times (Level); LevelAt reads Level at any time by linear interpolation.
 */
using System.Globalization;

namespace NorroRia.Motion;

public sealed class AudioEnvelope
{
    /// <summary>How the envelope follows the sound: rise and fall times, and the loudness range
    /// below the peak that maps to 0–1.</summary>
    public sealed record Options(double AttackSeconds, double ReleaseSeconds, double RangeDb)
    {
        public static Options Default { get; } = new(0.015, 0.08, 36);
    }

    public enum WavProblem { NotWav, Broken, Unsupported }

    public sealed class WavFormatException : FormatException
    {
        public WavProblem Problem { get; }
        /// <summary>The format tag of the file (1 PCM, 3 float, 0xFFFE extensible), 0 when unknown.</summary>
        public int Format { get; }
        public int Bits { get; }

        public WavFormatException(WavProblem problem, string message, int format = 0, int bits = 0) : base(message)
        {
            Problem = problem;
            Format = format;
            Bits = bits;
        }
    }

    /// <summary>Seconds between two rows of the envelope.</summary>
    public double Rate { get; }
    public double DurationSeconds { get; }
    public Options Settings { get; }
    /// <summary>The source's sample rate, channel count and bits per sample.</summary>
    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    /// <summary>RMS loudness of each row in dB (full scale = 0).</summary>
    public IReadOnlyList<float> RmsDb { get; }
    /// <summary>Loudness mapped onto 0–1 before smoothing.</summary>
    public IReadOnlyList<float> Raw { get; }
    /// <summary>The smoothed mouth opening, 0–1.</summary>
    public IReadOnlyList<float> Level { get; }

    const double RowSeconds = 0.01;
    const float SilenceDb = -100f;

    AudioEnvelope(float[] samples, int sampleRate, int channels, int bits, Options options)
    {
        Settings = options;
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bits;
        Rate = RowSeconds;
        DurationSeconds = sampleRate > 0 ? samples.Length / (double)sampleRate : 0;
        int hop = Math.Max(1, (int)Math.Round(sampleRate * RowSeconds));
        int rows = (samples.Length + hop - 1) / hop;
        var db = new float[rows];
        float peak = SilenceDb;
        for (int r = 0; r < rows; r++)
        {
            int a = r * hop, b = Math.Min(samples.Length, a + hop);
            double sum = 0;
            for (int i = a; i < b; i++) sum += samples[i] * (double)samples[i];
            double rms = b > a ? Math.Sqrt(sum / (b - a)) : 0;
            db[r] = rms > 1e-5 ? (float)(20 * Math.Log10(rms)) : SilenceDb;
            peak = Math.Max(peak, db[r]);
        }
        var raw = new float[rows];
        double range = Math.Max(1e-3, options.RangeDb);
        for (int r = 0; r < rows; r++)
            raw[r] = peak <= SilenceDb ? 0 : (float)Math.Clamp((db[r] - (peak - range)) / range, 0, 1);
        // One-pole follower: the attack coefficient while rising, the release one while falling.
        var level = new float[rows];
        double up = options.AttackSeconds > 0 ? 1 - Math.Exp(-RowSeconds / options.AttackSeconds) : 1;
        double down = options.ReleaseSeconds > 0 ? 1 - Math.Exp(-RowSeconds / options.ReleaseSeconds) : 1;
        double y = 0;
        for (int r = 0; r < rows; r++)
        {
            y += (raw[r] - y) * (raw[r] > y ? up : down);
            level[r] = (float)y;
        }
        RmsDb = db;
        Raw = raw;
        Level = level;
    }

    public static AudioEnvelope FromSamples(float[] samples, int sampleRate, Options? options = null)
        => new(samples, sampleRate, 1, 32, options ?? Options.Default);

    public static AudioEnvelope FromWav(Stream stream, Options? options = null)
    {
        var (samples, rate, channels, bits) = ReadWav(stream);
        return new AudioEnvelope(samples, rate, channels, bits, options ?? Options.Default);
    }

    public static AudioEnvelope FromWav(string path, Options? options = null)
    {
        using var fs = File.OpenRead(path);
        return FromWav(fs, options);
    }

    public static AudioEnvelope FromWavFile(string path) => FromWav(path);

    /// <summary>The smoothed level at <paramref name="t"/> seconds from the start; 0 outside the sound.</summary>
    public double LevelAt(double t)
    {
        if (Level.Count == 0 || t < 0 || t > DurationSeconds) return 0;
        double u = t / Rate;
        int i = (int)u;
        if (i >= Level.Count - 1) return Level[^1];
        double f = u - i;
        return Level[i] + (Level[i + 1] - Level[i]) * f;
    }

    /// <summary>Times of the unsmoothed peaks at or above <paramref name="min"/>, at least
    /// <paramref name="apartSeconds"/> apart (the higher of two close peaks wins).</summary>
    public List<double> RawPeakTimes(double min, double apartSeconds)
    {
        var peaks = new List<(double T, float V)>();
        for (int i = 0; i < Raw.Count; i++)
        {
            float v = Raw[i];
            if (v < min) continue;
            if (i > 0 && Raw[i - 1] > v) continue;
            if (i + 1 < Raw.Count && Raw[i + 1] >= v) continue;
            double t = i * Rate;
            if (peaks.Count > 0 && t - peaks[^1].T < apartSeconds)
            {
                if (v > peaks[^1].V) peaks[^1] = (t, v);
                continue;
            }
            peaks.Add((t, v));
        }
        return peaks.Select(p => p.T).ToList();
    }

    /// <summary>How far the smoothing makes the level trail the sound on a rise, in ms: the attack
    /// time plus half a row.</summary>
    public double SmoothingLagMs() => Settings.AttackSeconds * 1000 + Rate * 500;

    public string Describe()
    {
        float peak = RmsDb.Count > 0 ? RmsDb.Max() : SilenceDb;
        int open = Level.Count(l => l >= 0.5f);
        return string.Format(CultureInfo.InvariantCulture,
            "長さ {0:0.00}秒・{1} 区切り（{2:0}ms ごと）・最大 {3:0.0}dB・幅 {4:0}dB・立ち上がり {5:0}ms・戻り {6:0}ms・半分以上開く {7:0.0}%",
            DurationSeconds, Level.Count, Rate * 1000, peak, Settings.RangeDb,
            Settings.AttackSeconds * 1000, Settings.ReleaseSeconds * 1000,
            Level.Count > 0 ? 100.0 * open / Level.Count : 0);
    }

    /// <summary>Decodes a WAV into mono samples in −1..1 (channels averaged), with its sample rate,
    /// channel count and bits per sample.</summary>
    public static (float[] Samples, int SampleRate, int Channels, int Bits) ReadWav(Stream stream)
    {
        using var br = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        byte[] head;
        try { head = br.ReadBytes(12); } catch (IOException) { head = Array.Empty<byte>(); }
        if (head.Length < 12 || head[0] != 'R' || head[1] != 'I' || head[2] != 'F' || head[3] != 'F'
            || head[8] != 'W' || head[9] != 'A' || head[10] != 'V' || head[11] != 'E')
            throw new WavFormatException(WavProblem.NotWav, "WAV でない（RIFF/WAVE の頭が無い）");

        int format = 0, channels = 0, rate = 0, bits = 0;
        byte[]? data = null;
        while (true)
        {
            var id = br.ReadBytes(4);
            if (id.Length < 4) break;
            var lenBytes = br.ReadBytes(4);
            if (lenBytes.Length < 4) break;
            uint len = BitConverter.ToUInt32(lenBytes, 0);
            string name = System.Text.Encoding.ASCII.GetString(id);
            if (name == "fmt ")
            {
                var fmt = br.ReadBytes((int)len);
                if (fmt.Length < 16) throw new WavFormatException(WavProblem.Broken, "WAV の fmt が短い");
                format = BitConverter.ToUInt16(fmt, 0);
                channels = BitConverter.ToUInt16(fmt, 2);
                rate = BitConverter.ToInt32(fmt, 4);
                bits = BitConverter.ToUInt16(fmt, 14);
                // WAVE_FORMAT_EXTENSIBLE carries the real format in the first two bytes of its GUID.
                if (format == 0xFFFE && fmt.Length >= 26) format = BitConverter.ToUInt16(fmt, 24);
            }
            else if (name == "data")
            {
                // A streamed WAV may give 0 or 0xFFFFFFFF as the length: read to the end then.
                data = len == 0 || len == uint.MaxValue ? ReadToEnd(br) : br.ReadBytes((int)Math.Min(len, int.MaxValue));
                break;
            }
            else
            {
                if (stream.CanSeek) stream.Seek(len, SeekOrigin.Current); else br.ReadBytes((int)len);
            }
            if ((len & 1) == 1 && name != "data") br.ReadBytes(1);
        }
        if (format == 0 || channels <= 0 || rate <= 0)
            throw new WavFormatException(WavProblem.Broken, "WAV の fmt が無いか壊れている");
        if (data is null) throw new WavFormatException(WavProblem.Broken, "WAV の data が無い");
        bool pcm = format == 1 && bits is 8 or 16 or 24 or 32;
        bool flt = format == 3 && bits == 32;
        if (!pcm && !flt)
            throw new WavFormatException(WavProblem.Unsupported, $"この WAV の形式は読めない（形式 {format}・{bits} ビット）", format, bits);

        int bytesPer = bits / 8, frame = bytesPer * channels;
        int frames = data.Length / frame;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int o = f * frame + c * bytesPer;
                sum += flt ? BitConverter.ToSingle(data, o) : bits switch
                {
                    8 => (data[o] - 128) / 128.0,
                    16 => BitConverter.ToInt16(data, o) / 32768.0,
                    24 => ((data[o] | (data[o + 1] << 8) | (data[o + 2] << 16)) << 8 >> 8) / 8388608.0,
                    _ => BitConverter.ToInt32(data, o) / 2147483648.0,
                };
            }
            mono[f] = (float)(sum / channels);
        }
        return (mono, rate, channels, bits);
    }

    static byte[] ReadToEnd(BinaryReader br)
    {
        using var ms = new MemoryStream();
        br.BaseStream.CopyTo(ms);
        return ms.ToArray();
    }
}
