/*
 * Turns a welded body mesh into a garment shell. WeldedBody merges seed vertices that share an
 * exact position and drops collapsed triangles. ScalarField gives every welded vertex a value in
 * cm, where zero or more means inside. Build clips the welded triangles where that value crosses
 * zero and offsets the kept surface along the normals. When a stacked-thickness array is passed,
 * each kept vertex's offset adds the thickness already there, and Build writes the new totals back
 * so the next call lays its shell on top. The same WeldedBody and landmarks must be given to every
 * call, and the landmarks must contain every landmark the region names.
 */
namespace NorroRia.Appearance;

using System.Numerics;
using NorroRia.Pattern;

/// <summary>
/// 服を着た体の「殻」を、溶接後の体から直接作る。
/// 体の面のうち領域に入る三角形を取り、領域の境で切り、法線の向きへ厚みだけ押し出す。
/// 重ね着は頂点ごとの厚さを足して外へ積む。
/// </summary>
public static class BodyShellBuilder
{
    /// <summary>重み（0〜1）を距離（cm）へ直す係数。</summary>
    public const double WeightToCm = 10d;

    /// <summary>溶接：位置が同じ頂点を畳んだ体。重みと法線は代表の頂点から引く。</summary>
    public sealed class WeldedBody
    {
        /// <summary>
        /// Unique positions, kept in the order each first appears in the seed.
        /// </summary>
        public Vec3[] Positions { get; }
        /// <summary>素体の各頂点 → 溶接後の添字。</summary>
        public int[] WeldOf { get; }
        /// <summary>溶接後の各代表 → 素体の添字。</summary>
        public int[] Representative { get; }
        /// <summary>溶接後の三角形（潰れたものは除く）。</summary>
        public uint[] Indices { get; }
        /// <summary>溶接後の各頂点の法線。</summary>
        public Vec3[] Normals { get; }
        /// <summary>この体が乗る素体。</summary>
        public BodySeedSkin.Result Seed { get; }

        /// <summary>素体から溶接して作る。</summary>
        public WeldedBody(BodySeedSkin.Result seed)
        {
            Seed = seed;
            // The key is the exact coordinate triple with no tolerance, so only vertices with
            // identical coordinates merge.
            var map = new Dictionary<(double, double, double), int>(seed.VertexCount);
            WeldOf = new int[seed.VertexCount];
            var pos = new List<Vec3>();
            var rep = new List<int>();
            for (var i = 0; i < seed.VertexCount; i++)
            {
                var p = seed.Vertices[i];
                // The first seed vertex at a position becomes its representative, and later
                // duplicates point to the same welded index.
                if (!map.TryGetValue((p.X, p.Y, p.Z), out var at)) { at = pos.Count; map[(p.X, p.Y, p.Z)] = at; pos.Add(p); rep.Add(i); }
                WeldOf[i] = at;
            }
            Positions = pos.ToArray();
            Representative = rep.ToArray();
            var tris = new List<uint>(seed.Indices.Length);
            // The k + 2 bound skips a trailing partial triangle.
            for (var k = 0; k + 2 < seed.Indices.Length; k += 3)
            {
                var a = WeldOf[seed.Indices[k]]; var b = WeldOf[seed.Indices[k + 1]]; var c = WeldOf[seed.Indices[k + 2]];
                // A triangle with two corners welded together has no area, so it is dropped rather
                // than carried into normals and clipping.
                if (a == b || b == c || c == a) continue;
                tris.Add((uint)a); tris.Add((uint)b); tris.Add((uint)c);
            }
            Indices = tris.ToArray();
            // Normals come from the welded triangles, so vertices on either side of a seam share
            // one normal.
            Normals = GarmentPenetrationMeter.VertexNormals(Positions, Indices);
        }
    }

    /// <summary>
    /// 着た体の表面の一部 ―― 領域で切り、厚みだけ外へ押し出したもの。
    /// </summary>
    /// <param name="RestCm">基面を法線の向きへ厚みだけ押し出した位置。</param>
    /// <param name="BaseCm">殻の基面（体の面の上）。</param>
    /// <param name="Normals">単位法線。</param>
    /// <param name="BodyVertexOfShell">殻の各頂点が重みを引く素体の頂点。</param>
    /// <param name="InRegion">素体の各頂点が領域の内側か。</param>
    /// <param name="CoveredTriangle">素体の各三角形が殻に覆われ、縁から離れているか。</param>
    public sealed record Shell(
        string ItemId, Vec3[] RestCm, Vec3[] BaseCm, Vec3[] Normals, uint[] Indices,
        int[] BoneIndices, float[] BoneWeights,
        int[] BodyVertexOfShell, bool[] InRegion, bool[] CoveredTriangle,
        int BoundaryLoops, double[] BoundaryLoopHeightsCm, int CutVertices, string Note,
        float[]? Uv = null, ShellMaterial? Material = null,
        double LiftCm = 0, bool ClosedSurface = false, double HeelTiltDeg = 0, bool HideUnderCloth = false)
    {
        /// <summary>三角形の並び。殻の下を外すと、写しの後で入れ替える。</summary>
        public uint[] Indices { get; set; } = Indices;
        /// <summary>作り方の報告。写しの後で書き足す。</summary>
        public string Note { get; set; } = Note;
        /// <summary>頂点ごとの UV。写しの後で入れ替える。</summary>
        public float[]? Uv { get; set; } = Uv;
        /// <summary>殻の材質。写しの後で品物の材質に替える。</summary>
        public ShellMaterial? Material { get; set; } = Material;

        /// <summary>頂点の数。境で切った頂点も数える。</summary>
        public int VertexCount => RestCm.Length;

        /// <summary>三角形の数。</summary>
        public int TriangleCount => Indices.Length / 3;

        /// <summary>覆う体の三角形の数。</summary>
        public int CoveredCount => CoveredTriangle.Count(c => c);

        /// <summary>RestCm を xyz の並んだ実数配列にする。</summary>
        public float[] RestXyz()
        {
            // Narrows each coordinate from double to float in x, y, z order, three floats per
            // vertex.
            var xyz = new float[RestCm.Length * 3];
            for (var i = 0; i < RestCm.Length; i++)
            {
                xyz[i * 3] = (float)RestCm[i].X;
                xyz[i * 3 + 1] = (float)RestCm[i].Y;
                xyz[i * 3 + 2] = (float)RestCm[i].Z;
            }
            return xyz;
        }
    }

    /// <summary>高さと骨の重みで、頂点ごとに領域の値（cm）を出す。0 以上が内側。</summary>
    /// <param name="landmarks">目印の名前 → 位置。上下の線の高さはここから引く。</param>
    public static double[] ScalarField(WeldedBody body, ShellRegion region, IReadOnlyDictionary<string, Vec3> landmarks, out string note)
    {
        // The result is the minimum over every active constraint, so one failing test puts a
        // vertex outside, and the magnitude gives how far in or out it is in cm.
        var s = body.Seed;
        // The infinities are placeholders; each bound is read only when its region line exists.
        var below = double.PositiveInfinity;
        var above = double.NegativeInfinity;
        // 上下の線は前後（z）に傾けられる。
        var tiltL = 0.0; var tiltU = 0.0; double atZL = 0, atZU = 0;
        var notes = new List<string>();
        if (region.Below is { } lo)
        {
            // A missing landmark throws instead of being skipped, so a misspelled name cannot
            // silently widen the region.
            if (!landmarks.TryGetValue(lo.Landmark, out var p)) throw new KeyNotFoundException($"目印「{lo.Landmark}」が無い");
            // Example: landmark y 100, offset -5 and tilt 0.2 at landmark z 10; a vertex at z 20
            // meets the line at y 97, and at y 95 it scores 2.
            below = p.Y + lo.OffsetCm; tiltL = lo.TiltZ; atZL = p.Z;
            notes.Add($"上限 {lo.Landmark}{(lo.OffsetCm >= 0 ? "+" : "")}{lo.OffsetCm:0.#}cm＝y {below:F1}{(lo.TiltZ != 0 ? $"（前後の傾き {lo.TiltZ:0.##}）" : "")}");
        }
        if (region.Above is { } hi)
        {
            if (!landmarks.TryGetValue(hi.Landmark, out var p)) throw new KeyNotFoundException($"目印「{hi.Landmark}」が無い");
            above = p.Y + hi.OffsetCm; tiltU = hi.TiltZ; atZU = p.Z;
            notes.Add($"下限 {hi.Landmark}{(hi.OffsetCm >= 0 ? "+" : "")}{hi.OffsetCm:0.#}cm＝y {above:F1}{(hi.TiltZ != 0 ? $"（前後の傾き {hi.TiltZ:0.##}）" : "")}");
        }
        var incl = Subtrees(s, region.IncludeBones, notes, "含める");
        var excl = Subtrees(s, region.ExcludeBones, notes, "除く");
        FootFrame[]? frames = null;
        var fo = region.FootOpening;
        if (fo != null)
        {
            // Foot frames are built only when the region has a foot opening.
            frames = FootFrame.Build(body, landmarks);
            notes.Add($"開口 節 {fo.Knots.Length}（{string.Join(" ", fo.Knots.Select(k => $"{k.Item1:0.##}:{k.Item2:0.##}"))}×足首 {string.Join("/", frames.Select(f => f.AnkleCm.ToString("F1")))}cm）");
        }
        var score = new double[body.Positions.Length];
        var nOut = 0; var nInc = 0; var nEx = 0; var nIn = 0;
        for (var i = 0; i < score.Length; i++)
        {
            var p = body.Positions[i];
            // Each Take keeps the smallest value seen, and worst records which kind of constraint
            // produced it, for the tally below.
            var v = double.PositiveInfinity; var worst = "";
            void Take(double x, string what) { if (x < v) { v = x; worst = what; } }
            if (region.Below is { }) Take(below + tiltL * (p.Z - atZL) - p.Y, "h");
            if (region.Above is { }) Take(p.Y - (above + tiltU * (p.Z - atZU)), "h");
            // The cut height is the nearest frame's ankle height scaled by the opening's ratio at
            // this vertex's TNorm; a vertex lower than that height scores positive.
            if (frames != null) { var f = FootFrame.Nearest(frames, p); Take(f.AnkleCm * region.FootOpening!.HeightRatioAt(f.TNorm(p)) - p.Y, "h"); }
            // Bone data is read from the representative seed vertex, which has four weight slots
            // per vertex.
            var k = body.Representative[i];
            var wi = 0f; var we = 0f;
            for (var j = 0; j < 4; j++)
            {
                var w = s.BoneWeights[k * 4 + j]; if (w <= 0) continue;
                var b = s.BoneIndices[k * 4 + j];
                // A bone in both sets adds to both sums.
                if (incl.Contains(b)) wi += w; if (excl.Contains(b)) we += w;
            }
            // Example: MinWeight 0.5 and included weight 0.8 give 3 cm inside; 0.2 gives 3 cm
            // outside.
            if (region.IncludeBones.Length > 0) Take((wi - region.MinWeight) * WeightToCm, "i");
            // Excluded bones work in reverse: the vertex stays inside only while their combined
            // weight is at or below MinWeight.
            if (region.ExcludeBones.Length > 0) Take((region.MinWeight - we) * WeightToCm, "e");
            // With no constraint at all, every vertex gets 1, so the whole body is inside.
            if (double.IsPositiveInfinity(v)) v = 1;
            score[i] = v;
            // Outside vertices are counted under whichever constraint gave the minimum.
            if (v >= 0) nIn++; else if (worst == "h") nOut++; else if (worst == "i") nInc++; else nEx++;
        }
        note = $"範囲 {nIn}/{score.Length} 点（{string.Join("・", notes)}／高さで外 {nOut}・含める骨の重み不足 {nInc}・除く骨 {nEx}）";
        return score;
    }

    /// <summary>各点が領域の内側か。</summary>
    public static bool[] EvaluateRegion(WeldedBody body, ShellRegion region, IReadOnlyDictionary<string, Vec3> landmarks, out string note)
        => ScalarField(body, region, landmarks, out note).Select(v => v >= 0).ToArray();

    /// <summary>骨の根から先の骨</summary>
    private static HashSet<int> Subtrees(BodySeedSkin.Result seed, string[] roots, List<string> notes, string label)
    {
        // Unions the subtrees of all roots; a root with an empty subtree is reported in the note
        // rather than treated as an error.
        var set = new HashSet<int>();
        var missing = new List<string>();
        foreach (var r in roots)
        {
            var t = seed.Subtree(r);
            if (t.Count == 0) missing.Add(r);
            set.UnionWith(t);
        }
        if (roots.Length > 0) notes.Add($"{label}骨 {roots.Length} 本→{set.Count} 本{(missing.Count > 0 ? "（無い: " + string.Join(",", missing) + "）" : "")}");
        return set;
    }

    /// <summary>殻を作る：三角形を頂点の符号の組ごとに切る。</summary>
    /// <param name="stackedCm">頂点ごとに、既に敷いた殻の厚さ（cm）。<c>null</c> はなし。
    /// 殻に入った頂点は、この殻の厚みを足した値に書き換える。</param>
    public static Shell Build(string itemId, WeldedBody body, ShellSpec spec, IReadOnlyDictionary<string, Vec3> landmarks, double[]? stackedCm = null)
    {
        var s = ScalarField(body, spec.Region, landmarks, out var note);
        var seed = body.Seed;
        var n = body.Positions.Length;
        // The array is indexed by welded vertex, so any other length is rejected before it is read
        // or written.
        if (stackedCm != null && stackedCm.Length != n) throw new ArgumentException("stackedCm の長さが溶接後の頂点数と合わない");
        // Converts millimetres to cm, e.g. 2 mm becomes 0.2 cm.
        var thickness = spec.ThicknessMm / 10d;

        // 辺で切った点は辺ごとに一つだけ作り、隣の三角形と共有する。
        var shellOf = new int[n]; Array.Fill(shellOf, -1);
        var basePos = new List<Vec3>();
        var normals = new List<Vec3>();
        var offsets = new List<double>();
        var boneIdx = new List<int>();
        var boneW = new List<float>();
        var bodyVertex = new List<int>();
        var cutOf = new Dictionary<(int, int), int>();
        var cutCount = 0;
        var tris = new List<uint>();

        // Adds a welded vertex to the shell at most once, copying its position, its normal, its
        // offset and the four bone slots of its representative.
        int Keep(int w)
        {
            if (shellOf[w] >= 0) return shellOf[w];
            shellOf[w] = basePos.Count;
            basePos.Add(body.Positions[w]);
            normals.Add(body.Normals[w]);
            offsets.Add(thickness + (stackedCm?[w] ?? 0));   // 厚みに重ね着を足す
            var rep = body.Representative[w];
            for (var j = 0; j < 4; j++)
            {
                boneIdx.Add(seed.BoneIndices[rep * 4 + j]);
                boneW.Add(seed.BoneWeights[rep * 4 + j]);
            }
            bodyVertex.Add(rep);
            return shellOf[w];
        }
        // The key orders the edge's ends, so both triangles that share the edge get the same point
        // and the same t.
        int CutAt(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (cutOf.TryGetValue(key, out var at)) return at;
            var sa = s[key.Item1]; var sb = s[key.Item2];
            // Example: sa 2 and sb -6 give t 0.25, a quarter of the way from the lower-indexed
            // end. Callers pass only edges whose ends lie on opposite sides, so the divisor is
            // nonzero.
            var t = Math.Clamp(sa / (sa - sb), 0.0, 1.0);
            var at2 = basePos.Count;
            var pa = body.Positions[key.Item1]; var pb = body.Positions[key.Item2];
            basePos.Add(new Vec3(pa.X + (pb.X - pa.X) * t, pa.Y + (pb.Y - pa.Y) * t, pa.Z + (pb.Z - pa.Z) * t));
            var na = body.Normals[key.Item1]; var nb = body.Normals[key.Item2];
            // Interpolated normals shrink between diverging ends, so the result is renormalized.
            normals.Add(new Vec3(na.X + (nb.X - na.X) * t, na.Y + (nb.Y - na.Y) * t, na.Z + (nb.Z - na.Z) * t).Normalized());
            var da = thickness + (stackedCm?[key.Item1] ?? 0);
            var db = thickness + (stackedCm?[key.Item2] ?? 0);
            // Stacked thickness is blended by the same t, so the offset surface meets the uncut
            // vertices smoothly.
            offsets.Add(da + (db - da) * t);
            // 骨の重みは両端を t で混ぜ、大きい順に4本を残して和が1になるよう正す。
            var mix = new Dictionary<int, float>(8);
            var ra = body.Representative[key.Item1]; var rb = body.Representative[key.Item2];
            for (var j = 0; j < 4; j++)
            {
                var wa = seed.BoneWeights[ra * 4 + j] * (float)(1 - t);
                var wb = seed.BoneWeights[rb * 4 + j] * (float)t;
                if (wa > 0) mix[seed.BoneIndices[ra * 4 + j]] = mix.GetValueOrDefault(seed.BoneIndices[ra * 4 + j]) + wa;
                if (wb > 0) mix[seed.BoneIndices[rb * 4 + j]] = mix.GetValueOrDefault(seed.BoneIndices[rb * 4 + j]) + wb;
            }
            var top = mix.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            var sum = top.Sum(kv => kv.Value);
            for (var j = 0; j < 4; j++)
            {
                boneIdx.Add(j < top.Length ? top[j].Key : 0);
                // Empty slots get bone 0 with weight 0; if every weight is zero, all four slots
                // stay zero.
                boneW.Add(j < top.Length && sum > 0 ? top[j].Value / sum : 0);
            }
            // A cut vertex takes its body vertex from the nearer end of the edge.
            bodyVertex.Add(t < 0.5 ? ra : rb);
            cutOf[key] = at2;
            cutCount++;
            return at2;
        }

        void Tri(int a, int b, int c) { tris.Add((uint)a); tris.Add((uint)b); tris.Add((uint)c); }
        for (var k = 0; k + 2 < body.Indices.Length; k += 3)
        {
            var t3 = new[] { (int)body.Indices[k], (int)body.Indices[k + 1], (int)body.Indices[k + 2] };
            // A vertex counts as inside when its value is zero or more, the same test ScalarField
            // uses.
            var inv = new[] { s[t3[0]] >= 0, s[t3[1]] >= 0, s[t3[2]] >= 0 };
            var c = inv.Count(x => x);
            if (c == 0) continue;
            // Fully inside triangles are kept whole, and Keep shares their corners with
            // neighbouring triangles.
            if (c == 3) { Tri(Keep(t3[0]), Keep(t3[1]), Keep(t3[2])); continue; }
            // 内側が一点なら、その点と切った二点の一枚。内側が二点なら、四角を二枚に切る。
            var odd = c == 1 ? Array.IndexOf(inv, true) : (Array.IndexOf(inv, false) + 1) % 3;
            var th = t3[odd]; var tb = t3[(odd + 1) % 3]; var tb2 = t3[(odd + 2) % 3];
            if (c == 1)
                Tri(Keep(th), CutAt(th, tb), CutAt(th, tb2));
            else
            {
                // The clipped quad th, tb, cut(tb,tb2), cut(th,tb2) is split along bp–ca.
                var bp = Keep(th); var cp = Keep(tb); var ca = CutAt(tb, tb2); var ab = CutAt(th, tb2);
                Tri(bp, cp, ca); Tri(bp, ca, ab);
            }
        }

        // 表の面＝基面を法線の向きへ厚みだけ押し出した面。
        var restN = new Vec3[basePos.Count];
        // Each shell vertex moves out along its unit normal by its own offset, including cut
        // vertices.
        for (var i = 0; i < basePos.Count; i++)
        {
            var nrm = normals[i];
            var off = offsets[i];
            restN[i] = new Vec3(basePos[i].X + nrm.X * off, basePos[i].Y + nrm.Y * off, basePos[i].Z + nrm.Z * off);
        }
        // 次に敷く殻のため、殻に入った頂点の厚さを書き戻す。
        if (stackedCm != null)
            for (var i = 0; i < n; i++)
                if (shellOf[i] >= 0) stackedCm[i] = offsets[shellOf[i]];

        // 辺ごとに、それを持つ三角形の数を数える。
        var edgeFaces = new Dictionary<(int, int), int>();
        // Edges are keyed with the smaller index first, so the two triangles sharing an edge count
        // toward the same entry.
        for (var k = 0; k + 2 < tris.Count; k += 3)
            for (var j = 0; j < 3; j++)
            {
                var a = (int)tris[k + j]; var b = (int)tris[k + (j + 1) % 3];
                var edge = a < b ? (a, b) : (b, a);
                edgeFaces[edge] = edgeFaces.GetValueOrDefault(edge) + 1;
            }

        // 縁の輪：一枚の三角形にだけ属する辺を繋いで輪にまとめ、輪ごとの平均の高さを出す。
        var boundaryVertex = new bool[basePos.Count];
        // Union-find over shell vertices; Root halves the path as it walks, to keep later lookups
        // short.
        var parent = Enumerable.Range(0, basePos.Count).ToArray();
        int Root(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        foreach (var ((a, b), faces) in edgeFaces)
            if (faces == 1) { boundaryVertex[a] = boundaryVertex[b] = true; var ra = Root(a); var rb = Root(b); if (ra != rb) parent[ra] = rb; }
        // Each loop's height is the mean y of its offset positions, listed highest first.
        var loopHeights = Enumerable.Range(0, basePos.Count).Where(i => boundaryVertex[i])
            .GroupBy(Root).Select(g => g.Average(i => restN[i].Y)).OrderByDescending(y => y).ToArray();

        // 素体の各頂点が領域の内側か。
        var inRegion = new bool[seed.VertexCount];
        // Seed vertices inherit the value of their welded vertex, so duplicates at a seam agree.
        for (var i = 0; i < seed.VertexCount; i++) inRegion[i] = s[body.WeldOf[i]] >= 0;

        // 縁の近くの点：殻の縁の点から EdgeMarginCm 以内にある領域内の頂点。
        var on = Enumerable.Range(0, basePos.Count).Where(i => boundaryVertex[i]).Select(i => basePos[i]).ToArray();
        // Squared distances are compared so no square root is needed.
        var margin2 = spec.EdgeMarginCm * spec.EdgeMarginCm;
        var near = new bool[n];
        // This checks every inside vertex against every rim point, so its cost grows with both
        // counts; with no rim, nothing is marked near.
        if (on.Length > 0)
            for (var i = 0; i < n; i++) { if (s[i] < 0) continue; var p = body.Positions[i]; foreach (var q in on) { var d = (p - q); if (d.Dot(d) < margin2) { near[i] = true; break; } } }

        // 覆う体の三角形：三頂点とも領域内で、縁から離れているもの。
        var consideredTriangles = seed.Indices.Length / 3;
        var light = new bool[consideredTriangles];
        for (var k = 0; k < consideredTriangles; k++)
        {
            var i = body.WeldOf[seed.Indices[k * 3]]; var j = body.WeldOf[seed.Indices[k * 3 + 1]]; var l = body.WeldOf[seed.Indices[k * 3 + 2]];
            light[k] = s[i] >= 0 && s[j] >= 0 && s[l] >= 0 && !near[i] && !near[j] && !near[l];
        }

        // The note ends with the region note from ScalarField, so one string explains both the
        // clipping and the region counts.
        var shellNote = $"{itemId}: 殻 頂点 {basePos.Count}（境で切った {cutCount}）・三角形 {tris.Count / 3}・厚み {spec.ThicknessMm:0.#}mm・縁の輪 {loopHeights.Length}{(loopHeights.Length == 0 ? "" : "（高さ " + string.Join("/", loopHeights.Select(y => y.ToString("F1"))) + "cm）")}・覆う体の三角形 {light.Count(c => c)}/{consideredTriangles}（縁から {spec.EdgeMarginCm:0.#}cm）・不透明度 {spec.Material.Opacity:F2}→肌を{(spec.HidesSkin ? "隠す" : "描く")}／{note}";
        return new Shell(itemId, restN, basePos.ToArray(), normals.ToArray(), tris.ToArray(),
            boneIdx.ToArray(), boneW.ToArray(), bodyVertex.ToArray(), inRegion, light, loopHeights.Length, loopHeights, cutCount, shellNote,
            Uv: null, Material: null, LiftCm: 0, HeelTiltDeg: 0, HideUnderCloth: false);
    }
}
