/*
 * Smooths the open edges of a baked garment other than its topmost one (the neck or waist): the
 * cuffs and hems. Every frame, each edge point is drawn halfway toward the mean of its two edge
 * neighbours, LightGarments.HemIters times. With a settled shape the edge keeps its settled
 * outline: only the difference from that outline is smoothed.
 */
using System.Numerics;

namespace NorroRia.Bake;

public static class FitMask
{
    /// <summary>袖口・裾の縁をならす。ならした点の数を返す。</summary>
    public static int SmoothCuffBoundary(BakeData bake, float[]? settled)
    {
        var loops = BoundaryLoops(bake.Indices, bake.Verts);
        if (loops.Count < 2) return 0;
        var f0 = bake.Frame(0).ToArray();
        // 一番高い縁（襟ぐり・腰）はならさない。
        var top = loops.OrderByDescending(l => l.Average(v => f0[v * 3 + 1])).First();
        var smooth = loops.Where(l => l != top && l.Count >= 3).ToList();
        if (smooth.Count == 0 || LightGarments.HemIters <= 0) return 0;
        Parallel.For(0, bake.Frames, f =>
        {
            var pos = bake.Positions.AsSpan(f * bake.Verts * 3, bake.Verts * 3);
            foreach (var loop in smooth)
            {
                int n = loop.Count;
                var off = new Vector3[n];
                for (int it = 0; it < LightGarments.HemIters; it++)
                {
                    for (int i = 0; i < n; i++) off[i] = Offset(pos, settled, loop[i]);
                    for (int i = 0; i < n; i++)
                    {
                        var target = (off[(i + n - 1) % n] + off[(i + 1) % n]) * 0.5f;
                        var d = (target - off[i]) * 0.5f;
                        int v = loop[i];
                        pos[v * 3] += d.X; pos[v * 3 + 1] += d.Y; pos[v * 3 + 2] += d.Z;
                    }
                }
            }
        });
        return smooth.Sum(l => l.Count);
    }

    static Vector3 Offset(Span<float> pos, float[]? settled, int v)
    {
        var p = new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
        return settled == null ? p : p - new Vector3(settled[v * 3], settled[v * 3 + 1], settled[v * 3 + 2]);
    }

    /// <summary>1 枚の三角形にしか使われない辺をつないだ閉じた輪。</summary>
    static List<List<int>> BoundaryLoops(uint[] tris, int verts)
    {
        var count = new Dictionary<(int, int), int>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.GetValueOrDefault(key) + 1;
            }
        return LightGarments.GarmentLoops(count);
    }
}
