/*
 * Rest-shape steps of the light garments. UntangleSelf finds the cloth's own edges that pass
 * through its other triangles (skipping crossings just above the armpits) and moves the nearer
 * endpoint of each such edge back across the triangle, round after round; with RestoreFlipped,
 * points whose triangles turned over are put back. SmoothNeckline evens out the neck opening
 * along its loop. Transfer copies the bone weights of an outer garment onto the inner garment's
 * points it covers, so both layers move together.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>食い込みをほどく前と後の交差の数と、動かした点の数。</summary>
    static (int Before, int After, int Moved) UntangleSelf(GarmentBaker.Garment g, float[] xyz, IReadOnlyList<Vector3>? skip)
    {
        // The triangle list is read in the garment's oriented winding, three indices per triangle;
        // a trailing one or two indices that do not make a whole triangle are ignored by the loop
        // below.
        uint[] tris = g.OrientedIndices;
        int n = g.Input.VertexCount;
        // Edges are stored as (smaller, larger) pairs, so an edge shared by two triangles appears
        // once.
        var edgeSet = new HashSet<(int, int)>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                edgeSet.Add(a < b ? (a, b) : (b, a));
            }
        // original is a snapshot taken before any vertex moves; the flip check after the rounds
        // compares against it.
        var c = new UntangleState
        {
            tc = tris.Length / 3, edges = [.. edgeSet], xyz = xyz, tris = tris, skipNear = skip,
            skipCm = UntangleSkipPitCm, everMoved = new bool[n], original = (float[])xyz.Clone(),
        };
        // before is the crossing count on the untouched shape, so the caller can tell whether
        // anything needed fixing.
        var found = Find();
        int before = found.Count;
        for (int round = 0; round < UntangleRounds && found.Count > 0; round++)
        {
            foreach (var (ea, eb, t) in found)
            {
                var nrm = c.UnitNormal(xyz, t);
                // A degenerate triangle gives a zero normal and is left alone.
                if (nrm == Vector3.Zero) continue;
                var a0 = new Vector3(xyz[tris[t * 3] * 3], xyz[tris[t * 3] * 3 + 1], xyz[tris[t * 3] * 3 + 2]);
                // sa and sb are the signed distances of the edge's ends from the triangle's plane,
                // measured from its first corner.
                float sa = Vector3.Dot(P(ea) - a0, nrm), sb = Vector3.Dot(P(eb) - a0, nrm);
                // 面に近い側の端を、もう片方の側へ 0.05cm 越すまで戻す。
                int v = MathF.Abs(sa) < MathF.Abs(sb) ? ea : eb;
                float s = v == ea ? sa : sb, other = v == ea ? sb : sa;
                // The chosen end lands 0.05 past the plane on the other end's side; with s = 0.2
                // and other = -1, it moves by 0.25 to a distance of -0.05. If other is exactly 0,
                // Sign gives 0 and the end is put onto the plane.
                var q = P(v) - nrm * (s - MathF.Sign(other) * 0.05f);
                // The write is immediate, so a later crossing in the same round that shares this
                // vertex reads the moved position.
                xyz[v * 3] = q.X; xyz[v * 3 + 1] = q.Y; xyz[v * 3 + 2] = q.Z;
                c.everMoved[v] = true;
            }
            found = Find();
        }
        if (RestoreFlipped)
        {
            var counts = new RestoreCount();
            for (int t = 0; t < c.tc; t++)
                if (Vector3.Dot(c.UnitNormal(xyz, t), c.UnitNormal(c.original, t)) < 0f) c.RestoreTriangle(t, ref counts);
            if (counts.restored > 0) found = Find();
        }
        return (before, found.Count, c.everMoved.Count(m => m));

        Vector3 P(int v) => new(xyz[v * 3], xyz[v * 3 + 1], xyz[v * 3 + 2]);

        List<(int, int, int)> Find()
        {
            // The grid is rebuilt on every call because vertices moved since the last scan; edges
            // are scanned in parallel chunks of 2048.
            var d = new EdgeCrossingScan { grid = new TriangleGrid(xyz, tris, 2f), found = new ConcurrentBag<(int, int, int)>(), state = c };
            Parallel.ForEach(Partitioner.Create(0, c.edges.Count, 2048), d.ScanRange);
            // The bag has no fixed order, so the order of moves within a round can differ from run
            // to run.
            return [.. d.found];
        }
    }

    /// <summary>
    /// 一番高い縁（襟ぐり）を、輪の隣の中点へ rounds 回寄せる。動きは NecklineMaxMoveCm まで、
    /// NecklineOneSided なら輪の内へ寄る向きだけ、すぐ内側の点は NecklineInnerFollow の割合で付いてくる。
    /// 何も動かなければ null。
    /// </summary>
    static string? SmoothNeckline(float[] xyz, uint[] tris, int n, int rounds)
    {
        var count = new Dictionary<(int, int), int>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.GetValueOrDefault(key) + 1;
            }
        // Of all closed boundary loops, the one with the highest mean y is taken as the neck
        // opening.
        var loop = GarmentLoops(count).OrderByDescending(l => l.Average(v => xyz[v * 3 + 1])).FirstOrDefault();
        // Fewer than four points is too small a loop to smooth, and no loop at all also returns
        // null.
        if (loop is null || loop.Count < 4) return null;
        var nb = Neighbours(tris, n);
        var onLoop = new HashSet<int>(loop);
        // start is kept so that the offset cap applies to the total movement over all rounds, not
        // to each round.
        var start = (float[])xyz.Clone();
        // The centre is computed once from the initial loop and is not updated between rounds.
        var center = loop.Aggregate(Vector3.Zero, (s, v) => s + P(xyz, v)) / loop.Count;
        int m = loop.Count;
        float maxMove = 0f;
        for (int r = 0; r < rounds; r++)
        {
            var next = new Vector3[m];
            for (int i = 0; i < m; i++)
            {
                var p = P(xyz, loop[i]);
                // Each target is the midpoint of the two loop neighbours; neighbours at x = 0 and
                // x = 2 give a target of x = 1.
                var target = (P(xyz, loop[(i + m - 1) % m]) + P(xyz, loop[(i + 1) % m])) * 0.5f;
                var d = target - p;
                if (NecklineTangential)
                {
                    // 輪に沿う向きの動きだけを残す。
                    var tan = P(xyz, loop[(i + 1) % m]) - P(xyz, loop[(i + m - 1) % m]);
                    if (tan.LengthSquared() > 1e-12f) { tan = Vector3.Normalize(tan); d = tan * Vector3.Dot(d, tan); }
                }
                if (NecklineOneSided && Vector3.Dot(d, center - p) < 0f) d = Vector3.Zero;
                // All targets are computed from this round's positions before any point is
                // written.
                next[i] = p + d;
            }
            for (int i = 0; i < m; i++)
            {
                int v = loop[i];
                var orig = P(start, v);
                var off = next[i] - orig;
                // With a cap of 1 and an offset of length 3 from start, the offset is scaled down
                // to length 1.
                if (off.Length() > NecklineMaxMoveCm) off = Vector3.Normalize(off) * NecklineMaxMoveCm;
                // moved is only this round's step, so the neighbours follow by increments.
                var moved = orig + off - P(xyz, v);
                Set(xyz, v, orig + off);
                foreach (int j in nb[v])
                    if (!onLoop.Contains(j)) Set(xyz, j, P(xyz, j) + moved * (NecklineInnerFollow / nb[j].Count(k => onLoop.Contains(k))));
            }
        }
        foreach (int v in loop) maxMove = MathF.Max(maxMove, (P(xyz, v) - P(start, v)).Length());
        return maxMove <= 1e-5f ? null : $"襟ぐりをならした {m} 点（{rounds} 回・最大 {maxMove:F2}cm）";

        static Vector3 P(float[] a, int v) => new(a[v * 3], a[v * 3 + 1], a[v * 3 + 2]);
        static void Set(float[] a, int v, Vector3 p) { a[v * 3] = p.X; a[v * 3 + 1] = p.Y; a[v * 3 + 2] = p.Z; }
    }

    /// <summary>1 枚の三角形にしか使われない辺をつないだ閉じた輪。</summary>
    internal static List<List<int>> GarmentLoops(Dictionary<(int, int), int> edgeCount)
    {
        var next = new Dictionary<int, List<int>>();
        foreach (var ((a, b), c) in edgeCount)
        {
            // Only edges used by exactly one triangle are boundary edges.
            if (c != 1) continue;
            (next.TryGetValue(a, out var la) ? la : next[a] = []).Add(b);
            (next.TryGetValue(b, out var lb) ? lb : next[b] = []).Add(a);
        }
        var seen = new HashSet<int>();
        var loops = new List<List<int>>();
        foreach (int start in next.Keys)
        {
            // Walks start only at points with exactly two boundary neighbours; junctions and chain
            // ends cannot start or extend a loop.
            if (seen.Contains(start) || next[start].Count != 2) continue;
            var loop = new List<int> { start };
            seen.Add(start);
            int prev = start, cur = next[start][0];
            while (cur != start && !seen.Contains(cur) && next[cur].Count == 2)
            {
                loop.Add(cur);
                seen.Add(cur);
                // The walk continues to whichever neighbour it did not just come from.
                int nxt = next[cur][0] == prev ? next[cur][1] : next[cur][0];
                prev = cur;
                cur = nxt;
            }
            // Only walks that return to start are kept; the points of an open chain stay in seen
            // and are not walked again.
            if (cur == start) loops.Add(loop);
        }
        return loops;
    }

    /// <summary>
    /// 外の服の覆いの面の点から、内の服の点（mask があればその点だけ）へ、3cm 以内のいちばん近い点の骨の重みを写す。
    /// </summary>
    static string Transfer(GarmentBaker.Garment inner, GarmentBaker.Garment outer, bool[] outerFace, bool[]? innerMask,
        Dictionary<string, float[]> rest, Dictionary<string, int[]> bones, Dictionary<string, float[]> weights)
    {
        string ii = inner.Input.GarmentId, oi = outer.Input.GarmentId;
        float[] ip = rest[ii], op = rest[oi];
        // Both arrays are copies, so the stored arrays change only through the assignments at the
        // end.
        int[] idx = (int[])bones[ii].Clone();
        float[] w = (float[])weights[ii].Clone();
        // With the cell size equal to the reach, the 3×3×3 cells around a point contain every
        // outer point within 3 cm of it.
        const float reachCm = 3f, cell = 3f;
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int v = 0; v < outer.Input.VertexCount; v++)
        {
            // An outer vertex past the end of outerFace counts as not on the face.
            if (v >= outerFace.Length || !outerFace[v]) continue;
            // Floor puts negative coordinates in the right cell; -0.5 / 3 goes to cell -1, not 0.
            var key = ((int)MathF.Floor(op[v * 3] / cell), (int)MathF.Floor(op[v * 3 + 1] / cell), (int)MathF.Floor(op[v * 3 + 2] / cell));
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
            list.Add(v);
        }
        int copied = 0;
        for (int v = 0; v < inner.Input.VertexCount; v++)
        {
            if (innerMask != null && (v >= innerMask.Length || !innerMask[v])) continue;
            var p = new Vector3(ip[v * 3], ip[v * 3 + 1], ip[v * 3 + 2]);
            int cx = (int)MathF.Floor(p.X / cell), cy = (int)MathF.Floor(p.Y / cell), cz = (int)MathF.Floor(p.Z / cell);
            int best = -1;
            // Starting at the squared reach means only points strictly closer than 3 cm can win.
            float bd = reachCm * reachCm;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                        foreach (int o in list)
                        {
                            float d = (new Vector3(op[o * 3], op[o * 3 + 1], op[o * 3 + 2]) - p).LengthSquared();
                            if (d < bd) { bd = d; best = o; }
                        }
                    }
            // An inner point with no outer point in reach keeps its own weights.
            if (best < 0) continue;
            // All four bone slots and all four weights are copied together, so the pairs stay
            // matched.
            Array.Copy(bones[oi], best * 4, idx, v * 4, 4);
            Array.Copy(weights[oi], best * 4, w, v * 4, 4);
            copied++;
        }
        bones[ii] = idx;
        weights[ii] = w;
        return $"{ii}: {oi} から骨の重みを写した {copied} 点";
    }
}
