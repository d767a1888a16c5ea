/*
 * Fields of the lost closure classes that the timing and pose-sweep checks run on. `OpsRun` carries
 * the page, the output folder, the finished rows and whether shots are saved for each styling
 * operation; `DescribeMove` sums how far garment vertices moved between two reads. `PoseSweep` carries the
 * azimuths and times to sweep, the reference poses it is compared against, and through `scope` the
 * page, the bone reader and the proof image paths. `LearnStillsRun` carries the learn stills run:
 * its folder, filter, counters and the sample actors whose looks the shots start from.
 * `SingerPickState` gets the singer popup's handlers: slots rebuilt per count, swaps between slots,
 * and the make and cancel buttons.
 */
using System.Globalization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private sealed partial class OpsRun
    {
        internal DemoPage page;
        internal CultureInfo inv = CultureInfo.InvariantCulture;
        internal string dir = "";
        internal bool shots;
        internal List<OpRow> rows = new();

        /// <summary>
        /// 二つの読みの間に衣服の頂点がどれだけ動いたか：頂点の数・最大と平均の移動（cm）。長さが違えば数だけ。
        /// </summary>
        internal string DescribeMove(float[] before, float[] after)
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
        internal SweepScope scope;
    }

    /// <summary>姿勢の掃引が使うページ・骨の読み手・証拠の画の置き場。</summary>
    private sealed class SweepScope
    {
        internal DemoPage page;
        internal Func<float[]> readPose;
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

    private sealed partial class SingerPickState
    {
        /// <summary>
        /// 枠 i の始めの人：既定の歌い手がいればその人、いなければ同じ番目の人（最後の人まで）。
        /// </summary>
        public string ChoiceAt(int i) =>
            All.Any(a => a.Id == DefaultSingers[i]) ? DefaultSingers[i] : All[Math.Min(i, All.Count - 1)].Id;

        /// <summary>見出し・案内・枠を人数に合わせて組み直す。選んだ人は Chosen に残る。</summary>
        public void ShowSlots()
        {
            Title.Text = NorroRia.Localization.Str.Song_PickSingersTitle(Count);
            Hint.Text = Count == 1
                ? NorroRia.Localization.Str.Song_PickSingersOne
                : NorroRia.Localization.Str.Song_PickSingersHint(SingerMarks[Count - 1]);
            Slots.Children.Clear();
            Page._singerRows.Clear();
            for (int i = 0; i < Count; i++)
            {
                int slot = i;
                var row = new NorroRia.Ui.CardRow
                {
                    Title = Marks > 0 && !Used.Contains(i + 1)
                        ? NorroRia.Localization.Str.Song_PickSingersNoLines(SingerMarks[i])
                        : NorroRia.Localization.Str.Song_PickSingersSlot(SingerMarks[i]),
                };
                row.SetItems(Items);
                row.Activate();
                row.Select(Chosen[slot]);
                row.Picked += id =>
                {
                    // 別の枠で選ばれている人なら、その枠と入れ替える
                    int other = Array.IndexOf(Chosen, id, 0, Count);
                    if (other >= 0 && other != slot)
                    {
                        Chosen[other] = Chosen[slot];
                        Page._singerRows[other].Select(Chosen[other]);
                    }
                    Chosen[slot] = id;
                    row.Select(id);
                };
                Slots.Children.Add(row);
                Page._singerRows.Add(row);
            }
        }

        public void CountPicked(string id)
        {
            Count = int.Parse(id, CultureInfo.InvariantCulture);
            Page._singerCount?.Select(id);
            ShowSlots();
        }

        public async void MakeClicked(object? sender, EventArgs e)
        {
            // 枠の順に、人数ぶんだけ
            Result = Chosen.Take(Count).Select(id => All.First(a => a.Id == id)).ToList();
            await NorroRia.Ui.PopupClose.SafeAsync(Popup);
        }

        public async void CancelClicked(object? sender, EventArgs e) => await NorroRia.Ui.PopupClose.SafeAsync(Popup);
    }
}
