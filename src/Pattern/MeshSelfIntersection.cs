/*
 * Counts places where a mesh edge passes through the inside of another triangle that shares no
 * vertex with it. A uniform grid is sized to the longest finite edge, and each triangle is
 * registered in every cell its bounding box touches. Each unique edge then gathers triangles from
 * the cells its own box touches and runs a segment-triangle test on them. A test-count cap and a
 * time budget can stop the edge loop early, marking the Result truncated so its counts are lower
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NorroRia.Pattern;

/// <summary>
/// 三角形メッシュのままの自己交差数え上げ。
///
/// 各一意辺を線分とみなし、その辺の頂点を含まない近傍の三角形を貫くかを調べる
/// （線分対三角形の交差判定）。近傍は最長辺を一辺とする空間格子で絞る。
/// 判定回数と経過時間に上限があり、超えたら打ち切って <see cref="Result.Truncated"/> を立てる。
/// </summary>
public static class MeshSelfIntersection
{
    private const double MaxSecondsDefault = 10.0;
    /// <summary>
    /// Caps the running total of candidate triangles gathered across edges, including ones later
    /// skipped for sharing a vertex.
    /// </summary>
    private const long MaxPairTests = 200_000_000L;
    private const int MaxPairsRecorded = 4096;
    private const int MaxCellSpan = 4;
    private const double Eps = 1e-9;

    /// <param name="vertices">頂点座標</param>
    /// <param name="triangles">長さ3の頂点添字の列</param>
    /// <param name="maxSeconds">打ち切るまでの秒数（省略時10秒）</param>
    public static Result Check(IReadOnlyList<Vec3> vertices, IReadOnlyList<int[]> triangles, double? maxSeconds = null)
    {
        var noSample = new Vec3(double.NaN, double.NaN, double.NaN);
        if (vertices.Count == 0 || triangles.Count == 0)
        {
            return new Result(0, 0, 0, noSample, Array.Empty<int>(), Array.Empty<(int, int)>());
        }

        // The cell edge equals the longest finite mesh edge, so any finite edge or triangle box
        // stretches over at most two cells per axis.
        double cellSize = 0.0;
        foreach (var tri in triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                var p = vertices[tri[k]];
                var q = vertices[tri[(k + 1) % 3]];
                if (!IsFinite(p) || !IsFinite(q)) continue;
                cellSize = Math.Max(cellSize, (q - p).Length());
            }
        }
        // Reached when no finite edge is longer than 1e-9, e.g. every vertex at one point; nothing
        // can cross, and zero edges are reported.
        if (cellSize <= Eps)
        {
            return new Result(0, 0, triangles.Count, noSample, Array.Empty<int>(), Array.Empty<(int, int)>());
        }

        (int, int, int) CellOf(Vec3 p) =>
            ((int)Math.Floor(p.X / cellSize), (int)Math.Floor(p.Y / cellSize), (int)Math.Floor(p.Z / cellSize));

        static bool IsFinite(Vec3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

        // 三角形を外接箱の覆う格子セルに登録する
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int t = 0; t < triangles.Count; t++)
        {
            var a = vertices[triangles[t][0]];
            var b = vertices[triangles[t][1]];
            var c = vertices[triangles[t][2]];
            if (!IsFinite(a) || !IsFinite(b) || !IsFinite(c)) continue;
            var lo = CellOf(new Vec3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))));
            var hi = CellOf(new Vec3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))));
            // A box spanning more than MaxCellSpan cells on an axis is left out of the grid rather
            // than registered in every cell.
            if (hi.Item1 - lo.Item1 > MaxCellSpan || hi.Item2 - lo.Item2 > MaxCellSpan || hi.Item3 - lo.Item3 > MaxCellSpan) continue;
            for (int z = lo.Item3; z <= hi.Item3; z++)
                for (int y = lo.Item2; y <= hi.Item2; y++)
                    for (int x = lo.Item1; x <= hi.Item1; x++)
                    {
                        if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = new List<int>();
                        list.Add(t);
                    }
        }

        // 一意辺
        var edges = new HashSet<(int, int)>();
        foreach (var tri in triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                // Ordering each pair smaller-first merges both directions of a shared edge, so
                // each edge is tested once and i0 is always the smaller index.
                edges.Add(a < b ? (a, b) : (b, a));
            }
        }

        int crossings = 0;
        var sampleAt = noSample;
        var candidates = new HashSet<int>();
        var crossingsByVertex = new int[vertices.Count];
        var pairs = new List<(int, int)>();
        long pairTests = 0;
        bool truncated = false;
        double budget = maxSeconds ?? MaxSecondsDefault;
        var sw = Stopwatch.StartNew();
        int visited = 0;

        foreach (var (i0, i1) in edges)
        {
            // The stopwatch is read only on every 256th edge, while the test cap is checked on
            // each edge; which edges are reached before a cut-off follows the HashSet's
            // enumeration order.
            if (pairTests >= MaxPairTests || (++visited % 256 == 0 && sw.Elapsed.TotalSeconds >= budget))
            {
                truncated = true;
                break;
            }
            var p0 = vertices[i0];
            var p1 = vertices[i1];
            if (!IsFinite(p0) || !IsFinite(p1)) continue;

            // A set is used because a triangle registered in several of the edge's cells would
            // otherwise be tested more than once.
            candidates.Clear();
            var lo = CellOf(new Vec3(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Min(p0.Z, p1.Z)));
            var hi = CellOf(new Vec3(Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y), Math.Max(p0.Z, p1.Z)));
            if (hi.Item1 - lo.Item1 > MaxCellSpan || hi.Item2 - lo.Item2 > MaxCellSpan || hi.Item3 - lo.Item3 > MaxCellSpan) continue;
            for (int z = lo.Item3; z <= hi.Item3; z++)
                for (int y = lo.Item2; y <= hi.Item2; y++)
                    for (int x = lo.Item1; x <= hi.Item1; x++)
                    {
                        if (!grid.TryGetValue((x, y, z), out var list)) continue;
                        foreach (var t in list) candidates.Add(t);
                    }

            pairTests += candidates.Count;
            foreach (var t in candidates)
            {
                var tri = triangles[t];
                // 辺の端点を含む三角形は隣接なので除外
                if (tri[0] == i0 || tri[1] == i0 || tri[2] == i0 || tri[0] == i1 || tri[1] == i1 || tri[2] == i1) continue;
                if (!SegmentCrossesTriangle(p0, p1, vertices[tri[0]], vertices[tri[1]], vertices[tri[2]])) continue;
                if (crossings == 0)
                {
                    // SampleAt is the midpoint of the first crossing edge found and stays NaN when
                    // there is none.
                    sampleAt = new Vec3(0.5 * (p0.X + p1.X), 0.5 * (p0.Y + p1.Y), 0.5 * (p0.Z + p1.Z));
                }
                crossings++;
                // Both endpoints are charged per crossing, so the array sums to twice Crossings.
                crossingsByVertex[i0]++;
                crossingsByVertex[i1]++;
                // Each pair holds the edge's smaller vertex index and the pierced triangle's
                // index, not an edge index; Crossings keeps counting past the cap.
                if (pairs.Count < MaxPairsRecorded) pairs.Add((i0, t));
            }
        }

        return new Result(crossings, edges.Count, triangles.Count, sampleAt, crossingsByVertex, pairs.ToArray())
        {
            Truncated = truncated,
            PairTests = pairTests,
        };
    }

    /// <summary>線分 p0-p1 が三角形 abc の内部を（端や縁を除いて）貫くか。</summary>
    private static bool SegmentCrossesTriangle(Vec3 p0, Vec3 p1, Vec3 a, Vec3 b, Vec3 c)
    {
        var dir = p1 - p0;
        var e1 = b - a;
        var e2 = c - a;
        var pvec = dir.Cross(e2);
        double det = e1.Dot(pvec);
        // A det near zero means the segment runs parallel to the triangle's plane, so coplanar
        // overlaps are never counted.
        if (Math.Abs(det) < Eps) return false;
        double inv = 1.0 / det;
        var tvec = p0 - a;
        double u = tvec.Dot(pvec) * inv;
        // u and v are barycentric coordinates that must fall strictly inside with a 1e-9 margin,
        // so hits on a triangle's border or corner are rejected.
        if (u <= Eps || u >= 0.999999999) return false;
        var qvec = tvec.Cross(e1);
        double v = dir.Dot(qvec) * inv;
        if (v <= Eps || u + v >= 0.999999999) return false;
        // s is the position along p0-p1, 0 at p0 and 1 at p1; requiring it strictly between keeps
        // a triangle merely touched by an endpoint from counting.
        double s = e2.Dot(qvec) * inv;
        return s > Eps && s < 0.999999999;
    }

    public sealed record Result(int Crossings, int TestedEdges, int Triangles, Vec3 SampleAt, int[] CrossingsByVertex, (int, int)[] Pairs)
    {
        public bool Truncated { get; init; }

        public long PairTests { get; init; }

        /// <summary>
        /// A truncated run is never clean, even with zero crossings found, since edges remain
        /// untested.
        /// </summary>
        public bool IsClean => Crossings == 0 && !Truncated;

        public override string ToString()
        {
            string head = Crossings != 0
                ? $"**自己交差{Crossings}件**（辺{TestedEdges}本×三角形{Triangles}枚を検査、" + $"例: ({SampleAt.X:F1},{SampleAt.Y:F1},{SampleAt.Z:F1})）"
                : $"自己交差なし（辺{TestedEdges}本×三角形{Triangles}枚を検査）";
            // PairTests is shown in millions to one decimal, e.g. 12,345,678 becomes 12.3M.
            return head + $"（判定{PairTests / 1e6:F1}M回）" + (Truncated ? "【上限で打ち切り。実際はこれより多い】" : string.Empty);
        }
    }
}
