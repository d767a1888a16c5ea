/*
 * Drops the triangles of an inner garment that an outer garment covers for the whole scene, so
 * they are never drawn (centimetres). Sampled frames are tested: from each inner triangle's centre
 * a ray goes out along its normal (oriented triangles face outward) and must meet an outer
 * triangle within the ray length in every sample. Covered islands smaller than the minimum stay
 * drawn, and a rim of rings around every drawn triangle stays drawn too, so no gap opens at the
 * edge of the outer garment. With a waist height, covered islands wholly below it count as
 * lowered regions (tucked into a bottom).
 */
using System.Numerics;

namespace NorroRia.Bake;

public static class HideUnder
{
    /// <summary>
    /// Hidden and Kept count triangles after every rescue step. CoveredAll counts triangles hit in
    /// every sample and CoveredOnce counts those hit in at least one sample, both taken before any
    /// rescue. Islands includes islands later drawn again for being small. LoweredRegions counts
    /// only islands that passed the size test.
    /// </summary>
    public sealed record Result(BakeData Bake, int Hidden, int Kept, int CoveredAll, int CoveredOnce, int Islands,
        int LoweredRegions, string SleeveNote);

    /// <summary>
    /// 隠れる三角形を外した内側の焼きを返す。samples フレームを見て、三角形の中心の marginCm 内側から出した光線が
    /// rayCm 以内に外側の三角形に当たれば覆われている。覆われた島が minIslandTris 枚より小さければ外さず、
    /// 描く三角形から keepRimCm の縁は残す。keepInnerRim なら内側の服の縁（裾・袖口）に触れる三角形は外さない。
    /// lowerOnly なら腰の高さより下だけを外す。
    /// </summary>
    public static Result Apply(BakeData inner, BakeData outer, int samples, float keepRimCm, float rayCm, float marginCm,
        bool keepInnerRim, int minIslandTris, bool[]? innerMask, bool[]? outerMask, bool lowerOnly, float? waistY)
    {
        int triCount = inner.TriangleCount;
        // Taking the smaller frame count keeps every sampled index valid in both bakes.
        int frames = Math.Min(inner.Frames, outer.Frames);
        // With no triangles or no frames, inner comes back unchanged and every triangle counts as
        // kept.
        if (triCount == 0 || frames == 0) return new Result(inner, 0, triCount, 0, 0, 0, 0, "");
        // The sample count is clamped to between 1 and the frame count, so samples 10 with 4
        // frames tests 4 frames.
        int n = Math.Max(1, Math.Min(samples, frames));
        var coveredCount = new int[triCount];
        for (int s = 0; s < n; s++)
        {
            // Samples are spread evenly from the first frame to the last. With 101 frames and n =
            // 10, s = 0 gives frame 0, s = 1 gives 11 and s = 9 gives 100. The long cast keeps the
            // product from overflowing.
            int f = n == 1 ? 0 : (int)((long)s * (frames - 1) / (n - 1));
            // The grid is rebuilt for each sample because the outer garment moves. Its cell is
            // never smaller than 2 cm.
            var grid = Grid(outer, f, outerMask, Math.Max(2f, rayCm));
            var ip = inner.Frame(f);
            var op = outer.Frame(f);
            for (int t = 0; t < triCount; t++)
            {
                uint a = inner.Indices[t * 3], b = inner.Indices[t * 3 + 1], c = inner.Indices[t * 3 + 2];
                // Triangles outside the mask are never tested, so their count stays 0 and they are
                // never hidden.
                if (innerMask != null && !(innerMask[a] && innerMask[b] && innerMask[c])) continue;
                var pa = V(ip, a); var pb = V(ip, b); var pc = V(ip, c);
                var nrm = Vector3.Cross(pb - pa, pc - pa);
                float len = nrm.Length();
                // Degenerate triangles have no normal; they are skipped and stay drawn.
                if (len < 1e-9f) continue;
                nrm /= len;
                // The origin is pulled marginCm behind the face and the ray is lengthened by the
                // same amount. Outer cloth lying on or slightly inside the inner surface therefore
                // still counts. With margin 3 and ray 8, the ray starts 3 cm behind and reaches 8
                // cm in front.
                var o = (pa + pb + pc) / 3f - nrm * marginCm;
                if (Hits(grid, op, outer.Indices, o, nrm, rayCm + marginCm, Math.Max(2f, rayCm))) coveredCount[t]++;
            }
        }
        // Only triangles covered in all n samples are hidden; 9 hits out of 10 leaves a triangle
        // drawn.
        var hide = coveredCount.Select(k => k == n).ToArray();
        int coveredAll = hide.Count(h => h);
        int coveredOnce = coveredCount.Count(k => k > 0);
        // The first frame is the reference for the waist tests and the edge lengths below.
        var frame0 = inner.Frame(0).ToArray();
        if (keepInnerRim || (lowerOnly && waistY is not null))
        {
            var rim = RimVertices(inner.Indices, inner.Verts);
            for (int t = 0; t < triCount; t++)
            {
                if (!hide[t]) continue;
                // The rim test wins over the waist test. Under lowerOnly, a triangle with any
                // vertex at or above the waist is drawn again, so only triangles wholly below it
                // stay hidden.
                if (keepInnerRim && Enumerable.Range(0, 3).Any(k => rim[inner.Indices[t * 3 + k]])) hide[t] = false;
                else if (lowerOnly && waistY is float w && Enumerable.Range(0, 3).Any(k => frame0[(int)inner.Indices[t * 3 + k] * 3 + 1] >= w)) hide[t] = false;
            }
        }

        // 覆われた島：頂点を共有する覆われた三角形のまとまり。
        var triOfVertex = new List<int>[inner.Verts];
        // Vertex-to-triangle lists let islands join through a shared vertex, not only through a
        // shared edge.
        for (int v = 0; v < inner.Verts; v++) triOfVertex[v] = [];
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++) triOfVertex[inner.Indices[t * 3 + k]].Add(t);
        var island = new int[triCount];
        // An island id of -1 marks a triangle not yet visited.
        Array.Fill(island, -1);
        int islands = 0, lowered = 0;
        for (int t = 0; t < triCount; t++)
        {
            if (!hide[t] || island[t] >= 0) continue;
            var members = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(t);
            // The id is set when a triangle is enqueued, so no triangle enters the queue twice.
            island[t] = islands;
            while (queue.Count > 0)
            {
                int x = queue.Dequeue();
                members.Add(x);
                for (int k = 0; k < 3; k++)
                    foreach (int y in triOfVertex[inner.Indices[x * 3 + k]])
                        if (hide[y] && island[y] < 0) { island[y] = islands; queue.Enqueue(y); }
            }
            // The island is counted before the size test, so small islands still add to Islands.
            islands++;
            // With minIslandTris 60, an island of 59 covered triangles is drawn again.
            if (members.Count < minIslandTris)
            {
                foreach (int x in members) hide[x] = false;
                continue;
            }
            // An island counts as lowered only if every vertex of every member lies below the
            // waist in frame 0; touching the waist is enough to disqualify it.
            if (waistY is float wy && members.All(x => Enumerable.Range(0, 3).All(k => frame0[(int)inner.Indices[x * 3 + k] * 3 + 1] < wy)))
                lowered++;
        }

        // 描く三角形の周りの輪を残す（辺の長さの平均で keepRimCm を輪の数にする）。
        double edgeSum = 0;
        // The mean edge length is estimated from the first edge (a to b) of each triangle.
        for (int t = 0; t < triCount; t++)
            edgeSum += (V(frame0, inner.Indices[t * 3]) - V(frame0, inner.Indices[t * 3 + 1])).Length();
        float meanEdge = (float)(edgeSum / triCount);
        // keepRimCm 3 with a mean edge of 1.2 gives ceil(2.5) = 3 rings. A zero mean gives no
        // rings.
        int keepRings = meanEdge > 1e-6f ? (int)MathF.Ceiling(keepRimCm / meanEdge) : 0;
        for (int r = 0; r < keepRings; r++)
        {
            // Drawn vertices are gathered before any triangle is unhidden, so each pass grows the
            // drawn area by exactly one ring of triangles.
            var drawnVertex = new bool[inner.Verts];
            for (int t = 0; t < triCount; t++)
                if (!hide[t]) for (int k = 0; k < 3; k++) drawnVertex[inner.Indices[t * 3 + k]] = true;
            for (int t = 0; t < triCount; t++)
                if (hide[t] && Enumerable.Range(0, 3).Any(k => drawnVertex[inner.Indices[t * 3 + k]])) hide[t] = false;
        }

        // Surviving triangles keep their original order.
        var kept = new List<uint>(inner.Indices.Length);
        int hidden = 0;
        for (int t = 0; t < triCount; t++)
        {
            if (hide[t]) { hidden++; continue; }
            kept.Add(inner.Indices[t * 3]); kept.Add(inner.Indices[t * 3 + 1]); kept.Add(inner.Indices[t * 3 + 2]);
        }
        // Only Indices is replaced; the other members of inner are carried over as they are.
        return new Result(inner with { Indices = [.. kept] }, hidden, kept.Count / 3, coveredAll, coveredOnce, islands, lowered, "");
    }

    /// <summary>
    /// 外側の服 other に隠れる三角形を外す。mask は内側の服の見る点、outerIsFront または outWins なら外側の服の覆いの面。
    /// outWins なら内側の服の見る点は hiddenLower。keepBelowY（腰の高さ）があれば、それより下の島を数える。
    /// </summary>
    public static Result HideUnderOther(BakeData inner, BakeData other, bool[] mask, bool outerIsFront = false,
        bool outWins = false, float? keepBelowY = null, bool[]? hiddenLower = null) =>
        Apply(inner, other, 10, 3f, 8f, 3f, false, 60, outWins ? hiddenLower : outerIsFront ? null : mask,
            outWins || outerIsFront ? mask : null, false, keepBelowY);

    /// <summary>外側の服に場面全体で隠れる三角形を外す。</summary>
    public static Result Bake(BakeData inner, GarmentBaker.Garment outer, BakeData outerBake) =>
        Apply(inner, outerBake, 10, 3f, 8f, 3f, false, 60, null, OuterFace(outer, outerBake), false, null);

    /// <summary>
    /// Bake と同じだが、袖の付いた外側の服なら袖の下も見る。腰の高さがあれば、それより下の島を数える。
    /// </summary>
    public static Result BakeMany(BakeData inner, GarmentBaker.Garment outer, BakeData outerBake, float? waistY)
    {
        // Uses the same fixed settings as Bake. Because lowerOnly is false, waistY here only
        // counts lowered regions and hides nothing differently.
        var r = Apply(inner, outerBake, 10, 3f, 8f, 3f, false, 60, null, OuterFace(outer, outerBake), false, waistY);
        string note = outer.Input.HasSleeves ? "（袖の下も見た）" : "（胴だけを見た）";
        return r with { SleeveNote = note };
    }

    static bool[]? OuterFace(GarmentBaker.Garment outer, BakeData outerBake)
    {
        var face = outer.Input.HasSleeves ? outer.Input.TorsoOrSleeveVertex : outer.Input.TorsoVertex;
        // The face mask is used only when its length matches the outer vertex count; otherwise
        // every outer triangle can block.
        return face.Length == outerBake.Verts ? face : null;
    }

    /// <summary>
    /// Builds a uniform hash grid. Each outer triangle is listed in every cell its bounding box
    /// overlaps, and a triangle is admitted only if all three of its vertices are in the mask.
    /// </summary>
    static Dictionary<(int, int, int), List<int>> Grid(BakeData outer, int f, bool[]? mask, float cell)
    {
        var grid = new Dictionary<(int, int, int), List<int>>();
        var p = outer.Frame(f);
        for (int t = 0; t < outer.TriangleCount; t++)
        {
            uint a = outer.Indices[t * 3], b = outer.Indices[t * 3 + 1], c = outer.Indices[t * 3 + 2];
            if (mask != null && !(mask[a] && mask[b] && mask[c])) continue;
            var pa = V(p, a); var pb = V(p, b); var pc = V(p, c);
            var lo = Vector3.Min(pa, Vector3.Min(pb, pc)); var hi = Vector3.Max(pa, Vector3.Max(pb, pc));
            // Floor keeps negative coordinates in the right cell: -0.5 with a cell of 2 falls in
            // cell -1.
            for (int x = Cell(lo.X, cell); x <= Cell(hi.X, cell); x++)
                for (int y = Cell(lo.Y, cell); y <= Cell(hi.Y, cell); y++)
                    for (int z = Cell(lo.Z, cell); z <= Cell(hi.Z, cell); z++)
                    {
                        if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = [];
                        list.Add(t);
                    }
        }
        return grid;
    }

    /// <summary>
    /// Walks the ray in half-cell steps to rayCm plus half a cell. Every triangle listed in a
    /// visited cell is tested exactly with TriMath.RayHit.
    /// </summary>
    static bool Hits(Dictionary<(int, int, int), List<int>> grid, ReadOnlySpan<float> p, uint[] tris, Vector3 o, Vector3 d, float rayCm, float cell)
    {
        // A cell reached by two steps is searched only once.
        var seen = new HashSet<(int, int, int)>();
        for (float s = 0; s <= rayCm + cell * 0.5f; s += cell * 0.5f)
        {
            var q = o + d * s;
            var key = (Cell(q.X, cell), Cell(q.Y, cell), Cell(q.Z, cell));
            if (!seen.Add(key) || !grid.TryGetValue(key, out var list)) continue;
            foreach (int t in list)
            {
                float h = TriMath.RayHit(o, d, V(p, tris[t * 3]), V(p, tris[t * 3 + 1]), V(p, tris[t * 3 + 2]));
                // A NaN result counts as a miss. A hit must lie past 1e-3 so the ray's own start
                // does not count, and no farther than rayCm.
                if (!float.IsNaN(h) && h > 1e-3f && h <= rayCm) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts each undirected edge. An edge used by only one triangle is open, and both its ends
    /// become rim vertices.
    /// </summary>
    static bool[] RimVertices(uint[] tris, int count)
    {
        var edges = new Dictionary<(uint, uint), int>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                uint a = tris[t + e], b = tris[t + (e + 1) % 3];
                // The key is ordered so that a→b and b→a count as the same edge.
                var key = a < b ? (a, b) : (b, a);
                edges[key] = edges.GetValueOrDefault(key) + 1;
            }
        var rim = new bool[count];
        foreach (var ((a, b), k) in edges)
            if (k == 1) { rim[a] = true; rim[b] = true; }
        return rim;
    }

    /// <summary>
    /// Reads vertex i from a flat x,y,z array at offset 3i.
    /// </summary>
    static Vector3 V(ReadOnlySpan<float> xyz, uint i) => new(xyz[(int)i * 3], xyz[(int)i * 3 + 1], xyz[(int)i * 3 + 2]);

    static int Cell(float v, float cell) => (int)MathF.Floor(v / cell);
}
