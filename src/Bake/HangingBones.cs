namespace NorroRia.Bake;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using NorroRia.Pattern;

/// <summary>
/// 布の裾を上の輪から下がる仮想の骨で吊り、脚・手のカプセル（当たり）に
/// 入らない向きに骨を曲げて、頂点を骨に追従させる。
/// 骨は途中（<see cref="Knee"/>）で折れ、折れ目から先は別の向きを持つ。
/// </summary>
public sealed class HangingBones
{
    /// <summary>骨の既定の本数（<c>EVSALIA_HANG_BONES</c>）</summary>
    public static readonly int DefaultCount = (int)Env("EVSALIA_HANG_BONES", 12f);

    /// <summary>腰の傾きへの追従度（0..1。<c>EVSALIA_HANG_FOLLOW</c>）</summary>
    public static readonly float FollowTilt = Env("EVSALIA_HANG_FOLLOW", 0.3f);

    /// <summary>脚の当たりからの隙間（cm。<c>EVSALIA_HANG_MARGIN</c>）</summary>
    public static readonly float MarginCm = Env("EVSALIA_HANG_MARGIN", 1.5f);

    /// <summary>脚の外包みからの隙間（cm。<c>EVSALIA_HANG_SKINMARGIN</c>。負なら外包みを使わない）</summary>
    public static readonly float SkinMarginCm = Env("EVSALIA_HANG_SKINMARGIN", 1f);

    /// <summary>
    /// Static initializers run in text order, so SkinMarginCm is already set when this fallback is
    /// read; an unset or non-numeric variable yields the same value as SkinMarginCm.
    /// </summary>
    public static readonly float TierSkinMarginCm = Env("EVSALIA_HANG_TIER_SKINMARGIN", SkinMarginCm);

    /// <summary>外包みで休みの向きへ跳ばせる最大の距離（cm。<c>EVSALIA_HANG_SKINJUMP</c>）</summary>
    public static readonly float SkinJumpCm = Env("EVSALIA_HANG_SKINJUMP", 1000f);

    /// <summary>外包みを効かせ始める裾までの割合（<c>EVSALIA_HANG_SKINFROM</c>）</summary>
    public static readonly float SkinFrom = Env("EVSALIA_HANG_SKINFROM", 0.45f);

    /// <summary>外包みを全部効かせる裾までの割合（<c>EVSALIA_HANG_SKINFULL</c>）</summary>
    public static readonly float SkinFull = Env("EVSALIA_HANG_SKINFULL", 0.65f);

    /// <summary>外包みで動いた分を隣へ広げる回数（<c>EVSALIA_HANG_SKINSPREAD</c>）</summary>
    public static readonly int SkinSpreadRounds = (int)Env("EVSALIA_HANG_SKINSPREAD", 3f);

    /// <summary>隣へ広げるときの減衰（<c>EVSALIA_HANG_SKINFALLOFF</c>）</summary>
    public static readonly float SkinSpreadFalloff = Env("EVSALIA_HANG_SKINFALLOFF", 0.8f);

    /// <summary>上の輪から骨に従い始めるまでのつなぎの幅（cm。<c>EVSALIA_HANG_FADE</c>）</summary>
    public static readonly float FadeCm = Env("EVSALIA_HANG_FADE", 8f);

    /// <summary>
    /// Largest angle, in degrees, that CollideAll lets a solved upper or lower direction turn away
    /// from the posed rest direction d0; larger turns are slerped back to exactly this angle.
    /// </summary>
    public static readonly float MaxDeg = Env("EVSALIA_HANG_MAXDEG", 110f);
    /// <summary>
    /// Largest angle, in degrees, allowed between two neighbouring bones in the ring before
    /// SmoothNeighbours pulls them towards each other.
    /// </summary>
    public static readonly float NeighborMaxDeg = Env("EVSALIA_HANG_NEIGHBOR", 35f);
    /// <summary>
    /// Upper bound on relaxation rounds in CollideAll; the loop may stop earlier once the largest
    /// direction change is small.
    /// </summary>
    public static readonly int Rounds = (int)Env("EVSALIA_HANG_ROUNDS", 60f);
    /// <summary>
    /// Factor on the averaged correction applied to each direction per round; 1 applies the full
    /// average and smaller values move more slowly.
    /// </summary>
    public static readonly float Relax = Env("EVSALIA_HANG_RELAX", 1f);
    /// <summary>
    /// Lowest axis fraction used by thigh capsules: Nearest clamps t to at least this value, and
    /// PushOutSkin ignores points whose t lies below it.
    /// </summary>
    public static readonly float ThighTMin = Env("EVSALIA_HANG_THIGH_TMIN", 0.2f);
    /// <summary>
    /// When the variable is exactly "1", CollideAll prints one console line per push request in
    /// every round.
    /// </summary>
    private static readonly bool Trace = Environment.GetEnvironmentVariable("EVSALIA_HANG_TRACE") == "1";
    /// <summary>
    /// Garment vertex index whose leg tests Apply prints; the default -1 matches no vertex because
    /// the loop index starts at _from.
    /// </summary>
    private static readonly int TraceVertex = (int)Env("EVSALIA_HANG_TRACEV", -1f);
    /// <summary>
    /// "0" builds no forearm, hand or finger capsules at all, "bones" also lets those capsules bend
    /// the bones in CollideAll, and any other value, "push" by default, uses them only to push
    /// vertices.
    /// </summary>
    public static readonly string HandMode =
        Environment.GetEnvironmentVariable("EVSALIA_HANG_HANDS") is { Length: > 0 } hands ? hands : "push";
    public static readonly float HandMarginCm = Env("EVSALIA_HANG_HANDMARGIN", 1f);
    /// <summary>
    /// TierHandMarginCm and TrimHandMarginCm fall back to HandMarginCm, so both must stay declared
    /// after it.
    /// </summary>
    public static readonly float TierHandMarginCm = Env("EVSALIA_HANG_TIERHANDMARGIN", HandMarginCm);
    public static readonly float TierLowExtraCm = Env("EVSALIA_HANG_TIERLOWEXTRA", 0.2f);
    public static readonly float TrimHandMarginCm = Env("EVSALIA_HANG_TRIMHANDMARGIN", HandMarginCm);
    /// <summary>
    /// Upper limits on the per-cell radius of forearm and hand capsules; Build clips larger cells
    /// to these and marks them in Capsule.Low.
    /// </summary>
    public static readonly float ForearmRadiusMaxCm = Env("EVSALIA_HANG_FORERMAX", 4.5f);
    public static readonly float HandRadiusMaxCm = Env("EVSALIA_HANG_HANDRMAX", 5f);
    /// <summary>
    /// Build adds leg capsules before any hand capsule, so indices below this count are legs and
    /// the rest are forearms, hands and fingers; many loops depend on that split.
    /// </summary>
    private int _legCount;
    /// <summary>
    /// Sway is on for any value except "0", including when the variable is unset.
    /// </summary>
    public static readonly bool SwayOn = Environment.GetEnvironmentVariable("EVSALIA_HANG_SWAY") != "0";
    /// <summary>
    /// Sway spring settings: SwayHz gives stiffness (2π·SwayHz)², SwayDamp is the damping ratio,
    /// SwayInertia scales how strongly head acceleration drives the bone, and SwayMaxDeg limits how
    /// far sway may lean from the static direction.
    /// </summary>
    public static readonly float SwayHz = Env("EVSALIA_HANG_SWAY_HZ", 1.4f);
    public static readonly float SwayDamp = Env("EVSALIA_HANG_SWAY_DAMP", 0.45f);
    public static readonly float SwayInertia = Env("EVSALIA_HANG_SWAY_INERTIA", 1f);
    public static readonly float SwayMaxDeg = Env("EVSALIA_HANG_SWAY_MAXDEG", 25f);
    /// <summary>
    /// Time gaps longer than this, in seconds, or negative gaps make Apply reset the sway to the
    /// static pose instead of integrating.
    /// </summary>
    public const double MaxStepS = 0.25;
    /// <summary>
    /// Longest integration sub-step in seconds; Apply splits each frame gap into ceil(dt / SubDt)
    /// equal steps.
    /// </summary>
    private const float SubDt = 0.008333334f;
    /// <summary>
    /// When set, Build writes per-capsule files and a plan file, Apply writes one pose file per
    /// time stamp and DumpTriangles writes the triangle list, all into this directory.
    /// </summary>
    private static readonly string? DumpDir =
        Environment.GetEnvironmentVariable("EVSALIA_HANG_DUMP") is { Length: > 0 } dump ? dump : null;
    /// <summary>
    /// Time stamps of pose files written so far, shared by all instances.
    /// </summary>
    private static readonly HashSet<string> _dumped = new HashSet<string>();
    /// <summary>
    /// Number of skeleton bones; Apply reads _boneCount·12 floats of M for dumps and traces.
    /// </summary>
    private int _boneCount;
    /// <summary>
    /// Fractions of bone length where CollideAll tests a bone against capsules; with the default
    /// Knee 0.6, only 0.8 and 1 count as below the knee because the test is t &gt; Knee.
    /// </summary>
    private static readonly float[] Samples = { 0.18f, 0.33f, 0.48f, 0.6f, 0.8f, 1f };

    /// <summary>骨の長さに対する折れ目の位置（<c>EVSALIA_HANG_KNEE</c>。0 以下で折らない）</summary>
    public static readonly float Knee = Env("EVSALIA_HANG_KNEE", 0.6f);

    /// <summary>折れ目の上下をまぜる幅（cm。<c>EVSALIA_HANG_KNEEBLEND</c>）</summary>
    public static readonly float KneeBlendCm = Env("EVSALIA_HANG_KNEEBLEND", 8f);

    /// <summary>
    /// Capsule radius tables hold CapBins rings along the axis by CapDirs angles around it, indexed
    /// bin·CapDirs + dir; the leg skin envelope uses the finer SkinBins by SkinDirs grid with the
    /// same layout.
    /// </summary>
    private const int CapBins = 6;
    private const int CapDirs = 12;
    private const int SkinBins = 16;
    private const int SkinDirs = 24;
    /// <summary>
    /// Rest-space bone data, one entry per bone: head position, unit rest direction, horizontal
    /// outward unit vector at the bone's angle, four skin indices and weights per head copied from
    /// the nearest ring vertex, and bone length.
    /// </summary>
    private readonly Vector3[] _head;
    private readonly Vector3[] _restDir;
    private readonly Vector3[] _outward;
    private readonly int[] _headIdx;
    private readonly float[] _headW;
    private readonly float[] _length;
    /// <summary>
    /// Index of the bone named "Root" in the skeleton, or -1; without it Apply uses no base
    /// rotation.
    /// </summary>
    private readonly int _rootBone;
    /// <summary>
    /// Garment vertices run from _from up to _n; the per-vertex arrays are sized _n and entries
    /// below _from are left at zero.
    /// </summary>
    private readonly int _from;
    private readonly int _n;
    /// <summary>
    /// Per vertex: the bone on each side of its angle (_b0, _b1), its angular fraction between them
    /// (_t1) and how strongly it follows the bones (_blend, 0..1).
    /// </summary>
    private readonly int[] _b0;
    private readonly int[] _b1;
    private readonly float[] _t1;
    private readonly float[] _blend;
    private readonly float[] _rest;
    /// <summary>
    /// Capsules in rest space; Apply poses them each call into PosedCapsule objects.
    /// </summary>
    private readonly Capsule[] _capsules;
    /// <summary>
    /// Points between bone k and bone k+1, at a third and two thirds of the way, where CollideAll
    /// also tests the sheet of cloth spanned by the two bones.
    /// </summary>
    private static readonly float[] SheetU = { 0.33333334f, 0.6666667f };
    /// <summary>
    /// Per-thread scratch buffers for spreading skin pushes to neighbours: two ping-pong
    /// displacement arrays, the seed displacements and the moved flags; they only grow and are
    /// reused between calls.
    /// </summary>
    [ThreadStatic] private static float[]? _spS;
    [ThreadStatic] private static float[]? _spA;
    [ThreadStatic] private static float[]? _spD;
    [ThreadStatic] private static bool[]? _spM;
    /// <summary>
    /// When set, Apply compares Vector3 library length and normalize results with the hand-written
    /// helpers and counts calls and mismatches in the public statics below.
    /// </summary>
    private static readonly bool SimdCheck = Environment.GetEnvironmentVariable("EVSALIA_HANG_SIMDCHECK") == "1";
    public static long SimdChecked;
    public static long SimdMismatch;
    public static float SimdMaxDiff;
    private static readonly object _simdLock = new object();
    /// <summary>
    /// Counts traced calls on this instance; only the first two calls with a NaN time build a
    /// trace.
    /// </summary>
    private int _traced;
    [ThreadStatic] private static long _apStart;
    /// <summary>
    /// Profiling totals added by Apply when stage profiling is on: [0] static collision ticks, [1]
    /// sway and its collision ticks, [2] vertex pass ticks, [3] setup ticks, [4] static rounds, [5]
    /// last rounds, [6] vertices, [7] calls.
    /// </summary>
    public static readonly long[] ApplyProf = new long[8];
    private static readonly bool TraceStatic = Environment.GetEnvironmentVariable("EVSALIA_HANG_TRACE") == "1";
    /// <summary>
    /// Per-thread recorder; when set, Apply and CollideAll append tagged values so that two runs
    /// can be compared with Recorder.FirstDiff.
    /// </summary>
    [ThreadStatic] internal static Recorder? Rec;
    /// <summary>
    /// Per-thread box buffers, one per caller, so the boxes built for one purpose are not
    /// overwritten by another on the same thread.
    /// </summary>
    [ThreadStatic] private static float[]? _capBox;
    /// <summary>
    /// Hand capsules are grouped in runs of four, each with an enclosing box, so SkipChunk can rule
    /// out four capsules with one test.
    /// </summary>
    private const int HandChunk = 4;
    [ThreadStatic] private static float[]? _collideBox;
    [ThreadStatic] private static float[]? _legBox;
    [ThreadStatic] private static float[]? _pushBox;

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same on every machine; a missing
    /// variable or text that is not a float gives the default d.
    /// </summary>
    private static float Env(string name, float d)
    {
        if (!float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
        {
            return d;
        }
        return a;
    }

    public int LastRounds { get; private set; }
    public float LastRoundMoveCm { get; private set; }
    public static string? DumpDirForLive => DumpDir;
    /// <summary>
    /// Number of virtual bones, fixed by Build.
    /// </summary>
    public int Count => _head.Length;
    public string Note { get; }

    /// <summary>
    /// Returns 0 for any index outside the garment range, so callers may ask about body vertices
    /// too.
    /// </summary>
    internal float BlendOf(int i)
    {
        if (i < _from || i >= _n)
        {
            return 0f;
        }
        return _blend[i];
    }

    public int LastPushedBones { get; private set; }
    public float LastMaxPushDeg { get; private set; }
    public float LastMaxSwayDeg { get; private set; }
    public int LastInside { get; private set; }
    public float LastInsideMaxCm { get; private set; }
    public bool LastIntegrated { get; private set; }
    public float LastQuatCheck { get; private set; }

    /// <summary>
    /// One-line summary of the last Apply; "（静的）" is appended when the last call neither integrated
    /// nor held sway.
    /// </summary>
    public string Diag =>
        string.Format(CultureInfo.InvariantCulture,
            "骨を押した {0}/{1} 本（最大 {2:0.0}°、反復 {8} 回・最後の動き {9:0.00}cm）・揺れ 最大 {3:0.0}°{4}・脚に入った頂点 {5}（最大 {6:0.00}cm、押して出した{7}）",
            LastPushedBones, Count, LastMaxPushDeg, LastMaxSwayDeg, LastIntegrated ? "" : "（静的）",
            LastInside, LastInsideMaxCm, LastWorst.Length > 0 ? "：" + LastWorst : "", LastRounds, LastRoundMoveCm);

    /// <summary>
    /// Checksum text filled in by Build from heads, directions, lengths, side angles and band
    /// counts, to compare two builds.
    /// </summary>
    public string BuildCheck = "";
    /// <summary>
    /// Per-vertex weight for pushing out of the leg skin envelope: 0 near the top of the garment
    /// rising smoothly to 1 towards the hem; filled in by Build.
    /// </summary>
    private float[] _skinW = Array.Empty<float>();
    /// <summary>
    /// Vertex neighbours from SetTriangles; skin spreading only runs once this holds exactly _n
    /// entries.
    /// </summary>
    private int[][] _nb = Array.Empty<int[]>();
    /// <summary>
    /// Rest angle around each capsule, index ·capCount + c, for bone samples, sheet samples and
    /// vertices; used as the side to push a point out to.
    /// </summary>
    private float[] _sideBone = Array.Empty<float>();
    private float[] _sideSheet = Array.Empty<float>();
    private float[] _sideVert = Array.Empty<float>();

    public string LastWorst { get; private set; } = "";

    /// <summary>
    /// Keeps the given arrays as they are; Build creates them and hands them over.
    /// </summary>
    private HangingBones(Vector3[] head, int[] headIdx, float[] headW, Vector3[] restDir, Vector3[] outward, float[] length,
        int rootBone, int from, int n, int[] b0, int[] b1, float[] t1, float[] blend, float[] rest, Capsule[] capsules, string note)
    {
        _head = head;
        _headIdx = headIdx;
        _headW = headW;
        _restDir = restDir;
        _outward = outward;
        _length = length;
        _rootBone = rootBone;
        _from = from;
        _n = n;
        _b0 = b0;
        _b1 = b1;
        _t1 = t1;
        _blend = blend;
        _rest = rest;
        _capsules = capsules;
        Note = note;
    }

    /// <summary>
    /// Returns null when count is below 3, when no garment vertex follows from, or when fewer than
    /// three top ring points are found. rest holds x,y,z per vertex and skinIdx/skinW hold four
    /// entries per vertex. An empty topRing is replaced by the highest vertices. Without both body
    /// and boneAxes no capsules are built, so bones only hang and sway.
    /// </summary>
    public static HangingBones? Build(float[] rest, int from, int[] topRing, int[] skinIdx, float[] skinW, string[] boneNames,
        LightGarments.BodyMesh? body, IReadOnlyDictionary<string, (Vec3, Vec3)>? boneAxes, int count = -1, float? coveredCm = null)
    {
        int vertCount = rest.Length / 3;
        if (count < 0)
        {
            count = DefaultCount;
        }
        float fade = FadeCm;
        // Height below the heads that stays fully driven by the body before the bone band starts;
        // coveredCm is reduced by 2 cm and floored at 0, so coveredCm 10 gives 8 cm and a missing
        // value gives 0.
        float covered = Math.Max(0f, coveredCm.GetValueOrDefault() - 2f);
        if (count < 3 || from >= vertCount)
        {
            return null;
        }
        int[] verts = Enumerable.Range(from, vertCount - from).ToArray();

        Vector3 P(int i) => new Vector3(rest[i * 3], rest[i * 3 + 1], rest[i * 3 + 2]);

        // With no ring given, every garment vertex within 1 cm of the highest one is taken as the
        // top ring.
        if (topRing.Length == 0)
        {
            float ringTop = verts.Max(i => rest[i * 3 + 1]);
            topRing = verts.Where(i => rest[i * 3 + 1] >= ringTop - 1f).ToArray();
        }
        if (topRing.Length < 3)
        {
            return null;
        }
        // Centre of the ring in the XZ plane; every angle in this method is measured around it,
        // from +X towards +Z.
        float cx = topRing.Average(i => rest[i * 3]);
        float cz = topRing.Average(i => rest[i * 3 + 2]);

        float Angle(int i) => MathF.Atan2(rest[i * 3 + 2] - cz, rest[i * 3] - cx);

        // Ring points sorted by angle in [0, 2π), with their angles kept alongside for the search
        // below.
        int[] ring = topRing.OrderBy(i => WrapAngle(Angle(i))).ToArray();
        float[] angles = ring.Select(i => WrapAngle(Angle(i))).ToArray();
        var heads = new Vector3[count];
        var headIdx = new int[count * 4];
        var headW = new float[count * 4];
        // Bone b sits at angle 2π·b/count; its head is interpolated between the ring points on
        // either side of that angle.
        for (int b = 0; b < count; b++)
        {
            float th = MathF.Tau * b / count;
            // No ring point lies past th, so the bracket wraps round to the first point.
            int hi = Array.FindIndex(angles, a => a > th);
            if (hi < 0)
            {
                hi = 0;
            }
            int lo = (hi + ring.Length - 1) % ring.Length;
            float a0 = angles[lo];
            float a1 = angles[hi];
            // Wrap handling: angles are lifted by 2π so that a0 ≤ at ≤ a1. For example with last
            // angle 6.0, first 0.2 and th 0.1, a1 becomes 6.48, at becomes 6.38 and f ≈ 0.79.
            if (a1 <= a0)
            {
                a1 += MathF.Tau;
            }
            float at = th < a0 ? th + MathF.Tau : th;
            float f = a1 > a0 ? Math.Clamp((at - a0) / (a1 - a0), 0f, 1f) : 0f;
            heads[b] = Vector3.Lerp(P(ring[lo]), P(ring[hi]), f);
            // Skin influences are copied from the nearer ring point, not interpolated, so each
            // head follows exactly one ring vertex's weights.
            int near = f < 0.5f ? ring[lo] : ring[hi];
            Array.Copy(skinIdx, near * 4, headIdx, b * 4, 4);
            Array.Copy(skinW, near * 4, headW, b * 4, 4);
        }

        // Hem points are the vertices within 3 cm of the lowest one.
        float bottom = verts.Min(i => rest[i * 3 + 1]);
        int[] hem = verts.Where(i => rest[i * 3 + 1] <= bottom + 3f).ToArray();
        var restDir = new Vector3[count];
        var length = new float[count];
        var outward = new Vector3[count];
        float sector = MathF.Tau / count;

        // Absolute angle between vertex i and angle th, folded into [0, π].
        float AngleTo(int i, float th)
        {
            float d = WrapAngle(Angle(i)) - th;
            if (d > MathF.PI)
            {
                d -= MathF.Tau;
            }
            if (d < -MathF.PI)
            {
                d += MathF.Tau;
            }
            return MathF.Abs(d);
        }

        // Each bone's rest direction points from its head to the centroid of the hem points within
        // half a sector of its angle; if none are that close, the single nearest hem point is
        // used.
        for (int b = 0; b < count; b++)
        {
            float th = sector * b;
            int[] pick = hem.Where(i => AngleTo(i, th) <= sector * 0.5f).ToArray();
            if (pick.Length == 0)
            {
                pick = new[] { hem.OrderBy(i => AngleTo(i, th)).First() };
            }
            Vector3 d = new Vector3(pick.Average(i => rest[i * 3]), pick.Average(i => rest[i * 3 + 1]), pick.Average(i => rest[i * 3 + 2])) - heads[b];
            length[b] = Len3(d);
            // The floor on length keeps a zero-length bone from dividing by zero.
            restDir[b] = d / Math.Max(0.0001f, length[b]);
            outward[b] = Norm3(new Vector3(MathF.Cos(th), 0f, MathF.Sin(th)));
        }

        var b0 = new int[vertCount];
        var b1 = new int[vertCount];
        var t1 = new float[vertCount];
        var blend = new float[vertCount];
        // Vertex angle measured in sectors: for count 12, a vertex at 75° gives angPos 2.5, so k0
        // 2, k1 3 and ft 0.5.
        for (int v = from; v < vertCount; v++)
        {
            float angPos = WrapAngle(Angle(v)) / sector;
            // The modulo keeps k0 inside the ring if rounding lets angPos reach count.
            int k0 = (int)MathF.Floor(angPos) % count;
            float ft = angPos - MathF.Floor(angPos);
            int k1 = (k0 + 1) % count;
            b0[v] = k0;
            b1[v] = k1;
            t1[v] = ft;
            // hy is the head height interpolated between the two bones, the reference for the
            // band.
            float hy = heads[k0].Y + (heads[k1].Y - heads[k0].Y) * ft;
            // The blend ramps from 0 at covered cm below the heads to 1 at covered + fade; with
            // covered 8 and fade 8, a vertex 12 cm below gives 0.5. A fade of 0 or less makes a
            // hard step at covered.
            blend[v] = fade <= 0f
                ? (hy - rest[v * 3 + 1] >= covered ? 1f : 0f)
                : Math.Clamp((hy - rest[v * 3 + 1] - covered) / fade, 0f, 1f);
        }

        int rootBone = Array.IndexOf(boneNames, "Root");
        var capsules = new List<Capsule>();
        var notes = new List<string>();
        int legCount = 0;
        // Each spec gives the capsule name, the bone whose matrix poses it, the bones whose axis
        // head and tail define it, a test that picks body vertices by dominant bone name, its TMin
        // and whether it is a leg.
        var specs = new List<(string Name, string Bone, string HeadBone, string TailBone, Func<string, bool> Match, float TMin, bool Leg)>();
        // Legs go first so that the first _legCount capsules are legs; a leg that is skipped just
        // lowers legCount.
        foreach (string name in new[] { "Thigh_L", "Thigh_R", "Shin_L", "Shin_R" })
        {
            specs.Add((name, name, name, name, bn => bn == name,
                name.StartsWith("Thigh", StringComparison.Ordinal) ? ThighTMin : 0f, true));
        }
        // Per side: a forearm capsule, one hand capsule from the head of Middle_bone1 to the tail
        // of Middle_bone4 that gathers wrist, hand, palm and all finger vertices, and one capsule
        // per finger segment.
        if (HandMode != "0")
        {
            foreach (string side in new[] { "_L", "_R" })
            {
                var forearmRx = new Regex("^Lower_arm.*" + side + "$");
                var handRx = new Regex("^(Wrist|Hand|Thumb|Index|Middle|Ring|Little|Palm).*" + side + "$");
                specs.Add(("Lower_arm" + side, "Lower_arm" + side, "Lower_arm" + side, "Lower_arm" + side,
                    new Func<string, bool>(forearmRx.IsMatch), 0f, false));
                specs.Add(("Hand" + side, "Middle_bone1" + side, "Middle_bone1" + side, "Middle_bone4" + side,
                    new Func<string, bool>(handRx.IsMatch), 0f, false));
                foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                {
                    // The finger pattern matches every segment of that finger; each segment
                    // capsule keeps only the vertices within 10% beyond its own ends.
                    var fingerRx = new Regex("^" + finger + "_bone.*" + side + "$");
                    foreach (int seg in finger == "Thumb" ? new[] { 1, 2, 3 } : new[] { 2, 3, 4 })
                    {
                        string segBone = finger + "_bone" + seg.ToString() + side;
                        specs.Add((finger + seg.ToString() + side, segBone, segBone, segBone,
                            new Func<string, bool>(fingerRx.IsMatch), 0f, false));
                    }
                }
            }
        }

        if (boneAxes != null && body != null)
        {
            foreach (var spec in specs)
            {
                int bone = Array.IndexOf(boneNames, spec.Bone);
                // A missing bone or axis only adds a note; the remaining capsules are still built.
                if (bone < 0 || !boneAxes.TryGetValue(spec.HeadBone, out var headAxis) || !boneAxes.TryGetValue(spec.TailBone, out var tailAxis))
                {
                    notes.Add(spec.Name + " なし");
                    continue;
                }
                // The head comes from the head bone's first axis point and the tail from the tail
                // bone's second, so the hand capsule spans several bones.
                Vector3 head = new Vector3((float)headAxis.Item1.X, (float)headAxis.Item1.Y, (float)headAxis.Item1.Z);
                Vector3 tail = new Vector3((float)tailAxis.Item2.X, (float)tailAxis.Item2.Y, (float)tailAxis.Item2.Z);
                Vector3 axis = tail - head;
                float len = Len3(axis);
                if (len < 0.001f)
                {
                    notes.Add(spec.Name + " 長さ 0");
                    continue;
                }
                axis /= len;
                // e1 is any direction perpendicular to the axis, from X or from Z if the axis lies
                // along X; e2 = axis × e1 completes the frame in which angles are measured.
                Vector3 e1 = Cross3(axis, Vector3.UnitX);
                if (Len2(e1) < 0.0001f)
                {
                    e1 = Cross3(axis, Vector3.UnitZ);
                }
                e1 = Norm3(e1);
                Vector3 e2 = Cross3(axis, e1);

                (int, float) CellOf(Vector3 q)
                {
                    // CellOf clamps t to 0..1 along the axis, rounds t·(CapBins-1) to a bin and
                    // the angle to one of CapDirs directions, and returns the cell with the radial
                    // distance; t 0.45 gives bin 2 and an angle of π/2 gives direction 3.
                    Vector3 cr = q - head;
                    float ct = Math.Clamp(Dot3(cr, axis) / len, 0f, 1f);
                    Vector3 cperp = cr - axis * (ct * len);
                    float cphi = MathF.Atan2(Dot3(cperp, e2), Dot3(cperp, e1));
                    int cbin = Math.Min(CapBins - 1, (int)MathF.Round(ct * (CapBins - 1)));
                    int cdir = ((int)MathF.Round(cphi / MathF.Tau * CapDirs) % CapDirs + CapDirs) % CapDirs;
                    return (cbin * CapDirs + cdir, Len3(cperp));
                }

                // Every radial distance that falls in a cell is kept so that a percentile can be
                // taken later.
                var cells = new List<float>[CapBins * CapDirs];
                for (int c = 0; c < cells.Length; c++)
                {
                    cells[c] = new List<float>();
                }
                int bodyCount = body.Xyz.Length / 3;
                int used = 0;
                // Only legs get a skin envelope: the largest radius seen near each grid point.
                float[]? skin = spec.Leg ? new float[SkinBins * SkinDirs] : null;
                // A body vertex belongs to this capsule when the bone with its largest weight
                // matches the spec; on equal weights the earlier slot wins.
                for (int v = 0; v < bodyCount; v++)
                {
                    int topW = 0;
                    for (int wi = 1; wi < 4; wi++)
                    {
                        if (body.SkinWeights[v * 4 + wi] > body.SkinWeights[v * 4 + topW])
                        {
                            topW = wi;
                        }
                    }
                    int vb = body.SkinIndices[v * 4 + topW];
                    if (vb < 0 || vb >= boneNames.Length || !spec.Match(boneNames[vb]))
                    {
                        continue;
                    }
                    Vector3 bp = new Vector3(body.Xyz[v * 3], body.Xyz[v * 3 + 1], body.Xyz[v * 3 + 2]);
                    // Vertices more than 10% beyond either end of the axis are left out.
                    float along = Dot3(bp - head, axis) / len;
                    if (along < -0.1f || along > 1.1f)
                    {
                        continue;
                    }
                    var (cell, radius) = CellOf(bp);
                    cells[cell].Add(radius);
                    used++;
                    // The radius is written as a maximum into all four grid points around the
                    // vertex, so the envelope encloses every sampled vertex; adding 16·SkinDirs
                    // keeps the modulo positive for negative angles.
                    if (skin != null)
                    {
                        Vector3 rel = bp - head;
                        float st = Math.Clamp(Dot3(rel, axis) / len, 0f, 1f);
                        Vector3 perp = rel - axis * (st * len);
                        float sphi = MathF.Atan2(Dot3(perp, e2), Dot3(perp, e1));
                        int sb0 = (int)(st * (SkinBins - 1));
                        int sb1 = Math.Min(sb0 + 1, SkinBins - 1);
                        int sd0 = (int)((sphi / MathF.Tau * SkinDirs + 16f * SkinDirs) % SkinDirs) % SkinDirs;
                        int sd1 = (sd0 + 1) % SkinDirs;
                        foreach (int si in new[] { sb0 * SkinDirs + sd0, sb0 * SkinDirs + sd1, sb1 * SkinDirs + sd0, sb1 * SkinDirs + sd1 })
                        {
                            skin[si] = MathF.Max(skin[si], radius);
                        }
                    }
                }
                // No matching body vertices leaves this capsule out.
                if (used == 0)
                {
                    notes.Add(spec.Name + " 頂点なし");
                    continue;
                }

                // Each cell's radius is the 95th percentile of its distances, ignoring a few
                // outliers; with 40 samples it takes index 38, the second largest. Empty cells are
                // NaN until filled below.
                float[] R = new float[CapBins * CapDirs];
                for (int c = 0; c < R.Length; c++)
                {
                    List<float> list = cells[c];
                    if (list.Count == 0)
                    {
                        R[c] = float.NaN;
                    }
                    else
                    {
                        list.Sort();
                        R[c] = list[Math.Clamp((int)(list.Count * 0.95f), 0, list.Count - 1)];
                    }
                }
                // These sums only feed the check text in the notes.
                double cellSum = 0d;
                int empty = 0;
                double rSum = 0d;
                for (int c = 0; c < cells.Length; c++)
                {
                    cellSum += (double)(c + 1) * (double)cells[c].Count;
                    if (cells[c].Count == 0)
                    {
                        empty++;
                    }
                    else
                    {
                        rSum += R[c];
                    }
                }
                // Empty directions in a bin take the average of the filled directions in that bin,
                // so afterwards each bin is either fully filled or fully NaN.
                for (int bin = 0; bin < CapBins; bin++)
                {
                    int[] known = Enumerable.Range(0, CapDirs).Where(d => !float.IsNaN(R[bin * CapDirs + d])).ToArray();
                    if (known.Length == 0)
                    {
                        continue;
                    }
                    float avg = known.Average(d => R[bin * CapDirs + d]);
                    for (int d = 0; d < CapDirs; d++)
                    {
                        if (float.IsNaN(R[bin * CapDirs + d]))
                        {
                            R[bin * CapDirs + d] = avg;
                        }
                    }
                }
                // A bin left fully NaN copies the nearest filled bin, the lower one on a tie; at
                // least one exists because used is above zero.
                for (int bin = 0; bin < CapBins; bin++)
                {
                    if (!float.IsNaN(R[bin * CapDirs]))
                    {
                        continue;
                    }
                    int src = Enumerable.Range(0, CapBins)
                        .Where(x => !float.IsNaN(R[x * CapDirs]))
                        .OrderBy(x => Math.Abs(x - bin))
                        .First();
                    Array.Copy(R, src * CapDirs, R, bin * CapDirs, CapDirs);
                }

                // Arm, hand and finger cells larger than their cap are clipped to it, and Low
                // marks those cells with 1; the thumb cap is 1.8 cm and other fingers 1.3 cm.
                float[]? low = null;
                if (!spec.Leg)
                {
                    float radiusCap = spec.Name.StartsWith("Hand", StringComparison.Ordinal) ? HandRadiusMaxCm
                        : spec.Name.StartsWith("Lower_arm", StringComparison.Ordinal) ? ForearmRadiusMaxCm
                        : spec.Name.StartsWith("Thumb", StringComparison.Ordinal) ? 1.8f : 1.3f;
                    for (int c = 0; c < R.Length; c++)
                    {
                        if (R[c] > radiusCap)
                        {
                            R[c] = radiusCap;
                            low ??= new float[R.Length];
                            low[c] = 1f;
                        }
                    }
                }

                // The skin envelope is kept only when SkinMarginCm is not negative; MaxSkin is
                // stored either way.
                var capsule = new Capsule(spec.Name, bone, head, tail, e1, R, CapBins, CapDirs)
                {
                    MaxR = R.Max(),
                    TMin = spec.TMin,
                    Low = low,
                    Skin = SkinMarginCm >= 0f ? skin : null,
                    MaxSkin = skin != null ? skin.Max() : 0f,
                };
                // Posed at rest with Build's own frame, so rest garment vertices can be measured
                // against it.
                var posed = new PosedCapsule(head.X, head.Y, head.Z, tail.X, tail.Y, tail.Z, e1.X, e1.Y, e1.Z, e2.X, e2.Y, e2.Z, capsule);

                // With a dump directory, each capsule's file holds its header, frame fields and
                // radii, then one record per garment vertex, then the radii again after lowering.
                int lowered = 0;
                BinaryWriter? dump = null;
                string? dumpDir = DumpDir;
                if (dumpDir != null)
                {
                    Directory.CreateDirectory(dumpDir);
                    dump = new BinaryWriter(File.Create(Path.Combine(dumpDir, "lower_" + spec.Name + ".bin")));
                    dump.Write(MarginCm);
                    dump.Write(capsule.TMin);
                    dump.Write(capsule.MaxR);
                    dump.Write(head.X);
                    dump.Write(head.Y);
                    dump.Write(head.Z);
                    dump.Write(tail.X);
                    dump.Write(tail.Y);
                    dump.Write(tail.Z);
                    dump.Write(e1.X);
                    dump.Write(e1.Y);
                    dump.Write(e1.Z);
                    dump.Write(e2.X);
                    dump.Write(e2.Y);
                    dump.Write(e2.Z);
                    float[] fields = new float[12];
                    posed.Fields(fields, 0);
                    foreach (float fv in fields)
                    {
                        dump.Write(fv);
                    }
                    dump.Write(R.Length);
                    foreach (float rv in R)
                    {
                        dump.Write(rv);
                    }
                    dump.Write(vertCount - from);
                }
                // Rest garment vertices closer than maxR + MarginCm + 0.2 lower the four nearest
                // cells to dist - MarginCm - 0.2, at least 0.3, so the cloth starts outside with a
                // margin; a vertex 6 cm away with margin 1.5 limits those cells to 4.3 cm.
                for (int v = from; v < vertCount; v++)
                {
                    Vector3 gp = P(v);
                    posed.Probe(gp, 0f, out _, out _, out float dist, out _);
                    // Recomputed per vertex because Lower shrinks R during this loop.
                    float maxR = R.Max();
                    if (dist >= maxR + MarginCm + 0.2f)
                    {
                        if (dump != null)
                        {
                            dump.Write(dist);
                            dump.Write(maxR);
                            dump.Write(float.NaN);
                            dump.Write(float.NaN);
                            dump.Write(float.NaN);
                            dump.Write(-1);
                            for (int k = 0; k < 5; k++)
                            {
                                dump.Write(float.NaN);
                            }
                        }
                    }
                    else
                    {
                        var (lt, lphi) = posed.Local(gp);
                        float limit = Math.Max(0.3f, dist - MarginCm - 0.2f);
                        int hit = capsule.Lower(lt, lphi, limit);
                        lowered += hit;
                        if (dump != null)
                        {
                            dump.Write(dist);
                            dump.Write(maxR);
                            dump.Write(lt);
                            dump.Write(lphi);
                            dump.Write(limit);
                            dump.Write(hit);
                            posed.Debug(gp, out float ddx, out float ddy, out float ddz, out float da, out float db);
                            dump.Write(ddx);
                            dump.Write(ddy);
                            dump.Write(ddz);
                            dump.Write(da);
                            dump.Write(db);
                        }
                    }
                }
                if (dump != null)
                {
                    foreach (float rv in R)
                    {
                        dump.Write(rv);
                    }
                    dump.Dispose();
                }

                // MaxR is updated after lowering, since every culling box and early exit relies on
                // it.
                capsule.MaxR = R.Max();
                capsules.Add(capsule);
                if (spec.Leg)
                {
                    legCount++;
                }
                double rSumAfter = 0d;
                foreach (float rv in R)
                {
                    rSumAfter += rv;
                }
                float[]? capSkin = capsule.Skin;
                notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} 半径 {1:0.0}〜{2:0.0}cm{13}（長さ {3:0.0}、頂点 {4}、布で下げた {5} 区画）[検算 区画 {6:0} 空 {7} R0 {8:0.000} R1 {9:0.000} e1 ({10:0.0000},{11:0.0000},{12:0.0000})]",
                    spec.Name, R.Min(), R.Max(), len, used, lowered, cellSum, empty, rSum, rSumAfter, e1.X, e1.Y, e1.Z,
                    capSkin != null
                        ? string.Format(CultureInfo.InvariantCulture, "・外包み {0:0.0}〜{1:0.0}cm", capSkin.Min(), capSkin.Max())
                        : ""));
            }
        }
        else
        {
            notes.Add(boneAxes == null ? "骨の軸なし（当たりなし）" : "体なし（当たりなし）");
        }

        // The note uses covered, fade, margins and sway settings as given; it is only text.
        string note = string.Format(CultureInfo.InvariantCulture,
            "仮想の骨 {0} 本（上の輪 {1} 点・裾 {2} 点・長さ {3:0.0}〜{4:0.0}cm・帯 体の重み {10:0.#}cm＋つなぎ {5:0.#}cm・隙間 {6:0.#}cm{11}・傾き追従 {7:0.##}・揺れ {8}）、脚：{9}",
            count, topRing.Length, hem.Length, length.Min(), length.Max(), fade, MarginCm, FollowTilt,
            SwayOn ? $"{SwayHz:0.0}Hz ζ{SwayDamp:0.00}" : "なし",
            string.Join("・", notes), covered,
            SkinMarginCm >= 0f
                ? string.Format(CultureInfo.InvariantCulture, "（頂点は脚の外包み＋{0:0.#}cm の外へも）", SkinMarginCm)
                : "");
        // _boneCount and _legCount are set here because the constructor does not take them.
        var bones = new HangingBones(heads, headIdx, headW, restDir, outward, length, rootBone, from, vertCount,
            b0, b1, t1, blend, rest, capsules.ToArray(), note)
        {
            _boneCount = boneNames.Length,
            _legCount = legCount,
        };

        // Prints each non-leg capsule's head, tail, length and radius table to the console.
        if (HandMode != "0")
        {
            foreach (Capsule cp in capsules.Skip(legCount))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "[HangCap] {0}：頭 ({1:0.0},{2:0.0},{3:0.0}) 尾 ({4:0.0},{5:0.0},{6:0.0}) 長さ {7:0.0}cm・半径 {8}",
                    cp.Name, cp.Head.X, cp.Head.Y, cp.Head.Z, cp.Tail.X, cp.Tail.Y, cp.Tail.Z, Len3(cp.Tail - cp.Head),
                    string.Join(" ", Enumerable.Range(0, cp.Bins).Select(bin =>
                        "[" + string.Join(",", Enumerable.Range(0, cp.Dirs).Select(dir =>
                            cp.R[bin * cp.Dirs + dir].ToString("0.0", CultureInfo.InvariantCulture))) + "]"))));
            }
            Console.WriteLine("[HangCap] " + string.Join("・", notes.Select(x => x.Length > 80 ? x.Substring(0, 80) : x)));
        }

        // Must run after construction and before any Apply, because it fills the side angles that
        // CollideAll and Apply index.
        bones.PrepareSides();
        // depth is 0 at the highest vertex and 1 at the lowest; the weight goes smoothly from 0 at
        // SkinFrom to 1 at SkinFull, so with 0.45 and 0.65 a depth of 0.55 gives s 0.5 and weight
        // 0.5.
        float highest = verts.Max(i => rest[i * 3 + 1]);
        float span = Math.Max(0.001f, highest - bottom);
        bones._skinW = new float[vertCount];
        for (int v = from; v < vertCount; v++)
        {
            float depth = (highest - rest[v * 3 + 1]) / span;
            float s = SkinFull > SkinFrom
                ? Math.Clamp((depth - SkinFrom) / (SkinFull - SkinFrom), 0f, 1f)
                : depth >= SkinFrom ? 1f : 0f;
            bones._skinW[v] = s * s * (3f - 2f * s);
        }

        // Checksums weight x, y and z by 1, 2 and 3 so that swapped axes change the result.
        double headSum = 0d;
        double dirSum = 0d;
        double lenSum = 0d;
        double sideSum = 0d;
        foreach (Vector3 hd in heads)
        {
            headSum += hd.X + 2f * hd.Y + 3f * hd.Z;
        }
        foreach (Vector3 rd in restDir)
        {
            dirSum += rd.X + 2f * rd.Y + 3f * rd.Z;
        }
        foreach (float lv in length)
        {
            lenSum += lv;
        }
        foreach (float sv in bones._sideBone)
        {
            sideSum += sv;
        }
        foreach (float sv in bones._sideVert)
        {
            sideSum += sv;
        }
        bones.BuildCheck = string.Format(CultureInfo.InvariantCulture,
            "[検算 頭 {0:0.000} 向き {1:0.0000} 長さ {2:0.000} 側 {3:0.000} 帯 {4}/{5}]",
            headSum, dirSum, lenSum, sideSum, b0.Count(x => x >= 0), blend.Count(x => x > 0f && x < 1f));

        // The plan file holds every input to Build, so the whole build can be replayed from the
        // dump directory.
        string? planDir = DumpDir;
        if (planDir != null)
        {
            Directory.CreateDirectory(planDir);
            using var plan = new BinaryWriter(File.Create(Path.Combine(planDir, "plan.bin")));
            plan.Write(vertCount);
            plan.Write(from);
            foreach (float rv in rest)
            {
                plan.Write(rv);
            }
            plan.Write(topRing.Length);
            foreach (int ti in topRing)
            {
                plan.Write(ti);
            }
            foreach (int si in skinIdx)
            {
                plan.Write(si);
            }
            foreach (float sw in skinW)
            {
                plan.Write(sw);
            }
            plan.Write(boneNames.Length);
            foreach (string bn in boneNames)
            {
                plan.Write(bn);
            }
            if (body == null)
            {
                plan.Write(0);
            }
            else
            {
                plan.Write(body.Xyz.Length / 3);
                foreach (float xv in body.Xyz)
                {
                    plan.Write(xv);
                }
                plan.Write(body.Indices.Length);
                foreach (uint iv in body.Indices)
                {
                    plan.Write(iv);
                }
                foreach (int si in body.SkinIndices)
                {
                    plan.Write(si);
                }
                foreach (float sw in body.SkinWeights)
                {
                    plan.Write(sw);
                }
            }
            plan.Write(boneAxes != null ? boneAxes.Count : 0);
            if (boneAxes != null)
            {
                foreach (var (axisName, axisPair) in boneAxes)
                {
                    plan.Write(axisName);
                    plan.Write((float)axisPair.Item1.X);
                    plan.Write((float)axisPair.Item1.Y);
                    plan.Write((float)axisPair.Item1.Z);
                    plan.Write((float)axisPair.Item2.X);
                    plan.Write((float)axisPair.Item2.Y);
                    plan.Write((float)axisPair.Item2.Z);
                }
            }
        }
        return bones;
    }

    /// <summary>
    /// Point at fraction s along bone k when it bends at Knee: straight along d1 up to the knee,
    /// then along d2. With length 50, Knee 0.6 and s 0.8 it is head + d1·30 + d2·10.
    /// </summary>
    private Vector3 At(int k, Vector3 head, Vector3 d1, Vector3 d2, float s)
    {
        float len = _length[k];
        if (Knee <= 0f || s <= Knee)
        {
            return head + d1 * (len * s);
        }
        return head + d1 * (len * Knee) + d2 * (len * (s - Knee));
    }

    /// <summary>
    /// Same as At, but with the length passed in, for sheet points interpolated between two bones.
    /// </summary>
    private static Vector3 AtL(in Vector3 head, in Vector3 d1, in Vector3 d2, float L, float s)
    {
        if (Knee <= 0f || s <= Knee)
        {
            return head + d1 * (L * s);
        }
        return head + d1 * (L * Knee) + d2 * (L * (s - Knee));
    }

    /// <summary>
    /// Records, for each bone sample, sheet sample and garment vertex in rest space, its angle
    /// around every rest capsule. TryResolve and PushOutSkin push a point back out on that side
    /// rather than on the nearest side, which keeps cloth from flipping through a leg. e1 is made
    /// perpendicular to the axis again before use.
    /// </summary>
    private void PrepareSides()
    {
        int count = Count;
        int capCount = _capsules.Length;
        int samples = Samples.Length;
        PosedCapsule[] posed = _capsules.Select(cp =>
        {
            Vector3 axis = Norm3(cp.Tail - cp.Head);
            Vector3 e1 = cp.E1 - axis * Dot3(cp.E1, axis);
            e1 = Norm3(e1);
            Vector3 e2 = Cross3(axis, e1);
            return new PosedCapsule(cp.Head.X, cp.Head.Y, cp.Head.Z, cp.Tail.X, cp.Tail.Y, cp.Tail.Z, e1.X, e1.Y, e1.Z, e2.X, e2.Y, e2.Z, cp);
        }).ToArray();
        _sideBone = new float[count * samples * capCount];
        _sideSheet = new float[count * SheetU.Length * samples * capCount];
        _sideVert = new float[_n * capCount];
        for (int k = 0; k < count; k++)
        {
            int next = (k + 1) % count;
            for (int s = 0; s < samples; s++)
            {
                // Rest samples use the straight rest direction; the knee bend only exists in posed
                // directions.
                Vector3 p = _head[k] + _restDir[k] * (_length[k] * Samples[s]);
                for (int c = 0; c < capCount; c++)
                {
                    _sideBone[(k * samples + s) * capCount + c] = posed[c].Local(p).Item2;
                }
                for (int j = 0; j < SheetU.Length; j++)
                {
                    float u = SheetU[j];
                    Vector3 h = Vector3.Lerp(_head[k], _head[next], u);
                    Vector3 dir = Norm3(Vector3.Lerp(_restDir[k], _restDir[next], u));
                    float len = _length[k] + (_length[next] - _length[k]) * u;
                    Vector3 q = h + dir * (len * Samples[s]);
                    for (int c = 0; c < capCount; c++)
                    {
                        _sideSheet[((k * SheetU.Length + j) * samples + s) * capCount + c] = posed[c].Local(q).Item2;
                    }
                }
            }
        }
        for (int v = _from; v < _n; v++)
        {
            Vector3 q = new Vector3(_rest[v * 3], _rest[v * 3 + 1], _rest[v * 3 + 2]);
            for (int c = 0; c < capCount; c++)
            {
                _sideVert[v * capCount + c] = posed[c].Local(q).Item2;
            }
        }
    }

    /// <summary>
    /// Builds sorted, duplicate-free neighbour lists from triangle edges in both directions; edges
    /// touching an index at or beyond _n are dropped and vertices without edges get an empty list.
    /// </summary>
    public void SetTriangles(uint[] tris)
    {
        var sets = new HashSet<int>?[_n];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            for (int c = 0; c < 3; c++)
            {
                int a = (int)tris[t + c];
                int b = (int)tris[t + (c + 1) % 3];
                if (a < _n && b < _n)
                {
                    (sets[a] ??= new HashSet<int>()).Add(b);
                    (sets[b] ??= new HashSet<int>()).Add(a);
                }
            }
        }
        _nb = sets.Select(x => x != null ? x.OrderBy(v => v).ToArray() : Array.Empty<int>()).ToArray();
    }

    /// <summary>
    /// Writes the triangle count and indices only when a dump directory is set.
    /// </summary>
    public void DumpTriangles(uint[] tris)
    {
        string? dir = DumpDir;
        if (dir == null)
        {
            return;
        }
        using var w = new BinaryWriter(File.Create(Path.Combine(dir, "tris.bin")));
        w.Write(tris.Length);
        foreach (uint t in tris)
        {
            w.Write(t);
        }
    }

    /// <summary>
    /// Linear blend skinning with 12 floats per bone: M[m..m+8] holds the 3×3 part with one row per
    /// input axis and M[m+9..m+11] the translation. The sum is divided by the total weight, so
    /// weights need not add up to 1; with no positive weight p is returned unchanged.
    /// </summary>
    private static Vector3 Skin(Vector3 p, float[] M, int mo, int[] idx, float[] w, int k)
    {
        float x = 0f;
        float y = 0f;
        float z = 0f;
        float sum = 0f;
        for (int i = 0; i < 4; i++)
        {
            float wi = w[k * 4 + i];
            if (wi <= 0f)
            {
                continue;
            }
            int m = mo + idx[k * 4 + i] * 12;
            x += (p.X * M[m] + p.Y * M[m + 3] + p.Z * M[m + 6] + M[m + 9]) * wi;
            y += (p.X * M[m + 1] + p.Y * M[m + 4] + p.Z * M[m + 7] + M[m + 10]) * wi;
            z += (p.X * M[m + 2] + p.Y * M[m + 5] + p.Z * M[m + 8] + M[m + 11]) * wi;
            sum += wi;
        }
        if (!(sum > 1e-06f))
        {
            return p;
        }
        return new Vector3(x, y, z) / sum;
    }

    /// <summary>
    /// One bone's transform of a point, with the same 12-float layout as Skin.
    /// </summary>
    private static Vector3 Xform(Vector3 p, float[] M, int m)
    {
        return new Vector3(
            p.X * M[m] + p.Y * M[m + 3] + p.Z * M[m + 6] + M[m + 9],
            p.X * M[m + 1] + p.Y * M[m + 4] + p.Z * M[m + 7] + M[m + 10],
            p.X * M[m + 2] + p.Y * M[m + 5] + p.Z * M[m + 8] + M[m + 11]);
    }

    private static float Dot3(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static float Len2(Vector3 a) => a.X * a.X + a.Y * a.Y + a.Z * a.Z;

    private static float Len3(Vector3 a) => MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);

    /// <summary>
    /// Divides by the length, so it expects a non-zero vector; several callers check Len2 first.
    /// </summary>
    private static Vector3 Norm3(Vector3 a)
    {
        float l = MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        return new Vector3(a.X / l, a.Y / l, a.Z / l);
    }

    private static Vector3 Cross3(Vector3 a, Vector3 b)
    {
        return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    /// <summary>
    /// Computes q·v·q* for a unit q through the library's reversed Concatenate order; the w of 1 is
    /// a scalar that commutes and leaves the vector part unchanged.
    /// </summary>
    private static Vector3 Rot3(Vector3 v, Quaternion q)
    {
        Quaternion r = Quaternion.Concatenate(Quaternion.Concatenate(Quaternion.Conjugate(q), new Quaternion(v.X, v.Y, v.Z, 1f)), q);
        return new Vector3(r.X, r.Y, r.Z);
    }

    /// <summary>
    /// Shortest-arc rotation from unit a to unit b from the half-way quaternion (a×b, 1+a·b).
    /// Nearly equal vectors give identity, and nearly opposite ones give a half turn about an axis
    /// perpendicular to a, taken from Y or from X.
    /// </summary>
    private static Quaternion FromTo(Vector3 a, Vector3 b)
    {
        float c = Dot3(a, b);
        if (c > 0.999999f)
        {
            return Quaternion.Identity;
        }
        if (c < -0.999999f)
        {
            Vector3 e = Cross3(a, Vector3.UnitY);
            if (Len2(e) < 1e-06f)
            {
                e = Cross3(a, Vector3.UnitX);
            }
            return Quaternion.CreateFromAxisAngle(Norm3(e), MathF.PI);
        }
        Vector3 d = Cross3(a, b);
        return Quaternion.Normalize(new Quaternion(d.X, d.Y, d.Z, 1f + c));
    }

    /// <summary>
    /// Expects unit vectors; the clamp keeps rounding just outside ±1 from producing NaN.
    /// </summary>
    private static float AngleDeg(Vector3 a, Vector3 b)
    {
        return MathF.Acos(Math.Clamp(Dot3(a, b), -1f, 1f)) * 180f / MathF.PI;
    }

    /// <summary>
    /// Spherical step from a towards b by fraction t. Callers pass limit/angle to cap an angle:
    /// 150° with a 110° limit gives t ≈ 0.733 and a result 110° from a. Nearly equal inputs return
    /// b.
    /// </summary>
    private static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        float angle = MathF.Acos(Math.Clamp(Dot3(a, b), -1f, 1f));
        if (angle < 0.0001f)
        {
            return b;
        }
        float s = MathF.Sin(angle);
        return Norm3(a * (MathF.Sin((1f - t) * angle) / s) + b * (MathF.Sin(t * angle) / s));
    }

    /// <summary>
    /// Relaxes the upper (d1) and lower (d2) directions of every bone in place until the sampled
    /// bone points and sheet points lie outside the active capsules. Each round gathers, per
    /// direction, the mean change that would aim its segment at a push target, adds the neighbour
    /// smoothing and applies the mean times Relax. The loop stops when the scaled largest change
    /// drops below 0.05 or after Rounds rounds. Finally each direction is limited to MaxDeg from
    /// d0. Callers seed d1/d2 with d0 or with sway directions.
    /// </summary>
    private void CollideAll(Vector3[] head, Vector3[] d0, Vector3[] d1, Vector3[] d2, PosedCapsule[] cap, Vector3[] outward)
    {
        int n = Count;
        int capCount = cap.Length;
        int samples = Samples.Length;
        // Only legs bend bones unless HandMode is "bones".
        int active = HandMode == "bones" ? capCount : Math.Min(capCount, _legCount);
        // With no capsules the directions and LastRounds stay as they were.
        if (capCount == 0)
        {
            return;
        }
        Recorder? rec = Rec;
        // Boxes are built only when Opt is on; legs use MarginCm and the rest HandMarginCm, with
        // no skin reach.
        float[] boxes = CapBoxesAll(cap, active, c => c < _legCount ? MarginCm : HandMarginCm, ref _collideBox, -1f);
        var acc1 = new Vector3[n];
        var cnt1 = new float[n];
        var acc2 = new Vector3[n];
        var cnt2 = new float[n];

        // For each neighbouring pair more than NeighborMaxDeg apart, both are pulled towards each
        // other by f = 0.5·(1 - max/angle); at 55° with a 35° limit f ≈ 0.18, so each turns 10°
        // and the gap would become 35°. The result is averaged with the collision requests.
        void SmoothNeighbours(Vector3[] d, Vector3[] acc, float[] cnt)
        {
            for (int a = 0; a < n; a++)
            {
                int b = (a + 1) % n;
                float angle = AngleDeg(d[a], d[b]);
                if (angle <= NeighborMaxDeg)
                {
                    continue;
                }
                float f = 0.5f * (1f - NeighborMaxDeg / angle);
                acc[a] += Slerp(d[a], d[b], f) - d[a];
                cnt[a]++;
                acc[b] += Slerp(d[b], d[a], f) - d[b];
                cnt[b]++;
            }
        }

        float move = 0f;
        int round = 0;
        for (; round < Rounds; round++)
        {
            Array.Clear(acc1);
            Array.Clear(cnt1);
            Array.Clear(acc2);
            Array.Clear(cnt2);
            move = 0f;
            for (int k = 0; k < n; k++)
            {
                float len = _length[k];
                // Knee point of this bone, the pivot for its lower segment.
                Vector3 knee = head[k] + d1[k] * (len * Knee);
                for (int s = 0; s < samples; s++)
                {
                    float t = Samples[s];
                    // A sample beyond the knee steers d2, one at or above it steers d1.
                    bool below = Knee > 0f && t > Knee;
                    Vector3 p = At(k, head[k], d1[k], d2[k], t);
                    rec?.Add(10, p.X, p.Y, p.Z);
                    for (int c = 0; c < active; c++)
                    {
                        if (Opt && !InBox(boxes, c, p.X, p.Y, p.Z))
                        {
                            continue;
                        }
                        // The sample's rest angle around capsule c decides on which side
                        // TryResolve places the target.
                        float side = _sideBone[(k * samples + s) * capCount + c];
                        if (!cap[c].TryResolve(p, c < _legCount ? MarginCm : HandMarginCm, side, out Vector3 target, 1f))
                        {
                            continue;
                        }
                        rec?.Add(11, target.X, target.Y, target.Z);
                        // The wanted direction points from the segment's pivot to the pushed-out
                        // target, so the whole segment turns to reach it.
                        Vector3 pivot = below ? knee : head[k];
                        Vector3 want = target - pivot;
                        if (Len2(want) < 1e-06f)
                        {
                            continue;
                        }
                        // Only feeds trace output; after the round, move is overwritten from the
                        // applied step.
                        move = MathF.Max(move, Len3(target - p));
                        if (Trace)
                        {
                            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                "  r{0} 骨{1} s{2:0.00} {3} 要求 {4:0.0}cm 側{5:0}° P({6:0.0},{7:0.0},{8:0.0})→({9:0.0},{10:0.0},{11:0.0})",
                                round, k, t, cap[c].Cap.Name, Len3(target - p), side * 180f / MathF.PI,
                                p.X, p.Y, p.Z, target.X, target.Y, target.Z));
                        }
                        if (below)
                        {
                            acc2[k] += Norm3(want) - d2[k];
                            cnt2[k]++;
                        }
                        else
                        {
                            acc1[k] += Norm3(want) - d1[k];
                            cnt1[k]++;
                        }
                    }
                }
            }
            // Sheet samples between bone k and k+1 move both bones by the same shift, weighted 1-u
            // for k and u for k+1, so at u = 1/3 bone k gets two thirds of the pull.
            for (int k = 0; k < n; k++)
            {
                int k2 = (k + 1) % n;
                for (int si = 0; si < SheetU.Length; si++)
                {
                    float u = SheetU[si];
                    Vector3 h = Vector3.Lerp(head[k], head[k2], u);
                    float len = _length[k] + (_length[k2] - _length[k]) * u;
                    Vector3 u1 = Norm3(Vector3.Lerp(d1[k], d1[k2], u));
                    Vector3 u2 = Norm3(Vector3.Lerp(d2[k], d2[k2], u));
                    for (int s = 0; s < samples; s++)
                    {
                        float t = Samples[s];
                        bool below = Knee > 0f && t > Knee;
                        Vector3 p = AtL(in h, in u1, in u2, len, t);
                        rec?.Add(12, p.X, p.Y, p.Z);
                        for (int c = 0; c < active; c++)
                        {
                            if (Opt && !InBox(boxes, c, p.X, p.Y, p.Z))
                            {
                                continue;
                            }
                            float side = _sideSheet[((k * SheetU.Length + si) * samples + s) * capCount + c];
                            if (!cap[c].TryResolve(p, c < _legCount ? MarginCm : HandMarginCm, side, out Vector3 target, 1f))
                            {
                                continue;
                            }
                            rec?.Add(13, target.X, target.Y, target.Z);
                            Vector3 shift = target - p;
                            move = MathF.Max(move, Len3(shift));
                            if (Trace)
                            {
                                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                    "  r{0} 面{1}-{2} u{3:0.00} s{4:0.00} {5} 要求 {6:0.0}cm 側{7:0}°",
                                    round, k, k2, u, t, cap[c].Cap.Name, Len3(shift), side * 180f / MathF.PI));
                            }
                            if (below)
                            {
                                // Below the knee each neighbour aims its own lower segment,
                                // pivoted at its own knee, at its sample point plus the shift.
                                Vector3 knee0 = head[k] + d1[k] * (_length[k] * Knee);
                                Vector3 knee1 = head[k2] + d1[k2] * (_length[k2] * Knee);
                                Vector3 w0 = At(k, head[k], d1[k], d2[k], t) + shift - knee0;
                                Vector3 w1 = At(k2, head[k2], d1[k2], d2[k2], t) + shift - knee1;
                                if (Len2(w0) > 1e-06f)
                                {
                                    acc2[k] += (Norm3(w0) - d2[k]) * (1f - u);
                                    cnt2[k] += 1f - u;
                                }
                                if (Len2(w1) > 1e-06f)
                                {
                                    acc2[k2] += (Norm3(w1) - d2[k2]) * u;
                                    cnt2[k2] += u;
                                }
                            }
                            else
                            {
                                // Above the knee the sample is rebuilt on each neighbour's
                                // straight upper segment plus the shift, pivoted at that
                                // neighbour's head.
                                Vector3 w0 = head[k] + d1[k] * (_length[k] * t) + shift - head[k];
                                Vector3 w1 = head[k2] + d1[k2] * (_length[k2] * t) + shift - head[k2];
                                if (Len2(w0) > 1e-06f)
                                {
                                    acc1[k] += (Norm3(w0) - d1[k]) * (1f - u);
                                    cnt1[k] += 1f - u;
                                }
                                if (Len2(w1) > 1e-06f)
                                {
                                    acc1[k2] += (Norm3(w1) - d1[k2]) * u;
                                    cnt1[k2] += u;
                                }
                            }
                        }
                    }
                }
            }
            // Smoothing adds to the same accumulators, so it is averaged together with the
            // collision pushes; lower directions are smoothed only when there is a knee.
            SmoothNeighbours(d1, acc1, cnt1);
            if (Knee > 0f)
            {
                SmoothNeighbours(d2, acc2, cnt2);
            }
            if (rec != null)
            {
                for (int k = 0; k < n; k++)
                {
                    rec.Add(16, acc1[k].X, acc1[k].Y, acc1[k].Z);
                    rec.Add(16, cnt1[k]);
                    rec.Add(17, acc2[k].X, acc2[k].Y, acc2[k].Z);
                    rec.Add(17, cnt2[k]);
                }
            }
            // Each direction moves by its mean request times Relax and is normalised again; step
            // keeps the largest change.
            float step = 0f;
            for (int k = 0; k < n; k++)
            {
                if (cnt1[k] > 0f)
                {
                    Vector3 delta = acc1[k] / cnt1[k] * Relax;
                    if (Len2(delta) >= 1e-12f)
                    {
                        d1[k] = Norm3(d1[k] + delta);
                        step = MathF.Max(step, Len3(delta));
                    }
                }
                if (cnt2[k] > 0f)
                {
                    Vector3 delta = acc2[k] / cnt2[k] * Relax;
                    if (Len2(delta) >= 1e-12f)
                    {
                        d2[k] = Norm3(d2[k] + delta);
                        step = MathF.Max(step, Len3(delta));
                    }
                }
            }
            // The largest unit-vector change is scaled by 60 and compared with 0.05; a change of
            // 0.0005 gives 0.03 and ends the loop.
            move = step * 60f;
            if (rec != null)
            {
                for (int k = 0; k < n; k++)
                {
                    rec.Add(14, d1[k].X, d1[k].Y, d1[k].Z);
                    rec.Add(15, d2[k].X, d2[k].Y, d2[k].Z);
                }
                rec.Add(18, move);
            }
            if (move < 0.05f)
            {
                break;
            }
        }
        // Holds the index of the round that stopped the loop, or Rounds if it never converged; a
        // stop in the first round gives 0.
        LastRounds = round;
        LastRoundMoveCm = move;
        // Clamp to MaxDeg from the posed rest direction so that a deep push cannot fold a bone
        // back through the body.
        for (int k = 0; k < n; k++)
        {
            float angle = AngleDeg(d0[k], d1[k]);
            if (angle > MaxDeg)
            {
                d1[k] = Slerp(d0[k], d1[k], MaxDeg / angle);
            }
            angle = AngleDeg(d0[k], d2[k]);
            if (angle > MaxDeg)
            {
                d2[k] = Slerp(d0[k], d2[k], MaxDeg / angle);
            }
        }
    }

    /// <summary>
    /// Maps rest point p through bone k: the upper part is the offset from the rest head turned by
    /// the frame R[k·3..k·3+2] and added to the posed head, the lower part the offset from the rest
    /// knee turned by R2 and added to the posed joint. The two are blended over KneeBlendCm centred
    /// on the knee; with length 50 and Knee 0.6 the knee is at 30 and with blend 8 a point at 26 is
    /// fully upper, at 30 half and at 34 fully lower.
    /// </summary>
    private Vector3 Place(Vector3 p, int k, Vector3[] headNow, Vector3[] joint, Vector3[] R, Vector3[] R2)
    {
        Vector3 rel = p - _head[k];
        Vector3 upper = headNow[k] + R[k * 3] * rel.X + R[k * 3 + 1] * rel.Y + R[k * 3 + 2] * rel.Z;
        if (Knee <= 0f)
        {
            return upper;
        }
        float along = Dot3(rel, _restDir[k]);
        float kneeAt = _length[k] * Knee;
        float w = KneeBlendCm <= 0f
            ? (along <= kneeAt ? 1f : 0f)
            : Math.Clamp((kneeAt + KneeBlendCm * 0.5f - along) / KneeBlendCm, 0f, 1f);
        if (w >= 1f)
        {
            return upper;
        }
        Vector3 kneeRest = _head[k] + _restDir[k] * kneeAt;
        Vector3 relKnee = p - kneeRest;
        Vector3 lower = joint[k] + R2[k * 3] * relKnee.X + R2[k * 3 + 1] * relKnee.Y + R2[k * 3 + 2] * relKnee.Z;
        return upper * w + lower * (1f - w);
    }

    /// <summary>
    /// Component-wise copy of Place that Apply uses when Opt is on; both must stay in step.
    /// </summary>
    private void PlaceS(float px, float py, float pz, int k, Vector3[] headNow, Vector3[] joint, Vector3[] R, Vector3[] R2,
        out float qx, out float qy, out float qz)
    {
        Vector3 h0 = _head[k];
        float rx = px - h0.X;
        float ry = py - h0.Y;
        float rz = pz - h0.Z;
        Vector3 hn = headNow[k];
        Vector3 ax = R[k * 3];
        Vector3 ay = R[k * 3 + 1];
        Vector3 az = R[k * 3 + 2];
        float ux = hn.X + ax.X * rx + ay.X * ry + az.X * rz;
        float uy = hn.Y + ax.Y * rx + ay.Y * ry + az.Y * rz;
        float uz = hn.Z + ax.Z * rx + ay.Z * ry + az.Z * rz;
        if (Knee <= 0f)
        {
            qx = ux;
            qy = uy;
            qz = uz;
            return;
        }
        Vector3 dir = _restDir[k];
        float along = rx * dir.X + ry * dir.Y + rz * dir.Z;
        float kneeAt = _length[k] * Knee;
        float w = KneeBlendCm <= 0f
            ? (along <= kneeAt ? 1f : 0f)
            : Math.Clamp((kneeAt + KneeBlendCm * 0.5f - along) / KneeBlendCm, 0f, 1f);
        if (w >= 1f)
        {
            qx = ux;
            qy = uy;
            qz = uz;
            return;
        }
        float kx = px - (h0.X + dir.X * kneeAt);
        float ky = py - (h0.Y + dir.Y * kneeAt);
        float kz = pz - (h0.Z + dir.Z * kneeAt);
        Vector3 jn = joint[k];
        Vector3 bx = R2[k * 3];
        Vector3 by = R2[k * 3 + 1];
        Vector3 bz = R2[k * 3 + 2];
        float lx = jn.X + bx.X * kx + by.X * ky + bz.X * kz;
        float ly = jn.Y + bx.Y * kx + by.Y * ky + bz.Y * kz;
        float lz = jn.Z + bx.Z * kx + by.Z * ky + bz.Z * kz;
        float iw = 1f - w;
        qx = ux * w + lx * iw;
        qy = uy * w + ly * iw;
        qz = uz * w + lz * iw;
    }

    /// <summary>
    /// Poses the bones for one frame and rewrites pos for garment vertices with a positive blend;
    /// other entries are left as passed. M holds 12 floats per skeleton bone starting at mo. A NaN
    /// time means a still frame without sway. st must belong to this garment instance and keeps
    /// sway memory and the posed capsules for later push calls.
    /// </summary>
    public void Apply(float[] M, int mo, float[] pos, State st, double time)
    {
        _apStart = Stopwatch.GetTimestamp();
        int n = Count;

        static double SumF(float[] a)
        {
            double s = 0d;
            foreach (float x in a)
            {
                s += x;
            }
            return s;
        }

        string? dumpDir = DumpDir;
        // One pose file per distinct time stamp; a repeated time overwrites its file.
        if (dumpDir != null && !double.IsNaN(time) && _boneCount > 0)
        {
            string stamp = time.ToString("0.000", CultureInfo.InvariantCulture);
            lock (_dumped)
            {
                _dumped.Add(stamp);
            }
            using var writer = new BinaryWriter(File.Create(Path.Combine(dumpDir, "pose_" + stamp + ".bin")));
            writer.Write(_boneCount);
            for (int i = 0; i < _boneCount * 12; i++)
            {
                writer.Write(M[mo + i]);
            }
            writer.Write(pos.Length);
            foreach (float v in pos)
            {
                writer.Write(v);
            }
        }

        // Traces only still frames (NaN time) and only for the first two such calls on this
        // instance.
        StringBuilder? trace = TraceStatic && double.IsNaN(time) && ++_traced <= 2 ? new StringBuilder() : null;
        if (trace != null)
        {
            double mSum = 0d;
            for (int i = 0; i < _boneCount * 12 && mo + i < M.Length; i++)
            {
                mSum += M[mo + i];
            }
            trace.Append(string.Format(CultureInfo.InvariantCulture,
                "入力 M {0:R}・pos {1:R}・側 骨 {2:R} 面 {3:R} 頂点 {4:R}・頭 {5:R}・向き {6:R}",
                mSum, SumF(pos), SumF(_sideBone), SumF(_sideSheet), SumF(_sideVert), SumV(_head), SumV(_restDir)));
        }

        Recorder? rec = Rec;
        if (rec != null)
        {
            for (int i = 0; i < _boneCount * 12 && mo + i < M.Length; i++)
            {
                rec.Add(0, M[mo + i]);
            }
            foreach (float v in pos)
            {
                rec.Add(1, v);
            }
        }

        // A State made for another bone count, or never used, is resized and marked invalid, so
        // the first frame is static.
        if (st.Dir.Length != n)
        {
            st.Dir = new Vector3[n];
            st.Dir2 = new Vector3[n];
            st.Vel = new Vector3[n];
            st.HeadPrev = new Vector3[n];
            st.HeadVelPrev = new Vector3[n];
            st.StaticPrev = new Vector3[n];
            st.Valid = false;
        }

        // Base rotation from the Root bone: full root rotation, or only its heading (yaw), or a
        // slerp between the two by FollowTilt; without a Root bone it stays identity.
        Quaternion baseRot = Quaternion.Identity;
        if (_rootBone >= 0)
        {
            int r = mo + _rootBone * 12;
            Quaternion root = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                M[r], M[r + 1], M[r + 2], 0f,
                M[r + 3], M[r + 4], M[r + 5], 0f,
                M[r + 6], M[r + 7], M[r + 8], 0f,
                0f, 0f, 0f, 1f)));
            // Heading from the root's forward -Z projected on the XZ plane; atan2(-x, -z) is the
            // angle about Y that turns -Z onto it. When forward is nearly vertical the heading is
            // left as identity.
            Vector3 fwd = Rot3(new Vector3(0f, 0f, -1f), root);
            Vector3 flat = new Vector3(fwd.X, 0f, fwd.Z);
            Quaternion yaw = Len3(flat) < 0.1f
                ? Quaternion.Identity
                : Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Atan2(-flat.X, -flat.Z));
            baseRot = FollowTilt <= 0f ? yaw
                : FollowTilt >= 1f ? root
                : Quaternion.Normalize(Quaternion.Slerp(yaw, root, FollowTilt));
        }

        // Each capsule's head, tail and e1 go through its own bone's matrix; e1 is made
        // perpendicular to the posed axis again and falls back to X if it vanishes.
        var caps = new PosedCapsule[_capsules.Length];
        for (int c = 0; c < caps.Length; c++)
        {
            Capsule cap = _capsules[c];
            int mOff = mo + cap.Bone * 12;
            Vector3 h = Xform(cap.Head, M, mOff);
            Vector3 t = Xform(cap.Tail, M, mOff);
            Vector3 axis = t - h;
            if (Len2(axis) > 1e-06f)
            {
                axis = Norm3(axis);
            }
            // Only counts: the library results are compared with the hand-written ones and the
            // shown values are left untouched.
            if (SimdCheck)
            {
                Vector3 raw = t - h;
                float lenSq = raw.LengthSquared();
                Vector3 unit = Vector3.Normalize(raw);
                float diff = Math.Max(Math.Abs(lenSq - Len2(t - h)),
                    Math.Max(Math.Abs(unit.X - axis.X), Math.Max(Math.Abs(unit.Y - axis.Y), Math.Abs(unit.Z - axis.Z))));
                Interlocked.Increment(ref SimdChecked);
                if (diff != 0f)
                {
                    Interlocked.Increment(ref SimdMismatch);
                    lock (_simdLock)
                    {
                        SimdMaxDiff = float.IsNaN(diff) ? float.NaN : Math.Max(SimdMaxDiff, diff);
                    }
                }
            }
            Vector3 e1 = Xform(cap.Head + cap.E1, M, mOff) - h;
            e1 -= axis * Dot3(e1, axis);
            e1 = Len2(e1) > 1e-06f ? Norm3(e1) : Vector3.UnitX;
            Vector3 e2 = Cross3(axis, e1);
            caps[c] = new PosedCapsule(h.X, h.Y, h.Z, t.X, t.Y, t.Z, e1.X, e1.Y, e1.Z, e2.X, e2.Y, e2.Z, cap);
        }
        // Stored for PushOut, PushOutHands, PushOutHandsToward and HandClearance, which take the
        // capsules of the last Apply.
        st.Caps = caps;

        if (rec != null)
        {
            rec.Add(2, baseRot.X);
            rec.Add(2, baseRot.Y);
            rec.Add(2, baseRot.Z);
            rec.Add(2, baseRot.W);
            float[] fields = new float[12];
            foreach (PosedCapsule pc in caps)
            {
                pc.Fields(fields, 0);
                foreach (float fv in fields)
                {
                    rec.Add(3, fv);
                }
            }
        }
        if (trace != null)
        {
            float[] fields = new float[12];
            double capSum = 0d;
            foreach (PosedCapsule pc in caps)
            {
                pc.Fields(fields, 0);
                foreach (float fv in fields)
                {
                    capSum += fv;
                }
            }
            trace.Append(string.Format(CultureInfo.InvariantCulture, "／qBase ({0:R},{1:R},{2:R},{3:R})・カプセル {4:R}",
                baseRot.X, baseRot.Y, baseRot.Z, baseRot.W, capSum));
        }

        // Sway integrates only for a positive gap up to MaxStepS after a valid frame; a zero gap
        // means the same time again and holds the current sway; a NaN time, the first frame, a
        // negative gap or a long gap all fall to the static branch.
        bool integrate = false;
        bool frozen = false;
        double dt = 0d;
        if (SwayOn && !double.IsNaN(time) && st.Valid && !double.IsNaN(st.LastTime))
        {
            dt = time - st.LastTime;
            if (dt == 0d)
            {
                frozen = true;
            }
            else if (dt > 0d && dt <= MaxStepS)
            {
                integrate = true;
            }
        }
        LastIntegrated = integrate | frozen;
        int pushed = 0;
        float maxPush = 0f;
        float maxSway = 0f;
        var headNow = new Vector3[n];
        var rot = new Vector3[n * 3];
        var rot2 = new Vector3[n * 3];
        var joint = new Vector3[n];
        var d0 = new Vector3[n];
        var outward = new Vector3[n];
        var d1 = new Vector3[n];
        var dSway = new Vector3[n];
        var d2 = new Vector3[n];
        var d2Sway = new Vector3[n];
        // Heads follow the skin of their ring vertices, while rest directions only turn with the
        // base rotation; d1 and d2 start straight down those directions.
        for (int k = 0; k < n; k++)
        {
            headNow[k] = Skin(_head[k], M, mo, _headIdx, _headW, k);
            d0[k] = Norm3(Rot3(_restDir[k], baseRot));
            outward[k] = Rot3(_outward[k], baseRot);
            // Difference between rotating bone 0 by the quaternion and by the root matrix
            // directly; only measured when the full root rotation is used.
            if (k == 0 && _rootBone >= 0 && FollowTilt >= 1f)
            {
                int r = mo + _rootBone * 12;
                Vector3 rd = _restDir[k];
                Vector3 check = Norm3(new Vector3(
                    rd.X * M[r] + rd.Y * M[r + 3] + rd.Z * M[r + 6],
                    rd.X * M[r + 1] + rd.Y * M[r + 4] + rd.Z * M[r + 7],
                    rd.X * M[r + 2] + rd.Y * M[r + 5] + rd.Z * M[r + 8]));
                LastQuatCheck = Len3(check - d0[k]);
            }
            d1[k] = d0[k];
            d2[k] = d0[k];
        }
        if (rec != null)
        {
            for (int k = 0; k < n; k++)
            {
                rec.Add(4, headNow[k].X, headNow[k].Y, headNow[k].Z);
                rec.Add(5, d0[k].X, d0[k].Y, d0[k].Z);
                rec.Add(6, outward[k].X, outward[k].Y, outward[k].Z);
            }
        }
        if (trace != null)
        {
            trace.Append(string.Format(CultureInfo.InvariantCulture, "／頭いま {0:R}・d0 {1:R}・外 {2:R}",
                SumV(headNow), SumV(d0), SumV(outward)));
        }

        long tStatic = Stopwatch.GetTimestamp();
        // Static solution: after this, d1/d2 are the collision-resolved directions without sway;
        // the sway spring pulls towards d1.
        CollideAll(headNow, d0, d1, d2, caps, outward);
        long tStaticEnd = Stopwatch.GetTimestamp();
        int staticRounds = LastRounds;
        if (rec != null)
        {
            for (int k = 0; k < n; k++)
            {
                rec.Add(20, d1[k].X, d1[k].Y, d1[k].Z);
                rec.Add(21, d2[k].X, d2[k].Y, d2[k].Z);
            }
        }
        if (trace != null)
        {
            trace.Append(string.Format(CultureInfo.InvariantCulture, "／当たりの後 d1 {0:R}・d2 {1:R}（反復 {2}・最後 {3:R}）",
                SumV(d1), SumV(d2), LastRounds, LastRoundMoveCm));
        }

        // Stiffness ω² with ω = 2π·SwayHz and damping 2ζω; at 1.4 Hz and ζ 0.45, ω ≈ 8.80,
        // stiffness ≈ 77.4 and damping ≈ 7.92.
        if (integrate)
        {
            float stiff = MathF.Tau * SwayHz * (MathF.Tau * SwayHz);
            float damp = 2f * SwayDamp * MathF.Sqrt(stiff);
            for (int k = 0; k < n; k++)
            {
                Vector3 hNow = headNow[k];
                // Head velocity and acceleration come from finite differences against the last
                // frame; acceleration is clamped to length 3000 so that a jump in the pose does
                // not fling the bones.
                Vector3 vel = (hNow - st.HeadPrev[k]) / (float)dt;
                Vector3 accel = (vel - st.HeadVelPrev[k]) / (float)dt;
                float aLen = Len3(accel);
                if (aLen > 3000f)
                {
                    accel *= 3000f / aLen;
                }
                Vector3 dir = st.Dir[k];
                Vector3 angVel = st.Vel[k];
                // A gap of 0.02 s gives ceil(2.4) = 3 sub-steps of about 0.0067 s each.
                int steps = Math.Max(1, (int)MathF.Ceiling((float)dt / SubDt));
                float hStep = (float)dt / steps;
                for (int i = 0; i < steps; i++)
                {
                    // Spring towards the static direction, damping, and head acceleration scaled
                    // by SwayInertia over the bone length (at least 1), so longer bones are pushed
                    // less per unit acceleration.
                    Vector3 force = (d1[k] - dir) * stiff - angVel * damp - accel * (SwayInertia / Math.Max(1f, _length[k]));
                    angVel += force * hStep;
                    dir = Norm3(dir + angVel * hStep);
                    // The radial part of the angular velocity is removed, so the direction only
                    // swings and stays unit length.
                    angVel -= dir * Dot3(angVel, dir);
                }
                // Swings beyond SwayMaxDeg are pulled back to the limit and the velocity is
                // halved.
                float swing = AngleDeg(d1[k], dir);
                if (swing > SwayMaxDeg)
                {
                    dir = Slerp(d1[k], dir, SwayMaxDeg / swing);
                    angVel *= 0.5f;
                }
                dSway[k] = dir;
                st.Vel[k] = angVel;
                st.HeadVelPrev[k] = vel;
                st.HeadPrev[k] = hNow;
            }
            // The lower directions are not sprung; they start from last frame's solved lower
            // directions and are resolved together with the swayed upper ones.
            Array.Copy(st.Dir2, d2Sway, n);
            CollideAll(headNow, d0, dSway, d2Sway, caps, outward);
            for (int k = 0; k < n; k++)
            {
                st.Dir[k] = dSway[k];
                st.Dir2[k] = d2Sway[k];
                st.StaticPrev[k] = d1[k];
            }
            st.Swaying = true;
        }
        else if (frozen && st.Swaying)
        {
            for (int k = 0; k < n; k++)
            {
                dSway[k] = Norm3(Rot3(d1[k], FromTo(st.StaticPrev[k], st.Dir[k])));
            }
            Array.Copy(st.Dir2, d2Sway, n);
            CollideAll(headNow, d0, dSway, d2Sway, caps, outward);
        }
        else if (frozen)
        {
            for (int k = 0; k < n; k++)
            {
                dSway[k] = d1[k];
                d2Sway[k] = d2[k];
                st.Dir[k] = dSway[k];
                st.Dir2[k] = d2Sway[k];
                st.StaticPrev[k] = d1[k];
                st.HeadPrev[k] = headNow[k];
            }
        }
        else
        {
            for (int k = 0; k < n; k++)
            {
                dSway[k] = d1[k];
                d2Sway[k] = d2[k];
                st.Dir[k] = dSway[k];
                st.Dir2[k] = d2Sway[k];
                st.Vel[k] = Vector3.Zero;
                st.HeadPrev[k] = headNow[k];
                st.HeadVelPrev[k] = Vector3.Zero;
                st.StaticPrev[k] = d1[k];
            }
            st.Swaying = false;
        }

        // For each bone the frame is the base rotation followed by the turn from d0 to the swayed
        // upper (or lower) direction; the joint is the knee along the swayed upper direction.
        for (int k = 0; k < n; k++)
        {
            float push = AngleDeg(d0[k], d1[k]);
            if (push > 0.5f)
            {
                pushed++;
            }
            maxPush = MathF.Max(maxPush, push);
            maxSway = MathF.Max(maxSway, AngleDeg(d1[k], dSway[k]));
            Quaternion q1 = FromTo(d0[k], dSway[k]);
            rot[k * 3] = Rot3(Rot3(Vector3.UnitX, baseRot), q1);
            rot[k * 3 + 1] = Rot3(Rot3(Vector3.UnitY, baseRot), q1);
            rot[k * 3 + 2] = Rot3(Rot3(Vector3.UnitZ, baseRot), q1);
            Quaternion q2 = FromTo(d0[k], d2Sway[k]);
            rot2[k * 3] = Rot3(Rot3(Vector3.UnitX, baseRot), q2);
            rot2[k * 3 + 1] = Rot3(Rot3(Vector3.UnitY, baseRot), q2);
            rot2[k * 3 + 2] = Rot3(Rot3(Vector3.UnitZ, baseRot), q2);
            joint[k] = headNow[k] + dSway[k] * (_length[k] * Knee);
        }
        if (rec != null)
        {
            for (int k = 0; k < n; k++)
            {
                for (int a = 0; a < 3; a++)
                {
                    rec.Add(22, rot[k * 3 + a].X, rot[k * 3 + a].Y, rot[k * 3 + a].Z);
                }
                rec.Add(23, joint[k].X, joint[k].Y, joint[k].Z);
            }
        }
        // On a repeated time, LastTime and Valid stay unchanged, so the next gap is measured from
        // the last real step.
        if (!frozen)
        {
            st.LastTime = time;
            st.Valid = SwayOn && !double.IsNaN(time);
        }
        LastPushedBones = pushed;
        LastMaxPushDeg = maxPush;
        LastMaxSwayDeg = maxSway;

        long tVerts = Stopwatch.GetTimestamp();
        int inside = 0;
        float insideMax = 0f;
        var worst = new List<(float Depth, string Text)>();
        float hx0 = 0f, hy0 = 0f, hz0 = 0f, hx1 = 0f, hy1 = 0f, hz1 = 0f;
        // Hand capsules exist only when HandMode is not "0" and some arm or hand bone was found.
        bool hasHands = _legCount < caps.Length;
        if (hasHands)
        {
            HandBox(caps, HandMarginCm, out hx0, out hy0, out hz0, out hx1, out hy1, out hz1);
        }
        float[]? handBoxes = hasHands ? CapBoxes(caps, _legCount, HandMarginCm) : null;
        // The skin margin is taken per State; a negative value turns off the skin push and the
        // spreading.
        float skinMargin = st.SkinMargin;
        // Leg boxes reach as far as the skin envelope plus its margin.
        float[] legBoxes = CapBoxesAll(caps, _legCount, _ => MarginCm, ref _legBox, skinMargin);
        // Spreading needs neighbour lists from SetTriangles for exactly this vertex count.
        bool spread = SkinSpreadRounds > 0 && _nb.Length == _n && skinMargin >= 0f;
        float[]? spreadDisp = null;
        bool[]? spreadMoved = null;
        bool anySpread = false;
        if (spread)
        {
            if (_spD == null || _spD.Length < _n * 3)
            {
                _spD = new float[_n * 3];
            }
            spreadDisp = _spD;
            if (_spM == null || _spM.Length < _n)
            {
                _spM = new bool[_n];
            }
            spreadMoved = _spM;
            Array.Clear(spreadDisp, 0, _n * 3);
            Array.Clear(spreadMoved, 0, _n);
        }

        // A vertex moves from its incoming position towards the mix of both bones' placements by
        // its blend; with w 0.25 it goes a quarter of the way. A blend of 0 keeps it as given.
        for (int v = _from; v < _n; v++)
        {
            float w = _blend[v];
            if (w <= 0f)
            {
                continue;
            }
            int k0 = _b0[v];
            int k1 = _b1[v];
            float ft = _t1[v];
            Vector3 p;
            if (Opt)
            {
                float rx = _rest[v * 3];
                float ry = _rest[v * 3 + 1];
                float rz = _rest[v * 3 + 2];
                PlaceS(rx, ry, rz, k0, headNow, joint, rot, rot2, out float ax, out float ay, out float az);
                PlaceS(rx, ry, rz, k1, headNow, joint, rot, rot2, out float bx, out float by, out float bz);
                float mx = ax + (bx - ax) * ft;
                float my = ay + (by - ay) * ft;
                float mz = az + (bz - az) * ft;
                float ox = pos[v * 3];
                float oy = pos[v * 3 + 1];
                float oz = pos[v * 3 + 2];
                p = new Vector3(ox + (mx - ox) * w, oy + (my - oy) * w, oz + (mz - oz) * w);
            }
            else
            {
                Vector3 r = new Vector3(_rest[v * 3], _rest[v * 3 + 1], _rest[v * 3 + 2]);
                Vector3 pa = Place(r, k0, headNow, joint, rot, rot2);
                Vector3 pb = Place(r, k1, headNow, joint, rot, rot2);
                Vector3 m = pa + (pb - pa) * ft;
                Vector3 o = new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
                p = o + (m - o) * w;
            }
            // The hand test uses the blend as a scale on the capsule radius, so vertices weakly
            // driven by the bones are only pushed out of a smaller hand.
            if (hasHands && p.X >= hx0 && p.X <= hx1 && p.Y >= hy0 && p.Y <= hy1 && p.Z >= hz0 && p.Z <= hz1)
            {
                float px = p.X;
                float py = p.Y;
                float pz = p.Z;
                if (ResolveHands(ref px, ref py, ref pz, caps, handBoxes!, HandMarginCm, w, out float handDepth, 0f))
                {
                    inside++;
                    insideMax = MathF.Max(insideMax, handDepth);
                    // worst keeps the three deepest hits, deepest first.
                    if (worst.Count < 3 || handDepth > worst[worst.Count - 1].Depth)
                    {
                        worst.Add((handDepth, string.Format(CultureInfo.InvariantCulture,
                            "#{0} 手 深さ {1:0.0} 帯 {2:0.00} 骨{3}", v, handDepth, w, k0)));
                        worst.Sort((x, y) => y.Depth.CompareTo(x.Depth));
                        if (worst.Count > 3)
                        {
                            worst.RemoveAt(3);
                        }
                    }
                    p = new Vector3(px, py, pz);
                }
            }
            // Each leg pushes the vertex out to its rest side at the capsule radius scaled by the
            // blend; the legs are tried in order and each one starts from the point left by the
            // last hit.
            for (int c = 0; c < _legCount; c++)
            {
                float margin = MarginCm;
                if (Opt && !InBox(legBoxes, c, p.X, p.Y, p.Z))
                {
                    continue;
                }
                bool hit = caps[c].TryResolve(p, margin, _sideVert[v * caps.Length + c], out Vector3 q, w);
                float depth = 0f;
                if (hit)
                {
                    caps[c].Probe(p, margin, out _, out float radius, out float dist, out _);
                    depth = radius * w - dist;
                }
                else
                {
                    q = p;
                }
                // Lower vertices are also pushed out of the leg skin envelope, at least as far as
                // the capsule radius plus MarginCm, and preferring a jump to the rest side within
                // SkinJumpCm. The push is dropped if it would land inside the other leg, and it is
                // scaled by the skin weight.
                float sw = _skinW[v];
                if (sw > 0f)
                {
                    Vector3 before = q;
                    if (caps[c].PushOutSkin(ref q, skinMargin, w, out float skinDepth, _sideVert[v * caps.Length + c], SkinJumpCm, MarginCm)
                        && !InsideOtherLeg(caps, c, q, MarginCm, w))
                    {
                        if (sw < 1f)
                        {
                            q = new Vector3(before.X + (q.X - before.X) * sw, before.Y + (q.Y - before.Y) * sw, before.Z + (q.Z - before.Z) * sw);
                        }
                        hit = true;
                        depth = MathF.Max(depth, skinDepth * sw);
                        // The skin displacement is recorded so that it can be spread to
                        // neighbouring vertices the skin push did not touch.
                        if (spreadDisp != null)
                        {
                            spreadDisp[v * 3] += q.X - before.X;
                            spreadDisp[v * 3 + 1] += q.Y - before.Y;
                            spreadDisp[v * 3 + 2] += q.Z - before.Z;
                            spreadMoved![v] = true;
                            anySpread = true;
                        }
                    }
                }
                if (v == TraceVertex)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "[HangV] #{0} {1} 当たり {2} ({3:0.00},{4:0.00},{5:0.00})→({6:0.00},{7:0.00},{8:0.00}) 外包みの割合 {9:0.00}",
                        v, caps[c].Cap.Name, hit, p.X, p.Y, p.Z, q.X, q.Y, q.Z, _skinW[v]));
                }
                if (hit)
                {
                    inside++;
                    insideMax = MathF.Max(insideMax, depth);
                    if (worst.Count < 3 || depth > worst[worst.Count - 1].Depth)
                    {
                        float along = caps[c].Local(p).Item1;
                        worst.Add((depth, string.Format(CultureInfo.InvariantCulture,
                            "#{0} {1} t{2:0.00} 深さ {3:0.0} 帯 {4:0.00} 骨{5}", v, caps[c].Cap.Name, along, depth, w, k0)));
                        worst.Sort((x, y) => y.Depth.CompareTo(x.Depth));
                        if (worst.Count > 3)
                        {
                            worst.RemoveAt(3);
                        }
                    }
                    p = q;
                }
            }
            pos[v * 3] = p.X;
            pos[v * 3 + 1] = p.Y;
            pos[v * 3 + 2] = p.Z;
        }

        // Spreading runs SkinSpreadRounds rounds: pushed vertices keep their displacement, every
        // other vertex takes the mean of its neighbours' non-zero displacements from the previous
        // round times the falloff. With falloff 0.8 a 1 cm push gives 0.8 cm one step away and
        // 0.64 cm two steps away. The result is added to untouched vertices weighted by blend
        // times skin weight.
        if (anySpread)
        {
            if (_spS == null || _spS.Length < _n * 3)
            {
                _spS = new float[_n * 3];
            }
            float[] cur = _spS;
            if (_spA == null || _spA.Length < _n * 3)
            {
                _spA = new float[_n * 3];
            }
            float[] next = _spA;
            Array.Copy(spreadDisp!, cur, _n * 3);
            for (int round = 0; round < SkinSpreadRounds; round++)
            {
                for (int v = _from; v < _n; v++)
                {
                    if (spreadMoved![v])
                    {
                        next[v * 3] = spreadDisp![v * 3];
                        next[v * 3 + 1] = spreadDisp[v * 3 + 1];
                        next[v * 3 + 2] = spreadDisp[v * 3 + 2];
                    }
                    else
                    {
                        float sx = 0f;
                        float sy = 0f;
                        float sz = 0f;
                        int cnt = 0;
                        foreach (int nb in _nb[v])
                        {
                            float dx = cur[nb * 3];
                            float dy = cur[nb * 3 + 1];
                            float dz = cur[nb * 3 + 2];
                            if (dx != 0f || dy != 0f || dz != 0f)
                            {
                                sx += dx;
                                sy += dy;
                                sz += dz;
                                cnt++;
                            }
                        }
                        float f = cnt > 0 ? SkinSpreadFalloff / cnt : 0f;
                        next[v * 3] = sx * f;
                        next[v * 3 + 1] = sy * f;
                        next[v * 3 + 2] = sz * f;
                    }
                }
                (cur, next) = (next, cur);
            }
            for (int v = _from; v < _n; v++)
            {
                if (spreadMoved![v] || _blend[v] <= 0f)
                {
                    continue;
                }
                float f = _blend[v] * _skinW[v];
                if (f <= 0f)
                {
                    continue;
                }
                pos[v * 3] += cur[v * 3] * f;
                pos[v * 3 + 1] += cur[v * 3 + 1] * f;
                pos[v * 3 + 2] += cur[v * 3 + 2] * f;
            }
        }

        if (rec != null)
        {
            foreach (float v in pos)
            {
                rec.Add(30, v);
            }
        }
        // Adds this call's stage times and counts to ApplyProf; several threads may add at once.
        if (LightGarments.StageProfOn)
        {
            long tEnd = Stopwatch.GetTimestamp();
            Interlocked.Add(ref ApplyProf[0], tStaticEnd - tStatic);
            Interlocked.Add(ref ApplyProf[1], tVerts - tStaticEnd);
            Interlocked.Add(ref ApplyProf[2], tEnd - tVerts);
            Interlocked.Add(ref ApplyProf[3], tStatic - _apStart);
            Interlocked.Add(ref ApplyProf[4], (long)staticRounds);
            Interlocked.Add(ref ApplyProf[5], (long)LastRounds);
            Interlocked.Add(ref ApplyProf[6], (long)(_n - _from));
            Interlocked.Increment(ref ApplyProf[7]);
        }
        LastInside = inside;
        LastInsideMaxCm = insideMax;
        LastWorst = string.Join("・", worst.Select(x => x.Text));
        if (trace != null)
        {
            trace.Append(string.Format(CultureInfo.InvariantCulture, "／出力 pos {0:R}・脚に入った {1}", SumF(pos), inside));
            Console.WriteLine("[HangTrace] " + trace.ToString());
        }
    }

    /// <summary>
    /// Turns the ApplyProf totals into averages per call, with times in milliseconds; before any
    /// call it divides by 1.
    /// </summary>
    public static string ApplyProfText()
    {
        double perMs = Stopwatch.Frequency / 1000d;
        double calls = Math.Max(1L, ApplyProf[7]);
        return string.Format(CultureInfo.InvariantCulture,
            "揺れ骨の中（1 回あたり {0} 回）：前置き {1:0.000}・静的な当たり {2:0.000}（反復 {3:0.0} 回）・揺れと当たり {4:0.000}（最後の反復 {5:0.0} 回）・頂点 {6:0.000}ms（{7:0} 点）",
            ApplyProf[7],
            ApplyProf[3] / perMs / calls,
            ApplyProf[0] / perMs / calls,
            ApplyProf[4] / calls,
            ApplyProf[1] / perMs / calls,
            ApplyProf[5] / calls,
            ApplyProf[2] / perMs / calls,
            ApplyProf[6] / calls);
    }

    /// <summary>
    /// Sums all components of all vectors, for trace checksums.
    /// </summary>
    private static double SumV(Vector3[] v)
    {
        double s = 0d;
        foreach (Vector3 d in v)
        {
            s += (double)d.X + (double)d.Y + d.Z;
        }
        return s;
    }

    public int LastExtraPushed { get; private set; }
    public float LastExtraMaxCm { get; private set; }

    /// <summary>
    /// Pushes vertices from..to-1 radially out of the leg capsules posed by the last Apply, with
    /// the given margin; LastExtra* are replaced on each call.
    /// </summary>
    public void PushOut(float[] pos, int from, int to, State st, float margin)
    {
        var (count, depth) = PushOutCore(pos, from, to, st, margin, 0, _legCount);
        LastExtraPushed = count;
        LastExtraMaxCm = depth;
    }

    public int LastHandPushed { get; private set; }
    public float LastHandMaxCm { get; private set; }

    /// <summary>
    /// Same for hand capsules; the counts add up across calls until ResetHandCount.
    /// </summary>
    public void PushOutHands(float[] pos, int from, int to, State st, float margin)
    {
        if (_legCount >= st.Caps.Length)
        {
            return;
        }
        var (count, depth) = PushOutCore(pos, from, to, st, margin, _legCount, st.Caps.Length);
        LastHandPushed += count;
        LastHandMaxCm = MathF.Max(LastHandMaxCm, depth);
    }

    public void ResetHandCount()
    {
        LastHandPushed = 0;
        LastHandMaxCm = 0f;
    }

    /// <summary>
    /// Smallest distance minus radius from the point to any hand capsule, with no margin (negative
    /// when inside), together with a description of that capsule's cell and its t.
    /// </summary>
    internal (float, string, float) HandClearance(State st, float x, float y, float z)
    {
        PosedCapsule[] caps = st.Caps;
        float best = float.MaxValue;
        string text = "";
        float bestT = 0f;
        for (int c = _legCount; c < caps.Length; c++)
        {
            Vector3 p = new Vector3(x, y, z);
            caps[c].Probe(p, 0f, out _, out float radius, out float dist, out _);
            if (dist - radius < best)
            {
                best = dist - radius;
                var (t, phi) = caps[c].Local(p);
                bestT = t;
                Capsule cap = caps[c].Cap;
                float[]? low = cap.Low;
                text = string.Format(CultureInfo.InvariantCulture, "{0} 半径{1:0.00} 下げ{2:0.00} 区画{3}/{4}（下げた区画 {5}）",
                    cap.Name, cap.RadiusAt(t, phi), cap.LowAt(t, phi),
                    (int)MathF.Round(Math.Clamp(t, 0f, 1f) * (cap.Bins - 1)),
                    ((int)MathF.Round(phi / MathF.Tau * cap.Dirs) % cap.Dirs + cap.Dirs) % cap.Dirs,
                    low != null ? low.Count(v => v > 0f) : 0);
            }
        }
        return (best, text, bestT);
    }

    /// <summary>
    /// Builds boxes for capsules from..end at (c - from)·6, each grown by MaxR + margin. After
    /// them, one box per run of HandChunk capsules encloses that run, at index count + j: ten hand
    /// capsules give three runs, boxes 10 to 12 and 78 floats. The buffer is per thread and reused,
    /// so a later call on the same thread overwrites it.
    /// </summary>
    private static float[] CapBoxes(PosedCapsule[] caps, int from, float margin)
    {
        int count = caps.Length - from;
        int chunks = (count + HandChunk - 1) / HandChunk;
        float[]? store = _capBox;
        if (store == null || store.Length < (count + chunks) * 6)
        {
            store = new float[Math.Max((count + chunks) * 6, 6)];
            _capBox = store;
        }
        float[] box = store;
        for (int c = from; c < caps.Length; c++)
        {
            float r = caps[c].Cap.MaxR + margin;
            Vector3 h = caps[c].H;
            Vector3 t = caps[c].T;
            int o = (c - from) * 6;
            box[o] = MathF.Min(h.X, t.X) - r;
            box[o + 1] = MathF.Min(h.Y, t.Y) - r;
            box[o + 2] = MathF.Min(h.Z, t.Z) - r;
            box[o + 3] = MathF.Max(h.X, t.X) + r;
            box[o + 4] = MathF.Max(h.Y, t.Y) + r;
            box[o + 5] = MathF.Max(h.Z, t.Z) + r;
        }
        for (int j = 0; j < chunks; j++)
        {
            int o = (count + j) * 6;
            box[o] = box[o + 1] = box[o + 2] = float.MaxValue;
            box[o + 3] = box[o + 4] = box[o + 5] = float.MinValue;
            for (int m = j * HandChunk; m < Math.Min(count, (j + 1) * HandChunk); m++)
            {
                for (int a = 0; a < 3; a++)
                {
                    box[o + a] = MathF.Min(box[o + a], box[m * 6 + a]);
                    box[o + 3 + a] = MathF.Max(box[o + 3 + a], box[m * 6 + 3 + a]);
                }
            }
        }
        return box;
    }

    /// <summary>
    /// At the start of a run, if the point is outside the run's box and Opt is on, returns the
    /// start of the next run; callers set their index to one less so their loop increment lands
    /// there.
    /// </summary>
    private static int SkipChunk(float[] cb, int n, int j, float x, float y, float z)
    {
        if (Opt && j % HandChunk == 0 && !InBox(cb, n + j / HandChunk, x, y, z))
        {
            return j + HandChunk;
        }
        return j;
    }

    private static bool Opt => LiveOptSwitch.On;

    /// <summary>
    /// Moves the point out of every hand capsule it is inside via NearestOut, in up to four passes,
    /// because leaving one capsule can enter another; returns whether any pass moved it, with the
    /// deepest penetration in depth.
    /// </summary>
    private bool ResolveHands(ref float px, ref float py, ref float pz, PosedCapsule[] caps, float[] cb, float margin, float scale,
        out float depth, float extraLow = 0f)
    {
        depth = 0f;
        bool any = false;
        for (int pass = 0; pass < 4; pass++)
        {
            bool moved = false;
            int hands = caps.Length - _legCount;
            for (int j = 0; j < hands; j++)
            {
                int skip = SkipChunk(cb, hands, j, px, py, pz);
                if (skip != j)
                {
                    j = skip - 1;
                    continue;
                }
                int c = j + _legCount;
                if (InBox(cb, j, px, py, pz) && caps[c].NearestOut(new Vector3(px, py, pz), margin, scale, out Vector3 target, out float d, extraLow))
                {
                    depth = MathF.Max(depth, d);
                    px = target.X;
                    py = target.Y;
                    pz = target.Z;
                    moved = true;
                }
            }
            if (!moved)
            {
                break;
            }
            any = true;
        }
        return any;
    }

    /// <summary>
    /// One box per capsule from 0 to count, grown by MaxPush (capsule or skin reach, whichever is
    /// larger) plus 0.01; the buffer is grown through the ref and reused.
    /// </summary>
    private static float[] CapBoxesAll(PosedCapsule[] caps, int count, Func<int, float> margin, ref float[]? store, float skinMargin = -1f)
    {
        if (store == null || store.Length < count * 6)
        {
            store = new float[Math.Max(count * 6, 6)];
        }
        float[] box = store;
        for (int c = 0; c < count; c++)
        {
            float r = caps[c].Cap.MaxPush(margin(c), skinMargin) + 0.01f;
            Vector3 h = caps[c].H;
            Vector3 t = caps[c].T;
            int o = c * 6;
            box[o] = MathF.Min(h.X, t.X) - r;
            box[o + 1] = MathF.Min(h.Y, t.Y) - r;
            box[o + 2] = MathF.Min(h.Z, t.Z) - r;
            box[o + 3] = MathF.Max(h.X, t.X) + r;
            box[o + 4] = MathF.Max(h.Y, t.Y) + r;
            box[o + 5] = MathF.Max(h.Z, t.Z) + r;
        }
        return box;
    }

    /// <summary>
    /// True when p lies inside any leg capsule other than except, with the radius scaled by scale.
    /// </summary>
    private bool InsideOtherLeg(PosedCapsule[] caps, int except, Vector3 p, float margin, float scale)
    {
        for (int c = 0; c < _legCount; c++)
        {
            if (c == except)
            {
                continue;
            }
            caps[c].Probe(p, margin, out _, out float radius, out float dist, out _);
            if (dist < radius * scale)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Box k is six floats at k·6: min x, y, z then max x, y, z; boundaries count as inside.
    /// </summary>
    private static bool InBox(float[] b, int k, float x, float y, float z)
    {
        int o = k * 6;
        return x >= b[o] && x <= b[o + 3] && y >= b[o + 1] && y <= b[o + 4] && z >= b[o + 2] && z <= b[o + 5];
    }

    /// <summary>
    /// One box that encloses all hand capsules, each grown by MaxR + margin; with no hand capsules
    /// it stays empty (min above max).
    /// </summary>
    private void HandBox(PosedCapsule[] caps, float margin, out float x0, out float y0, out float z0, out float x1, out float y1, out float z1)
    {
        x0 = y0 = z0 = float.MaxValue;
        x1 = y1 = z1 = float.MinValue;
        for (int c = _legCount; c < caps.Length; c++)
        {
            float r = caps[c].Cap.MaxR + margin;
            Vector3 h = caps[c].H;
            Vector3 t = caps[c].T;
            x0 = MathF.Min(x0, MathF.Min(h.X, t.X) - r);
            y0 = MathF.Min(y0, MathF.Min(h.Y, t.Y) - r);
            z0 = MathF.Min(z0, MathF.Min(h.Z, t.Z) - r);
            x1 = MathF.Max(x1, MathF.Max(h.X, t.X) + r);
            y1 = MathF.Max(y1, MathF.Max(h.Y, t.Y) + r);
            z1 = MathF.Max(z1, MathF.Max(h.Z, t.Z) + r);
        }
    }

    /// <summary>
    /// For vertices appended at baseCount + j with source vertex src[j], a vertex inside a hand
    /// capsule is moved along the line towards its source to the first point outside. Bisection
    /// keeps lo inside and hi outside, and ten halvings reach 1/1024 of the line. If the source
    /// itself is inside, hi stays 1 and ResolveHands pushes the vertex out from the source. Boxes
    /// and the outside test include extraLow, which widens cells clipped by the radius caps.
    /// </summary>
    public void PushOutHandsToward(float[] pos, int baseCount, int[] src, State st, float margin, float[]? disp = null,
        bool[]? moved = null, float extraLow = 0f)
    {
        PosedCapsule[] caps = st.Caps;
        if (_legCount >= caps.Length)
        {
            return;
        }
        int pushed = 0;
        float maxDepth = 0f;
        if (moved != null)
        {
            Array.Clear(moved);
        }
        if (disp != null)
        {
            Array.Clear(disp);
        }
        HandBox(caps, margin + extraLow, out float x0, out float y0, out float z0, out float x1, out float y1, out float z1);
        float[] cb = CapBoxes(caps, _legCount, margin + extraLow);
        for (int j = 0; j < src.Length; j++)
        {
            int at = (baseCount + j) * 3;
            float px = pos[at];
            float py = pos[at + 1];
            float pz = pos[at + 2];
            if (px < x0 || px > x1 || py < y0 || py > y1 || pz < z0 || pz > z1)
            {
                continue;
            }
            int hands = caps.Length - _legCount;
            bool inside = false;
            float deepest = 0f;
            for (int c = 0; c < hands; c++)
            {
                int skip = SkipChunk(cb, hands, c, px, py, pz);
                if (skip != c)
                {
                    c = skip - 1;
                    continue;
                }
                if (!InBox(cb, c, px, py, pz))
                {
                    continue;
                }
                caps[c + _legCount].Probe(new Vector3(px, py, pz), margin, out _, out float radius, out float dist, out _);
                if (dist < radius)
                {
                    inside = true;
                    deepest = MathF.Max(deepest, radius - dist);
                }
            }
            if (!inside)
            {
                continue;
            }
            int s = src[j] * 3;
            float sx = pos[s];
            float sy = pos[s + 1];
            float sz = pos[s + 2];

            bool Outside(float f)
            {
                Vector3 q = new Vector3(px + (sx - px) * f, py + (sy - py) * f, pz + (sz - pz) * f);
                for (int c = 0; c < hands; c++)
                {
                    int skip = SkipChunk(cb, hands, c, q.X, q.Y, q.Z);
                    if (skip != c)
                    {
                        c = skip - 1;
                        continue;
                    }
                    if (!InBox(cb, c, q.X, q.Y, q.Z))
                    {
                        continue;
                    }
                    caps[c + _legCount].ProbeLow(q, margin, extraLow, out float radius, out float dist);
                    if (dist < radius)
                    {
                        return false;
                    }
                }
                return true;
            }

            float lo = 0f;
            float hi = 1f;
            if (Outside(1f))
            {
                for (int it = 0; it < 10; it++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (Outside(mid))
                    {
                        hi = mid;
                    }
                    else
                    {
                        lo = mid;
                    }
                }
            }
            float rx = px + (sx - px) * hi;
            float ry = py + (sy - py) * hi;
            float rz = pz + (sz - pz) * hi;
            if (!Outside(hi))
            {
                ResolveHands(ref rx, ref ry, ref rz, caps, cb, margin, 1f, out _, extraLow);
            }
            pos[at] = rx;
            pos[at + 1] = ry;
            pos[at + 2] = rz;
            if (disp != null)
            {
                disp[j * 3] = rx - px;
                disp[j * 3 + 1] = ry - py;
                disp[j * 3 + 2] = rz - pz;
            }
            if (moved != null)
            {
                moved[j] = true;
            }
            pushed++;
            maxDepth = MathF.Max(maxDepth, deepest);
        }
        LastHandPushed += pushed;
        LastHandMaxCm = MathF.Max(LastHandMaxCm, maxDepth);
    }

    /// <summary>
    /// Hand range: every vertex inside the hand box is resolved with ResolveHands. Leg range: each
    /// leg capsule in turn projects the point radially to its radius; at radius 6 and distance 4
    /// the offset from the axis grows by 1.5. Points on the axis, closer than 0.0001, have no
    /// direction and are skipped.
    /// </summary>
    private (int, float) PushOutCore(float[] pos, int from, int to, State st, float margin, int c0, int c1)
    {
        int pushed = 0;
        float maxDepth = 0f;
        PosedCapsule[] caps = st.Caps;
        // The capsule range is clipped to what the last Apply posed.
        c1 = Math.Min(c1, caps.Length);
        bool hands = c0 >= _legCount && c0 < c1;
        float x0 = 0f, y0 = 0f, z0 = 0f, x1 = 0f, y1 = 0f, z1 = 0f;
        if (hands)
        {
            HandBox(caps, margin, out x0, out y0, out z0, out x1, out y1, out z1);
        }
        float[]? handBoxes = hands ? CapBoxes(caps, _legCount, margin) : null;
        float[]? legBoxes = hands ? null : CapBoxesAll(caps, c1, _ => margin, ref _pushBox, -1f);
        for (int v = from; v < to; v++)
        {
            float x = pos[v * 3];
            float y = pos[v * 3 + 1];
            float z = pos[v * 3 + 2];
            bool moved = false;
            if (hands && (x < x0 || x > x1 || y < y0 || y > y1 || z < z0 || z > z1))
            {
                continue;
            }
            if (hands)
            {
                if (ResolveHands(ref x, ref y, ref z, caps, handBoxes!, margin, 1f, out float depth, 0f))
                {
                    maxDepth = MathF.Max(maxDepth, depth);
                    pos[v * 3] = x;
                    pos[v * 3 + 1] = y;
                    pos[v * 3 + 2] = z;
                    pushed++;
                }
                continue;
            }
            for (int c = c0; c < c1; c++)
            {
                if (Opt && !InBox(legBoxes!, c, x, y, z))
                {
                    continue;
                }
                caps[c].Probe(new Vector3(x, y, z), margin, out Vector3 center, out float radius, out float dist, out _);
                if (dist >= radius || dist < 0.0001f)
                {
                    continue;
                }
                float f = radius / dist;
                maxDepth = MathF.Max(maxDepth, radius - dist);
                x = center.X + (x - center.X) * f;
                y = center.Y + (y - center.Y) * f;
                z = center.Z + (z - center.Z) * f;
                moved = true;
            }
            if (moved)
            {
                pos[v * 3] = x;
                pos[v * 3 + 1] = y;
                pos[v * 3 + 2] = z;
                pushed++;
            }
        }
        return (pushed, maxDepth);
    }

    /// <summary>
    /// Folds an angle into [0, 2π) by whole turns.
    /// </summary>
    internal static float WrapAngle(float a)
    {
        while (a < 0f)
        {
            a += MathF.Tau;
        }
        while (a >= MathF.Tau)
        {
            a -= MathF.Tau;
        }
        return a;
    }

    /// <summary>
    /// 骨に沿った当たりの表（区画ごとの半径 <see cref="R"/>）。脚は体の外包み（<see cref="Skin"/>）も持つ。
    /// </summary>
    public sealed record Capsule(string Name, int Bone, Vector3 Head, Vector3 Tail, Vector3 E1, float[] R, int Bins, int Dirs)
    {
        /// <summary>最大の半径</summary>
        public float MaxR { get; set; }

        /// <summary>脚の外包み（null なら使わない）</summary>
        public float[]? Skin { get; set; }

        /// <summary>
        /// Largest value in the skin envelope, used as a quick reject distance.
        /// </summary>
        public float MaxSkin { get; set; }

        /// <summary>
        /// Bilinear lookup in the skin grid by t and angle; adding 16 turns keeps the modulo
        /// positive, so -π/2 gives position 18 of 24.
        /// </summary>
        public float SkinAt(float t, float phi)
        {
            if (Skin == null)
            {
                return 0f;
            }
            float ft = Math.Clamp(t, 0f, 1f) * (SkinBins - 1);
            int a = (int)ft;
            int b = Math.Min(a + 1, SkinBins - 1);
            float ta = ft - a;
            float fp = (phi / MathF.Tau * SkinDirs + 16f * SkinDirs) % SkinDirs;
            int d0 = (int)fp % SkinDirs;
            int d1 = (d0 + 1) % SkinDirs;
            float tp = fp - (int)fp;
            float s0 = Skin[a * SkinDirs + d0] + (Skin[a * SkinDirs + d1] - Skin[a * SkinDirs + d0]) * tp;
            float s1 = Skin[b * SkinDirs + d0] + (Skin[b * SkinDirs + d1] - Skin[b * SkinDirs + d0]) * tp;
            return s0 + (s1 - s0) * ta;
        }

        /// <summary>
        /// Farthest reach of the capsule, for culling boxes: the skin envelope counts only when
        /// skinMargin is zero or more (NaN counts as off) and an envelope exists.
        /// </summary>
        public float MaxPush(float margin, float skinMargin)
        {
            if (!(skinMargin >= 0f) || Skin == null)
            {
                return MaxR + margin;
            }
            return MathF.Max(MaxR + margin, MaxSkin + skinMargin);
        }

        /// <summary>
        /// Lowest t used in Nearest, so points above it measure against the axis point at TMin.
        /// </summary>
        public float TMin { get; set; }

        /// <summary>
        /// Clips the four cells around (t, phi), found by truncation, down to limit and returns how
        /// many were above it.
        /// </summary>
        public int Lower(float t, float phi, float limit)
        {
            int a = (int)(Math.Clamp(t, 0f, 1f) * (Bins - 1));
            int b = Math.Min(a + 1, Bins - 1);
            int d0 = (int)((phi / MathF.Tau * Dirs + Dirs * 16) % Dirs);
            int d1 = (d0 + 1) % Dirs;
            int lowered = 0;
            foreach (int i in new[] { a * Dirs + d0, a * Dirs + d1, b * Dirs + d0, b * Dirs + d1 })
            {
                if (R[i] > limit)
                {
                    R[i] = limit;
                    lowered++;
                }
            }
            return lowered;
        }

        /// <summary>
        /// 1 for cells that Build clipped to a radius cap, 0 elsewhere; null when no cell was
        /// clipped.
        /// </summary>
        public float[]? Low { get; set; }

        /// <summary>
        /// Bilinear lookup of Low; ProbeLow and NearestOut add extraLow times this, so only clipped
        /// cells grow.
        /// </summary>
        public float LowAt(float t, float phi)
        {
            if (Low == null)
            {
                return 0f;
            }
            float ft = Math.Clamp(t, 0f, 1f) * (Bins - 1);
            int a = (int)ft;
            int b = Math.Min(a + 1, Bins - 1);
            float ta = ft - a;
            float fp = (phi / MathF.Tau * Dirs + Dirs * 16) % Dirs;
            int d0 = (int)fp;
            int d1 = (d0 + 1) % Dirs;
            float tp = fp - d0;
            float l0 = Low[a * Dirs + d0] + (Low[a * Dirs + d1] - Low[a * Dirs + d0]) * tp;
            float l1 = Low[b * Dirs + d0] + (Low[b * Dirs + d1] - Low[b * Dirs + d0]) * tp;
            return l0 + (l1 - l0) * ta;
        }

        /// <summary>
        /// Bilinear lookup of the radius table. With 6 bins, t 0.5 gives bins 2 and 3 half and
        /// half; with 12 directions an angle of π gives direction 6 exactly.
        /// </summary>
        public float RadiusAt(float t, float phi)
        {
            float ft = Math.Clamp(t, 0f, 1f) * (Bins - 1);
            int a = (int)ft;
            int b = Math.Min(a + 1, Bins - 1);
            float ta = ft - a;
            float fp = (phi / MathF.Tau * Dirs + Dirs * 16) % Dirs;
            int d0 = (int)fp;
            int d1 = (d0 + 1) % Dirs;
            float tp = fp - d0;
            float r0 = R[a * Dirs + d0] + (R[a * Dirs + d1] - R[a * Dirs + d0]) * tp;
            float r1 = R[b * Dirs + d0] + (R[b * Dirs + d1] - R[b * Dirs + d0]) * tp;
            return r0 + (r1 - r0) * ta;
        }
    }

    /// <summary>
    /// A capsule placed in one pose: axis from H to T and a perpendicular frame E1/E2 for angles.
    /// Every query measures t, clamped to [TMin, 1], and the angle of the offset from the nearest
    /// axis point.
    /// </summary>
    internal sealed class PosedCapsule
    {
        public readonly Vector3 H;
        public readonly Vector3 T;
        public readonly Vector3 E1;
        public readonly Vector3 E2;
        public readonly Capsule Cap;

        public PosedCapsule(float hx, float hy, float hz, float tx, float ty, float tz, float e1x, float e1y, float e1z,
            float e2x, float e2y, float e2z, Capsule cap)
        {
            H = new Vector3(hx, hy, hz);
            T = new Vector3(tx, ty, tz);
            E1 = new Vector3(e1x, e1y, e1z);
            E2 = new Vector3(e2x, e2y, e2z);
            Cap = cap;
        }

        /// <summary>
        /// Writes twelve floats: H, T, E1, E2, each as x, y, z.
        /// </summary>
        public void Fields(float[] into, int o)
        {
            into[o] = H.X;
            into[o + 1] = H.Y;
            into[o + 2] = H.Z;
            into[o + 3] = T.X;
            into[o + 4] = T.Y;
            into[o + 5] = T.Z;
            into[o + 6] = E1.X;
            into[o + 7] = E1.Y;
            into[o + 8] = E1.Z;
            into[o + 9] = E2.X;
            into[o + 10] = E2.Y;
            into[o + 11] = E2.Z;
        }

        /// <summary>
        /// Nearest axis point and offset; a degenerate axis gives t 0, so the capsule becomes a
        /// sphere around H.
        /// </summary>
        private void Nearest(Vector3 p, out float t, out float cx, out float cy, out float cz, out float dx, out float dy, out float dz, out float dist)
        {
            float hx = H.X;
            float hy = H.Y;
            float hz = H.Z;
            float ax = T.X - hx;
            float ay = T.Y - hy;
            float az = T.Z - hz;
            float l2 = ax * ax + ay * ay + az * az;
            t = l2 < 1e-06f ? 0f : Math.Clamp(((p.X - hx) * ax + (p.Y - hy) * ay + (p.Z - hz) * az) / l2, Cap.TMin, 1f);
            cx = hx + ax * t;
            cy = hy + ay * t;
            cz = hz + az * t;
            dx = p.X - cx;
            dy = p.Y - cy;
            dz = p.Z - cz;
            dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Angle of the offset in the E1/E2 plane, in (-π, π].
        /// </summary>
        private float Phi(float dx, float dy, float dz)
        {
            return MathF.Atan2(dx * E2.X + dy * E2.Y + dz * E2.Z, dx * E1.X + dy * E1.Y + dz * E1.Z);
        }

        /// <summary>
        /// Far points skip the table and get MaxR + margin, which is enough for callers that
        /// compare dist &lt; radius.
        /// </summary>
        public void Probe(Vector3 p, float margin, out Vector3 c, out float radius, out float dist, out Vector3 axis)
        {
            Nearest(p, out float t, out float cx, out float cy, out float cz, out float dx, out float dy, out float dz, out float d);
            c = new Vector3(cx, cy, cz);
            dist = d;
            axis = new Vector3(T.X - H.X, T.Y - H.Y, T.Z - H.Z);
            if (d >= Cap.MaxR + margin)
            {
                radius = Cap.MaxR + margin;
                return;
            }
            radius = Cap.RadiusAt(t, Phi(dx, dy, dz)) + margin;
        }

        /// <summary>
        /// Like Probe, but the radius grows by extraLow in cells that were clipped.
        /// </summary>
        public void ProbeLow(Vector3 p, float margin, float extraLow, out float radius, out float dist)
        {
            Nearest(p, out float t, out _, out _, out _, out float dx, out float dy, out float dz, out float d);
            dist = d;
            if (d >= Cap.MaxR + margin + extraLow)
            {
                radius = Cap.MaxR + margin + extraLow;
                return;
            }
            float phi = Phi(dx, dy, dz);
            radius = Cap.RadiusAt(t, phi) + margin + (extraLow > 0f ? extraLow * Cap.LowAt(t, phi) : 0f);
        }

        /// <summary>
        /// Two-step inside test, first against the largest radius and then against the cell radius,
        /// both times scale. The target is on the surface at the same t but at the rest angle
        /// phiRest, not the nearest surface point, so the point leaves on its original side.
        /// </summary>
        public bool TryResolve(Vector3 p, float margin, float phiRest, out Vector3 target, float scale = 1f)
        {
            target = default;
            Nearest(p, out float t, out float cx, out float cy, out float cz, out float dx, out float dy, out float dz, out float d);
            if (d >= (Cap.MaxR + margin) * scale)
            {
                return false;
            }
            float phi = Phi(dx, dy, dz);
            if (d >= (Cap.RadiusAt(t, phi) + margin) * scale)
            {
                return false;
            }
            float cos = MathF.Cos(phiRest);
            float sin = MathF.Sin(phiRest);
            float r = (Cap.RadiusAt(t, phiRest) + margin) * scale;
            target = new Vector3(
                cx + (E1.X * cos + E2.X * sin) * r,
                cy + (E1.Y * cos + E2.Y * sin) * r,
                cz + (E1.Z * cos + E2.Z * sin) * r);
            return true;
        }

        /// <summary>
        /// Unlike Nearest, t is not clamped: points beyond TMin..1 are left alone. The outer radius
        /// is envelope plus skinMargin, at least capsule radius plus margin when margin is zero or
        /// more. A jump to the rest angle is taken only when it lies within maxJump; the default 0
        /// means only when already there, and otherwise the point moves out radially.
        /// </summary>
        public bool PushOutSkin(ref Vector3 p, float skinMargin, float scale, out float depth, float phiRest = float.NaN, float maxJump = 0f, float margin = -1f)
        {
            depth = 0f;
            if (Cap.Skin == null || skinMargin < 0f)
            {
                return false;
            }
            float hx = H.X;
            float hy = H.Y;
            float hz = H.Z;
            float ax = T.X - hx;
            float ay = T.Y - hy;
            float az = T.Z - hz;
            float l2 = ax * ax + ay * ay + az * az;
            if (l2 < 1e-06f)
            {
                return false;
            }
            float t = ((p.X - hx) * ax + (p.Y - hy) * ay + (p.Z - hz) * az) / l2;
            if (t < Cap.TMin || t > 1f)
            {
                return false;
            }
            float cx = hx + ax * t;
            float cy = hy + ay * t;
            float cz = hz + az * t;
            float dx = p.X - cx;
            float dy = p.Y - cy;
            float dz = p.Z - cz;
            float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist >= (Cap.MaxSkin + skinMargin) * scale || dist < 0.0001f)
            {
                return false;
            }
            float phi = Phi(dx, dy, dz);
            float r = (Cap.SkinAt(t, phi) + skinMargin) * scale;
            if (dist >= r)
            {
                return false;
            }
            if (margin >= 0f)
            {
                r = MathF.Max(r, (Cap.RadiusAt(t, phi) + margin) * scale);
            }
            depth = r - dist;
            if (!float.IsNaN(phiRest))
            {
                float cos = MathF.Cos(phiRest);
                float sin = MathF.Sin(phiRest);
                float rr = (Cap.SkinAt(t, phiRest) + skinMargin) * scale;
                if (margin >= 0f)
                {
                    rr = MathF.Max(rr, (Cap.RadiusAt(t, phiRest) + margin) * scale);
                }
                float tx = cx + (E1.X * cos + E2.X * sin) * rr;
                float ty = cy + (E1.Y * cos + E2.Y * sin) * rr;
                float tz = cz + (E1.Z * cos + E2.Z * sin) * rr;
                float jx = tx - p.X;
                float jy = ty - p.Y;
                float jz = tz - p.Z;
                if (jx * jx + jy * jy + jz * jz <= maxJump * maxJump)
                {
                    p = new Vector3(tx, ty, tz);
                    return true;
                }
            }
            float s = r / dist;
            p = new Vector3(cx + dx * s, cy + dy * s, cz + dz * s);
            return true;
        }

        /// <summary>
        /// Candidates are the radial projection of the point (unless it lies on the axis) and
        /// CapDirs surface points at the same t; the one closest to the point wins. depth reports
        /// how far inside the point was.
        /// </summary>
        public bool NearestOut(Vector3 p, float margin, float scale, out Vector3 target, out float depth, float extraLow = 0f)
        {
            target = default;
            depth = 0f;
            Nearest(p, out float t, out float cx, out float cy, out float cz, out float dx, out float dy, out float dz, out float d);
            if (d >= (Cap.MaxR + margin + extraLow) * scale)
            {
                return false;
            }
            float phi = Phi(dx, dy, dz);
            float r = (Cap.RadiusAt(t, phi) + margin + (extraLow > 0f ? extraLow * Cap.LowAt(t, phi) : 0f)) * scale;
            if (d >= r)
            {
                return false;
            }
            depth = r - d;
            float best = float.MaxValue;
            float bx = 0f;
            float by = 0f;
            float bz = 0f;
            if (d > 0.0001f)
            {
                float s = r / d;
                bx = cx + dx * s;
                by = cy + dy * s;
                bz = cz + dz * s;
                best = r - d;
            }
            for (int i = 0; i < Cap.Dirs; i++)
            {
                float a = MathF.Tau * i / Cap.Dirs;
                float cos = MathF.Cos(a);
                float sin = MathF.Sin(a);
                float ra = (Cap.RadiusAt(t, a) + margin + (extraLow > 0f ? extraLow * Cap.LowAt(t, a) : 0f)) * scale;
                float qx = cx + (E1.X * cos + E2.X * sin) * ra;
                float qy = cy + (E1.Y * cos + E2.Y * sin) * ra;
                float qz = cz + (E1.Z * cos + E2.Z * sin) * ra;
                float ex = qx - p.X;
                float ey = qy - p.Y;
                float ez = qz - p.Z;
                float jump = MathF.Sqrt(ex * ex + ey * ey + ez * ez);
                if (jump < best)
                {
                    best = jump;
                    bx = qx;
                    by = qy;
                    bz = qz;
                }
            }
            target = new Vector3(bx, by, bz);
            return true;
        }

        /// <summary>
        /// Returns the clamped axis fraction and the angle, as Build and PrepareSides use for cell
        /// lookup.
        /// </summary>
        public (float, float) Local(Vector3 p)
        {
            Nearest(p, out float t, out _, out _, out _, out float dx, out float dy, out float dz, out _);
            return (t, Phi(dx, dy, dz));
        }

        /// <summary>
        /// Offset from the axis and its E2 and E1 components, written only to dumps.
        /// </summary>
        public void Debug(Vector3 p, out float dx, out float dy, out float dz, out float a, out float b)
        {
            Nearest(p, out _, out _, out _, out _, out dx, out dy, out dz, out _);
            a = dx * E2.X + dy * E2.Y + dz * E2.Z;
            b = dx * E1.X + dy * E1.Y + dz * E1.Z;
        }
    }

    /// <summary>
    /// Sway memory for one garment instance across Apply calls; Reset makes the next Apply static.
    /// Apply sizes the arrays and fills Caps.
    /// </summary>
    public sealed class State
    {
        internal bool Valid;
        internal bool Swaying;

        public void Reset()
        {
            Valid = false;
            LastTime = double.NaN;
        }

        internal Vector3[] Dir = Array.Empty<Vector3>();
        internal Vector3[] Dir2 = Array.Empty<Vector3>();
        internal Vector3[] Vel = Array.Empty<Vector3>();
        internal Vector3[] HeadPrev = Array.Empty<Vector3>();
        internal Vector3[] HeadVelPrev = Array.Empty<Vector3>();
        internal Vector3[] StaticPrev = Array.Empty<Vector3>();
        internal double LastTime = double.NaN;
        internal PosedCapsule[] Caps = Array.Empty<PosedCapsule>();
        /// <summary>
        /// Skin margin for this instance, starting at SkinMarginCm; a negative value turns off skin
        /// pushing in Apply.
        /// </summary>
        public float SkinMargin = SkinMarginCm;
    }

    /// <summary>
    /// Fixed-size log of tagged floats; N keeps counting past capacity, so an overflow shows up as
    /// a length difference.
    /// </summary>
    internal sealed class Recorder
    {
        public readonly float[] V;
        public readonly int[] Tag;
        public int N;

        public Recorder(int cap = 524288)
        {
            V = new float[cap];
            Tag = new int[cap];
        }

        public void Add(int tag, float x)
        {
            if (N < V.Length)
            {
                V[N] = x;
                Tag[N] = tag;
            }
            N++;
        }

        public void Add(int tag, float x, float y, float z)
        {
            Add(tag, x);
            Add(tag, y);
            Add(tag, z);
        }

        /// <summary>
        /// Compares tags and exact float bits, so NaNs with the same bits match while -0 and +0
        /// differ. Reports the first mismatch, which occurrence of that tag it is, and a few values
        /// before and after. Returns a length note when only the counts differ, and null when both
        /// match.
        /// </summary>
        public static string? FirstDiff(Recorder a, Recorder b)
        {
            int n = Math.Min(Math.Min(a.N, b.N), a.V.Length);
            for (int i = 0; i < n; i++)
            {
                if (a.Tag[i] == b.Tag[i] && BitConverter.SingleToInt32Bits(a.V[i]) == BitConverter.SingleToInt32Bits(b.V[i]))
                {
                    continue;
                }
                int nth = 0;
                for (int j = 0; j < i; j++)
                {
                    if (a.Tag[j] == a.Tag[i])
                    {
                        nth++;
                    }
                }
                var sb = new StringBuilder();
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    "最初の違い #{0}（全 {1}/{2}）タグ {3}/{4} の {5} 個目：{6:R} ≠ {7:R}・直前",
                    i, a.N, b.N, a.Tag[i], b.Tag[i], nth, a.V[i], b.V[i]));
                for (int j = Math.Max(0, i - 6); j < i; j++)
                {
                    sb.Append(string.Format(CultureInfo.InvariantCulture, " [{0}]{1:R}", a.Tag[j], a.V[j]));
                }
                sb.Append("・直後 a");
                for (int j = i + 1; j < Math.Min(n, i + 6); j++)
                {
                    sb.Append(string.Format(CultureInfo.InvariantCulture, " [{0}]{1:R}", a.Tag[j], a.V[j]));
                }
                sb.Append(" b");
                for (int j = i + 1; j < Math.Min(n, i + 6); j++)
                {
                    sb.Append(string.Format(CultureInfo.InvariantCulture, " [{0}]{1:R}", b.Tag[j], b.V[j]));
                }
                return sb.ToString();
            }
            if (a.N != b.N)
            {
                return $"長さだけ違う {a.N}/{b.N}";
            }
            return null;
        }
    }
}
