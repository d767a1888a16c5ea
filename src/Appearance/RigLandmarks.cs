/*
 * Builds named landmark points for a body and derives bone axes from them, plus a head width taken
 * from skin weights. Evaluate starts from the seed's empties in app space and then adds the rig
 * definition's derived points. BoneAxes reads head and tail points from Evaluate's result.
 */
using System.Numerics;
using System.Text.Json;
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 体の種のエンプティとリグ定義（derived_points / bones）から、
/// 目印の座標と骨の向き（head_point → tail_point）を出す。
///
/// 派生点の式は mirror_x / lerp。
/// </summary>
public static class RigLandmarks
{
    /// <summary>エンプティのアプリ座標 + 派生点。入力がそろわない派生点は除く</summary>
    public static Dictionary<string, Vec3> Evaluate(BodySeedSkin.Result seed, JsonElement rigdef)
    {
        var res = new Dictionary<string, Vec3>(StringComparer.Ordinal);
        foreach (var name in seed.BaseEmpties.Keys)
        {
            var p = seed.EmptyInAppSpace(name);
            // Empties with no app-space position are left out.
            if (p is { } v) res[name] = v;
        }
        if (!rigdef.TryGetProperty("derived_points", out var derived) || derived.ValueKind != JsonValueKind.Array) return res;
        bool progress = true;
        // Passes repeat until one adds nothing, so a derived point may depend on one listed after
        // it; each name is added once, which ends the loop.
        while (progress)
        {
            progress = false;
            foreach (var dp in derived.EnumerateArray())
            {
                string name = dp.GetProperty("name").GetString() ?? "";
                // Existing names, empties included, are never overwritten.
                if (name.Length == 0 || res.ContainsKey(name)) continue;
                string kind = dp.TryGetProperty("expression", out var ex) ? ex.GetString() ?? "" : "";
                var inputs = dp.TryGetProperty("inputs", out var ins) && ins.ValueKind == JsonValueKind.Array
                    ? ins.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>();
                // With ratio 0.25, lerp from (0,0,0) to (4,0,0) gives (1,0,0). An unknown kind or
                // inputs that are not ready yet give null, and the point is tried again next pass.
                Vec3? p = kind switch
                {
                    "mirror_x" when inputs.Length == 1 && res.TryGetValue(inputs[0], out var a) => new Vec3(-a.X, a.Y, a.Z),
                    "lerp" when inputs.Length == 2 && res.TryGetValue(inputs[0], out var a) && res.TryGetValue(inputs[1], out var b)
                        => Lerp(a, b, dp.TryGetProperty("ratio", out var rt) && rt.ValueKind == JsonValueKind.Number ? rt.GetDouble() : 0.5),
                    _ => null,
                };
                if (p is { } v) { res[name] = v; progress = true; }
            }
        }
        return res;
    }

    static Vec3 Lerp(Vec3 a, Vec3 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    /// <summary>bones の名前ごとの (頭, 尾) の座標</summary>
    public static Dictionary<string, (Vec3 Head, Vec3 Tail)> BoneAxes(JsonElement rigdef, IReadOnlyDictionary<string, Vec3> landmarks)
    {
        var res = new Dictionary<string, (Vec3, Vec3)>(StringComparer.Ordinal);
        // Bones with a missing head or tail point are skipped; a repeated name keeps the last
        // entry.
        if (!rigdef.TryGetProperty("bones", out var bones) || bones.ValueKind != JsonValueKind.Array) return res;
        foreach (var bn in bones.EnumerateArray())
        {
            string name = bn.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            string head = bn.TryGetProperty("head_point", out var h) ? h.GetString() ?? "" : "";
            string tail = bn.TryGetProperty("tail_point", out var t) ? t.GetString() ?? "" : "";
            if (name.Length > 0 && landmarks.TryGetValue(head, out var hs) && landmarks.TryGetValue(tail, out var ts))
                res[name] = (hs, ts);
        }
        return res;
    }

    /// <summary>頭の左右の幅（頭の骨に重み 0.5 超で付いた頂点の x の幅、cm）。判定できなければ 0。</summary>
    public static double HeadWidthCm(BodySeedSkin.Result seed, int headBone)
    {
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        for (int i = 0; i < seed.VertexCount; i++)
        {
            bool on = false;
            // Each vertex has four influence slots, and any slot with headBone above 0.5 counts.
            for (int w = 0; w < 4; w++)
                if (seed.BoneIndices[i * 4 + w] == headBone && seed.BoneWeights[i * 4 + w] > 0.5f) { on = true; break; }
            if (!on) continue;
            minX = Math.Min(minX, seed.Vertices[i].X); maxX = Math.Max(maxX, seed.Vertices[i].X);
        }
        // Returns 0 when no vertex qualifies or when all of them share one x.
        return maxX > minX ? maxX - minX : 0;
    }
}
