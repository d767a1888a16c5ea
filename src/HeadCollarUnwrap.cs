/*
 * Builds per-vertex UVs for a body mesh from the open edge of a face mesh. ExtractRingWithUv welds
 * face vertices by position, keeps the edges used by a single triangle and walks them into one
 * ordered loop. Build turns that loop into arc-length fractions and gives every body vertex the
 * fraction and distance of its nearest loop point. It then writes u and v triangle by triangle,
 * unwrapping u across the loop's start. RingUv runs the same walk to return the face's own UVs in
 * the same loop order, and no state is kept between calls.
 */
using System.Numerics;

namespace NorroRia;

public static class HeadCollarUnwrap
{
    /// <summary>
    /// Settings for the UV band around the face mesh's boundary loop. ReachCm is how far
    /// from the loop a body vertex may lie and still count as inside the band; beyond it
    /// v is clamped. Height is the band's number of texel rows, used to place v on texel
    /// centres. Width is the band's texel width, reported in the summary.
    /// </summary>
    public sealed record Options(
        float ReachCm = 12.0f,
        int Width = 1024,
        int Height = 256);

    /// <summary>
    /// Outputs: one UV pair per body vertex (u = position along the loop, v = distance
    /// from the loop relative to ReachCm) and diagnostics.
    /// </summary>
    public sealed record Result(
        float[] Uv,
        int VerticesInReach,
        int TwistedTriangles,
        float RingLengthCm,
        int RingPoints,
        string Summary);

    public static Result Build(
        IReadOnlyList<Vector3> bodyPositions,
        IReadOnlyList<int> bodyIndices,
        IReadOnlyList<Vector3> facePositions,
        IReadOnlyList<int> faceIndices,
        Options options)
    {
        // Fewer than three points means no boundary was found, as with a closed face mesh, or the
        // walk stopped early, and no band can be laid out.
        var ring = ExtractRing(facePositions, faceIndices);
        if (ring.Count < 3)
        {
            throw new InvalidDataException($"顔メッシュの境界の輪が作れない（{ring.Count} 点）。");
        }

        // Arc length of each ring point as a fraction of the whole loop; the sum is the
        // loop's total length.
        var ringLengthCm = 0.0f;
        // Before normalising, cumulative[i] holds the length up to point i, and the total includes
        // the closing edge from the last point back to the first. For example, a square loop of
        // side 2 gives 0, 2, 4, 6 with total 8, which become 0, 0.25, 0.5, 0.75.
        var cumulative = new float[ring.Count];
        for (var i = 0; i < ring.Count; i++)
        {
            cumulative[i] = ringLengthCm;
            ringLengthCm += Vector3.Distance(ring[i], ring[(i + 1) % ring.Count]);
        }
        for (var i = 0; i < cumulative.Length; i++)
        {
            cumulative[i] /= ringLengthCm;
        }

        // Each corner takes the loop position of its nearest ring point and its distance
        // to that point.
        var s = new float[bodyPositions.Count];
        var cornerT = new float[bodyPositions.Count];
        var inReach = 0;
        // This is a brute-force search over every ring point for every body vertex. Because s
        // snaps to ring points, u takes only ring.Count distinct values before wrapping.
        for (var corner = 0; corner < bodyPositions.Count; corner++)
        {
            var nearest = 0;
            var nearestDistSq = float.MaxValue;
            for (var i = 0; i < ring.Count; i++)
            {
                var distSq = Vector3.DistanceSquared(bodyPositions[corner], ring[i]);
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = i;
                }
            }

            s[corner] = cumulative[nearest];
            cornerT[corner] = MathF.Sqrt(nearestDistSq);
            // inReach only feeds the summary and Result; vertices beyond reach still get UVs, with
            // v clamped to the last row.
            if (cornerT[corner] <= options.ReachCm)
            {
                inReach++;
            }
        }

        // Vertices that no valid triangle references keep the default 0,0.
        var uv = new float[bodyPositions.Count * 2];

        void Write(int corner, float u)
        {
            uv[corner * 2] = u;
            // v maps distance onto texel-row centres: with Height 256, distance 0 gives 0.5/256 ≈
            // 0.00195, and ReachCm or more gives 255.5/256 ≈ 0.998.
            var vrc = Math.Clamp(cornerT[corner] / options.ReachCm, 0.0f, 1.0f);
            uv[corner * 2 + 1] = (0.5f + vrc * (options.Height - 1)) / options.Height;
        }

        // Within a triangle, u is unwrapped relative to the corner closest to the ring, so a
        // triangle across the loop's start does not span the whole band.
        var twisted = 0;
        // Indices are read as a flat triangle list, and a trailing incomplete triple is ignored.
        for (var t = 0; t + 2 < bodyIndices.Count; t += 3)
        {
            var ia = bodyIndices[t];
            var ib = bodyIndices[t + 1];
            var ic = bodyIndices[t + 2];
            // A triangle that names a vertex past the body positions is skipped whole.
            if (ia >= s.Length || ib >= s.Length || ic >= s.Length)
            {
                continue;
            }

            // The anchor is the loop position of the corner nearest the ring; on equal distances
            // the earlier corner wins.
            var anchor = cornerT[ia] <= cornerT[ib]
                ? (cornerT[ia] <= cornerT[ic] ? s[ia] : s[ic])
                : (cornerT[ib] <= cornerT[ic] ? s[ib] : s[ic]);
            // For example, anchor 0.95 and s 0.02 give u 1.02, which keeps the triangle narrow, so
            // u can lie slightly outside 0..1.
            var ua = Wrap(s[ia], anchor);
            var ub = Wrap(s[ib], anchor);
            var uc = Wrap(s[ic], anchor);

            // A triangle that still spans more than a quarter of the loop after unwrapping, with
            // some corner inside the band, is counted as twisted, but its UVs are written anyway.
            if (MathF.Max(MathF.Max(ua, ub), uc) - MathF.Min(MathF.Min(ua, ub), uc) > 0.25f
                && MathF.Min(MathF.Min(cornerT[ia], cornerT[ib]), cornerT[ic])
                   <= options.ReachCm)
            {
                twisted++;
            }

            // Each triangle overwrites its corners, so a shared vertex keeps the u from the last
            // triangle in index order that uses it.
            Write(ia, ua);
            Write(ib, ub);
            Write(ic, uc);
        }

        var summary =
            $"襟の展開: 輪 {ring.Count} 点・周長 {ringLengthCm:F1}cm、"
            + $"帯 {options.Width}×{options.Height}（外へ {options.ReachCm:F0}cm）、"
            + $"帯に入った角 {inReach}/{bodyPositions.Count}、ねじれた三角形 {twisted}";
        return new Result(uv, inReach, twisted, ringLengthCm, ring.Count, summary);
    }

    // The UVs of the face mesh's boundary loop, in loop order.
    public static List<Vector2> RingUv(
        IReadOnlyList<Vector3> facePositions,
        IReadOnlyList<Vector2> faceUvs,
        IReadOnlyList<int> faceIndices)
    {
        // Given the same face positions and indices, this order matches the ring Build uses,
        // because both go through the same walk.
        return ExtractRingWithUv(facePositions, faceUvs, faceIndices).Select(r => r.uv).ToList();
    }

    private static float Wrap(float s, float anchor)
    {
        // s is shifted by a whole loop when it lies more than half a loop from the anchor, so the
        // result stays within half a loop of it.
        if (s - anchor > 0.5f)
        {
            return s - 1.0f;
        }
        if (anchor - s > 0.5f)
        {
            return s + 1.0f;
        }
        return s;
    }

    private static List<Vector3> ExtractRing(
        IReadOnlyList<Vector3> positions,
        IReadOnlyList<int> indices)
    {
        // The zero UV array only satisfies the shared routine, which here is used for positions
        // alone.
        var uvs = new Vector2[positions.Count];
        return ExtractRingWithUv(positions, uvs, indices).Select(r => r.position).ToList();
    }

    // The loop's edges, looked up by position rather than by index: UV seams and sharp
    // creases split a vertex into several indices at the same point, and such a seam
    // would otherwise look like a boundary although the surface next to it is closed.
    // Returns the welded loop points in loop order, each with the UV of the first vertex
    // welded into it.
    private static List<(Vector3 position, Vector2 uv)> ExtractRingWithUv(
        IReadOnlyList<Vector3> positions,
        IReadOnlyList<Vector2> uvs,
        IReadOnlyList<int> indices)
    {
        var welded = new List<(Vector3 position, Vector2 uv)>();
        var cell = new Dictionary<(long, long, long), int>();
        var weldedId = new int[positions.Count];

        for (var vertex = 0; vertex < positions.Count; vertex++)
        {
            var p = positions[vertex];
            // Positions are bucketed on a 0.001 grid by rounding, and vertices landing in the same
            // cell become one welded point that keeps the first vertex's position and UV.
            var key = (
                (long)MathF.Round(p.X / 0.001f),
                (long)MathF.Round(p.Y / 0.001f),
                (long)MathF.Round(p.Z / 0.001f));
            if (!cell.TryGetValue(key, out var id))
            {
                id = welded.Count;
                cell[key] = id;
                welded.Add((p, vertex < uvs.Count ? uvs[vertex] : Vector2.Zero));
            }
            weldedId[vertex] = id;
        }

        var edgeCount = new Dictionary<(int, int), int>();
        for (var t = 0; t + 2 < indices.Count; t += 3)
        {
            var a = weldedId[indices[t]];
            var b = weldedId[indices[t + 1]];
            var c = weldedId[indices[t + 2]];
            AddEdge(a, b);
            AddEdge(b, c);
            AddEdge(c, a);
        }

        void AddEdge(int x, int y)
        {
            // Edges are keyed with the smaller id first, so both windings of a triangle count
            // toward the same edge.
            var key = x < y ? (x, y) : (y, x);
            edgeCount[key] = edgeCount.TryGetValue(key, out var count) ? count + 1 : 1;
        }

        var neighbours = new Dictionary<int, List<int>>();
        foreach (var ((x, y), count) in edgeCount)
        {
            // Edges shared by two or more triangles are interior, and only edges used once form
            // the boundary.
            if (count != 1)
            {
                continue;
            }
            neighbours.TryAdd(x, new List<int>());
            neighbours.TryAdd(y, new List<int>());
            neighbours[x].Add(y);
            neighbours[y].Add(x);
        }

        if (neighbours.Count == 0)
        {
            return new List<(Vector3, Vector2)>();
        }

        // Starting from the smallest welded id makes the result repeatable, but only the boundary
        // loop through that point is traced, and any other loops are ignored.
        var start = neighbours.Keys.Min();
        var loop = new List<int> { start };
        var previous = -1;
        while (true)
        {
            var current = loop[^1];
            // The walk takes the first neighbour other than the one it just came from, and -1
            // marks a dead end.
            var next = neighbours[current].FirstOrDefault(v => v != previous, -1);
            if (next < 0 || next == start)
            {
                break;
            }
            previous = current;
            loop.Add(next);
            // This stops the walk when it never returns to start, as when boundary edges branch at
            // a vertex and lead into a cycle that skips the start.
            if (loop.Count > neighbours.Count)
            {
                break;
            }
        }

        return loop.Select(id => welded[id]).ToList();
    }
}
