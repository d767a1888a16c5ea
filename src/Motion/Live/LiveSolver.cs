/*
 * Turns a stream of per-frame landmarks into a smoothed skeleton pose and then into upper-body
 * bone rotations. Frames are first only collected, for CalibSeconds or between BeginPrepCalib and
 * EndPrepCalib; the first frame after that runs Calibrate, which fixes tilt, gravity use, scale,
 * the camera vector and a seed pose. Each later Step levels the frame by gravity (and the camera
 * ray), drops stray hands, runs image-space checks for touch, arm overlap and the cross pose, and
 * holds arms whose hands left the image. It then solves with BodyFit, smooths each variable group,
 * pushes arms off the body surface and fills hand and face outputs. UpperDeltas turns an output
 * into bone rotations, adding chest leveling, cross blending and the blend back after a loss.
 * Almost all state lives in fields that Step changes in a fixed order, so frames must arrive one
 * at a time and in time order.
 */
using System.Diagnostics;
using NorroRia.Motion.VideoFit;
using static NorroRia.Motion.VideoFit.HandSelect;

namespace NorroRia.Motion.Live;

/// <summary>Stateful per-frame solver. Calibrate on the first N frames, then track one frame at a time.</summary>
public sealed partial class LiveSolver
{
    readonly VideoFitPipeline.Assets _a;
    readonly LiveOptions _o;
    readonly BodyFit _bf;
    /// <summary>
    /// Image size in pixels; landmarks arrive normalized to [0, 1] and are scaled by these.
    /// </summary>
    readonly int _w, _h;
    readonly double _fps;
    readonly LiveMatcher _match;
    /// <summary>
    /// Per-side hand-shape trackers; each frame they step on the vocabulary shape nearest the
    /// detected 3-D hand, or on null when that hand is missing.
    /// </summary>
    readonly LiveHandShape _hl, _hr;
    /// <summary>
    /// Every variable index of the nine groups listed in the constructor. root_r is not among them,
    /// so live solves leave the root rotation where calibration put it; only Calibrate adds root_r
    /// to its own variable set.
    /// </summary>
    readonly int[] _free;
    /// <summary>
    /// The three root translation indices, the first three of the root_t group.
    /// </summary>
    readonly int[] _rootT;
    /// <summary>
    /// Free variables without root translation and without the first three variables of each hand
    /// group; used only by the world-direct solve.
    /// </summary>
    readonly int[] _boneVars;
    /// <summary>
    /// Body landmark indices handed to the solver as ObsKeep; 23 and 24, the hips in the chest
    /// direction below, are added only when UseHips is set.
    /// </summary>
    readonly HashSet<int> _obsKeep;

    public int Width => _w;
    public int Height => _h;
    /// <summary>Body height in pixels, set at calibration.</summary>
    public double Hpx { get; private set; }
    /// <summary>
    /// Pixels per rig unit chosen at calibration; it becomes the first entry of _cam.
    /// </summary>
    public double Scale { get; private set; }

    public int HandSwitchesL => _hl.Switches;
    public int HandSwitchesR => _hr.Switches;
    /// <summary>
    /// Group name to (start, count) of its slice in the solution vector, filled from
    /// BodyFit.VarSlice.
    /// </summary>
    readonly Dictionary<string, (int S, int N)> _groups = [];
    public LiveFace Face { get; } = new();
    /// <summary>Angle (degrees) between the median chest direction and +Z at calibration.</summary>
    public double TiltDeg { get; private set; }
    /// <summary>
    /// Exposes the live array; SetView and Calibrate replace _tilt rather than writing into it, so
    /// a caller keeping this reference keeps the older matrix.
    /// </summary>
    public double[] TiltNow => _tilt;
    /// <summary>Roll and pitch the camera was held at during calibration (degrees).</summary>
    public double CalibRollDeg { get; private set; } = double.NaN;
    public double CalibPitchDeg { get; private set; } = double.NaN;
    public bool GravityOn { get; private set; }
    public bool RayOn { get; private set; }
    /// <summary>
    /// True only when Calibrate split the tilt, which needs gravity plus NeutralAfter, UpperWorld
    /// and ChestLevel.
    /// </summary>
    bool NeutralAfterOn => _neutralAfter != null;
    /// <summary>
    /// Per-group One Euro filters: rotation filters for three-variable bone groups, and one scalar
    /// filter per variable for root_t and any other group size.
    /// </summary>
    readonly Dictionary<string, OneEuroRot> _eRot = [];
    readonly Dictionary<string, OneEuro[]> _eLin = [];

    /// <summary>
    /// Frames gathered before calibration; with gravity on, Calibrate swaps each one in place for
    /// its gravity-rectified copy.
    /// </summary>
    readonly List<LiveFrame> _calib = [];
    /// <summary>Start of the calib window; NaN until the first frame.</summary>
    double _t0 = double.NaN;
    /// <summary>
    /// Rotation applied to world landmarks in Prior and, when no face tilt is set, to the face
    /// pose; identity until calibration.
    /// </summary>
    double[] _tilt = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    /// <summary>
    /// Part of the calibration tilt that is put in front of each frame's view in SetView; stays
    /// identity without gravity.
    /// </summary>
    double[] _neutral = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    /// <summary>
    /// Rest of the tilt, applied after the solve to the prior's torso lean; null when the tilt is
    /// not split.
    /// </summary>
    double[]? _neutralAfter;
    /// <summary>Torso lean of the latest prior frame, radians.</summary>
    double _priorTorsoBack;
    /// <summary>
    /// Empty until calibration, and Step uses its length as the calibrated-or-not test; afterwards
    /// [Scale, image centre x, vertical offset].
    /// </summary>
    double[] _cam = [];
    /// <summary>Gravity roll of the current frame, radians.</summary>
    double _gRollRad;
    /// <summary>
    /// Transpose of the current view rotation; when set, CamNow appends its nine values to _cam.
    /// </summary>
    double[]? _camR;
    /// <summary>Last gravity vector, used when a frame arrives without one.</summary>
    double[]? _gLast;
    /// <summary>Camera vector handed to the solver on the last frame.</summary>
    public double[]? CamLast => _camFrame;
    double[]? _camFrame;
    /// <summary>
    /// Rotation applied to the 3-D hand landmarks in RotHands; null until gravity sets a view.
    /// </summary>
    double[]? _handRot;
    double[]? _rayTLast;

    /// <summary>
    /// Latest raw solution, which seeds the next solve.
    /// </summary>
    double[]? _x;
    double[]? _xs;
    /// <summary>
    /// Copy of the calibrated pose that RestartSolve goes back to.
    /// </summary>
    double[]? _xCalib;
    LiveOutput? _last;
    /// <summary>
    /// World landmarks of recent frames, newest first, never longer than PriorWeights.
    /// </summary>
    readonly List<double[][]> _worldHist = [];
    /// <summary>
    /// Time of the previous frame, NaN before the first; lost frames update it too.
    /// </summary>
    double _lastT = double.NaN;

    /// <summary>
    /// Touch hysteresis: consecutive frames meeting the on or off distance, the latched state and
    /// its ramped weight.
    /// </summary>
    int _touchIn, _touchOut;
    bool _touchOn;
    double _touchW;
    /// <summary>
    /// Touch correction carried between frames by UpperDeltas; dropped once the touch weight ramps
    /// to zero.
    /// </summary>
    double[]? _touchCorr;
    bool _armOn;
    /// <summary>
    /// Frames left during which _armFront keeps its sign after the forearms stop overlapping.
    /// </summary>
    int _armPad;
    /// <summary>
    /// Running sum of right-minus-left forearm depth over the current overlap; its sign sets
    /// _armFront.
    /// </summary>
    double _armSum;
    int _armFront;
    /// <summary>
    /// Weight of the arm-order terms; TwoD copies it from the cross ramp.
    /// </summary>
    double _armW;
    /// <summary>
    /// Per side (0 left, 1 right), whether that palm lies on the other upper arm this frame.
    /// </summary>
    readonly bool[] _handOn = new bool[2];
    int _crossIn, _crossOut;
    bool _crossOn;
    double _crossW;

    /// <summary>
    /// Null means time-window calibration; true means collect until EndPrepCalib; false means prep
    /// ended, and if nothing was collected Step falls back to a time window starting at the next
    /// posed frame.
    /// </summary>
    bool? _prepCalib;
    /// <summary>
    /// Once a prep calibration has been used, Calibrate fits five spread frames instead of one.
    /// </summary>
    bool _prepUsed;
    bool _lastSolved;
    bool _solvedOnce;
    /// <summary>
    /// Set when a loss follows a solved frame and a wait or face is required; ReturnGate clears it.
    /// </summary>
    bool _returning;
    bool _faceEver;
    /// <summary>
    /// Whether a face has been seen since the last loss; resets on every lost frame.
    /// </summary>
    bool _faceSinceLost;
    bool _restartDone;
    /// <summary>
    /// Time the current run of found frames began after a loss; ReturnGate measures the wait from
    /// it.
    /// </summary>
    double _seenSince = double.NaN;
    double _blendStart = double.NaN;

    /// <summary>
    /// Face rotations and rest-head rotations gathered to compute _headOffset.
    /// </summary>
    readonly List<double[]> _calF = [];
    readonly List<double[]> _calH = [];
    double _headT0 = double.NaN;
    /// <summary>
    /// Median face up-tilt over the head-offset window, and the current frame's, both radians; NaN
    /// when not in use.
    /// </summary>
    double _faceUp0 = double.NaN;
    double _faceUpNow = double.NaN;
    public double[] CalibScales { get; private set; } = [];

    /// <summary>
    /// Per side: arm held, upper arm held too, and whether the hold covers the whole arm.
    /// </summary>
    readonly bool[] _hold = new bool[2];
    readonly bool[] _holdUa = new bool[2];
    readonly bool[] _full = new bool[2];
    /// <summary>
    /// Edge pins for untracked hand points outside the image: (landmark, axis 0 for x or 1 for y,
    /// side -1 or +1, clamped x, clamped y).
    /// </summary>
    readonly List<(int, int, int, double, double)> _edges = [];
    /// <summary>
    /// Time each held hand came fully back inside the inset, NaN while the release clock is
    /// stopped.
    /// </summary>
    readonly double[] _holdBack = [double.NaN, double.NaN];
    readonly double[][] _heldX = new double[2][];
    readonly double[][] _heldUaX = new double[2][];
    /// <summary>
    /// Per side, the unit upper-arm direction followed by the unit forearm direction at the moment
    /// the hold began.
    /// </summary>
    readonly double[][] _heldAxes = new double[2][];
    /// <summary>
    /// Variables frozen by holds this frame; push-out solves leave them out.
    /// </summary>
    int[] _heldVars = [];
    /// <summary>
    /// Consecutive frames each palm has disagreed with its solved normal.
    /// </summary>
    readonly int[] _flipRun = new int[2];

    double[]? _chestFix;
    /// <summary>
    /// Timed chest and head angle samples whose windowed medians give the leveling corrections.
    /// </summary>
    readonly List<(double T, double A)> _chestAng = [];
    readonly List<(double T, double A)> _headAng = [];
    public double HeadFixDeg { get; private set; } = double.NaN;
    public double ChestFixDeg { get; private set; } = double.NaN;
    public double CrossFitRmsCm { get; private set; } = double.NaN;
    public double CrossFitRmsCmMirror { get; private set; } = double.NaN;

    /// <summary>
    /// A3 maps (x, y, z) to (x, z, -y), the same change as Arm; A3t is its transpose, which undoes
    /// it.
    /// </summary>
    static readonly double[] A3 = [1, 0, 0, 0, 0, 1, 0, -1, 0];
    static readonly double[] A3t = [1, 0, 0, 0, 0, -1, 0, 1, 0];
    /// <summary>
    /// Per side, the body landmarks checked against the image edges; the first of each, 15 or 16,
    /// is the wrist that Clean reads.
    /// </summary>
    static readonly int[][] HandPts = [[15, 17, 19, 21], [16, 18, 20, 22]];

    /// <summary>Roll and pitch (degrees) read from a gravity vector; NaN when it has no length.</summary>
    public static (double RollDeg, double PitchDeg) GravityAngles(double[] g)
    {
        // Gravity length; anything under 1e-9 is treated as no reading.
        double n = Math.Sqrt(g[0] * g[0] + g[1] * g[1] + g[2] * g[2]);
        // Roll is atan2(gx, gy) and pitch is asin(-gz / |g|); g = (0, 1, 0) gives (0, 0), g = (1,
        // 0, 0) gives roll 90, g = (0, 0, -1) gives pitch 90.
        return n < 1e-9 ? (double.NaN, double.NaN) : (Math.Atan2(g[0], g[1]) * 180 / Math.PI, Math.Asin(Math.Clamp(-g[2] / n, -1, 1)) * 180 / Math.PI);
    }

    /// <summary>Rotation taking +Z onto the camera ray through pixel (u, v).</summary>
    double[] RayRot(double u, double v)
    {
        // Intrinsics are read as [fx, fy, cx, cy]; a pixel at (cx, cy) gives ray (0, 0, 1) and so
        // the identity.
        var i = _o.Intrinsics!;
        return RotBetween([0, 0, 1], Unit3([(u - i[2]) / i[0], (v - i[3]) / i[1], 1]));
    }

    /// <summary>
    /// Scales a 3-vector to unit length.
    /// </summary>
    static double[] Unit3(double[] d)
    {
        double n = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
        return [d[0] / n, d[1] / n, d[2] / n];
    }

    /// <summary>Re-projects normalized landmarks through a rotation of the camera ray.</summary>
    double[][] Rectify(double[][] pts, double[] rayT, bool keepZ)
    {
        // Each point goes to pixels, back to a camera ray at z = 1, through rayT, and is
        // re-projected; with rayT the identity x and y come back unchanged.
        var i = _o.Intrinsics!;
        double iw = _w, ih = _h;
        var outp = new double[pts.Length][];
        for (int k = 0; k < pts.Length; k++)
        {
            double[] p = pts[k];
            double u = p[0] * iw, v = p[1] * ih;
            // Through the ray, then back out through the same intrinsics.
            double rx = (u - i[2]) / i[0], ry = (v - i[3]) / i[1];
            double x = rayT[0] * rx + rayT[1] * ry + rayT[2], y = rayT[3] * rx + rayT[4] * ry + rayT[5], z = rayT[6] * rx + rayT[7] * ry + rayT[8];
            var q = new double[p.Length];
            q[0] = (i[2] + i[0] * x / z) / iw;
            q[1] = (i[3] + i[1] * y / z) / ih;
            // Extra components (depth and the rest) are kept when keepZ, else zeroed; hand
            // landmarks are rectified with keepZ off.
            for (int j = 2; j < p.Length; j++) q[j] = keepZ ? p[j] : 0;
            outp[k] = q;
        }
        return outp;
    }

    // ── solve ────────────────────────────────────────────────────────
    public LiveSolver(VideoFitPipeline.Assets assets, int width, int height, double fps, LiveOptions? options = null)
    {
        // Options fall back to defaults, and a four-value ArmScale swaps in an arm-scaled rig
        // before BodyFit is built.
        _a = assets;
        _o = options ?? new LiveOptions();
        _w = width; _h = height; _fps = fps;
        BodyFit.Options f = new()
        {
            MeshClearCm = 1, TorsoField = assets.TorsoField, MeshDistalCm = 0, BehindCm = 3,
            ArmArmCm = 0, TwistSpine2Deg = 30, TwistThighDeg = 45, HandPrior = 0.4, HandPriorWristGap = 0.08, HandPriorLabelCheck = true, HandRotWrap = true,
            HandRange = 1, MeshUaClearCm = _o.MeshUaClearCm
        };
        var rv = _o.ArmScale is { Length: 4 } sc ? assets.FaceDepthRig.WithArmScale(sc) : assets.FaceDepthRig;
        _bf = BodyFit.ForLive(rv, width, height, fps, f, _o.HeadSplit, _o.SpineTwistLow);
        _match = new LiveMatcher(assets.Vocab, assets.HandR, assets.HandL, true);
        _hl = new LiveHandShape { Hold = _o.HandHold };
        _hr = new LiveHandShape { Hold = _o.HandHold };
        // Solution slices used for filtering and solving; root_r is left out on purpose of this
        // list, so live solves never move it.
        foreach (string name in new[] { "root_t", "spine", "head", "ua_L", "el_L", "hand_L", "ua_R", "el_R", "hand_R" }) _groups[name] = _bf.VarSlice(name);
        _free = _groups.Values.SelectMany(s => Enumerable.Range(s.S, s.N)).ToArray();
        _rootT = Enumerable.Range(_groups["root_t"].S, 3).ToArray();
        _boneVars = _free.Except(_rootT).Except(Enumerable.Range(_groups["hand_L"].S, 3)).Except(Enumerable.Range(_groups["hand_R"].S, 3)).ToArray();
        foreach ((string k, (int s, int n)) in _groups)
        {
            // Filter settings are looked up by the group's prefix before the first underscore, so
            // ua_L and ua_R share the ua settings; root_t keeps its own key.
            string src = k.Split('_')[0] == "root" ? "root_t" : k.Split('_')[0];
            (double fc, double beta) = _o.Euro[src];
            // Bone rotations (3-var groups) are filtered as rotations.
            if (n == 3 && k != "root_t") _eRot[k] = new OneEuroRot(fc, beta);
            else _eLin[k] = [.. Enumerable.Range(0, n).Select(_ => new OneEuro(fc, beta))];
        }
        // Body landmarks the solver keeps as observations; the hip pair joins only with UseHips.
        _obsKeep = [0, 7, 8, 11, 12, 13, 14, 15, 16, .. (_o.UseHips ? new[] { 23, 24 } : [])];
    }

    public BodyFit Body => _bf;
    /// <summary>Landmark axes to body axes: (x, z, -y).</summary>
    static double[] Arm(double[] p) => [p[0], p[2], -p[1]];

    /// <summary>Shortest arc turning unit a onto unit b, 3x3 row-major.</summary>
    static double[] RotBetween(double[] a, double[] b)
    {
        // Only a is normalized; b is expected to be unit already.
        double n = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
        double ax = a[0] / n, ay = a[1] / n, az = a[2] / n, bx = b[0], by = b[1], bz = b[2];
        // c x y z give the cross product a x b, and c alone the cosine between them.
        double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx, c = ax * bx + ay * by + az * bz;
        var R = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        // Returns identity whenever the cross product is shorter than 1e-9.
        if (Math.Sqrt(cx * cx + cy * cy + cz * cz) < 1e-9) return R;
        var K = new double[] { 0, -cz, cy, cz, 0, -cx, -cy, cx, 0 };
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
        {
            double k2 = 0; for (int l = 0; l < 3; l++) k2 += K[i * 3 + l] * K[l * 3 + j];
            // Rodrigues form R = I + K + K² / (1 + c), with K the cross-product matrix of a x b.
            R[i * 3 + j] += K[i * 3 + j] + k2 / (1 + c);
        }
        return R;
    }

    /// <summary>Product of two row-major 3x3 matrices.</summary>
    static double[] Mul3(double[] A, double[] B)
    { var o = new double[9]; for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) o[r * 3 + c] = A[r * 3] * B[c] + A[r * 3 + 1] * B[3 + c] + A[r * 3 + 2] * B[6 + c]; return o; }
    /// <summary>
    /// Row-major 3x3 matrix times a 3-vector.
    /// </summary>
    static double[] Apply3(double[] R, double[] p) => [R[0] * p[0] + R[1] * p[1] + R[2] * p[2], R[3] * p[0] + R[4] * p[1] + R[5] * p[2], R[6] * p[0] + R[7] * p[1] + R[8] * p[2]];

    /// <summary>Rotation that turns gravity, in body axes, onto -Z.</summary>
    public static double[] UpFromGravity(double[] g) => RotBetween(Arm(g), [0, 0, -1]);

    /// <summary>Gravity-level frame plus the rotations that produced it.</summary>
    sealed record GravState(LiveFrame Frame, double[] Up, double[] View, double RollRad);

    /// <summary>Gravity view for one frame; with the ray on, also the ray-rectified frame.</summary>
    GravState? Grav(LiveFrame f)
    {
        // A frame without gravity reuses the last reading; null comes back only until some reading
        // has been seen.
        var g = f.Gravity != null && f.Gravity.Length == 3 ? f.Gravity : _gLast;
        if (g == null) return null;
        _gLast = g;
        var up = UpFromGravity(g);
        // Without the ray, or without an image, the frame passes through unchanged and the roll
        // comes from the raw gravity.
        if (!RayOn || f.Image is not { } img) return new(f, up, up, Math.Atan2(g[0], g[1]));
        // Ray through the pixel midway between landmarks 11 and 12, the shoulders in Calibrate's
        // chest direction.
        var ray = RayRot((img[11][0] + img[12][0]) / 2 * _w, (img[11][1] + img[12][1]) / 2 * _h);
        var rayT = T3(ray);
        // The ray rotation is moved into body axes (A3 · ray · A3t) and then leveled by up.
        var view = Mul3(up, Mul3(Mul3(A3, ray), A3t));
        // Gravity seen from the rectified camera, so the roll is measured in the image the solver
        // will get.
        var ga = Apply3(rayT, g);
        _rayTLast = rayT;
        // Copy with a rectified image; world landmarks, visibility, blend and face matrix are
        // shared, not copied.
        var rec = new LiveFrame { T = f.T, Image = Rectify(img, rayT, true), Vis = f.Vis, World = f.World, Blend = f.Blend, FaceMatrix = f.FaceMatrix, Gravity = f.Gravity };
        // 2-D hand landmarks are rectified with their depth zeroed; world hand points pass
        // through.
        foreach ((string sd, (double[][] lm, double[][] wl)) in f.Hands) rec.Hands[sd] = (Rectify(lm, rayT, false), wl);
        return new(rec, up, view, Math.Atan2(ga[0], ga[1]));
    }

    /// <summary>Sets the registration from one frame's gravity view.</summary>
    void SetView(GravState gs)
    {
        // Tilt for this frame: the neutral part of the calibration tilt after the view.
        _tilt = Mul3(_neutral, gs.View);
        _camR = T3(gs.View);
        // Face tilt uses the gravity leveling only, without the ray rotation.
        _faceTilt = Mul3(_neutral, gs.Up);
        // Conjugated by A3 so the rotation acts in landmark axes, where the 3-D hand points live.
        _handRot = Mul3(A3t, Mul3(_o.NeutralHands ? _tilt : gs.View, A3));
        _gRollRad = gs.RollRad;
    }

    LiveFrame UseGravityOf(LiveFrame f)
    {
        // Returns the frame unchanged when gravity is off or no reading has arrived; otherwise
        // SetView runs as a side effect.
        GravState? gs = GravityOn ? Grav(f) : null;
        if (gs == null) return f;
        SetView(gs);
        return gs.Frame;
    }

    /// <summary>The face pose in the head's frame, fixed at calibration.</summary>
    double[]? _headOffset;

    /// <summary>Rotates the 3-D hand landmarks by the current hand rotation.</summary>
    VfVideo.Frame RotHands(VfVideo.Frame vf)
    {
        // No hand rotation until gravity has set a view.
        var R = _handRot;
        if (R == null || vf.Hands3d.Count == 0) return vf;
        // New frame sharing the image, world and 2-D hands; only the 3-D hands are rotated copies.
        var o = new VfVideo.Frame { T = vf.T, Image = vf.Image, Vis = vf.Vis, World = vf.World, Hands = vf.Hands };
        foreach ((string sd, double[][] p) in vf.Hands3d) o.Hands3d.Add((sd, p.Select(q => Apply3(R, q)).ToArray()));
        return o;
    }

    /// <summary>Camera vector for the solver: the calibrated camera, plus the view rotation when gravity sets one.</summary>
    double[] CamNow => _camR == null ? _cam : [.. _cam, .. _camR];

    /// <summary>The solver's inputs for the last live frame. For diagnosis tooling only.</summary>
    public Dictionary<int, double[]>? PriorLast { get; private set; }
    public BodyFit.LiveInput? InputLast { get; private set; }
    /// <summary>Solved variables. For diagnosis tooling only.</summary>
    public double[]? XHidden => _x;
    public double[]? XsHidden => _xs;

    /// <summary>
    /// Median; NaN on empty, and an even count averages the two middle values, so [1, 3, 5, 7]
    /// gives 4.
    /// </summary>
    static double Median(IEnumerable<double> v) { double[] s = [.. v.OrderBy(x => x)]; return s.Length == 0 ? double.NaN : s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2; }
    /// <summary>Weighted mean of the recent world landmarks, in body axes.</summary>
    Dictionary<int, double[]> Prior(LiveFrame f)
    {
        // World landmarks to body axes, then through the current tilt.
        var Wp = f.World.Select(p => Apply3(_tilt, Arm(p))).ToArray();
        // Back (Y) and up (Z) parts of the torso vector, the shoulder mean (11, 12) minus the hip
        // mean (23, 24).
        double tb = (Wp[11][1] + Wp[12][1] - Wp[23][1] - Wp[24][1]) / 2;
        double tu = (Wp[11][2] + Wp[12][2] - Wp[23][2] - Wp[24][2]) / 2;
        // With a split tilt the rest of the tilt is applied here, so the lean is measured in the
        // fully leveled frame.
        if (_neutralAfter is { } na) { var b = Apply3(na, [(Wp[11][0] + Wp[12][0] - Wp[23][0] - Wp[24][0]) / 2, tb, tu]); tb = b[1]; tu = b[2]; }
        // Torso lean, atan2(back, up); an upright torso (0, 0, 1) gives 0. UpperDeltas subtracts
        // it from the chest angle.
        _priorTorsoBack = Math.Atan2(tb, tu);
        _worldHist.Insert(0, Wp);
        // Insert then trim keeps the history at most as long as PriorWeights.
        if (_worldHist.Count > _o.PriorWeights.Length) _worldHist.RemoveAt(_worldHist.Count - 1);
        var wNow = new Dictionary<int, double[]>(33);
        double tot = 0;
        // Sums only the weights in use, so early frames renormalize: weights [0.5, 0.3, 0.2] with
        // two frames give tot 0.8 and the newest frame 0.625.
        for (int wi = 0; wi < _worldHist.Count; wi++) tot += _o.PriorWeights[wi];
        // Expects 33 body landmarks per frame.
        for (int q = 0; q < 33; q++)
        {
            var o = new double[3];
            for (int wi = 0; wi < _worldHist.Count; wi++) for (int j = 0; j < 3; j++) o[j] += _o.PriorWeights[wi] * _worldHist[wi][q][j] / tot;
            wNow[q] = o;
        }
        return wNow;
    }

    double[]? _faceTilt; // rotation applied to the face matrix

    /// <summary>Face pose as a row-major rotation in body axes, from the module's column-major matrix.</summary>
    double[] FaceRot(double[] M)
    {
        // Each of the three index-j triples (M[j], M[4 + j], M[8 + j]) is divided by its length,
        // stripping any scale from the 4x4 input.
        var C = new double[9]; // column-major in
        for (int j = 0; j < 3; j++) { double n = Math.Sqrt(M[j] * M[j] + M[4 + j] * M[4 + j] + M[8 + j] * M[8 + j]); for (int i = 0; i < 3; i++) C[i * 3 + j] = M[i * 4 + j] / n; }
        // F equals A3t and E equals A3, so F · C · E carries the rotation into body axes before
        // the tilt.
        var F = new double[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 };
        var E = new double[] { 1, 0, 0, 0, 0, 1, 0, -1, 0 };
        return Mul3(_faceTilt ?? _tilt, Mul3(Mul3(F, C), E));
    }
    /// <summary>
    /// Transpose of a row-major 3x3, which is also the inverse of a rotation.
    /// </summary>
    static double[] T3(double[] A) => [A[0], A[3], A[6], A[1], A[4], A[7], A[2], A[5], A[8]];

    /// <summary>Mean of rotations: the averaged matrix, re-orthonormalized.</summary>
    static double[] MeanRot(List<double[]> rs)
    {
        // Entry-wise average of the rotations.
        var C = new double[9];
        foreach (var R in rs) for (int i = 0; i < 9; i++) C[i] += R[i] / rs.Count;
        var x = new double[] { C[0], C[3], C[6] }; var y = new double[] { C[1], C[4], C[7] };
        double n = Math.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]); x = [x[0] / n, x[1] / n, x[2] / n];
        // Gram-Schmidt: the second column loses its component along the first, then the third is
        // their cross product.
        double d = x[0] * y[0] + x[1] * y[1] + x[2] * y[2]; y = [y[0] - d * x[0], y[1] - d * x[1], y[2] - d * x[2]];
        n = Math.Sqrt(y[0] * y[0] + y[1] * y[1] + y[2] * y[2]); y = [y[0] / n, y[1] / n, y[2] / n];
        var z = new double[] { x[1] * y[2] - x[2] * y[1], x[2] * y[0] - x[0] * y[2], x[0] * y[1] - x[1] * y[0] };
        return [x[0], y[0], z[0], x[1], y[1], z[1], x[2], y[2], z[2]];
    }

    /// <summary>Up-tilt of a face rotation, radians.</summary>
    static double FaceUp(double[] r) => Math.Atan2(-r[7], r[4]);

    /// <summary>Detection frame with stray hands dropped: a hand too far from its wrist, or folded back toward the elbow.</summary>
    VfVideo.Frame Clean(LiveFrame f)
    {
        // Converts the frame, then removes hands in pixel space; nothing changes without an image
        // or hands.
        VfVideo.Frame vf = f.ToVf();
        if (vf.Image == null || vf.Hands.Count == 0) return vf;
        double[][] I = vf.Image; double w = _w, h = _h;
        var drop = new List<string>();
        foreach ((string sd, double[][] H) in vf.Hands)
        {
            // Body wrist for the side: 15 for L, 16 for R.
            double[] wr = I[sd == "L" ? 15 : 16];
            // Hand point 0 farther from the body wrist than StrayHandPct of body height is
            // dropped; with Hpx 800 and 10 % the limit is 80 px.
            if (Math.Sqrt(Math.Pow((H[0][0] - wr[0]) * w, 2) + Math.Pow((H[0][1] - wr[1]) * h, 2)) > _o.StrayHandPct / 100 * Hpx) { drop.Add(sd); continue; }
            if (_o.StrayHandElbow > 0)
            {
                double[] el = I[sd == "L" ? 13 : 14];
                // dwf is wrist to elbow, dhf is hand point 9 to elbow, all in pixels.
                double dwf = Math.Sqrt(Math.Pow((wr[0] - el[0]) * w, 2) + Math.Pow((wr[1] - el[1]) * h, 2));
                double dhf = Math.Sqrt(Math.Pow((H[9][0] - el[0]) * w, 2) + Math.Pow((H[9][1] - el[1]) * h, 2));
                double dx = (H[9][0] - H[0][0]) * w, dy = (H[9][1] - H[0][1]) * h, wx = (wr[0] - el[0]) * w, wy = (wr[1] - el[1]) * h;
                double nh = Math.Sqrt(dx * dx + dy * dy);
                // Folded when the wrist-to-point-9 direction and the elbow-to-wrist direction are
                // more than 120 degrees apart (cosine under -0.5).
                bool toward = nh > 1e-9 && dwf > 1e-9 && (dx * wx + dy * wy) / (nh * dwf) < Math.Cos(2 * Math.PI / 3);
                // Dropped only when both hold: point 9 closer to the elbow than StrayHandElbow
                // forearm lengths, and folded back.
                if (dhf < _o.StrayHandElbow * dwf && toward) drop.Add(sd);
            }
        }
        // The side is removed from both the 2-D and the 3-D hand lists so the solver and shape
        // matcher agree.
        if (drop.Count > 0) { vf.Hands.RemoveAll(x => drop.Contains(x.Item1)); vf.Hands3d.RemoveAll(x => drop.Contains(x.Item1)); }
        return vf;
    }

    /// <summary>Sets tilt, gravity use, scale and camera from the calibration frames, and seeds the pose.</summary>
    void Calibrate()
    {
        // Rest pose at all-zero variables, used to turn pixel measures into rig units.
        var rest = _bf.LivePoints(new double[_bf.VarCount]);
        // Rest shoulder width along x and the ear-to-shoulder offset along z (points 7, 8 against
        // 11, 12).
        double bonePx = Math.Abs(rest[11][0] - rest[12][0]);
        double depthPx = (rest[7][2] + rest[8][2]) / 2 - (rest[11][2] + rest[12][2]) / 2;
        double W = _w, H = _h;
        double ImDist(double[] a, double[] b) => Math.Sqrt(Math.Pow((a[0] - b[0]) * W, 2) + Math.Pow((a[1] - b[1]) * H, 2));
        double shoulders = Median(_calib.Select(f => ImDist(f.Image![11], f.Image![12])));
        double earsToShoulders = Median(_calib.Select(f => ImDist(Mid(f.Image![7], f.Image![8]), Mid(f.Image![11], f.Image![12]))));
        // Average of two pixel-per-unit ratios; shoulders 200 px over 0.4 and ears 100 px over 0.2
        // both give 500, so s0 = 500.
        double s0 = 0.5 * (shoulders / bonePx + earsToShoulders / depthPx);
        // Gravity is used only when every calibration frame carries a three-value reading.
        GravityOn = _o.UseGravity && _calib.Count > 0 && _calib.All(f => f.Gravity is { Length: 3 });
        List<GravState>? calG = null;
        // The ray needs gravity and four intrinsics.
        RayOn = GravityOn && _o.UseRay && _o.Intrinsics is { Length: 4 };
        if (GravityOn)
        {
            CalibRollDeg = Median(_calib.Select(f => GravityAngles(f.Gravity!).RollDeg));
            CalibPitchDeg = Median(_calib.Select(f => GravityAngles(f.Gravity!).PitchDeg));
            // _gLast is cleared so no calibration frame borrows a reading from before, then every
            // frame is swapped for its rectified copy.
            _gLast = null; calG = _calib.Select(Grav).ToList()!;
            for (int i = 0; i < _calib.Count; i++) _calib[i] = calG[i]!.Frame;
        }
        // Chest direction (shoulders minus hips) per frame, normalized.
        List<double[]> chestViews = [.. _calib.Select((f, ci) => { double[]? u = calG?[ci].View; var Wl = f.World.Select(p => u == null ? Arm(p) : Apply3(u, Arm(p))).ToArray(); double[] s = [(Wl[11][0] + Wl[12][0] - Wl[23][0] - Wl[24][0]) / 2, (Wl[11][1] + Wl[12][1] - Wl[23][1] - Wl[24][1]) / 2, (Wl[11][2] + Wl[12][2] - Wl[23][2] - Wl[24][2]) / 2]; double sm = Math.Sqrt(s[0] * s[0] + s[1] * s[1] + s[2] * s[2]); return new[] { s[0] / sm, s[1] / sm, s[2] / sm }; })];
        // Per-axis median of the unit chest directions; it is not renormalized, so TiltDeg divides
        // by its length.
        var med = new[] { Median(chestViews.Select(u => u[0])), Median(chestViews.Select(u => u[1])), Median(chestViews.Select(u => u[2])) };
        // Tilt turns the median chest direction onto +Z, or stays identity without UseTilt.
        _tilt = _o.UseTilt ? RotBetween(med, [0, 0, 1]) : [1, 0, 0, 0, 1, 0, 0, 0, 1];
        TiltDeg = Math.Acos(Math.Clamp(med[2] / Math.Sqrt(med[0] * med[0] + med[1] * med[1] + med[2] * med[2]), -1, 1)) * 180 / Math.PI;
        // One middle frame, or five spread frames when asked for.
        List<int> picks = (!_prepUsed && !_o.CalibMedian) || _calib.Count < 5
            ? [_calib.Count / 2]
            : [.. new[] { 0.2, 0.35, 0.5, 0.65, 0.8 }.Select(q => (int)Math.Round(q * (_calib.Count - 1))).Distinct()];
        // The tilt is split only with gravity, NeutralAfter, UpperWorld and ChestLevel all on.
        if (GravityOn && _o.NeutralAfter && _o.UpperWorld && _o.ChestLevel)
        {
            double fr = Math.Clamp(_o.NeutralAfterFrac, 0, 1);
            // fr of 1, or no tilt, leaves the whole tilt for after the solve and _neutral as it
            // was.
            if (fr >= 1 || !_o.UseTilt) _neutralAfter = _tilt;
            else
            {
                double mn = Math.Sqrt(med[0] * med[0] + med[1] * med[1] + med[2] * med[2]);
                double[] un = [med[0] / mn, med[1] / mn, med[2] / mn];
                double th = Math.Acos(Math.Clamp(un[2], -1, 1));
                // The fraction fr of the tilt is left for after the solve.
                double[] mid = th < 1e-9 ? [0, 0, 1] : [.. Enumerable.Range(0, 3).Select(i => (Math.Sin(fr * th) * un[i] + Math.Sin((1 - fr) * th) * (i == 2 ? 1 : 0)) / Math.Sin(th))];
                _neutral = RotBetween(med, mid);
                _neutralAfter = RotBetween(mid, [0, 0, 1]);
            }
        }
        else if (GravityOn) _neutral = _tilt;
        double cx = W / 2;
        // Rest shoulder depth; with Scale it sets the camera's vertical offset.
        double restZ = (rest[11][2] + rest[12][2]) / 2;
        var rootR = _bf.VarSlice("root_r");
        // Calibration also solves root rotation, unlike live frames.
        int[] vars = [.. _free, .. Enumerable.Range(rootR.Item1, 3)];
        double hpx0 = Hpx;
        var fits = new List<(int I, double[] X, double S, double[] Sh)>();
        // Picks come from 11 frames as indices 2, 4, 5, 6, 8: Math.Round rounds 3.5 to 4 and 6.5
        // to 6.
        foreach (int ci in picks)
        {
            LiveFrame cf = _calib[ci];
            // Each pick is fitted in its own gravity view.
            if (GravityOn) SetView(calG![ci]);
            // Cleared so Prior sees only this frame, and Hpx reset so Input gets the same value
            // for every pick.
            _worldHist.Clear();
            Hpx = hpx0;
            var inp = Input(cf, null);
            double[] sh = Mid(cf.Image![11], cf.Image[12]);
            var seed = new double[_bf.VarCount];
            // Root x seeded from the shoulder midpoint's offset from the image centre, in rig
            // units.
            seed[_groups["root_t"].S] = (sh[0] * W - cx) / s0;
            // Body height in pixels: s0 times rest height (point 0 minus the mean of 27 and 28,
            // along z) times 1.12.
            Hpx = s0 * (rest[0][2] - (rest[27][2] + rest[28][2]) / 2) * 1.12;
            inp.Hpx = Hpx;
            (double[] xs, double sc, _) = _bf.LiveSolveScaled(inp, seed, s0, cx, sh[1] * H, restZ, vars, 80, _camR);
            fits.Add((ci, xs, sc, sh));
        }
        // One full scale per pick, kept for diagnosis.
        CalibScales = [.. fits.Select(v => s0 * v.S)];
        // The fit with the middle scale; with five fits the third, with an even count the upper of
        // the two middle ones.
        var best = fits.OrderBy(v => v.S).ElementAt(fits.Count / 2);
        // Views were applied in pick order, so only a best that is not the last pick needs its
        // view restored.
        if (GravityOn && best.I != fits[^1].I) SetView(calG![best.I]);
        Scale = s0 * best.S;
        // Camera is [scale, centre x, shoulder pixel y + scale · rest shoulder depth].
        _cam = [Scale, cx, best.Sh[1] * H + Scale * restZ];
        Hpx = Scale * (rest[0][2] - (rest[27][2] + rest[28][2]) / 2) * 1.12;
        _bf.LiveWrapHands(best.X);
        _x = best.X;
        // A clone, so later solves never change the pose RestartSolve returns to.
        _xCalib = (double[])best.X.Clone(); _xs = null;
        _worldHist.Clear();
        _chestFix = null;
        _chestAng.Clear();
        ChestFixDeg = double.NaN;
        _headAng.Clear();
    }

    /// <summary>
    /// Solution that seeded the latest live solve.
    /// </summary>
    public double[] XPrevLast = [];

    BodyFit.LiveInput Input(LiveFrame f, VfVideo.Frame? vf)
    {
        // Prior runs here, so every Input call advances the world history; Step calls Input once
        // per solved frame.
        var inp = new BodyFit.LiveInput { Frame = RotHands(vf ?? f.ToVf()), Prior = Prior(f), Hpx = Hpx, ObsKeep = _obsKeep, HandPriorWristGap = 0.08,
            ArmFront = _o.ArmOrder && _armW > 0 ? _armFront : 0, ArmArmCm = _o.ArmOrder ? _armW * _o.ArmArmCm : double.NaN,
            HandOnArm = _o.HandOnArm && _armW > 0 && (_handOn[0] || _handOn[1]) ? (bool[])_handOn.Clone() : null, HandOnSigma = _o.HandOnSigma / Math.Max(_armW, 1e-3),
            ArmPriorX = _o.CrossPose && _o.CrossMode == 2 && _crossW > 0 ? CrossX() : null, ArmPriorW = _crossW, ArmPriorSigma = _o.CrossSigma };
        // Head target is the face rotation times the calibrated offset; none before the offset
        // exists.
        inp.HeadTarget = _o.UseFace && f.FaceMatrix is { } fm && _headOffset is { } hoff ? Mul3(FaceRot(fm), hoff) : null;
        inp.HeadSigma = _o.HeadSigma;
        inp.HeadLimit = _o.HeadLimitDeg * Math.PI / 180;
        inp.HeadLimitSigma = _o.HeadLimitSigmaDeg * Math.PI / 180;
        inp.ArmBehind = _o.ArmBehindCm / 100;
        inp.HeadPitchFull = _o.HeadPitchFull;
        // The pitch margin only applies when there is no face matrix.
        inp.HeadPitchMargin = f.FaceMatrix != null ? double.NaN : _o.HeadPitchMarginDeg * Math.PI / 180;
        inp.ShoulderFreeze = _o.ShoulderFreeze;
        inp.ArmPriorBoost = _o.ArmPriorBoost;
        return inp;
    }

    /// <summary>Distance between two 2-D segments; 0 when they cross.</summary>
    static double Seg2(double[] a0, double[] a1, double[] b0, double[] b1)
    {
        // Cr is the signed area of o, a, b; Pd is the distance from p to segment a-b, clamped to
        // the segment.
        static double Cr(double[] o, double[] a, double[] b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
        static double Pd(double[] p, double[] a, double[] b) { double dx = b[0] - a[0], dy = b[1] - a[1], n = dx * dx + dy * dy, t = n < 1e-12 ? 0 : Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / n, 0, 1); return Math.Sqrt(Math.Pow(a[0] + dx * t - p[0], 2) + Math.Pow(a[1] + dy * t - p[1], 2)); }
        // A proper crossing puts each segment's ends on opposite sides of the other; otherwise the
        // closest end-to-segment distance decides.
        if (Cr(a0, a1, b0) * Cr(a0, a1, b1) < 0 && Cr(b0, b1, a0) * Cr(b0, b1, a1) < 0) return 0;
        return Math.Min(Math.Min(Pd(a0, b0, b1), Pd(a1, b0, b1)), Math.Min(Pd(b0, a0, a1), Pd(b1, a0, a1)));
    }

    /// <summary>Image-space checks in pixels: hands touching, forearms overlapping, a hand on the other arm, and the cross pose.</summary>
    void TwoD(LiveFrame f, VfVideo.Frame vf, LiveOutput o)
    {
        static double Dist(double[] q, double[] r) => Math.Sqrt((q[0] - r[0]) * (q[0] - r[0]) + (q[1] - r[1]) * (q[1] - r[1]));
        static double Pd(double[] p, double[] a, double[] b) { double dx = b[0] - a[0], dy = b[1] - a[1], n = dx * dx + dy * dy, t = n < 1e-12 ? 0 : Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / n, 0, 1); return Math.Sqrt(Math.Pow(a[0] + dx * t - p[0], 2) + Math.Pow(a[1] + dy * t - p[1], 2)); }
        double[][] img = f.Image!;
        double W = _w, H = _h;
        // With gravity on, body points are turned by the gravity roll about the image centre; at
        // 90° an offset (x, y) becomes (-y, x).
        double gc = GravityOn ? Math.Cos(_gRollRad) : 1, gs = GravityOn ? Math.Sin(_gRollRad) : 0;
        // Body landmark in pixels; with gravity on, turned by the gravity roll about the image centre.
        double[] Px(int i)
        {
            if (!GravityOn) return [img[i][0] * W, img[i][1] * H];
            double x = img[i][0] * W - W / 2, y = img[i][1] * H - H / 2;
            return [W / 2 + gc * x - gs * y, H / 2 + gs * x + gc * y];
        }
        // Hand landmarks go to pixels without the roll.
        double[] Hp(double[] p) => [p[0] * W, p[1] * H];
        double[] Palm(double[][]? hand, int wrist) => hand == null ? Px(wrist) : [hand[9][0] * W, hand[9][1] * H];
        // Steepness of a forearm, |dy| over |dx| floored at 1 px; dx 100, dy 20 gives 0.2.
        double Slope(int e, int wr) { double[] a = Px(wr), b = Px(e); return Math.Abs(a[1] - b[1]) / Math.Max(Math.Abs(a[0] - b[0]), 1); }
        // A missing side gives the tuple default, whose hand array is null.
        double[][]? hl = vf.Hands.FirstOrDefault(x => x.Item1 == "L").Item2;
        double[][]? hr = vf.Hands.FirstOrDefault(x => x.Item1 == "R").Item2;
        double close = double.PositiveInfinity;
        if (hl != null && hr != null)
        {
            // Mean distance from point 0 to point 9 over both hands, used as the unit.
            double palm = (Dist(Hp(hl[9]), Hp(hl[0])) + Dist(Hp(hr[9]), Hp(hr[0]))) / 2;
            // The larger of the point-8 and point-4 gaps in palm units; palm 50 px with gaps 30
            // and 60 gives 1.2. Without both hands close stays infinite.
            close = Math.Max(Dist(Hp(hl[8]), Hp(hr[8])), Dist(Hp(hl[4]), Hp(hr[4]))) / Math.Max(palm, 1e-9);
            o.TouchImg = new Dictionary<string, double[][]> { ["L"] = [.. hl.Select(Hp)], ["R"] = [.. hr.Select(Hp)] };
        }
        if (_o.Touch)
        {
            if (!_touchOn)
            {
                // Latching needs TouchEnter frames in a row closer than TouchOn, and releasing
                // needs TouchExit frames in a row farther than TouchOff.
                _touchIn = close < _o.TouchOn ? _touchIn + 1 : 0;
                if (_touchIn >= _o.TouchEnter) { _touchOn = true; _touchOut = 0; }
            }
            else
            {
                _touchOut = close > _o.TouchOff ? _touchOut + 1 : 0;
                if (_touchOut >= _o.TouchExit) { _touchOn = false; _touchIn = 0; }
            }
            // Weight moves 1 / TouchRamp per frame within [0, 1]; a ramp of 5 takes five frames
            // from off to full.
            _touchW = Math.Clamp(_touchW + (_touchOn ? 1.0 : -1.0) / _o.TouchRamp, 0, 1);
            if (_touchW <= 0) _touchCorr = null;
        }
        // With TouchClose the weight also fades across the band: TouchOn 0.5, TouchOff 1.5 and
        // close 1 halve it.
        o.TouchW = _o.TouchClose && !double.IsInfinity(close) ? _touchW * Math.Clamp((_o.TouchOff - close) / (_o.TouchOff - _o.TouchOn), 0, 1) : _touchW;
        // A tiny positive weight keeps UpperDeltas running the touch path while the ramp is still
        // above zero.
        if (o.TouchW <= 0 && _touchW > 0) o.TouchW = 1e-6;
        // Forearm segments 13-15 and 14-16 closer than 5 % of body height count as overlapping.
        bool overlap = Seg2(Px(13), Px(15), Px(14), Px(16)) < 0.05 * Hpx;
        if (overlap)
        {
            // A new sum starts only when an overlap begins after the pad ran out; a short break
            // keeps the old sum.
            if (!_armOn && _armPad <= 0) _armSum = 0;
            // Right forearm depth minus left, from landmark z; a sum of zero counts as 1.
            _armSum += (img[14][2] + img[16][2]) / 2 - (img[13][2] + img[15][2]) / 2;
            _armFront = _armSum >= 0 ? 1 : -1;
            _armPad = _o.ArmOrderPad;
        }
        else if (_armPad > 0) _armPad--;
        else _armFront = 0;
        _armOn = overlap;
        o.ArmFront = _armFront;
        o.ArmOverlap = overlap;
        // Shoulder width in pixels, the unit for hand-on-arm distances.
        double shW = Dist(Px(11), Px(12));
        bool front = _armFront != 0;
        // Left palm (point 9, or wrist 15 without a hand) on the right upper arm 12-14; only
        // counts while the arms have an order.
        _handOn[0] = front && Pd(Palm(hl, 15), Px(12), Px(14)) < _o.HandOnArmPx * shW;
        _handOn[1] = front && Pd(Palm(hr, 16), Px(11), Px(13)) < _o.HandOnArmPx * shW;
        o.HandOn = (bool[])_handOn.Clone();
        if (_o.ArmOrder || (_o.CrossPose && _o.CrossTemplate != null))
        {
            double k = Dist(Px(11), Px(12));
            // Longer wrist-to-opposite-elbow distance in shoulder widths.
            double reach = Math.Max(Dist(Px(15), Px(14)), Dist(Px(16), Px(13))) / Math.Max(k, 1e-9);
            // Wrists below the shoulders in shoulder widths; image y grows downward.
            double drop = ((Px(15)[1] + Px(16)[1]) / 2 - (Px(11)[1] + Px(12)[1]) / 2) / Math.Max(k, 1e-9);
            double slope = Math.Max(Slope(13, 15), Slope(14, 16));
            bool crossed = _armFront != 0;
            if (!_crossOn)
            {
                // The cross latches after CrossEnter frames in a row meeting every On limit, and
                // drops after CrossExit frames in a row failing any Off limit.
                _crossIn = crossed && reach <= _o.CrossWrist && drop >= _o.CrossDrop && slope <= _o.CrossSlope ? _crossIn + 1 : 0;
                if (_crossIn >= _o.CrossEnter) { _crossOn = true; _crossOut = 0; }
            }
            else
            {
                _crossOut = !crossed || reach > _o.CrossWristOff || drop < _o.CrossDropOff || slope > _o.CrossSlopeOff ? _crossOut + 1 : 0;
                if (_crossOut >= _o.CrossExit) { _crossOn = false; _crossIn = 0; }
            }
            _crossW = Math.Clamp(_crossW + (_crossOn ? 1.0 : -1.0) / _o.CrossRamp, 0, 1);
            // The arm-order weight follows the cross ramp; without ArmOrder or a cross template
            // both keep their values.
            _armW = _crossW;
        }
        o.CrossW = _o.CrossPose ? _crossW : 0;
        o.ArmW = _armW;
    }

    /// <summary>
    /// Collects every posed frame until EndPrepCalib, whatever CalibSeconds is, and makes Calibrate
    /// fit five spread frames.
    /// </summary>
    public void BeginPrepCalib()
    {
        _prepCalib = true;
        _prepUsed = true;
    }

    public void EndPrepCalib() => _prepCalib = false;

    /// <summary>Takes one frame: collects it for calibration, or solves, smooths and reports the pose.</summary>
    public LiveOutput Step(LiveFrame f)
    {
        var total = Stopwatch.StartNew();
        // First frame uses 1 / fps; later gaps are floored at 1 ms so repeated or backward
        // timestamps never give zero or negative steps.
        double dt = double.IsNaN(_lastT) ? 1 / _fps : Math.Max(0.001, f.T - _lastT);
        _lastT = f.T;
        var o = new LiveOutput { T = f.T };
        // Landmark 0 outside [0, 1] counts as lost; NaN fails the range test and counts as out.
        bool noseOut = _o.LostNoseOut && f.HasPose && f.Image![0] is var nose && !(nose[0] >= 0 && nose[0] <= 1 && nose[1] >= 0 && nose[1] <= 1);
        if (f.HasPose && !noseOut && (f.Blend is not null || f.FaceMatrix != null)) _faceEver = true;
        // Lost frames return before calibration collection, so they never join _calib.
        if (!f.HasPose || noseOut)
        {
            o.Lost = true;
            o.LostWhy = f.HasPose ? "nose" : "pose";
            HoldShown(o);
            // A return gate is armed only after a solve and when a wait or face is required.
            if (_solvedOnce && (_o.ReturnWaitSeconds > 0 || _o.ReturnNeedFace)) _returning = true;
            _seenSince = double.NaN;
            _faceSinceLost = false;
            _lastSolved = false;
            _restartDone = false;
            o.Ms["total"] = total.Elapsed.TotalMilliseconds;
            return _last = o;
        }
        // Hand sides are relabeled before anything reads f.Hands.
        f = LiveHandSide.Relabeled(f, _w, _h);
        if (double.IsNaN(_t0)) _t0 = f.T;
        // Prep ended with nothing collected: fall back to a time window starting now.
        if (_prepCalib == false && _calib.Count == 0) { _prepCalib = null; _t0 = f.T; }
        // With CalibSeconds 2 and _t0 10.0, frames up to just under 12.0 are collected; the face
        // tracker steps on them too.
        if (_cam.Length == 0 && (_prepCalib ?? (f.T - _t0 < _o.CalibSeconds - 1e-9)))
        {
            _calib.Add(f);
            o.Calib = true;
            Face.Step(f.Blend, dt, f.T);
            o.Ms["total"] = total.Elapsed.TotalMilliseconds;
            return o;
        }
        // The first frame past the window calibrates and is then solved like any other.
        if (_cam.Length == 0)
        {
            var cal = Stopwatch.StartNew();
            Calibrate();
            o.Ms["calib"] = cal.Elapsed.TotalMilliseconds;
        }
        // Restarts once per loss; while a required face is missing the output stays lost and the
        // restart waits.
        if (_returning && _o.ReturnRestart && !_restartDone)
        {
            if (f.Blend is not null || f.FaceMatrix != null) _faceSinceLost = true;
            if (_o.ReturnNeedFace && _faceEver && !_faceSinceLost)
            {
                o.Lost = true;
                o.LostWhy = "face";
                HoldShown(o);
                o.Ms["total"] = total.Elapsed.TotalMilliseconds;
                return _last = o;
            }
            RestartSolve();
        }
        var sw = Stopwatch.StartNew();
        // Hold state is set before the solve and before gravity rectifies the image.
        HoldOutStep(f, o);
        // Sets this frame's tilt, camera view and hand rotation, which CamNow, Input and the
        // solves read.
        f = UseGravityOf(f);
        double[] cam = _camFrame = CamNow;
        VfVideo.Frame vf = Clean(f);
        // Must run before Input, which reads the arm order, hand-on flags and cross weight it
        // updates.
        TwoD(f, vf, o);
        var inp = InputLast = Input(f, vf);
        PriorLast = inp.Prior;
        o.Ms["prior"] = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        double[] xPrev = _x!;
        XPrevLast = xPrev;
        double[] xr;
        // World-direct solving skips holds, the hand flip and the head reset.
        if (_o.WorldDirect) xr = _bf.LiveSolveWorldDirect(inp, xPrev, cam, _boneVars, _rootT);
        else
        {
            (int[] vars, double[] seed) = HoldApply(inp, xPrev, o);
            // The previous solution is passed as a smoothness reference only when the last frame
            // was solved and was not a calibration frame.
            xr = _bf.LiveSolve(inp, seed, _lastSolved && _last is { Calib: false } ? seed : null, cam, vars, _o.Iters, _o.WSmooth, double.NaN, _o.LmRelTol).Item1;
            _bf.LiveWrapHands(xr);
            if (_o.HandFlip) xr = HandFlipCheck(inp, xr, cam, o);
            if (!double.IsNaN(_o.HeadLimitDeg)) xr = HeadResetCheck(inp, xr, cam, o);
        }
        _x = xr;
        o.XRaw = xr;
        // Face-to-head offset: averaged over the first CalibSeconds of frames with a face, head at rest.
        if (_o.UseFace && _headOffset == null && f.FaceMatrix is { } fm)
        {
            if (double.IsNaN(_headT0)) _headT0 = f.T;
            var z = (double[])xr.Clone();
            var (hs, hn) = _groups["head"];
            for (int k = 0; k < hn; k++) z[hs + k] = 0;
            // Head bone world rotation with the head variables zeroed; the upper 3x3 is read from
            // a four-wide matrix.
            double[] hw = _bf.LiveBoneWorld(z, "Head");
            _calF.Add(FaceRot(fm));
            _calH.Add([hw[0], hw[1], hw[2], hw[4], hw[5], hw[6], hw[8], hw[9], hw[10]]);
            if (f.T - _headT0 >= _o.CalibSeconds - 1e-9)
            {
                // offset = mean(face)ᵀ · mean(head), so FaceRot(face) · offset reproduces the rest
                // head when the face matches calibration.
                _headOffset = Mul3(T3(MeanRot(_calF)), MeanRot(_calH));
                if (NeutralAfterOn) _faceUp0 = Median(_calF.Select(FaceUp));
            }
        }
        _faceUpNow = NeutralAfterOn && f.FaceMatrix is { } fn ? FaceUp(FaceRot(fn)) : double.NaN;
        o.Ms["body"] = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        double[] xs = (double[])xr.Clone();
        // Groups are filtered in _groups order, rotation groups as three-value rotations.
        if (_o.Smooth)
            foreach ((string k, (int s, int n)) in _groups)
            {
                if (_eRot.TryGetValue(k, out var er)) Array.Copy(er.Filter([xr[s], xr[s + 1], xr[s + 2]], dt), 0, xs, s, 3);
                else { var el = _eLin[k]; for (int j = 0; j < n; j++) xs[s + j] = el[j].Filter(xr[s + j], dt); }
            }
        o.Ms["smooth"] = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        IEnumerable<int> Vars(string g) => Enumerable.Range(_groups[g].S, _groups[g].N);
        // Surface gap per arm before pushing; a NaN gap compares false and never triggers a push.
        o.GapBeforePush = _bf.LiveSurfaceGapCm(xs);
        // With an arm order, both arms are pushed in one solve so their order is kept.
        if (!double.IsNaN(_o.PushOutCm) && !_o.WorldDirect && _o.ArmOrder && _armW > 0 && (o.GapBeforePush[0] < _o.PushOutCm || o.GapBeforePush[1] < _o.PushOutCm))
        {
            int[] arms = [.. new[] { "ua_L", "el_L", "hand_L", "ua_R", "el_R", "hand_R" }.SelectMany(Vars).Except(_heldVars)];
            // 20 iterations, seeded and smoothed toward the filtered pose, held variables left
            // alone.
            xs = _bf.LiveSolve(inp, xs, xs, cam, arms, 20, 1, _o.PushMarginCm, _o.LmRelTol).Item1;
            o.Pushed[0] = o.GapBeforePush[0] < _o.PushOutCm;
            o.Pushed[1] = o.GapBeforePush[1] < _o.PushOutCm;
        }
        else if (!double.IsNaN(_o.PushOutCm) && !_o.WorldDirect)
            for (int sd = 0; sd < 2; sd++)
            {
                if (!(o.GapBeforePush[sd] < _o.PushOutCm)) continue;
                string t = sd == 0 ? "L" : "R";
                // Without an order, each close arm is pushed alone; a fully held side has no
                // variables left and is skipped.
                int[] pv = [.. new[] { "ua_" + t, "el_" + t, "hand_" + t }.SelectMany(Vars).Except(_heldVars)];
                if (pv.Length == 0) continue;
                xs = _bf.LiveSolve(inp, xs, xs, cam, pv, 20, 1, _o.PushMarginCm, _o.LmRelTol).Item1;
                o.Pushed[sd] = true;
            }
        o.Gap = _bf.LiveSurfaceGapCm(xs);
        o.Ms["push"] = sw.Elapsed.TotalMilliseconds;
        _xs = xs;
        o.X = xs;
        sw.Restart();
        // Nearest vocabulary shape to the 3-D hand, or null when that side is missing.
        string? HandRaw(string sd) => vf.Hands3d.FirstOrDefault(x => x.Item1 == sd).Item2 is { } h3 ? _match.Nearest(sd, h3).Item1 : null;
        o.HandRawL = HandRaw("L");
        o.HandRawR = HandRaw("R");
        // While the arms are ordered and exactly one hand is missing, the visible shape is copied
        // to the hidden one.
        if (_o.ArmOrder && _armW > 0 && (o.HandRawL == null) != (o.HandRawR == null))
        {
            o.HandRawL ??= o.HandRawR;
            o.HandRawR ??= o.HandRawL;
            o.HiddenShape = true;
        }
        _hl.Step(o.HandRawL, dt);
        _hr.Step(o.HandRawR, dt);
        o.HandL = _hl.Current;
        o.HandR = _hr.Current;
        o.Ms["hands"] = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        o.FaceFound = f.Blend is not null;
        (o.FaceRaw, o.Face) = Face.Step(f.Blend, dt, f.T);
        o.Ms["face"] = sw.Elapsed.TotalMilliseconds;
        o.Ms["total"] = total.Elapsed.TotalMilliseconds;
        // Raw and smoothed diagnostics side by side.
        o.Res2dRaw = _bf.Live2dPct(xr, cam);
        o.Res2d = _bf.Live2dPct(xs, cam);
        o.GapRaw = _bf.LiveSurfaceGapCm(xr);
        o.ArmArmRaw = _bf.LiveArmArmCm(xr);
        o.ArmArm = _bf.LiveArmArmCm(xs);
        o.PtsRaw = _bf.LivePointsRoot(xr);
        o.Pts = _bf.LivePointsRoot(xs);
        int hd = _groups["head"].S;
        o.HeadRot = _bf.LiveHeadInRoot(xs);
        o.Joints = _bf.LiveJointsRoot(xs);
        // Length of the three head variables, in degrees.
        o.HeadDeg = Math.Sqrt(xs[hd] * xs[hd] + xs[hd + 1] * xs[hd + 1] + xs[hd + 2] * xs[hd + 2]) * 180 / Math.PI;
        _solvedOnce = true;
        _lastSolved = true;
        // May still turn this output into a lost, held one.
        ReturnGate(f, o);
        return _last = o;
    }

    /// <summary>Back to the calibrated pose with fresh filters and holds.</summary>
    void RestartSolve()
    {
        // Marks the restart done so a waiting return does not restart every frame.
        _restartDone = true;
        RestartCount++;
        if (_xCalib is { } xc) _x = (double[])xc.Clone();
        _xs = null;
        foreach (var e in _eRot.Values) e.Reset();
        foreach (var es in _eLin.Values) foreach (var e in es) e.Reset();
        _worldHist.Clear();
        // Calibration, face offset and tilt stay; only the pose, filters, history, holds and chest
        // fix start over.
        _hold[0] = _hold[1] = _holdUa[0] = _holdUa[1] = _full[0] = _full[1] = false;
        _chestFix = null;
        _chestAng.Clear();
        ChestFixDeg = double.NaN;
        _headAng.Clear();
        _lastSolved = false;
    }

    public int RestartCount { get; private set; }

    /// <summary>Copies the last shown pose and hands into an output.</summary>
    void HoldShown(LiveOutput o)
    {
        // Copies references, so the held output shares the last shown arrays.
        if (_last == null) return;
        o.X = _last.X;
        o.XRaw = _last.XRaw;
        o.Pts = _last.Pts;
        o.PtsRaw = _last.PtsRaw;
        o.HandL = _last.HandL;
        o.HandR = _last.HandR;
    }

    /// <summary>After a loss: holds the shown pose until the wait (and face) is satisfied, then blends back in.</summary>
    void ReturnGate(LiveFrame f, LiveOutput o)
    {
        if (_returning)
        {
            // The wait is measured from the first solved frame after the loss.
            if (double.IsNaN(_seenSince)) _seenSince = f.T;
            if (f.Blend is not null || f.FaceMatrix != null) _faceSinceLost = true;
            bool needFace = _o.ReturnNeedFace && _faceEver && !_faceSinceLost;
            // With a 0.5 s wait begun at 10.0, frames before about 10.5 stay lost and show the
            // held pose.
            if (needFace || f.T - _seenSince < _o.ReturnWaitSeconds - 1e-6)
            {
                o.Lost = true;
                o.LostWhy = needFace ? "face" : "wait";
                HoldShown(o);
                return;
            }
            _returning = false;
            // A zero blend time skips the blend.
            _blendStart = _o.ReturnBlendSeconds > 0 ? f.T : double.NaN;
        }
        if (double.IsNaN(_blendStart)) return;
        // Blend fraction: a 1 s blend, 0.25 s in, gives 0.25; the first frame after the wait gives
        // 0.
        double a = (f.T - _blendStart) / _o.ReturnBlendSeconds;
        if (a >= 0.999999999) { _blendStart = double.NaN; return; }
        o.ReturnBlend = a;
    }

    /// <summary>Variables of one arm: the upper arm alone, or elbow and hand.</summary>
    int[] SideVars(int side, bool ua)
    {
        // Elbow variables come before hand variables, so Skip(1) in HoldOutStep drops only the
        // first elbow variable.
        string s = side == 0 ? "L" : "R";
        return (ua ? new[] { "ua_" + s } : new[] { "el_" + s, "hand_" + s }).SelectMany(g => Enumerable.Range(_groups[g].S, _groups[g].N)).ToArray();
    }

    // ── hold-out and return ──────────────────────────────────────────
    /// <summary>Holds an arm at its last pose while its hand is out of the image, releasing it once the hand is back inside the inset.</summary>
    void HoldOutStep(LiveFrame f, LiveOutput o)
    {
        // Disabled, in world-direct mode, without an image or before a solve: all holds and pins
        // are cleared.
        if (!_o.HoldOutArms || _o.WorldDirect || f.Image is not { } img || _x == null)
        { _hold[0] = _hold[1] = _holdUa[0] = _holdUa[1] = _full[0] = _full[1] = false; _edges.Clear(); _heldVars = []; return; }
        // An inset of 5 % makes inside mean [0.05, 0.95] on both axes.
        double m = _o.HoldOutInsetPct / 100;
        bool Inside(int i) => img[i][0] >= m && img[i][0] <= 1 - m && img[i][1] >= m && img[i][1] <= 1 - m; // excludes NaN
        string bottom = _o.HoldOutBottom;
        var hi = new List<int>();
        for (int sd = 0; sd < 2; sd++)
        {
            int[] HP = HandPts[sd];
            bool outSide = HP.Any(i => OutSideOrTop(img[i]));
            bool held = _o.HoldOutSide == "hold" && outSide;
            // Full exit: a side hold, or any hand point past any edge when the bottom mode is full
            // or hand.
            bool full = held || ((bottom == "full" || bottom == "hand") && HP.Any(i => OutOfImage(img[i])));
            if (sd == 0) _edges.Clear();
            bool tracked = f.Hands.ContainsKey(sd == 0 ? "L" : "R");
            // A held arm is released at once when its hand is detected again.
            if (_hold[sd] && tracked) _hold[sd] = false;
            else if (!_hold[sd])
            {
                // A hold starts only for an untracked hand that left the image, storing its elbow
                // and hand variables.
                if (full && !tracked)
                {
                    _hold[sd] = true; _full[sd] = false; _holdBack[sd] = double.NaN;
                    _heldX[sd] = SideVars(sd, false).Select(i => _x[i]).ToArray();
                    // Upper-arm and forearm directions at the hold moment.
                    var pose = _bf.LivePoints(_x);
                    double[] U(int x, int y) { double dx = pose[y][0] - pose[x][0], dy = pose[y][1] - pose[x][1], dz = pose[y][2] - pose[x][2], n = Math.Sqrt(dx * dx + dy * dy + dz * dz); return [dx / n, dy / n, dz / n]; }
                    int sh = sd == 0 ? 11 : 12;
                    // Points sh, sh + 2 and sh + 4 are the shoulder, elbow and wrist by the
                    // indices used elsewhere.
                    _heldAxes[sd] = [.. U(sh, sh + 2), .. U(sh + 2, sh + 4)];
                }
            }
            else if (HP.All(Inside))
            {
                if (double.IsNaN(_holdBack[sd])) _holdBack[sd] = f.T;
                if (f.T - _holdBack[sd] >= _o.HoldOutReleaseSeconds - 1e-6) _hold[sd] = false;
            }
            else _holdBack[sd] = double.NaN; // the release clock restarts
            // Only a side exit or bottom mode full marks the hold full; bottom mode hand holds
            // without it.
            if (_hold[sd] && (outSide || bottom == "full")) _full[sd] = true;
            if (!_hold[sd]) _full[sd] = false;
            bool elOut = OutOfImage(img[sd == 0 ? 13 : 14]);
            // With a full hold and the elbow out too, the upper arm is frozen as well, its values
            // caught on the first such frame.
            if (_full[sd] && elOut && !_holdUa[sd]) { _holdUa[sd] = true; _heldUaX[sd] = SideVars(sd, true).Select(i => _x![i]).ToArray(); }
            else if (!_full[sd] || !elOut) _holdUa[sd] = false;
            // Points of an untracked hand outside the image, pinned to the edge they left by.
            if (!_full[sd] && !tracked && (bottom == "below" || _o.HoldOutSide == "edge"))
                foreach (int i in HP)
                {
                    double[] p = img[i];
                    if (!OutOfImage(p)) continue;
                    bool below = !OutSideOrTop(p);
                    if (below ? bottom != "below" : _o.HoldOutSide != "edge") continue;
                    double px = Math.Clamp(p[0], 0, 1), py = Math.Clamp(p[1], 0, 1);
                    // A point at (-0.1, 0.4) gives (i, 0, -1, 0, 0.4); a corner point adds one
                    // entry per edge crossed.
                    if (p[0] < 0) _edges.Add((i, 0, -1, 0, py)); else if (p[0] > 1) _edges.Add((i, 0, +1, 1, py));
                    if (p[1] < 0) _edges.Add((i, 1, -1, px, 0)); else if (p[1] > 1) _edges.Add((i, 1, +1, px, 1));
                }
            o.Held[sd] = _hold[sd] && (_full[sd] || bottom == "hand");
            o.HeldFull[sd] = _full[sd]; o.HeldUa[sd] = _holdUa[sd];
            // Full: whole elbow and hand; bottom mode hand: all but the first elbow variable.
            if (_full[sd]) hi.AddRange(SideVars(sd, false));
            else if (_hold[sd] && bottom == "hand") hi.AddRange(SideVars(sd, false).Skip(1));
            if (_holdUa[sd]) hi.AddRange(SideVars(sd, true));
        }
        _heldVars = [.. hi];
    }

    /// <summary>Bones from Spine1 outward, jaw excluded.</summary>
    public IReadOnlySet<string> UpperBones => _upper ??= UpperOf(_a.Rigdef);
    static HashSet<string> UpperOf(IReadOnlyList<(string Bone, string Parent)> rigdef)
    {
        // Parent map; a bone absent from it ends the walk, since the empty string stops the loop.
        var par = rigdef.ToDictionary(b => b.Bone, b => b.Parent);
        // Only Jaw itself is excluded; Spine1 counts as reaching itself.
        return [.. rigdef.Select(b => b.Bone).Where(n => n != "Jaw" && ReachesSpine1(n))];
        bool ReachesSpine1(string n) { for (string b = n; b.Length > 0; b = par.GetValueOrDefault(b) ?? "") if (b == "Spine1") return true; return false; }
    }
    HashSet<string>? _upper;

    /// <summary>Palm normal of the detected 3-D hand, in body axes.</summary>
    static double[]? DetHandNormal(VfVideo.Frame vf, string sd)
    {
        // Needs at least 18 hand points.
        if (vf.Hands3d.FirstOrDefault(h => h.Item1 == sd).Item2 is not { Length: >= 18 } h3) return null;
        // Difference of two hand points in body axes, the same (x, z, -y) change as Arm.
        double[] P(int a, int b) => [h3[b][0] - h3[a][0], h3[b][2] - h3[a][2], -(h3[b][1] - h3[a][1])];
        double[] u = P(0, 9), v = P(5, 17);
        double[] n = [u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0]];
        double mag = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
        // Unit normal of (0→9) x (5→17), or null when the two vectors are parallel.
        return mag < 1e-12 ? null : [n[0] / mag, n[1] / mag, n[2] / mag];
    }

    /// <summary>When the detected palm faces against the solved one for several frames, re-solves the arm from a twisted hand and keeps the cheaper result.</summary>
    double[] HandFlipCheck(BodyFit.LiveInput inp, double[] xr, double[] cam, LiveOutput o)
    {
        for (int sd = 0; sd < 2; sd++)
        {
            string tag = sd == 0 ? "L" : "R";
            // A fully held side, a missing hand or no normal resets the run.
            if (_full[sd] || !inp.Frame.Hands.Any(h => h.Item1 == tag) || DetHandNormal(inp.Frame, tag) is not { } nd) { _flipRun[sd] = 0; continue; }
            double[] nr = _bf.LiveHandNormal(xr, tag);
            // Against when the normals' dot is under HandFlipDot, or when both have large opposite
            // Y parts, Y being depth in body axes.
            bool against = nd[0] * nr[0] + nd[1] * nr[1] + nd[2] * nr[2] < _o.HandFlipDot
                || (nd[1] * nr[1] < 0 && Math.Abs(nd[1]) > _o.HandFlipView && Math.Abs(nr[1]) > _o.HandFlipView);
            _flipRun[sd] = against ? _flipRun[sd] + 1 : 0;
            // Only after HandFlipFrames frames in a row; without a switch the check repeats each
            // frame while it stays against.
            if (_flipRun[sd] < _o.HandFlipFrames) continue;
            o.HandFlipTried[sd] = true;
            int[] hv = [.. SideVars(sd, true), .. SideVars(sd, false)];
            var twisted = (double[])xr.Clone(); _bf.LiveFlipHandTwist(twisted, tag);
            // Both candidates are re-solved over the whole arm, so their costs compare like for
            // like.
            double fc = _bf.LiveSolve(inp, xr, null, cam, hv, _o.Iters, _o.WSmooth, double.NaN, _o.LmRelTol).Item2;
            (double[] sx, double sc) = _bf.LiveSolve(inp, twisted, null, cam, hv, _o.Iters, _o.WSmooth, double.NaN, _o.LmRelTol);
            // NaN when the current arm's cost is zero.
            o.HandFlipCostRatio[sd] = fc > 0 ? sc / fc : double.NaN;
            if (sc < fc)
            {
                xr = (double[])xr.Clone();
                foreach (int i in hv) xr[i] = sx[i];
                _bf.LiveWrapHands(xr);
                // The arm's filters were tracking the other solution.
                foreach (string k in new[] { $"ua_{tag}", $"el_{tag}", $"hand_{tag}" })
                {
                    if (_eRot.TryGetValue(k, out var ef)) ef.Reset();
                    else if (_eLin.TryGetValue(k, out var ls)) foreach (var e in ls) e.Reset();
                }
                o.HandFlipTaken[sd] = true; _flipRun[sd] = 0;
            }
        }
        return xr;
    }

    /// <summary>When the head is near its limit, re-solves it from rest and keeps the cheaper result.</summary>
    double[] HeadResetCheck(BodyFit.LiveInput inp, double[] xr, double[] cam, LiveOutput o)
    {
        // Runs from HeadLimitDeg - HeadResetDeg up: limit 60 and reset 10 try it from 50°.
        var (s, n) = _groups["head"];
        if (Math.Sqrt(xr[s] * xr[s] + xr[s + 1] * xr[s + 1] + xr[s + 2] * xr[s + 2]) * 180 / Math.PI < _o.HeadLimitDeg - _o.HeadResetDeg) return xr;
        o.HeadResetTried = true;
        int[] hv = [.. Enumerable.Range(s, n)];
        var zeroed = (double[])xr.Clone();
        for (int k = 0; k < n; k++) zeroed[s + k] = 0;
        double fc = _bf.LiveSolve(inp, xr, null, cam, hv, _o.Iters, _o.WSmooth, double.NaN, _o.LmRelTol).Item2;
        (double[] sx, double sc) = _bf.LiveSolve(inp, zeroed, null, cam, hv, _o.Iters, _o.WSmooth, double.NaN, _o.LmRelTol);
        // Kept unless the cost from rest is lower; a NaN cost also keeps the current head.
        if (!(sc < fc)) return xr;
        xr = (double[])xr.Clone();
        foreach (int j in hv) xr[j] = sx[j];
        if (_eRot.TryGetValue("head", out var ef)) ef.Reset();
        o.HeadResetTaken = true;
        return xr;
    }

    /// <summary>Hamilton product, w,x,y,z.</summary>
    static double[] QMul(double[] a, double[] b) => [a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3], a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2], a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1], a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0]];

    /// <summary>Shown deltas (the state that lost frames hold and the return blends from).</summary>
    Dictionary<string, double[]>? _shownDeltas;
    /// <summary>
    /// Deltas frozen at the start of a return blend, kept until the blend ends.
    /// </summary>
    Dictionary<string, double[]>? _blendFromDeltas;

    ApplyFit? _apply;

    /// <summary>Bone deltas of the upper body for one output, with touch, cross, chest level and the return blend applied.</summary>
    public Dictionary<string, double[]>? UpperDeltas(LiveOutput o)
    {
        // Null when the output has no variables.
        if (o.X.Length == 0) return null;
        // In the loss modes a lost output repeats the shown deltas, so chest leveling and blends
        // do not run on it.
        if (o.Lost && _shownDeltas is { } shown && (_o.LostNoseOut || _o.ReturnWaitSeconds > 0 || _o.ReturnNeedFace)) return shown;
        _apply ??= new ApplyFit(_a.FaceDepthRig, _a.Vocab);
        BodyFit.FrameResult fr = _bf.LiveFrameResult(o.T, o.X);
        var hands = new Dictionary<string, (string, IReadOnlyDictionary<string, double>)>
        {
            ["L"] = (_hl.Current, _apply.LiveHandAdjust("L", _hl.Current, _hl.Previous, _hl.Mix)),
            ["R"] = (_hr.Current, _apply.LiveHandAdjust("R", _hr.Current, _hr.Previous, _hr.Mix))
        };
        ApplyFit.LiveTouch? touch = null;
        // Touch needs a positive weight and either fresh hand images or a stored correction;
        // without images the stored one is reused.
        if (_o.Touch && o.TouchW > 0 && (o.TouchImg != null || _touchCorr != null))
            touch = new ApplyFit.LiveTouch { Img = o.TouchImg ?? new Dictionary<string, double[][]>(), Cam = _camFrame ?? _cam, Weight = o.TouchW, Corr = _touchCorr, UseGiven = o.TouchImg == null, Body = _o.TouchFront ? _a.Body : null };
        var all = _apply.LiveDeltas(fr, hands, _a.Rigdef, touch);
        if (touch != null)
        {
            if (!touch.UseGiven && touch.Corr is { } corr)
                _touchCorr = _touchCorr is { } prev && _o.TouchAlpha < 1 ? [.. prev.Zip(corr, (p, q) => p + _o.TouchAlpha * (q - p))] : corr;
            LastTouchMs = touch.SolveMs;
            // A second pass re-solves with the smoothed correction in place of the fresh one.
            if (_o.TouchAlpha < 1 && !touch.UseGiven)
            {
                touch.Corr = _touchCorr;
                touch.UseGiven = true;
                all = _apply.LiveDeltas(fr, hands, _a.Rigdef, touch);
            }
        }
        else LastTouchMs = 0;
        if (_o.CrossPose && o.CrossW > 0 && _o.CrossTemplate is { } tpl) BlendCross(all, tpl, o.CrossW, o.ArmFront, _o.CrossMode == 2);
        // Full delta set before the upper-body filter.
        LastAll = all;
        var up = UpperBones;
        var h = all.Where(kv => up.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (_o.UpperWorld && all.TryGetValue("Root", out var root) && all.TryGetValue("Spine2", out var sp2) && h.TryGetValue("Spine1", out var sp1))
        {
            // Spine1 is replaced by Root · Spine2 · Spine1, carrying those rotations into the
            // upper body.
            h["Spine1"] = QMul(QMul(root, sp2), sp1);
            if (_o.ChestLevel && GravityOn)
            {
                // Chest up axis: Y rotated by Spine1, and by Spine too when present.
                double[] r = QRot(h.TryGetValue("Spine", out var spine) ? QMul(h["Spine1"], spine) : h["Spine1"], [0, 1, 0]);
                if (!o.Lost)
                {
                    // Lean in the Y-Z plane minus the prior's torso lean; r = (0, 1, 0) gives 0.
                    // Lost outputs add no samples.
                    _chestAng.Add((o.T, Math.Atan2(r[2], r[1]) - _priorTorsoBack));
                    while (_chestAng.Count > 1 && o.T - _chestAng[0].T > _o.ChestLevelWindow) _chestAng.RemoveAt(0);
                }
                double lim = (NeutralAfterOn ? _o.NeutralAfterMaxDeg : _o.ChestLevelMaxDeg) * Math.PI / 180;
                // Correction is the negative median, clamped: a median of 8° with a 5° limit gives
                // -5°.
                double t = _chestAng.Count == 0 ? 0 : Math.Clamp(-Median(_chestAng.Select(c => c.A)), -lim, lim);
                _chestFix = [Math.Cos(t / 2), Math.Sin(t / 2), 0, 0];
                ChestFixDeg = t * 180 / Math.PI;
                double[] sp1World = h["Spine1"];
                // Applied on the left, so it rotates in world axes about X.
                h["Spine1"] = QMul(_chestFix, sp1World);
                if (NeutralAfterOn && h.TryGetValue("Head1", out var head1))
                {
                    double[] w = h.TryGetValue("Spine", out var spineQ) ? QMul(h["Spine1"], spineQ) : h["Spine1"];
                    // Head up axis through the corrected chest, Head1 and Head when present.
                    double[] z = QRot(h.TryGetValue("Head", out var head) ? QMul(QMul(w, head1), head) : QMul(w, head1), [0, 1, 0]);
                    if (!o.Lost && !double.IsNaN(_faceUpNow) && !double.IsNaN(_faceUp0))
                    {
                        // Face up change since calibration minus the head's solved up angle.
                        _headAng.Add((o.T, _faceUpNow - _faceUp0 - Math.Atan2(z[2], z[1])));
                        while (_headAng.Count > 1 && o.T - _headAng[0].T > _o.ChestLevelWindow) _headAng.RemoveAt(0);
                    }
                    double hlim = _o.NeutralAfterMaxDeg * Math.PI / 180;
                    double hf = _headAng.Count == 0 ? 0 : Math.Clamp(Median(_headAng.Select(c => c.A)), -hlim, hlim);
                    HeadFixDeg = hf * 180 / Math.PI;
                    double[] hq = [Math.Cos(hf / 2), Math.Sin(hf / 2), 0, 0];
                    // w⁻¹ · hq · w · head1 leaves the head at hq · w · head1 in world axes, so the
                    // fix rotates about world X.
                    h["Head1"] = QMul(QMul(QMul(QConj(w), hq), w), head1);
                }
                if (_o.ChestLevelKeepArms && !NeutralAfterOn)
                {
                    // Undoes the chest fix for the arm chains so the arms keep their world
                    // direction.
                    double[] back = QMul(QMul(QConj(h["Spine1"]), sp1World), [1, 0, 0, 0]);
                    foreach (string ch in new[] { "Chest1_L", "Chest1_R" })
                        if (h.TryGetValue(ch, out var cq)) h[ch] = QMul(back, cq);
                }
            }
        }
        if (!double.IsNaN(o.ReturnBlend))
        {
            // Captured on the first blend frame; a blend fraction of 0 shows that pose unchanged.
            _blendFromDeltas ??= _shownDeltas;
            if (_blendFromDeltas is { } from)
                foreach (string k in h.Keys.ToList())
                    if (from.TryGetValue(k, out var fq) && fq.Length == 4 && h[k].Length == 4) h[k] = Slerp(fq, h[k], o.ReturnBlend);
        }
        else _blendFromDeltas = null;
        _shownDeltas = h;
        return h;
    }

    static double[] QConj(double[] q) => [q[0], -q[1], -q[2], -q[3]];

    /// <summary>
    /// Rotates v by unit quaternion q as q · v · q*.
    /// </summary>
    static double[] QRot(double[] q, double[] v)
    {
        double[] a = QMul(QMul(q, [0, v[0], v[1], v[2]]), [q[0], -q[1], -q[2], -q[3]]);
        return [a[1], a[2], a[3]];
    }

    public Dictionary<string, double[]>? LastAll { get; private set; }
    public double LastTouchMs { get; private set; }

    public ApplyFit Apply => _apply ??= new(_a.FaceDepthRig, _a.Vocab);

    /// <summary>Blends the cross template into the arm bones (everything under Chest1_L and Chest1_R), using its mirror when it faces the other side.</summary>
    void BlendCross(Dictionary<string, double[]> all, Dictionary<string, double[]> tpl, double w, int front, bool fingersOnly = false)
    {
        // Arm bones are every bone whose chain reaches Chest1_L or Chest1_R, those two included;
        // built once.
        if (_armBones == null)
        {
            var par = _a.Rigdef.ToDictionary(b => b.Item1, b => b.Item2);
            _armBones = _a.Rigdef.Select(b => b.Item1).Where(n => { for (string b = n; b.Length > 0; b = par.GetValueOrDefault(b) ?? "") if (b is "Chest1_L" or "Chest1_R") return true; return false; }).ToHashSet();
        }
        // Template front side and mirror are built on the first call and kept afterward.
        if (_tplFront == null)
        {
            ApplyFit.LiveMeasures m = ApplyFit.LiveMeasure(Apply.LivePosed(new Dictionary<string, double[]>(tpl), _a.Rigdef, null));
            _tplFront = (tpl, m.Front == "L" ? 1 : m.Front == "R" ? -1 : 0);
            // Mirror swaps _L and _R names and negates the y and z quaternion parts, a reflection
            // across the plane x = 0.
            _tplMirror = tpl.ToDictionary(
                kv => kv.Key.EndsWith("_L") ? kv.Key[..^2] + "_R" : kv.Key.EndsWith("_R") ? kv.Key[..^2] + "_L" : kv.Key,
                kv => new[] { kv.Value[0], kv.Value[1], -kv.Value[2], -kv.Value[3] });
        }
        int tf = _tplFront.Value.Front;
        // The mirror is used only when both sides are known and differ.
        Dictionary<string, double[]> src = front != 0 && tf != 0 && front != tf ? _tplMirror! : tpl;
        CrossMirrored = ReferenceEquals(src, _tplMirror);
        foreach (string bn in _armBones)
        {
            // In finger mode only curl bones take the template.
            if (fingersOnly && !IsFingerCurl(bn)) continue;
            if (all.TryGetValue(bn, out var ao) && src.TryGetValue(bn, out var bo)) all[bn] = Slerp(ao, bo, w);
        }
    }

    /// <summary>Finger-curl bones: everything from the first finger joint out, hand root excluded.</summary>
    static bool IsFingerCurl(string bn) => bn.StartsWith("Thumb_bone2") || bn.StartsWith("Thumb_bone3") || (bn.Contains("_bone") && !bn.StartsWith("Thumb") && (bn.Contains("_bone2_") || bn.Contains("_bone3_") || bn.Contains("_bone4_")));

    /// <summary>Arm variables fitted to the cross template, or to its mirror when the arms cross the other way.</summary>
    double[] CrossX()
    {
        var tpl = _o.CrossTemplate!;
        if (_crossX == null)
        {
            // Weight 0 into an empty set only builds the template front and mirror.
            BlendCross(new Dictionary<string, double[]>(), tpl, 0, 0);
            var rest = Apply.LivePosed(new Dictionary<string, double[]>(), _a.Rigdef, null);
            (_crossX, CrossFitRmsCm) = _bf.LiveFitArms(Apply.LivePosed(tpl, _a.Rigdef, null), rest);
            (_crossXm, CrossFitRmsCmMirror) = _bf.LiveFitArms(Apply.LivePosed(_tplMirror!, _a.Rigdef, null), rest);
        }
        // Mirror fit when the tracked order faces against the template, as in BlendCross.
        return _armFront != 0 && _tplFront!.Value.Front != 0 && _armFront != _tplFront.Value.Front ? _crossXm! : _crossX;
    }
    double[]? _crossX;
    double[]? _crossXm;
    /// <summary>Side the cross template faces: 1 left, -1 right, 0 neither.</summary>
    public int CrossTemplateFront => _tplFront?.Front ?? 0;
    /// <summary>Whether the cross is blending the mirrored template.</summary>
    public bool CrossMirrored { get; private set; }
    HashSet<string>? _armBones;
    (Dictionary<string, double[]> Tpl, int Front)? _tplFront;
    Dictionary<string, double[]>? _tplMirror;

    static double[] Slerp(double[] a, double[] b, double t)
    {
        // A negative dot flips b so the blend takes the shorter path.
        double d = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
        double[] bb = d < 0 ? [-b[0], -b[1], -b[2], -b[3]] : b;
        d = Math.Abs(d);
        double sa, sb;
        // Near-parallel inputs (dot above 0.9995) lerp; t = 0 gives a, t = 1 gives b or its
        // negation.
        if (d > 0.9995) { sa = 1 - t; sb = t; } // near-parallel: straight lerp, renormalize
        else { double th = Math.Acos(d), sn = Math.Sin(th); sa = Math.Sin((1 - t) * th) / sn; sb = Math.Sin(t * th) / sn; }
        var o = new[] { sa * a[0] + sb * bb[0], sa * a[1] + sb * bb[1], sa * a[2] + sb * bb[2], sa * a[3] + sb * bb[3] };
        double m = Math.Sqrt(o[0] * o[0] + o[1] * o[1] + o[2] * o[2] + o[3] * o[3]);
        return [o[0] / m, o[1] / m, o[2] / m, o[3] / m];
    }

    /// <summary>Midpoint of two image points.</summary>
    internal static double[] Mid(double[] a, double[] b) => [(a[0] + b[0]) / 2, (a[1] + b[1]) / 2];
    /// <summary>Point past the left, right or top edge of the image.</summary>
    internal static bool OutSideOrTop(double[] p) => p[0] < 0 || p[0] > 1 || p[1] < 0;
    /// <summary>Point past any edge of the image.</summary>
    internal static bool OutOfImage(double[] p) => OutSideOrTop(p) || p[1] > 1;
}
