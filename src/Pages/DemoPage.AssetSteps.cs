/*
 * Helpers of the garment-asset build. ShootStepAsync takes the stills of one step set: the scene
 * is paused at each listed time (and at the extra times of the worst skin poke and stretch) and
 * shot whole-body from each azimuth into the given folder; it returns the count and a short note.
 * StepVerdict lists the metrics of a step set that came out worse than the outfit's default set.
 */
using System.Globalization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>段の画：時刻ごと・向きごとに全身を撮る。撮った枚数と短い注</summary>
    private async Task<(int Count, string Note)> ShootStepAsync(string dir, double[] times, float[] azs,
        IReadOnlyList<(string Name, double Seconds)> extra)
    {
        var inv = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(dir);
        var all = times.Select(t => (Name: t.ToString("00.00", inv), Seconds: t))
            .Concat(extra.Select(e => (Name: e.Name + "_" + e.Seconds.ToString("00.00", inv), e.Seconds)))
            .Where(x => _player == null || x.Seconds <= _player.LengthSeconds)
            .ToList();
        var n = 0;
        foreach (var (name, seconds) in all)
        {
            _running = false;
            _clock = seconds;
            _cameraFollowsScene = false;
            foreach (var az in azs)
            {
                await SaveShotAsync(dir, string.Create(inv, $"{name}_{az:0}"), "full_body", az);
                n++;
            }
        }
        return (n, $"画 {n} 枚（{all.Count} 時刻 × {azs.Length} 向き）");
    }

    /// <summary>既定の段より悪くなった指標の一覧（無ければ空）</summary>
    private static List<string> StepVerdict(StepMetrics m, StepMetrics b)
    {
        var inv = CultureInfo.InvariantCulture;
        var worse = new List<string>();
        if (m.SkinDepthCm > b.SkinDepthCm) worse.Add(string.Format(inv, "肌 最深 {0:0.00}cm（既定 {1:0.00}）", m.SkinDepthCm, b.SkinDepthCm));
        if (m.SkinMax > b.SkinMax) worse.Add($"肌の点 {m.SkinMax}（既定 {b.SkinMax}）");
        if (m.ClothDepthCm > b.ClothDepthCm) worse.Add(string.Format(inv, "服どうし 最深 {0:0.00}cm（既定 {1:0.00}）", m.ClothDepthCm, b.ClothDepthCm));
        if (m.ClothMax > b.ClothMax) worse.Add($"服どうしの点 {m.ClothMax}（既定 {b.ClothMax}）");
        if (m.StretchCm > b.StretchCm) worse.Add(string.Format(inv, "伸び {0:0.00}cm（既定 {1:0.00}）", m.StretchCm, b.StretchCm));
        if (m.SelfxAPose > b.SelfxAPose) worse.Add($"自己交差 A 姿勢 {m.SelfxAPose}（既定 {b.SelfxAPose}）");
        if (m.SelfxWorst > b.SelfxWorst) worse.Add($"自己交差 {m.SelfxWorst}（既定 {b.SelfxWorst}）");
        return worse;
    }
}
