/*
 * Diagnoses a blocking timeline's door swings. For each swing it samples the angle curve at 1/600
 * s and 1/30 s steps and logs peak rate, time left in the final band, landing rate, largest
 * per-frame jump and a coarse angle list. It then stops playback, parks the clock at probe times
 * in forward and reverse order, and compares each door's formula angle with what the stage set
 * shows. It logs where the leaf box lands when open and how far each chair box drifts, then saves
 * door and room images at key swing moments unless an environment variable turns this off.
 */
using NorroRia.Motion;
using static NorroRia.Motion.Blocking;
using NorroRia.Rbfx;
using NorroRia.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Numerics;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Returns with no output when there are no swings, no stage set or no player; id only names
    /// the shot folder.
    /// </summary>
    async System.Threading.Tasks.Task RunBlockingShotsAsync(Motion.Blocking.Timeline tl, string id)
    {
        if (tl.Swings.Count == 0) return;
        var stageSet = _scene.StageSet; if (stageSet == null || _player == null) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // 式の確かめ : 最大速さ・終わりの速さ・コマの差を、キーごとに書き出す
        foreach (var sw in tl.Swings)
        {
            double rateMax = 0;           // °/秒・速さの最大
            double rateMaxAt = 0;         // どこで（始まりから）
            // Stays NaN if no sample comes within min(LiveSlidesFaceDeg, step) of ToDeg, so a
            // swing smaller than that band counts from its first sample.
            double toMarginS = double.NaN; // 最後の 10° に入るまで何秒（「開いた」側の早過ぎの目安）
            const double margin = 10.0;
            double endRate = 0;           // 終わりの 1/600 秒の速さ
            double step = System.Math.Abs(sw.ToDeg - sw.FromDeg);
            for (double ts = sw.Start; ts < sw.End; ts += 1 / 600.0)
            {
                // Forward difference over 1/600 s: a linear 90° swing over 1 s moves 0.15° per
                // step, giving 90°/s.
                double r = System.Math.Abs(sw.AngleAt(ts + 1 / 600.0) - sw.AngleAt(ts)) / (1 / 600.0);
                if (r > rateMax) { rateMax = r; rateMaxAt = ts - sw.Start; }
                if (double.IsNaN(toMarginS) && System.Math.Abs(sw.ToDeg - sw.AngleAt(ts))
                    <= System.Math.Min(LiveSlidesFaceDeg, step) + 1e-9)
                    toMarginS = sw.End - ts;
            }
            // Backward difference over the last 1/600 s before End, showing how fast the door
            // lands.
            endRate = System.Math.Abs(sw.AngleAt(sw.End) - sw.AngleAt(sw.End - 1 / 600.0)) / (1 / 600.0);
            // 生放送が写す間隔（1/30 秒）でのコマの差：ここに表れるとカクついて見える
            double frameJump = 0;
            // Largest angle change between consecutive 1/30 s samples.
            for (double tf = sw.Start; tf < sw.End; tf += 1 / 30.0)
                frameJump = System.Math.Max(frameJump,
                    System.Math.Abs(sw.AngleAt(tf + 1 / 30.0) - sw.AngleAt(tf)));
            // ceil(Duration/step)+1 samples include Start and reach End or just past it: a 0.45 s
            // swing with a 0.1 s step gives 6 samples, the last 0.05 s after End.
            string samples = string.Join(" ", System.Linq.Enumerable.Range(0,
                (int)System.Math.Ceiling(sw.Duration / 0.5) + 1)
                .Select(i => sw.AngleAt(sw.Start + i * 0.5).ToString("0")));
            Log(string.Create(inv, $"[Door] {sw.Key} {(sw.Closing ? "閉まる" : "開く")} {sw.Start:0.00}〜{sw.End:0.00} 秒 {sw.FromDeg:0.#}° → {sw.ToDeg:0.#}°：速さの最大 {rateMax:0}°/秒（始まりから {rateMaxAt:0.00} 秒）・最後の {margin:0}° に {toMarginS:0.00} 秒・終わりの 1/600 秒の速さ {endRate:0.0}°/秒・1/30 秒のコマの差の最大 {frameJump:0.0}°"));
            Log($"[Door]   0.1 秒ごとの角度：{samples}");
        }
        // Probes at 0, 30% and 50% into each swing, and one sample step after it ends; times past
        // DoorTimelineEnd are dropped, repeats removed and the rest sorted.
        var bounds = new List<double> { 0 };
        foreach (var sw in tl.Swings)
        {
            bounds.Add(sw.Start + sw.Duration * 0.30);
            bounds.Add(sw.Start + sw.Duration * 0.50);
            bounds.Add(sw.End + 0.5); // 終わった直後
        }
        bounds = bounds.Where(t => t <= tl.DoorTimelineEnd).Distinct().OrderBy(t => t).ToList();
        // 時刻を行き来しても同じ景色が出るか（前へ・後ろへ）
        var ordersToTest = new[]
        {
            ("シーク（前へ）", bounds),
            ("巻き戻し（後ろへ）", bounds.AsEnumerable().Reverse().ToList()),
        };
        foreach (var (label, order) in ordersToTest)
        {
            double worst = 0;
            var trail = new List<string>();
            foreach (double t in order)
            {
                // Stops playback and waits two frames so the stage set has applied this time
                // before its door angles are read back.
                _running = false;
                _clock = t;
                await WaitFramesAsync(2, 3000);
                foreach (string key in tl.DoorKeys)
                {
                    double st = tl.DoorAngle(key, t);
                    var shown = stageSet.DoorOpenShown(key);
                    // A door that can't be read counts as an infinite gap, so one missing reading
                    // makes the order NG; OK needs every gap under 0.01°.
                    double gap = shown.HasValue ? System.Math.Abs(shown.Value - st) : double.PositiveInfinity;
                    worst = System.Math.Max(worst, gap);
                    trail.Add(string.Create(inv, $"{t:0.00}秒 {st:0.00}°/{(shown.HasValue ? shown.Value.ToString("0.00", inv) : "読めない")}°"));
                }
            }
            Log(string.Create(inv, $"[Door] {label} {order.Count} 点：式と読み戻しの差の最大 {worst:0.0000}°（{(worst < 0.01 ? "OK" : "NG")}）：") + string.Join("・", trail));
        }
        // 扉の板の箱：閉じているとき部屋の中へ、開ききったとき扉の内側へ来ること
        foreach (var door in _blkDoors)
        {
            // Doors without a leaf box, a mount or an opening swing are skipped; the opening swing
            // with the largest ToDeg gives the fully open pose.
            var box = door.Item4.FirstOrDefault(b => b.Leaf); if (box == null) continue;
            var mount = stageSet.Mounts.GetValueOrDefault(door.Item1); if (mount == null) continue;
            var shut = tl.Swings.Where(x => x.Key == door.Item1 && !x.Closing)
                .OrderByDescending(x => x.ToDeg).FirstOrDefault();
            if (shut == null) continue;
            var rot = DoorRotation(door, shut.End);
            var pivot = new Vector3(door.Item2.X, 0, door.Item2.Y);
            // Rotates the closed box centre about the hinge pivot on the floor plane; the dot
            // product with mount.Inward is the signed distance into the room from the mount
            // centre, scaled by Cm.
            var world = pivot + Vector3.Transform(box.Center - pivot, rot);
            float towardRoom = Vector2.Dot(new Vector2(world.X - mount.Center.X, world.Z - mount.Center.Y), mount.Inward);
            Log(string.Create(inv, $"[Door] 扉の板の箱 {door.Item1}：閉じた ({box.Center.X:0.000},{box.Center.Z:0.000}) → {shut.ToDeg:0.#}° 開いた ({world.X:0.000},{world.Z:0.000})・部屋の中へ {towardRoom * Cm:+0.0;-0.0}cm（壁の面から）・軸からの距離 {Vector2.Distance(new Vector2(world.X, world.Z), door.Item2) * Cm:0.0}cm（閉じたとき {Vector2.Distance(new Vector2(box.Center.X, box.Center.Z), door.Item2) * Cm:0.0}cm）"));
        }
        if (_blkBoxes != null)
        {
            int leadIn = PoseLeadInFrames;
            // For each chair box, finds the largest distance of any later frame from the frame at
            // leadIn; the frame offset divided by 60 gives the logged seconds.
            foreach (var (name, wf, _, half) in _blkBoxes.Where(b => b.Item1.StartsWith("椅子")))
            {
                double moved = 0; int at = 0;
                for (int i = leadIn; i < wf.Length; i++)
                {
                    double d = Vector3.Distance(wf[i], wf[leadIn]);
                    if (d > moved) { moved = d; at = i - leadIn; }
                }
                Log(string.Create(inv, $"[Door] 布の相手の箱 {name}：半分の大きさ {half.X:0.0}×{half.Y:0.0}×{half.Z:0.0}cm・体の座標で動いた最大 {moved:0.0}cm（{at / 60.0:0.00} 秒）"));
            }
        }

        // Only the value "0" skips the shots; unset or any other value takes them.
        if (System.Environment.GetEnvironmentVariable("EVSALIA_BLOCKING_SHOTS") == "0") return;
        string dir = FreshShotDirectory($"evsalia_door_{id}");
        // 写真 : 閉じたとき・動いている途中・動き終わった直後（または遮られる直前）
        var nodes = new List<(string Name, double Time)> { ("00_閉じた", 0) };
        int n = 1;
        foreach (var sw in tl.Swings)
        {
            var side = sw.Closing ? "閉まる" : "開く";
            // Start of the same door's next swing, or double.MaxValue when there is none.
            double nextStart = tl.Swings.Where(x => x.Key == sw.Key && x.Start > sw.Start)
                .Select(x => x.Start).DefaultIfEmpty(double.MaxValue).Min();
            // Halfway into the swing, but no later than halfway to the next swing: a swing from
            // 1.0 to 2.0 with the next at 1.6 gives min(1.5, 1.3) = 1.3.
            double midT = System.Math.Min(sw.Start + sw.Duration * 0.50, (sw.Start + nextStart) / 2);
            nodes.Add(($"{n++:00}_{side}途中_{midT:00.00}", midT));
            // If the next swing starts before this one ends, the shot is taken 0.02 s before it
            // (1.58 in that example); otherwise one step after End, clamped to 0.02 s before the
            // next start.
            if (sw.End <= nextStart + 1e-6)
            {
                double aftT = System.Math.Min(sw.End + 0.5, nextStart - 0.02);
                nodes.Add(($"{n++:00}_{(sw.Closing ? "閉まった" : "開いた")}_{aftT:00.00}", aftT));
            }
            else
                nodes.Add(($"{n++:00}_{side}途中で遮られる直前_{nextStart - 0.02:00.00}", nextStart - 0.02));
        }
        // Times outside the open range between 0 and the scene length are skipped.
        foreach (var (name, t) in nodes.Where(x => x.Time > 0 && x.Time < _player.LengthSeconds))
        {
            _running = false; _clock = t; _cameraFollowsScene = false; _uiView = null;
            await WaitFramesAsync(2, 3000);
            string mode = string.Join("_", tl.DoorKeys.Select(k =>
            {
                double a = tl.DoorAngle(k, t);
                // Each door is labelled closed below 2°, open above 178°, and by its rounded angle
                // in between.
                return a < 2 ? "閉" : a > 178 ? "開" : $"{a:0}";
            }));
            await BlockingShotAsync(dir, $"{name}_{mode}_扉", "door");
            await BlockingShotAsync(dir, $"{name}_{mode}_全体", "room");
        }
        MakeShotsReadable();
        Log($"[Door] 画 {nodes.Count * 2} 枚：{dir}");
    }
}
