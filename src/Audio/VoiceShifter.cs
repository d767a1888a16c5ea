/*
 * Changes the pitch and formant of 48 kHz 16-bit PCM in place, one 1024-sample block per Process
 * call, with the output delayed by a fixed 1152 samples. Each block is mixed to mono and stored
 * three ways: raw, low-passed, and low-passed then decimated by four. YIN frames on the decimated
 * stream set the current period and voicing; PlaceMarks turns these into analysis marks on the
 * input. PlaceGrain then overlap-adds Hann-windowed grains around those marks, spaced by period
 * divided by the pitch ratio and read at the formant rate. Sums are normalized by window weight
 * and crossfaded toward the delayed dry signal when the voice is set neutral. All buffers are
 * rings indexed by absolute sample position, so state carries across calls and one instance serves
 * one stream.
 */
using System;
using System.Globalization;

namespace NorroRia.Audio;

/// <summary>
/// ライブ通話音声の声質処理（ピッチ＝半音 + フォルマント保持）。
/// </summary>
public sealed class VoiceShifter
{
    public const int SampleRate = 48000;
    public const int Block = 1024;
    /// <summary>
    /// 1152 samples is 24 ms; each call emits the block ending this many samples before the newest
    /// input sample.
    /// </summary>
    public const int FixedLatency = 1152;
    public const double MinSemitones = -12d;
    public const double MaxSemitones = 12d;
    public const double MinFormant = 0.8;
    public const double MaxFormant = 1.25;

    /// <summary>
    /// Ring size for raw input, low-passed input and output accumulators; NM masking relies on it
    /// being a power of two.
    /// </summary>
    private const int N = 8192;
    private const int NM = 8191;
    /// <summary>
    /// Decimating by four gives a 12 kHz analysis rate; DN is the ring of decimated samples.
    /// </summary>
    private const int Dec = 4;
    private const int DN = 2048;
    private const int DNM = 2047;
    /// <summary>
    /// Lags 20..160 at 12 kHz are 80..640 input samples, so detection spans 600 Hz down to 75 Hz.
    /// </summary>
    private const int YinW = 160;
    private const int TauMin = 20;
    private const int TauMax = 160;
    /// <summary>
    /// 64 decimated samples are 256 input samples, so a block normally yields four analysis frames.
    /// </summary>
    private const int YinHop = 64;
    private const double YinThreshold = 0.32;
    private const float SilenceRms = 0.0025f;
    /// <summary>
    /// Hcap caps the voiced grain half-width; Hu is both the unvoiced half-width and the unvoiced
    /// hop.
    /// </summary>
    private const int Hcap = 256;
    private const int Hu = 256;
    private const int MaxMarks = 64;
    private const int HannTable = 2048;

    /// <summary>
    /// Diagnostic counters; Reset leaves them untouched.
    /// </summary>
    public long Blocks;
    public long PitchFrames;
    public long VoicedFrames;
    public long Grains;
    public long VoicedGrains;
    public long LateGrains;

    private double _alpha;
    private double _f;
    private bool _plain;
    /// <summary>
    /// 0 means fully processed and 1 fully dry; MixStep of 1/256 moves between them over 256
    /// samples.
    /// </summary>
    private float _mix;
    private const float MixStep = 0.00390625f;

    private readonly float _b0;
    private readonly float _b1;
    private readonly float _b2;
    private readonly float _a1;
    private readonly float _a2;
    private float _z1a;
    private float _z2a;
    private float _z1b;
    private float _z2b;

    private int _mCount;
    private int _mHead;
    /// <summary>
    /// _e is the absolute count of input samples written, _cursor the earliest position for the
    /// next mark, and _ts the output position of the next grain.
    /// </summary>
    private long _e;
    private long _dCount;
    private long _nextFrameEnd;
    private float _curPer;
    private bool _curVoiced;
    private int _perHistN;
    private long _cursor;
    private long _ts;

    public double Semitones { get; private set; }

    public double Formant { get; private set; }

    public bool Bypass { get; }

    public int LatencySamples => Bypass ? 0 : FixedLatency;

    public double LatencyMs => LatencySamples * 1000d / SampleRate;

    private readonly float[] _x = new float[N];
    private readonly float[] _xl = new float[N];
    private readonly float[] _acc = new float[N];
    private readonly float[] _ws = new float[N];
    private readonly float[] _d = new float[DN];
    private readonly float[] _diff = new float[TauMax + 2];
    private readonly float[] _win = new float[2 * YinW];
    private readonly float[] _hann = new float[HannTable + 2];
    private readonly long[] _mPos = new long[MaxMarks];
    private readonly float[] _mPer = new float[MaxMarks];
    private readonly bool[] _mVoiced = new bool[MaxMarks];
    private readonly float[] _perHist = new float[3];

    /// <summary>
    /// ceil(256 × 1.25) + 3 = 323: the widest grain read at the largest formant plus interpolation
    /// margin; marks stay this far behind the newest input.
    /// </summary>
    private static readonly int ReadReach = (int)Math.Ceiling(Hu * MaxFormant) + 3;

    public VoiceShifter(double semitones, double formant)
    {
        Semitones = Math.Clamp(semitones, MinSemitones, MaxSemitones);
        Formant = Math.Clamp(formant, MinFormant, MaxFormant);
        // Fixed for the instance's lifetime; a bypass instance never touches the audio, which is
        // why LatencySamples reports 0.
        Bypass = Semitones == 0d && Formant == 1d;
        _alpha = Math.Pow(2d, Semitones / 12d);
        _f = Formant;

        // 半 Hann（中心 1 → 端 0）
        for (int i = 0; i < _hann.Length; i++)
        {
            // Clamping t makes the two extra entries past 2048 zero.
            double t = Math.Min(1d, i / (double)HannTable);
            _hann[i] = (float)(0.5 * (1d + Math.Cos(Math.PI * t)));
        }

        // 3 kHz / Q≈0.707 の RBJ ローパス（2 段縦続）
        double w0 = Math.PI / 8d;
        double cosW = Math.Cos(w0);
        double alpha = Math.Sin(w0) / 1.41421356;
        double a0 = 1d + alpha;
        _b0 = (float)((1d - cosW) / 2d / a0);
        _b1 = (float)((1d - cosW) / a0);
        _b2 = _b0;
        _a1 = (float)(-2d * cosW / a0);
        _a2 = (float)((1d - alpha) / a0);

        // _plain is still false here, so a new instance starts fully processed.
        Reset();
    }

    public bool SetVoice(double semitones, double formant)
    {
        if (Bypass)
        {
            return false;
        }
        Semitones = Math.Clamp(semitones, MinSemitones, MaxSemitones);
        Formant = Math.Clamp(formant, MinFormant, MaxFormant);
        // When neutral, _alpha and _f keep their previous values so the fade-out continues the
        // last voice while _mix ramps to dry.
        _plain = Semitones == 0d && Formant == 1d;
        if (!_plain)
        {
            _alpha = Math.Pow(2d, Semitones / 12d);
            _f = Formant;
        }
        return true;
    }

    public void Reset()
    {
        Array.Clear(_x);
        Array.Clear(_xl);
        Array.Clear(_acc);
        Array.Clear(_ws);
        Array.Clear(_d);
        _z1a = _z2a = _z1b = _z2b = 0f;
        _mCount = 0;
        _mHead = 0;
        _e = 0L;
        _dCount = 0L;
        // The first analysis frame needs 320 decimated samples.
        _nextFrameEnd = 2 * YinW;
        _curPer = Hu;
        _curVoiced = false;
        _perHistN = 0;
        _cursor = 0L;
        _ts = 0L;
        _mix = _plain ? 1f : 0f;
    }

    public void Process(Span<short> pcm, int channels)
    {
        if (channels is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }
        // Only the first Block frames are processed; any extra samples are left as they are.
        if (pcm.Length < Block * channels)
        {
            throw new ArgumentException("1 塊より短い", nameof(pcm));
        }
        Blocks++;
        if (Bypass)
        {
            return;
        }

        // 入力：モノラル化・ローパス・1/4 間引き
        for (int i = 0; i < Block; i++)
        {
            // Summing both channels and dividing by 65536 averages them into the ±1 range.
            float s = channels == 2
                ? (pcm[i * 2] + pcm[i * 2 + 1]) * (1f / 65536f)
                : pcm[i] * (1f / 32768f);
            long pos = _e + i;
            _x[pos & NM] = s;
            // Two cascaded biquads in transposed direct form II, each with its own state pair.
            float y1 = _b0 * s + _z1a;
            _z1a = _b1 * s - _a1 * y1 + _z2a;
            _z2a = _b2 * s - _a2 * y1;
            float y2 = _b0 * y1 + _z1b;
            _z1b = _b1 * y1 - _a1 * y2 + _z2b;
            _z2b = _b2 * y1 - _a2 * y2;
            _xl[pos & NM] = y2;
            // Keeps positions 3, 7, 11…, so each block adds 256 decimated samples.
            if ((pos & (Dec - 1)) == Dec - 1)
            {
                _d[_dCount & DNM] = y2;
                _dCount++;
            }
        }
        _e += Block;

        // Only the last frame analyzed in this loop decides the period and voicing PlaceMarks
        // uses.
        while (_dCount >= _nextFrameEnd)
        {
            AnalyzeFrame(_nextFrameEnd);
            _nextFrameEnd += YinHop;
        }

        PlaceMarks();

        long outEnd = _e - FixedLatency;
        // Grain half-widths never exceed 256, so once _ts reaches outEnd + 256 no later grain can
        // reach below outEnd and the block is complete.
        while (_ts < outEnd + Hcap)
        {
            PlaceGrain();
        }

        // 出力：重み和で正規化し、原音とクロスフェード
        long outStart = outEnd - Block;
        for (int i = 0; i < Block; i++)
        {
            long pos = outStart + i;
            short sample;
            if (pos < 0L)
            {
                sample = 0;
            }
            else
            {
                int idx = (int)(pos & NM);
                float weight = _ws[idx];
                // Dividing only above weight 1 avoids boosting edges where windows barely overlap.
                float v = weight > 1f ? _acc[idx] / weight : _acc[idx];
                // Cleared after reading because this slot is reused for position + 8192.
                _acc[idx] = 0f;
                _ws[idx] = 0f;
                if (_plain)
                {
                    if (_mix < 1f)
                    {
                        _mix = Math.Min(1f, _mix + MixStep);
                    }
                }
                else if (_mix > 0f)
                {
                    _mix = Math.Max(0f, _mix - MixStep);
                }
                if (_mix >= 1f)
                {
                    // The dry signal is read at the same delayed position, so the crossfade keeps
                    // timing aligned.
                    v = _x[idx];
                }
                else if (_mix > 0f)
                {
                    v = v * (1f - _mix) + _x[idx] * _mix;
                }
                v *= 32768f;
                sample = v >= 32767f
                    ? (short)32767
                    : v <= -32768f ? (short)-32768 : (short)MathF.Round(v);
            }
            // Mono output is copied to both channels.
            if (channels == 2)
            {
                pcm[i * 2] = sample;
                pcm[i * 2 + 1] = sample;
            }
            else
            {
                pcm[i] = sample;
            }
        }
    }

    /// <summary>間引き列に対する YIN ピッチ検出（3 点メディアンで平滑）。</summary>
    private void AnalyzeFrame(long frameEnd)
    {
        PitchFrames++;
        // The frame holds a 160-sample window plus the largest lag of 160.
        int frameLen = 2 * YinW;
        long start = frameEnd - frameLen;
        float[] win = _win;
        float energy = 0f;
        for (int i = 0; i < frameLen; i++)
        {
            float v = _d[(start + i) & DNM];
            win[i] = v;
            energy += v * v;
        }
        float rms = MathF.Sqrt(energy / frameLen);

        bool voiced = false;
        float period = 0f;
        if (rms >= SilenceRms)
        {
            // Difference function; the highest index read is 159 + 160 = 319, the frame's last
            // sample.
            for (int tau = 1; tau <= TauMax; tau++)
            {
                float even = 0f;
                float odd = 0f;
                for (int m = 0; m < YinW; m += 2)
                {
                    float d0 = win[m] - win[m + tau];
                    float d1 = win[m + 1] - win[m + 1 + tau];
                    even += d0 * d0;
                    odd += d1 * d1;
                }
                _diff[tau] = even + odd;
            }
            // Cumulative mean normalization: each d(tau) becomes d(tau)·tau divided by the sum of
            // d(1..tau).
            _diff[0] = 1f;
            float sum = 0f;
            for (int tau = 1; tau <= TauMax; tau++)
            {
                sum += _diff[tau];
                _diff[tau] = sum > 0f ? _diff[tau] * tau / sum : 1f;
            }

            int best = -1;
            // Takes the first lag under the threshold, then walks down to its local minimum; best
            // stays below 160, so best + 1 is valid.
            for (int tau = TauMin; tau < TauMax; tau++)
            {
                if (_diff[tau] < YinThreshold)
                {
                    while (tau + 1 < TauMax && _diff[tau + 1] < _diff[tau])
                    {
                        tau++;
                    }
                    best = tau;
                    break;
                }
            }

            // Parabolic interpolation, shift clamped to ±0.5; example: best = 50 with shift 0
            // gives a period of 200 input samples, 240 Hz.
            if (best > 0)
            {
                float left = _diff[best - 1];
                float mid = _diff[best];
                float right = _diff[best + 1];
                float curve = left - 2f * mid + right;
                float shift = curve > 1e-12f ? 0.5f * (left - right) / curve : 0f;
                if (shift > 0.5f)
                {
                    shift = 0.5f;
                }
                else if (shift < -0.5f)
                {
                    shift = -0.5f;
                }
                period = (best + shift) * Dec;
                voiced = true;
            }
        }

        // A median of three is used only after three consecutive voiced frames; before that the
        // raw period is used.
        if (voiced)
        {
            VoicedFrames++;
            _perHist[0] = _perHist[1];
            _perHist[1] = _perHist[2];
            _perHist[2] = period;
            if (_perHistN < 3)
            {
                _perHistN++;
            }
            float smoothed = period;
            if (_perHistN == 3)
            {
                float p0 = _perHist[0];
                float p1 = _perHist[1];
                float p2 = _perHist[2];
                smoothed = p0 > p1
                    ? (p1 > p2 ? p1 : (p0 > p2 ? p2 : p0))
                    : (p0 > p2 ? p0 : (p1 > p2 ? p2 : p1));
            }
            _curPer = smoothed;
            _curVoiced = true;
            return;
        }
        // An unvoiced frame restarts the median history; _curPer keeps its last value.
        _curVoiced = false;
        _perHistN = 0;
    }

    /// <summary>
    /// Marks are added in increasing position, so ring order is time order; the 65th mark
    /// overwrites the oldest.
    /// </summary>
    private void AddMark(long pos, float per, bool voiced)
    {
        _mPos[_mHead] = pos;
        _mPer[_mHead] = per;
        _mVoiced[_mHead] = voiced;
        _mHead = (_mHead + 1) % MaxMarks;
        if (_mCount < MaxMarks)
        {
            _mCount++;
        }
    }

    /// <summary>
    /// Meaningful only when _mCount &gt; 0.
    /// </summary>
    private int LastMark()
    {
        return (_mHead - 1 + MaxMarks) % MaxMarks;
    }

    /// <summary>解析マークを置く。有声は前マークとの相互相関、無声は固定間隔。</summary>
    private void PlaceMarks()
    {
        long limit = _e - ReadReach;
        while (true)
        {
            bool afterVoiced = _mCount > 0 && _mVoiced[LastMark()];
            if (_curVoiced)
            {
                float per = _curPer;
                long from, to;
                // Example: per = 200 gives a correlation half-window of 100 and to = last + 225 +
                // 100 + 1 = last + 326, so the correlation reads stay inside written input.
                if (afterVoiced)
                {
                    long last = _mPos[LastMark()];
                    from = last + (long)(per * 0.75f);
                    to = last + (long)(per * 1.125f) + (long)MathF.Min(per * 0.5f, 128f) + 1L;
                    if (from < _cursor)
                    {
                        from = _cursor;
                    }
                }
                else
                {
                    // The first voiced mark after unvoiced input anchors on the highest low-passed
                    // sample within one period of the cursor.
                    from = _cursor;
                    to = _cursor + (long)per;
                }
                if (to > limit)
                {
                    break;
                }

                long pos;
                if (afterVoiced)
                {
                    long last = _mPos[LastMark()];
                    long expect = last + (long)MathF.Round(per);
                    int search = (int)(per / 8f);
                    int half = (int)MathF.Min(per * 0.5f, 128f);
                    // If the search would reach unwritten input, the expected position is used
                    // unsearched.
                    if (expect + search + half >= _e)
                    {
                        search = 0;
                    }
                    pos = expect;
                    float bestScore = float.NegativeInfinity;
                    for (int off = -search; off <= search; off++)
                    {
                        long cand = expect + off;
                        float dot = 0f;
                        float candEnergy = 1e-09f;
                        for (int q = -half; q <= half; q += 2)
                        {
                            float v = _xl[(cand + q) & NM];
                            dot += _xl[(last + q) & NM] * v;
                            candEnergy += v * v;
                        }
                        float score = dot / MathF.Sqrt(candEnergy);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            pos = cand;
                        }
                    }
                }
                else
                {
                    pos = from;
                    float peak = float.NegativeInfinity;
                    for (long t = from; t <= to; t++)
                    {
                        float v = _xl[t & NM];
                        if (v > peak)
                        {
                            peak = v;
                            pos = t;
                        }
                    }
                }
                AddMark(pos, per, true);
                _cursor = pos + 1L;
            }
            else
            {
                // Unvoiced marks are laid every 256 samples.
                long pos = _cursor;
                if (pos + Hu > limit)
                {
                    break;
                }
                AddMark(pos, Hu, false);
                _cursor = pos + Hu;
            }
        }
    }

    /// <summary>最近傍マーク中心のグレインを読み、出力位置 _ts に加算合成する。</summary>
    private void PlaceGrain()
    {
        Grains++;
        // Scans from newest to oldest; positions ascend, so once a mark before _ts is no nearer,
        // the older ones are farther still.
        int nearest = -1;
        long nearestDist = long.MaxValue;
        int idx = LastMark();
        for (int n = 0; n < _mCount; n++)
        {
            long dist = Math.Abs(_mPos[idx] - _ts);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = idx;
            }
            else if (_mPos[idx] < _ts)
            {
                break;
            }
            idx = (idx - 1 + MaxMarks) % MaxMarks;
        }

        long center;
        int half;
        double step;
        // Voiced grains spaced per/alpha set the output pitch: +12 semitones gives alpha 2, so per
        // 200 yields grains every 100 samples, one octave up; unvoiced grains read around _ts
        // itself.
        if (nearest >= 0 && _mVoiced[nearest])
        {
            VoicedGrains++;
            center = _mPos[nearest];
            float per = _mPer[nearest];
            half = (int)MathF.Min(per, Hcap);
            step = per / _alpha;
        }
        else
        {
            center = _ts;
            half = Hu;
            step = Hu;
        }
        if (half < 8)
        {
            half = 8;
        }
        // Counts grains reaching unwritten input; those samples read as zero below.
        if (center + (long)Math.Ceiling(half * _f) + 2L >= _e)
        {
            LateGrains++;
        }

        float hannScale = (float)HannTable / half;
        double rate = _f;
        for (int l = -half + 1; l < half; l++)
        {
            int dist = l < 0 ? -l : l;
            float w = _hann[(int)(dist * hannScale)];
            // Reading at rate f scales the grain's content in frequency while the grain spacing
            // sets pitch; with f = 1.25 and half 256, reads span 320 samples each side.
            double src = center + l * rate;
            long i0 = (long)Math.Floor(src);
            float frac = (float)(src - i0);
            float v;
            // Zero outside the input still held in the ring, including the neighbours the cubic
            // needs.
            if (i0 + 2L >= _e || i0 - 1L < _e - N)
            {
                v = 0f;
            }
            else if (frac == 0f)
            {
                v = _x[i0 & NM];
            }
            else
            {
                float xm1 = _x[(i0 - 1L) & NM];
                float x0 = _x[i0 & NM];
                float x1 = _x[(i0 + 1L) & NM];
                float x2 = _x[(i0 + 2L) & NM];
                // Four-point Catmull-Rom cubic between x0 and x1.
                v = x0 + 0.5f * frac * (x1 - xm1 + frac * (2f * xm1 - 5f * x0 + 4f * x1 - x2 + frac * (3f * (x0 - x1) + x2 - xm1)));
            }
            long outPos = _ts + l;
            if (outPos >= 0L)
            {
                int o = (int)(outPos & NM);
                _acc[o] += w * v;
                _ws[o] += w;
            }
        }

        // At least 1, so the grain loop in Process always advances and ends.
        long advance = (long)Math.Round(step);
        if (advance < 1L)
        {
            advance = 1L;
        }
        _ts += advance;
    }

    public static (double, double)? Preset(string name)
    {
        // Trimmed and lowercased; null, empty, none and off are neutral, and unknown names return
        // null.
        return name?.Trim().ToLowerInvariant() switch
        {
            null or "" or "none" or "off" => (0d, 1d),
            "high" => (4d, 1.12),
            "low" => (-4d, 0.9),
            _ => null,
        };
    }

    public static (double, double, string) FromSettings(Func<string, string> env, Func<string, string> pref = null)
    {
        // An environment value wins unless null or empty; otherwise the optional preference is
        // asked, and with no pref the result is null.
        string Read(string key)
        {
            string value = env(key);
            if (value == null || value.Length <= 0)
            {
                return pref?.Invoke(key);
            }
            return value;
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        // A missing name means none, and an unknown name falls back to neutral.
        string name = Read("ATOI_LIVE_VOICE") ?? "none";
        (double semi, double formant) = Preset(name) ?? (0d, 1d);

        // Unparsable overrides are ignored; parsing uses the invariant culture.
        string semiText = Read("ATOI_LIVE_VOICE_SEMI");
        if (semiText != null && double.TryParse(semiText, NumberStyles.Float, inv, out double semiValue))
        {
            semi = semiValue;
        }
        string formantText = Read("ATOI_LIVE_VOICE_FORMANT");
        if (formantText != null && double.TryParse(formantText, NumberStyles.Float, inv, out double formantValue))
        {
            formant = formantValue;
        }
        semi = Math.Clamp(semi, MinSemitones, MaxSemitones);
        formant = Math.Clamp(formant, MinFormant, MaxFormant);

        // Unknown names keep their text with a note appended; example: high gives "high・+4 半音・質
        // 1.12".
        string label = !Preset(name).HasValue ? name + "（知らない名前→そのまま）" : name;
        return (semi, formant, string.Create(inv, $"{label}・{semi:+0.##;-0.##;0} 半音・質 {formant:0.###}"));
    }
}
