/*
 * Measures how high each ear sits against eye, eyelid and brow landmarks of a face mesh, in the
 * seed's coordinate frame. Measure first places both ear meshes into seed coordinates through the
 * engine node transforms (EarInSeed, TryWorld). It then reads the body mesh from the seed JSON
 * (ReadBody) and gives every ear vertex a signed depth to the nearby body surface, found with
 * ClosestPointOnTriangle. Ear points not sunk past SkirtDepthCm that share a mesh edge with sunk
 * points form the attachment whose top is reported, together with eye roll and face pitch angles
 * and text log lines. ToJson turns a Result into nested dictionaries holding both seed and world
 * positions, and EarInSeedAtRest and SignedDepths offer the placement and depth steps on their
 * own.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using NorroRia.Appearance;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>耳の高さを、目・まぶた・眉のランドマークと比べて測る。</summary>
internal static class EarHeightProbe
{
    /// <summary>体にこれより深くめり込んだ耳の点を、沈んだ点とみなす（cm、頭の中が負）。</summary>
    public const float SkirtDepthCm = -0.2f;

    /// <summary>
    /// Ear, Attached and DepthCm are parallel arrays indexed by ear vertex; when AttachCount is 0,
    /// AttachTop keeps the search sentinel (NaN X and Z, negative infinity Y).
    /// </summary>
    public sealed record Side(
        string Name,
        Vector3 EarTop, // +y が一番高い（全体）
        Vector3 AttachTop, // 付着部だけを取った上端
        int AttachCount,
        Vector3 InnerCanthus,
        Vector3 OuterCanthus,
        Vector3 UpperLid, // 上まぶた
        Vector3 BrowTail, // 眉尻の 2 点の中点
        Vector3 BrowTailUpper,
        Vector3 BrowTailLower,
        Vector3[] Ear,
        bool[] Attached,
        float[] DepthCm);

    /// <summary>
    /// Lines holds the log text built by Measure; all angle fields are in degrees from MathF.Atan2.
    /// </summary>
    public sealed record Result(
        string Label,
        Side Right,
        Side Left,
        Vector3 Forehead,
        Vector3 Chin,
        float RollInnerDeg,
        float RollOuterDeg,
        float CanthalRightDeg,
        float CanthalLeftDeg,
        float FacePitchDeg,
        string[] Lines);

    /// <summary>耳のメッシュをシードの座標へ置き、体と顔のランドマークとの高さを測る。</summary>
    public static Result? Measure(
        string label,
        ulong bodyNode,
        IReadOnlyList<ulong> earNodes,
        IReadOnlyList<ulong> earModels,
        string seedPath,
        FaceMeshSource face,
        out string note)
    {
        // note stays empty on success; each early return sets it and yields null.
        note = "";
        // Exactly two ears are required because sides are later assigned by the sign of each ear's
        // mean X.
        if (earNodes.Count != 2 || earModels.Count != 2)
        {
            note = $"耳のノード {earNodes.Count}・モデル {earModels.Count}（2 つずつ要る）";
            return null;
        }

        // 体のノードの世界変換が読めることを確かめる
        if (!TryWorld(bodyNode, out var bodyOrigin, out var bodyRot, out var bodyScale))
        {
            note = "体のノードの世界変換を読めない";
            return null;
        }

        // 両耳の頂点と三角形をシードの座標で取る
        var ears = new List<Vector3[]>();
        var earTris = new List<int[]>();
        for (var i = 0; i < 2; i++)
        {
            // The triangle indices come back with the vertices and are added in the same order, so
            // ears[i] and earTris[i] stay paired.
            var ear = EarInSeed(bodyNode, earNodes[i], earModels[i], out var tris);
            if (ear == null || ear.Length == 0)
            {
                note = "耳の頂点を読めない";
                return null;
            }

            earTris.Add(tris);
            ears.Add(ear);
        }

        // ReadBody throws instead of returning null if the file or the body_mesh properties are
        // missing.
        var (pos, idx) = ReadBody(seedPath);

        // 両耳の全点の重心。体の法線の向きをこれで外向きにそろえる
        var headCentre = ears.SelectMany(e => e).Aggregate(Vector3.Zero, (a, b) => a + b)
                         / (ears[0].Length + ears[1].Length);

        // Assigned only after Lm(33) is computed and before the two Measure calls; the local
        // function reads it, so it must not be called earlier.
        bool rightIsNegX;

        Side Measure(string name, bool isRight)
        {
            // Example: with rightIsNegX true, the right side takes the ear with negative mean X
            // and the left side the one with non-negative mean X; if no ear matches, right falls
            // back to index 0 and left to 1.
            var i = ears.FindIndex(e => e.Average(p => p.X) < 0 == (isRight == rightIsNegX));
            if (i < 0) i = isRight ? 0 : 1;
            var ear = ears[i];
            var tris = earTris[i];

            // 耳の重心から 8 cm 以内に頂点をもつ体の三角形
            var tri = new List<(Vector3, Vector3, Vector3)>();
            var earCentre = ear.Aggregate(Vector3.Zero, (a, b) => a + b) / ear.Length;
            // Only body triangles with a corner closer than 8 to the ear centroid (64 is the
            // squared radius) are tested, which bounds the per-point search.
            for (var t = 0; t + 2 < idx.Length; t += 3)
            {
                var (p, q, r) = (pos[idx[t]], pos[idx[t + 1]], pos[idx[t + 2]]);
                if (ScalarVector3.DistanceSquared(p, earCentre) < 64 || ScalarVector3.DistanceSquared(q, earCentre) < 64 ||
                    ScalarVector3.DistanceSquared(r, earCentre) < 64) tri.Add((p, q, r));
            }

            // 点ごとに、一番近い体の三角形までの符号付き距離（頭の中が負）
            var attached = new bool[ear.Length];
            var depth = new float[ear.Length];
            var n = 0; // 付着部の点の数
            var peak = new Vector3(float.NaN, float.NegativeInfinity, float.NaN);
            for (var j = 0; j < ear.Length; j++)
            {
                // Brute force over the candidate triangles keeps the nearest surface point and
                // that triangle's unnormalised face normal.
                var best = float.MaxValue;
                var closest = default(Vector3);
                var normal = default(Vector3);
                foreach (var (a, b, c) in tri)
                {
                    var cp = ClosestPointOnTriangle(ear[j], a, b, c);
                    var dist = ScalarVector3.Distance(ear[j], cp);
                    if (dist < best)
                    {
                        best = dist;
                        closest = cp;
                        normal = ScalarVector3.Cross(b - a, c - a);
                    }
                }

                // Turning the normal away from headCentre makes the sign independent of triangle
                // winding; with no candidate triangles best stays float.MaxValue, normal is zero
                // and the point counts as far outside.
                if (ScalarVector3.Dot(normal, closest - headCentre) < 0) normal = -normal;
                depth[j] = ScalarVector3.Dot(ear[j] - closest, normal) < 0 ? -best : best;
            }

            // 同じ位置の頂点を 1 つにまとめる（座標を 1e-4 で丸める）
            var key = new int[ear.Length];
            var map = new Dictionary<(long, long, long), int>();
            for (var j = 0; j < ear.Length; j++)
            {
                // Example: X = 1.23456 rounds to 12346, so split copies of a vertex with equal
                // rounded coordinates all map to the first such index.
                var k = (
                    (long)MathF.Round(ear[j].X * 10000), (long)MathF.Round(ear[j].Y * 10000),
                    (long)MathF.Round(ear[j].Z * 10000));
                key[j] = map.TryGetValue(k, out var e0) ? e0 : (map[k] = j);
            }

            // skirt and bind are indexed by the representative key, so a sunk flag on any copy
            // applies to every copy of that position.
            var skirt = new bool[ear.Length];
            for (var j = 0; j < ear.Length; j++)
                if (depth[j] < SkirtDepthCm) skirt[key[j]] = true;
            var bind = new bool[ear.Length];
            // Every edge of every ear triangle is visited; an edge joining a sunk and a non-sunk
            // vertex marks the non-sunk end as bordering the sunk region.
            for (var t = 0; t + 2 < tris.Length; t += 3)
            for (var e = 0; e < 3; e++)
            {
                var (a, q) = (key[tris[t + e]], key[tris[t + (e + 1) % 3]]);
                if (skirt[a] && !skirt[q]) bind[q] = true;
                if (skirt[q] && !skirt[a]) bind[a] = true;
            }

            for (var j = 0; j < ear.Length; j++)
            {
                if (!bind[key[j]] || skirt[key[j]]) continue; // 沈んだ点に接する、沈んでいない点だけを数える
                attached[j] = true;
                n++;
                // Strictly greater keeps the first point among equal heights.
                if (ear[j].Y > peak.Y) peak = ear[j];
            }

            // 耳そのものの一番高い点
            var top = ear.OrderByDescending(p => p.Y).First();
            var useBrow = isRight ? BrowTailRight : BrowTailLeft;
            // Lm averages the corner positions listed for a landmark, so an empty corner list
            // gives NaN components.
            var brow0 = Lm(useBrow[0]);
            var brow1 = Lm(useBrow[1]);
            // Landmark pairs 133/362, 33/263 and 159/386 fill InnerCanthus, OuterCanthus and
            // UpperLid for the right/left side.
            return new Side(name,
                top, peak, n,
                Lm(isRight ? 133 : 362),
                Lm(isRight ? 33 : 263),
                Lm(isRight ? 159 : 386),
                (brow0 + brow1) * 0.5f, brow0, brow1,
                ear, attached, depth);
        }

        // ランドマークに属する角の位置の平均
        Vector3 Lm(int l) => face.CornersOfLandmark[l]
            .Aggregate(Vector3.Zero, (a, b) => a + face.CornerPositions[b])
            / face.CornersOfLandmark[l].Count;

        // 右の目尻（33）の x の符号で左右を割り振る
        var r33 = Lm(33);
        rightIsNegX = r33.X < 0;

        // Both names are empty, so the per-side text in Lines begins with an empty name.
        var right = Measure("", true);
        var left = Measure("", false);

        // 傾き（度）
        static float Deg(float y, float x) => MathF.Atan2(y, x) * 180f / MathF.PI;
        // Example: left inner canthus 0.5 higher over a horizontal gap of 3 gives atan2(0.5, 3) ≈
        // 9.46°; Abs on X keeps results within ±90° whichever side has the larger X.
        var rollCorner = Deg(left.InnerCanthus.Y - right.InnerCanthus.Y,
            MathF.Abs(left.InnerCanthus.X - right.InnerCanthus.X));
        var rollTail = Deg(left.OuterCanthus.Y - right.OuterCanthus.Y,
            MathF.Abs(left.OuterCanthus.X - right.OuterCanthus.X));
        var canthalRight = Deg(right.OuterCanthus.Y - right.InnerCanthus.Y,
            MathF.Abs(right.OuterCanthus.X - right.InnerCanthus.X));
        var canthalLeft = Deg(left.OuterCanthus.Y - left.InnerCanthus.Y,
            MathF.Abs(left.OuterCanthus.X - left.InnerCanthus.X));
        var forehead = Lm(10);
        var chin = Lm(152);

        // 額（10）とあご（152）を結ぶ線の鉛直からの傾き
        var facePitch = Deg(forehead.Z - chin.Z, forehead.Y - chin.Y);

        string[] lines =
        [
            $"[EarHeight] {label} {S(right)}",
            $"[EarHeight] {label} {S(left)}",
            $"[EarHeight] {label} 深さの分布（cm、頭の中が負）右 " +
            Hist(right.DepthCm),
            $"[EarHeight] {label} 深さの分布（cm、頭の中が負）左 " +
            Hist(left.DepthCm),
            $"[EarHeight] {label} 傾き：目頭の左右 {F(rollCorner)}°・目尻の左右 {F(rollTail)}°（左が高いと正）" +
            $"・目の傾き 右 {F(canthalRight)}° 左 {F(canthalLeft)}°（目尻が高いと正）" +
            $"・額 10→あご 152 と鉛直 {F(facePitch)}°（あごが前で正）／単位 cm、y は床から（A姿勢・シードの座標）"
        ];

        // Invariant culture keeps the decimal separator a period whatever the device locale.
        string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        // 深さの分布を区間ごとに数える
        string Hist(float[] d)
        {
            // Example: −0.2 passes edges −1, −0.6 and −0.3 but not −0.15, so it lands in bin 3,
            // labelled "-0.3〜"; NaN fails the first comparison and lands in bin 0.
            float[] edges = [-1f, -0.6f, -0.3f, -0.15f, -0.05f, 0f, 0.05f, 0.15f, 0.3f, 0.6f, 1f];
            var bin = new int[edges.Length + 1];
            foreach (var v in d)
            {
                var i = 0;
                while (i < edges.Length && v >= edges[i]) i++;
                bin[i]++;
            }
            // Bin 0 is labelled "<-1", the last bin "≥1", and every other bin by its lower edge
            // followed by 〜.
            return string.Join(" ", bin.Select((n, i) => (i == 0 ? "<" + edges[0] : i == edges.Length ? "≥" + edges[^1] : edges[i - 1] + "〜") + ":" + n));
        }
        // The differences are positive when the ear point is higher than the face landmark it is
        // compared with.
        string S(Side s) =>
            $"{s.Name}：耳の上端 {F(s.EarTop.Y)}（z {F(s.EarTop.Z)}）・付着部の上端 {F(s.AttachTop.Y)}（z {F(s.AttachTop.Z)}、{s.AttachCount} 点）" +
            $"・目頭 {F(s.InnerCanthus.Y)}・目尻 {F(s.OuterCanthus.Y)}・上まぶた {F(s.UpperLid.Y)}・眉尻 {F(s.BrowTail.Y)}（上 {F(s.BrowTailUpper.Y)}・下 {F(s.BrowTailLower.Y)}）" +
            $"｜耳の上端−眉尻 {F(s.EarTop.Y - s.BrowTail.Y)}・耳の上端−上まぶた {F(s.EarTop.Y - s.UpperLid.Y)}・付着部の上端−目頭 {F(s.AttachTop.Y - s.InnerCanthus.Y)}";

        return new Result(label, right, left, forehead, chin, rollCorner, rollTail, canthalRight, canthalLeft, facePitch, lines);
    }

    public static Vector3[]? EarInSeed(ulong bodyNode, ulong earNode, ulong earModel) =>
        EarInSeed(bodyNode, earNode, earModel, out _);

    /// <summary>頭の静止姿勢の行列と耳の局所位置・倍率から、耳をシードの座標へ置く。</summary>
    public static Vector3[]? EarInSeedAtRest(Matrix4x4 headRest, RbfxVector3 earLocalPosition, float earScale, ulong earModel)
    {
        // A nonzero return from the bridge means failure; only geometry 0 is read, and UVs and
        // indices are discarded.
        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(earModel, 0u,
                out List<RbfxVector3> verts, out List<RbfxVector2> _, out List<uint> _, _ => { }) != 0 ||
            verts.Count == 0)
            return null;

        return EarInSeedAtRest(headRest, earLocalPosition, earScale,
            verts.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray());
    }

    public static Vector3[]? EarInSeedAtRest(Matrix4x4 headRest, RbfxVector3 earLocalPosition, float earScale, IReadOnlyList<Vector3> verts)
    {
        if (verts.Count == 0) return null;

        var p = new Vector3(earLocalPosition.X, earLocalPosition.Y, earLocalPosition.Z);
        // The vertex X is mirrored before transforming and the result X is negated, matching the
        // mirror used by EarInSeed.
        return verts.Select(v =>
        {
            var x = p.X - v.X * earScale;
            var y = p.Y + v.Y * earScale;
            var z = p.Z + v.Z * earScale;
            // Row-vector convention: translation sits in M41 to M43, as System.Numerics Matrix4x4
            // stores it.
            var wx = x * headRest.M11 + y * headRest.M21 + z * headRest.M31 + headRest.M41;
            var wy = x * headRest.M12 + y * headRest.M22 + z * headRest.M32 + headRest.M42;
            var wz = x * headRest.M13 + y * headRest.M23 + z * headRest.M33 + headRest.M43;
            return new Vector3(-wx, wy, wz);
        }).ToArray();
    }

    /// <summary>耳のノードの世界変換で頂点を置き、体のノードの変換を解いてシードの座標へ戻す。</summary>
    public static Vector3[]? EarInSeed(ulong bodyNode, ulong earNode, ulong earModel, out int[] indices)
    {
        // indices stays empty on every failure path.
        indices = [];
        if (!TryWorld(bodyNode, out var bo, out var bq, out var bs) ||
            !TryWorld(earNode, out var eo, out var eq, out var es))
            return null;

        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(earModel, 0u,
                out List<RbfxVector3> verts, out List<RbfxVector2> _, out List<uint> tris, _ => { }) != 0 ||
            verts.Count == 0)
            return null;

        indices = tris.Select(x => (int)x).ToArray();
        // The conjugate is the inverse rotation only for a unit quaternion.
        var inv = Quaternion.Conjugate(bq);
        return verts.Select(v =>
        {
            // Vertex X mirrored and scaled by the ear's world scale, rotated by the ear rotation,
            // moved to the ear origin, then expressed relative to the body origin and rotated into
            // the body frame.
            var a = ScalarVector3.Transform(
                eo + ScalarVector3.Transform(new Vector3(-v.X * es.X, v.Y * es.Y, v.Z * es.Z), eq) - bo, inv);
            // Dividing by the body scale undoes it per axis, and negating X returns to the seed's
            // mirrored X.
            return new Vector3(-a.X / bs.X, a.Y / bs.Y, a.Z / bs.Z);
        }).ToArray();
    }

    /// <summary>測定結果を、シードの座標と世界座標の両方で書き出せる形にする。</summary>
    public static Dictionary<string, object> ToJson(Result res, ulong bodyNode)
    {
        // The success flag is not checked; on failure TryWorld's identity defaults apply, so World
        // only flips X.
        TryWorld(bodyNode, out var bo, out var bq, out var bs);

        // World applies EarInSeed's body step in reverse: mirror X, scale, rotate by the body
        // rotation, add the body origin.
        Vector3 World(Vector3 s) =>
            bo + ScalarVector3.Transform(new Vector3(-s.X * bs.X, s.Y * bs.Y, s.Z * bs.Z), bq);

        Dictionary<string, object> Point(Vector3 s) => new()
        {
            ["seed"] = JsonPoint(s),
            ["world"] = JsonPoint(World(s))
        };

        Dictionary<string, object> SideJson(Side s) => new()
        {
            ["ear_top"] = Point(s.EarTop),
            ["attach_top"] = Point(s.AttachTop),
            ["inner_canthus"] = Point(s.InnerCanthus),
            ["outer_canthus"] = Point(s.OuterCanthus),
            ["upper_lid"] = Point(s.UpperLid),
            ["brow_tail"] = Point(s.BrowTail),
            ["brow_tail_upper"] = Point(s.BrowTailUpper),
            ["brow_tail_lower"] = Point(s.BrowTailLower),
            ["ear_seed"] = s.Ear.Select(JsonPoint).ToArray(),
            ["ear_world"] = s.Ear.Select(v => JsonPoint(World(v))).ToArray(),
            ["attached"] = s.Attached,
            ["depth_cm"] = s.DepthCm
        };

        return new Dictionary<string, object>
        {
            ["label"] = res.Label,
            ["right"] = SideJson(res.Right),
            ["left"] = SideJson(res.Left),
            ["forehead"] = Point(res.Forehead),
            ["chin"] = Point(res.Chin),
            ["roll_inner_deg"] = res.RollInnerDeg,
            ["roll_outer_deg"] = res.RollOuterDeg,
            ["canthal_right_deg"] = res.CanthalRightDeg,
            ["canthal_left_deg"] = res.CanthalLeftDeg,
            ["face_pitch_deg"] = res.FacePitchDeg,
            ["lines"] = res.Lines
        };
    }

    public static bool TryWorld(ulong node, out Vector3 o, out Quaternion q, out Vector3 s)
    {
        // Defaults are set first so callers get zero origin, identity rotation and unit scale when
        // false is returned.
        o = default;
        q = Quaternion.Identity;
        s = Vector3.One;
        // Short-circuit evaluation stops at the first failing read.
        if (!RbfxSceneUtilities.IsHandleValid(node) ||
            RbfxBridge.NodeGetWorldPosition(node, out RbfxVector3 position) != 0 ||
            RbfxBridge.NodeGetWorldRotation(node, out RbfxQuaternion rotation) != 0 ||
            RbfxBridge.NodeGetWorldScale(node, out RbfxVector3 scale) != 0)
            return false;

        o = new Vector3(position.X, position.Y, position.Z);
        q = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
        s = new Vector3(scale.X, scale.Y, scale.Z);
        return true;
    }

    /// <summary>シードの body_mesh から頂点と三角形の添字を読む。</summary>
    private static (Vector3[], int[]) ReadBody(string seedPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllBytes(seedPath));
        var body = doc.RootElement.GetProperty("body_mesh");
        // ToArray materialises the values before the JsonDocument is disposed at method exit.
        var flat = body.GetProperty("positions").EnumerateArray().Select(e => e.GetSingle()).ToArray();
        // Integer division drops an incomplete trailing triple.
        var pos = new Vector3[flat.Length / 3];
        for (var h = 0; h < pos.Length; h++)
            pos[h] = new Vector3(flat[h * 3], flat[h * 3 + 1], flat[h * 3 + 2]);
        // Indices are read as doubles, and the cast truncates toward zero.
        var idx = body.GetProperty("indices").EnumerateArray().Select(e => (int)e.GetDouble()).ToArray();
        return (pos, idx);
    }

    /// <summary>点ごとに一番近い三角形までの符号付き距離と、その外向きの単位法線。三角形が無ければ NaN。</summary>
    public static float[] SignedDepths(Vector3[] points, IReadOnlyList<(Vector3, Vector3, Vector3)> tris, Vector3 centre, out Vector3[] normals)
    {
        // Unlike the loop in Measure, this compares squared distances, normalises the normals and
        // returns them.
        var depths = new float[points.Length];
        normals = new Vector3[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            var best = float.MaxValue;
            var closest = default(Vector3);
            var normal = default(Vector3);
            foreach (var (a, b, c) in tris)
            {
                var cp = ClosestPointOnTriangle(points[i], a, b, c);
                var d2 = ScalarVector3.DistanceSquared(points[i], cp);
                if (d2 < best)
                {
                    best = d2;
                    closest = cp;
                    normal = ScalarVector3.Cross(b - a, c - a);
                }
            }

            // best stays float.MaxValue only when no triangle gave a smaller squared distance, for
            // example when tris is empty; the normal then stays zero.
            if (best == float.MaxValue)
            {
                depths[i] = float.NaN;
                continue;
            }

            if (ScalarVector3.Dot(normal, closest - centre) < 0) normal = -normal;
            // A degenerate triangle leaves a zero normal, so the dot product is 0 and the depth
            // comes out positive.
            if (ScalarVector3.LengthSquared(normal) > 0) normal = ScalarVector3.Normalize(normal);
            normals[i] = normal;
            var dist = MathF.Sqrt(best);
            depths[i] = ScalarVector3.Dot(points[i] - closest, normal) < 0 ? -dist : dist;
        }

        return depths;
    }

    /// <summary>
    /// Tests the Voronoi regions of vertices a, b, c, then of edges ab, ac and bc, and otherwise
    /// projects inside the face using barycentric weights.
    /// </summary>
    private static Vector3 ClosestPointOnTriangle(in Vector3 p, in Vector3 a, in Vector3 b, in Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = ScalarVector3.Dot(ab, ap);
        var d2 = ScalarVector3.Dot(ac, ap);
        // p lies behind a along both edges, so vertex a is closest.
        if (d1 <= 0 && d2 <= 0) return a;

        var bp = p - b;
        var d3 = ScalarVector3.Dot(ab, bp);
        var d4 = ScalarVector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;

        var vc = d1 * d4 - d3 * d2;
        // vc ≤ 0 puts p outside edge ab, and the ratio d1/(d1−d3) gives its parameter along ab.
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));

        var cp = p - c;
        var d5 = ScalarVector3.Dot(ab, cp);
        var d6 = ScalarVector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;

        var vb = d5 * d2 - d1 * d6;
        // Same test for edge ac, with parameter d2/(d2−d6).
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));

        var va = d3 * d6 - d5 * d4;
        // Region of edge bc, parameterised from b toward c.
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));

        // Interior: vb and vc, normalised by the total, are the weights of b and c.
        var denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>
    /// Each pair is averaged into BrowTail; the first index gives BrowTailUpper and the second
    /// BrowTailLower.
    /// </summary>
    private static readonly int[] BrowTailRight = [70, 46];
    private static readonly int[] BrowTailLeft = [300, 276];

    internal static float?[] JsonPoint(Vector3 v) => [Finite(v.X), Finite(v.Y), Finite(v.Z)];

    /// <summary>
    /// Non-finite values become null because JSON has no literal for NaN or infinity.
    /// </summary>
    internal static float? Finite(float x) => float.IsFinite(x) ? x : null;
}
