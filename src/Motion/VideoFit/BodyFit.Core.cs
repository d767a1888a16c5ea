/*
 * The core of the body fit: the fit's options and results, the per-frame observation (Frame) and
 * the FK work buffers (Work), the constructor that turns a rig into bones, unknowns, bounds,
 * hinges and tracked points, and the least-squares machinery. Residuals lists the weighted misses
 * of a pose x against one frame: the projected keypoints and hand anchors against the 2D
 * landmarks (in 1% of the body height in pixels, weighted by visibility), the segment directions
 * against the world prior, smoothness to the previous frame, torso clearance and contact, arm
 * order and the soft limits the options switch on. Lm is a bounded Levenberg–Marquardt solver over
 * such a residual function, with a forward-difference Jacobian.
 */
namespace NorroRia.Motion.VideoFit;

public sealed partial class BodyFit
{
    /// <summary>Settings of one fit; Solve also writes its counters and chosen lists back here.</summary>
    public sealed class Options
    {
        public double From, To;
        public double Theta = 0.4;
        public double ObsVisMin = 0.5;
        public double VisLo = 0.3, VisHi = 0.7;
        public bool UpperStart, BackFootNoV, Extrapolate, ExtrapolateAll;
        public int ExtrapolateTried, ExtrapolateTaken;
        public List<int> ExtrapolateTakenFrames = new();
        public double PerspFovDeg = double.NaN;
        public bool Bridge, BridgeRefit;
        public double BridgeSigma = 3;
        public bool Global;
        public int GlobalIters = 30, GlobalItersDone;
        public double GlobalWv = 0.7, GlobalWa, GlobalCost0, GlobalCost1;
        public int Sweeps;
        public VfContact Contact, Torso;
        public double ClearCm, ClearSurfaceCm = double.NaN;
        public double MeshClearCm = double.NaN, MeshDistalCm = double.NaN, MeshUaClearCm = double.NaN, MeshDistalPadS = double.NaN;
        public bool MeshDistalHand = true;
        public int MeshUaFwd;
        public VfTorsoField TorsoField;
        public (double[], double)[][][] FingerPts;
        public double BehindCm;
        public List<(int, string)> BehindFrames = new();
        public double ArmArmCm = double.NaN;
        public bool ArmOrder, ArmArmRamp;
        public int ArmOrderPad;
        public double ArmOrderMinVis = double.NaN;
        public int[] ArmFront;
        public double TwistSigmaDeg = 10, TwistSpine2Deg = double.NaN, TwistThighDeg = double.NaN;
        public double ClavicleSigmaDeg = double.NaN;
        public string ClavicleBone = "Chest1";
        public double SupportFootCm = double.NaN, SupportFlatDeg = double.NaN;
        public bool ContactInGlobal, ContactArmOnly, ContactArmPass, ContactArmPassSides, ContactArmPassFade = true;
        public int ContactArmPassPad = -1;
        public List<int> ContactPassIters = new();
        public double ContactPassMs;
        public double HandPtsW = 0.7, HandSigma = double.NaN, HandTau = 0.015, HandFill = double.NaN;
        public bool HandAvg = true, HandConf = true, HandKnee, HandStraight;
        public double HandPrior = double.NaN, HandPriorSigma = double.NaN, HandPriorMerged = double.NaN, HandPriorWristGap = double.NaN;
        public bool HandPriorDepthOnly, HandPriorNormal, HandPriorLabelCheck, HandRotWrap;
        public string HandPriorSides;
        public double HandRange = double.NaN;
        public double HiddenHandMirror = double.NaN, HiddenHandGap = 0.08, HandMirror = double.NaN;
        public string HandMirrorSide;
        public bool[][] PriorFlip;
        public Action<string, List<double[]>> SolTrace;
        public Action<string, List<double[]>, StageProbe> StageTrace;

        /// <summary>The torso field is in use: a field and a clearance are both given.</summary>
        public bool MeshOn => TorsoField != null && !double.IsNaN(MeshClearCm);
        /// <summary>The cross-section torso clearance is in use.</summary>
        public bool ClearOn => (Contact ?? Torso) != null && (ClearCm > 0 || !double.IsNaN(ClearSurfaceCm));
    }

    /// <summary>The fitted sequence: one FrameResult per solved frame, with the camera used.</summary>
    public sealed class Result
    {
        public double Fps;
        public double[] Cam;
        public double Floor0;
        public double SolveSeconds;
        public List<FrameResult> Frames { get; } = new();
    }

    public sealed class FrameResult
    {
        public double T;
        public double[] X;
        public double Res2dPct;
        public double[] Cam;
        public double[] RootLoc;
        public Dictionary<string, double[]> Quat { get; } = new();
        public Dictionary<string, double[]> HandRot { get; } = new();
        public Dictionary<int, double[]> Points { get; } = new();
    }

    /// <summary>What a trace hook sees of a stage: the frames' times, their observations and the camera.</summary>
    public sealed record StageProbe(double[] Times, List<(int I, double X, double Y, double W)>[] Obs, double[] Cam);

    /// <summary>One live camera frame and the per-frame switches of the live solve.</summary>
    public sealed class LiveInput
    {
        public VfVideo.Frame Frame;
        public Dictionary<int, double[]> Prior;
        public double Hpx;
        public HashSet<int>? ObsKeep;
        public double HandPriorWristGap = double.NaN;
        public int ArmFront;
        public double ArmArmCm = double.NaN;
        public bool[]? HandOnArm;
        public double HandOnSigma = 1;
        public double[]? ArmPriorX;
        public double ArmPriorW, ArmPriorSigma = 1;
        public double ArmPriorBoost = 1;
        public double[]? HeadTarget;
        public double HeadSigma = double.NaN, HeadLimit = double.NaN, HeadLimitSigma = double.NaN;
        public double ArmBehind;
        public bool HeadPitchFull;
        public double HeadPitchMargin = double.NaN;
        public bool ShoulderFreeze;
        public double[]? OutEdges;
        public bool[]? HoldSides, HoldUa, HoldKeepWrist;
        public bool HoldDropPrior;
        public double HoldFaPriorW;
    }

    /// <summary>One frame's observations and priors as the residuals read them.</summary>
    private sealed class Frame
    {
        public double T;
        public int J;
        public double Hpx;
        public List<(int I, double X, double Y, double W)> Obs = new();
        public List<(string, (string, double, double)[])> Hands = new();
        public List<double> HandW = new();
        public List<(string, double[], double[])> HandPrior = new();
        public (string, string)? MirrorPair;
        public double MirrorW;
        public double[][] Prior;
        public double[]? PriorBoost;
        public List<(int pj, int oj)> Behind = new();
        public int ArmFront;
        public List<string> ContactArm = new();
        public List<string> Contact = new();
        public List<(string, double)> ContactW = new();
        public List<string> Support = new();
        public bool BackFoot;
        public bool[] MeshUaSides = new bool[2];
        public Dictionary<int, (int, double[])>? ObsOffset;
    }

    /// <summary>FK buffers: per-bone rotations and world matrices, tracked points and scratch.</summary>
    private sealed class Work
    {
        public readonly double[][] Rb, W, Bp, TorsoInv;
        public readonly double[] Bm = new double[16], Tmp = new double[16], Inv = new double[16];
        public List<(string, int)>? Marks;

        public Work(int nb, int np)
        {
            Rb = Enumerable.Range(0, nb).Select(_ => new double[9]).ToArray();
            W = Enumerable.Range(0, nb).Select(_ => new double[16]).ToArray();
            Bp = Enumerable.Range(0, np).Select(_ => new double[3]).ToArray();
            TorsoInv = Enumerable.Range(0, VfTorsoField.Bones.Length).Select(_ => new double[16]).ToArray();
        }
    }

    /// <summary>A torso frame from the posed hips and shoulders, as TorsoGap builds it.</summary>
    private readonly struct TorsoAxes
    {
        public readonly double Ox, Oy, Oz, Ux, Uy, Uz, Xx, Xy, Xz, Yx, Yy, Yz, Sc;

        public TorsoAxes(VfContact ct, double[][] bp)
        {
            double[] ls = bp[23], rs = bp[24], lh = bp[11], rh = bp[12];
            Ox = (ls[0] + rs[0]) / 2; Oy = (ls[1] + rs[1]) / 2; Oz = (ls[2] + rs[2]) / 2;
            double ux = (lh[0] + rh[0]) / 2 - Ox, uy = (lh[1] + rh[1]) / 2 - Oy, uz = (lh[2] + rh[2]) / 2 - Oz;
            double len = VfMath.Norm3(ux, uy, uz);
            Ux = ux / len; Uy = uy / len; Uz = uz / len;
            double tx = ls[0] - rs[0], ty = ls[1] - rs[1], tz = ls[2] - rs[2];
            double d = tx * Ux + ty * Uy + tz * Uz;
            tx -= d * Ux; ty -= d * Uy; tz -= d * Uz;
            double e = VfMath.Norm3(tx, ty, tz);
            Xx = tx / e; Xy = ty / e; Xz = tz / e;
            Yx = Xy * Uz - Xz * Uy; Yy = Xz * Ux - Xx * Uz; Yz = Xx * Uy - Xy * Ux;
            Sc = ct.TorsoLen / len;
        }
    }

    // Segments whose direction the world prior gives: (name, start points, end points).
    private static readonly (string n, int[] a, int[] z)[] BaseSegs =
    [
        ("torso", [23, 24], [11, 12]), ("head", [7, 8], [0]),
        ("ua_L", [11], [13]), ("fa_L", [13], [15]), ("ua_R", [12], [14]), ("fa_R", [14], [16]),
        ("th_L", [23], [25]), ("sh_L", [25], [27]), ("th_R", [24], [26]), ("sh_R", [26], [28]),
        ("ft_L", [29], [31]), ("ft_R", [30], [32]),
    ];
    private static readonly (string n, int[] a, int[] z)[] LateralSegs = [("sho", [12], [11]), ("hip", [24], [23])];

    // Pose keypoints taken as 2D observations when the rig carries them.
    private static readonly int[] UseAll = [0, 2, 5, 7, 8, 11, 12, 13, 14, 15, 16, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32];
    private readonly int[] Use;

    // Hand anchors (placed on the hand bone) and the hand landmark each one meets.
    private static readonly (string, int)[] HandMp = [("wrist", 0), ("index", 5), ("middle", 9), ("pinky", 17)];

    // Samples along the upper arm, forearm and hand (fraction, radius in m) for the torso field,
    // and the fractions (with the radius of each sample, in order) for the cross-section clearance.
    private static readonly (double u, double rad)[] MeshUa = [(0.5, 0.045), (0.8, 0.04), (1.0, 0.038)];
    private static readonly (double u, double rad)[] MeshFa = [(0.3, 0.036), (0.6, 0.032), (1.0, 0.028)];
    private static readonly (double u, double rad)[] MeshHand = [(0.5, 0.025), (1.0, 0.02)];
    private static readonly double[] ClearUa = [0.5, 1.0];
    private static readonly double[] ClearFa = [0.5, 1.0];
    private static readonly double[] ClearHand = [0.5, 1.0];
    private static readonly double[] ClearR = [0.045, 0.04, 0.034, 0.028, 0.025, 0.02];

    /// <summary>Scale of one unknown in the smoothness rows (metres for root_t, radians otherwise) and the row weights.</summary>
    private const double SmoothRot = 0.1, SmoothRoot = 0.02, SmoothW = 0.3, RestW = 0.02;

    private readonly double _imgW;
    /// <summary>The camera of the best-scoring start of the first frame; per-frame solves that pass no camera use it.</summary>
    private double[]? _cam;
    private double _camCost = double.PositiveInfinity;

    public BodyFit(VfRig rig, VfVideo video, VfPrior prior, Options options)
    {
        _video = video;
        _prior = prior;
        _opt = options;
        _imgW = video.Width;
        // Bones in an order where each parent comes before its children.
        var order = new List<string>();
        var placed = new HashSet<string>();
        while (order.Count < rig.Bones.Count)
        {
            int before = order.Count;
            foreach (var (name, b) in rig.Bones.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                if (!placed.Contains(name) && (b.Parent == "" || !rig.Bones.ContainsKey(b.Parent) || placed.Contains(b.Parent)))
                { order.Add(name); placed.Add(name); }
            if (order.Count == before) throw new InvalidDataException("rig の骨の親が輪になっている");
        }
        _nb = order.Count;
        _bi = order.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i);
        _parent = order.Select(n => rig.Bones[n].Parent is { Length: > 0 } p && _bi.TryGetValue(p, out int pi) ? pi : -1).ToArray();
        _rest = order.Select(n => (double[])rig.Bones[n].MatrixLocal.Clone()).ToArray();
        _rel = new double[_nb][];
        for (int i = 0; i < _nb; i++)
        {
            if (_parent[i] < 0) { _rel[i] = VfMath.Identity4(); continue; }
            var inv = new double[16];
            VfMath.InvRigid(_rest[_parent[i]], inv);
            _rel[i] = VfMath.Mul4(inv, _rest[i]);
        }

        Segs = SegsFor(true);
        // Unknowns: root translation and rotation, spine, head, then per side the arm, leg and
        // (when on) clavicle.
        _sl = new Dictionary<string, (int, int)>();
        int nv = 0;
        void Var(string name, int len) { _sl[name] = (nv, len); nv += len; }
        Var("root_t", 3); Var("root_r", 3); Var("spine2", 3); Var("spine", 3); Var("head", 3);
        foreach (var sd in new[] { "L", "R" })
        {
            Var("ua_" + sd, 3); Var("el_" + sd, 1); Var("hand_" + sd, 3);
            Var("th_" + sd, 3); Var("kn_" + sd, 1); Var("ft_" + sd, 3);
            if (!double.IsNaN(options.ClavicleSigmaDeg)) Var("cl_" + sd, 2);
        }
        _nv = nv;
        _lo = new double[nv];
        _hi = new double[nv];
        for (int k = 0; k < 3; k++) { _lo[k] = -10; _hi[k] = 10; }
        SetRange("root_r", -180, 180);
        SetRange("spine2", -35, 35);
        SetRange("spine", -45, 45);
        SetRange("head", -70, 70);
        foreach (var sd in new[] { "L", "R" })
        {
            SetRange("ua_" + sd, -180, 180);
            SetRange("el_" + sd, 0, 150);
            SetRange("hand_" + sd, -180, 180);
            SetRange("th_" + sd, -120, 120);
            SetRange("kn_" + sd, 0, 150);
            SetRange("ft_" + sd, -45, 45);
            if (_sl.ContainsKey("cl_" + sd)) SetRange("cl_" + sd, -30, 30);
        }

        // Elbows bend toward the front (−y, the camera side) and knees toward the back.
        _hinge = new Dictionary<string, double[]>();
        foreach (var sd in new[] { "L", "R" })
        {
            _hinge["Lower_arm_" + sd] = HingeLocal(rig, "Lower_arm_" + sd, 0, -1, 0);
            _hinge["Shin_" + sd] = HingeLocal(rig, "Shin_" + sd, 0, 1, 0);
        }

        _pts = rig.Points.Where(p => p.Kp >= 0 && p.Kp < 33 && _bi.ContainsKey(p.Bone))
            .Select(p => (p.Kp, _bi[p.Bone], new[] { p.Local[0], p.Local[1], p.Local[2], 1.0 })).ToList();
        var have = _pts.Select(p => p.Item1).ToHashSet();
        Use = UseAll.Where(have.Contains).ToArray();

        _midBone = new[] { _bi["Middle_bone1_L"], _bi["Middle_bone1_R"] };
        _midLen = new[] { rig.Bones["Middle_bone1_L"].Length, rig.Bones["Middle_bone1_R"].Length };
        _spAx1 = new double[3];
        _spAx2 = new double[3];
        BoneAxisLocal(rig, "Spine1", _spAx1);
        BoneAxisLocal(rig, "Spine", _spAx2);
        _wristAxis = new Dictionary<string, double[]>();
        _handPts = new Dictionary<string, (string, double[])[]>();
        foreach (var sd in new[] { "L", "R" })
        {
            var ax = new double[3];
            BoneAxisLocal(rig, "Middle_bone1_" + sd, ax);
            _wristAxis[sd] = ax;
            _handPts[sd] = HandAnchors(rig, sd);
        }
        // Foot points (heel, toe) carried on each foot bone, and the heel's lowest point.
        _feet = new Dictionary<string, (int, double[])[]>();
        _heelBottom = new Dictionary<string, (int, double[])>();
        foreach (var (sd, heel, toe) in new[] { ("L", 29, 31), ("R", 30, 32) })
        {
            _feet[sd] = _pts.Where(p => p.Item1 == heel || p.Item1 == toe).Select(p => (p.Item2, p.Item3)).ToArray();
            if (_pts.FirstOrDefault(p => p.Item1 == heel) is { Item3: not null } h) _heelBottom[sd] = (h.Item2, h.Item3);
        }
        // The floor is the lowest foot point of the rest pose.
        var w0 = new Work(_nb, 33);
        Fk(new double[_nv], w0);
        var footPts = _pts.Where(p => p.Item1 >= 27).Select(p => w0.Bp[p.Item1][2]).ToList();
        Floor0 = footPts.Count > 0 ? footPts.Min() : 0;

        if (!double.IsNaN(options.SupportFootCm) && video.Frames.Count > 0) _support = SupportFrames(video);
        if (options.ArmOrder && options.ArmFront == null && video.Frames.Count > 0)
            options.ArmFront = ArmFrontOrder(video, options.ArmOrderPad, options.ArmOrderMinVis);
    }

    /// <summary>
    /// Four anchors on the hand bone, in its rest frame: the wrist (the bone's head), the index and
    /// little finger roots (their second bones' heads, or a side step from the bone's tail when the
    /// rig has none) and the middle root (the bone's tail).
    /// </summary>
    private (string, double[])[] HandAnchors(VfRig rig, string sd)
    {
        var mb = rig.Bones["Middle_bone1_" + sd];
        var inv = new double[16];
        VfMath.InvRigid(_rest[_bi["Middle_bone1_" + sd]], inv);
        double[] Local(double[] p) { var q = new double[3]; VfMath.MulPoint(inv, [p[0], p[1], p[2], 1], q); return [q[0], q[1], q[2], 1]; }
        double[] side = [mb.Length * 0.35, 0, 0];
        double[] Root(string bone, int sign) => rig.Bones.TryGetValue(bone + "_" + sd, out var b)
            ? b.Head : [mb.Tail[0] + sign * side[0], mb.Tail[1], mb.Tail[2]];
        int toThumb = sd == "L" ? -1 : 1;
        return
        [
            ("wrist", Local(mb.Head)),
            ("index", Local(Root("Index_bone2", toThumb))),
            ("middle", Local(mb.Tail)),
            ("pinky", Local(Root("Little_bone2", -toThumb))),
        ];
    }

    /// <summary>The position in Segs of the named segment, or −1.</summary>
    private int SegIndex(string name) => Array.FindIndex(Segs, s => s.Item1 == name);

    /// <summary>A segment end: one point, or the midpoint of two.</summary>
    private static (double, double, double) SegPtB(double[][] bp, int[] k)
    {
        if (k.Length == 1) return (bp[k[0]][0], bp[k[0]][1], bp[k[0]][2]);
        double[] a = bp[k[0]], b = bp[k[1]];
        return ((a[0] + b[0]) / 2, (a[1] + b[1]) / 2, (a[2] + b[2]) / 2);
    }

    /// <summary>Distance from a point to the segment a–b, and where along it (0–1) the nearest point lies.</summary>
    private static (double, double) SegDist(double px, double py, double pz, double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        double n2 = dx * dx + dy * dy + dz * dz;
        double t = n2 < 1e-12 ? 0 : Math.Clamp(((px - a[0]) * dx + (py - a[1]) * dy + (pz - a[2]) * dz) / n2, 0, 1);
        return (VfMath.Norm3(a[0] + dx * t - px, a[1] + dy * t - py, a[2] + dz * t - pz), t);
    }

    /// <summary>The arm's unknowns (upper arm, elbow, hand) of one side, in ascending order.</summary>
    private int[] ArmIdx(string sd) => _armIdx[sd].Order().ToArray();

    /// <summary>
    /// The camera of a frame: the fitted orthographic camera, or, with a perspective field of view,
    /// its scale corrected for how far the hips stand from their rest depth (the hips keep their
    /// image height).
    /// </summary>
    private double[] CamAt(double[] cam, double[][] bp)
    {
        if (_perspF <= 0) return cam;
        double hipY = (bp[23][1] + bp[24][1]) / 2, hipZ = (bp[23][2] + bp[24][2]) / 2;
        double dist = _perspF / cam[0];
        double s = cam[0] * dist / Math.Max(dist * 0.2, dist + hipY - _perspHipY0);
        return [s, cam[1], cam[2] - cam[0] * hipZ + s * hipZ];
    }

    /// <summary>Keeps an observation that lies inside the frame less the given edge margins (left, top, right, bottom, in px).</summary>
    private bool LiveOutEdgeKeep(double[] oe, (int I, double X, double Y, double W) o)
        => o.X >= oe[0] && o.Y >= oe[1] && o.X <= _video.Width - oe[2] && o.Y <= _video.Height - oe[3];

    /// <summary>Reports a stage's solutions to the trace hooks.</summary>
    private void Trace(string stage, List<Frame> frames, List<double[]> sol, double[] cam)
    {
        _opt.SolTrace?.Invoke(stage, sol);
        _opt.StageTrace?.Invoke(stage, sol, new StageProbe(frames.Select(f => f.T).ToArray(),
            frames.Select(f => f.Obs.ToList()).ToArray(), (double[])cam.Clone()));
    }

    /// <summary>
    /// Weighted RMS pixel miss of the observations under a camera of scale s0 centred at (cu, cv0),
    /// turned by camR (row-major 3×3) when given.
    /// </summary>
    private static double EvalVel2dSw(double[][] bp, Frame fr, double cu, double cv0, double s0, double[]? camR)
    {
        double[] cam = camR is { Length: 9 } ? [s0, cu, cv0, .. camR] : [s0, cu, cv0];
        double sw = 0, sum = 0;
        foreach (var (i, u, v, wt) in fr.Obs)
        {
            var (pu, pv) = LiveProj(cam, bp[i]);
            sum += wt * ((pu - u) * (pu - u) + (pv - v) * (pv - v));
            sw += wt;
        }
        return sw > 0 ? Math.Sqrt(sum / sw) : 0;
    }

    /// <summary>
    /// Rows of the arm fit: each named bone of P the rig has is posed by x, and its miss from the
    /// target, times the target's visibility, fills three rows; rows go to the slots of rr that the
    /// arm unknowns' bound rows leave free.
    /// </summary>
    private void Rr(double[] x, IReadOnlyDictionary<string, (double[] uv, double[] vis)> P, Work w, double[] rr)
    {
        Fk(x, w);
        var taken = new HashSet<int>(ArmVarIdx());
        int slot = 0;
        void Put(double v)
        {
            while (slot < rr.Length && taken.Contains(slot)) slot++;
            if (slot < rr.Length) rr[slot++] = v;
        }
        foreach (var (name, (uv, vis)) in P.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (!_bi.TryGetValue(name, out int b) || !(name.Contains("arm") || name.StartsWith("Middle_bone1"))) continue;
            var m = w.W[b];
            double wv = vis is { Length: > 0 } ? vis[0] : 1;
            Put(wv * (m[3] - uv[0]) / 0.01);
            Put(wv * (m[7] - uv[1]) / 0.01);
            Put(wv * (m[11] - uv[2]) / 0.01);
        }
    }

    /// <summary>
    /// The weighted misses of pose x against frame fr (see the file summary). cam null uses the
    /// first frame's camera; xprev adds smoothness rows; sides asks for contact on those arms, and
    /// contactRows adds the frame's ContactW rows just before the last 15 rows.
    /// </summary>
    private double[] Residuals(double[] x, Frame fr, double[]? cam, double[]? xprev, Work w, double theta,
        double wSmooth = 1.0, List<string>? sides = null, bool contactRows = false)
    {
        Fk(x, w);
        var bp = w.Bp;
        var r = new List<double>(256);
        void Mark(string g) => w.Marks?.Add((g, r.Count));
        var camr = CamAt(cam ?? _cam ?? [1, 0, 0], bp);
        double scale = 0.01 * fr.Hpx;

        Mark("obs");
        foreach (var (i, u, v, wt) in fr.Obs)
        {
            double[] p = bp[i];
            if (fr.ObsOffset != null && fr.ObsOffset.TryGetValue(i, out var off))
            {
                var m = w.W[off.Item1];
                p = [m[3] + off.Item2[0], m[7] + off.Item2[1], m[11] + off.Item2[2]];
            }
            bool foot = i >= 27;
            double ww = fr.BackFoot && foot ? 0 : wt;
            var (pu, pv) = LiveProj(camr, p);
            r.Add(ww * (pu - u) / scale);
            r.Add(ww * (pv - v) / scale);
        }

        Mark("hands");
        for (int h = 0; h < fr.Hands.Count; h++)
        {
            var (sd, pts) = fr.Hands[h];
            var m = w.W[_midBone[sd == "L" ? 0 : 1]];
            var anchors = _handPts[sd];
            var q = new double[3];
            foreach (var (name, u, v) in pts)
            {
                int k = Array.FindIndex(anchors, a => a.Item1 == name);
                if (k < 0) continue;
                VfMath.MulPoint(m, anchors[k].Item2, q);
                var (pu, pv) = LiveProj(camr, q);
                r.Add(fr.HandW[h] * (pu - u) / scale);
                r.Add(fr.HandW[h] * (pv - v) / scale);
            }
        }

        Mark("prior");
        for (int s = 0; s < Segs.Length; s++)
        {
            var (ax, ay, az) = SegPtB(bp, Segs[s].Item2);
            var (bx, by, bz) = SegPtB(bp, Segs[s].Item3);
            double[] dir = Unit(bx - ax, by - ay, bz - az);
            double[] pr = fr.Prior[s];
            double wp = theta * (fr.PriorBoost?[s] ?? 1) / 0.1;
            for (int k = 0; k < 3; k++) r.Add(wp * (dir[k] - pr[k]));
        }

        Mark("hand_prior");
        if (!double.IsNaN(_opt.HandPrior))
            foreach (var (sd, wristDir, indexDir) in fr.HandPrior)
            {
                var m = w.W[_midBone[sd == "L" ? 0 : 1]];
                var a = _handPts[sd];
                double[] P(int k) { var q = new double[3]; VfMath.MulPoint(m, a[k].Item2, q); return q; }
                double[] p0 = P(0), p1 = P(1), p2 = P(2), p3 = P(3);
                double[] d1 = Unit(p2[0] - p0[0], p2[1] - p0[1], p2[2] - p0[2]);
                double[] d2 = Unit(p3[0] - p1[0], p3[1] - p1[1], p3[2] - p1[2]);
                for (int k = 0; k < 3; k++)
                {
                    if (_opt.HandPriorDepthOnly && k != 1) continue;
                    r.Add(_opt.HandPrior * (d1[k] - wristDir[k]) / 0.1);
                    r.Add(_opt.HandPrior * (d2[k] - indexDir[k]) / 0.1);
                }
            }

        Mark("mirror");
        if (fr.MirrorPair is { } mp)
        {
            // The first hand turns as the second one mirrored across the body's middle plane.
            int oa = _sl["hand_" + mp.Item1].Item1, ob = _sl["hand_" + mp.Item2].Item1;
            r.Add(fr.MirrorW * (x[oa] - x[ob]) / SmoothRot);
            r.Add(fr.MirrorW * (x[oa + 1] + x[ob + 1]) / SmoothRot);
            r.Add(fr.MirrorW * (x[oa + 2] + x[ob + 2]) / SmoothRot);
        }

        Mark("smooth");
        if (xprev != null)
        {
            int rt = _sl["root_t"].Item1;
            for (int k = 0; k < _nv; k++)
                r.Add(SmoothW * wSmooth * (x[k] - xprev[k]) / (k >= rt && k < rt + 3 ? SmoothRoot : SmoothRot));
        }

        // A weak pull of every angle toward the rest pose and of the root's depth toward the
        // camera plane settles what the picture cannot tell (a twist about a bone's own axis, how
        // a turn splits between root and spine, the depth of an orthographic view).
        Mark("rest");
        {
            int rt = _sl["root_t"].Item1;
            for (int k = 0; k < _nv; k++)
                if (k < rt || k >= rt + 3) r.Add(RestW * x[k] / SmoothRot);
            r.Add(RestW * x[rt + 1] / SmoothRoot);
        }

        Mark("clear");
        if (_opt.ClearOn) ClearResiduals(bp, w, r);

        Mark("mesh");
        if (_opt.MeshOn) MeshResiduals(w, fr, r);

        Mark("behind");
        if (_opt.BehindCm > 0)
            foreach (var (pj, oj) in fr.Behind)
                r.Add(Math.Max(0, bp[oj][1] + _opt.BehindCm / 100 - bp[pj][1]) / 0.01);

        Mark("contact");
        var ct = _opt.Contact;
        if (ct != null)
        {
            foreach (var sd in fr.Contact.Concat(sides ?? Enumerable.Empty<string>()))
                r.Add(TorsoGap(bp, sd == "L" ? 15 : 16) / 0.01);
            if (contactRows)
                foreach (var (sd, cw) in fr.ContactW)
                    r.Add(cw * TorsoGap(bp, sd == "L" ? 15 : 16) / 0.01);
        }

        // The last 15 rows, always present: twist limits (3), wrist bend range (2), arm clearance
        // and order (2), supported feet (4), a weak head pull (3) and the floor (1).
        Mark("limits");
        r.Add(double.IsNaN(_opt.TwistSpine2Deg) ? 0 : TwistOver(x, "spine2", _opt.TwistSpine2Deg));
        r.Add(double.IsNaN(_opt.TwistThighDeg) ? 0 : TwistOver(x, "th_L", _opt.TwistThighDeg));
        r.Add(double.IsNaN(_opt.TwistThighDeg) ? 0 : TwistOver(x, "th_R", _opt.TwistThighDeg));
        foreach (var sd in new[] { "L", "R" })
            r.Add(double.IsNaN(_opt.HandRange) ? 0 : Math.Max(0, WristBendTwist(x, sd).Gap - _opt.HandRange) / 0.1);
        r.Add(double.IsNaN(_opt.ArmArmCm) ? 0 : Math.Min(0, ArmArmGapCm(w) - _opt.ArmArmCm));
        if (fr.ArmFront != 0)
        {
            // +1: the left forearm is nearer the camera (smaller y) than the right one.
            double yl = (bp[13][1] + bp[15][1]) / 2, yr = (bp[14][1] + bp[16][1]) / 2;
            r.Add(Math.Max(0, fr.ArmFront * (yl - yr) + 0.02) / 0.02);
        }
        else r.Add(0);
        foreach (var sd in new[] { "L", "R" })
        {
            bool on = !double.IsNaN(_opt.SupportFootCm) && fr.Support.Contains(sd);
            var feet = _feet[sd];
            for (int k = 0; k < 2; k++)
            {
                if (!on || k >= feet.Length) { r.Add(0); continue; }
                var q = new double[3];
                VfMath.MulPoint(w.W[feet[k].Item1], feet[k].Item2, q);
                r.Add((q[2] - Floor0) * 100 / _opt.SupportFootCm);
            }
        }
        int hv = _sl["head"].Item1;
        for (int k = 0; k < 3; k++) r.Add(0.05 * x[hv + k] / SmoothRot);
        double lowest = double.PositiveInfinity;
        foreach (var (kp, _, _) in _pts) if (kp >= 27) lowest = Math.Min(lowest, bp[kp][2]);
        r.Add(double.IsInfinity(lowest) ? 0 : Math.Max(0, Floor0 - lowest) / 0.01);

        var res = r.ToArray();
        // A call with a camera scores it; the best-scoring one stays as the default camera.
        if (cam != null && cam.Length == 3 && xprev == null)
        {
            double c = 0;
            foreach (var v in res) c += v * v;
            if (c < _camCost) { _camCost = c; _cam = (double[])cam.Clone(); }
        }
        return res;
    }

    /// <summary>Arm samples against the torso field: one row per sample, below the clearance margin.</summary>
    private void MeshResiduals(Work w, Frame fr, List<double> r)
    {
        var f = _opt.TorsoField;
        for (int k = 0; k < VfTorsoField.Bones.Length; k++)
        {
            int bi = _bi[VfTorsoField.Bones[k]];
            VfMath.InvRigid(w.W[bi], w.Inv);
            VfMath.Mul4(_rest[bi], w.Inv, w.TorsoInv[k]);
        }
        double clear = _opt.MeshClearCm / 100;
        double distal = double.IsNaN(_opt.MeshDistalCm) ? clear : _opt.MeshDistalCm / 100;
        double uaClear = _opt.MeshUaClearCm / 100;
        for (int g = 0; g < 2; g++)
        {
            void At(double px, double py, double pz, double rad, double m)
            {
                var d = f.SdPosed(w.TorsoInv, px, py, pz, -1);
                r.Add(d is double dv ? Math.Min(0, dv - rad - m) / 0.01 : 0);
            }
            var sh = w.Bp[g == 0 ? 11 : 12]; var eb = w.Bp[g == 0 ? 13 : 14]; var wr = w.Bp[g == 0 ? 15 : 16];
            bool ua = fr.MeshUaSides != null && fr.MeshUaSides[g] && !double.IsNaN(uaClear);
            foreach (var (u, rad) in MeshUa)
            {
                if (!ua) { r.Add(0); continue; }
                At(sh[0] + (eb[0] - sh[0]) * u, sh[1] + (eb[1] - sh[1]) * u, sh[2] + (eb[2] - sh[2]) * u, rad, uaClear);
            }
            foreach (var (u, rad) in MeshFa)
                At(eb[0] + (wr[0] - eb[0]) * u, eb[1] + (wr[1] - eb[1]) * u, eb[2] + (wr[2] - eb[2]) * u, rad, u >= 1 ? distal : clear);
            var hb = w.W[_midBone[g]]; double hl = _midLen[g];
            foreach (var (u, rad) in MeshHand)
                At(hb[3] + hb[1] * hl * u, hb[7] + hb[5] * hl * u, hb[11] + hb[9] * hl * u, rad, _opt.MeshDistalHand ? distal : clear);
            // Finger sample points of the chosen hand shape, in the hand bone's frame.
            if (_opt.FingerPts is { } fp && fr.J < fp[g].Length)
                foreach (var (p, rad) in fp[g][fr.J])
                {
                    var q = new double[3];
                    VfMath.MulPoint(hb, [p[0], p[1], p[2], 1], q);
                    At(q[0], q[1], q[2], rad, distal);
                }
        }
    }

    /// <summary>Closest clearance (cm) of the left forearm and hand against the right ones, from posed buffers.</summary>
    private double ArmArmGapCm(Work w)
    {
        var bp = w.Bp;
        double[] elR = bp[14], wrR = bp[16], elL = bp[13], wrL = bp[15];
        double mn = double.PositiveInfinity;
        foreach (var (u, rad) in MeshFa)
        {
            var (d, t) = SegDist(elL[0] + (wrL[0] - elL[0]) * u, elL[1] + (wrL[1] - elL[1]) * u, elL[2] + (wrL[2] - elL[2]) * u, elR, wrR);
            mn = Math.Min(mn, d - (kFore - 0.025 * t) - rad);
        }
        return mn * 100;
    }

    /// <summary>
    /// The live solve's rows: the free unknowns z go into full, then Residuals plus the live
    /// priors: the face's head rotation, the head turn limit, the head pitch from the ears and
    /// nose, an arm pose target, a hand resting on the other arm and an arm held behind.
    /// </summary>
    private double[] LiveResiduals(double[] z, int[] free, double[] full, Frame fr, double[] cam, double[]? xprev, Work w,
        double wSmooth, LiveInput inp, int headBone, int headVar, int[] armVars, double pitchPrior, double[]? noseDir)
    {
        for (int j = 0; j < free.Length; j++) full[free[j]] = z[j];
        var r = new List<double>(Residuals(full, fr, cam, xprev, w, _opt.Theta, wSmooth));
        if (inp.HeadTarget is { } target && !double.IsNaN(inp.HeadSigma))
            foreach (var e in HeadErr(w.W[headBone], target)) r.Add(e / inp.HeadSigma);
        if (!double.IsNaN(inp.HeadLimit) && !double.IsNaN(inp.HeadLimitSigma))
        {
            double ang = VfMath.Norm3(full[headVar], full[headVar + 1], full[headVar + 2]);
            r.Add(Math.Max(0, ang - inp.HeadLimit) / inp.HeadLimitSigma);
        }
        if (!double.IsNaN(pitchPrior) && noseDir != null)
        {
            // The model's nose pitch follows the prior's pitch within the margin (or fully).
            var nose = w.Bp[0]; var e7 = w.Bp[7]; var e8 = w.Bp[8];
            double miss = HeadPitch(nose, e7, e8) - pitchPrior;
            double margin = inp.HeadPitchFull ? 0 : inp.HeadPitchMargin;
            r.Add(Math.Max(0, Math.Abs(miss) - margin) / 0.1);
            r.Add(HeadDirAng(nose, e7, e8, noseDir) / 0.5);
        }
        if (inp.ArmPriorX is { } ax && inp.ArmPriorW > 0)
            for (int k = 0; k < armVars.Length && k < ax.Length; k++)
                r.Add(inp.ArmPriorW * (full[armVars[k]] - ax[k]) / inp.ArmPriorSigma);
        if (inp.HandOnArm is { } on)
            for (int sd = 0; sd < 2; sd++)
                if (on[sd]) r.Add(HandOnArmRes(w, sd) / Math.Max(inp.HandOnSigma, 1e-6));
        if (inp.ArmBehind > 0)
            foreach (var (pj, oj) in fr.Behind)
                r.Add(Math.Max(0, w.Bp[oj][1] + inp.ArmBehind - w.Bp[pj][1]) / 0.01);
        return r.ToArray();
    }

    /// <summary>
    /// Bounded Levenberg–Marquardt: minimises the sum of squares of f over x within [lo, hi],
    /// starting from x0 (clamped). The Jacobian is taken by forward differences, stepping inward at
    /// an upper bound; a step is kept only when it lowers the cost, and the damping shrinks after a
    /// kept step and grows after a refused one. It stops after iters steps, when no damping helps,
    /// or when a kept step gains less than relTol of the cost. Returns the best x and its cost.
    /// </summary>
    internal static (double[] x, double f) Lm(Func<double[], double[]> fn, double[] x0, int iters,
        double[] lo, double[] hi, double relTol = 0)
    {
        int n = x0.Length;
        var x = new double[n];
        for (int k = 0; k < n; k++) x[k] = Math.Clamp(x0[k], lo[k], hi[k]);
        double[] r = (double[])fn(x).Clone();
        double f = SumSq(r);
        if (n == 0) return (x, f);
        double lam = 1e-3;
        var A = new double[n * n];
        var JtJ = new double[n * n];
        var g = new double[n];
        var step = new double[n];
        var xp = new double[n];
        for (int it = 0; it < iters; it++)
        {
            int m = r.Length;
            var cols = new double[n][];
            for (int k = 0; k < n; k++)
            {
                double h = 1e-6 * Math.Max(1, Math.Abs(x[k]));
                if (x[k] + h > hi[k]) h = -h;
                Array.Copy(x, xp, n);
                xp[k] += h;
                var rp = fn(xp);
                var c = cols[k] = new double[m];
                for (int t = 0; t < m && t < rp.Length; t++) c[t] = (rp[t] - r[t]) / h;
            }
            for (int a = 0; a < n; a++)
            {
                double s = 0;
                for (int t = 0; t < m; t++) s += cols[a][t] * r[t];
                g[a] = s;
                for (int b = a; b < n; b++)
                {
                    double q = 0;
                    for (int t = 0; t < m; t++) q += cols[a][t] * cols[b][t];
                    JtJ[a * n + b] = q;
                    JtJ[b * n + a] = q;
                }
            }
            bool kept = false;
            double gain = 0;
            for (int att = 0; att < 10; att++)
            {
                Array.Copy(JtJ, A, n * n);
                for (int k = 0; k < n; k++) { A[k * n + k] += lam * (JtJ[k * n + k] + 1e-9); step[k] = -g[k]; }
                VfMath.Solve(A, step, n);
                var xn = new double[n];
                for (int k = 0; k < n; k++) xn[k] = Math.Clamp(x[k] + step[k], lo[k], hi[k]);
                var rn = (double[])fn(xn).Clone();
                double fnew = SumSq(rn);
                if (fnew < f)
                {
                    gain = f - fnew;
                    x = xn; r = rn; f = fnew;
                    lam = Math.Max(lam / 3, 1e-9);
                    kept = true;
                    break;
                }
                lam *= 4;
            }
            if (!kept || gain <= relTol * f) break;
        }
        return (x, f);
    }

    private static double SumSq(double[] r)
    {
        double s = 0;
        foreach (var v in r) s += v * v;
        return s;
    }
}
