/*
 * Turns a time-ordered stream of pose frames into a guided setup sequence, one call to Feed per
 * frame. Feed keeps a short buffer of recent frames and moves through the stages Pos, PosOk, Calm,
 * Count, Hold, Ok, Start and Done. In Pos, PosHint judges framing and tilt, and Moving checks
 * whether the phone itself is still turning. In Hold, a still window is found either by the simple
 * Still test or by HoldRobust, which scores windows with StillScore. Every step sets Current,
 * returns JSON marker strings and appends human-readable Log lines. A Memory passed in by the
 * caller links sessions: it decides the Short flag and is updated when positioning succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorroRia.Motion.Live;

/// <summary>
/// Keeps state for one session only and has no reset. Frames must arrive with non-decreasing T.
/// </summary>
public sealed class LivePrep
{
    // ---- 調整代 ---------------------------------------------
    public double EarMinPct = 7.5, EarMaxPct = 11.0;
    /// <summary>
    /// Margin in normalized image coordinates. Head points inside this band count as touching an
    /// edge.
    /// </summary>
    public double EdgePct = 3.0;
    public double PitchMaxDeg = 15.0;
    public double PosWindow = 0.5;
    public double PosOkHold = 1.0;
    /// <summary>
    /// Counted from the later of stage start and the last phone movement. PosCap is counted only
    /// from stage start.
    /// </summary>
    public double PosTimeout = 20.0;
    public double PosOkShow = 1.2;
    public double HintHold = 0.8;
    public double CalmRead = 2.0;
    public double CountStep = 1.0;
    /// <summary>
    /// Still uses frames from the last StillWin seconds. Each point may drift at most StillPct
    /// percent of the shoulder width.
    /// </summary>
    public double StillWin = 0.3, StillPct = 3.0;
    public double CalibLen = 1.5;
    /// <summary>
    /// Seconds into Hold before the fallbacks or a retry are considered.
    /// </summary>
    public double StillWait = 3.0;
    public int Retries = 1;
    public double OkShow = 1.0;
    public double StartShow = 1.0;
    public double VisMin = 0.5;
    public bool StillRobust = true;
    /// <summary>
    /// Quantile of per-frame deviations that StillScore reports as q.
    /// </summary>
    public double StillQ = 0.9;
    /// <summary>
    /// Strict limits: a scored window within both is used at once.
    /// </summary>
    public double StillQPct = 3.0, StillMaxPct = 6.0;
    /// <summary>
    /// Loose limits: after StillWait, the best window is accepted only if it is within both.
    /// </summary>
    public double LooseQPct = 5.0, LooseMaxPct = 12.0;
    /// <summary>
    /// Frames from the first StillSettle seconds of Hold never start a scored window.
    /// </summary>
    public double StillSettle = 0.3;
    public double StillShoulderPct = 2.0;
    public double StillSizePct = 3.0;
    public bool PlaceHint = true;
    public double PlaceWin = 1.0;
    /// <summary>
    /// Degrees of change in gravity direction within PlaceWin that count as the phone moving.
    /// </summary>
    public double PlaceDeg = 0.25;
    public double PosCap = 60.0;

    // ---- 進み ---------------------------------------------------------------
    Stage now = Stage.Pos;
    public Stage Now => now;
    /// <summary>
    /// Counts how many times Place became the shown hint.
    /// </summary>
    public int PlaceShown;
    public int Retried => tries;

    readonly int _w, _h;
    readonly bool _mirror;
    readonly string _device;
    readonly Memory _mem;
    readonly List<LiveFrame> _recent = [];

    public Guide Current { get; private set; } = new("pos", Keys.Enter, 0);
    public bool Finished => now == Stage.Done;

    /// <summary>
    /// Both flags are set by PosEnd. Short stays false when there is no Memory.
    /// </summary>
    public bool PosOkd, Short;
    public double PosEarPct = double.NaN, PosPitchDeg = double.NaN;

    public string CalibHow = "";
    public double CalibQ = double.NaN, CalibMax = double.NaN, CalibT0 = double.NaN, CalibT1 = double.NaN;
    public double EndT = double.NaN;
    public readonly List<string> Log = [];

    /// <summary>
    /// Unit gravity vectors from the last PlaceWin seconds, oldest first.
    /// </summary>
    readonly List<(double t, double[] g)> _grav = [];
    /// <summary>
    /// Returns true when the current direction differs from any kept one by more than PlaceDeg; the
    /// test is dot product below cos(PlaceDeg), about 0.9999905 for 0.25°. Returns null when
    /// history spans under half of PlaceWin, because there is too little evidence yet. Returns
    /// false for missing or zero gravity, without storing it.
    /// </summary>
    bool? Moving(LiveFrame f)
    {
        if (f.Gravity is not { Length: 3 } g) return false;
        double n = Math.Sqrt(g[0] * g[0] + g[1] * g[1] + g[2] * g[2]);
        if (n < 1e-9) return false;
        var now = new[] { g[0] / n, g[1] / n, g[2] / n };
        _grav.Add((f.T, now));
        _grav.RemoveAll(x => x.t < f.T - PlaceWin - 1e-9);
        double ok = Math.Cos(PlaceDeg * Math.PI / 180.0);
        foreach (var (_, r) in _grav)
            if (now[0] * r[0] + now[1] * r[1] + now[2] * r[2] < ok) return true;   // 動く
        // _grav is never empty here because the current vector was just added.
        if (f.T - _grav[0].t < PlaceWin * 0.5 - 1e-9) return null;
        return false;                                                              // 止まる
    }
    /// <summary>
    /// _stageT is the time the current stage was entered. It stays NaN until the first Feed.
    /// </summary>
    double _stageT = double.NaN, _okSince = double.NaN;
    double _lastMove = double.NaN;
    double _winStart = double.NaN, _holdT = double.NaN;
    /// <summary>
    /// _posHint is the hint on screen. _candHint is a newer hint that must persist for HintHold
    /// before it replaces _posHint.
    /// </summary>
    string _posHint = Keys.Enter, _candHint = Keys.Enter;
    double _candSince = double.NaN;
    int tries;
    (double q, double max, double t0, double t1)? _best;
    /// <summary>
    /// Frames fed during the current Hold. They are cleared when Hold is entered.
    /// </summary>
    readonly List<LiveFrame> _hold = [];

    /// <summary>
    /// Works from medians over the last PosWindow seconds. If at most half the frames have a full
    /// pose, the result is Enter (no person found), still carrying the pitch. A null key means
    /// framing is fine.
    /// </summary>
    public (string? key, double ear, double pitch) PosHint(double t)
    {
        var win = _recent.Where(x => x.T >= t - PosWindow - 1e-9).ToList();
        var det = win.Where(x => x.Image is { Length: >= 17 }).ToList();
        var pitch = win.Where(x => x.Gravity is { Length: 3 })
            .Select(x => LiveSolver.GravityAngles(x.Gravity!).Item2).Where(double.IsFinite).ToList();
        double pit = pitch.Count > 0 ? Med(pitch) : double.NaN;
        if (det.Count == 0 || det.Count * 2 <= win.Count) return (Keys.Enter, double.NaN, pit);

        // Pixel distance between points 7 and 8.
        double Adv(LiveFrame x) => Math.Sqrt(Math.Pow((x.Image![7][0] - x.Image[8][0]) * _w, 2) +
                                              Math.Pow((x.Image[7][1] - x.Image[8][1]) * _h, 2));
        // Example: a 1080×1920 frame with 150 px between the ears gives 150/1920 = 7.8%, which is
        // inside 7.5–11 and so gives no size hint.
        double L = Math.Max(_w, _h), ear = Med(det.Select(x => Adv(x) / L * 100.0));
        var head = new[] { 0, 7, 8 };
        double minX = Med(det.Select(x => head.Min(j => x.Image![j][0]))), maxX = Med(det.Select(x => head.Max(j => x.Image![j][0])));
        double minY = Med(det.Select(x => head.Min(j => x.Image![j][1]))), maxY = Med(det.Select(x => head.Max(j => x.Image![j][1])));

        double m = EdgePct / 100.0;
        // Checks run in priority order: size, then tilt, then the sides, then top and bottom.
        // Mirroring swaps left and right. At the top edge, when pitch is already above
        // PitchMaxDeg−5, Back is asked for instead of more tilt; the bottom edge works the same
        // way in reverse.
        string? k =
            ear < EarMinPct ? Keys.Closer :
            ear > EarMaxPct ? Keys.Back :
            pit > PitchMaxDeg ? Keys.TiltDown :
            pit < -PitchMaxDeg ? Keys.TiltUp :
            minX < m ? (_mirror ? Keys.Right : Keys.Left) :
            maxX > 1 - m ? (_mirror ? Keys.Left : Keys.Right) :
            minY < m ? (pit > PitchMaxDeg - 5 ? Keys.Back : Keys.TiltUp) :
            maxY > 1 - m ? (pit < -PitchMaxDeg + 5 ? Keys.Closer : Keys.TiltDown) : null;

        // Hysteresis: an earlier size or tilt hint stays while its value is still within
        // StickEarPct or StickPitchDeg of the limit. Example: TiltDown was shown, pitch is 13.5
        // (above 15−2), and the new hint is Left, so TiltDown is kept. A null result is never
        // overridden.
        bool stick = k != null && k != _posHint &&
            (_posHint == Keys.Back ? ear > EarMaxPct - StickEarPct : _posHint == Keys.Closer ? ear < EarMinPct + StickEarPct :
             _posHint == Keys.TiltDown ? pit > PitchMaxDeg - StickPitchDeg : _posHint == Keys.TiltUp ? pit < -PitchMaxDeg + StickPitchDeg : false);
        if (stick) k = _posHint;
        return (k, ear, pit);
    }

    /// <summary>
    /// Width and height are in pixels and scale the normalized coordinates. mem may be null.
    /// </summary>
    public LivePrep(int width, int height, bool mirror, string device, Memory mem)
    { _w = width; _h = height; _mirror = mirror; _device = device; _mem = mem; }

    /// <summary>
    /// Overwritten by every StillScore call.
    /// </summary>
    public double SizeSpread { get; private set; } = double.NaN;

    public bool StillFound;

    public double StickEarPct = 0.5, StickPitchDeg = 2.0;

    public bool Still(LiveFrame f) => Still(f, StillPct);

    /// <summary>
    /// The window is the last StillWin seconds, extended backwards frame by frame until it spans at
    /// least half of StillWin. It needs two or more frames with full poses. f must already be in
    /// _recent, which Feed ensures.
    /// </summary>
    public bool Still(LiveFrame f, double pct)
    {
        if (f.Image is not { Length: >= 17 } || f.Vis is null) return false;
        double t = f.T;
        double pc = pct;
        Func<double[], bool> ok = p => p[0] >= 0 && p[0] <= 1 && p[1] >= 0 && p[1] <= 1;

        var win = _recent.Where(x => x.T >= t - StillWin - 1e-9).ToList();

        foreach (var x in _recent.Where(x => x.T < t - StillWin - 1e-9).OrderByDescending(x => x.T))
        { if (win.Count > 0 && t - win[0].T >= StillWin * 0.5 - 1e-9) break; win.Insert(0, x); }

        if (win.Count < 2 || win.Any(x => x.Image is not { Length: >= 17 }) ||
            t - win[0].T < StillWin * 0.5 - 1e-9) return false;

        double w = _w, h = _h;
        double yard = Math.Sqrt(Math.Pow((f.Image[11][0] - f.Image[12][0]) * w, 2) +
                                Math.Pow((f.Image[11][1] - f.Image[12][1]) * h, 2));
        // The negated test also rejects a NaN shoulder width.
        if (!(yard > 1)) return false;

        // Only wrists and elbows (13–16) that stay in frame and visible in every window frame are
        // used. If none qualify, the shoulders are used instead.
        var pts = new[] { 13, 14, 15, 16 }
            .Where(i => win.All(x => ok(x.Image![i]) && x.Vis is not null && x.Vis[i] >= VisMin)).ToList();
        if (pts.Count == 0) pts = [11, 12];

        // Example: a 300 px shoulder width with pct 3 lets each point drift 9 px from its current
        // position.
        double limit = pc / 100.0 * yard;
        foreach (var i in pts)
            foreach (var x in win)
                if (Math.Sqrt(Math.Pow((x.Image![i][0] - f.Image[i][0]) * w, 2) +
                              Math.Pow((x.Image[i][1] - f.Image[i][1]) * h, 2)) > limit) return false;
        return true;
    }

    /// <summary>
    /// Scores frames i0..i1 inclusive and returns null for fewer than 5 frames or any frame without
    /// a full pose. q is the StillQ quantile and max is the largest deviation of any point from its
    /// median position, both as a percent of the median shoulder width.
    /// </summary>
    public (double q, double max)? StillScore(IReadOnlyList<LiveFrame> win, int i0, int i1)
    {
        Func<double[], bool> ok = p => p[0] >= 0 && p[0] <= 1 && p[1] >= 0 && p[1] <= 1;
        int n = i1 - i0 + 1;
        // Spread is the 90th-minus-10th percentile range over the median, in percent; it returns
        // 100 when the median is not above 1. Example: with n=10, the indices used are 8 and 1.
        double Spread(double[] m)
        {
            var s = (double[])m.Clone(); Array.Sort(s);
            double med = Med(s);
            return !(med > 1) ? 100.0 : (s[Math.Clamp((int)Math.Ceiling(0.9 * n) - 1, 0, n - 1)] -
                                         s[Math.Clamp((int)Math.Floor(0.1 * n), 0, n - 1)]) / med * 100.0;
        }
        if (n < 5) return null;
        for (int i = i0; i <= i1; i++) if (win[i].Image is not { Length: >= 17 } || win[i].Vis is null) return null;
        double w = _w, h = _h;

        var yard = new double[n];
        for (int k = 0; k < n; k++) { var im = win[i0 + k].Image!; yard[k] = Math.Sqrt(Math.Pow((im[11][0] - im[12][0]) * w, 2) + Math.Pow((im[11][1] - im[12][1]) * h, 2)); }
        double yardMed = Med(yard);
        if (!(yardMed > 1)) return null;
        var shr = new double[n];
        // Distance from the ear midpoint to the shoulder midpoint, used with shoulder width to
        // detect forward or backward motion.
        for (int k = 0; k < n; k++) { var im = win[i0 + k].Image!; shr[k] = Math.Sqrt(Math.Pow((im[7][0] + im[8][0] - (im[11][0] + im[12][0])) / 2 * w, 2) + Math.Pow((im[7][1] + im[8][1] - (im[11][1] + im[12][1])) / 2 * h, 2)); }
        // Each spread is divided by its own limit, then scaled back to the StillSizePct scale.
        // Example: shoulder spread 2.5 gives 1.25, neck spread 3 gives 1; 1.25×3 = 3.75, which
        // exceeds 3.
        SizeSpread = Math.Max(Spread(yard) / StillShoulderPct, Spread(shr) / StillSizePct) * StillSizePct;
        var pts = new[] { 13, 14, 15, 16 }
            .Where(i => { for (int j = i0; j <= i1; j++) if (!ok(win[j].Image![i]) || win[j].Vis![i] < VisMin) return false; return true; }).ToList();
        if (pts.Count == 0) pts = [11, 12];
        double m = 0, worst = 0;
        var dev = new double[n]; var xs = new double[n]; var ys = new double[n];
        foreach (var i in pts)
        {
            for (int k = 0; k < n; k++) { xs[k] = win[i0 + k].Image![i][0]; ys[k] = win[i0 + k].Image![i][1]; }
            double mx = Med(xs), my = Med(ys);
            for (int k = 0; k < n; k++) dev[k] = Math.Sqrt(Math.Pow((xs[k] - mx) * w, 2) + Math.Pow((ys[k] - my) * h, 2)) / yardMed * 100.0;
            Array.Sort(dev);
            // Example: with StillQ 0.9 and n=10, index 8 is the 9th smallest deviation.
            m = Math.Max(m, dev[Math.Clamp((int)Math.Ceiling(StillQ * n) - 1, 0, n - 1)]);
            worst = Math.Max(worst, dev[n - 1]);
        }
        // When size changes too much, both values are pushed past the loose limits. The window
        // then fails strict and loose tests but can still be kept as _best.
        return SizeSpread > StillSizePct + 1e-9
            ? (Math.Max(m, LooseQPct + 1.0), Math.Max(worst, LooseMaxPct + 1.0))
            : (m, worst);
    }

    // ------------------------------------------------------------------

    public List<string> Feed(LiveFrame f, out bool changed)
    {
        // Guide is a record, so the comparison at the end is by value.
        var old = Current;
        var marks = new List<string>();
        double t = f.T;
        // The first frame starts the Pos stage clock and emits its stage marker.
        if (double.IsNaN(_stageT)) { _stageT = t; marks.Add(Mark("stage", t, ",\"s\":\"pos\"")); }
        _recent.Add(f);
        // Keeps just enough history for the longer of the two windows.
        _recent.RemoveAll(x => x.T < t - Math.Max(PosWindow, StillWin) - 1e-9);

        switch (now)
        {
            case Stage.Pos:
            {
                var (k, ear, pit) = PosHint(t);
                // Movement forces the Place hint and restarts the timeout clock. With too little
                // gravity history, Enter is shown, which also blocks PosOk.
                bool? brake = PlaceHint ? Moving(f) : false;
                if (brake == true) { _lastMove = t; k = Keys.Place; }
                else if (brake is null) k = Keys.Enter;
                // Example: PosTimeout 20 with the last movement 15 s into the stage ends at 35 s,
                // unless PosCap at 60 s comes first.
                double since = PlaceHint && double.IsFinite(_lastMove) ? Math.Max(_stageT, _lastMove) : _stageT;
                if (t - since >= PosTimeout || t - _stageT >= PosCap)
                { PosEnd(t, ear, pit, false, marks); Go(Stage.PosOk, t, Keys.PosTimeout, marks); break; }
                else if (k == null)
                {
                    if (double.IsNaN(_okSince)) _okSince = t;
                    // Clearing the candidate makes any following hint restart its HintHold timer.
                    _candHint = "";
                    Current = new Guide("pos", Keys.PosOk, 0);
                    if (t - _okSince >= PosOkHold - 1e-9)
                    { PosEnd(t, ear, pit, true, marks); Go(Stage.PosOk, t, Keys.PosOk, marks); }
                    break;
                }
                else _okSince = double.NaN;

                if (k != _candHint)
                    { _candHint = k; _candSince = t; }
                // While PosOk is on screen, a new hint, Place included, waits HintHold before
                // replacing it.
                if (Current.Key == Keys.PosOk && t - _candSince < HintHold - 1e-9)
                    break;

                // A switch is immediate from Enter or PosOk or to Place; otherwise the candidate
                // must have lasted HintHold.
                bool ch = k != _posHint &&
                    ((Current.Key is Keys.Enter or Keys.PosOk) || k == Keys.Place || t - _candSince >= HintHold - 1e-9);
                if (ch) { if (k == Keys.Place) PlaceShown++; _posHint = k; }
                Current = new Guide("pos", _posHint, 0);
                break;
            }

            case Stage.PosOk:
                if (t - _stageT >= PosOkShow - 1e-9) Go(Stage.Calm, t, Keys.Calm, marks);
                break;

            case Stage.Calm:
                // The Calm or Retry key is carried into Count, and the countdown starts at 3.
                if (t - _stageT >= CalmRead - 1e-9) { Go(Stage.Count, t, Current.Key, marks); Current = Current with { N = 3 }; }
                break;

            case Stage.Count:
            {
                // Example: with CountStep 1, 1.5 s in gives floor(1.5)=1, so 2 is shown. The 1e-9
                // keeps exact step boundaries from rounding down.
                int left = 3 - (int)Math.Floor((t - _stageT + 1e-9) / CountStep);
                if (left <= 0)
                {
                    Go(Stage.Hold, t, Keys.Hold, marks);
                    // Clears state from any earlier attempt. In robust mode, the entering frame is
                    // already scored.
                    _holdT = t; _winStart = double.NaN; _hold.Clear(); _best = null;
                    if (StillRobust) HoldRobust(f, marks);
                }
                else Current = Current with { N = left };
                break;
            }

            case Stage.Hold:
                if (StillRobust) { HoldRobust(f, marks); break; }
                bool still = Still(f);
                // _winStart marks the start of the current unbroken run of still frames.
                if (!still) _winStart = double.NaN;
                else if (double.IsNaN(_winStart)) _winStart = t;

                if (still && t - _winStart >= CalibLen - 1e-9)
                {
                    StillFound = true;
                    Calib(_winStart, t, true, marks);
                    Go(Stage.Ok, t, Keys.Ok, marks);
                }
                else if (double.IsNaN(_winStart) && t - _holdT > StillWait)
                {
                    // A retry goes back through Calm and Count, and entering Hold again resets its
                    // state.
                    if (tries < Retries) { tries++; Log.Add(string.Create(Inv, $"止まらない（「そのまま」から {t - _holdT:0.0} 秒）→ やり直し {tries} 回目")); marks.Add(Mark("retry", t, "")); Go(Stage.Calm, t, Keys.Retry, marks); }
                    else
                    { Log.Add(string.Create(Inv, $"止まらない（やり直しの後も）→ 最後の {CalibLen:0.0} 秒で校正する")); Calib(t - CalibLen, t, false, marks); Go(Stage.Ok, t, Keys.Ok, marks); }
                }
                break;

            case Stage.Ok:
                if (t - _stageT >= OkShow - 1e-9) Go(Stage.Start, t, Keys.Start, marks);
                break;

            case Stage.Start:
                if (t - _stageT >= StartShow - 1e-9) { Go(Stage.Done, t, Keys.Done, marks); marks.Add(Mark("end", t, "")); EndT = t; }
                break;
        }
        changed = Current != old;
        return marks;
    }

    /// <summary>
    /// Every stage change resets the stage timer and N. The guide group is pos for Pos and PosOk,
    /// main for Ok, Start and Done, and calm otherwise.
    /// </summary>
    void Go(Stage s, double t, string key, List<string> marks)
    {
        now = s; _stageT = t;
        Current = new Guide(s is Stage.Pos or Stage.PosOk ? "pos" : s is Stage.Ok or Stage.Start or Stage.Done ? "main" : "calm", key, 0);
        marks.Add(Mark("stage", t, ",\"s\":\"" + s.ToString().ToLowerInvariant() + "\",\"key\":\"" + key + "\""));
    }

    /// <summary>
    /// Short is worked out against the stored values before they are replaced. Example: stored 9.0,
    /// current 9.8, difference 0.8 ≤ 0.9, same device, so Short is true. Memory is updated only on
    /// success.
    /// </summary>
    void PosEnd(double t, double ear, double pitch, bool ok, List<string> marks)
    {
        PosEarPct = ear; PosPitchDeg = pitch; PosOkd = ok;
        if (_mem is not null)
        {
            Short = _mem.Device == _device && double.IsFinite(_mem.EarPct) && double.IsFinite(ear) &&
                Math.Abs(ear - _mem.EarPct) <= 0.10 * _mem.EarPct;
            if (ok) { _mem.Device = _device; _mem.EarPct = ear; }
        }
        Log.Add(string.Create(Inv, $"立ち位置 {(ok ? "OK" : "20 秒で直らず始める")}・耳の幅 {ear:0.0}%・前後 {pitch:+0.0;-0.0}°・{(Short ? "短い準備（前と同じ写り）" : "全部の準備")}"));
        marks.Add(Mark("pos", t, ",\"ok\":" + (ok ? "true" : "false") + ",\"ear\":" + (double.IsFinite(ear) ? N(Math.Round(ear, 3)) : "null") +
            ",\"pitch\":" + (double.IsFinite(pitch) ? N(Math.Round(pitch, 2)) : "null") +
            ",\"short\":" + (Short ? "true" : "false")));
    }

    /// <summary>
    /// With how null, CalibHow comes from still and the marker has no how field. q and max are
    /// written only when q is finite.
    /// </summary>
    void Calib(double t0, double t1, bool still, List<string> marks, string? how = null, double q = double.NaN, double max = double.NaN)
    {
        CalibT0 = t0; CalibT1 = t1;
        CalibHow = how ?? (still ? "still" : "last");
        CalibQ = q; CalibMax = max;
        string sc = double.IsFinite(q) ? string.Create(Inv, $"・ずれ {q:0.0}%／最大 {max:0.0}%") : "";
        string lead = CalibHow is "still" ? "止まった" : CalibHow is "best" ? "一番止まった窓" : "止まらないまま";
        Log.Add(string.Create(Inv, $"校正の間 {t0:0.000}〜{t1:0.000}（{t1 - t0:0.00} 秒・{lead}{sc}）"));
        string extra = how is null ? "" : ",\"how\":\"" + how + "\"" +
            (double.IsFinite(q) ? ",\"q\":" + N(Math.Round(q, 2)) + ",\"max\":" + N(Math.Round(max, 2)) : "");
        marks.Add("{\"prep\":\"calib\",\"t\":" + N(t1) + ",\"t0\":" + N(t0) + ",\"t1\":" + N(t1) + ",\"still\":" + (still ? "true" : "false") + extra + "}");
    }

    void HoldRobust(LiveFrame f, List<string> marks)
    {
        double t = f.T;
        _hold.Add(f);

        // Start of the last CalibLen seconds, but no earlier than StillSettle after Hold began.
        int i0 = _hold.FindIndex(x => x.T >= Math.Max(t - CalibLen, _holdT + StillSettle) - 1e-9);
        // The window must cover 90% of CalibLen, for example 1.35 of 1.5 s. Scoring is redone on
        // every frame as the window slides.
        if (i0 >= 0 && t - _hold[i0].T >= CalibLen * 0.9 - 1e-9)
        {
            var now = StillScore(_hold, i0, _hold.Count - 1);
            if (now is not null && (_best is null || now.Value.q < _best.Value.q))
                _best = (now.Value.q, now.Value.max, _hold[i0].T, t);
            if (now is not null && now.Value.q <= StillQPct + 1e-9 && now.Value.max <= StillMaxPct + 1e-9)
            { StillFound = true; Calib(_hold[i0].T, t, true, marks, "still", now.Value.q, now.Value.max); Go(Stage.Ok, t, Keys.Ok, marks); return; }
        }

        // Before StillWait, only the strict test can end Hold.
        if (t - _holdT < StillWait - 1e-9) return;
        if (_best is { q: var bq, max: var bm } && bq <= LooseQPct + 1e-9 && bm <= LooseMaxPct + 1e-9)
        {
            Log.Add(string.Create(Inv, $"止まりの物差しに届かない（「そのまま」から {t - _holdT:0.0} 秒）→ 一番止まった窓で校正する"));
            Calib(_best.Value.t0, _best.Value.t1, false, marks, "best", bq, bm);
            Go(Stage.Ok, t, Keys.Ok, marks); return;
        }
        if (tries < Retries)
        {
            tries++;
            Log.Add(string.Create(Inv, $"止まらない（「そのまま」から {t - _holdT:0.0} 秒、一番止まった窓 {(_best is null ? "なし" : _best.Value.q.ToString("0.0", Inv) + "%")}）→ やり直し {tries} 回目"));
            marks.Add(Mark("retry", t, "")); Go(Stage.Calm, t, Keys.Retry, marks); return;
        }
        // After the last retry, the best window is used even beyond the loose limits. Only when
        // nothing was scored are the last CalibLen seconds used.
        Log.Add(string.Create(Inv, $"止まらない（やり直しの後も）→ {(_best is null ? $"最後の {CalibLen:0.0} 秒" : "一番止まった窓")}で校正する"));
        if (_best is { } b) Calib(b.t0, b.t1, false, marks, "best", b.q, b.max);
        else Calib(t - CalibLen, t, false, marks, "last");
        Go(Stage.Ok, t, Keys.Ok, marks);
    }

    // ------------------------------------------------------------------

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// "R" with invariant culture writes round-trippable numbers with a dot decimal point.
    /// </summary>
    static string N(double v) => v.ToString("R", Inv);

    /// <summary>
    /// Returns NaN for no values and averages the two middle values for an even count. Example:
    /// [1,3,4,8] gives 3.5.
    /// </summary>
    static double Med(IEnumerable<double> v)
    {
        var a = v.OrderBy(x => x).ToArray();
        if (a.Length == 0) return double.NaN;
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0;
    }

    /// <summary>
    /// extra must begin with a comma and continue the JSON object.
    /// </summary>
    public static string Mark(string kind, double t, string extra = "") => "{\"prep\":\"" + kind + "\",\"t\":" + N(t) + extra + "}";
    /// <summary>
    /// Ordinal prefix test matching what Mark writes.
    /// </summary>
    public static bool IsMark(string line) => line.StartsWith("{\"prep\":", StringComparison.Ordinal);

    public static string GuideLine(Guide g)
        => "{\"guide\":\"" + g.Key + "\",\"stage\":\"" + g.Stage + "\",\"n\":" + g.N.ToString(Inv) + "}";
    /// <summary>
    /// Reads what GuideLine writes. Missing stage or n default to "" and 0. A missing guide or any
    /// parse error returns null.
    /// </summary>
    public static Guide? ParseGuide(string line)
    {
        try { using var d = System.Text.Json.JsonDocument.Parse(line); var r = d.RootElement;
            return new Guide(r.TryGetProperty("stage", out var s) ? s.GetString() ?? "" : "",
                r.GetProperty("guide").GetString() ?? "", r.TryGetProperty("n", out var n) ? n.GetInt32() : 0); }
        catch (Exception) { return null; }
    }

    public sealed record Guide(string Stage, string Key, int N);

    /// <summary>
    /// Owned by the caller across sessions and changed only by PosEnd.
    /// </summary>
    public sealed class Memory
    {
        public string Device = "";
        public double EarPct = double.NaN;
    }

    /// <summary>
    /// Guide identifiers written into guide lines and stage markers.
    /// </summary>
    public static class Keys
    {
        public const string Place = "pos_place";
        public const string Enter = "pos_enter";
        public const string Closer = "pos_closer";
        public const string Back = "pos_back";
        public const string TiltDown = "pos_tilt_down";
        public const string TiltUp = "pos_tilt_up";
        public const string Right = "pos_right";
        public const string Left = "pos_left";
        public const string PosOk = "pos_ok";
        public const string PosTimeout = "pos_timeout";
        public const string Calm = "calm";
        public const string Retry = "calm_retry";
        public const string Hold = "hold";
        public const string Ok = "ok";
        public const string Start = "start";
        public const string Done = "done";
    }

    /// <summary>
    /// Feed goes through the stages in this order, except that Hold can return to Calm on a retry.
    /// </summary>
    public enum Stage
    {
        Pos,
        PosOk,
        Calm,
        Count,
        Hold,
        Ok,
        Start,
        Done,
    }
}
