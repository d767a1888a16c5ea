/*
 * Helpers of HeldPrepareAsync: the seat boxes shifted for the shoe lift, a closed box mesh for a
 * chair box used as a fixed wall, the count of vertices still flapping during the held pose, and
 * the unposing of a settled garment frame against the last body frame.
 */
using System.Globalization;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// 靴で体が持ち上がる分（shellLiftCm）だけ、体のノードから見た箱を下げる。持ち上げが無ければそのまま。
    /// </summary>
    private IReadOnlyList<SitPlan.Box> ShoeShiftedBoxes(IReadOnlyList<SitPlan.Box> boxes, SceneAssembler sc,
        BodySeedSkin.Result bodySkin, string actorId, double? shellLiftCm)
    {
        if (shellLiftCm is not { } lift || lift <= 0) return boxes;
        float dy = (float)lift;
        Log(string.Create(CultureInfo.InvariantCulture, $"[Held] {actorId} 靴の持ち上げ {dy:0.00}cm だけ椅子の箱を下げる（{boxes.Count} 個）"));
        return boxes.Select(b => b with { CenterCm = b.CenterCm with { Y = b.CenterCm.Y - dy } }).ToList();
    }

    /// <summary>箱の 8 隅と外向きの 12 三角形を、動かない frames コマの焼きにする（cm）。</summary>
    private static BakeData BoxBake(SitPlan.Box box, int frames)
    {
        Vector3 lo = box.Min, hi = box.Max;
        var pos = new float[frames * 24];
        for (int f = 0; f < frames; f++)
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 picks X, bit 1 Y and bit 2 Z from the max corner.
                pos[f * 24 + i * 3] = (i & 1) != 0 ? hi.X : lo.X;
                pos[f * 24 + i * 3 + 1] = (i & 2) != 0 ? hi.Y : lo.Y;
                pos[f * 24 + i * 3 + 2] = (i & 4) != 0 ? hi.Z : lo.Z;
            }
        uint[] idx =
        {
            0, 2, 1, 1, 2, 3,   // -Z
            4, 5, 6, 5, 7, 6,   // +Z
            0, 4, 2, 2, 4, 6,   // -X
            1, 3, 5, 3, 7, 5,   // +X
            0, 1, 4, 1, 5, 4,   // -Y
            2, 6, 3, 3, 6, 7,   // +Y
        };
        return new BakeData(pos, frames, 0, 8, 1f / 60f, idx);
    }

    /// <summary>
    /// 座ったまま止まっている間（最後の HeldHoldFrames の後半）に、最後のコマから 0.5cm より離れる
    /// 頂点を、はためく点として数える。文は服ごとの数。
    /// </summary>
    private static (int flaps, string text) HeldFlap(Dictionary<string, BakeData> baked)
    {
        int total = 0;
        var parts = new List<string>();
        foreach (var (gid, data) in baked)
        {
            int last = data.Frames - 1;
            int from = Math.Max(0, data.Frames - HeldHoldFrames / 2);
            var end = data.Frame(last).ToArray();
            int n = 0;
            for (int v = 0; v < data.Verts; v++)
            {
                for (int f = from; f < last; f++)
                {
                    var p = data.Frame(f);
                    float dx = p[v * 3] - end[v * 3], dy = p[v * 3 + 1] - end[v * 3 + 1], dz = p[v * 3 + 2] - end[v * 3 + 2];
                    if (dx * dx + dy * dy + dz * dz > 0.25f) { n++; break; }
                }
            }
            total += n;
            parts.Add($"{gid} {n}");
        }
        return (total, $"はためく点 {total}（{string.Join("・", parts)}）");
    }

    /// <summary>
    /// 落ち着いた形を、最後の体のコマ K（骨ごと 12 数）の重み付きの変換から戻して休みの形にする。
    /// 重みの変換が解けない頂点はそのまま残し、その数を返す。
    /// </summary>
    private static (float[] unposed, int unnit) Unpose(float[] settled, int[] idx, float[] w, float[] K)
    {
        int n = settled.Length / 3, bad = 0;
        var rest = new float[settled.Length];
        for (int v = 0; v < n; v++)
        {
            // The blended 3x4 transform, laid out as SkinFrame reads it: three columns, then the
            // translation.
            var m = new float[12];
            for (int k = 0; k < 4; k++)
            {
                float s = w[v * 4 + k];
                if (s <= 0) continue;
                int a = idx[v * 4 + k] * 12;
                for (int j = 0; j < 12; j++) m[j] += K[a + j] * s;
            }
            var M = new Matrix4x4(m[0], m[1], m[2], 0, m[3], m[4], m[5], 0, m[6], m[7], m[8], 0, m[9], m[10], m[11], 1);
            var p = new Vector3(settled[v * 3], settled[v * 3 + 1], settled[v * 3 + 2]);
            if (!Matrix4x4.Invert(M, out var inv) || float.IsNaN(inv.M11))
            {
                bad++;
                rest[v * 3] = p.X; rest[v * 3 + 1] = p.Y; rest[v * 3 + 2] = p.Z;
                continue;
            }
            var r = Vector3.Transform(p, inv);
            rest[v * 3] = r.X; rest[v * 3 + 1] = r.Y; rest[v * 3 + 2] = r.Z;
        }
        return (rest, bad);
    }
}
