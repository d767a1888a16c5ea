/*
 * Fields of the lost closure classes that the timing and pose-sweep checks run on. `bod` carries
 * the page, the output folder, the finished rows and whether shots are saved for each styling
 * operation; `sqj` sums how far garment vertices moved between two reads. `PoseSweep` carries the
 * azimuths and times to sweep, the reference poses it is compared against, and through `zbs` the
 * page, the bone reader and the proof image paths. `LearnStillsRun` carries the learn stills run:
 * its folder, filter, counters and the sample actors whose looks the shots start from.
 */
using System.Globalization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private sealed partial class bod
    {
        internal DemoPage xlr;
        internal CultureInfo inv = CultureInfo.InvariantCulture;
        internal string dir = "";
        internal bool shots;
        internal List<OpRow> rows = new();

        /// <summary>
        /// 二つの読みの間に衣服の頂点がどれだけ動いたか：頂点の数・最大と平均の移動（cm）。長さが違えば数だけ。
        /// </summary>
        internal string sqj(float[] before, float[] after)
        {
            if (before.Length != after.Length)
                return $"頂点 {before.Length / 3}→{after.Length / 3}";
            int n = before.Length / 3;
            double max = 0, sum = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = after[3 * i] - before[3 * i], dy = after[3 * i + 1] - before[3 * i + 1], dz = after[3 * i + 2] - before[3 * i + 2];
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                sum += d;
                if (d > max) max = d;
            }
            return string.Create(inv, $"頂点 {n}・動き 最大 {max:0.00}・平均 {(n > 0 ? sum / n : 0):0.000}cm");
        }
    }

    private sealed partial class PoseSweep
    {
        internal IReadOnlyList<double> azs = [0d];
        internal IReadOnlyList<double> times = [];
        internal Dictionary<double, float[]> reference = new();
        internal SweepScope zbs;
    }

    /// <summary>姿勢の掃引が使うページ・骨の読み手・証拠の画の置き場。</summary>
    private sealed class SweepScope
    {
        internal DemoPage zbn;
        internal Func<float[]> zbr;
        internal string source = "";
        internal string root = "";
        internal CultureInfo inv = CultureInfo.InvariantCulture;
    }

    private sealed partial class LearnStillsRun
    {
        internal DemoPage Page;
        internal string dir = "";
        internal HashSet<string>? only;
        internal int ok;
        internal int ng;
        internal IReadOnlyList<NorroRia.Storage.ActorStore.Actor> samples = [];

        /// <summary>見本の演者の外見の写し（撮るたびに替えるので元は触らない）。</summary>
        internal System.Text.Json.Nodes.JsonObject LookFor(string actor) =>
            (System.Text.Json.Nodes.JsonObject)samples.First(s => s.Id == actor).Appearance.DeepClone();
    }
}
