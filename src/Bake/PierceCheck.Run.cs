/*
 * Piercing reports for the pierce probe. Run measures one baked skirt or dress against the posed
 * body with BakeCheck and gives the log lines, a summary for a file and, per kind, the frame with
 * the most piercings and the frame of the deepest one. RunV2 reports on a single bake by itself:
 * its size, the largest per-frame move of any vertex and any non-finite positions.
 */
using System.Numerics;
using NorroRia.Pattern;
namespace NorroRia.Bake;

public static partial class PierceCheck
{
    /// <summary>
    /// WorstByKind: 種類ごとに、最も多いフレームと数・最も深い深さとフレーム・場所・点（無ければ null）。
    /// フレームは絶対番号で、無ければ -1。
    /// </summary>
    public sealed record Report(IReadOnlyList<string> Lines, string Summary,
        IReadOnlyDictionary<string, (int MostFrame, int MostCount, float DepthCm, int DeepFrame, string Where, Vector3? Point)> WorstByKind);

    /// <summary>焼いた衣服 1 枚を体の姿勢に当てて貫通を数える。clothMask は服の下で見えない肌の三角形。</summary>
    public static Report Run(BodyPoses poses, BodySeedSkin.Result skin, string garmentId, BakeData bake,
        bool[]? clothMask, int every)
    {
        var r = BakeCheck.Measure(skin, poses, [new BakeCheck.Layer(garmentId, bake)], every, null, clothMask);
        var p = r.Skin;
        var lines = new List<string>
        {
            $"{garmentId}：見た {r.CheckedFrames} コマ・見張る頂点 {r.Watched}",
        };
        lines.AddRange(BakeCheck.Describe(r, bake.LeadIn, bake.Dt).Split('／'));
        if (p.FramesByWhere.Length > 0) lines.Add("場所ごと " + p.FramesByWhere);
        var worst = new Dictionary<string, (int, int, float, int, string, Vector3?)>
        {
            ["肌"] = (p.WorstFrame, p.WorstCount, p.WorstDepthCm, p.WorstDepthFrame, p.WorstWhere, null),
        };
        foreach (var (cloth, between) in r.Cloth)
            worst["服どうし " + cloth] = (between.WorstFrame, between.WorstCount, between.WorstDepthCm, between.WorstDepthFrame, between.WorstWhere, null);
        return new Report(lines, string.Join("\n", lines) + "\n", worst);
    }

    /// <summary>焼いたもの 1 つの報告：大きさ・1 コマで最も大きく動いた頂点・数でない位置。</summary>
    public static string RunV2(BakeData bake, string label)
    {
        float maxMove = 0f; int maxFrame = -1; long bad = 0;
        for (int f = 0; f < bake.Frames; f++)
        {
            var cur = bake.Frame(f);
            for (int i = 0; i < cur.Length; i++) if (!float.IsFinite(cur[i])) bad++;
            if (f == 0) continue;
            var prev = bake.Frame(f - 1);
            for (int v = 0; v < bake.Verts; v++)
            {
                float d = Vector3.Distance(new Vector3(cur[v * 3], cur[v * 3 + 1], cur[v * 3 + 2]),
                    new Vector3(prev[v * 3], prev[v * 3 + 1], prev[v * 3 + 2]));
                if (d > maxMove) { maxMove = d; maxFrame = f; }
            }
        }
        return $"{label}：{bake.Frames} コマ・頂点 {bake.Verts}・三角形 {bake.TriangleCount}・1 コマの最大の動き {maxMove:0.00}cm（{BakeCheck.WhenText(maxFrame, bake.LeadIn, bake.Dt)}）・数でない値 {bad}";
    }
}
