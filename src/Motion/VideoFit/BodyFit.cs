/*
 * Fits the skeleton to one live camera frame at a time. LiveMakeFrame turns the frame and its
 * world prior into a Frame. LiveSolve then drops or reweights that frame's observations and priors
 * for hidden, held or elbow-less arms and runs bounded Lm over the chosen free variables.
 * LiveSolveWorldDirect offers a two-stage alternative. Both solvers store the frame in _liveFrame
 * and reuse _liveWork, so Live2dPct, Live2dObs and LiveCostGroups must run after one of them and
 * report on that latest frame. Some options on the shared Options object are changed for a single
 * call and restored in finally blocks, even when the solve throws.
 */
using System.Collections.Concurrent;

namespace NorroRia.Motion.VideoFit;

public sealed partial class BodyFit
{
    /// <summary>
    /// Each entry holds a segment name, then the point index arrays passed to SegPtB to get that
    /// segment's start and end.
    /// </summary>
    private readonly (string, int[], int[])[] Segs;
    private readonly VfVideo _video;
    private readonly VfPrior _prior;
    private readonly Options _opt;
    private readonly int _nb;
    private readonly int[] _parent;
    private readonly double[][] _rest;
    private readonly double[][] _rel;
    private readonly Dictionary<string, int> _bi;
    private Dictionary<string, HashSet<int>> _armIdxC;
    /// <summary>
    /// Maps a segment name to the (start, length) of its unknowns in the full solution vector;
    /// VarSlice exposes it.
    /// </summary>
    private readonly Dictionary<string, (int, int)> _sl;
    private readonly int _nv;
    /// <summary>
    /// Lower and upper bounds for each unknown, indexed like the full vector x; the solvers pass Lm
    /// only the entries of the free subset.
    /// </summary>
    private readonly double[] _lo;
    private readonly double[] _hi;
    private readonly Dictionary<string, double[]> _hinge;
    /// <summary>
    /// Each entry holds a point index, its owning bone and a third array; SetShoulderFreeze takes a
    /// shoulder's bone from here, and LivePoints keys its result by the first item.
    /// </summary>
    private readonly List<(int, int, double[])> _pts;
    private readonly Dictionary<string, (string, double[])[]> _handPts;
    private readonly Dictionary<string, double[]> _wristAxis;
    private readonly Dictionary<string, (int, double[])[]> _feet;
    private readonly Dictionary<string, (int, double[])> _heelBottom;
    private bool[][] _support;

    private Frame LiveMakeFrame(LiveInput inp)
    {
        // The live path reuses the batch MakeFrame by making the video and prior hold exactly one
        // frame, so index 0 is always the current one.
        _video.Frames.Clear();
        _video.Frames.Add(inp.Frame);
        _prior.Frames.Clear();
        _prior.Frames.Add(inp.Prior);
        _handPriorRaw = null;
        _handSm = null;         // 每帧重算，免得上一帧的先验黏住 Work
        // 现场把屏蔽关掉，下面按单帧另判：
        double savedGap = _opt.HandPriorWristGap;
        double savedBehind = _opt.BehindCm;
        _opt.HandPriorWristGap = double.NaN;
        _opt.BehindCm = 0;
        Frame fr;
        try { fr = MakeFrame(0); }
        finally { _opt.HandPriorWristGap = savedGap; _opt.BehindCm = savedBehind; }
        fr.Hpx = inp.Hpx;
        fr.MeshUaSides = new bool[2];
        // When ObsKeep is given, only observations whose point index is in the set are kept; null
        // keeps all of them.
        HashSet<int>? keep = inp.ObsKeep;
        if (keep != null) fr.Obs = fr.Obs.Where(o => keep.Contains(o.I)).ToList();
        fr.ArmFront = inp.ArmFront;
        VfVideo.Frame raw = inp.Frame;
        double W = _video.Width, H = _video.Height;
        // 两只手腕在画面上挨得很近：手腕先验不可靠
        bool longSide = Math.Sqrt(Math.Pow((raw.Image[15][0] - raw.Image[16][0]) * W, 2) + Math.Pow((raw.Image[15][1] - raw.Image[16][1]) * H, 2)) < _opt.HandPriorWristGap * inp.Hpx;
        if (longSide)
            fr.HandPrior.Clear();

        // 侧后方手掩蔽：本侧没有手检测、对侧有，且本侧手腕可见度低又贴着对侧手腕
        if (savedBehind > 0)
        {
            (int, int, string, string)[] side = [(15, 16, "L", "R"), (16, 15, "R", "L")];
            for (int i = 0; i < side.Length; i++)
            {
                int sideIndex = side[i].Item1, otherIndex = side[i].Item2;
                string hand = side[i].Item3, otherHand = side[i].Item4;
                // The negated comparisons make a NaN visibility count as low for this wrist and as
                // high for the other wrist.
                if (!raw.Hands.Any(h => h.Item1 == hand) && raw.Hands.Any(h => h.Item1 == otherHand)
                    && !(raw.Vis[sideIndex] >= 0.7) && !(raw.Vis[otherIndex] < 0.8))
                {
                    double dx = (raw.Image[sideIndex][0] - raw.Image[otherIndex][0]) * W
                        , dy = (raw.Image[sideIndex][1] - raw.Image[otherIndex][1]) * H;
                    // With Hpx 500 the wrists must be within 40 px before the pair (this wrist,
                    // other wrist) is recorded.
                    if (Math.Sqrt(dx * dx + dy * dy) < 0.08 * fr.Hpx)
                        fr.Behind.Add((sideIndex, otherIndex));
                }
            }
        }
        return fr;
    }

    /// <summary>
    /// Solves only the variables listed in free, starting from x0 within _lo/_hi. It returns the
    /// full vector, with non-free entries copied from x0, together with the final cost from Lm.
    /// </summary>
    public (double[], double) LiveSolve(LiveInput inp, double[] x0, double[] xprev, double[] cam, int[] free, int iters
        , double wSmooth = 1, double meshMarginCm = double.NaN, double relTol = 0)
    {
        // Sets ArmArmCm for this call, recurses and restores it. On re-entry the values match, so
        // this branch is skipped. A NaN on either side leaves the option unchanged.
        if (!double.IsNaN(inp.ArmArmCm) && !double.IsNaN(_opt.ArmArmCm) && inp.ArmArmCm != _opt.ArmArmCm)
        {
            double savedArm = _opt.ArmArmCm;
            _opt.ArmArmCm = inp.ArmArmCm;
            try { return LiveSolve(inp, x0, xprev, cam, free, iters, wSmooth, meshMarginCm, relTol); }
            finally { _opt.ArmArmCm = savedArm; }
        }
        // Sets both the clearance and distal margins to the given value, turns off the upper-arm
        // clearance, then recurses with NaN so this branch runs only once. Because MeshUaClearCm
        // is then NaN, MeshUaSides below stays all false.
        if (!double.IsNaN(meshMarginCm))
        {
            double savedClear = _opt.MeshClearCm, savedDistal = _opt.MeshDistalCm, savedUa = _opt.MeshUaClearCm;
            _opt.MeshClearCm = _opt.MeshDistalCm = meshMarginCm;
            _opt.MeshUaClearCm = double.NaN;
            try { return LiveSolve(inp, x0, xprev, cam, free, iters, wSmooth, double.NaN, relTol); }
            finally { _opt.MeshClearCm = savedClear; _opt.MeshDistalCm = savedDistal; _opt.MeshUaClearCm = savedUa; }
        }

        // The work buffer is created on first use and shared by all Live methods; _liveFrame keeps
        // this frame for the read-out methods.
        Work w = _liveWork ??= new Work(_nb, 33);
        Frame fr = _liveFrame = LiveMakeFrame(inp);
        if (inp.ShoulderFreeze)
            SetShoulderFreeze(fr, x0, w);
        // A side gets the upper-arm mesh test only when its elbow (13 left, 14 right) has no
        // observation. The check runs before the OutEdges and hold filters, so an elbow those
        // filters remove still counts as observed here.
        if (!double.IsNaN(_opt.MeshUaClearCm))
            fr.MeshUaSides = [!fr.Obs.Any(o => o.I == 13), !fr.Obs.Any(o => o.I == 14)];

        // 没有肘观测的一侧，把上臂/前臂的先验加权
        double boost = inp.ArmPriorBoost;
        // A boost of 1, or one that is not positive, changes nothing. Otherwise every ua_ and fa_
        // segment of an elbow-less side takes the boost as its prior weight. PriorBoost starts as
        // all ones and is created only when needed, so null means no reweighting.
        if (boost > 0 && boost != 1)
        {
            (int, string)[] arms = [(13, "L"), (14, "R")];
            foreach (var (el, sd) in arms)
            {
                if (!fr.Obs.Any(o => o.I == el))
                {
                    fr.PriorBoost ??= Enumerable.Repeat(1.0, fr.Prior.Length).ToArray();
                    string[] names = SegNames;
                    for (int s = 0; s < names.Length; s++)
                        if (names[s] == "ua_" + sd || names[s] == "fa_" + sd)
                            fr.PriorBoost[s] = inp.ArmPriorBoost;
                }
            }
        }

        // This filter runs after the elbow checks above, so an elbow it drops still counted as
        // observed for the boost and the mesh sides.
        var oe = inp.OutEdges;
        if (oe != null) fr.Obs = fr.Obs.Where(o => LiveOutEdgeKeep(oe, o)).ToList();

        // 被握住的手：去掉手腕（及可选的肘）观测、手检测与手先验
        bool[]? hold = inp.HoldSides;
        if (hold != null)
        {
            for (int k = 0; k < 2; k++)
            {
                if (!hold[k]) continue;
                string sd = k == 0 ? "L" : "R";
                int wr = k == 0 ? 15 : 16;
                int el = k == 0 ? 13 : 14;
                bool ua = inp.HoldUa?[k] ?? false;
                bool keepWr = inp.HoldKeepWrist?[k] ?? false;
                // The wrist observation is dropped unless HoldKeepWrist is set for this side; the
                // elbow is dropped only when HoldUa is set.
                fr.Obs = fr.Obs.Where(ob => (ob.I != wr || keepWr) && (!ua || ob.I != el)).ToList();
                // Hands and HandW are parallel lists, so both lose the same index. Walking
                // backwards keeps the remaining indices valid during RemoveAt.
                for (int h = fr.Hands.Count - 1; h >= 0; h--)
                {
                    if (fr.Hands[h].Item1 == sd)
                    {
                        fr.Hands.RemoveAt(h);
                        fr.HandW.RemoveAt(h);
                    }
                }
                fr.HandPrior.RemoveAll(h => h.Item1 == sd);
                if (fr.MirrorPair is { } mp && (mp.Item1 == sd || mp.Item2 == sd))
                    fr.MirrorPair = null;
                fr.PriorBoost ??= Enumerable.Repeat(1.0, fr.Prior.Length).ToArray();
                string[] names = SegNames;
                // These weights are written after the boost loop, so they override it on held
                // sides. fa_ gets HoldFaPriorW when HoldDropPrior is set, and ua_ gets zero when
                // the upper arm is held.
                for (int s = 0; s < names.Length; s++)
                {
                    if (inp.HoldDropPrior && names[s] == "fa_" + sd)
                        fr.PriorBoost[s] = inp.HoldFaPriorW;
                    else if (ua && names[s] == "ua_" + sd)
                        fr.PriorBoost[s] = 0;
                }
            }
        }

        // full starts equal to x0 and goes to LiveResiduals together with free; the returned x is
        // built from a separate copy of x0.
        double[] full = (double[])x0.Clone();
        int headBone = _bi["Head"];
        int headVar = _sl["head"].Item1;
        // Arm variable indices are looked up only when an arm prior target and a positive weight
        // are given; otherwise an empty array is passed.
        int[] armVars = inp.ArmPriorX != null && inp.ArmPriorW > 0 ? ArmVarIdx() : Array.Empty<int>();
        // The pitch prior needs HeadPitchMargin to be set and priors for the nose (0) and both
        // ears (7, 8). If any is missing the result is NaN, which also leaves noseDir null.
        double pitchPrior = !double.IsNaN(inp.HeadPitchMargin)
            && inp.Prior.TryGetValue(0, out var nose) && inp.Prior.TryGetValue(7, out var e7) && inp.Prior.TryGetValue(8, out var e8)
            ? HeadPitch(nose, e7, e8) : double.NaN;
        // Pitches below -45 degrees, with the nose well above the ear midpoint, are dropped as a
        // prior.
        if (pitchPrior < -Math.PI / 4)
            pitchPrior = double.NaN;
        double[]? noseDir = double.IsNaN(pitchPrior) ? null : NoseDir(inp.Prior[0], inp.Prior[7], inp.Prior[8]);

        // Lm sees only the free subset: start values and bounds are gathered by the indices in
        // free. For example, free = [3, 7] gives a two-element z whose values land in x[3] and
        // x[7].
        var (z, cost) = Lm(zz => LiveResiduals(zz, free, full, fr, cam, xprev, w, wSmooth, inp, headBone, headVar, armVars, pitchPrior, noseDir)
            , free.Select(i => x0[i]).ToArray(), iters
            , free.Select(i => _lo[i]).ToArray(), free.Select(i => _hi[i]).ToArray(), relTol);
        double[] x = (double[])x0.Clone();
        for (int j = 0; j < free.Length; j++)
            x[free[j]] = z[j];
        return (x, cost);
    }

    /// <summary>有肩观测、没有肘观测的一侧：记下肩点相对子骨的偏移，让肩跟着骨走。</summary>
    private void SetShoulderFreeze(Frame fr, double[] x0, Work w)
    {
        // FK runs at most once, when the first shoulder with no elbow observation is found; a null
        // offsets shows it has not run yet.
        Dictionary<int, (int, double[])>? offsets = null;
        (int, int)[] pairs = [(11, 13), (12, 14)];
        foreach (var (sh, el) in pairs)
        {
            if (!fr.Obs.Any(o => o.I == sh) || fr.Obs.Any(o => o.I == el))
                continue;
            if (offsets == null)
                Fk(x0, w);
            int bone = _pts.First(p => p.Item1 == sh).Item2;
            double[] m = w.W[bone];
            double[] bp = w.Bp[sh];
            offsets ??= new Dictionary<int, (int, double[])>();
            // The offset is the shoulder point minus the bone's translation, taken from elements
            // 3, 7 and 11 of the row-major 3×4 world matrix at x0. It is kept in world axes.
            offsets[sh] = (bone, [bp[0] - m[3], bp[1] - m[7], bp[2] - m[11]]);
        }
        // This is null when no side qualifies, so the frame carries no offsets from an earlier
        // call.
        fr.ObsOffset = offsets;
    }

    /// <summary>两步直解：先让各段方向贴合世界先验，再只动根部去贴 2D 观测。</summary>
    public double[] LiveSolveWorldDirect(LiveInput inp, double[] x0, double[] cam, int[] boneVars, int[] rootVars)
    {
        // Sets up the frame the same way as LiveSolve but skips all of its pruning and
        // reweighting; the frame is still stored for the read-out methods.
        Work w = _liveWork ??= new Work(_nb, 33);
        Frame fr = _liveFrame = LiveMakeFrame(inp);
        double[] full = (double[])x0.Clone();
        int[] segIdx = Enumerable.Range(0, Segs.Length)
            .Where(i => Segs[i].Item1 is "ua_L" or "ua_R" or "fa_L" or "fa_R" or "head" or "torso" or "sho")
            .ToArray();

        // Stage one moves only boneVars, for 20 iterations. Each segment adds three residuals: its
        // unit direction minus the prior direction, divided by 0.05, so a 0.05 difference in one
        // component costs 1. Each bone variable also adds its value divided by 3, which pulls it
        // toward zero.
        double[] bone = Lm(z =>
        {
            for (int j = 0; j < boneVars.Length; j++)
                full[boneVars[j]] = z[j];
            Fk(full, w);
            var r = new List<double>(segIdx.Length * 3 + boneVars.Length);
            foreach (int s in segIdx)
            {
                var (ax, ay, az) = SegPtB(w.Bp, Segs[s].Item2);
                var (bx, by, bz) = SegPtB(w.Bp, Segs[s].Item3);
                double[] dir = Unit(bx - ax, by - ay, bz - az);
                double[] pr = fr.Prior[s];
                for (int k = 0; k < 3; k++)
                    r.Add((dir[k] - pr[k]) / 0.05);
            }
            foreach (int v in boneVars)
                r.Add(full[v] / 3);
            return r.ToArray();
        }, boneVars.Select(i => x0[i]).ToArray(), 20
            , boneVars.Select(i => _lo[i]).ToArray(), boneVars.Select(i => _hi[i]).ToArray(), 0).Item1;
        // The closure leaves full holding whatever values Lm tried last, so the returned result is
        // written back before stage two starts from it.
        for (int j = 0; j < boneVars.Length; j++)
            full[boneVars[j]] = bone[j];

        // Stage two moves only rootVars, with the bones held fixed. Its residuals are weighted
        // pixel errors in units of 1% of Hpx, so with Hpx 500 a 5 px miss at weight 1 gives a
        // residual of 1.
        double[] root = Lm(z =>
        {
            for (int j = 0; j < rootVars.Length; j++)
                full[rootVars[j]] = z[j];
            Fk(full, w);
            double scale = 0.01 * fr.Hpx;
            double[] r = new double[fr.Obs.Count * 2];
            int n = 0;
            foreach (var (i, u, v, wt) in fr.Obs)
            {
                var (pu, pv) = LiveProj(cam, w.Bp[i]);
                r[n++] = wt * (pu - u) / scale;
                r[n++] = wt * (pv - v) / scale;
            }
            return r;
        }, rootVars.Select(i => full[i]).ToArray(), 20
            , rootVars.Select(i => _lo[i]).ToArray(), rootVars.Select(i => _hi[i]).ToArray(), 0).Item1;
        // The result is written back again, since the closure's last trial can differ from the
        // returned result.
        for (int j = 0; j < rootVars.Length; j++)
            full[rootVars[j]] = root[j];
        return full;
    }

    /// <summary>鼻子相对两耳中点的俯仰角（向下为正）。</summary>
    internal static double HeadPitch(double[] nose, double[] e7, double[] e8)
    {
        // The angle is measured against the horizontal length in x and y, with z vertical. A nose
        // 1 below and 1 ahead of the ear midpoint gives atan2(1, 1) = 45 degrees.
        double dx = nose[0] - (e7[0] + e8[0]) / 2;
        double dy = nose[1] - (e7[1] + e8[1]) / 2;
        double dz = nose[2] - (e7[2] + e8[2]) / 2;
        return Math.Atan2(-dz, Math.Sqrt(dx * dx + dy * dy));
    }

    /// <summary>两耳中点指向鼻子的单位方向；退化时取 (0,-1,0)。</summary>
    private static double[] NoseDir(double[] nose, double[] e7, double[] e8)
    {
        double dx = nose[0] - (e7[0] + e8[0]) / 2;
        double dy = nose[1] - (e7[1] + e8[1]) / 2;
        double dz = nose[2] - (e7[2] + e8[2]) / 2;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 1e-9)
            return [0, -1, 0];
        return [dx / len, dy / len, dz / len];
    }

    /// <summary>
    /// Returns the angle in radians between the ear-to-nose direction and d, which must be a unit
    /// vector. The dot product is clamped so that rounding past ±1 cannot make Acos return NaN.
    /// </summary>
    private static double HeadDirAng(double[] nose, double[] e7, double[] e8, double[] d)
    {
        double[] n = NoseDir(nose, e7, e8);
        return Math.Acos(Math.Clamp(n[0] * d[0] + n[1] * d[1] + n[2] * d[2], -1, 1));
    }

    /// <summary>世界矩阵 W（3×4）的旋转部分相对目标 T（3×3）的轴角误差。</summary>
    private static double[] HeadErr(double[] W, double[] T)
    {
        // Computes r = R·Tᵀ, where R is the rotation part of W (row stride 4) and T is row-major;
        // r is the rotation still left between T and W.
        double[] r = new double[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = W[i * 4] * T[j * 3] + W[i * 4 + 1] * T[j * 3 + 1] + W[i * 4 + 2] * T[j * 3 + 2];
        // Half the skew part of r equals the axis times sin(angle), and the trace gives
        // cos(angle).
        double[] v = [0.5 * (r[7] - r[5]), 0.5 * (r[2] - r[6]), 0.5 * (r[3] - r[1])];
        double sin = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        double cos = Math.Clamp((r[0] + r[4] + r[8] - 1) / 2, -1, 1);
        double ang = Math.Atan2(sin, cos);
        // Away from 0 and 180 degrees, the result is the axis v/sin scaled by the angle. Near
        // zero, sin is close to the angle, so v is returned as it is.
        if (sin > 1e-4)
            return [v[0] * ang / sin, v[1] * ang / sin, v[2] * ang / sin];
        if (cos > 0)
            return v;
        // 接近 180°：从对角线取轴
        double ax = Math.Sqrt(Math.Max(0, (r[0] + 1) / 2));
        double ay = Math.Sqrt(Math.Max(0, (r[4] + 1) / 2));
        double az = Math.Sqrt(Math.Max(0, (r[8] + 1) / 2));
        if (ax >= ay && ax >= az)
        {
            ay = Math.CopySign(ay, r[1] + r[3]);
            az = Math.CopySign(az, r[2] + r[6]);
        }
        else if (ay >= az)
        {
            ax = Math.CopySign(ax, r[1] + r[3]);
            az = Math.CopySign(az, r[5] + r[7]);
        }
        else
        {
            ax = Math.CopySign(ax, r[2] + r[6]);
            ay = Math.CopySign(ay, r[5] + r[7]);
        }
        return [ax * ang, ay * ang, az * ang];
    }

    /// <summary>正交（cam 少于 12 个数）或带旋转的投影到像素。</summary>
    public static (double, double) LiveProj(double[] cam, double[] p)
    {
        // In the orthographic case cam[0] is the scale and cam[1], cam[2] are offsets. x maps
        // right and z maps up, with pixel v growing downward; depth y is dropped. For example, cam
        // [2, 100, 200] and p (10, y, 5) give (120, 190).
        if (cam.Length < 12)
            return (cam[1] + cam[0] * p[0], cam[2] - cam[0] * p[2]);
        // The rotated case uses the rows at 3–5 and 9–11 of a row-major 3×3 stored in cam[3..11];
        // the row at 6–8 is not read.
        return (cam[1] + cam[0] * (cam[3] * p[0] + cam[4] * p[1] + cam[5] * p[2])
            , cam[2] - cam[0] * (cam[9] * p[0] + cam[10] * p[1] + cam[11] * p[2]));
    }

    /// <summary>2D 重投影误差的 RMS，单位为人高像素的百分比。</summary>
    public double Live2dPct(double[] x, double[] cam)
    {
        // Reads the frame and buffer stored by the last LiveSolve or LiveSolveWorldDirect, so one
        // of them must run first. Fk overwrites that shared buffer with x.
        Frame fr = _liveFrame;
        Work w = _liveWork;
        Fk(x, w);
        double sum = 0;
        foreach (var (i, u, v, _) in fr.Obs)
        {
            var (pu, pv) = LiveProj(cam, w.Bp[i]);
            // For example, a 6 px error with Hpx 600 is 1 percent. Every point counts equally in
            // the RMS, because observation weights are not applied.
            double pct = Math.Sqrt(Math.Pow(pu - u, 2) + Math.Pow(pv - v, 2)) / fr.Hpx * 100;
            sum += pct * pct;
        }
        // With no observations the loop adds nothing, and NaN is returned instead of dividing by
        // zero.
        if (fr.Obs.Count <= 0)
            return double.NaN;
        return Math.Sqrt(sum / fr.Obs.Count);
    }

    /// <summary>按残差分组统计代价。</summary>
    public List<(string, double)> LiveCostGroups(double[] x, double[] cam, double[] xprev)
    {
        // Uses its own buffer with Marks on, so each residual group records the index where it
        // starts and _liveWork is left unchanged. The frame still comes from the last live solve.
        var w = new Work(_nb, 33) { Marks = new List<(string, int)>() };
        double[] r = Residuals(x, _liveFrame, cam, xprev, w, 0.4, 1, null, false);
        var groups = new List<(string, double)>();
        for (int g = 0; g < w.Marks.Count; g++)
        {
            int start = w.Marks[g].Item2;
            // A group ends where the next one starts, and the last group ends at the end of r. Its
            // cost is the sum of squared residuals in that range.
            int end = g + 1 < w.Marks.Count ? w.Marks[g + 1].Item2 : r.Length;
            double sum = 0;
            for (int k = start; k < end; k++)
                sum += r[k] * r[k];
            groups.Add((w.Marks[g].Item1, sum));
        }
        return groups;
    }

    /// <summary>每个观测点：编号、观测 u/v、权重、投影 u/v。</summary>
    public List<(int, double, double, double, double, double)> Live2dObs(double[] x, double[] cam)
    {
        Frame fr = _liveFrame;
        Work w = _liveWork;
        Fk(x, w);
        var list = new List<(int, double, double, double, double, double)>();
        foreach (var (i, u, v, wt) in fr.Obs)
        {
            var (pu, pv) = LiveProj(cam, w.Bp[i]);
            list.Add((i, u, v, wt, pu, pv));
        }
        return list;
    }

    /// <summary>把 ax 后三维按「ax 前三维 → b」的最短旋转转过去。</summary>
    private static double[] HoldTarget(double[] ax, double[] b)
    {
        // a and b must be unit vectors. With k = a × b and cos = a·b, the result is the Rodrigues
        // form c·cos + k×c + k(k·c)/(1+cos). For example, a = x, b = y and c = y give (-1, 0, 0).
        double[] a = [ax[0], ax[1], ax[2]];
        double[] c = [ax[3], ax[4], ax[5]];
        double[] k = [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
        double cos = a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        // When a and b are nearly opposite, 1+cos is tiny and the axis is undefined, so c is
        // returned unrotated.
        if (cos < -0.999)
            return c;
        double[] kc = [k[1] * c[2] - k[2] * c[1], k[2] * c[0] - k[0] * c[2], k[0] * c[1] - k[1] * c[0]];
        double f = (k[0] * c[0] + k[1] * c[1] + k[2] * c[2]) / (1 + cos);
        return [c[0] * cos + kc[0] + k[0] * f, c[1] * cos + kc[1] + k[1] * f, c[2] * cos + kc[2] + k[2] * f];
    }

    public Dictionary<int, double[]> LivePoints(double[] x)
    {
        Work w = _liveWork ??= new Work(_nb, 33);
        Fk(x, w);
        // Positions are cloned so that later FK calls do not change the returned arrays. Each
        // point index must appear only once in _pts, because ToDictionary throws on a duplicate
        // key.
        return _pts.ToDictionary(p => p.Item1, p => (double[])w.Bp[p.Item1].Clone());
    }

    public double[] LiveBoneWorld(double[] x, string bone)
    {
        Work w = _liveWork ??= new Work(_nb, 33);
        Fk(x, w);
        // Returns a copy of the named bone's row-major 3×4 world matrix; an unknown name throws
        // from the dictionary lookup.
        return (double[])w.W[_bi[bone]].Clone();
    }

    /// <summary>
    /// The rest matrix is copied, so callers cannot alter the stored rest pose.
    /// </summary>
    public double[] RestWorld(string bone) => (double[])_rest[_bi[bone]].Clone();

    public double[] LiveSurfaceGapCm(double[] x) => LiveSurfaceGapCm(x, false);

    /// <summary>Live 路径复用的工作缓冲与最近一帧。</summary>
    private Work? _liveWork;
    /// <summary>
    /// Set by LiveMakeFrame through either solver; it is null until one of them has run.
    /// </summary>
    private Frame _liveFrame;

    private int[]? _armVarIdx;
    public int VarCount => _nv;

    /// <summary>某段的未知数区间。</summary>
    public (int Start, int Len) VarSlice(string name) => _sl[name];
    /// <summary>
    /// Both bound arrays are returned as they are, not copied, and both solvers read them on every
    /// call.
    /// </summary>
    public double[] VarLo => _lo;
    public double[] VarHi => _hi;

    /// <summary>
    /// The video and the prior start empty, holding only size and frame rate; LiveMakeFrame fills
    /// each with one frame per solve.
    /// </summary>
    public static BodyFit ForLive(VfRig rig, int width, int height, double fps, Options options
        , double headSplit, bool spineTwistLow = false)
    {
        var fit = new BodyFit(rig, new VfVideo { Width = width, Height = height, Fps = fps }
            , new VfPrior { Fps = fps }, options)
        { HeadSplit = headSplit, SpineTwistLow = spineTwistLow };
        return fit;
    }


    private readonly Dictionary<string, double> _restPitch = [];
    private readonly int[] _midBone;
    private readonly double[] _midLen, _spAx1, _spAx2;
    private Dictionary<string, (double[][], double, double)[]>? _handSm;
    private Dictionary<string, (double[] P, double[] D)?[]>? _handPriorRaw;
    private double _perspF, _perspV0, _perspHipY0;
}
