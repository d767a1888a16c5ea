/*
 * Computes the push: head triangles are picked from the body skin by bone weight, joined with face
 * triangles, given outward normals, flagged at open edges and put in a 2-unit grid. Each wig and
 * bangs vertex is mapped to head space and measured against that surface; vertices in the gap band
 * become push sources, thinned to one per 0.25-unit cell. Every vertex then takes the strongest
 * source reach, which falls off by Slope per unit of distance, along that source's normal, and the
 * offset is mapped back to GLB space. Result holds one position array per part, null where nothing
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using NorroRia.Appearance;
using NorroRia.Pattern;
using NorroRia.Utilities;

namespace NorroRia.Rbfx;

internal static partial class WigHeadPush
{
    /// <summary>カツラの頂点のうち頭の面に近いもの・めり込んだものを、面の外向きに隙間まで押し出す。</summary>
    /// <param name="main">カツラの GLB。</param>
    /// <param name="bangs">前髪の GLB（無ければ null）。</param>
    /// <param name="body">ボディの素地。頭だけを相手にする。</param>
    /// <param name="faceCorners">顔の面の三角形の頂点（3 つずつ）。</param>
    /// <param name="headRest">Head の静止姿勢の変換。</param>
    public static Result Compute(GlbMesh.Document main, GlbMesh.Document? bangs, BodySeedSkin.Result body, Vector3[]? faceCorners, Matrix4x4 headRest, float scale, float gapCm)
    {
        string Box(Vector3 lo, Vector3 hi)
        {
            string L(float v) => v.ToString("0.0");
            return $"x {L(lo.X)}〜{L(hi.X)} y {L(lo.Y)}〜{L(hi.Y)} z {L(lo.Z)}〜{L(hi.Z)}";
        }

        var a = default(HeadSurface);
        a.scale = scale;
        a.headRest = headRest;
        var sw = Stopwatch.StartNew();
        a.tris = [];
        var tris = HeadTriangles(body);
        // Fewer than 100 head triangles returns Moved false with no positions, which is also what
        // happens when the body has no Head bone.
        if (tris.Count < 100)
        {
            return new Result([], null, $"頭の三角形が {tris.Count} しか無いので押さない", false);
        }
        // The centroid averages only each triangle's first corner and serves only as the reference
        // point for AddOriented.
        a.centroid = Vector3.Zero;
        foreach (var (A, _, _) in tris)
        {
            a.centroid += A;
        }
        a.centroid *= 1f / tris.Count;
        // 顔の面も同じ外向き判定で足す
        var face = new List<(Vector3, Vector3, Vector3)>();
        if (faceCorners is not null)
        {
            // Trailing corners that do not make a full triangle are ignored.
            for (int t = 0; t + 2 < faceCorners.Length; t += 3)
            {
                face.Add((faceCorners[t], faceCorners[t + 1], faceCorners[t + 2]));
            }
        }
        // Head and face are oriented separately against the same head centroid, so flipping one
        // never flips the other.
        var flippedHead = AddOriented(tris, ref a);
        bool flippedFace = AddOriented(face, ref a);
        string flipNote = (flippedHead ? "・体の巻き方向を裏返した" : "") + (flippedFace ? "・顔の巻き方向を裏返した" : "");
        // Edges are counted over head and face together, so an edge shared by a head triangle and
        // a face triangle is not open.
        var edge = new Dictionary<((long, long, long), (long, long, long)), int>();
        foreach (var t in a.tris)
        {
            foreach (var e in new[] { EdgeKey(t.A, t.B), EdgeKey(t.B, t.C), EdgeKey(t.C, t.A) })
            {
                edge[e] = edge.TryGetValue(e, out var c) ? c + 1 : 1;
            }
        }
        // 1 つの三角形にしか属さない辺を開いた辺とする
        a.openEdge = new bool[a.tris.Count * 3];
        int seamEdge = 0;
        for (int i = 0; i < a.tris.Count; i++)
        {
            var (A, B, C, _) = a.tris[i];
            a.openEdge[i * 3] = edge[EdgeKey(A, B)] == 1;
            a.openEdge[i * 3 + 1] = edge[EdgeKey(B, C)] == 1;
            a.openEdge[i * 3 + 2] = edge[EdgeKey(C, A)] == 1;
            seamEdge += (a.openEdge[i * 3] ? 1 : 0) + (a.openEdge[i * 3 + 1] ? 1 : 0) + (a.openEdge[i * 3 + 2] ? 1 : 0);
        }
        a.grid = [];
        for (int i = 0; i < a.tris.Count; i++)
        {
            var (A, B, C, _) = a.tris[i];
            var lo = Vector3.Min(A, Vector3.Min(B, C));
            var hi = Vector3.Max(A, Vector3.Max(B, C));
            // Each triangle is listed in every 2-unit cell its bounding box touches, matching the
            // cell size Nearest searches.
            const float gridSize = 2;
            var (x0, y0, z0) = Cell(lo, gridSize);
            var (x1, y1, z1) = Cell(hi, gridSize);
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!a.grid.TryGetValue((x, y, z), out var cand))
                        {
                            a.grid[(x, y, z)] = cand = [];
                        }
                        cand.Add(i);
                    }
                }
            }
        }
        // ToGlb needs the inverse to map offsets back; a singular Head rest matrix stops here with
        // Moved false.
        if (!Matrix4x4.Invert(a.headRest, out a.inv))
        {
            return new Result([], null, "Head の静止の変換が逆にならないので押さない", false);
        }
        // Main comes before bangs, and result, the later loop and pushed[0]/pushed[1] all rely on
        // that order.
        var targets = bangs is null ? new[] { main } : new[] { main, bangs };
        var result = new List<Vector3[]>();
        var gappy = new List<(Vector3 v, float sd, Vector3 n)>();
        int gappyN = 0;
        int gappyIn = 0;
        int total = 0;
        a.onRim = 0;
        float worstInside = 0;
        foreach (var d in targets)
        {
            foreach (var part in d.Parts)
            {
                var v = new Vector3[part.VertexCount];
                for (int i = 0; i < v.Length; i++)
                {
                    // result keeps head-space copies; the GLB-space originals stay in
                    // part.Positions.
                    v[i] = ToHead(part.Positions[i], ref a);
                    total++;
                    // Vertices with no triangle in range, or whose nearest point is on an open
                    // edge, are neither counted inside nor used as sources.
                    if (Nearest(v[i], out var sd, out var n, ref a))
                    {
                        if (sd < 0)
                        {
                            gappyIn++;
                            worstInside = MathF.Min(worstInside, sd);
                        }
                        // Only the band from 2 units deep up to the gap becomes a source, with
                        // push gap minus sd: gap 0.1 and sd -0.5 give 0.6, while sd -2.5 still
                        // counts toward gappyIn but is not pushed.
                        if (sd < gapCm && sd > -DeepestCm)
                        {
                            gappy.Add((v[i], gapCm - sd, n));
                        }
                    }
                }
                result.Add(v);
            }
        }
        var dump = Environment.GetEnvironmentVariable("EVSALIA_WIG_PUSH_DUMP");
        // When EVSALIA_WIG_PUSH_DUMP names a folder, head triangles (T lines) and head-space wig
        // vertices per part (W lines) are written there; any failure is ignored.
        if (!string.IsNullOrEmpty(dump))
        {
            try
            {
                Directory.CreateDirectory(dump);
                var sb = new System.Text.StringBuilder();
                foreach (var t in a.tris)
                {
                    sb.AppendLine(System.FormattableString.Invariant($"T {t.A.X} {t.A.Y} {t.A.Z} {t.B.X} {t.B.Y} {t.B.Z} {t.C.X} {t.C.Y} {t.C.Z}"));
                }
                for (int i = 0; i < result.Count; i++)
                {
                    foreach (var v in result[i])
                    {
                        sb.AppendLine(System.FormattableString.Invariant($"W{i} {v.X} {v.Y} {v.Z}"));
                    }
                }
                File.WriteAllText(Path.Combine(dump, $"wigpush_{total}.txt"), sb.ToString());
            }
            catch { }
        }
        var headLo = new Vector3(float.MaxValue);
        var headHi = new Vector3(float.MinValue);
        foreach (var (A, B, C, _) in a.tris)
        {
            headLo = Vector3.Min(headLo, Vector3.Min(A, Vector3.Min(B, C)));
            headHi = Vector3.Max(headHi, Vector3.Max(A, Vector3.Max(B, C)));
        }
        var wigLo = new Vector3(float.MaxValue);
        var wigHi = new Vector3(float.MinValue);
        foreach (var v in result)
        {
            foreach (var p in v)
            {
                wigLo = Vector3.Min(wigLo, p);
                wigHi = Vector3.Max(wigHi, p);
            }
        }
        var box = "／頭の範囲 " + Box(headLo, headHi) + "／カツラの範囲 " + Box(wigLo, wigHi);
        // No source in the band means nothing to move; the note still reports counts and bounds.
        if (gappy.Count == 0)
        {
            return new Result([], null, $"カツラの頂点 {total}・頭の内側 0・押す所なし（頭の三角形 {a.tris.Count}{flipNote}・縁で最近点を取って外した頂点 {a.onRim}（開いた辺 {seamEdge}）・{sw.ElapsedMilliseconds}ms）" + box, false);
        }
        // 押し元を格子 1 つに 1 点へ寄せる（押す量の大きい方を残す）
        var firstInCell = new Dictionary<(int, int, int), int>();
        {
            // Each 0.25-unit cell keeps the source with the largest push, with that source's own
            // position and normal: sources of 0.6 and 0.4 in one cell leave only the 0.6 one.
            const float snapGrid = 0.25f;
            var snapped = new List<(Vector3 v, float sd, Vector3 n)>();
            foreach (var (v, sd, n) in gappy)
            {
                var kk = Cell(v, snapGrid);
                if (firstInCell.TryGetValue(kk, out var ei))
                {
                    if (sd > snapped[ei].sd)
                    {
                        snapped[ei] = (v, sd, n);
                    }
                }
                else
                {
                    firstInCell[kk] = snapped.Count;
                    snapped.Add((v, sd, n));
                }
            }
            gappyN = gappy.Count;
            gappy = snapped;
        }
        float dist = 0;
        foreach (var (_, sd2, _) in gappy)
        {
            dist = MathF.Max(dist, sd2);
        }
        // 押しが届く最大の離れ。格子の大きさにも使う
        const float minCap = 0.25f;
        // A source with push s reaches zero at distance s / Slope, so with largest push 0.6 and
        // Slope 0.2 nothing moves beyond 3 units; using that as the cell size puts every source
        // that can reach a vertex inside the 3x3x3 block around it. The 0.25 floor keeps cells
        // from shrinking toward zero.
        float outer = MathF.Max(dist / Slope, minCap);
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int t = 0; t < gappy.Count; t++)
        {
            var (gx, gy, gz) = Cell(gappy[t].v, outer);
            if (!grid.TryGetValue((gx, gy, gz), out var lst))
            {
                grid[(gx, gy, gz)] = lst = [];
            }
            lst.Add(t);
        }
        int moved = 0;
        float maxMove = 0;
        var pushed = new List<List<Vector3[]?>>();
        int partIndex = 0;
        foreach (var d in targets)
        {
            var docPositions = new List<Vector3[]?>();
            foreach (var part in d.Parts)
            {
                var cur = result[partIndex++];
                // Offsets are added to the original GLB positions, not to the head-space copy in
                // cur.
                var outPos = (Vector3[])part.Positions.Clone();
                bool any = false;
                for (int i = 0; i < cur.Length; i++)
                {
                    var (gx, gy, gz) = Cell(cur[i], outer);
                    // best starts at 0, so a vertex moves only when some source reaches it with a
                    // positive amount.
                    float best = 0f;
                    Vector3 dirN = Vector3.Zero;
                    for (int x = gx - 1; x <= gx + 1; x++)
                    {
                        for (int y = gy - 1; y <= gy + 1; y++)
                        {
                            for (int z = gz - 1; z <= gz + 1; z++)
                            {
                                if (grid.TryGetValue((x, y, z), out var cand))
                                {
                                    foreach (int ti in cand)
                                    {
                                        // Reach is the source's push less Slope times distance:
                                        // push 0.6 at 1 unit with Slope 0.2 gives 0.4, and a
                                        // source vertex itself, at distance 0, gets its full push.
                                        // The strongest reach wins and its normal sets the
                                        // direction.
                                        float reach = gappy[ti].sd - Slope * ScalarVector3.Distance(cur[i], gappy[ti].v);
                                        if (reach > best)
                                        {
                                            best = reach;
                                            dirN = gappy[ti].n;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (best > 0f)
                    {
                        // dirN * best is a head-space offset, so ToGlb mirrors, un-rotates and
                        // unscales it before it is added.
                        outPos[i] = part.Positions[i] + ToGlb(dirN * best, ref a);
                        any = true;
                        // Head-space units are centimetres, so 0.01 is the 0.1 mm threshold the
                        // note reports.
                        if (best > 0.01f)
                        {
                            moved++;
                        }
                        maxMove = MathF.Max(maxMove, best);
                    }
                }
                // Parts with no moved vertex stay null, so WriteGlb passes null geometry for them
                // and PushToFiles can skip a bangs file whose parts are all null.
                docPositions.Add(any ? outPos : null);
            }
            pushed.Add(docPositions);
        }
        var note = $"カツラの頂点 {total}・頭の内側 {gappyIn}（最深 {-worstInside * 10f:0.0}mm）・押し元 {gappyN}→格子で {gappy.Count}（隙間 {gapCm * 10f:0.0}mm 未満）"
            + $"・0.1mm 超えて動かした頂点 {moved}・最大 {maxMove * 10f:0.0}mm（頭の三角形 {a.tris.Count}{flipNote}・縁で最近点を取って外した頂点 {a.onRim}（開いた辺 {seamEdge}）・{sw.ElapsedMilliseconds}ms）" + box;
        return new Result(pushed[0], bangs is null ? null : pushed[1], note, true);
    }

    /// <summary>Head とその子の骨に重みの半分以上が乗る頂点だけでできた三角形を返す。</summary>
    public static List<(Vector3, Vector3, Vector3)> HeadTriangles(BodySeedSkin.Result body)
    {
        Vector3 Vertex(int i) => new((float)body.Vertices[i].X, (float)body.Vertices[i].Y, (float)body.Vertices[i].Z);

        var tris = new List<(Vector3, Vector3, Vector3)>();
        // No bone named Head gives an empty list, which Compute then rejects.
        int head = Array.FindIndex(body.Bones, b => b.Name == "Head");
        if (head < 0)
        {
            return tris;
        }
        var inHead = new bool[body.Bones.Length];
        inHead[head] = true;
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i < body.Bones.Length; i++)
            {
                if (!inHead[i])
                {
                    // Parents are matched by name; with duplicate names the first match is used.
                    int parent = Array.FindIndex(body.Bones, b => b.Name == body.Bones[i].Parent);
                    if (parent >= 0 && inHead[parent])
                    {
                        inHead[i] = true;
                        changed = true;
                    }
                }
            }
        }
        int count = body.Vertices.Length;
        var headVertex = new bool[count];
        for (int v = 0; v < count; v++)
        {
            float weight = 0f;
            for (int k = 0; k < 4; k++)
            {
                int bone = body.BoneIndices[v * 4 + k];
                // Negative or out-of-range bone indices add no weight.
                if (bone >= 0 && bone < inHead.Length && inHead[bone])
                {
                    weight += body.BoneWeights[v * 4 + k];
                }
            }
            headVertex[v] = weight >= 0.5f;
        }
        for (int t = 0; t + 2 < body.Indices.Length; t += 3)
        {
            int i0 = (int)body.Indices[t];
            int i1 = (int)body.Indices[t + 1];
            int i2 = (int)body.Indices[t + 2];
            if (headVertex[i0] && headVertex[i1] && headVertex[i2])
            {
                tris.Add((Vertex(i0), Vertex(i1), Vertex(i2)));
            }
        }
        return tris;
    }

    private static bool OnSegment(Vector3 q, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float len2 = ScalarVector3.LengthSquared(ab);
        // A zero-length segment compares q with its single point.
        if (len2 < 1e-12f)
        {
            return ScalarVector3.DistanceSquared(q, a) < 1e-6f;
        }
        float t = Math.Clamp(ScalarVector3.Dot(q - a, ab) / len2, 0f, 1f);
        // On the segment means within 0.001 units (squared distance below 1e-6) of the segment's
        // nearest point.
        return ScalarVector3.DistanceSquared(q, a + ab * t) < 1e-6f;
    }

    /// <summary>
    /// Finds the point of triangle abc nearest to p by testing regions in turn: near corner a, near
    /// corner b, along edge ab, near corner c, along edge ac, along edge bc, and otherwise inside
    /// the face, where weights from va, vb and vc place the point.
    /// </summary>
    private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        float d1 = ScalarVector3.Dot(ab, ap);
        float d2 = ScalarVector3.Dot(ac, ap);
        // p lies behind a along both edges, so a is nearest.
        if (d1 <= 0f && d2 <= 0f)
        {
            return a;
        }
        var bp = p - b;
        float d3 = ScalarVector3.Dot(ab, bp);
        float d4 = ScalarVector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3)
        {
            return b;
        }
        float vc = d1 * d4 - d3 * d2;
        // vc at or below 0 puts p outside edge ab, and the projection falls between a and b.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            return a + ab * (d1 / (d1 - d3));
        }
        var cp = p - c;
        float d5 = ScalarVector3.Dot(ab, cp);
        float d6 = ScalarVector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6)
        {
            return c;
        }
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            return a + ac * (d2 / (d2 - d6));
        }
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
        {
            // Edge bc case: the parameter runs from b toward c.
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
        }
        // Inside the face: vb and vc over the sum of all three give the weights of b and c.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }
}
