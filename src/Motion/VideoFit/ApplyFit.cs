/*
 * Poses a rigged skeleton from fitted body frames and bakes the result into keyframed animation,
 * and also answers live-preview queries on the same skeleton. The constructor caches rest
 * matrices, parent-relative rest transforms, a parents-first bone order and per-bone subtrees.
 * Each frame's state lives in per-bone local offsets (_loc, _quat), from which Update or
 * UpdateFrom recompute world matrices (_pose). A frame runs BasePose, then HandStep per side
 * (wrist swing and twist, then a finger shape), then an optional image-based touch correction
 * through ApplyCorr, then an optional finger rotation out of the torso. The world rotations are
 * then converted to parent-relative quaternions under side-swapped names. All of this mutates one
 * shared pose, so every public call reposes from scratch and calls must not overlap.
 */
using NorroRia.Motion.VideoFit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Keeps one mutable posed copy of the rig; every public method overwrites it, so the object must
/// be used by one caller at a time.
/// </summary>
public sealed class ApplyFit
{
    /// <summary>
    /// Radii in metres used only by the clearance measures: RUa is subtracted from a point's
    /// distance to the other upper-arm segment and RHand from its distance to a hand segment; RFaE
    /// and RFaW are the forearm radius at u = 0 (forearm head) and u = 1 (forearm tail),
    /// interpolated linearly, so u = 0.5 gives 0.054 + (0.029 - 0.054) * 0.5 = 0.0415.
    /// </summary>
    private const double RUa = 0.056, RHand = 0.015;
    private const double RFaE = 0.054, RFaW = 0.029;
    /// <summary>
    /// Samples along a forearm as (parameter from head to tail, radius); the end values equal RFaE
    /// and RFaW, and ArmClearance sweeps one forearm as spheres of these radii against the other
    /// arm.
    /// </summary>
    private static readonly (double T, double W)[] MFa =
    {
        (0.0,0.054),(0.125,0.053),(0.25,0.052),(0.375,0.049),(0.5,0.046),
        (0.625,0.041),(0.75,0.036),(0.875,0.032),(1.0,0.029)
    };
    /// <summary>
    /// Each of these fingers' bone1 receives the wrist twist and swing in ApplyHand and the
    /// finger-out rotation in ApplyFingerOut; bone1 is the rotated parent of the rest of that
    /// finger.
    /// </summary>
    private static readonly string[] FingerRoots = { "Thumb", "Index", "Middle", "Ring", "Little" };
    /// <summary>
    /// Only the Landmark indices are read, by TouchWeights: a frame counts as touching when every
    /// listed landmark of the left hand lies near the same landmark of the right hand.
    /// </summary>
    private static readonly (string Bone, int Landmark)[] TouchPairs = { ("Index_bone4", 8), ("Thumb_bone3", 4) };
    /// <summary>
    /// From and To are keys of the offset dictionary built in OrientSolveImg, plus "W" for the
    /// wrist slot that SolveTouch appends; SolveTouch makes the projected From-to-To vector match
    /// the image vector from landmark L0 to L1, with an extra angle residual on the rows starting
    /// at "thm" or "thip" when ThumbDeg is non-zero.
    /// </summary>
    private static readonly (string From, string To, int L0, int L1)[] Vec2d =
    {
        ("W", "mid", 0, 9), ("imcp", "lmcp", 5, 17), ("thm", "thip", 2, 3), ("thip", "th", 3, 4)
    };
    /// <summary>
    /// Points that SolveTouch keeps from crossing the torso front: when the body mesh reports a
    /// front Y at such a point, the residual grows once the point's Y exceeds that Y minus FrontCm.
    /// </summary>
    private static readonly string[] FrontPts = { "th", "thip", "idx" };

    /// <summary>
    /// Bone order fixed from the rig's Bones keys; every per-bone array below is indexed by
    /// position in this array.
    /// </summary>
    private readonly string[] _names;
    private readonly Dictionary<string, int> _idx;
    /// <summary>
    /// Parent index per bone, or -1 when the rig gives no parent name.
    /// </summary>
    private readonly int[] _parent;
    /// <summary>
    /// Rest matrices as row-major 4x4 arrays: translation sits at [3], [7] and [11], and the bone's
    /// local Y axis is column 1 ([1], [5], [9]), which Tail scales by the bone length.
    /// </summary>
    private readonly double[][] _rest;
    private readonly double[][] _rel;
    private readonly double[] _len;
    private readonly HandSelect.Vocab _voc;

    /// <summary>
    /// Bones sorted by depth, so a parent is always visited before its children; _sub[a] lists bone
    /// a and all its descendants in that same order.
    /// </summary>
    private readonly int[] _order;
    private readonly int[][] _sub;
    /// <summary>
    /// _loc and _quat are the per-bone local offsets on top of rest, with quaternions stored as (w,
    /// x, y, z); _pose holds the world matrices derived from them and is stale until Update or
    /// UpdateFrom runs.
    /// </summary>
    private readonly double[][] _loc, _quat, _pose;
    /// <summary>
    /// Set by Build and read by HandStep to choose a finger shape per frame when no live shapes are
    /// given.
    /// </summary>
    private HandSelect.Plan? _plan;
    private string _defaultShape = "relaxed";
    /// <summary>
    /// Filled on the first PalmNormal call per side; the constructor makes that first call in the
    /// rest pose, so the sign chosen there is reused for every later pose.
    /// </summary>
    private readonly Dictionary<string, double> _palmSign = new();
    /// <summary>
    /// Hand direction and palm normal measured in the rest pose; BasePose rotates them by a frame's
    /// fitted hand rotation to get that frame's targets.
    /// </summary>
    private readonly Dictionary<string, (double[] Dir, double[] Normal)> _restHand = new();
    private double[][]? _restRotCache;
    /// <summary>
    /// Non-null only while LiveDeltas runs; it makes HandStep use these shapes instead of the plan.
    /// </summary>
    private IReadOnlyDictionary<string, (string Name, IReadOnlyDictionary<string, double> Adjust)>? _liveHands;
    /// <summary>
    /// The deformed-vertex buffer is reused while the same mesh object is passed in, and replaced
    /// when a different object arrives.
    /// </summary>
    private VfBodyMesh? _deformMesh;
    private Dictionary<int, double[]>? _deformBuf;


    public ApplyFit(VfRig rig, HandSelect.Vocab voc)
    {
        _voc = voc;
        _names = rig.Bones.Keys.ToArray();
        _idx = _names.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i);
        int n = _names.Length;
        // A bone with a null or empty parent becomes a root; any other parent name must itself be
        // a rig bone or the lookup throws.
        _parent = _names.Select(nm => rig.Bones[nm].Parent is { Length: > 0 } p ? _idx[p] : -1).ToArray();
        _rest = _names.Select(nm => rig.Bones[nm].MatrixLocal).ToArray();
        _len = _names.Select(nm => rig.Bones[nm].Length).ToArray();
        _rel = new double[n][];
        for (int i = 0; i < n; i++)
            _rel[i] = _parent[i] >= 0 ? VfMath.Mul4(VfMath.Inverse(_rest[_parent[i]], 4), _rest[i]) : _rest[i];
        // Sorting by depth puts parents first because a parent is always exactly one level
        // shallower; ties keep rig order.
        _order = Enumerable.Range(0, n).OrderBy(i => Depth(i)).ThenBy(i => i).ToArray();
        // InSub walks up from each bone, so a subtree list also holds its own root bone; this is
        // built once and is quadratic in the bone count.
        _sub = Enumerable.Range(0, n).Select(a => _order.Where(i => InSub(i, a)).ToArray()).ToArray();
        _loc = Enumerable.Range(0, n).Select(_ => new double[3]).ToArray();
        _quat = Enumerable.Range(0, n).Select(_ => new[] { 1.0, 0, 0, 0 }).ToArray();
        _pose = Enumerable.Range(0, n).Select(_ => new double[16]).ToArray();
        // The rest pose must be computed before HandFrame reads heads and tails; this call also
        // fixes the palm-normal sign per side in that rest pose.
        ResetPose();
        foreach (string s in new[] { "L", "R" })
        {
            var (_, dIdent, nIdent) = HandFrame(s);
            _restHand[s] = (dIdent, nIdent);
        }
    }

    // ---- live preview ----

    public Dictionary<string, double[]> LiveDeltas(BodyFit.FrameResult fr,
        IReadOnlyDictionary<string, (string Name, IReadOnlyDictionary<string, double> Adjust)> hands,
        IReadOnlyList<(string Name, string Parent)> rigdef, LiveTouch? touch = null)
    {
        // Set before posing so HandStep applies the caller's shapes; the finally block clears it
        // even when solving throws, so a later Build is not affected.
        _liveHands = hands;
        try
        {
            var targets = BasePose(fr);
            // Live preview always uses frame index 0; with _liveHands set, that index is never
            // used to look up a plan frame.
            foreach (string s in new[] { "L", "R" }) HandStep(s, 0, targets);
            if (touch != null && touch.Weight > 0)
            {
                // A fresh image solve runs unless the caller asked to reuse a stored correction
                // and one exists; the result is cached back in touch.Corr for the next call.
                if (!touch.UseGiven || touch.Corr == null)
                {
                    var sw = Stopwatch.StartNew();
                    // A copy of targets is passed because OrientSolveImg rewrites its entries;
                    // OrientSolveImg never reads Mp, so an empty video is enough, and ThumbDeg and
                    // FrontCm keep their defaults.
                    var solved = OrientSolveImg(0, new Dictionary<string, (double[], double[])>(targets), touch.Cam, touch.Img,
                        new TouchOptions { Mp = new VfVideo(), Body = touch.Body });
                    // Packs the correction as 12 numbers: left rotation vector, left wrist shift,
                    // right rotation vector, right wrist shift, the layout ApplyCorr reads with 6
                    // * q offsets.
                    touch.Corr = solved["L"].Item1.Concat(solved["L"].Item2).Concat(solved["R"].Item1).Concat(solved["R"].Item2).ToArray();
                    touch.SolveMs = sw.Elapsed.TotalMilliseconds;
                    // The solve leaves the rig in its own corrected pose, so the base pose and
                    // hand shapes are rebuilt before the weighted correction is applied on top.
                    targets = BasePose(fr);
                    foreach (string s in new[] { "L", "R" }) HandStep(s, 0, targets);
                }
                // Scaling the rotation vector scales its angle about the same axis, so a weight of
                // 0.5 applies half the correcting rotation and half the wrist shift.
                double w = Math.Clamp(touch.Weight, 0, 1);
                ApplyCorr(0, targets, touch.Corr.Select(v => v * w).ToArray());
            }
            return DeltasFromPose(rigdef);
        }
        finally
        {
            _liveHands = null;
        }
    }

    /// <summary>
    /// Returns each rig bone's rotation relative to its parent in the target naming and axis
    /// convention: world rotation since rest, Y and Z swapped, sides mirrored, then divided by the
    /// parent's world rotation.
    /// </summary>
    private Dictionary<string, double[]> DeltasFromPose(IReadOnlyList<(string Name, string Parent)> rigdef)
    {
        // For an orthonormal rest rotation the transpose is its inverse; the cache is filled once
        // and reused across calls.
        double[][] restT = _restRotCache ??= _rest.Select(m => T3(M3(m))).ToArray();
        var world = new Dictionary<string, double[]>();
        for (int i = 0; i < _names.Length; i++)
        {
            double[] m = M3(_pose[i]);
            // Columns are normalised so any scale in the pose matrix does not reach M3ToQ, which
            // expects a pure rotation.
            for (int c = 0; c < 3; c++)
            {
                double len = VfMath.Norm3(m[c], m[3 + c], m[6 + c]);
                m[c] /= len; m[3 + c] /= len; m[6 + c] /= len;
            }
            double[] r = Mul3(m, restT[i]);
            // Reordering rows and columns as (0, 2, 1) swaps the Y and Z axes on both sides of the
            // rotation, and SwapLr stores each bone under the name with the opposite side suffix.
            world[SwapLr(_names[i])] = M3ToQ(new[] { r[0], r[2], r[1], r[6], r[8], r[7], r[3], r[5], r[4] });
        }
        var deltas = new Dictionary<string, double[]>();
        // Bones absent from the rig are skipped; a bone whose parent is absent, or which has no
        // parent, keeps its world rotation.
        foreach (var (name, parent) in rigdef)
            if (world.ContainsKey(name))
                deltas[name] = parent.Length > 0 && world.ContainsKey(parent) ? QMul(QInv(world[parent]), world[name]) : world[name];
        return deltas;
    }

    /// <summary>
    /// Gives per-axis angle offsets that, added to shape cur, move it toward shape prev by the
    /// fraction (1 - mix); for example prev bend 40 and cur bend 10 with mix 0.25 give (40 - 10) *
    /// 0.75 = 22.5 degrees. An axis missing from one shape counts as zero, and the result is empty
    /// when the shapes match or mix is at least 1.
    /// </summary>
    public Dictionary<string, double> LiveHandAdjust(string side, string cur, string prev, double mix)
    {
        var adj = new Dictionary<string, double>();
        if (cur == prev || mix >= 1) return adj;
        var curAng = _voc.Angles(cur, side);
        var prevAng = _voc.Angles(prev, side);
        foreach (var key in curAng.Keys.Union(prevAng.Keys))
        {
            double d = (prevAng.GetValueOrDefault(key) - curAng.GetValueOrDefault(key)) * (1 - mix);
            if (Math.Abs(d) > 1e-6)
                adj[key.Item1.Substring(0, key.Item1.Length - 2) + "." + key.Item2] = d;
        }
        return adj;
    }

    /// <summary>
    /// Forward kinematics driven by external parent-relative rotations C, keyed by the target's
    /// names: bones are visited parents first, each head is placed from its parent's head and
    /// rotation, and the tail follows the bone's rotated rest vector.
    /// </summary>
    public Dictionary<string, (double[] Head, double[] Tail)> LivePosed(IReadOnlyDictionary<string, double[]> C,
        IReadOnlyList<(string Name, string Parent)> rigdef, double[]? rootHead = null)
    {
        var par = rigdef.ToDictionary(b => b.Name, b => b.Parent);
        var worldCache = new Dictionary<string, double[]>();
        var rot = new double[_names.Length][];
        var head = new double[_names.Length][];
        var res = new Dictionary<string, (double[] Head, double[] Tail)>();
        foreach (int h in _order)
        {
            // SwapLr undoes the name mirroring of DeltasFromPose, so rig bone X_L reads the
            // rotation stored under X_R.
            double[]? q = WorldRot(SwapLr(_names[h]), C, par, worldCache);
            if (q == null)
                rot[h] = _parent[h] >= 0 ? rot[_parent[h]] : new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            else
            {
                double[] m = QToM3(q);
                // Swaps Y and Z back from the target axes into rig axes, the inverse of the
                // reordering in DeltasFromPose.
                rot[h] = new[] { m[0], m[2], m[1], m[6], m[8], m[7], m[3], m[5], m[4] };
            }
            double[] restHead = { _rest[h][3], _rest[h][7], _rest[h][11] };
            if (_parent[h] < 0)
                head[h] = rootHead ?? restHead;
            else
            {
                int p = _parent[h];
                // The child head is the parent head plus the parent's rotation applied to the rest
                // offset between the two heads, so bone lengths and rest offsets are preserved.
                double[] off = Mul3v(rot[p], Sub(restHead, new[] { _rest[p][3], _rest[p][7], _rest[p][11] }));
                head[h] = new[] { head[p][0] + off[0], head[p][1] + off[1], head[p][2] + off[2] };
            }
            // The rest Y axis times the bone length is the rest head-to-tail vector, which is
            // rotated to place the tail.
            double[] axis = { _rest[h][1] * _len[h], _rest[h][5] * _len[h], _rest[h][9] * _len[h] };
            double[] t = Mul3v(rot[h], axis);
            res[_names[h]] = (head[h], new[] { head[h][0] + t[0], head[h][1] + t[1], head[h][2] + t[2] });
        }
        return res;
    }

    /// <summary>
    /// Composes world rotations by recursion up the parent chain, memoising per name; the chain
    /// stops at the first ancestor missing from local, whose descendants then start from their own
    /// local rotation.
    /// </summary>
    private static double[]? WorldRot(string n, IReadOnlyDictionary<string, double[]> local,
        Dictionary<string, string> parents, Dictionary<string, double[]> cache)
    {
        if (cache.TryGetValue(n, out var w)) return w;
        if (!local.TryGetValue(n, out var q)) return null;
        string p = parents.GetValueOrDefault(n) ?? "";
        double[]? pw = p.Length > 0 ? WorldRot(p, local, parents, cache) : null;
        return cache[n] = pw == null ? q : QMul(pw, q);
    }

    public Dictionary<string, (double[] Head, double[] Tail)> LivePoseNow() =>
        _names.ToDictionary(n => n, n => (Head(n), Tail(n)));

    /// <summary>
    /// Returns the head of the first bone in depth order, a depth-0 bone; with several roots it is
    /// the one earliest in rig order.
    /// </summary>
    public double[] LiveRootHead() => Head(_names[_order[0]]);

    /// <summary>
    /// Measures hand and arm contact on a posed skeleton; every returned distance is in centimetres
    /// (metres times 100), and a negative clearance means overlap.
    /// </summary>
    public static LiveMeasures LiveMeasure(IReadOnlyDictionary<string, (double[] Head, double[] Tail)> P)
    {
        double D3(double[] x, double[] y) => VfMath.Norm3(x[0] - y[0], x[1] - y[1], x[2] - y[2]);
        (double[], double[], double[], double[]) Arm(string s)
        {
            var mid = P["Middle_bone1_" + s];
            double[] c = { (mid.Item1[0] + mid.Item2[0]) / 2, (mid.Item1[1] + mid.Item2[1]) / 2, (mid.Item1[2] + mid.Item2[2]) / 2 };
            return (P["Lower_arm_" + s].Item1, P["Lower_arm_" + s].Item2, c, mid.Item2);
        }

        double tipIdx = D3(P["Index_bone4_L"].Item2, P["Index_bone4_R"].Item2) * 100;
        double tipThumb = D3(P["Thumb_bone3_L"].Item2, P["Thumb_bone3_R"].Item2) * 100;
        var armL = Arm("L");
        var armR = Arm("R");
        // ArmClearance only samples its first arm against the second, so both orders are taken and
        // the smaller value kept.
        double armArm = Math.Min(ArmClearance(armL, armR), ArmClearance(armR, armL));
        double axis = SegSeg(armL.Item1, armL.Item2, armR.Item1, armR.Item2).Item1;
        // Dropping Y finds where the forearms cross as seen along Y; when that gap is below the
        // two local radii, front names the side whose crossing point has the smaller Y.
        var (dXZ, uL, uR) = SegSeg2(armL.Item1, armL.Item2, armR.Item1, armR.Item2);
        string? front = null;
        double rL = RFaE + (RFaW - RFaE) * uL;
        double rR = RFaE + (RFaW - RFaE) * uR;
        if (dXZ < rL + rR)
            front = Lerp(armL.Item1, armL.Item2, uL)[1] < Lerp(armR.Item1, armR.Item2, uR)[1] ? "L" : "R";

        string[] tips = { "Thumb_bone3", "Index_bone4", "Middle_bone4", "Ring_bone4", "Little_bone4" };
        double[] handOut = new double[2];
        double[] handOn = new double[2];
        for (int q = 0; q < 2; q++)
        {
            string s = q == 0 ? "L" : "R";
            string other = q == 0 ? "R" : "L";
            var (uh, ut) = P["Upper_arm_" + other];
            var oa = q == 0 ? armR : armL;
            var own = q == 0 ? armL : armR;
            // Clearance of a point from the other upper arm as a cylinder of radius RUa and from
            // the other forearm as a tapered cylinder; the smaller of the two is returned.
            double Clear(double[] p)
            {
                double toUpper = SegDist(p, uh, ut).Item1 - RUa;
                var (d, u) = SegDist(p, oa.Item1, oa.Item2);
                return Math.Min(toUpper, d - (RFaE + (RFaW - RFaE) * u));
            }
            // The largest value picks the fingertip that is furthest clear of the other arm.
            handOut[q] = tips.Max(tp => Clear(P[tp + "_" + s].Item2)) * 100;
            var pts = new List<double[]> { own.Item3, own.Item4 };
            pts.AddRange(tips.Select(tp => P[tp + "_" + s].Item2));
            // Takes the hand middle, the Middle_bone1 tail and all fingertips, and keeps the one
            // nearest the other upper arm's surface.
            handOn[q] = pts.Min(p => SegDist(p, uh, ut).Item1 - RUa) * 100;
        }
        return new LiveMeasures(tipIdx, tipThumb, armArm, axis * 100, front, handOut, handOn);
    }

    private static double[] Lerp(double[] a, double[] b, double u) =>
        new[] { a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u, a[2] + (b[2] - a[2]) * u };

    /// <summary>
    /// Projects p onto segment a-b and clamps the parameter to [0, 1]; a segment shorter than 1e-6
    /// is treated as point a. Example: p = (0.5, 1, 0), a = origin, b = (1, 0, 0) gives u = 0.5 and
    /// distance 1.
    /// </summary>
    private static (double Dist, double U) SegDist(double[] p, double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        double ll = dx * dx + dy * dy + dz * dz;
        double u = ll < 1e-12 ? 0 : Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy + (p[2] - a[2]) * dz) / ll, 0, 1);
        return (VfMath.Norm3(a[0] + dx * u - p[0], a[1] + dy * u - p[1], a[2] + dz * u - p[2]), u);
    }

    /// <summary>
    /// Approximates the closest pair by sampling 41 evenly spaced points on segment a and solving
    /// exactly against segment b; U is only as fine as the 1/40 step, and the first minimum found
    /// wins ties.
    /// </summary>
    private static (double Dist, double U, double V) SegSeg(double[] a0, double[] a1, double[] b0, double[] b1)
    {
        var best = (Dist: double.PositiveInfinity, U: 0.0, V: 0.0);
        for (int k = 0; k <= 40; k++)
        {
            var (d, v) = SegDist(Lerp(a0, a1, k / 40.0), b0, b1);
            if (d < best.Dist) best = (d, k / 40.0, v);
        }
        return best;
    }

    private static (double Dist, double U, double V) SegSeg2(double[] a0, double[] a1, double[] b0, double[] b1)
    {
        double[] F(double[] v) => new[] { v[0], 0.0, v[2] };
        return SegSeg(F(a0), F(a1), F(b0), F(b1));
    }

    /// <summary>
    /// Sweeps arm a as forearm spheres from MFa plus two hand points of radius RHand, and keeps the
    /// smallest surface gap to arm b's tapered forearm or its hand segment; returns centimetres.
    /// </summary>
    internal static double ArmClearance((double[], double[], double[], double[]) a, (double[], double[], double[], double[]) b)
    {
        double mn = double.PositiveInfinity;
        void At(double[] p, double rad)
        {
            var (d, u) = SegDist(p, b.Item1, b.Item2);
            double dh = SegDist(p, b.Item3, b.Item4).Item1;
            mn = Math.Min(mn, Math.Min(d - (RFaE + (RFaW - RFaE) * u), dh - RHand) - rad);
        }
        foreach (var (t, w) in MFa) At(Lerp(a.Item1, a.Item2, t), w);
        At(a.Item3, RHand);
        At(a.Item4, RHand);
        return mn * 100;
    }

    /// <summary>
    /// Signed angle from 2D vector u to v in radians, from atan2 of cross and dot; u = (1, 0), v =
    /// (0, 1) gives pi/2 and the reverse gives -pi/2.
    /// </summary>
    internal static double SignedAngle(double u0, double u1, double v0, double v1) =>
        VfDetMath.Atan2(u0 * v1 - u1 * v0, u0 * v0 + u1 * v1);

    // ---- quaternion / matrix helpers ----

    private static double[] QMul(double[] a, double[] b) =>
        new[]
        {
            a[0]*b[0]-a[1]*b[1]-a[2]*b[2]-a[3]*b[3], a[0]*b[1]+a[1]*b[0]+a[2]*b[3]-a[3]*b[2],
            a[0]*b[2]-a[1]*b[3]+a[2]*b[0]+a[3]*b[1], a[0]*b[3]+a[1]*b[2]-a[2]*b[1]+a[3]*b[0]
        };
    /// <summary>
    /// Inverse by dividing the conjugate by the squared norm, so it also holds for non-unit
    /// quaternions.
    /// </summary>
    private static double[] QInv(double[] q) { double n=q[0]*q[0]+q[1]*q[1]+q[2]*q[2]+q[3]*q[3]; return new[]{q[0]/n,-q[1]/n,-q[2]/n,-q[3]/n}; }
    private static double[] QNorm(double[] q) { double n=Math.Sqrt(q[0]*q[0]+q[1]*q[1]+q[2]*q[2]+q[3]*q[3]); return new[]{q[0]/n,q[1]/n,q[2]/n,q[3]/n}; }
    /// <summary>
    /// Takes the full rotation angle in radians and normalises the axis itself, so callers may pass
    /// unnormalised axes.
    /// </summary>
    private static double[] QAxis(double[] axis, double rad)
    {
        double n = VfMath.Norm3(axis[0], axis[1], axis[2]), s = VfDetMath.Sin(rad / 2);
        return new[] { VfDetMath.Cos(rad / 2), axis[0] / n * s, axis[1] / n * s, axis[2] / n * s };
    }
    /// <summary>
    /// Normalises first, then returns a row-major 3x3 rotation.
    /// </summary>
    private static double[] QToM3(double[] q)
    {
        var e = QNorm(q);
        double w = e[0], x = e[1], y = e[2], z = e[3];
        return new[] {
            1-2*(y*y+z*z), 2*(x*y-z*w), 2*(x*z+y*w),
            2*(x*y+z*w), 1-2*(x*x+z*z), 2*(y*z-x*w),
            2*(x*z-y*w), 2*(y*z+x*w), 1-2*(x*x+y*y) };
    }
    /// <summary>
    /// Branches on the trace, or on the largest diagonal entry, to avoid dividing by a small
    /// number; the sign is then set so w is never negative, so q and -q map to one result.
    /// </summary>
    private static double[] M3ToQ(double[] m)
    {
        double tr = m[0] + m[4] + m[8];
        double[] q;
        if (tr > 0) { double s = 2 * Math.Sqrt(1 + tr); q = new[] { .25 * s, (m[7] - m[5]) / s, (m[2] - m[6]) / s, (m[3] - m[1]) / s }; }
        else if (m[0] > m[4] && m[0] > m[8]) { double s = 2 * Math.Sqrt(1 + m[0] - m[4] - m[8]); q = new[] { (m[7] - m[5]) / s, .25 * s, (m[1] + m[3]) / s, (m[2] + m[6]) / s }; }
        else if (m[4] > m[8]) { double s = 2 * Math.Sqrt(1 + m[4] - m[0] - m[8]); q = new[] { (m[2] - m[6]) / s, (m[1] + m[3]) / s, .25 * s, (m[5] + m[7]) / s }; }
        else { double s = 2 * Math.Sqrt(1 + m[8] - m[0] - m[4]); q = new[] { (m[3] - m[1]) / s, (m[2] + m[6]) / s, (m[5] + m[7]) / s, .25 * s }; }
        if (q[0] < 0) q = new[] { -q[0], -q[1], -q[2], -q[3] };
        return QNorm(q);
    }
    /// <summary>
    /// Returns axis and full angle; near identity the sine is replaced by 1, giving an almost zero
    /// axis instead of a division by zero, and the angle can exceed pi when w is negative.
    /// </summary>
    private static (double[] Ax, double Angle) ToAxisAngle(double[] q0)
    {
        var q = QNorm(q0);
        double ang = VfDetMath.Acos(Math.Clamp(q[0], -1, 1)), s = VfDetMath.Sin(ang);
        if (Math.Abs(s) < 1.1920929e-7) s = 1;
        return (new[] { q[1] / s, q[2] / s, q[3] / s }, ang * 2);
    }

    /// <summary>
    /// Upper-left 3x3 of a row-major 4x4, dropping translation.
    /// </summary>
    private static double[] M3(double[] m4) => new[] { m4[0], m4[1], m4[2], m4[4], m4[5], m4[6], m4[8], m4[9], m4[10] };
    private static double[] Mul3(double[] a, double[] b)
    {
        var m = new double[9];
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++)
                m[r * 3 + c] = a[r * 3] * b[c] + a[r * 3 + 1] * b[3 + c] + a[r * 3 + 2] * b[6 + c];
        return m;
    }
    private static double[] T3(double[] m) => new[] { m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8] };
    private static double[] Mul3v(double[] m, double[] v) =>
        new[] { m[0] * v[0] + m[1] * v[1] + m[2] * v[2], m[3] * v[0] + m[4] * v[1] + m[5] * v[2], m[6] * v[0] + m[7] * v[1] + m[8] * v[2] };

    private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static double[] Cross(double[] a, double[] b) =>
        new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    private static double[] Nrm(double[] a)
    {
        double n = VfMath.Norm3(a[0], a[1], a[2]);
        return new[] { a[0] / n, a[1] / n, a[2] / n };
    }
    private static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
    private static double Norm(double[] a) => VfMath.Norm3(a[0], a[1], a[2]);

    /// <summary>
    /// Only the exact suffixes _L and _R are swapped; other names pass through.
    /// </summary>
    private static string SwapLr(string n)
    {
        if (n.EndsWith("_L", StringComparison.Ordinal)) return n.Substring(0, n.Length - 2) + "_R";
        if (n.EndsWith("_R", StringComparison.Ordinal)) return n.Substring(0, n.Length - 2) + "_L";
        return n;
    }

    // ---- pose hierarchy ----

    private int Depth(int i) => _parent[i] >= 0 ? 1 + Depth(_parent[i]) : 0;
    /// <summary>
    /// True when a is bone i itself or one of its ancestors.
    /// </summary>
    private bool InSub(int i, int a) { for (int x = i; x >= 0; x = _parent[x]) if (x == a) return true; return false; }

    /// <summary>
    /// Builds the local matrix from the bone's quaternion and translation offset.
    /// </summary>
    private double[] Basis(int i)
    {
        var m = new double[16];
        VfMath.R4(QToM3(_quat[i]), m, _loc[i][0], _loc[i][1], _loc[i][2]);
        return m;
    }

    private void Update()
    {
        // World matrix = parent world * _rel * local basis (roots use rest * basis); _order
        // guarantees each parent's matrix is current before its children read it.
        foreach (int i in _order)
            VfMath.Mul4(_parent[i] >= 0 ? VfMath.Mul4(_pose[_parent[i]], _rel[i]) : _rest[i], Basis(i), _pose[i]);
    }

    /// <summary>
    /// Recomputes only bone a and its descendants, which is enough after a change to a alone,
    /// provided a's parent is already current.
    /// </summary>
    private void UpdateFrom(int a)
    {
        foreach (int i in _sub[a])
            VfMath.Mul4(_parent[i] >= 0 ? VfMath.Mul4(_pose[_parent[i]], _rel[i]) : _rest[i], Basis(i), _pose[i]);
    }

    /// <summary>
    /// Identity offsets reproduce the rest pose through Update.
    /// </summary>
    private void ResetPose()
    {
        for (int i = 0; i < _names.Length; i++)
        {
            _loc[i] = new double[3];
            _quat[i] = new[] { 1.0, 0, 0, 0 };
        }
        Update();
    }

    private double[] Head(string n)
    {
        double[] m = _pose[_idx[n]];
        return new[] { m[3], m[7], m[11] };
    }

    private double[] Tail(string n)
    {
        int i = _idx[n];
        double[] m = _pose[i];
        return new[] { m[3] + m[1] * _len[i], m[7] + m[5] * _len[i], m[11] + m[9] * _len[i] };
    }

    /// <summary>
    /// Inverts Update's formula to find the local offset giving world matrix M, drops scale from
    /// the rotation columns, and stores translation and quaternion; the parent's _pose must be
    /// current, and the subtree is then refreshed.
    /// </summary>
    private void SetPoseMatrix(int i, double[] M)
    {
        double[] local = VfMath.Mul4(VfMath.Inverse(_parent[i] >= 0 ? VfMath.Mul4(_pose[_parent[i]], _rel[i]) : _rest[i], 4), M);
        _loc[i] = new[] { local[3], local[7], local[11] };
        double[] r = M3(local);
        for (int c = 0; c < 3; c++)
        {
            double len = VfMath.Norm3(r[c], r[3 + c], r[6 + c]);
            r[c] /= len; r[3 + c] /= len; r[6 + c] /= len;
        }
        _quat[i] = M3ToQ(r);
        UpdateFrom(i);
    }

    /// <summary>
    /// Applies T(head) * R * T(-head) to the world matrix, so the bone turns about its own head,
    /// which stays in place, and its children follow.
    /// </summary>
    private void RotateAboutHead(int i, double[] m, double[] q)
    {
        double x = m[3], y = m[7], z = m[11];
        var r = new double[16];
        VfMath.R4(QToM3(q), r, 0, 0, 0);
        double[] to = VfMath.Identity4();
        to[3] = x; to[7] = y; to[11] = z;
        double[] from = VfMath.Identity4();
        from[3] = -x; from[7] = -y; from[11] = -z;
        SetPoseMatrix(i, VfMath.Mul4(VfMath.Mul4(VfMath.Mul4(to, r), from), m));
    }

    /// <summary>
    /// Angle in degrees about a world axis through the bone's head.
    /// </summary>
    private void RotWorld(string name, double[] axis, double deg)
    {
        int i = _idx[name];
        RotateAboutHead(i, _pose[i], QAxis(axis, deg * Math.PI / 180));
    }

    /// <summary>
    /// Turns the bone by the shortest arc from its current head-to-tail direction onto direction,
    /// so any roll about that direction is kept.
    /// </summary>
    private void Aim(string name, double[] direction)
    {
        int i = _idx[name];
        double[] m = (double[])_pose[i].Clone();
        double[] q = RotationDifference(Nrm(Sub(Tail(name), Head(name))), direction);
        RotateAboutHead(i, m, q);
    }

    /// <summary>
    /// Angle from the chord: 2 * asin(|a - b| / 2) when the vectors are within 90 degrees, else pi
    /// minus that of |a + b|, which stays precise near 0 and near pi. Example: a = x, b = y gives
    /// chord sqrt(2), angle pi / 2 about z.
    /// </summary>
    private static double[] RotationDifference(double[] v1, double[] v2)
    {
        double[] a = Nrm(v1), b = Nrm(v2);
        double[] axis = Cross(a, b);
        double n = VfMath.Norm3(axis[0], axis[1], axis[2]);
        if (n > 1.1920929e-7)
        {
            axis = new[] { axis[0] / n, axis[1] / n, axis[2] / n };
            double ang = Dot(a, b) >= 0
                ? 2 * VfDetMath.Asin(Math.Min(1, VfMath.Norm3(a[0] - b[0], a[1] - b[1], a[2] - b[2]) / 2))
                : Math.PI - 2 * VfDetMath.Asin(Math.Min(1, VfMath.Norm3(a[0] + b[0], a[1] + b[1], a[2] + b[2]) / 2));
            return QAxis(axis, ang);
        }
        if (Dot(a, b) > 0) return new[] { 1.0, 0, 0, 0 };
        // For opposite vectors the cross product vanishes, so any perpendicular axis works; it is
        // built from the smallest component of a to stay well away from zero length.
        double[] ortho = Math.Abs(a[0]) < Math.Abs(a[1]) && Math.Abs(a[0]) < Math.Abs(a[2]) ? new[] { 0.0, -a[2], a[1] }
            : Math.Abs(a[1]) < Math.Abs(a[2]) ? new[] { -a[2], 0.0, a[0] }
            : new[] { -a[1], a[0], 0.0 };
        return QAxis(Nrm(ortho), Math.PI);
    }

    // ---- hands ----

    private double[] PalmNormal(string side)
    {
        // Palm normal is the cross product of the middle finger direction and the index-to-little
        // knuckle direction, so its sign depends on which hand it is and is fixed by the cached
        // sign.
        double[] dir = Nrm(Sub(Tail("Middle_bone2_" + side), Head("Middle_bone2_" + side)));
        double[] across = Nrm(Sub(Head("Little_bone2_" + side), Head("Index_bone2_" + side)));
        double[] n = Nrm(Cross(dir, across));
        if (!_palmSign.ContainsKey(side))
        {
            // On the first call the sign is chosen so the normal points toward +X for R and -X for
            // L.
            double[] outward = side == "R" ? new[] { 1.0, 0, 0 } : new[] { -1.0, 0, 0 };
            _palmSign[side] = Dot(n, outward) > 0 ? 1 : -1;
        }
        return Scale(n, _palmSign[side]);
    }

    /// <summary>
    /// Wrist is the forearm tail, the direction points from it to the middle knuckle, and the palm
    /// normal is made perpendicular to that direction.
    /// </summary>
    private (double[] Wrist, double[] Dir, double[] Normal) HandFrame(string side)
    {
        double[] wrist = Tail("Lower_arm_" + side);
        double[] dir = Nrm(Sub(Head("Middle_bone2_" + side), wrist));
        double[] n = PalmNormal(side);
        n = Nrm(Sub(n, Scale(dir, Dot(n, dir))));
        return (wrist, dir, n);
    }

    /// <summary>
    /// Finds the rotation taking the current hand frame (direction, normal, their cross) onto the
    /// target frame, then splits it into a twist about the forearm axis and the remaining swing;
    /// the twist is wrapped to [-180, 180] and clamped to maxTwist degrees, and the swing angle is
    /// capped at maxBend with its axis kept.
    /// </summary>
    private (double TwistDeg, double[] SwingAxis, double SwingDeg) OrientHand(string side, double[] dTarget, double[] nTarget, double maxBend, double maxTwist)
    {
        var (_, d0, n0) = HandFrame(side);
        double[] d1 = Nrm(dTarget);
        double[] n1 = Nrm(Sub(nTarget, Scale(d1, Dot(nTarget, d1))));
        double[] c0 = Cross(d0, n0);
        double[] c1 = Cross(d1, n1);
        double[] m0 = { d0[0], n0[0], c0[0], d0[1], n0[1], c0[1], d0[2], n0[2], c0[2] };
        double[] q = M3ToQ(Mul3(new[] { d1[0], n1[0], c1[0], d1[1], n1[1], c1[1], d1[2], n1[2], c1[2] }, T3(m0)));
        double[] fa = Nrm(Sub(Tail("Lower_arm_" + side), Head("Lower_arm_" + side)));
        double proj = q[1] * fa[0] + q[2] * fa[1] + q[3] * fa[2];
        // Twist keeps w and the part of the vector along the forearm; when that nearly vanishes,
        // as for a half turn about an axis across the forearm, identity is used so QNorm never
        // divides by zero.
        double[] twist = { q[0], proj * fa[0], proj * fa[1], proj * fa[2] };
        twist = Math.Sqrt(twist[0] * twist[0] + twist[1] * twist[1] + twist[2] * twist[2] + twist[3] * twist[3]) < 1e-9
            ? new[] { 1.0, 0, 0, 0 } : QNorm(twist);
        // q = swing * twist, so the twist is applied first; ApplyHand keeps that order.
        double[] swing = QMul(q, QInv(twist));
        var (tAx, tAng) = ToAxisAngle(twist);
        double tDeg = tAng * 180 / Math.PI * (Dot(tAx, fa) >= 0 ? 1 : -1);
        if (tDeg > 180) tDeg -= 360;
        if (tDeg < -180) tDeg += 360;
        tDeg = Math.Max(-maxTwist, Math.Min(maxTwist, tDeg));
        var (sAx, sAng) = ToAxisAngle(swing);
        return (tDeg, sAx, Math.Min(sAng * 180 / Math.PI, maxBend));
    }

    private void ApplyHand(string side, double tDeg, double[] sAxis, double sDeg)
    {
        double[] fa = Nrm(Sub(Tail("Lower_arm_" + side), Head("Lower_arm_" + side)));
        // The two twist bones take a third and two thirds of the twist, then every finger root
        // takes the full twist and the swing, each about its own head; the forearm axis is read
        // once so all rotations share it.
        RotWorld("Lower_arm_twist_" + side, fa, tDeg / 3);
        RotWorld("Lower_arm_twist2_" + side, fa, tDeg * 2 / 3);
        foreach (string f in FingerRoots) RotWorld(f + "_bone1_" + side, fa, tDeg);
        foreach (string f in FingerRoots) RotWorld(f + "_bone1_" + side, sAxis, sDeg);
    }

    /// <summary>
    /// Sums the vocabulary angles and the "bone.axis" adjustments per bone and axis, resets bones 2
    /// and up to identity, and multiplies each rotation onto the bone's quaternion in local space;
    /// bone1 keeps the orientation ApplyHand gave it.
    /// </summary>
    private void HandShape(string side, string name, IReadOnlyDictionary<string, double> adjust)
    {
        var ang = new Dictionary<(string Bone, string Axis), double>();
        foreach (var (bone, axis, deg) in _voc.Shapes[name][side])
            ang[(bone, axis)] = ang.GetValueOrDefault((bone, axis)) + deg;
        foreach (var (key, val) in adjust)
        {
            string[] p = key.Split('.');
            ang[(p[0], p[1])] = ang.GetValueOrDefault((p[0], p[1])) + val;
        }
        // The thumb has bones 2 and 3 reset, the other fingers bones 2 to 4.
        foreach (var (finger, bones) in new[] { ("Thumb", new[] { 2, 3 }), ("Index", new[] { 2, 3, 4 }), ("Middle", new[] { 2, 3, 4 }), ("Ring", new[] { 2, 3, 4 }), ("Little", new[] { 2, 3, 4 }) })
            foreach (int b in bones)
                _quat[_idx[$"{finger}_bone{b}_{side}"]] = new[] { 1.0, 0, 0, 0 };
        // Bones are taken in ordinal order and axes as spread, bend, twist, so the composed
        // rotation is the same on every call for a given set of angles.
        foreach (string bone in ang.Keys.Select(k => k.Bone).Distinct().OrderBy(b => b, StringComparer.Ordinal))
        {
            int i = _idx[bone + "_" + side];
            foreach (string axis in new[] { "spread", "bend", "twist" })
            {
                double v = ang.GetValueOrDefault((bone, axis));
                if (v != 0)
                    _quat[i] = QMul(_quat[i], QAxis(_voc.Axes[bone + "_" + side][axis], v * Math.PI / 180));
            }
        }
        // _quat was written directly, so each finger's subtree is refreshed: the thumb from bone1
        // because a shape may rotate Thumb_bone1, the others from bone2.
        foreach (string f in FingerRoots)
            UpdateFrom(_idx[$"{f}_bone{(f == "Thumb" ? 1 : 2)}_{side}"]);
    }

    /// <summary>
    /// Orients the wrist toward the target with an 85 degree swing cap and a 100 degree twist cap,
    /// then shapes the fingers from live shapes, else from the plan frame t (clamped to the last
    /// frame), else from the default shape.
    /// </summary>
    private void HandStep(string side, int t, Dictionary<string, (double[], double[])> targets)
    {
        var (d, n) = targets[side];
        var (twist, axis, bend) = OrientHand(side, d, n, 85, 100);
        ApplyHand(side, twist, axis, bend);
        if (_liveHands != null)
        {
            // A side missing from the live shapes falls back to "relaxed" with no adjustments.
            var h = _liveHands.TryGetValue(side, out var g)
                ? g
                : ("relaxed", new Dictionary<string, double>());
            HandShape(side, h.Item1, h.Item2);
            return;
        }
        if (_plan != null)
        {
            var f = _plan.Frames[Math.Min(t, _plan.Frames.Count - 1)];
            HandSelect.HandChoice c = side == "L" ? f.Item2 : f.Item3;
            HandShape(side, c.Name, c.Adjust);
            return;
        }
        HandShape(side, _defaultShape, new Dictionary<string, double>());
    }

    // ---- fingers out of the torso ----

    private FingerOutPose? FingerOutAt(string side, (double[], double)[] pts, FingerOutOptions o)
    {
        // One matrix per torso-field bone, rest times inverse pose, handed to SdPosed together
        // with each posed query point.
        double[][] inv = VfTorsoField.Bones.Select(bn => VfMath.Mul4(_rest[_idx[bn]], VfMath.Inverse(_pose[_idx[bn]], 4))).ToArray();
        double[] wm = _pose[_idx["Middle_bone1_" + side]];
        double[] head = Head("Middle_bone1_" + side);
        double[] tail = Tail("Middle_bone1_" + side);
        // Without a ramp, a hand whose Middle_bone1 midpoint has no distance or is farther than
        // Reach is skipped, and the caller treats null as no correction.
        if (double.IsNaN(o.RampCm))
        {
            double? sd = o.Field.SdPosed(inv, (head[0] + tail[0]) / 2, (head[1] + tail[1]) / 2, (head[2] + tail[2]) / 2, -1);
            if (!sd.HasValue || sd.Value > o.Reach) return null;
        }
        // Sample points, given in Middle_bone1's frame, are moved to world space and stored
        // relative to that bone's head with their radius.
        var rel = pts.Select(p =>
        {
            var w = new double[3];
            VfMath.MulPoint(wm, p.Item1, w);
            return (w[0] - head[0], w[1] - head[1], w[2] - head[2], p.Item2);
        }).ToArray();
        return new FingerOutPose(inv, head, rel);
    }

    /// <summary>
    /// Rotates the stored offsets about the head by rotation vector w and returns the smallest
    /// signed distance minus point radius and margin; points without a distance are ignored, and
    /// infinity is returned when none has one.
    /// </summary>
    private static double FingerClearance(FingerOutPose fp, double[] w, FingerOutOptions o)
    {
        double margin = o.MarginCm / 100;
        var r = new double[9];
        VfMath.Rodrigues(w[0], w[1], w[2], r);
        double min = double.PositiveInfinity;
        foreach (var (x, y, z, rad) in fp.P)
        {
            double px = fp.Head[0] + r[0] * x + r[1] * y + r[2] * z;
            double py = fp.Head[1] + r[3] * x + r[4] * y + r[5] * z;
            double pz = fp.Head[2] + r[6] * x + r[7] * y + r[8] * z;
            double? sd = o.Field.SdPosed(fp.Inv, px, py, pz, -1);
            if (sd.HasValue) min = Math.Min(min, sd.Value - rad - margin);
        }
        return min;
    }

    /// <summary>
    /// Returns the prior unchanged when already clear; otherwise it bounded-least-squares-fits a
    /// rotation vector whose residuals are each point's depth inside radius plus margin in 1 cm
    /// units and the departure from the prior in 0.1 rad units. Example: a point 0.5 cm too deep
    /// gives residual 0.5.
    /// </summary>
    private static double[] SolveFingerOut(FingerOutPose fp, double[] prior, FingerOutOptions o)
    {
        if (FingerClearance(fp, prior, o) >= 0) return prior;
        var P = fp.P;
        double[] head = fp.Head;
        double[][] inv = fp.Inv;
        double margin = o.MarginCm / 100;
        double[] lo = { -Math.PI, -Math.PI, -Math.PI };
        double[] hi = { Math.PI, Math.PI, Math.PI };
        return BodyFit.Lm(w =>
        {
            var r = new double[9];
            VfMath.Rodrigues(w[0], w[1], w[2], r);
            var res = new double[P.Length + 3];
            for (int k = 0; k < P.Length; k++)
            {
                var (x, y, z, rad) = P[k];
                double px = head[0] + r[0] * x + r[1] * y + r[2] * z;
                double py = head[1] + r[3] * x + r[4] * y + r[5] * z;
                double pz = head[2] + r[6] * x + r[7] * y + r[8] * z;
                double? sd = o.Field.SdPosed(inv, px, py, pz, -1);
                res[k] = sd.HasValue ? Math.Max(0, rad + margin - sd.Value) / 0.01 : 0;
            }
            for (int j = 0; j < 3; j++) res[P.Length + j] = (w[j] - prior[j]) / 0.1;
            return res;
        }, prior, 20, lo, hi, 0).Item1;
    }

    /// <summary>
    /// Turns every finger root by the same world rotation, each about its own head; a zero vector
    /// leaves the pose untouched.
    /// </summary>
    private void ApplyFingerOut(string side, double[] w)
    {
        double ang = VfMath.Norm3(w[0], w[1], w[2]);
        if (ang < 1e-9) return;
        double[] axis = { w[0] / ang, w[1] / ang, w[2] / ang };
        foreach (string f in FingerRoots) RotWorld(f + "_bone1_" + side, axis, ang * 180 / Math.PI);
    }

    /// <summary>
    /// Shapes the hand on a rest skeleton and samples thumb bones 2 and 3 tails (radius 1 cm) and,
    /// for each other finger, the bone3 head and bone4 tail (0.8 cm) in Middle_bone1's frame. It
    /// resets the pose before and after, so the current pose is lost and the caller must repose.
    /// </summary>
    public (double[], double)[] FingerPointsLocal(string side, string name, IReadOnlyDictionary<string, double> adjust)
    {
        ResetPose();
        HandShape(side, name, adjust);
        double[] inv = VfMath.Inverse(_pose[_idx["Middle_bone1_" + side]], 4);
        var o = new List<(double[], double)>();
        void P(double[] p, double r)
        {
            var e = new double[3];
            VfMath.MulPoint(inv, new[] { p[0], p[1], p[2], 1.0 }, e);
            o.Add((new[] { e[0], e[1], e[2], 1.0 }, r));
        }
        P(Tail("Thumb_bone2_" + side), 0.01);
        P(Tail("Thumb_bone3_" + side), 0.01);
        foreach (string f in new[] { "Index", "Middle", "Ring", "Little" })
        {
            P(Head(f + "_bone3_" + side), 0.008);
            P(Tail(f + "_bone4_" + side), 0.008);
        }
        ResetPose();
        return o.ToArray();
    }

    // ---- arms ----

    private Dictionary<string, (double[], double[])> BasePose(BodyFit.FrameResult fr)
    {
        // Starts from rest, copies every fitted rotation except Middle_bone1 ones, and sets Root's
        // translation; every fitted key and the Root bone must exist in the rig.
        ResetPose();
        foreach (var (key, q) in fr.Quat)
            if (!key.StartsWith("Middle_bone1", StringComparison.Ordinal))
                _quat[_idx[key]] = (double[])q.Clone();
        _loc[_idx["Root"]] = (double[])fr.RootLoc.Clone();
        Update();
        var targets = new Dictionary<string, (double[], double[])>();
        foreach (string s in new[] { "L", "R" })
        {
            // Targets are the rest hand direction and normal rotated by the frame's fitted hand
            // rotation, one pair per side.
            double[] rot = fr.HandRot[s];
            var (d, n) = _restHand[s];
            targets[s] = (Mul3v(rot, d), Mul3v(rot, n));
        }
        return targets;
    }

    /// <summary>
    /// Two-bone IK by the law of cosines: distance is capped at 99.9% of full reach so the elbow
    /// height stays real, a is the elbow's foot along shoulder-to-wrist, h its height toward the
    /// pole. Example: l1 = 0.3, l2 = 0.25, d = 0.4 gives a = 0.234375 and h = 0.187.
    /// </summary>
    private (double[] Up, double[] Low) TwoBone(string side, double[] wrist, double[] pole)
    {
        double[] sh = Head("Upper_arm_" + side);
        double l1 = Norm(Sub(Tail("Upper_arm_" + side), sh));
        double l2 = Norm(Sub(Tail("Lower_arm_" + side), Head("Lower_arm_" + side)));
        double d = Math.Min(Norm(Sub(wrist, sh)), (l1 + l2) * 0.999);
        double[] dir = Nrm(Sub(wrist, sh));
        double[] w = { sh[0] + dir[0] * d, sh[1] + dir[1] * d, sh[2] + dir[2] * d };
        double a = (l1 * l1 - l2 * l2 + d * d) / (2 * d);
        double h = Math.Sqrt(Math.Max(l1 * l1 - a * a, 0));
        // The pole is made perpendicular to the shoulder-to-wrist line, so only its side, not its
        // length or slant, sets the bend plane.
        double[] up = Nrm(Sub(pole, Scale(dir, Dot(pole, dir))));
        double[] elbow = { sh[0] + dir[0] * a + up[0] * h, sh[1] + dir[1] * a + up[1] * h, sh[2] + dir[2] * a + up[2] * h };
        return (Nrm(Sub(elbow, sh)), Nrm(Sub(w, elbow)));
    }

    private Dictionary<string, double[]> ArmPoles()
    {
        var poles = new Dictionary<string, double[]>();
        foreach (string s in new[] { "L", "R" })
        {
            double[] sh = Head("Upper_arm_" + s);
            double[] elbow = Sub(Head("Lower_arm_" + s), sh);
            double[] dir = Nrm(Sub(Tail("Lower_arm_" + s), sh));
            // Elbow offset from the shoulder minus its part along the shoulder-to-wrist line, so
            // re-solving keeps the current bend plane.
            poles[s] = Sub(elbow, Scale(dir, Dot(elbow, dir)));
        }
        return poles;
    }

    private void PlaceWrist(string s, int t, Dictionary<string, (double[], double[])> targets, double[] wp, double[] pole)
    {
        // Clears twist and finger offsets because HandStep rotates on top of whatever is there;
        // without this a second placement would stack the hand rotation twice.
        foreach (string b in new[] { "Lower_arm_twist_" + s, "Lower_arm_twist2_" + s }
                     .Concat(FingerRoots.SelectMany(f => new[] { 1, 2, 3, 4 }.Select(j => $"{f}_bone{j}_{s}"))))
        {
            if (_idx.TryGetValue(b, out int i))
            {
                _loc[i] = new double[3];
                _quat[i] = new[] { 1.0, 0, 0, 0 };
            }
        }
        Update();
        // Solves the elbow for the new wrist, aims upper then lower arm, and re-applies the hand
        // toward the targets.
        var (up, low) = TwoBone(s, wp, pole);
        Aim("Upper_arm_" + s, up);
        Aim("Lower_arm_" + s, low);
        HandStep(s, t, targets);
    }

    // ---- hand touch correction ----

    private static (double[] W, bool[] On) TouchWeights(VfVideo mp, int n, int fade)
    {
        var on = new bool[n];
        for (int i = 0; i < Math.Min(n, mp.Frames.Count); i++)
        {
            var hands = mp.Frames[i].Hands;
            // A default tuple has a null landmark array, so a frame missing either hand is left
            // off.
            double[][] L = hands.FirstOrDefault(x => x.Item1 == "L").Item2;
            double[][] R = hands.FirstOrDefault(x => x.Item1 == "R").Item2;
            if (L != null && R != null)
            {
                double W = mp.Width, H = mp.Height;
                double Px(double[] a, double[] b) => Math.Sqrt(VfDetMath.Pow((a[0] - b[0]) * W, 2) + VfDetMath.Pow((a[1] - b[1]) * H, 2));
                // Hand size is the mean wrist-to-landmark-9 distance in pixels; both pairs must be
                // closer than a quarter of it.
                double size = (Px(L[9], L[0]) + Px(R[9], R[0])) / 2;
                on[i] = TouchPairs.All(p => Px(L[p.Landmark], R[p.Landmark]) < 0.25 * size);
            }
        }
        double[] w = on.Select(x => x ? 1.0 : 0.0).ToArray();
        int[] hit = Enumerable.Range(0, n).Where(i => on[i]).ToArray();
        for (int i = 0; i < n; i++)
        {
            if (on[i]) continue;
            int k = i;
            int d = hit.Length != 0 ? hit.Min(j => Math.Abs(k - j)) : 99;
            w[i] = d <= fade ? 0.5 * (1 + VfDetMath.Cos(Math.PI * d / (fade + 1))) : 0;
        }
        return (w, on);
    }

    /// <summary>
    /// Skins the body mesh by each bone's pose times inverse rest and asks it for the front Y at
    /// each point; a null answer leaves that point unconstrained.
    /// </summary>
    private Dictionary<string, double?> TorsoFront(VfBodyMesh body, Dictionary<string, double[]> pts)
    {
        var skin = new Dictionary<string, double[]>();
        for (int i = 0; i < _names.Length; i++)
            skin[_names[i]] = VfMath.Mul4(_pose[i], VfMath.Inverse(_rest[i], 4));
        if (!ReferenceEquals(_deformMesh, body))
        {
            _deformMesh = body;
            _deformBuf = new Dictionary<int, double[]>();
        }
        var V = _deformBuf!;
        body.DeformInto(skin, V);
        return pts.ToDictionary(kv => kv.Key, kv => body.FrontY(V, kv.Value[0], kv.Value[1], kv.Value[2]));
    }

    /// <summary>
    /// Solves 12 unknowns, a rotation vector about the wrist and a wrist shift per hand, by damped
    /// Gauss-Newton from zero, so a solution means the change needed to make the hands meet and
    /// match the image.
    /// </summary>
    private static Dictionary<string, (double[] Rot, double[] Shift)> SolveTouch(
        Dictionary<string, (double[] W, Dictionary<string, double[]> Offs)> geo,
        Dictionary<string, double[][]> img, double[] cam,
        Dictionary<string, Dictionary<string, double?>>? front, TouchOptions o)
    {
        static double Sq(double[] v)
        {
            double s = 0;
            foreach (double x in v) s += x * x;
            return s;
        }

        // cam[0] is a scale and cam[1], cam[2] an image offset; with 12 or more entries rows
        // cam[3..5] and cam[9..11] project, otherwise X and Z are used directly, and image Y grows
        // opposite to the projected axis.
        double scale = cam[0], cu = cam[1], cv = cam[2];
        bool camRot = cam.Length >= 12;
        double margin = o.FrontCm / 100;
        string[] sides = { "L", "R" };
        var slot = new Dictionary<string, int>[2];
        var offs = new double[2][][];
        var geoW = new double[2][];
        for (int q = 0; q < 2; q++)
        {
            var (w, named) = geo[sides[q]];
            slot[q] = new Dictionary<string, int>();
            var list = new List<double[]>();
            foreach (var (name, off) in named)
            {
                slot[q][name] = list.Count;
                list.Add(off);
            }
            // The wrist gets the slot after all named offsets, matching where Place writes it.
            slot[q]["W"] = list.Count;
            offs[q] = list.ToArray();
            geoW[q] = w;
        }
        var pts = new[] { new double[(offs[0].Length + 1) * 3], new double[(offs[1].Length + 1) * 3] };
        var r3 = new double[9];
        var pairIdx = new[] { (slot[0]["idx"], slot[1]["idx"], 8), (slot[0]["th"], slot[1]["th"], 4) };
        var vecIdx = new (int From, int To, int L0, int L1, bool Ang)[2][];
        for (int k = 0; k < 2; k++)
            vecIdx[k] = Vec2d.Select(e => (slot[k][e.From], slot[k][e.To], e.L0, e.L1,
                (e.From == "thm" || e.From == "thip") && o.ThumbDeg != 0)).ToArray();
        var im2 = new[] { img["L"], img["R"] };
        int[]? frontIdx = null;
        double?[]? frontYs = null;
        if (front != null)
        {
            frontIdx = new int[2 * FrontPts.Length];
            frontYs = new double?[2 * FrontPts.Length];
            for (int q = 0; q < 2; q++)
                for (int j = 0; j < FrontPts.Length; j++)
                {
                    frontIdx[q * FrontPts.Length + j] = slot[q][FrontPts[j]];
                    frontYs[q * FrontPts.Length + j] = front[sides[q]].GetValueOrDefault(FrontPts[j]);
                }
        }
        // Ten rows for the two contact pairs (3D gap plus 2D position), two per hand vector plus
        // one per angle row, one per front point when a body is given, and twelve regularisers.
        int m = 10 + (front != null ? 2 * FrontPts.Length : 0) + 12;
        for (int q = 0; q < 2; q++)
            foreach (var v in vecIdx[q])
                m += v.Ang ? 3 : 2;

        void Project(double x0, double x1, double x2, out double px, out double py)
        {
            if (camRot)
            {
                px = cu + scale * (cam[3] * x0 + cam[4] * x1 + cam[5] * x2);
                py = cv - scale * (cam[9] * x0 + cam[10] * x1 + cam[11] * x2);
                return;
            }
            px = cu + scale * x0;
            py = cv - scale * x2;
        }

        void Place(double[] x)
        {
            for (int q = 0; q < 2; q++)
            {
                VfMath.Rodrigues(x[6 * q], x[6 * q + 1], x[6 * q + 2], r3);
                double bx = geoW[q][0] + x[6 * q + 3];
                double by = geoW[q][1] + x[6 * q + 4];
                double bz = geoW[q][2] + x[6 * q + 5];
                double[] p = pts[q];
                double[][] of = offs[q];
                for (int h = 0; h < of.Length; h++)
                {
                    double[] d = of[h];
                    p[3 * h] = bx + r3[0] * d[0] + r3[1] * d[1] + r3[2] * d[2];
                    p[3 * h + 1] = by + r3[3] * d[0] + r3[4] * d[1] + r3[5] * d[2];
                    p[3 * h + 2] = bz + r3[6] * d[0] + r3[7] * d[1] + r3[8] * d[2];
                }
                int wi = 3 * of.Length;
                p[wi] = bx;
                p[wi + 1] = by;
                p[wi + 2] = bz;
            }
        }

        void Residuals(double[] x, double[] r)
        {
            Place(x);
            int ri = 0;
            double[] pl = pts[0], pr = pts[1];
            foreach (var (li, rj, lm) in pairIdx)
            {
                int i = 3 * li, j = 3 * rj;
                // The 3D gap between the two hands' points is in 5 mm units, and the projected
                // midpoint's offset from the mean of the two landmarks is in units of scale * 0.01
                // pixels.
                r[ri++] = (pl[i] - pr[j]) / 0.005;
                r[ri++] = (pl[i + 1] - pr[j + 1]) / 0.005;
                r[ri++] = (pl[i + 2] - pr[j + 2]) / 0.005;
                Project((pl[i] + pr[j]) / 2, (pl[i + 1] + pr[j + 1]) / 2, (pl[i + 2] + pr[j + 2]) / 2, out double px, out double py);
                double ux = (im2[0][lm][0] + im2[1][lm][0]) / 2;
                double uy = (im2[0][lm][1] + im2[1][lm][1]) / 2;
                r[ri++] = (px - ux) / (scale * 0.01);
                r[ri++] = (py - uy) / (scale * 0.01);
            }
            for (int q = 0; q < 2; q++)
            {
                double[][] lmk = im2[q];
                double[] p = pts[q];
                double hand = Math.Sqrt(VfDetMath.Pow(lmk[9][0] - lmk[0][0], 2) + VfDetMath.Pow(lmk[9][1] - lmk[0][1], 2));
                foreach (var (from, to, l0, l1, ang) in vecIdx[q])
                {
                    Project(p[3 * to], p[3 * to + 1], p[3 * to + 2], out double tx, out double ty);
                    Project(p[3 * from], p[3 * from + 1], p[3 * from + 2], out double fx, out double fy);
                    double dx = tx - fx, dy = ty - fy;
                    double ix = lmk[l1][0] - lmk[l0][0], iy = lmk[l1][1] - lmk[l0][1];
                    // Projected vector error is measured in units of 15% of the hand's image
                    // length, and the angle error in units of ThumbDeg degrees.
                    r[ri++] = (dx - ix) / (0.15 * hand);
                    r[ri++] = (dy - iy) / (0.15 * hand);
                    if (ang) r[ri++] = SignedAngle(dx, dy, ix, iy) * 180 / Math.PI / o.ThumbDeg;
                }
            }
            if (frontIdx != null)
            {
                for (int q = 0; q < 2; q++)
                    for (int j = 0; j < FrontPts.Length; j++)
                    {
                        double? y = frontYs![q * FrontPts.Length + j];
                        // Only penetration counts: zero while the point stays at least FrontCm
                        // below the front Y, then rising by one per 3 mm.
                        r[ri++] = y.HasValue ? Math.Max(0, pts[q][3 * frontIdx[q * FrontPts.Length + j] + 1] - (y.Value - margin)) / 0.003 : 0;
                    }
            }
            for (int q = 0; q < 2; q++)
            {
                // Regularisers keep rotations in 60-degree units and shifts in 10 cm units, so
                // small corrections are preferred.
                for (int k = 0; k < 3; k++) r[ri++] = x[6 * q + k] * 180 / Math.PI / 60;
                for (int k = 3; k < 6; k++) r[ri++] = x[6 * q + k] / 0.1;
            }
            // Guards the row count, which must equal m for the buffers sized from it.
            if (ri != m) throw new InvalidOperationException($"SolveTouch の残差の数が合わない（{ri}≠{m}）");
        }

        var xs = new double[12];
        double lambda = 0.01;
        var res = new double[m];
        Residuals(xs, res);
        var resTry = new double[m];
        var resJ = new double[m];
        var xJ = new double[12];
        var xTry = new double[12];
        var J = new double[12][];
        for (int p = 0; p < 12; p++) J[p] = new double[m];
        var g = new double[12];
        var JtJ = new double[144];
        var A = new double[144];
        var step = new double[12];
        for (int it = 0; it < 60; it++)
        {
            // Forward-difference Jacobian with step 1e-5, stored one row per parameter.
            for (int p = 0; p < 12; p++)
            {
                Array.Copy(xs, xJ, 12);
                xJ[p] += 1e-5;
                Residuals(xJ, resJ);
                for (int k = 0; k < m; k++) J[p][k] = (resJ[k] - res[k]) / 1e-5;
            }
            for (int p = 0; p < 12; p++)
            {
                double acc = 0;
                for (int k = 0; k < m; k++) acc += J[p][k] * res[k];
                g[p] = acc;
                for (int q = 0; q < 12; q++)
                {
                    double jj = 0;
                    for (int k = 0; k < m; k++) jj += J[p][k] * J[q][k];
                    JtJ[p * 12 + q] = jj;
                }
            }
            for (int p = 0; p < 12; p++)
            {
                for (int q = 0; q < 12; q++)
                    A[p * 12 + q] = JtJ[p * 12 + q] + (p == q ? lambda * (JtJ[p * 12 + p] + 1e-9) : 0);
                step[p] = -g[p];
            }
            VfMath.Solve(A, step, 12);
            for (int p = 0; p < 12; p++) xTry[p] = xs[p] + step[p];
            Residuals(xTry, resTry);
            // A lower cost keeps the step and relaxes damping by 0.3, stopping once the step is
            // below 1e-7; otherwise damping grows tenfold and the step is retried from the same
            // point, for at most 60 rounds.
            if (Sq(resTry) < Sq(res))
            {
                (xs, xTry) = (xTry, xs);
                (res, resTry) = (resTry, res);
                lambda *= 0.3;
                if (Math.Sqrt(Sq(step)) < 1e-7) break;
                continue;
            }
            lambda *= 10;
        }

        var result = new Dictionary<string, (double[] Rot, double[] Shift)>();
        for (int q = 0; q < 2; q++)
        {
            var rot = new double[9];
            VfMath.Rodrigues(xs[6 * q], xs[6 * q + 1], xs[6 * q + 2], rot);
            result[sides[q]] = (rot, new[] { xs[6 * q + 3], xs[6 * q + 4], xs[6 * q + 5] });
        }
        return result;
    }

    /// <summary>
    /// Uses landmarks from the frame nearest t that shows both hands, earlier on ties, scaled from
    /// normalised to pixels; at least one such frame must exist or both[0] throws.
    /// </summary>
    private Dictionary<string, (double[], double[])> OrientSolve(int t, Dictionary<string, (double[], double[])> targets, double[] cam, TouchOptions o)
    {
        VfVideo mp = o.Mp;
        int[] both = Enumerable.Range(0, mp.Frames.Count)
            .Where(j => mp.Frames[j].Hands.Any(h => h.Item1 == "L") && mp.Frames[j].Hands.Any(h => h.Item1 == "R"))
            .ToArray();
        int best = both[0];
        foreach (int f in both)
            if (Math.Abs(f - t) < Math.Abs(best - t)) best = f;
        var img = new Dictionary<string, double[][]>();
        foreach (string sd in new[] { "L", "R" })
            img[sd] = mp.Frames[best].Hands.First(h => h.Item1 == sd).Item2
                .Select(p => new[] { p[0] * mp.Width, p[1] * mp.Height }).ToArray();
        return OrientSolveImg(t, targets, cam, img, o);
    }

    /// <summary>
    /// Runs three rounds of measuring the posed hands, solving, rotating the targets and moving the
    /// wrists, so each round works from the previous result. Returns per side the total rotation
    /// vector between the starting and final hand frames and the total wrist shift, the form
    /// ApplyCorr takes. targets is rewritten in place.
    /// </summary>
    private Dictionary<string, (double[], double[])> OrientSolveImg(int t, Dictionary<string, (double[], double[])> targets, double[] cam,
        Dictionary<string, double[][]> img, TouchOptions o)
    {
        // Poles are taken once from the starting pose so every round bends the elbows in the same
        // plane.
        var poles = ArmPoles();
        var start = new Dictionary<string, (double[] D, double[] N, double[] Wrist)>();
        foreach (string s in new[] { "L", "R" })
            start[s] = (targets[s].Item1, targets[s].Item2, Tail("Lower_arm_" + s));
        for (int it = 0; it < 3; it++)
        {
            var geo = new Dictionary<string, (double[] W, Dictionary<string, double[]> Offs)>();
            foreach (string s in new[] { "L", "R" })
            {
                double[] w = Tail("Lower_arm_" + s);
                geo[s] = (w, new Dictionary<string, double[]>
                {
                    ["idx"] = Sub(Tail("Index_bone4_" + s), w),
                    ["th"] = Sub(Tail("Thumb_bone3_" + s), w),
                    ["thm"] = Sub(Head("Thumb_bone2_" + s), w),
                    ["mid"] = Sub(Head("Middle_bone2_" + s), w),
                    ["imcp"] = Sub(Head("Index_bone2_" + s), w),
                    ["lmcp"] = Sub(Head("Little_bone2_" + s), w),
                    ["thip"] = Sub(Head("Thumb_bone3_" + s), w)
                });
            }
            Dictionary<string, Dictionary<string, double?>>? front = null;
            if (o.Body != null)
            {
                front = new Dictionary<string, Dictionary<string, double?>>();
                foreach (string s in new[] { "L", "R" })
                    front[s] = TorsoFront(o.Body, FrontPts.ToDictionary(nm => nm, nm =>
                    {
                        double[] off = geo[s].Offs[nm];
                        return new[] { geo[s].W[0] + off[0], geo[s].W[1] + off[1], geo[s].W[2] + off[2] };
                    }));
            }
            var sol = SolveTouch(geo, img, cam, front, o);
            foreach (string s in new[] { "L", "R" })
            {
                var (rot, shift) = sol[s];
                var (d, n) = targets[s];
                targets[s] = (Mul3v(rot, d), Mul3v(rot, n));
                double[] w = Tail("Lower_arm_" + s);
                PlaceWrist(s, t, targets, new[] { w[0] + shift[0], w[1] + shift[1], w[2] + shift[2] }, poles[s]);
            }
        }
        var res = new Dictionary<string, (double[], double[])>();
        foreach (string s in new[] { "L", "R" })
        {
            var (d0, n0, w0) = start[s];
            double[] c0 = Cross(d0, n0);
            var (d1, n1) = targets[s];
            double[] c1 = Cross(d1, n1);
            double[] m0 = { d0[0], n0[0], c0[0], d0[1], n0[1], c0[1], d0[2], n0[2], c0[2] };
            var (ax, ang) = ToAxisAngle(M3ToQ(Mul3(new[] { d1[0], n1[0], c1[0], d1[1], n1[1], c1[1], d1[2], n1[2], c1[2] }, T3(m0))));
            res[s] = (Scale(ax, ang), Sub(Tail("Lower_arm_" + s), w0));
        }
        return res;
    }

    /// <summary>
    /// Rotates each side's targets by its rotation vector and moves its wrist by the shift, left
    /// then right, re-solving the arm each time.
    /// </summary>
    private void ApplyCorr(int t, Dictionary<string, (double[], double[])> targets, double[] c12)
    {
        var poles = ArmPoles();
        for (int q = 0; q < 2; q++)
        {
            string s = q == 0 ? "L" : "R";
            var rot = new double[9];
            VfMath.Rodrigues(c12[6 * q], c12[6 * q + 1], c12[6 * q + 2], rot);
            var (d, n) = targets[s];
            targets[s] = (Mul3v(rot, d), Mul3v(rot, n));
            double[] w = Tail("Lower_arm_" + s);
            PlaceWrist(s, t, targets, new[] { w[0] + c12[6 * q + 3], w[1] + c12[6 * q + 4], w[2] + c12[6 * q + 5] }, poles[s]);
        }
    }

    /// <summary>
    /// Solves only touching frames, gives faded neighbours the correction of their nearest solved
    /// frame (the earlier one on ties) times their weight, then optionally blurs with a Gaussian of
    /// sigma Smooth frames. Frames outside the clip add zero, so values taper at the ends; frames
    /// whose result is near zero are dropped.
    /// </summary>
    private Dictionary<int, double[]> TouchCorrections(BodyFit.Result fit, TouchOptions o)
    {
        int n = fit.Frames.Count;
        var (weight, on) = TouchWeights(o.Mp, n, o.Fade);
        var corr = new SortedDictionary<int, double[]>();
        for (int g = 0; g < n; g++)
        {
            if (!on[g]) continue;
            var targets = BasePose(fit.Frames[g]);
            foreach (string s in new[] { "L", "R" }) HandStep(s, g, targets);
            // A frame's own camera is used when it has exactly three numbers, else the clip
            // camera.
            var sol = OrientSolve(g, targets, fit.Frames[g].Cam.Length == 3 ? fit.Frames[g].Cam : fit.Cam, o);
            corr[g] = sol["L"].Item1.Concat(sol["L"].Item2).Concat(sol["R"].Item1).Concat(sol["R"].Item2).ToArray();
        }
        var scaled = new double[n][];
        for (int t = 0; t < n; t++)
        {
            scaled[t] = new double[12];
            if (weight[t] <= 0 || corr.Count == 0) continue;
            int k = t;
            int dmin = corr.Keys.Min(q => Math.Abs(q - k));
            int near = corr.ContainsKey(t) ? t : corr.Keys.First(j => Math.Abs(j - k) == dmin);
            for (int p = 0; p < 12; p++) scaled[t][p] = weight[t] * corr[near][p];
        }
        var result = new Dictionary<int, double[]>();
        if (o.Smooth > 0)
        {
            // The kernel spans three sigmas and is normalised; Smooth 2 gives radius 6 and 13
            // taps.
            int rad = (int)Math.Ceiling(3 * o.Smooth);
            var ker = new double[2 * rad + 1];
            double sum = 0;
            for (int u = -rad; u <= rad; u++)
                sum += ker[u + rad] = VfDetMath.Exp(-0.5 * (u / o.Smooth) * (u / o.Smooth));
            for (int w = 0; w < ker.Length; w++) ker[w] /= sum;
            for (int x = 0; x < n; x++)
            {
                var y = new double[12];
                for (int z = 0; z < 12; z++)
                {
                    double acc = 0;
                    for (int k = 0; k < ker.Length; k++)
                    {
                        int src = x + k - rad;
                        if (src >= 0 && src < n) acc += ker[k] * scaled[src][z];
                    }
                    y[z] = acc;
                }
                if (y.Max(v => Math.Abs(v)) > 1e-9) result[x] = y;
            }
        }
        else
        {
            for (int i = 0; i < n; i++)
                if (weight[i] > 0) result[i] = scaled[i];
        }
        return result;
    }

    // ---- animation ----

    public AniFile Build(BodyFit.Result fit, HandSelect.Plan? plan, IReadOnlyList<(string Name, string Parent)> rigdef, string animName,
        string defaultShape = "relaxed", List<Dictionary<string, double[]>>? bonesOut = null,
        TouchOptions? touch = null, FingerOutOptions? fingerOut = null)
    {
        _plan = plan;
        _defaultShape = defaultShape;
        Dictionary<int, double[]>? corr = touch != null ? TouchCorrections(fit, touch) : null;
        Dictionary<string, double[]>[]? foBar = null;
        (double[], double)[][][]? fingerPts = null;
        if (fingerOut != null)
        {
            var sw = Stopwatch.StartNew();
            int nF = fit.Frames.Count;
            // Sample points are built first because FingerPointsLocal resets the pose; the shape
            // follows the plan frame, clamped to its last frame, or the default shape.
            fingerPts = new[] { "L", "R" }.Select(sd => Enumerable.Range(0, nF).Select(t =>
            {
                HandSelect.HandChoice? c = plan == null ? null
                    : sd == "L" ? plan.Frames[Math.Min(t, plan.Frames.Count - 1)].Item2
                    : plan.Frames[Math.Min(t, plan.Frames.Count - 1)].Item3;
                return FingerPointsLocal(sd, c?.Name ?? defaultShape, c?.Adjust ?? new Dictionary<string, double>());
            }).ToArray()).ToArray();
            var raw = new double[2][][];
            var poses = new FingerOutPose?[2][];
            for (int h = 0; h < 2; h++)
            {
                raw[h] = new double[nF][];
                poses[h] = new FingerOutPose?[nF];
            }
            for (int f = 0; f < nF; f++)
            {
                var targets = BasePose(fit.Frames[f]);
                foreach (string s in new[] { "L", "R" }) HandStep(s, f, targets);
                if (corr != null && corr.TryGetValue(f, out var c12)) ApplyCorr(f, targets, c12);
                for (int h = 0; h < 2; h++)
                {
                    poses[h][f] = FingerOutAt(h == 0 ? "L" : "R", fingerPts[h][f], fingerOut);
                    // Each frame is solved alone from a zero prior; skipped hands get a zero
                    // rotation.
                    raw[h][f] = poses[h][f] is { } fp ? SolveFingerOut(fp, new double[3], fingerOut) : new double[3];
                }
            }
            foBar = new Dictionary<string, double[]>[nF];
            int rad = (int)Math.Ceiling(3 * fingerOut.Sigma);
            for (int f = 0; f < nF; f++)
            {
                foBar[f] = new Dictionary<string, double[]>();
                for (int h = 0; h < 2; h++)
                {
                    var acc = new double[3];
                    double wsum = 0;
                    // The Gaussian is renormalised by the weights inside the clip, so end frames
                    // are not pulled toward zero.
                    for (int k = Math.Max(0, f - rad); k <= Math.Min(nF - 1, f + rad); k++)
                    {
                        double wt = VfDetMath.Exp(-0.5 * (k - f) * (k - f) / (fingerOut.Sigma * fingerOut.Sigma));
                        for (int j = 0; j < 3; j++) acc[j] += wt * raw[h][k][j];
                        wsum += wt;
                    }
                    foBar[f][h == 0 ? "L" : "R"] = new[] { acc[0] / wsum, acc[1] / wsum, acc[2] / wsum };
                }
            }
            if (fingerOut.Sweeps > 0)
            {
                var cur = new double[2][][];
                for (int h = 0; h < 2; h++)
                {
                    string side = h == 0 ? "L" : "R";
                    cur[h] = Enumerable.Range(0, nF).Select(t => foBar[t][side]).ToArray();
                }
                for (int sweep = 0; sweep < fingerOut.Sweeps; sweep++)
                    for (int f = 0; f < nF; f++)
                        for (int h = 0; h < 2; h++)
                        {
                            // Each sweep starts a frame from the mean of its neighbours, or the
                            // single neighbour at an end, reading values already updated in this
                            // sweep; the clip needs at least two frames here.
                            double[] nb = f == 0 ? cur[h][1]
                                : f == nF - 1 ? cur[h][nF - 2]
                                : new[]
                                {
                                    (cur[h][f - 1][0] + cur[h][f + 1][0]) / 2,
                                    (cur[h][f - 1][1] + cur[h][f + 1][1]) / 2,
                                    (cur[h][f - 1][2] + cur[h][f + 1][2]) / 2
                                };
                            var fp = poses[h][f];
                            if (fp == null)
                                cur[h][f] = new[] { nb[0] * 0.7, nb[1] * 0.7, nb[2] * 0.7 };
                            else if (double.IsNaN(fingerOut.RampCm))
                                cur[h][f] = SolveFingerOut(fp, nb, fingerOut);
                            else
                            {
                                // The start is shrunk by 0.7 when the neighbour guess already
                                // clears by RampCm or more and not at all when it touches, e.g. 1
                                // cm clearance with RampCm 2 gives 0.85.
                                double k = 0.7 + 0.3 * (1 - Math.Clamp(FingerClearance(fp, nb, fingerOut) * 100 / fingerOut.RampCm, 0, 1));
                                cur[h][f] = SolveFingerOut(fp, new[] { nb[0] * k, nb[1] * k, nb[2] * k }, fingerOut);
                            }
                        }
                for (int f = 0; f < nF; f++)
                    for (int h = 0; h < 2; h++)
                        foBar[f][h == 0 ? "L" : "R"] = cur[h][f];
            }
            var trace = fingerOut.Trace;
            if (trace != null)
                for (int f = 0; f < nF; f++)
                    for (int h = 0; h < 2; h++)
                        trace(f, h, raw[h][f], foBar[f][h == 0 ? "L" : "R"], poses[h][f] != null);
            fingerOut.Ms = sw.Elapsed.TotalMilliseconds;
        }

        int fps = (int)Math.Round(fit.Fps);
        int nFrames = fit.Frames.Count;
        var tracked = rigdef.Where(b => b.Parent.Length > 0 || b.Name == "Root").ToList();
        var parentOf = rigdef.ToDictionary(b => b.Name, b => b.Parent);
        double[][] restT = _rest.Select(m => T3(M3(m))).ToArray();
        int spine = _idx["Spine2"];
        double[] spineRest = { _rest[spine][3], _rest[spine][7], _rest[spine][11] };
        var rots = new List<Dictionary<string, double[]>>();
        var locs = new List<double[]>();
        for (int f = 0; f < nFrames; f++)
        {
            var targets = BasePose(fit.Frames[f]);
            foreach (string s in new[] { "L", "R" }) HandStep(s, f, targets);
            if (corr != null && corr.TryGetValue(f, out var c12)) ApplyCorr(f, targets, c12);
            if (fingerOut != null)
            {
                var sw = Stopwatch.StartNew();
                for (int h = 0; h < 2; h++)
                {
                    string side = h == 0 ? "L" : "R";
                    double[] bar = foBar![f][side];
                    // Without sweeps the smoothed value is re-solved against this frame's pose so
                    // smoothing cannot push fingers back inside; with sweeps it is used as is.
                    double[] w = fingerOut.Sweeps <= 0
                        ? (FingerOutAt(side, fingerPts![h][f], fingerOut) is { } fp ? SolveFingerOut(fp, bar, fingerOut) : bar)
                        : bar;
                    if (VfMath.Norm3(w[0], w[1], w[2]) > 1e-9)
                    {
                        ApplyFingerOut(side, w);
                        // Counts hand-frames that actually received a rotation.
                        fingerOut.Frames++;
                    }
                }
                fingerOut.Ms += sw.Elapsed.TotalMilliseconds;
            }
            var world = new Dictionary<string, double[]>();
            for (int i = 0; i < _names.Length; i++)
            {
                double[] m = M3(_pose[i]);
                for (int c = 0; c < 3; c++)
                {
                    double len = VfMath.Norm3(m[c], m[3 + c], m[6 + c]);
                    m[c] /= len; m[3 + c] /= len; m[6 + c] /= len;
                }
                double[] r = Mul3(m, restT[i]);
                world[SwapLr(_names[i])] = M3ToQ(new[] { r[0], r[2], r[1], r[6], r[8], r[7], r[3], r[5], r[4] });
            }
            var local = new Dictionary<string, double[]>();
            foreach (var (name, _) in rigdef)
            {
                if (!world.ContainsKey(name)) continue;
                string parent = parentOf[name];
                local[name] = parent.Length > 0 ? QMul(QInv(world[parent]), world[name]) : world[name];
            }
            rots.Add(local);
            bonesOut?.Add(_names.ToDictionary(nm => nm, nm => Head(nm).Concat(Tail(nm)).Concat(_pose[_idx[nm]]).ToArray()));
            double[] sp = Head("Spine2");
            // Root motion is Spine2's head movement from rest in centimetres with Y and Z swapped,
            // the same for every track.
            locs.Add(new[] { (sp[0] - spineRest[0]) * 100, (sp[2] - spineRest[2]) * 100, (sp[1] - spineRest[1]) * 100 });
        }

        // q and -q are the same rotation; flipping to agree with the previous key makes
        // interpolation take the short path, comparing against the already flipped key. Every
        // tracked name must have a rotation or the lookup throws.
        foreach (var (name, _) in tracked)
            for (int f = 1; f < rots.Count; f++)
            {
                double[] q = rots[f][name], p = rots[f - 1][name];
                if (q[0] * p[0] + q[1] * p[1] + q[2] * p[2] + q[3] * p[3] < 0)
                    rots[f][name] = new[] { -q[0], -q[1], -q[2], -q[3] };
            }

        // Length is (frames - 1) / fps seconds with fps rounded, e.g. 29.97 becomes 30, and key f
        // sits at f / fps.
        var ani = new AniFile { Name = animName, Length = (float)((double)(nFrames - 1) / fps) };
        foreach (var (name, _) in tracked)
        {
            var track = new AniFile.Track { Name = name, Mask = name == "Root" ? (byte)3 : (byte)2 };
            for (int f = 0; f < nFrames; f++)
            {
                double[] q = rots[f][name];
                double[] p = locs[f];
                // Stored quaternions are (w, x, y, z), so w moves to the last argument of the (x,
                // y, z, w) constructor.
                track.Keys.Add(new AniFile.Key((float)((double)f / fps),
                    new Vector3((float)p[0], (float)p[1], (float)p[2]),
                    new Quaternion((float)q[1], (float)q[2], (float)q[3], (float)q[0]),
                    Vector3.One));
            }
            ani.Tracks.Add(track);
        }
        return ani;
    }

    public static List<(string, string)> LoadRigdef(string path) => ParseRigdef(File.ReadAllText(path));

    /// <summary>
    /// Expects a "bones" array whose items carry "name" and "parent_bone"; a null parent becomes
    /// the empty string, which callers treat as no parent, and a missing property throws.
    /// </summary>
    public static List<(string, string)> ParseRigdef(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("bones").EnumerateArray()
            .Select(b => (b.GetProperty("name").GetString()!, b.GetProperty("parent_bone").GetString() ?? ""))
            .ToList();
    }

    // ---- option and result types ----

    public sealed class LiveTouch
    {
        /// <summary>
        /// Img holds per-side landmark arrays in pixels, Cam the camera numbers in SolveTouch's
        /// layout; Corr holds the 12-number correction and is written back after a solve.
        /// </summary>
        public required Dictionary<string, double[][]> Img;
        public required double[] Cam;
        public double[]? Corr;
        public bool UseGiven;
        public double SolveMs;
        public VfBodyMesh? Body;
        /// <summary>
        /// Clamped to [0, 1] and scales the whole correction.
        /// </summary>
        public double Weight = 1;
    }

    /// <summary>
    /// Distances in centimetres; Front is "L", "R" or null, and the arrays are indexed 0 for L and
    /// 1 for R.
    /// </summary>
    public sealed record LiveMeasures(double TipIdxCm, double TipThumbCm, double ArmArmCm, double AxisCm,
        string? Front, double[] HandOutCm, double[] HandOnCm);

    public sealed class FingerOutOptions
    {
        public required VfTorsoField Field;
        /// <summary>
        /// Frames and Ms are outputs that Build adds to; Sweeps is the number of neighbour passes,
        /// and 0 or less re-solves each frame once.
        /// </summary>
        public int Sweeps;
        public int Frames;
        public double Ms;
        public Action<int, int, double[], double[], bool>? Trace;
        public double MarginCm = 1;
        /// <summary>
        /// Reach is compared directly with field distances, so it is in the field's units, and only
        /// applies while RampCm is NaN; Sigma is in frames.
        /// </summary>
        public double Reach = 0.12;
        public double Sigma = 2;
        public double RampCm = double.NaN;
    }

    /// <summary>
    /// Per-hand snapshot for one frame: torso-field matrices, Middle_bone1 head, and sample offsets
    /// from that head with radii.
    /// </summary>
    private sealed record FingerOutPose(double[][] Inv, double[] Head, (double X, double Y, double Z, double R)[] P);

    public sealed class TouchOptions
    {
        /// <summary>
        /// Landmarks are read per frame as normalised coordinates and scaled by the video's width
        /// and height.
        /// </summary>
        public required VfVideo Mp;
        public VfBodyMesh? Body;
        /// <summary>
        /// ThumbDeg 0 removes the thumb angle rows; Fade and Smooth are in frames, FrontCm in
        /// centimetres.
        /// </summary>
        public double ThumbDeg = 6;
        public double FrontCm = 3;
        public int Fade = 6;
        public double Smooth = 2;
    }
}
