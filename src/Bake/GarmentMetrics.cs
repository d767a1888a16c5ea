/*
 * Measures fitted garments for checks: EdgeStretch compares each unique mesh edge against its rest
 * length over sampled bake frames, SelfIntersections counts crossings in the rest pose and in one
 * chosen frame through MeshSelfIntersection, and CountMagenta counts leftover placeholder-coloured
 * pixels in a rendered PNG. The helpers read positions as flat x, y, z floats, three per vertex,
 * and skip indices at or beyond the garment's vertex count.
 */
using NorroRia.Pattern;

namespace NorroRia.Bake;

/// <summary>
/// 焼いた服の測り方（伸び・自分自身との貫通・埋め色の残り）。
/// </summary>
public static class GarmentMetrics
{
    /// <summary>
    /// 辺ごと最大の伸び（原型寸法に対し）。<paramref name="every"/> フレームおきに測る。
    /// </summary>
    public static Stretch EdgeStretch(LightGarments.LivePlan plan, IReadOnlyDictionary<string, BakeData> bakes, int every = 2)
    {
        // Starts at zero stretch, frame -1 and an empty id, so if no garment has a bake or no edge
        // ever lengthens, that record is returned unchanged.
        var worst = new Stretch(0, "", -1, 0);
        foreach (var g in plan.Garments)
        {
            if (!bakes.TryGetValue(g.Id, out var bake)) continue;
            var edges = Edges(g.DrawIndices, (int)g.Verts);
            // The A-pose is the reference only when it holds as many floats as Rest; otherwise
            // Rest is used.
            var rest = g.APose.Length == g.Rest.Length ? g.APose : g.Rest;
            var restLen = new float[edges.Length];
            for (var e = 0; e < edges.Length; e++) restLen[e] = Length(rest, edges[e].a, edges[e].b);
            // Samples from LeadIn onward, for example LeadIn 10, Frames 15, every 2 gives frames
            // 10, 12 and 14.
            for (var f = bake.LeadIn; f < bake.Frames; f += every)
            {
                var span = bake.Frame(f);
                var m = 0f;
                var over = 0;
                for (var e = 0; e < edges.Length; e++)
                {
                    // Only lengthening counts, because shortened edges give a negative d that
                    // never raises m.
                    var d = Length(span, edges[e].a, edges[e].b) - restLen[e];
                    if (d > m) m = d;
                    if (d > 1f) over++;
                }
                // Strict comparison keeps the first frame that reaches the maximum; the over-1 cm
                // count reported is for that frame only.
                if (m > worst.MaxCm) worst = new Stretch(m, g.Id, f, over);
            }
        }
        return worst;
    }

    /// <summary>
    /// 自分自身同士の貫通の数（A姿勢一度・指定フレーム一度）。1 回の確かめは
    /// <paramref name="maxSecondsEach"/> 秒で打ち切り、打ち切ったものには印を付ける。
    /// </summary>
    public static (int pose, int frame, string det) SelfIntersections(LightGarments.LivePlan plan,
        IReadOnlyDictionary<string, BakeData> bakes, int frame,
        double maxSecondsEach = 10)
    {
        var pose = 0;
        var frameSum = 0;
        var det = new List<string>();
        foreach (var g in plan.Garments)
        {
            var tris = new List<int[]>(g.DrawIndices.Length / 3);
            // Triangles with any index outside the vertex range are dropped, matching the
            // filtering in Edges.
            for (var k = 0; k + 2 < g.DrawIndices.Length; k += 3)
                if (g.DrawIndices[k] < g.Verts && g.DrawIndices[k + 1] < g.Verts && g.DrawIndices[k + 2] < g.Verts)
                    tris.Add([(int)g.DrawIndices[k], (int)g.DrawIndices[k + 1], (int)g.DrawIndices[k + 2]]);
            var rest = g.APose.Length == g.Rest.Length ? g.APose : g.Rest;
            var m0 = MeshSelfIntersection.Check(ToVec(rest), tris, maxSecondsEach);
            pose += m0.Crossings;
            var fr = "";
            // The frame check is skipped for a negative frame, a garment without a bake, or a
            // frame past the bake's end.
            if (frame >= 0 && bakes.TryGetValue(g.Id, out var bake) && frame < bake.Frames)
            {
                var span = bake.Frame(frame);
                var m = MeshSelfIntersection.Check(ToVec(span.ToArray()), tris, maxSecondsEach);
                frameSum += m.Crossings;
                fr = $"・フレーム {frame} {m.Crossings}" + (m.Truncated ? "（打ち切り）" : "");
            }
            det.Add($"{g.Id} A姿勢 {m0.Crossings}" + (m0.Truncated ? "（打ち切り）" : "") + fr);
        }
        return (pose, frameSum, string.Join("／", det));
    }

    /// <summary>埋め色（マゼンタに近い色）が残っている画素数。</summary>
    public static int CountMagenta(string png)
    {
        using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(png);
        var n = 0;
        img.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    ref var p = ref row[x]; int r = p.R, gr = p.G, b = p.B;
                    var mn = Math.Min(r, b);
                    var mx = Math.Max(r, b);
                    // Counts pixels whose red and blue are both at least 40, whose green is under
                    // a third of the smaller of them, and where red and blue lie within a quarter
                    // of the larger; for example 200, 30, 180 gives 90 < 180 and 80 < 200, so it
                    // counts.
                    if (mn >= 40 && gr * 3 < mn && (mx - mn) * 4 < mx) n++;
                }
            }
        });
        return n;
    }

    /// <summary>重複を除いた辺。</summary>
    static (int a, int b)[] Edges(uint[] idx, int verts)
    {
        var set = new HashSet<long>();
        var list = new List<(int, int)>();
        for (var k = 0; k + 2 < idx.Length; k += 3)
            for (var i = 0; i < 3; i++)
            {
                int a = (int)idx[k + i], b = (int)idx[k + (i + 1) % 3];
                // Degenerate edges and out-of-range indices are skipped.
                if (a == b || a >= verts || b >= verts) continue;
                // Ordering the pair lets (3,1) and (1,3) from neighbouring triangles pack into the
                // same key, with a in the upper 32 bits and b in the lower.
                if (a > b) (a, b) = (b, a);
                if (set.Add((long)a << 32 | (uint)b)) list.Add((a, b));
            }
        return list.ToArray();
    }

    static float Length(ReadOnlySpan<float> p, int a, int b)
    {
        var dx = p[a * 3] - p[b * 3]; var dy = p[a * 3 + 1] - p[b * 3 + 1]; var dz = p[a * 3 + 2] - p[b * 3 + 2];
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    static Vec3[] ToVec(float[] p)
    {
        // Floats beyond the last full multiple of three are ignored.
        var v = new Vec3[p.Length / 3];
        for (var i = 0; i < v.Length; i++) v[i] = new(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
        return v;
    }

    /// <summary>辺ごと最大の伸び（cm）と、それを出した服・フレーム・1 cm 超の辺の数。</summary>
    public sealed record Stretch(float MaxCm, string Garment, int Frame, int EdgesOver1Cm);
}
