/*
 * Fits a 468-point landmark set onto a mesh whose vertices each stand for one landmark, and
 * returns new positions, normals and fit statistics. Build maps the landmarks into the mesh axes,
 * with optional depth scaling and blending toward a DepthTarget. It fits them onto the seed points
 * with a similarity transform and moves each point by a weight taken from its ring distance to
 * FaceOval. Rings supplies that distance and RingWeight turns it into a weight. DepthTable,
 * DepthAdjust and DepthTarget build the optional depth goals that Build reads through
 * Options.Target.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia;

/// <summary>
/// Tripo <b>で作った顔の面</b>を、MediaPipe が見た人の顔の形に合わせる手順。
///
/// 1. MediaPipe のランドマークを相似変換で面に合わせ、それを目標の形にする。
/// 2. 外周（<see cref="FaceOval"/>）から数えた周ごとに、<see cref="Options.FixedRings"/> 周は動かさず、
///    <see cref="Options.BlendRings"/> 周でなじませて目標へ送る。
/// 3. 法線は元の法線に、送ったぶんの面の向きの変化を足して直す。
/// </summary>
public static class FaceShapeReplacer
{
    /// <summary>顔の外周（MediaPipe Face Mesh の輪郭の点）。</summary>
    public static readonly int[] FaceOval =
    [
        10, 338, 297, 332, 284, 251, 389, 356,
        454, 323, 361, 288, 397, 365, 379, 378,
        400, 377, 152, 148, 176, 149, 150, 136,
        172, 58, 132, 93, 234, 127, 162, 21,
        54, 103, 67, 109,
    ];

    /// <summary>
    /// Every per-landmark array here has this length, and every landmark index must fall in 0..467.
    /// </summary>
    private const int LandmarkCount = 468;

    /// <summary>ランドマークの JSON（index, x, y, z）を読む。468 点そろっていなければ例外。</summary>
    public static Vector3[] LoadLandmarks(string jsonPath)
    {
        // A file that is not a JSON object, or that has no landmarks array, throws instead of
        // returning a partial set.
        var root = JsonNode.Parse(File.ReadAllText(jsonPath))?.AsObject()
            ?? throw new InvalidDataException("ランドマークの JSON を読めない。");
        var points = new Vector3[LandmarkCount];
        var found = new bool[LandmarkCount];
        var list = root["landmarks"]?.AsArray()
            ?? throw new InvalidDataException("landmarks が無い。");
        // Indices outside 0..467 are skipped silently; a repeated index overwrites the earlier
        // point, so the last entry wins.
        foreach (var node in list)
        {
            var i = node!["index"]!.GetValue<int>();
            if (i is >= 0 and < LandmarkCount)
            {
                points[i] = new Vector3(
                    node["x"]!.GetValue<float>(), node["y"]!.GetValue<float>(), node["z"]!.GetValue<float>());
                found[i] = true;
            }
        }

        // The exception reports how many distinct indices were found, so 467 entries that include
        // one duplicate still fail.
        if (found.Any(s => !s))
        {
            throw new InvalidDataException(
                $"ランドマークが {found.Count(s => s)} 点しかない（{LandmarkCount} 点必要）。");
        }

        return points;
    }

    /// <summary>面の頂点と法線を、ランドマークの顔の形に合わせて作り直す。</summary>
    public static Result Build(
        float[] seedPositions, float[] seedNormals, int[] indices, Vector3[] landmarks, Options options)
    {
        var triangles = FaceMeshTopology.TriangleIndices;
        // corners[k] is the landmark index of mesh vertex k, so the flat arrays hold three floats
        // per corner, in corner order.
        var corners = triangles.ToArray();
        if (seedPositions.Length != corners.Length * 3 || seedNormals.Length != seedPositions.Length)
        {
            throw new InvalidDataException(
                $"顔の頂点数 {seedPositions.Length / 3} が角の数 {corners.Length} と違う。");
        }

        if (landmarks.Length < LandmarkCount)
        {
            throw new ArgumentException("ランドマークが足りない。", nameof(landmarks));
        }

        // Seed positions are regrouped per landmark; if several vertices share a landmark, the
        // last one written wins, and a landmark no corner uses stays at the zero vector.
        var seed = new Vector3[LandmarkCount];
        for (var k = 0; k < corners.Length; k++)
        {
            seed[corners[k]] = new Vector3(
                seedPositions[k * 3], seedPositions[k * 3 + 1], seedPositions[k * 3 + 2]);
        }

        // 外周から数えた周。
        var rings = Rings(indices);
        // If any landmark cannot be reached from the outline, Rings leaves it at int.MaxValue, and
        // that value then becomes the maximum.
        var maxRing = rings.Max();

        // 奥行きの倍率を掛けるときの基準にする深さ。
        var depthMean = landmarks.Take(LandmarkCount).Average(l => l.Z);

        // ── 目標 ──
        var mapped = new Vector3[LandmarkCount];
        for (var i = 0; i < LandmarkCount; i++)
        {
            var l = landmarks[i];
            // Depth is scaled about the mean rather than zero, so the face flattens without
            // shifting: with mean -0.05, Z -0.15 and scale 0.9, z becomes -0.14.
            var z = depthMean + (l.Z - depthMean) * options.DepthScale;
            if (options.Target is { } depth && depth.Weight[i] > 0f)
            {
                // This moves the scaled depth toward the table depth by the weight: weight 1
                // replaces it, so DepthScale has no effect there, and weight 0.5 lands halfway.
                z += (depth.Z[i] - z) * depth.Weight[i];
            }

            mapped[i] = Morph.FaceMorphBuilder.ToFaceMeshAxes(l.X, l.Y, z);
        }

        // ── 相似変換で面に合わせる ──
        var fitPoints = options.FitOnOval ? FaceOval : Enumerable.Range(0, LandmarkCount).ToArray();
        // With FitOnOval the transform is fitted on the 36 outline points only; otherwise all 468
        // points take part, and interior points can then pull the outline off.
        var fit = Similarity.Fit(fitPoints.Select(i => mapped[i]).ToArray(),
            fitPoints.Select(i => seed[i]).ToArray());
        var target = mapped.Select(v => fit.Apply(v)).ToArray();

        // The mapped -Z axis is carried through the fitted rotation to give the face's front
        // direction in mesh space, used both for the front/back split and for the nose-height
        // measure.
        var forward = Vector3.Normalize(fit.Rotation.Mul(new Vector3(0f, 0f, -1f)));

        // 外周から数えた周の重みで目標へ送る。
        var shaped = new Vector3[LandmarkCount];
        for (var i = 0; i < LandmarkCount; i++)
        {
            var w = RingWeight(rings[i], options.FixedRings, options.BlendRings);
            if (options.MoveOval)
            {
                // 前後の向きのぶんだけ重みで送り、残りはそのまま目標に送る。
                var frontWeight = options.Target is { } depth ? MathF.Max(w, depth.Weight[i]) : w;
                var d = target[i] - seed[i];
                var front = Vector3.Dot(d, forward) * forward;
                shaped[i] = seed[i] + (d - front) + front * frontWeight;
            }
            else
            {
                // Without MoveOval, the fixed rings (weight 0) keep their seed position exactly,
                // and the blend rings move only part of the way.
                shaped[i] = Vector3.Lerp(seed[i], target[i], w);
            }
        }

        // 外周の点の動き。
        var ovalOffset = FaceOval.Select(i => shaped[i] - seed[i]).ToArray();

        // Both normal sets are indexed by landmark, so their difference is the change in surface
        // direction that the reshaping caused at each point.
        var seedNormals2 = AreaWeightedNormals(seed, corners, indices);
        var shapedNormals2 = AreaWeightedNormals(shaped, corners, indices);

        // ── 書き戻し ──
        var positions = new float[seedPositions.Length];
        var normals = new float[seedNormals.Length];
        for (var k = 0; k < corners.Length; k++)
        {
            var c = corners[k];
            var p = shaped[c];
            positions[k * 3] = p.X;
            positions[k * 3 + 1] = p.Y;
            positions[k * 3 + 2] = p.Z;

            // 外周より内側では、元の法線に面の向きの変化を足す。
            var nn = new Vector3(seedNormals[k * 3], seedNormals[k * 3 + 1], seedNormals[k * 3 + 2]);
            // Outline vertices keep their seed normals untouched. Interior vertices add the
            // area-normal change to their own normal, which keeps any per-vertex difference
            // between vertices that share a landmark.
            if (rings[c] > 0)
            {
                var m = nn + (shapedNormals2[c] - seedNormals2[c]);
                // If the sum nearly cancels, the seed normal is kept, so normalising a zero vector
                // never happens.
                if (m.LengthSquared() > 1e-12f)
                {
                    nn = Vector3.Normalize(m);
                }
            }

            normals[k * 3] = nn.X;
            normals[k * 3 + 1] = nn.Y;
            normals[k * 3 + 2] = nn.Z;
        }

        // The mismatch is measured against the fitted target, before any ring weighting, so it
        // shows how well the transform alone matches the outline. Values are multiplied by 10 and
        // sorted so Median and [^1] can read them.
        var ovalDistances = FaceOval
            .Select(i => Vector3.Distance(target[i], seed[i]) * 10f).OrderBy(v => v).ToArray();

        // This is the distance actually moved after weighting, for all 468 points, with the same
        // ×10 and sort.
        var pointMove = Enumerable.Range(0, LandmarkCount).Select(i =>
                Vector3.Distance(shaped[i], seed[i]) * 10f)
            .OrderBy(v => v).ToArray();

        // 判定：面を送った前後の向きと辺の伸び
        var flipped = 0;
        var steep = 0;
        var transMin = float.MaxValue;
        var transMax = 0f;
        var bandMin = float.MaxValue;
        var bandMax = 0f;
        // Edges whose both ends lie in the fixed or blend rings form the outline band: with
        // defaults 1 and 2, rings 0 to 3.
        var bandLimit = options.FixedRings + options.BlendRings;
        // indices refers to mesh vertices, and corners turns each of them into a landmark, so
        // every check compares landmark positions before and after shaping.
        for (var k = 0; k + 2 < indices.Length; k += 3)
        {
            var i0 = corners[indices[k]];
            var i1 = corners[indices[k + 1]];
            var i2 = corners[indices[k + 2]];

            var sn = Vector3.Cross(seed[i1] - seed[i0], seed[i2] - seed[i0]);
            var mn = Vector3.Cross(shaped[i1] - shaped[i0], shaped[i2] - shaped[i0]);
            // Triangles that are degenerate before or after shaping are left out of both counts.
            if (sn.LengthSquared() > 0f && mn.LengthSquared() > 0f)
            {
                var dot = Vector3.Dot(Vector3.Normalize(sn), Vector3.Normalize(mn));
                // A negative dot means the face turned over. A dot below cos 45° (about 0.707) but
                // not negative counts as steep, so each triangle lands in at most one count.
                if (dot < 0f)
                {
                    flipped++;
                }
                else if (dot < MathF.Cos(MathF.PI / 4f))
                {
                    steep++;
                }
            }

            // An edge shared by two triangles is seen twice, which leaves the min and max
            // unchanged.
            foreach (var (p, q) in new[] { (i0, i1), (i1, i2), (i2, i0) })
            {
                var before = Vector3.Distance(seed[p], seed[q]);
                // Zero-length seed edges are skipped so that the ratio never divides by zero.
                if (before <= 1e-6f)
                {
                    continue;
                }

                var ratio = Vector3.Distance(shaped[p], shaped[q]) / before;
                transMin = MathF.Min(transMin, ratio);
                transMax = MathF.Max(transMax, ratio);
                if (rings[p] <= bandLimit && rings[q] <= bandLimit)
                {
                    bandMin = MathF.Min(bandMin, ratio);
                    bandMax = MathF.Max(bandMax, ratio);
                }
            }
        }

        // The summary prints this angle with a degree sign, and the Result stores it as
        // FitRotationDegrees.
        var theta = fit.AxisAngle().Item1;

        // 鼻先が両目尻の中点よりどれだけ前に出ているか (mm)。
        float NoseHeight(Vector3[] points) =>
            Vector3.Dot(points[1] - (points[33] + points[263]) / 2f, forward) * 10f;

        // When MoveOval is off, the summary omits the outline movement, since the outline moves
        // only through the weighted Lerp.
        var summary =
            $"顔の形: 相似変換 倍率{fit.Scale:F1}・回転{theta:F1}°、外周の食い違い 中央値{Median(ovalDistances):F1}mm・最大{ovalDistances[^1]:F1}mm" +
            $"（固定{options.FixedRings}周・なじませ{options.BlendRings}周・奥行き{options.DepthScale * 100f:F0}%" +
            $"{(options.Target is { } depthTarget ? $"・{depthTarget.Source} {depthTarget.ActiveCount}点" : "")}）" +
            $"、動いた量 中央値{Median(pointMove):F1}mm・最大{pointMove[^1]:F1}mm、" +
            $"鼻先の高さ {NoseHeight(seed):F1}→{NoseHeight(shaped):F1}mm、裏返り{flipped}・45°超{steep}" +
            $"、辺の伸び {transMin:F2}〜{transMax:F2}倍（外周の帯 {bandMin:F2}〜{bandMax:F2}倍）";
        if (options.MoveOval)
        {
            var pv = ovalOffset.Select(d => d.Length() * 10f).OrderBy(v => v).ToArray();
            summary += $"、外周を動かした 中央値{Median(pv):F1}mm・最大{pv[^1]:F1}mm";
        }

        // Positions and Normals follow the seed vertex layout, while Target, SeedByLandmark and
        // OvalDisplacement are per landmark, the last in FaceOval order.
        return new Result(positions, normals, fit.Scale, theta,
            Median(ovalDistances), ovalDistances[^1], Median(pointMove), pointMove[^1],
            flipped, steep, transMin, transMax, bandMin, bandMax, maxRing, summary,
            target, seed, forward, ovalOffset);
    }

    /// <summary>
    /// 各ランドマークが外周（<see cref="FaceOval"/>）から何周内側にあるか。外周は 0、届かない点は int.MaxValue。
    /// </summary>
    public static int[] Rings(int[] indices)
    {
        var triangles = FaceMeshTopology.TriangleIndices;

        // The adjacency comes from triangle edges mapped to landmarks; HashSet drops the
        // duplicates from shared edges.
        var graph = Enumerable.Range(0, LandmarkCount).Select(_ => new HashSet<int>()).ToArray();
        for (var k = 0; k + 2 < indices.Length; k += 3)
        {
            var i0 = triangles[indices[k]];
            var i1 = triangles[indices[k + 1]];
            var i2 = triangles[indices[k + 2]];
            graph[i0].Add(i1);
            graph[i0].Add(i2);
            graph[i1].Add(i0);
            graph[i1].Add(i2);
            graph[i2].Add(i0);
            graph[i2].Add(i1);
        }

        // This is a breadth-first search seeded with every outline point at ring 0, so each ring
        // is the fewest edge hops to any outline point.
        var ring = Enumerable.Repeat(int.MaxValue, LandmarkCount).ToArray();
        var queue = new Queue<int>();
        foreach (var i in FaceOval)
        {
            ring[i] = 0;
            queue.Enqueue(i);
        }

        while (queue.TryDequeue(out var current))
        {
            foreach (var next in graph[current])
            {
                // Only unvisited points are set, so the first and shortest distance is kept and
                // each point is queued once.
                if (ring[next] == int.MaxValue)
                {
                    ring[next] = ring[current] + 1;
                    queue.Enqueue(next);
                }
            }
        }

        return ring;
    }

    /// <summary>外周からの周の数 → 目標へ送る重み（固定の周は 0、なじませの周で 1 へ）。</summary>
    public static float RingWeight(int ring, int fixedRings, int blendRings)
    {
        // With fixed 1 and blend 2: ring 0 gives 0, ring 1 gives smoothstep(1/3) ≈ 0.26, ring 2
        // gives smoothstep(2/3) ≈ 0.74, and ring 3 and beyond give 1.
        if (ring < fixedRings)
        {
            return 0f;
        }

        // The +1 in both terms makes the first blend ring start above 0 and the last ring past the
        // blend reach exactly 1.
        return SmoothStep((ring - fixedRings + 1) / (float)(blendRings + 1));
    }

    /// <summary>面積で重みを付けた頂点の法線。</summary>
    private static Vector3[] AreaWeightedNormals(Vector3[] points, int[] corners, int[] indices)
    {
        // A cross product's length is twice the triangle's area, so summing unnormalised cross
        // products weights each face by its area.
        var sums = new Vector3[points.Length];
        for (var k = 0; k + 2 < indices.Length; k += 3)
        {
            var c = corners[indices[k]];
            var d = corners[indices[k + 1]];
            var e = corners[indices[k + 2]];
            var n = Vector3.Cross(points[d] - points[c], points[e] - points[c]);
            sums[c] += n;
            sums[d] += n;
            sums[e] += n;
        }

        // Points touched by no triangle, or whose sums cancel, stay zero instead of becoming NaN.
        return sums.Select(s => s.LengthSquared() > 0f ? Vector3.Normalize(s) : s).ToArray();
    }

    /// <summary>
    /// The input must already be sorted and non-empty; for even lengths this takes the upper
    /// middle, index 18 of the 36 outline values.
    /// </summary>
    private static float Median(float[] sorted) => sorted[sorted.Length / 2];

    private static float SmoothStep(float x)
    {
        // Clamping makes values below 0 give 0 and values above 1 give 1; between them 3t² − 2t³
        // has zero slope at both ends.
        var t = Math.Clamp(x, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>合わせ方の設定。</summary>
    public sealed record Options(
        int FixedRings = 1,
        int BlendRings = 2,
        bool FitOnOval = false,
        float DepthScale = 0.9f,
        DepthTarget? Target = null,
        bool MoveOval = true);

    /// <summary>
    /// 深さを決める表。ランドマークごとに、深さのずれ = (a + b × 目の幅の比) × 目の幅、w は重み。
    /// </summary>
    public sealed record DepthTable(float[] A, float[] B, float[] W, float FeatureMean, string Source)
    {
        public const string AssetFileName = "face_depth_table.json";

        public static DepthTable Parse(string json)
        {
            // Landmarks missing from the file keep a, b and w at 0, so their weight is 0 and they
            // are not pulled toward the table depth.
            var root = JsonNode.Parse(json)!.AsObject();
            var a = new float[LandmarkCount];
            var b = new float[LandmarkCount];
            var w = new float[LandmarkCount];
            foreach (var node in root["landmarks"]!.AsArray())
            {
                var i = node!["index"]!.GetValue<int>();
                if (i is >= 0 and < LandmarkCount)
                {
                    a[i] = node["a"]!.GetValue<float>();
                    b[i] = node["b"]!.GetValue<float>();
                    w[i] = node["w"]!.GetValue<float>();
                }
            }

            // feature_mean is used only when the eye span is too small to divide by; source fills
            // the DepthTarget's label.
            return new DepthTable(a, b, w,
                root["feature_mean"]?.GetValue<float>() ?? 0.38f,
                root["source"]?.GetValue<string>() ?? "");
        }
    }

    /// <summary>
    /// 深さの手動補正。部位ごとに mm で動かす。mm は目尻の間の幅（<see cref="EyeSpanMm"/>）を基準に換算する。
    /// </summary>
    public sealed record DepthAdjust(
        float NoseTipMm = 0f, float NoseBridgeMm = 0f, float NoseSideMm = 0f,
        float ForeheadMm = 0f, float BrowMm = 0f, float CheekMm = 0f,
        float LipsMm = 0f, float ChinMm = 0f,
        float? FeatureOverride = default,
        float CheekHollowMm = 0f)
    {
        /// <summary>目尻の間（33–263）の幅を mm で見た値。</summary>
        public const float EyeSpanMm = 89.4f;

        /// <summary>頬のくぼみ。</summary>
        public static readonly int[] CheekHollow =
        [
            50, 280, 205, 425, 187, 411, 123, 352, 147, 376,
            213, 433, 192, 416, 207, 427, 216, 436, 206, 426,
        ];

        /// <summary>頬のくぼみの縁（半分だけ動かす）。</summary>
        public static readonly int[] CheekHollowRim =
        [
            101, 330, 118, 347, 36, 266, 203, 423, 214, 434, 210, 430,
            212, 432, 138, 367, 135, 364, 215, 435, 177, 401,
        ];

        /// <summary>鼻先。</summary>
        public static readonly int[] NoseTip =
        [
            1, 4, 5, 19, 94, 2, 45, 275, 44, 274, 51, 281,
            220, 440, 237, 457, 238, 458, 239, 459, 241, 461, 242, 462,
        ];

        /// <summary>小鼻。</summary>
        public static readonly int[] NoseSide =
        [
            20, 250, 60, 290, 75, 305, 59, 289, 99, 328, 97, 326, 98, 327, 64, 294, 129, 358,
            49, 279, 209, 331, 48, 278, 115, 344, 166, 392, 219, 439, 240, 460, 102, 331, 141, 370,
        ];

        /// <summary>鼻筋。</summary>
        public static readonly int[] NoseBridge =
        [
            6, 168, 197, 195, 122, 351, 196, 419, 3, 248, 236, 456,
            134, 363, 174, 399, 198, 420, 217, 437, 131, 360, 126, 355, 142, 371, 100, 329,
            47, 277, 114, 343, 188, 412, 245, 465, 128, 357, 232, 452, 233, 453,
        ];

        /// <summary>額。</summary>
        public static readonly int[] Forehead =
        [
            10, 151, 9, 8, 109, 338, 67, 297, 69, 299, 104, 333, 108, 337,
            103, 332, 68, 298, 66, 296, 107, 336, 55, 285, 54, 284, 21, 251, 162, 389,
        ];

        /// <summary>眉。</summary>
        public static readonly int[] Brow =
        [
            70, 63, 105, 66, 107, 46, 53, 52, 65, 55, 300, 293, 334, 296, 336, 276, 283, 282, 295, 285,
            71, 301, 68, 298, 104, 333, 69, 299,
        ];

        /// <summary>頬。</summary>
        public static readonly int[] Cheek =
        [
            50, 101, 118, 117, 123, 187, 205, 206, 207, 216, 147, 213, 192, 214, 177, 215, 138, 135, 203, 36,
            142, 100, 126, 209, 119, 120, 121, 47, 114, 128, 280, 330, 347, 346, 352, 411, 425, 426, 427, 436,
            376, 433, 416, 434, 401, 435, 367, 364, 423, 266, 371, 329, 355, 429, 348, 349, 350, 277, 343, 357,
            116, 345, 111, 340, 143, 372, 156, 383, 35, 265, 31, 261, 228, 448, 229, 449, 230, 450, 231, 451,
        ];

        /// <summary>唇。</summary>
        public static readonly int[] Lips =
        [
            0, 11, 12, 13, 14, 15, 16, 17, 37, 267, 39, 269, 40, 270, 61, 291, 78, 308, 80, 310,
            81, 311, 82, 312, 84, 314, 85, 315, 86, 316, 87, 317, 88, 318, 89, 319, 90, 320, 91, 321,
            95, 324, 96, 325, 146, 375, 178, 402, 181, 405, 183, 407, 184, 408, 185, 409, 191, 415, 57, 287,
            186, 410, 92, 322, 165, 391, 167, 393, 164, 393, 76, 306, 77, 307, 62, 292, 96, 325,
        ];

        /// <summary>顎。</summary>
        public static readonly int[] Chin =
        [
            152, 148, 377, 175, 199, 200, 18, 421, 201, 208, 428, 262, 32, 194, 418, 396, 171, 140, 369, 211,
            431, 210, 430, 169, 394, 176, 400, 149, 378, 106, 335, 182, 406, 83, 313, 43, 273, 202, 422, 204,
            424, 212, 432,
        ];

        /// <summary>
        /// A FeatureOverride value alone makes the record non-empty, even when every mm offset is
        /// 0.
        /// </summary>
        public bool IsEmpty =>
            NoseTipMm == 0f && NoseBridgeMm == 0f && NoseSideMm == 0f &&
            ForeheadMm == 0f && BrowMm == 0f && CheekMm == 0f &&
            LipsMm == 0f && ChinMm == 0f &&
            !FeatureOverride.HasValue &&
            CheekHollowMm == 0f;

        /// <summary>ランドマーク i を前後に動かす量 (mm)。</summary>
        public float OffsetMm(int i)
        {
            // The offsets of every region containing the index are added up, so a point in both
            // Forehead and Brow (66, for example) moves by ForeheadMm + BrowMm.
            var mm = 0f;
            if (Array.IndexOf(NoseTip, i) >= 0)
            {
                mm += NoseTipMm;
            }

            if (Array.IndexOf(NoseSide, i) >= 0)
            {
                mm += NoseSideMm;
            }

            if (Array.IndexOf(NoseBridge, i) >= 0)
            {
                mm += NoseBridgeMm;
            }

            if (Array.IndexOf(Forehead, i) >= 0)
            {
                mm += ForeheadMm;
            }

            if (Array.IndexOf(Brow, i) >= 0)
            {
                mm += BrowMm;
            }

            if (Array.IndexOf(Cheek, i) >= 0)
            {
                mm += CheekMm;
            }

            if (Array.IndexOf(Lips, i) >= 0)
            {
                mm += LipsMm;
            }

            if (Array.IndexOf(Chin, i) >= 0)
            {
                mm += ChinMm;
            }

            // The hollow takes priority over its rim through else-if, so a point gets either the
            // full or the half amount, never both: CheekHollowMm 2 moves rim points by 1.
            if (Array.IndexOf(CheekHollow, i) >= 0)
            {
                mm += CheekHollowMm;
            }
            else if (Array.IndexOf(CheekHollowRim, i) >= 0)
            {
                mm += CheekHollowMm * 0.5f;
            }

            return mm;
        }

        /// <summary>JSON から読む。補正が無ければ null。</summary>
        public static DepthAdjust? FromJson(JsonNode? node)
        {
            // Anything other than a JSON object gives null, and missing keys read as 0.
            if (node is not JsonObject o)
            {
                return null;
            }

            float F(string key) => o[key]?.GetValue<float>() ?? 0f;

            // A featureOverride of 0 or less is dropped, so it cannot make an otherwise empty
            // adjustment non-empty.
            var feature = o["featureOverride"]?.GetValue<float>();
            var adjust = new DepthAdjust(
                F("noseTipMm"), F("noseBridgeMm"), F("noseSideMm"),
                F("foreheadMm"), F("browMm"), F("cheekMm"),
                F("lipsMm"), F("chinMm"),
                feature is > 0f ? feature : null,
                F("cheekHollowMm"));
            // An all-zero adjustment returns null, so callers can treat no JSON and a neutral JSON
            // the same way.
            return adjust.IsEmpty ? null : adjust;
        }
    }

    /// <summary>ランドマークごとの深さの目標と重み。</summary>
    public sealed record DepthTarget(float[] Z, float[] Weight, string Source)
    {
        public const string FileName = "tripo_depth.json";

        /// <summary>重みが付いている点の数。</summary>
        public int ActiveCount => Weight.Count(w => w > 0f);

        /// <summary>深さの表（と手動補正）から目標を作る。</summary>
        public static DepthTarget FromTable(Vector3[] landmarks, DepthTable table, DepthAdjust? adjust = null)
        {
            // Only X and Y are used, so the eye span ignores the depth difference between the two
            // points.
            var eyeSpan = Vector2.Distance(
                new Vector2(landmarks[33].X, landmarks[33].Y), new Vector2(landmarks[263].X, landmarks[263].Y));
            // The feature is the 133–362 distance as a fraction of the eye span; for a span of
            // 1e-6 or less the table mean is used instead.
            var feature = eyeSpan > 1e-6f
                ? Vector2.Distance(
                    new Vector2(landmarks[133].X, landmarks[133].Y),
                    new Vector2(landmarks[362].X, landmarks[362].Y)) / eyeSpan
                : table.FeatureMean;
            if (adjust?.FeatureOverride is { } featureOverride && featureOverride > 0f)
            {
                feature = featureOverride;
            }

            var z = new float[LandmarkCount];
            var weight = new float[LandmarkCount];
            // This converts mm to landmark units by treating the measured eye span as 89.4 mm: a
            // span of 0.3 gives about 0.00336 per mm, so 2 mm moves z by about 0.0067.
            var mmScale = eyeSpan / DepthAdjust.EyeSpanMm;
            for (var i = 0; i < LandmarkCount; i++)
            {
                // The depth offset scales with the eye span, so the table works the same at any
                // image scale, and the manual mm offset is added on top.
                z[i] = landmarks[i].Z + (table.A[i] + table.B[i] * feature) * eyeSpan
                       + (adjust?.OffsetMm(i) ?? 0f) * mmScale;
                weight[i] = table.W[i];
                // A manual offset on a point the table leaves unweighted would otherwise have no
                // effect, so it is given full weight; outline points are never forced.
                if (adjust != null && adjust.OffsetMm(i) != 0f && weight[i] <= 0f && !FaceOval.Contains(i))
                {
                    weight[i] = 1f;
                }
            }

            return new DepthTarget(z, weight,
                $"補正表 f={feature:F3}{(adjust is { IsEmpty: false } ? "・手動" : "")}");
        }

        /// <summary>手動補正を重ねた目標を返す。補正が無ければそのまま。</summary>
        public DepthTarget WithAdjust(Vector3[] landmarks, DepthAdjust? adjust)
        {
            // Returning this unchanged means an empty adjustment adds no "・手動" suffix to the
            // source.
            if (adjust == null || adjust.IsEmpty)
            {
                return this;
            }

            var mmScale = Vector2.Distance(
                new Vector2(landmarks[33].X, landmarks[33].Y),
                new Vector2(landmarks[263].X, landmarks[263].Y)) / DepthAdjust.EyeSpanMm;
            // The arrays are copied so the original target keeps its values; calling this again on
            // the result adds the offsets a second time.
            var z = (float[])Z.Clone();
            var weight = (float[])Weight.Clone();
            for (var i = 0; i < LandmarkCount; i++)
            {
                var mm = adjust.OffsetMm(i);
                if (mm == 0f)
                {
                    continue;
                }

                // Weighted points keep their stored depth and add the offset. Unweighted interior
                // points restart from the raw landmark depth with full weight, and unweighted
                // outline points stay unchanged.
                if (weight[i] > 0f)
                {
                    z[i] += mm * mmScale;
                }
                else if (!FaceOval.Contains(i))
                {
                    z[i] = landmarks[i].Z + mm * mmScale;
                    weight[i] = 1f;
                }
            }

            return new DepthTarget(z, weight, Source + "・手動");
        }

        /// <summary>深さの JSON（index, z, w）を読む。読めなければ null。</summary>
        public static DepthTarget? TryLoad(string path)
        {
            // Every failure, whether a missing file, bad JSON, or a missing index, z or w key,
            // returns null rather than throwing.
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var list = JsonNode.Parse(File.ReadAllText(path))?.AsObject()?["landmarks"]?.AsArray();
                if (list == null)
                {
                    return null;
                }

                var z = new float[LandmarkCount];
                var weight = new float[LandmarkCount];
                foreach (var node in list)
                {
                    var i = node!["index"]!.GetValue<int>();
                    if (i is >= 0 and < LandmarkCount)
                    {
                        z[i] = node["z"]!.GetValue<float>();
                        // Weights are clamped to 0..1 so that Build's blend never overshoots the
                        // file's depth or moves away from it.
                        weight[i] = Math.Clamp(node["w"]!.GetValue<float>(), 0f, 1f);
                    }
                }

                return new DepthTarget(z, weight, "Tripo の面");
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>合わせた結果と、その検査の値。</summary>
    public sealed record Result(
        float[] Positions,
        float[] Normals,
        float FitScale,
        float FitRotationDegrees,
        float OvalMismatchMedianMm,
        float OvalMismatchMaxMm,
        float MovedMedianMm,
        float MovedMaxMm,
        int FlippedTriangles,
        int SteepTriangles,
        float EdgeRatioMin,
        float EdgeRatioMax,
        float BandEdgeRatioMin,
        float BandEdgeRatioMax,
        int MaxRing,
        string Summary,
        Vector3[] Target,
        Vector3[] SeedByLandmark,
        Vector3 Forward,
        Vector3[] OvalDisplacement);
}
