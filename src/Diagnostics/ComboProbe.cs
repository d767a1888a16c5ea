/*
 * Measures, for each avatar in one frame, how deep its hair, garment points and forearms or hands
 * sink into its own body, how far garment edges stretch past their rest length, and how far its
 * points reach into nearby avatars. It then returns one Row per avatar. Measure first calls
 * Prepare on that avatar's Work, which rebuilds vertex normals and the nearest-triangle searchers
 * (Signed) for several triangle subsets chosen once by BodyInfo.From. Cheap signed distances pick
 * the candidate points, and Cands.Verify confirms a sample of them with the exact winding-number
 * test. The neighbor pass runs only after every avatar's Work has been prepared, because it
 * queries the other avatar's searcher.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Pattern;

namespace NorroRia.Diagnostics;

/// <summary>
/// 部位の組み合わせの交差を、1 本の物差しではかる。
/// 交差の有無は向きつき面の巻き数で判定し、深さは最も近い三角形へ投影した時の
/// 符号つき距離で出す。
/// </summary>
public static class ComboProbe
{
    /// <summary>
    /// The declaration order matters: IsArmL and IsArmR test ranges such as UpperArmL..ForearmL, so
    /// inserting a member between those entries would change which parts count as arm.
    /// </summary>
    public enum Part : sbyte
    {
        Head, Torso, UpperArmL, ForearmL, HandL,
        UpperArmR, ForearmR, HandR, Leg
    }

    // ---- どの測定でも固定にする物差し（長さの単位はすべてセンチメートル） ----
    public const float ReachCm = 3;
    public const float HairDepthCm = 1;
    public const float ClothDepthCm = 1;
    public const float ArmDepthCm = 1.5f;
    public const float NeighborDepthCm = 1;

    /// <summary>
    /// A garment edge counts as stretched when its current length exceeds twice its rest length;
    /// for example, rest 1.0 and current 2.4 give ratio 2.4, which is counted.
    /// </summary>
    public const float StretchRatio = 2f;

    /// <summary>
    /// These caps bound how many points Thin hands to each test, so the cost per frame stays
    /// roughly fixed however dense the wig or garment is.
    /// </summary>
    public const int MaxHairPoints = 4000;
    public const int MaxClothPoints = 6000;
    public const int MaxNeighborPoints = 1500;
    /// <summary>
    /// At most about this many candidates per test are checked with Winding, which is the expensive
    /// step because it loops over every triangle.
    /// </summary>
    public const int MaxVerify = 48;

    /// <summary>
    /// Upper arm and forearm are matched as an enum range and the hand separately, because HandL
    /// does not sit next to them in the enum.
    /// </summary>
    private static bool IsArmL(Part p) => p is (>= Part.UpperArmL and <= Part.ForearmL) or Part.HandL;
    private static bool IsArmR(Part p) => p is (>= Part.UpperArmR and <= Part.ForearmR) or Part.HandR;

    /// <summary>
    /// Returns the display label written into the where/part columns; any value not listed,
    /// including Leg, falls to the last label.
    /// </summary>
    public static string PartName(Part p) => p switch
    {
        Part.Head => "頭・首",
        Part.Torso => "胴",
        Part.UpperArmL => "上腕L",
        Part.ForearmL => "前腕L",
        Part.HandL => "手L",
        Part.UpperArmR => "上腕R",
        Part.ForearmR => "前腕R",
        Part.HandR => "手R",
        _ => "脚",
    };

    /// <summary>
    /// The checks run in a fixed order: head names win first, then leg names, then arm names with a
    /// side suffix, and everything else becomes Torso.
    /// </summary>
    public static Part PartOfBone(string bone)
    {
        bool l = bone.EndsWith("_L", StringComparison.Ordinal);
        bool r = bone.EndsWith("_R", StringComparison.Ordinal);
        if (bone.StartsWith("Head", StringComparison.Ordinal) || bone == "Neck" || bone == "Jaw"
            || bone.StartsWith("Empty_", StringComparison.Ordinal))
            return Part.Head;
        if (bone.Contains("Thigh", StringComparison.Ordinal) || bone.Contains("Femur", StringComparison.Ordinal)
            || bone.Contains("Knee", StringComparison.Ordinal) || bone.Contains("Shin", StringComparison.Ordinal)
            || bone.Contains("Foot", StringComparison.Ordinal) || bone.Contains("Toe", StringComparison.Ordinal))
            return Part.Leg;
        bool hand = bone.Contains("Wrist", StringComparison.Ordinal) || bone.Contains("Hand", StringComparison.Ordinal)
            || bone.StartsWith("Thumb", StringComparison.Ordinal) || bone.StartsWith("Index", StringComparison.Ordinal)
            || bone.StartsWith("Middle", StringComparison.Ordinal) || bone.StartsWith("Ring", StringComparison.Ordinal)
            || bone.StartsWith("Little", StringComparison.Ordinal);
        bool forearm = bone.Contains("Lower_arm", StringComparison.Ordinal) || bone.Contains("Elbow", StringComparison.Ordinal);
        bool upper = bone.Contains("Upper_arm", StringComparison.Ordinal);
        // An arm-like bone only gets an arm part when it ends in _L or _R; for example
        // "Lower_arm_L" becomes ForearmL, while "Hand" with no suffix falls through to Torso. Hand
        // wins over forearm, and forearm over upper arm.
        if ((hand || forearm || upper) && (l || r))
            return hand ? (l ? Part.HandL : Part.HandR) : forearm ? (l ? Part.ForearmL : Part.ForearmR) : (l ? Part.UpperArmL : Part.UpperArmR);
        return Part.Torso;
    }

    /// <summary>
    /// Holds per-vertex parts and the triangle subsets that each measurement tests against. All
    /// index lists use the reversed winding built in From.
    /// </summary>
    public sealed class BodyInfo
    {
        public required Part[] VertexPart;
        public required uint[] Tris;
        public uint[] OthersOfL = Array.Empty<uint>();
        public uint[] OthersOfR = Array.Empty<uint>();
        public uint[] ArmNoHandL = Array.Empty<uint>();
        public uint[] ArmNoHandR = Array.Empty<uint>();
        public required uint[] HeadTris;
        public required uint[] NonHeadTris;
        public required uint[] TorsoHeadLegTris;
        public required uint[] TorsoLegTris;
        public required uint[] ArmLTris;
        public required uint[] ArmRTris;
        public uint[] DrawnTris = Array.Empty<uint>();
        public bool[] Drawn;

        /// <summary>
        /// Each vertex is given the part of its single heaviest bone among its four weights, and
        /// each subset then keeps the triangles whose three vertices all pass a part test.
        /// </summary>
        public static BodyInfo From(BodySeedSkin.Result seed, bool[]? hiddenTriangles)
        {
            int nv = seed.VertexCount;
            var vp = new Part[nv];
            for (int v = 0; v < nv; v++)
            {
                // The comparison is strict, so on tied weights the earlier influence slot wins.
                int best = 0; float bw = float.MinValue;
                for (int k = 0; k < 4; k++)
                {
                    float w = seed.BoneWeights[v * 4 + k];
                    if (w > bw) { bw = w; best = k; }
                }
                vp[v] = PartOfBone(seed.Bones[seed.BoneIndices[v * 4 + best]].Name);
            }
            uint[] idx = seed.Indices;
            int nt = idx.Length / 3;
            // 返し順を入れ替える
            var t = new uint[idx.Length];
            // For example, the triangle (0,1,2) is stored as (0,2,1), which flips every face
            // normal and the sign that Distance and Winding return.
            for (int i = 0; i < nt; i++) { t[i * 3] = idx[i * 3]; t[i * 3 + 1] = idx[i * 3 + 2]; t[i * 3 + 2] = idx[i * 3 + 1]; }
            // Keeps a triangle only when its three vertex parts pass the test, so a triangle that
            // straddles two parts is dropped from subsets that need all three corners in one
            // group.
            uint[] Pick(Func<Part, Part, Part, bool> keep)
            {
                var l = new List<uint>();
                for (int i = 0; i < nt; i++)
                {
                    Part a = vp[(int)t[i * 3]], b = vp[(int)t[i * 3 + 1]], c = vp[(int)t[i * 3 + 2]];
                    if (!keep(a, b, c)) continue;
                    l.Add(t[i * 3]); l.Add(t[i * 3 + 1]); l.Add(t[i * 3 + 2]);
                }
                return l.ToArray();
            }
            var info = new BodyInfo
            {
                VertexPart = vp,
                Tris = t,
                NonHeadTris = Pick((a, b, c) => a != Part.Head && b != Part.Head && c != Part.Head),
                TorsoHeadLegTris = Pick((a, b, c) => !IsArmL(a) && !IsArmR(a) && !IsArmL(b) && !IsArmR(b) && !IsArmL(c) && !IsArmR(c)),
                HeadTris = Pick((a, b, c) => a == Part.Head && b == Part.Head && c == Part.Head),
                TorsoLegTris = Pick((a, b, c) => Tw(a) && Tw(b) && Tw(c)),
                ArmLTris = Pick((a, b, c) => IsArmL(a) && IsArmL(b) && IsArmL(c)),
                ArmRTris = Pick((a, b, c) => IsArmR(a) && IsArmR(b) && IsArmR(c)),
            };
            // These are the same arm sets without the hand. The opposite arm's hand is never used
            // as a surface that a forearm or hand can sink into.
            info.ArmNoHandL = Pick((a, b, c) => a is >= Part.UpperArmL and <= Part.ForearmL && b is >= Part.UpperArmL and <= Part.ForearmL && c is >= Part.UpperArmL and <= Part.ForearmL);
            info.ArmNoHandR = Pick((a, b, c) => a is >= Part.UpperArmR and <= Part.ForearmR && b is >= Part.UpperArmR and <= Part.ForearmR && c is >= Part.UpperArmR and <= Part.ForearmR);
            // This is everything a left forearm or hand may intrude into: torso, head and legs
            // plus the right arm without its hand. It is used by the left-arm winding check.
            info.OthersOfL = info.TorsoHeadLegTris.Concat(info.ArmNoHandR).ToArray();
            info.OthersOfR = info.TorsoHeadLegTris.Concat(info.ArmNoHandL).ToArray();
            // The mask is used only when it has one entry per triangle; otherwise every triangle
            // counts as drawn.
            if (hiddenTriangles != null && hiddenTriangles.Length == nt)
            {
                info.Drawn = hiddenTriangles.Select(h => !h).ToArray();
                var lt = new List<uint>();
                for (int i = 0; i < nt; i++) if (info.Drawn[i]) { lt.Add(t[i * 3]); lt.Add(t[i * 3 + 1]); lt.Add(t[i * 3 + 2]); }
                info.DrawnTris = lt.ToArray();
            }
            else info.DrawnTris = t;
            static bool Tw(Part p) => p is Part.Torso or Part.Leg;
            return info;
        }
    }

    /// <summary>
    /// Body, Wig and garment points share one local frame, and BodyOrigin and BodyRotation place
    /// that frame in the world; the neighbor pass relies on this.
    /// </summary>
    public sealed class Shape
    {
        public required string Actor;
        public required BodyInfo Info;
        public required Vector3[] Body;
        public Vector3 BodyOrigin;
        public Quaternion BodyRotation = Quaternion.Identity;
        public Vector3[] Wig = Array.Empty<Vector3>();
        public List<Cloth> Garments { get; } = new();
    }

    public sealed class Cloth
    {
        public required string Id;
        public required Vector3[] P;
        /// <summary>
        /// Each edge joins two indices into P and carries its rest length, as produced by EdgesOf.
        /// </summary>
        public required (int a, int b, float d)[] Edges;
    }

    /// <summary>
    /// 最も近い三角形から見た、点の符号つき距離をはかる。
    /// </summary>
    internal sealed class Signed
    {
        public bool Empty => _tris.Length == 0;

        /// <summary>
        /// Keeps references to the given arrays rather than copying them, so the caller must keep
        /// them unchanged while Distance is being used.
        /// </summary>
        public void Set(Vector3[] v, uint[] tris, Vector3[] vertexNormals, float[] xyz)
        {
            _v = v; _tris = tris; _vn = vertexNormals;
            if (tris.Length == 0) return;
            _grid.Build(xyz, tris, 3f);
            // 重複を防ぐマーク配列は三角形数を下回ってはいけない
            if (_seen.Length < tris.Length / 3) _seen = new int[tris.Length / 3];
        }

        /// <summary>
        /// 最も近い面から見た符号つきの量（+ は面法線の向きの側）。tri に三角形番号を返す。
        /// </summary>
        public float Distance(in Vector3 p, out int tri, float reach = 3)
        {
            // Finds the nearest triangle within reach and returns the distance along the normal at
            // the closest feature; a positive result lies on the normal side. It returns positive
            // infinity when there are no triangles or none lie within reach.
            tri = -1;
            if (_tris.Length == 0) return float.PositiveInfinity;
            var g = _grid;
            // The new stamp value lets _seen mark triangles already collected in this query
            // without clearing the array between calls.
            g.Query(p.X - reach, p.Y - reach, p.Z - reach, p.X + reach, p.Y + reach, p.Z + reach, _cand, _seen, ++_stamp);
            var v = _v;
            // Starting at reach squared means a triangle is accepted only when its closest point
            // is nearer than reach, not merely because its grid cell overlaps the query box.
            float best = reach * reach;
            int ti = -1, kind = 6;
            Vector3 cp = default;
            foreach (int c in _cand)
            {
                var (q, k) = PierceCheck.Closest(p, v[_tris[c * 3]], v[_tris[c * 3 + 1]], v[_tris[c * 3 + 2]]);
                Vector3 d = p - q; float d2 = d.LengthSquared();
                if (d2 < best) { best = d2; ti = c; kind = k; cp = q; }
            }
            if (ti < 0) return float.PositiveInfinity;
            tri = ti;
            uint a = _tris[ti * 3], b = _tris[ti * 3 + 1], cc = _tris[ti * 3 + 2];
            // The switch reads kinds 0 to 2 as a corner and uses that vertex normal, kinds 3 to 5
            // as an edge and sums the two end normals, and anything else as the face and uses the
            // triangle's cross product. This keeps the sign steady near edges and corners.
            Vector3 n = kind switch { 0 => _vn[a], 1 => _vn[b], 2 => _vn[cc], 3 => _vn[a] + _vn[b], 4 => _vn[a] + _vn[cc], 5 => _vn[b] + _vn[cc],
                _ => Vector3.Cross(v[b] - v[a], v[cc] - v[a]) };
            float ln = n.Length();
            // A degenerate normal gives infinity, so callers that look for negative distances skip
            // that point.
            return ln < 1e-12f ? float.PositiveInfinity : Vector3.Dot(p - cp, n / ln);
        }

        /// <summary>
        /// Returns the first corner of a triangle, which callers use to look up a body part for the
        /// whole triangle.
        /// </summary>
        public uint VertexOf(int tri) => _tris[tri * 3];

        private readonly TriangleGrid _grid = new();
        private readonly List<int> _cand = new();
        private int[] _seen = Array.Empty<int>();
        private int _stamp;
        private uint[] _tris = Array.Empty<uint>();
        private Vector3[] _v = Array.Empty<Vector3>(), _vn = Array.Empty<Vector3>();
    }

    /// <summary>
    /// Reusable state for one avatar: one nearest-surface searcher per triangle subset, plus shared
    /// normal and flat coordinate buffers. Measure pairs works[i] with shapes[i].
    /// </summary>
    public sealed class Work
    {
        internal readonly Signed All = new(), Drawn = new(), NonHead = new(), TorsoHead = new();
        internal readonly Signed Head = new(), TorsoLeg = new(), ArmL = new(), ArmR = new();
        internal Vector3[] Vn = Array.Empty<Vector3>();
        internal readonly Dictionary<string, float[]> RefLen = new(StringComparer.Ordinal);
        internal float[] Xyz = Array.Empty<float>();
    }

    /// <summary>
    /// Must run before any Distance call in a frame, because the body moves and the normals and
    /// grids depend on the current vertex positions.
    /// </summary>
    private static void Prepare(Shape s, Work w)
    {
        var v = s.Body;
        int n = v.Length;
        // The buffers are replaced only when the vertex count changes, so the searchers'
        // references stay valid from frame to frame.
        if (w.Vn.Length != n) { w.Vn = new Vector3[n]; w.Xyz = new float[n * 3]; }
        Array.Clear(w.Vn);
        var t = s.Info.Tris;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            var a = v[t[i]]; var ab = v[t[i + 1]] - a; var ac = v[t[i + 2]] - a;
            // The cross product is left unnormalised, so larger triangles weigh more in each
            // vertex normal.
            var nn = Vector3.Cross(ab, ac);
            w.Vn[t[i]] += nn; w.Vn[t[i + 1]] += nn; w.Vn[t[i + 2]] += nn;
        }
        for (int i = 0; i < n; i++) { w.Xyz[i * 3] = v[i].X; w.Xyz[i * 3 + 1] = v[i].Y; w.Xyz[i * 3 + 2] = v[i].Z; }
        // All eight searchers share the same Vn and Xyz buffers and differ only in which triangles
        // they index.
        w.All.Set(v, s.Info.Tris, w.Vn, w.Xyz);
        w.Drawn.Set(v, s.Info.DrawnTris, w.Vn, w.Xyz);
        w.NonHead.Set(v, s.Info.NonHeadTris, w.Vn, w.Xyz);
        w.TorsoHead.Set(v, s.Info.TorsoHeadLegTris, w.Vn, w.Xyz);
        w.Head.Set(v, s.Info.HeadTris, w.Vn, w.Xyz);
        w.TorsoLeg.Set(v, s.Info.TorsoLegTris, w.Vn, w.Xyz);
        w.ArmL.Set(v, s.Info.ArmNoHandL, w.Vn, w.Xyz);
        w.ArmR.Set(v, s.Info.ArmNoHandR, w.Vn, w.Xyz);
    }

    /// <summary>間引く（等間隔に選ぶ）。</summary>
    private static IEnumerable<int> Thin(int count, int max)
    {
        // The step is count divided by max, rounded up; for example, 10000 wig points with max
        // 4000 give step 3 and 3334 points. A count of 0 yields nothing.
        int step = Math.Max(1, (count + max - 1) / max);
        for (int i = 0; i < count; i += step) yield return i;
    }

    /// <summary>
    /// 静止形の辺とその長さ（重複と極短辺を除く）。
    /// </summary>
    public static (int a, int b, float d)[] EdgesOf(uint[] tris, float[] restXyz)
    {
        // An edge key packs the smaller index into the high 32 bits and the larger into the low
        // bits, so (5,2) and (2,5) are counted once.
        var set = new HashSet<long>();
        var list = new List<(int, int, float)>();
        for (int i = 0; i + 2 < tris.Length; i += 3)
            for (int k = 0; k < 3; k++)
            {
                int a = (int)tris[i + k], b = (int)tris[i + (k + 1) % 3];
                if (a > b) (a, b) = (b, a);
                if (a == b || !set.Add(((long)a << 32) | (uint)b)) continue;
                // Edges that point past the rest-position data are skipped rather than read out of
                // range.
                if (a * 3 + 2 >= restXyz.Length || b * 3 + 2 >= restXyz.Length) continue;
                var pa = new Vector3(restXyz[a * 3], restXyz[a * 3 + 1], restXyz[a * 3 + 2]);
                var pb = new Vector3(restXyz[b * 3], restXyz[b * 3 + 1], restXyz[b * 3 + 2]);
                float d = Vector3.Distance(pa, pb);
                if (d > 0.05f) list.Add((a, b, d)); // 極短辺は比の読みが跳ねる
            }
        return list.ToArray();
    }

    public sealed class Row
    {
        public double T;
        public string Actor = "";
        public int Hair, Cloth, Stretch, Arm, Neighbor;
        public float HairDepth, ClothDepth, StretchMax, ArmDepth, NeighborDepth;
        public Vector3 HairAt, ClothAt, StretchAt, ArmAt, NeighborAt;
        public string HairPart = "", ClothWhere = "", StretchGarment = "", ArmWhere = "", NeighborWho = "";
        public double Ms;
    }

    public static readonly ConcurrentQueue<string> DebugLines = new();
    /// <summary>
    /// The column order must match Tsv exactly.
    /// </summary>
    public const string Header =
        "t\tactor\thair\thair_depth\thair_part\tcloth\tcloth_depth\tcloth_where\t"
        + "stretch\tstretch_max\tstretch_garment\tarm\tarm_depth\tarm_where\tneighbor\t"
        + "neighbor_depth\tneighbor_who\tms";

    /// <summary>
    /// Uses invariant culture so decimals always print with a dot, whatever the device locale.
    /// </summary>
    public static string Tsv(Row r) =>
        string.Create(CultureInfo.InvariantCulture, $"{r.T:0.000}\t{r.Actor}\t{r.Hair}\t{r.HairDepth:0.00}\t{r.HairPart}\t"
            + $"{r.Cloth}\t{r.ClothDepth:0.00}\t{r.ClothWhere}\t"
            + $"{r.Stretch}\t{r.StretchMax:0.000}\t{r.StretchGarment}\t{r.Arm}\t{r.ArmDepth:0.00}\t{r.ArmWhere}\t"
            + $"{r.Neighbor}\t{r.NeighborDepth:0.00}\t{r.NeighborWho}\t{r.Ms:0.0}");

    private sealed class Cands
    {
        public readonly List<(Vector3 p, float d, string where)> L = new();
        /// <summary>
        /// Returns an estimated count, plus the depth, position and label of the deepest confirmed
        /// candidate. The inside test is run only on evenly spaced entries of the list sorted
        /// deepest first, so the deepest candidate is always tested.
        /// </summary>
        public (int, float, Vector3, string) Verify(Func<Vector3, bool> inside)
        {
            if (L.Count == 0) return (0, 0f, default, "");
            int step = Math.Max(1, (L.Count + MaxVerify - 1) / MaxVerify);
            int n = 0, hit = 0; float best = 0; Vector3 at = default; string where = "";
            var order = Enumerable.Range(0, L.Count).OrderByDescending(i => L[i].d).ToList();
            for (int i = 0; i < order.Count; i += step)
            {
                var c = L[order[i]]; n++;
                if (!inside(c.p)) continue;
                hit++;
                if (c.d > best) { best = c.d; at = c.p; where = c.where; }
            }
            // The count is scaled from the sample; for example, 100 candidates with MaxVerify 48
            // give step 3 and 34 checks, and 17 hits give round(100 × 17 / 34) = 50.
            return ((int)Math.Round((double)L.Count * hit / n), best, at, where);
        }
    }

    /// <summary>
    /// Returns rows in the same order as shapes; works must be at least as long as shapes.
    /// Per-avatar tests run first so that every Work is prepared before the pairwise neighbor pass
    /// reads it.
    /// </summary>
    public static List<Row> Measure(IReadOnlyList<Shape> shapes, IReadOnlyList<Work> works, double t)
    {
        var rows = new List<Row>();
        for (int si = 0; si < shapes.Count; si++)
        {
            var ms = Stopwatch.StartNew();
            var s = shapes[si]; var w = works[si];
            Prepare(s, w);
            var r = new Row { T = t, Actor = s.Actor };
            var info = s.Info; var body = s.Body;

            var hair = new Cands();
            foreach (int i in Thin(s.Wig.Length, MaxHairPoints))
            {
                var p = s.Wig[i];
                float d = w.NonHead.Distance(p, out int tri, 5f);
                // A hair point becomes a candidate only when it is more than 1 cm behind a
                // non-head surface within a 5 cm search.
                if (d >= -1f) continue;
                // The second query over the whole body finds the nearest face of any part.
                w.All.Distance(p, out int h, 5f);
                // 最も近い面が頭なら、髪の付け根として数えない
                if (h >= 0 && info.VertexPart[(int)w.All.VertexOf(h)] == Part.Head) continue;
                // The label comes from the non-head triangle the point sank into, and the stored
                // depth is positive.
                hair.L.Add((p, -d, $"{PartName(info.VertexPart[(int)w.NonHead.VertexOf(tri)])}"));
            }
            (r.Hair, r.HairDepth, r.HairAt, r.HairPart) = hair.Verify(p => Winding(p, body, info.Tris) > 0.5);

            var cloth = new Cands();
            foreach (var g in s.Garments)
            {
                foreach (int i in Thin(g.P.Length, MaxClothPoints))
                {
                    var p = g.P[i];
                    // Garment points are tested only against drawn triangles, with the default 3
                    // cm reach, so sinking into hidden body areas is not reported.
                    float d = w.Drawn.Distance(p, out int tri);
                    if (d >= -1f) continue;
                    cloth.L.Add((p, -d, g.Id + "→" + PartName(info.VertexPart[(int)w.Drawn.VertexOf(tri)])));
                }
                foreach (var (a, b, d) in g.Edges)
                {
                    // Edges with out-of-range indices or rest length under 0.5 are ignored, so
                    // tiny edges cannot produce large ratios.
                    if (a >= g.P.Length || b >= g.P.Length || d < 0.5f) continue;
                    float ratio = Vector3.Distance(g.P[a], g.P[b]) / d;
                    if (ratio > StretchRatio) r.Stretch++;
                    // StretchMax starts at zero, so it records the largest ratio even when no edge
                    // crosses StretchRatio.
                    if (ratio > r.StretchMax) { r.StretchMax = ratio; r.StretchAt = (g.P[a] + g.P[b]) * 0.5f; r.StretchGarment = g.Id; }
                }
            }
            (r.Cloth, r.ClothDepth, r.ClothAt, r.ClothWhere) = cloth.Verify(p => Winding(p, body, info.Tris) > 0.5);

            var parts = info.VertexPart;
            var armL = new Cands(); var armR = new Cands();
            for (int i = 0; i < body.Length; i++)
            {
                var p = parts[i];
                // Only forearm and hand vertices are tested; upper arms are not.
                if (p is not (Part.ForearmL or Part.HandL or Part.ForearmR or Part.HandR)) continue;
                var q = body[i];
                bool isL = p is Part.ForearmL or Part.HandL;
                var bl = w.TorsoLeg.Distance(q, out _); var bh = w.Head.Distance(q, out _);
                // A left vertex is tested against the right arm without its hand, and a right
                // vertex against the left arm.
                var arm = (isL ? w.ArmR : w.ArmL).Distance(q, out _);
                float d = MathF.Min(bl, MathF.Min(bh, arm));
                // The label is chosen by exact equality with each distance, so when two distances
                // are equal the torso/leg label comes first.
                if (d >= -1.5f) continue;
                (isL ? armL : armR).L.Add((q, -d, PartName(p) + "→" + (d == bl ? "胴・脚" : d == bh ? "頭" : "反対の腕")));
            }
            // Each side is confirmed by winding against only the surfaces it may intrude into, not
            // against its own arm.
            var va = armL.Verify(p => Winding(p, body, info.OthersOfL) > 0.5);
            var vb = armR.Verify(p => Winding(p, body, info.OthersOfR) > 0.5);
            // Counts from both sides are added, while depth, position and label come from the
            // deeper side; a tie goes to the left side.
            r.Arm = va.Item1 + vb.Item1;
            (_, r.ArmDepth, r.ArmAt, r.ArmWhere) = va.Item2 >= vb.Item2 ? va : vb;

            // The elapsed time covers only this avatar's own tests, not the neighbor pass that
            // follows.
            r.Ms = ms.Elapsed.TotalMilliseconds;
            rows.Add(r);
        }

        // 体どうしは、a の点を b の局所座標へ移して b の内側にあるかを数える
        for (int si = 0; si < shapes.Count; si++)
            for (int ni = 0; ni < shapes.Count; ni++)
            {
                // Every ordered pair is measured, so A into B and B into A are counted separately,
                // each on the row of the intruding avatar.
                if (si == ni) continue;
                var a = shapes[si]; var b = shapes[ni];
                // 遠く離れた体どうしは測らない
                if (Vector3.Distance(a.BodyOrigin, b.BodyOrigin) > 150f) continue;
                var inv = Quaternion.Inverse(b.BodyRotation);
                // Moves a point from a's local frame to the world, then into b's local frame, so
                // it can be compared with b's searcher and Body.
                Vector3 AsXy(Vector3 p) => Vector3.Transform(a.BodyOrigin + Vector3.Transform(p, a.BodyRotation) - b.BodyOrigin, inv);
                bool InB(Vector3 q) => Winding(q, b.Body, b.Info.Tris) > 0.5;
                // Samples up to 1500 body points, 750 points per garment and 750 wig points from
                // avatar a.
                var points = Thin(a.Body.Length, MaxNeighborPoints).Select(k => a.Body[k])
                    .Concat(a.Garments.SelectMany(g => Thin(g.P.Length, 750).Select(k => g.P[k])))
                    .Concat(Thin(a.Wig.Length, 750).Select(k => a.Wig[k]));
                var cand = new Cands();
                foreach (var pt in points)
                {
                    var p = AsXy(pt);
                    // Reads works[ni], which the first loop prepared for b in this same call.
                    float d = works[ni].All.Distance(p, out _, 5f);
                    if (d < -1f) cand.L.Add((p, -d, b.Actor));
                }
                var vt = cand.Verify(InB);
                if (vt.Item1 > 0)
                {
                    // Counts against several neighbors add up on a's row, while the depth fields
                    // keep only the deepest neighbor intrusion.
                    var row = rows[si];
                    row.Neighbor += vt.Item1;
                    if (vt.Item2 > row.NeighborDepth)
                    {
                        // ワールドに変換してから a の局所座標へ戻す
                        var world = b.BodyOrigin + Vector3.Transform(vt.Item3, b.BodyRotation);
                        row.NeighborDepth = vt.Item2;
                        // Candidate positions are in b's frame, so they are moved to the world and
                        // then into a's frame to match the other positions on a's row.
                        row.NeighborAt = Vector3.Transform(world - a.BodyOrigin, Quaternion.Inverse(a.BodyRotation));
                        row.NeighborWho = b.Actor;
                    }
                }
            }
        return rows;
    }

    /// <summary>
    /// 点から見た三角形群の巻き数（立体角の和を 4π で割ったもの）。
    /// </summary>
    public static double Winding(in Vector3 p, Vector3[] v, uint[] tris)
    {
        // Adds the signed solid angle each triangle subtends at p and divides by 4π; for a closed
        // mesh this is about 1 for points inside and about 0 for points outside. Each call loops
        // over every triangle.
        double sum = 0;
        double px = p.X, py = p.Y, pz = p.Z;
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var a = v[tris[i]]; var b = v[tris[i + 1]]; var c = v[tris[i + 2]];
            double ax = a.X - px, ay = a.Y - py, az = a.Z - pz;
            double bx = b.X - px, by = b.Y - py, bz = b.Z - pz;
            double cx = c.X - px, cy = c.Y - py, cz = c.Z - pz;
            double la = Math.Sqrt(ax * ax + ay * ay + az * az), lb = Math.Sqrt(bx * bx + by * by + bz * bz), lc = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            double det = ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
            double dot = ax * bx + ay * by + az * bz, dbc = bx * cx + by * cy + bz * cz, dca = cx * ax + cy * ay + cz * az;
            // This is the well-known Van Oosterom–Strackee formula, in which atan2 gives half the
            // solid angle, hence the factor 2. Because atan2 is used, the sign follows the
            // triangle's orientation.
            sum += 2.0 * Math.Atan2(det, la * lb * lc + dot * lc + dbc * la + dca * lb);
        }
        return sum / (4.0 * Math.PI);
    }
}
