/*
 * Turns ARKit-style face blend weights into 0..1 avatar preset weights. Each frame goes through
 * Step: the first CalibSeconds of face frames (measured from the first face seen) are collected,
 * and their per-morph median becomes the neutral pose. Later frames are rescaled from neutral up
 * to Full. Surprise is damped by a speech gate taken from jaw swing, the mouth morphs are capped
 * to a combined 1, and each morph is then smoothed by its own OneEuro filter. Automatic
 * calibration needs Step to receive t; without it, the caller must use AddCalib and FinishCalib.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Motion.Live;

/// <summary>顔表情 ARKit ブレンド → VRM presetType 用の 0..1 重み。キャリブ後に正規化し、OneEuro。TS LiveFace。</summary>
public sealed class LiveFace
{
    /// <summary>プリセットのキャリブ適用順（この順にアバターへ送る）。</summary>
    public static readonly string[] Morphs = { "mouthOpen", "smile", "surprise", "angry", "eyesClosed",
        "viseme_MBP", "viseme_E", "viseme_I", "viseme_O", "viseme_U", "viseme_FV" };

    /// <summary>
    /// Mouth morphs that compete for the mouth; only these are rescaled when their total exceeds 1.
    /// </summary>
    private static readonly string[] Visemes = { "mouthOpen", "viseme_MBP", "viseme_E", "viseme_I", "viseme_O", "viseme_U", "viseme_FV" };

    /// <summary>
    /// Raw value at which a calibrated weight reaches 1, e.g. smile neutral 0.1, Full 0.7, raw 0.4
    /// gives (0.4-0.1)/(0.7-0.1)=0.5.
    /// </summary>
    public Dictionary<string, double> Full { get; } = new()
    {
        ["mouthOpen"] = 0.5, ["smile"] = 0.7, ["surprise"] = 0.75, ["angry"] = 0.3, ["eyesClosed"] = 0.7,
        ["viseme_MBP"] = 0.3, ["viseme_E"] = 0.4, ["viseme_I"] = 1.0, ["viseme_O"] = 0.6, ["viseme_U"] = 0.6, ["viseme_FV"] = 0.3,
    };
    public bool Calibrated { get; private set; }
    /// <summary>
    /// Read only by the constructor, so changing them later does not affect the filters already
    /// built.
    /// </summary>
    public double FcMin = 1.5, Beta = 0.5, BlinkBeta = 5.0;
    /// <summary>
    /// Keeps its last value on frames without a face, because only the face branch of Step updates
    /// it.
    /// </summary>
    public double SpeakGate { get; private set; }

    /// <summary>
    /// Stays empty until FinishCalib, so uncalibrated frames use a neutral of 0.
    /// </summary>
    private readonly Dictionary<string, double> _neutral = new();
    private readonly List<Dictionary<string, double>> _calib = new();
    private readonly Dictionary<string, OneEuro> _f = new();
    /// <summary>
    /// Swing at or below SpeakSwingLo gives a gate of 0 and at or above SpeakSwingHi gives 1, e.g.
    /// a swing of 0.1 gives 0.5.
    /// </summary>
    public double SpeakWindowS = 1.2, SpeakSwingLo = 0.05, SpeakSwingHi = 0.15;
    private readonly List<(double T, double Jaw)> _jawHist = new();
    private double _jawClock;

    public LiveFace()
    {
        // eyesClosed gets the larger beta, so its filter follows fast blinks more closely than the
        // other morphs do.
        foreach (var c in Morphs) _f[c] = new OneEuro(FcMin, c == "eyesClosed" ? BlinkBeta : Beta, 1.0);
    }

    /// <summary>
    /// A missing blend name reads as 0, so a partial input never throws.
    /// </summary>
    private static double G(IReadOnlyDictionary<string, double> b, string n) => b.TryGetValue(n, out var v) ? v : 0;

    /// <summary>ARKit ブレンド → プリセット 0..1（非校正。フルスケール・母音排他は Step で）。</summary>
    public static Dictionary<string, double> Raw(IReadOnlyDictionary<string, double> b)
    {
        double jaw = G(b, "jawOpen");
        double smile = (G(b, "mouthSmileLeft") + G(b, "mouthSmileRight")) / 2;
        double stretch = (G(b, "mouthStretchLeft") + G(b, "mouthStretchRight")) / 2;
        double mbp = Math.Max(G(b, "mouthClose"), Math.Max(G(b, "mouthPressLeft"), G(b, "mouthPressRight")));
        double pucker = G(b, "mouthPucker");
        // mOpen ramps 0→1 as jaw goes 0→0.15 and only suppresses MBP; oT ramps over jaw 0.15→0.30
        // and moves pucker from U to O, e.g. jaw 0.225 and pucker 0.8 give O 0.4, U 0.4, MBP 0.
        double mOpen = Math.Clamp(jaw / 0.15, 0, 1);
        double oT = Math.Clamp((jaw - 0.15) / 0.15, 0, 1);
        return new Dictionary<string, double>
        {
            ["mouthOpen"] = jaw, ["viseme_O"] = pucker * oT, ["viseme_U"] = pucker * (1 - oT),
            ["viseme_MBP"] = mbp * (1 - mOpen), ["viseme_E"] = stretch, ["viseme_I"] = 0,
            ["viseme_FV"] = G(b, "mouthRollLower"), ["smile"] = smile, ["surprise"] = G(b, "browInnerUp"),
            ["angry"] = (G(b, "browDownLeft") + G(b, "browDownRight")) / 2,
            ["eyesClosed"] = (G(b, "eyeBlinkLeft") + G(b, "eyeBlinkRight")) / 2,
        };
    }

    /// <summary>
    /// Stores uncalibrated Raw output; normalization happens only in Step.
    /// </summary>
    public void AddCalib(IReadOnlyDictionary<string, double> blend) => _calib.Add(Raw(blend));

    /// <summary>
    /// Median per morph, with an even count averaging the middle two (0.1,0.2,0.4,0.9 gives 0.3)
    /// and no samples giving 0; it recomputes from every sample added so far.
    /// </summary>
    public void FinishCalib()
    {
        foreach (var m in Morphs)
        {
            var v = _calib.Select(d => d[m]).OrderBy(x => x).ToArray();
            _neutral[m] = v.Length == 0 ? 0 : (v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2);
        }
        Calibrated = true;
    }

    public IReadOnlyDictionary<string, double> Neutral => _neutral;

    /// <summary>起動後 CalibSeconds 秒はキャリブ中 — 生値を溜め、そのフレームは顔なし扱い。</summary>
    public double CalibSeconds = 1.0;
    private double _faceT0 = double.NaN;

    /// <summary>生raw と 1€ 適用後 を返す（TS {raw, out}）。</summary>
    public (Dictionary<string, double> raw, Dictionary<string, double> output) Step(IReadOnlyDictionary<string, double>? blend, double dt, double t = double.NaN)
    {
        var raw = new Dictionary<string, double>();
        _jawClock += dt;
        // Automatic calibration runs only when a face is present and t is given.
        if (!Calibrated && blend != null && !double.IsNaN(t))
        {
            if (double.IsNaN(_faceT0)) _faceT0 = t;
            // Frames inside the window are stored and then handled as no face; the first frame at
            // or after the window edge finishes calibration and is processed normally, with 1e-9
            // absorbing float error at the boundary.
            if (t - _faceT0 < CalibSeconds - 1e-9) { AddCalib(blend); blend = null; }
            else FinishCalib();
        }
        if (blend == null)
        {
            // Zeros still pass through the filters, so outputs glide down instead of jumping.
            foreach (var m in Morphs) raw[m] = 0;
        }
        else
        {
            var rb = Raw(blend);
            foreach (var m in Morphs)
            {
                double n = _neutral.GetValueOrDefault(m);
                // Span is at least neutral+0.05, which keeps the divisor positive, e.g. surprise
                // neutral 0.8 exceeds Full 0.75, so span is 0.85.
                double span = Math.Max(Full[m], n + 0.05);
                raw[m] = Math.Clamp((rb[m] - n) / (span - n), 0, 1);
            }
            double jaw = G(blend, "jawOpen");
            double ht = double.IsNaN(t) ? _jawClock : t;
            _jawHist.Add((ht, jaw));
            // Without t, the summed dt serves as the time base for pruning.
            _jawHist.RemoveAll(h => h.T < ht - SpeakWindowS);
            // Range of jaw in the window, minus the net change since the oldest sample:
            // 0.1→0.3→0.1 gives 0.2, a plain open 0.1→0.3 gives 0, so only back-and-forth movement
            // counts as speech.
            double swing = _jawHist.Max(h => h.Jaw) - _jawHist.Min(h => h.Jaw) - Math.Abs(jaw - _jawHist[0].Jaw);
            SpeakGate = Math.Clamp((swing - SpeakSwingLo) / (SpeakSwingHi - SpeakSwingLo), 0, 1);
            raw["surprise"] *= 1 - SpeakGate;   // 話している間は驚きを抑える
            double sum = Visemes.Sum(v => raw[v]);
            // E.g. mouthOpen 0.8 and viseme_O 0.6 sum to 1.4 and become 0.571 and 0.429.
            if (sum > 1) foreach (var m in Visemes) raw[m] /= sum;          // 母音だけ合計 ≤1 で競合解消
        }
        var outp = new Dictionary<string, double>();
        // The returned raw is the calibrated, pre-filter value, not the output of Raw.
        foreach (var m in Morphs) outp[m] = Math.Clamp(_f[m].Filter(raw[m], dt), 0, 1);
        return (raw, outp);
    }
}
