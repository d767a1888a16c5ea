/*
 * Builds one mono 16-bit track on a 48 kHz timebase. Mix walks the sources in order, taking either
 * in-memory 48 kHz samples or a WAV file read from Path. It scales each source by its gain,
 * resamples other rates by linear interpolation and adds each source at its offset. It then lowers
 * the sum when several sources contributed, clamps to ±1 and converts to PCM_16, counting the peak
 * and the clipped samples. Trim, ToMono48k, Resample and Slice prepare or cut arrays on the same
 * 48 kHz timebase.
 */
namespace NorroRia.Media;

/// <summary>
/// 複数の音声（WAV ファイルまたはメモリ上の 48kHz の列）を時刻に合わせて
/// 1 本のモノラル PCM_16 に重ねる。
/// </summary>
public static class AudioMixdown
{
    /// <summary>出力のサンプルレート。</summary>
    public const int SampleRate = 48000;

    public const int Channels = 1;

    /// <summary>
    /// maxSeconds で切り、末を 10ms で静める。
    /// </summary>
    public static float[] Trim(float[] samples, double maxSeconds)
    {
        int limit = (int)Math.Round(Math.Max(0, maxSeconds) * SampleRate);
        // An array already within the limit is returned as is, with no copy and no fade. For
        // example, 2.5 s gives a limit of 120000.
        if (samples.Length <= limit) return samples;
        var trimmed = samples.AsSpan(0, limit).ToArray();
        // 末を静める：10ms のフェードアウト
        int fade = Math.Min(limit, (int)Math.Round(0.010 * SampleRate));
        // With 480 fade samples, the first is scaled by 1 - 1/480 and the last by 0. A limit under
        // 480 fades the whole result.
        for (int i = 0; i < fade; i++) trimmed[limit - fade + i] *= 1f - (i + 1f) / fade;
        return trimmed;
    }

    /// <summary>PCM_16 のインターリーブ列をモノラルの float にし、48kHz に直す。</summary>
    public static float[] ToMono48k(ReadOnlySpan<short> interleaved, int channels, int rate)
    {
        channels = Math.Max(1, channels);
        // Values left over that do not fill a whole frame are dropped, and channel counts below 1
        // are treated as 1.
        int frames = interleaved.Length / channels;
        var mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++) sum += interleaved[i * channels + c];
            mono[i] = sum / channels / 32768f;
        }
        return Resample(mono, rate);
    }

    /// <summary>48kHz への変換——直線補間。</summary>
    public static float[] Resample(float[] mono, int rate)
    {
        if (rate == SampleRate || mono.Length == 0) return mono;
        double ratio = (double)rate / SampleRate;
        // For 24 kHz input the ratio is 0.5, so 1000 samples give floor(999 / 0.5) = 1998 outputs.
        // The Min guard keeps p0 + 1 inside the array.
        int outLen = (int)Math.Floor((mono.Length - 1) / ratio);
        var resampled = new float[Math.Max(0, outLen)];
        for (int n = 0; n < resampled.Length; n++)
        {
            double pos = n * ratio;
            int p0 = (int)pos;
            double t = pos - p0;
            resampled[n] = (float)(mono[p0] * (1 - t) + mono[Math.Min(p0 + 1, mono.Length - 1)] * t);
        }
        return resampled;
    }

    /// <summary>
    /// pcm の fromSeconds〜toSeconds 秒を切り出す（範囲は列の中に収める）。
    /// </summary>
    public static short[] Slice(short[] pcm, double fromSeconds, double toSeconds)
    {
        int a = Math.Clamp((int)Math.Round(fromSeconds * SampleRate), 0, pcm.Length);
        // Clamping b to at least a makes a reversed or out-of-range span empty. A span that covers
        // the whole array returns the same array.
        int b = Math.Clamp((int)Math.Round(toSeconds * SampleRate), a, pcm.Length);
        if (a == 0 && b == pcm.Length) return pcm;
        return pcm.AsSpan(a, b - a).ToArray();
    }

    /// <summary>
    /// 各音源を AtSeconds 秒の時刻から足す。返りは PCM_16 の 1 本。
    /// </summary>
    public static Result Mix(IReadOnlyList<Source> sources, double lengthSeconds)
    {
        int length = (int)Math.Round(Math.Max(0, lengthSeconds) * SampleRate);
        var mixed = new float[length];
        int contributed = 0;
        var notes = new List<string>();
        foreach (var source in sources)
        {
            float[] samples;
            int rate;
            // In-memory samples win over Path, which is then used only in notes.
            if (source.Samples48k is { } inMemory)
            {
                // メモリの列は 48kHz と決まっている
                samples = inMemory;
                rate = SampleRate;
            }
            else
            {
                if (!File.Exists(source.Path))
                {
                    notes.Add($"{Path.GetFileName(source.Path)} が無い");
                    // A missing file is noted and skipped, and it does not count toward
                    // contributed.
                    continue;
                }
                using var stream = File.OpenRead(source.Path);
                (samples, rate, _, _) = NorroRia.Motion.AudioEnvelope.ReadWav(stream);
            }
            if (source.Gain != 1)
            {
                // Cloning keeps the caller's array unchanged.
                samples = (float[])samples.Clone();
                for (int t = 0; t < samples.Length; t++) samples[t] *= source.Gain;
            }
            contributed++;
            int offset = (int)Math.Round(source.AtSeconds * SampleRate);
            if (rate == SampleRate)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    int at = offset + i;
                    // Samples before zero or past the requested length are dropped, so each source
                    // is cut to the mix window.
                    if (at >= 0 && at < length) mixed[at] += samples[i];
                }
            }
            else
            {
                // 48kHz 以外は直線補間で直しながら足す
                double ratio = (double)rate / SampleRate;
                int outLen = (int)Math.Floor((samples.Length - 1) / ratio);
                for (int i = 0; i < outLen; i++)
                {
                    int at = offset + i;
                    if (at >= 0 && at < length)
                    {
                        double pos = i * ratio;
                        int p0 = (int)pos;
                        double t = pos - p0;
                        mixed[at] += (float)(samples[p0] * (1 - t) + samples[Math.Min(p0 + 1, samples.Length - 1)] * t);
                    }
                }
                notes.Add($"{Path.GetFileName(source.Path)} は {rate}Hz → 48kHz に変換");
            }
        }
        // 複数を重ねたときは 0.9 倍に下げる
        float gain = contributed > 1 ? 0.9f : 1f;
        // The peak is measured after the 0.9 scaling but before clamping. Each value past ±1 is
        // clamped and counted once.
        double peak = 0;
        int clipped = 0;
        var pcm = new short[length];
        for (int i = 0; i < length; i++)
        {
            float v = mixed[i] * gain;
            peak = Math.Max(peak, Math.Abs(v));
            if (v > 1f) { v = 1f; clipped++; }
            else if (v < -1f) { v = -1f; clipped++; }
            // Scaling by 32767 maps -1 to -32767, never to -32768.
            pcm[i] = (short)Math.Round(v * 32767f);
        }
        // Notes are joined with a full-width slash, and the string is empty when nothing was
        // noted.
        return new Result(pcm, contributed, peak, clipped, string.Join("／", notes));
    }

    /// <param name="Samples48k">メモリ上の 48kHz の列。あればファイルは読まない。</param>
    /// <param name="Gain">1 以外は足す前にかける。</param>
    public sealed record Source(string Path, double AtSeconds, float[]? Samples48k = null, float Gain = 1f);

    /// <param name="PeakBeforeClip">クリップ前の波形の絶対値の最大。</param>
    public sealed record Result(short[] Pcm, int SourceCount, double PeakBeforeClip, int ClippedSamples, string Note);
}
