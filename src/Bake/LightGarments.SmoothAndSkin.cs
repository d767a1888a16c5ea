/*
 * Fits light garments to an animated body using flat arrays: positions as xyz triples per vertex,
 * skin weights as four bone/weight slots per vertex, and triangles as index triples.
 * SmoothArmpitWeights finds sleeve vertices next to torso vertices, smooths all weights with
 * SmoothWeights, then blends them in by distance from those seam points. RelaxNewCreases and
 * SmoothSleeveHem work frame by frame on a BakeData in parallel, and SmoothSleeveHem writes its
 * results straight into the baked positions. UntangleRest removes edge-through-triangle crossings
 * from rest positions in place. Skin runs SkinFrame once per pose frame, and Neighbours supplies
 * the symmetric vertex adjacency that several passes share.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>Fits light garments to an animated body: armpit weight smoothing,
/// crease relaxation, sleeve hem smoothing, rest-pose untangling and skinning.</summary>
public static partial class LightGarments
{
    /// <summary>Blends smoothed skin weights into every vertex within
    /// PitRadiusCm of the seam where the sleeves meet the torso.</summary>
    public static (int[], float[], int) SmoothArmpitWeights(GarmentBaker.Garment g, float[] rest, int[] idx, float[] w)
    {
        int n = g.Input.VertexCount;
        bool[] sleeve = SleeveVertex(g.Input);
        bool[] torso = g.Input.TorsoVertex;
        var nb = Neighbours(g.OrientedIndices, n);

        // A seam point is a sleeve vertex with at least one torso neighbour; its rest position is
        // kept, and with no such vertex the inputs come back unchanged with a count of zero.
        var armpits = new List<Vector3>();
        for (int v = 0; v < n; v++) if (sleeve[v])
            if (nb[v].Any(j => torso[j])) armpits.Add(new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]));
        if (armpits.Count == 0) return (idx, w, 0);

        // Smooths the whole mesh for PitRounds rounds; the blend below decides how much of this
        // result each vertex actually receives.
        var (si, sw) = SmoothWeights(idx, w, nb, PitRounds);

        // Runs only when the variable is set and non-empty, and expects "x,y,z" in
        // invariant-culture numbers; it prints every vertex within 2 cm (squared distance 4) of
        // that point with its flags and its original and smoothed weights above 0.01.
        string dbg = Environment.GetEnvironmentVariable("ATOI_DEBUG_PIT");
        if (dbg != null && dbg.Length > 0)
        {
            var at = dbg.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Console.WriteLine($"[PitDebug] 縫い目の点 {armpits.Count}");
            for (int v = 0; v < n; v++)
            {
                float ddx = rest[v * 3] - at[0], ddy = rest[v * 3 + 1] - at[1], ddz = rest[v * 3 + 2] - at[2];
                if (ddx * ddx + ddy * ddy + ddz * ddz > 4f) continue;
                Console.WriteLine($"[PitDebug] #{v} ({rest[v * 3]:F1},{rest[v * 3 + 1]:F1},{rest[v * 3 + 2]:F1}) 袖 {sleeve[v]} 胴 {torso[v]} 元 "
                    + string.Join("・", Enumerable.Range(0, 4).Where(k => w[v * 4 + k] > 0.01f).Select(k => $"{idx[v * 4 + k]}:{w[v * 4 + k]:F2}"))
                    + " ならし " + string.Join("・", Enumerable.Range(0, 4).Where(k => sw[v * 4 + k] > 0.01f).Select(k => $"{si[v * 4 + k]}:{sw[v * 4 + k]:F2}")));
            }
        }

        // Blend the smoothed weights in near the armpit, fading out at
        // PitRadiusCm.
        int[] ii2 = (int[])idx.Clone();
        // Copies keep the caller's arrays untouched and let vertices outside the radius keep their
        // original weights.
        float[] ww2 = (float[])w.Clone();
        int changed = 0;
        for (int v = 0; v < n; v++)
        {
            var p = new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]);
            // Linear scan over every seam point for every vertex, giving the distance to the
            // nearest one.
            float d = armpits.Min(q => Vector3.Distance(p, q));
            if (d >= PitRadiusCm) continue;
            // Smoothstep falloff from 1 at the seam to 0 at PitRadiusCm; at a quarter of the
            // radius f starts at 0.75 and becomes 0.5625 × 1.5 = 0.84375, and at half the radius
            // it stays 0.5.
            float f = 1f - d / PitRadiusCm;
            f = f * f * (3f - 2f * f);

            // Merges both weight sets by bone, because the original and smoothed sets may hold the
            // same bone in different slots.
            var acc = new Dictionary<int, float>();
            for (int k = 0; k < 4; k++)
            {
                if (w[v * 4 + k] > 0f) acc[idx[v * 4 + k]] = acc.GetValueOrDefault(idx[v * 4 + k]) + (1f - f) * w[v * 4 + k];
                if (sw[v * 4 + k] > 0f) acc[si[v * 4 + k]] = acc.GetValueOrDefault(si[v * 4 + k]) + f * sw[v * 4 + k];
            }
            // Keeps the four heaviest bones and rescales them to sum to 1; unused slots get bone 0
            // with weight 0, and all-zero input leaves all weights at zero.
            var top = acc.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float s = top.Sum(kv => kv.Value);
            for (int k = 0; k < 4; k++)
            {
                ii2[v * 4 + k] = k < top.Length ? top[k].Key : 0;
                ww2[v * 4 + k] = k < top.Length && s > 0 ? top[k].Value / s : 0f;
            }
            // Counts every vertex inside the radius, even where the blended weights come out
            // unchanged.
            changed++;
        }
        return (ii2, ww2, changed);
    }

    /// <summary>Relaxes creases between neighbouring triangles in the baked
    /// frames, over the edges whose rest angle lies between CreaseOnDeg and
    /// 45 degrees; returns the two totals gathered over all frames.</summary>
    public static (int, long) RelaxNewCreases(BakeData bake, float[] rest, bool[] only)
    {
        int n = bake.Verts;
        var tris = bake.Indices;
        int tc = tris.Length / 3;
        // Key min·n+max identifies an unordered edge and is built in long to avoid int overflow;
        // the value holds the first triangle and the latest later one, so an edge with three
        // triangles keeps the first and last.
        var seen = new Dictionary<long, (int t0, int t1)>();
        for (int t = 0; t < tc; t++) for (int k = 0; k < 3; k++)
        {
            int a0 = (int)tris[t * 3 + k], b0 = (int)tris[t * 3 + (k + 1) % 3];
            long key = (long)Math.Min(a0, b0) * n + Math.Max(a0, b0);
            seen[key] = seen.TryGetValue(key, out var u) ? (u.t0, t) : (t, -1);
        }
        // Only edges shared by two triangles can form a crease.
        var edges = seen.Where(kv => kv.Value.t1 >= 0).Select(kv => kv.Value).ToArray();
        var nb = Neighbours(tris, n);
        float cosOn = MathF.Cos(CreaseOnDeg * MathF.PI / 180), cosRest = MathF.Cos(MathF.PI / 4);

        // Candidates come from rest positions once and are reused for every frame.
        var cand = edges.Where(e =>
        {
            var N = new float[2, 3][];
            for (int t = 0; t < 2; t++) for (int s = 0; s < 3; s++)
            {
                int o = s == t ? e.t0 : e.t1;
                int v = (int)tris[o * 3 + (s - t + 3) % 3];
                N[t, s] = new[] { rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2] };
            }
            // Keeps an edge when FacetCos is at least cos 45° and below the cosine of CreaseOnDeg.
            return FacetCos(N[0, 0], N[0, 1], N[0, 2], N[1, 0], N[1, 1], N[1, 2]) >= cosRest
                && FacetCos(N[0, 0], N[0, 1], N[0, 2], N[1, 0], N[1, 1], N[1, 2]) < cosOn;
        }).ToArray();

        // Per-frame passes over the pre-gathered candidates.
        int frames = 0;
        long relaxed = 0L;
        // Each worker thread carries its own (int, long) accumulator, and the final delegate
        // merges them with Interlocked, so the loop body writes no shared state.
        Parallel.For(0, bake.Frames, () => (0, 0L), (f, _, acc) =>
        {
            // StrainVert sees only frame f, whose positions start at f·n·3.
            var hot = StrainVert(new(bake.Positions, f * n * 3, n * 3), tris, n);
            long before = acc.Item2;
            foreach (var (t0, t1) in cand)
            {
                int good = 0;
                bool[] off = new bool[3], onb = new bool[3];
                // Pairs slot s of t0 with slot s+2 of t1 and marks bit s when exactly one of the
                // two vertices has strain above 0.01.
                for (int s = 0; s < 3; s++)
                {
                    int a = (int)tris[t0 * 3 + s];
                    int b = (int)tris[t1 * 3 + (s + 2) % 3];
                    off[s] = hot[b] > 0.01f; onb[s] = hot[a] > 0.01f;
                    if (off[s] != onb[s]) good |= 1 << s;
                }
                // Skips the pair unless the bit pattern is mixed (neither none nor all three) or
                // some slot has both vertices hot.
                if (!(good != 0 && good != 7 || off[0] && onb[0] || off[1] && onb[1] || off[2] && onb[2])) continue;
                // Searches for the choice with the lowest HeatNear score, starting above any
                // reachable value and stopping early at zero.
                var best = (t0, t1, 3); int bs = 3; var it = new[] { t0, t1 };
                for (int s1 = 0; s1 < 3; s1++)
                {
                    var A = it[0] == t0 ? 0 : 1;
                    var B = it[1 - it[0] == t0 ? 0 : 1] == t0 ? 0 : 1;
                    int want = 2 * B ^ (s1 + 2), avoid = 2 * A ^ s1;
                    if ((good & want) != want || (good & avoid) == avoid) continue;
                    foreach (var r in new[] { A, 3 - A - s1, s1 })
                    {
                        var h = HeatNear(rest, tris, hot, n, it[(r & 1) == A ? 0 : 1], it[r >> 1]);
                        if (h < bs) { bs = h; best = (it[0], it[1], s1); if (h == 0) break; }
                    }
                }
                // Only a zero-heat choice adds to the totals; the pair then counts once in the
                // second total.
                if (bs > 0) continue;
                acc.Item2++;
            }
            if (acc.Item2 > before) acc.Item1++;
            return acc;
        }, acc => { Interlocked.Add(ref frames, acc.Item1); Interlocked.Add(ref relaxed, acc.Item2); });
        return (frames, relaxed);
    }

    /// <summary>Smooths the sleeve's open boundary loops (sleeve edges with a
    /// single triangle) in every frame, HemIters rounds each.</summary>
    public static int SmoothSleeveHem(BakeData bake, bool[] sleeve)
    {
        int n = bake.Verts;
        var tris = bake.Indices;
        // Counts the triangles on each edge; a count of 1 marks an open boundary edge.
        var edges = new Dictionary<long, int>();
        for (int t = 0; t < tris.Length / 3; t++) for (int e = 0; e < 3; e++)
        {
            int a = (int)tris[t * 3 + e], b = (int)tris[t * 3 + (e + 1) % 3];
            long key = (long)Math.Min(a, b) * n + Math.Max(a, b);
            edges[key] = edges.GetValueOrDefault(key) + 1;
        }
        var nb = new List<int>[n];
        // Builds adjacency only along boundary edges whose two ends are both sleeve vertices.
        foreach (var (key, c) in edges) if (c == 1)
        {
            int a = (int)(key / n), b = (int)(key % n);
            if (sleeve[a] && sleeve[b]) { (nb[a] ??= new()).Add(b); (nb[b] ??= new()).Add(a); }
        }
        // Only vertices with exactly two boundary neighbours move, so chain ends and junctions of
        // three or more stay fixed.
        var hem = Enumerable.Range(0, n).Where(i => nb[i] is { Count: 2 }).ToArray();
        if (hem.Length == 0) return 0;
        // Frames are smoothed independently, each with its own scratch buffer.
        Parallel.For(0, bake.Frames, f =>
        {
            // The span writes directly into bake.Positions for frame f.
            var p = new Span<float>(bake.Positions, f * n * 3, n * 3);
            // The scratch buffer makes every hem vertex read positions from before the iteration
            // rather than values already updated in it.
            var next = new float[hem.Length * 3];
            for (int it = 0; it < HemIters; it++)
            {
                for (int u = 0; u < hem.Length; u++)
                {
                    int i = hem[u], a = nb[i][0], b = nb[i][1];
                    // Keeps half of the vertex and a quarter of each neighbour; x = 2 between
                    // neighbours 0 and 6 becomes 1 + 1.5 = 2.5.
                    for (int k = 0; k < 3; k++) next[u * 3 + k] = 0.5f * p[i * 3 + k] + 0.25f * (p[a * 3 + k] + p[b * 3 + k]);
                }
                for (int u = 0; u < hem.Length; u++) for (int k = 0; k < 3; k++) p[hem[u] * 3 + k] = next[u * 3 + k];
            }
        });
        // Returns the number of hem vertices, not a per-frame total.
        return hem.Length;
    }

    /// <summary>On each side of the garment's mean x, the lowest sleeve vertex
    /// that touches the torso.</summary>
    static List<Vector3> ArmpitPoints(GarmentBaker.Garment g, float[] rest)
    {
        int n = g.Input.VertexCount;
        bool[] sleeve = SleeveVertex(g.Input);
        bool[] torso = g.Input.TorsoVertex;
        var nb = Neighbours(g.OrientedIndices, n);
        // Splits left from right at the mean rest x.
        float cx = 0f;
        for (int v = 0; v < n; v++) cx += rest[v * 3];
        cx /= n;
        var points = new List<Vector3>();
        foreach (int side in new[] { -1, 1 })
        {
            int lowest = -1;
            for (int v = 0; v < n; v++)
            {
                // Math.Sign returns 0 at the mean, so a vertex exactly there belongs to neither
                // side.
                if (!sleeve[v] || Math.Sign(rest[v * 3] - cx) != side) continue;
                if (!nb[v].Any(j => torso[j])) continue;
                // Lowest means smallest y, and on a tie the lower index wins.
                if (lowest < 0 || rest[v * 3 + 1] < rest[lowest * 3 + 1]) lowest = v;
            }
            if (lowest >= 0) points.Add(new Vector3(rest[lowest * 3], rest[lowest * 3 + 1], rest[lowest * 3 + 2]));
        }
        return points;
    }

    /// <summary>
    /// Detects mesh edges that pass through non-adjacent triangles in xyz, smooths around them up
    /// to rounds times in place, then puts back vertices whose smoothing folded or flipped
    /// triangles. Returns the crossings found first, the crossings left, and the number of vertices
    /// still moved; edges with an end within skipCm of a skipNear point are ignored.
    /// </summary>
    public static (int, int, int) UntangleRest(float[] xyz, uint[] tris, int[][] nb, int rounds,
        IReadOnlyList<Vector3> skipNear = null, float skipCm = 0f)
    {
        int n = xyz.Length / 3;
        int tc = tris.Length / 3;
        var edges = new List<(int, int)>();
        // Lists each undirected edge once through w > v, which relies on nb being symmetric.
        for (int v = 0; v < n; v++) foreach (int w in nb[v]) if (w > v) edges.Add((v, w));
        var everMoved = new bool[n];
        int firstCrossings = -1, crossings = 0;
        // The rest snapshot from before any smoothing is what the restore passes compare against
        // and copy back.
        var orig = (float[])xyz.Clone();

        Vector3 At(float[] p, int i) => new(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
        Vector3 Normal(float[] p, int t)
        {
            var p0 = At(p, (int)tris[t * 3]);
            return Vector3.Normalize(Vector3.Cross(At(p, (int)tris[t * 3 + 1]) - p0, At(p, (int)tris[t * 3 + 2]) - p0));
        }
        // A segment–triangle test in the Möller–Trumbore form: near-parallel segments count as no
        // crossing, and t within [0, 1] limits the hit to the segment itself.
        static bool Crosses(Vector3 from, Vector3 to, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 dir = to - from, e1 = p1 - p0, e2 = p2 - p0;
            Vector3 h = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, h);
            if (MathF.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = from - p0;
            float u = inv * Vector3.Dot(s, h);
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = inv * Vector3.Dot(dir, q);
            if (v < 0f || u + v > 1f) return false;
            float t = inv * Vector3.Dot(e2, q);
            return t >= 0f && t <= 1f;
        }

        // Runs rounds+1 detections but smooths only between them, so rounds = 0 only counts
        // crossings.
        for (int r = 0; r <= rounds; r++)
        {
            // The grid is rebuilt each round: the pass smooths, so the
            // triangles move.
            var g = new TriangleGrid(xyz, tris, 2f);
            var hot = new bool[n];
            crossings = 0;
            var found = new ConcurrentBag<(int, int, int)>();
            Parallel.ForEach(Partitioner.Create(0, edges.Count), range =>
            {
                // Each partition has its own set because HashSet is not thread-safe, and results
                // go into a ConcurrentBag.
                var tmp = new List<int>();
                var seen = new int[g.TriangleCount];
                int stamp = 0;
                for (int ei = range.Item1; ei < range.Item2; ei++)
                {
                    var (a, b) = edges[ei];
                    var pa = At(xyz, a);
                    var pb = At(xyz, b);
                    if (skipNear != null && skipCm > 0
                        && skipNear.Any(q => Vector3.Distance(q, pa) < skipCm || Vector3.Distance(q, pb) < skipCm)) continue;
                    var lo = Vector3.Min(pa, pb);
                    var hi = Vector3.Max(pa, pb);
                    g.Query(lo.X, lo.Y, lo.Z, hi.X, hi.Y, hi.Z, tmp, seen, ++stamp);
                    foreach (int t in tmp)
                    {
                        int c = (int)tris[t * 3], d = (int)tris[t * 3 + 1], e = (int)tris[t * 3 + 2];
                        // Triangles sharing a vertex with the edge touch it rather than cross it.
                        if (a == c || a == d || a == e || b == c || b == d || b == e) continue;
                        // The break records at most one triangle per edge, so crossings counts
                        // edges.
                        if (Crosses(pa, pb, At(xyz, c), At(xyz, d), At(xyz, e))) { found.Add((a, b, t)); break; }
                    }
                }
            });
            foreach (var (a, b, t) in found)
            {
                hot[a] = hot[b] = true;
                for (int j = 0; j < 3; j++) hot[(int)tris[t * 3 + j]] = true;
                crossings++;
            }
            if (firstCrossings < 0) firstCrossings = crossings;
            if (crossings == 0 || r == rounds) break;
            // The smoothing region is the hot vertices plus one ring of neighbours.
            var smooth = (bool[])hot.Clone();
            for (int v = 0; v < n; v++) if (hot[v]) foreach (int w in nb[v]) smooth[w] = true;
            var next = (float[])xyz.Clone();
            for (int v = 0; v < n; v++)
            {
                if (!smooth[v] || nb[v].Length == 0) continue;
                float sx = 0, sy = 0, sz = 0;
                foreach (int w in nb[v]) { sx += xyz[w * 3]; sy += xyz[w * 3 + 1]; sz += xyz[w * 3 + 2]; }
                int length = nb[v].Length;
                // Moves halfway toward the neighbour mean; x = 0 with neighbours at 2 and 4 (mean
                // 3) becomes 1.5.
                next[v * 3] = 0.5f * xyz[v * 3] + 0.5f * sx / length;
                next[v * 3 + 1] = 0.5f * xyz[v * 3 + 1] + 0.5f * sy / length;
                next[v * 3 + 2] = 0.5f * xyz[v * 3 + 2] + 0.5f * sz / length;
                everMoved[v] = true;
            }
            Array.Copy(next, xyz, xyz.Length);
        }
        // Where the smoothing folded two neighbouring triangles onto each
        // other or flipped a triangle, the moved vertices go back to rest.
        var tedge = new List<(int, int)>();
        {
            // Pairs triangles that share an edge; when an edge has more than two triangles, each
            // later one is paired with the first.
            var es = new Dictionary<long, int>();
            for (int t = 0; t < tc; t++) for (int k = 0; k < 3; k++)
            {
                int a = (int)tris[t * 3 + k], b = (int)tris[t * 3 + (k + 1) % 3];
                long key = (long)Math.Min(a, b) * n + Math.Max(a, b);
                if (es.TryGetValue(key, out int u)) tedge.Add((u, t)); else es[key] = t;
            }
        }

        bool any = false;
        // Repeats up to ten times because putting vertices back can fold or flip other triangles.
        for (int pass = 0; pass < 10; pass++)
        {
            int restored = 0;
            if (RestoreFoldedPairs) foreach (var (t0, t1) in tedge)
            {
                var tri0 = new[] { (int)tris[t0 * 3], (int)tris[t0 * 3 + 1], (int)tris[t0 * 3 + 2] };
                var tri1 = new[] { (int)tris[t1 * 3], (int)tris[t1 * 3 + 1], (int)tris[t1 * 3 + 2] };
                if (!tri0.Concat(tri1).Any(e => everMoved[e])) continue;
                var nA = Normal(xyz, t0); var nB = Normal(xyz, t1);
                // A pair whose normals now have a dot product below −0.2 but did not at rest was
                // folded by smoothing, so all six of its corners return to rest.
                if (!(Vector3.Dot(nA, nB) < -0.2f)) continue;
                var nAo = Normal(orig, t0); var nBo = Normal(orig, t1);
                if (!(Vector3.Dot(nAo, nBo) >= -0.2f)) continue;
                foreach (int t in new[] { t0, t1 })
                    for (int k = 0; k < 3; k++) { Array.Copy(orig, (int)tris[t * 3 + k] * 3, xyz, (int)tris[t * 3 + k] * 3, 3); everMoved[(int)tris[t * 3 + k]] = false; }
                restored += 2;
            }

            if (RestoreFlipped) for (int t = 0; t < tc; t++)
            {
                int v0 = (int)tris[t * 3], v1 = (int)tris[t * 3 + 1], v2 = (int)tris[t * 3 + 2];
                Vector3 N(float[] A)
                {
                    return Vector3.Cross(new Vector3(A[v1 * 3] - A[v0 * 3], A[v1 * 3 + 1] - A[v0 * 3 + 1], A[v1 * 3 + 2] - A[v0 * 3 + 2]),
                        new Vector3(A[v2 * 3] - A[v0 * 3], A[v2 * 3 + 1] - A[v0 * 3 + 1], A[v2 * 3 + 2] - A[v0 * 3 + 2]));
                }
                if (!(everMoved[v0] || everMoved[v1] || everMoved[v2])) continue;
                var nAt = N(orig); var nBt = N(xyz);
                // Comparing against −0.2 times the lengths tests the angle without normalising; a
                // triangle of zero area in either pose fails the test and is treated as flipped.
                if (Vector3.Dot(nAt, nBt) > -0.2f * nAt.Length() * nBt.Length()) continue;
                foreach (int v in new[] { v0, v1, v2 })
                    if (everMoved[v]) { Array.Copy(orig, v * 3, xyz, v * 3, 3); everMoved[v] = false; restored++; }
            }

            if (restored == 0) break;
            any = true;
        }
        // After any restore, a zero-round call recounts crossings on the final positions without
        // smoothing.
        return (
            firstCrossings,
            any && rounds > 0
                ? UntangleRest(xyz, tris, nb, 0, skipNear, skipCm).Item1
                : crossings,
            everMoved.Count(x => x)
        );
    }

    /// <summary>Smooths the skin weights over the mesh neighbourhood for the
    /// given number of rounds and keeps the four largest per vertex,
    /// normalised.</summary>
    static (int[], float[]) SmoothWeights(int[] idx, float[] w, int[][] nb, int rounds)
    {
        int n = nb.Length;
        // Sparse bone-to-weight maps per vertex; duplicate bones in the slots are summed.
        var acc = new Dictionary<int, float>[n];
        for (int v = 0; v < n; v++)
        {
            acc[v] = new();
            for (int k = 0; k < 4; k++) if (w[v * 4 + k] > 0) acc[v][idx[v * 4 + k]] = acc[v].GetValueOrDefault(idx[v * 4 + k]) + w[v * 4 + k];
        }
        for (int pass = 0; pass < rounds; pass++)
        {
            var next = new Dictionary<int, float>[n];
            for (int v = 0; v < n; v++)
            {
                var m = new Dictionary<int, float>();
                // Half comes from the vertex and half from its neighbours' average; bone 3 at 1
                // with two bone-5 neighbours at 1 gives 3:0.5 and 5:0.5.
                foreach (var (j, val) in acc[v]) m[j] = 0.5f * val;
                if (nb[v].Length > 0)
                {
                    float c = 0.5f / nb[v].Length;
                    foreach (int u in nb[v]) foreach (var (j, val) in acc[u]) m[j] = m.GetValueOrDefault(j) + c * val;
                }
                else foreach (var (j, val) in acc[v]) m[j] = val;
                next[v] = m;
            }
            acc = next;
        }
        var oi = new int[n * 4];
        var ow = new float[n * 4];
        for (int v = 0; v < n; v++)
        {
            // Slots past top.Length stay at bone 0 with weight 0 from the fresh arrays.
            var top = acc[v].OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float s = top.Sum(kv => kv.Value);
            for (int k = 0; k < top.Length; k++) { oi[v * 4 + k] = top[k].Key; ow[v * 4 + k] = s > 0 ? top[k].Value / s : 0; }
        }
        return (oi, ow);
    }

    /// <summary>
    /// Builds symmetric adjacency from triangle edges with duplicates removed; the order of
    /// neighbours is not defined.
    /// </summary>
    static int[][] Neighbours(uint[] indices, int n)
    {
        var sets = new HashSet<int>[n];
        for (int v = 0; v < n; v++) sets[v] = new();
        for (int t = 0; t < indices.Length / 3; t++) for (int k = 0; k < 3; k++)
        {
            int a = (int)indices[t * 3 + k], b = (int)indices[t * 3 + (k + 1) % 3];
            sets[a].Add(b); sets[b].Add(a);
        }
        return sets.Select(s => s.ToArray()).ToArray();
    }
    /// <summary>
    /// Wraps a copy of xyz as a one-frame BakeData, so later edits to xyz do not reach it.
    /// </summary>
    static BakeData One(float[] xyz, GarmentBaker.Garment g) =>
        new((float[])xyz.Clone(), 1, 0, g.Input.VertexCount, 1f / 60, g.OrientedIndices);

    /// <summary>Skin one garment through every pose.</summary>
    public static BakeData Skin(float[] rest, int[] idx, float[] w, uint[] indices, BodyPoses poses)
    {
        int n = rest.Length / 3, bones = poses.BoneCount;
        var output = new float[poses.Frames * n * 3];
        var m = poses.Matrices;
        // Frames are independent, and each one writes only its own slice of output.
        Parallel.For(0, poses.Frames, f => SkinFrame(rest, idx, w, m, f * bones * 12, output, f * n * 3));
        return new(output, poses.Frames, poses.LeadIn, n, poses.Dt, indices);
    }

    /// <summary>Skins one frame with up to four weights per vertex, reading the
    /// matrices from offset mo and writing the output from offset oo.</summary>
    public static void SkinFrame(float[] rest, int[] idx, float[] w, float[] M, int mo, float[] output, int oo, int count = -1)
    {
        // A negative count means all vertices; otherwise the count is clamped to the rest array.
        for (int v = 0, n = count >= 0 ? Math.Min(count, rest.Length / 3) : rest.Length / 3; v < n; v++)
        {
            float x = rest[v * 3], y = rest[v * 3 + 1], z = rest[v * 3 + 2];
            float ox = 0, oy = 0, oz = 0;
            for (int k = 0; k < 4; k++)
            {
                float s = w[v * 4 + k];
                if (s <= 0) continue;
                // Each bone's 12 floats are x, y and z column triples followed by a translation;
                // weights are not renormalised, so a vertex with no positive weight lands at the
                // origin.
                int a = mo + idx[v * 4 + k] * 12;
                ox += (x * M[a] + y * M[a + 3] + z * M[a + 6] + M[a + 9]) * s;
                oy += (x * M[a + 1] + y * M[a + 4] + z * M[a + 7] + M[a + 10]) * s;
                oz += (x * M[a + 2] + y * M[a + 5] + z * M[a + 8] + M[a + 11]) * s;
            }
            output[oo + v * 3] = ox; output[oo + v * 3 + 1] = oy; output[oo + v * 3 + 2] = oz;
        }
    }
}
