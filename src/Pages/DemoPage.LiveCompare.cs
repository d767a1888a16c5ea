/*
 * The comparison behind the light live check: the per-frame path runs one evaluator from the first
 * frame to the last, as playback does, while the prebake (BakeAll) splits the frames into chunks,
 * each with its own evaluator. CompareWithPrebakeAsync builds both from the poses the scene was
 * opened with and logs, per garment, how far the two drift apart (DescribeDiff).
 */
using System.Diagnostics;
using NorroRia.Bake;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>毎フレーム方式（一つの評価器で頭から順に）と作り置き（BakeAll）を比べ、服ごとの差をログに出す</summary>
    private async Task CompareWithPrebakeAsync(LightGarments.LivePlan plan)
    {
        if (_lastPoses is not { } poses) { Log("[Live] 比較：体の姿が無い（比べない）"); return; }
        var sw = Stopwatch.StartNew();
        var (prebake, live) = await Task.Run(() =>
        {
            var pre = plan.BakeAll(poses);
            int frames = poses.Frames, bones = poses.BoneCount;
            var pos = plan.Garments.Select(g => new float[(long)frames * g.Verts * 3]).ToArray();
            var w = plan.NewLive();
            for (int f = 0; f < frames; f++)
            {
                w.Evaluate(poses.Matrices, f * bones * 12);
                for (int gi = 0; gi < plan.Garments.Length; gi++)
                    Array.Copy(w.Out[gi], 0, pos[gi], (long)f * plan.Garments[gi].Verts * 3, plan.Garments[gi].Verts * 3);
            }
            var seq = new Dictionary<string, BakeData>(StringComparer.Ordinal);
            for (int gi = 0; gi < plan.Garments.Length; gi++)
            {
                var g = plan.Garments[gi];
                seq[g.Id] = new BakeData(pos[gi], frames, poses.LeadIn, g.Verts, poses.Dt, g.DrawIndices);
            }
            return (pre, seq);
        });
        foreach (var g in plan.Garments)
            Log($"[Live] 作り置きとの比較 {g.Id}：{DescribeDiff(live[g.Id], prebake[g.Id], poses.LeadIn)}");
        Log($"[Live] 作り置きとの比較 {plan.Garments.Length} 着・{poses.Frames} フレーム {sw.Elapsed.TotalSeconds:0.0} 秒");
    }
}
