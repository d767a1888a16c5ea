/*
 * Measures, for the current body, how far a motion carries the root forward. It scrubs the
 * animation sample by sample at zero speed and reads the world positions of both Foot1 bones to
 * pick the supporting foot. Each slide of that foot becomes a negated step, and the steps are
 * smoothed and summed into a timed path. Sideways X is taken from the earlier stored path,
 * foot-height and slip figures are logged, and the path is stored under the motion name.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Services;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// モーション（MVIL）の一覧・再生・選んだモーションでレンダリング。
/// 進捗と完了は ApngNotification の「届く」通知になる。
/// </summary>
public partial class MotionPage : RbfxHostPage
{
    /// <summary>そのモーションの前進経路をこの体型で測る（詳細は保存値の先頭コメント）。</summary>
    private async Task MeasureRootPathAsync(MotionLibrary.Info info, string path)
    {
        // The previous path is taken out first because the same entry is blanked below; only a
        // non-empty one is kept as the sideways reference.
        var oldPath = _rootPaths.TryGetValue(info.Name, out var withdrawnPath) && withdrawnPath.Count > 0
            ? withdrawnPath
            : Array.Empty<(float Time, Vector3 Root)>();
        var oldInfo = _currentInfo;
        _currentInfo = null;
        // The entry stays empty while measuring, and it remains empty if playback fails or fewer
        // than two samples are taken.
        _rootPaths[info.Name] = Array.Empty<(float Time, Vector3 Root)>();
        RbfxBridge.NodeGetPosition(_scene.BodyNode, out var body0);
        try
        {
            var rc = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, path, 0, 0);
            RbfxBridge.AnimationControllerSetSpeed(_scene.BodyModel, path, 0, 0f); // 進める量は時刻で決める
            if (rc != RbfxApiResult.Ok) { Log($"[Motion] 前進量の測定に失敗 rc={rc}"); return; }
            AniFile anim;
            using (var fs = File.OpenRead(path)) anim = AniFile.Read(fs);
            // Sample times are the key times of the first track with more than one key; First
            // throws if no track has one.
            var samples = anim.Tracks.First(t => t.Keys.Count > 1).Keys.Select(k => k.Time).ToList();

            var path0 = new List<(float Time, Vector3 Root)>();
            var steps = new List<Vector3>();   // i 番目は (i-1)→i（先頭は原点への移動）
            var dts = new List<float>();       // steps[i] の時刻
            (Vector3 L, Vector3 R)? prev = null;
            string? support = null;
            var feet = new List<(string Foot, Vector3 L, Vector3 R)>();
            // floor is read once before scrubbing, falls back to 0 when Foot1_L is not found, and
            // is only used in the log.
            var floor = TryWorld("Foot1_L", out var f0) ? f0.Y : 0f;

            Vector3 Weight(int k) => steps[Math.Clamp(k, 0, steps.Count - 1)];

            // 速さの基準はいつでも同じ場所＝ TimeLoop。一本通して進めると
            // （ループの上に）もう一度ループが起こり、区間内が逆方向へ戻る。
            foreach (var t in samples)
            {
                // Controller time is normalized, so a key at 0.5s in a 2s clip becomes 0.25.
                RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, path, 0, Math.Clamp(t / anim.Length, 0f, 1f));
                await Wait(0.04);
                // Sampling stops at the first pose where either foot is missing, so the lists may
                // hold fewer entries than samples.
                if (!TryWorld("Foot1_L", out var L) || !TryWorld("Foot1_R", out var R)) break;

                // 支えているのは足先（Foot1）。上下はどちらが低いかで決まり、
                // 軸の傾きや揺れにかぎ分けられないので 1cm の差がつくまで続ける。
                var (low, high) = support == "Foot1_L" ? (R, L) : (L, R);
                // The first sample supports on the lower foot, with L winning a tie. After that,
                // low is the free foot and high the support foot, so support switches only when
                // the free foot drops more than 1 below it. For example, support L at Y 3.0 and R
                // at 1.5 switches to R.
                if (support is null) support = L.Y <= R.Y ? "Foot1_L" : "Foot1_R";
                else if (low.Y < high.Y - 1f) support = support == "Foot1_L" ? "Foot1_R" : "Foot1_L";
                var plant = support == "Foot1_L" ? L : R;

                // The step is the negated XZ movement of the support foot since the previous
                // sample, so a planted foot sliding back 5 moves the root 5 forward; Y is dropped.
                if (prev is { } pp)
                    //（移動の向き）を動作の座標の値に返す
                    steps.Add(-new Vector3(plant.X - (support == "Foot1_L" ? pp.L : pp.R).X, 0, plant.Z - (support == "Foot1_L" ? pp.L : pp.R).Z));
                else steps.Add(Vector3.Zero);
                prev = (L, R);
                dts.Add(t);
                feet.Add((support, L, R));
            }

            // ほぐす：足から取った経路（Root）ではなく、足と腰を動作の値にしたとき
            // の（描かれている速さ）で移す。これが前進の本体。
            var accumulated = Vector3.Zero;
            for (var i = 0; i < steps.Count; i++)
            {
                // This is a 1-2-3-2-1 kernel over nine, and Weight clamps indices to the ends.
                // Away from the ends, each raw step is spread over five samples with weights
                // summing to one, so total distance is kept: steps that are all 4 give 4 per
                // sample.
                accumulated += (Weight(i - 2) + Weight(i - 1) * 2 + steps[i] * 3 + Weight(i + 1) * 2 + Weight(i + 2)) / 9;
                path0.Add((dts[i], accumulated));
            }

            // 横（左右）もこの体型の経路に合わせて引き戻す。横には速さの補正が
            // 効かない（接線＝進む方向しか直さない）ので、ここで合わせる。
            if (path0.Count > 1 && oldPath.Count > 1)
            {
                // endX is read before the overwrite so the log can show how far the foot-derived X
                // had drifted.
                var endX = path0[^1].Root.X;
                for (var i = 0; i < path0.Count; i++)
                {
                    var before = MotionRetargeter.SampleRootPath(oldPath, path0[i].Time).X;
                    // Only Z from the feet is kept; X comes from the old path at the same time and
                    // Y is zeroed.
                    path0[i] = (path0[i].Time, new Vector3(before, 0, path0[i].Root.Z));
                }
                Log($"[Motion] {info.Name} の横の動きは書き出し側の値にした（足から取ると終わりで {endX:F1}cm ずれていた）");
            }

            // 足の上下（IK の設定の具体値）：地面に付く・蹴る姿勢の高さ。
            RbfxBridge.AnimationControllerSetSpeed(_scene.BodyModel, path, 0, 1f);
            // The clip is stopped before the statistics, which use only the recorded samples.
            RbfxBridge.AnimationControllerStop(_scene.BodyModel, path, 0, 0f);
            if (feet.Count > 0)
                Log($"[Motion] {info.Name} の足の高さ（床は 0）：Foot1_L {feet.Min(f => f.L.Y):F1}〜{feet.Max(f => f.L.Y):F1}cm" +
                    $"／Foot1_R {feet.Min(f => f.R.Y):F1}〜{feet.Max(f => f.R.Y):F1}cm" +
                    $"（この体型の静止では {floor:F1}cm）");

            // 支えている間に、足（Foot1）と腰（Root）がたどった差（つま先の動き）
            // ／支えかえ（Foot1）
            var statsText = "残りの滑り: 測れず";
            if (feet.Count > 2)
            {
                var slip = 0f; var slipAt = 0f;
                for (var i = 1; i < feet.Count; i++)
                {
                    if (feet[i].Foot != feet[i - 1].Foot) continue; // 切り替わりの動きは含めない
                    // Foot plus root gives the foot's travelled position; the root step offsets a
                    // planted foot's slide, so the remaining difference is the slip.
                    var a = (feet[i].Foot == "Foot1_L" ? feet[i].L : feet[i].R) + path0[i].Root;
                    var b = (feet[i - 1].Foot == "Foot1_L" ? feet[i - 1].L : feet[i - 1].R) + path0[i - 1].Root;
                    var d = new Vector2(a.X - b.X, a.Z - b.Z).Length();
                    if (d > slip) { slip = d; slipAt = path0[i].Time; }
                }
                var kick = feet.Max(f => MathF.Max(f.L.Y, f.R.Y)) - feet.Min(f => MathF.Min(f.L.Y, f.R.Y));
                statsText = $"残りの滑り 最大 {slip:F2}cm（t={slipAt:F2}）／足の上下の幅 {kick:F1}cm";
                // Counts support changes between consecutive samples.
                var count = Enumerable.Range(1, feet.Count - 1)
                    .Count(i => feet[i].Foot != feet[i - 1].Foot);
                foreach (var (name, lowest, pick) in new[]
                {
                    ("Foot1_L", feet.Min(f => f.L.Y), new Func<(string Foot, Vector3 L, Vector3 R), Vector3>(f => f.L)),
                    ("Foot1_R", feet.Min(f => f.R.Y), new Func<(string Foot, Vector3 L, Vector3 R), Vector3>(f => f.R))
                })
                {
                    Vector3? onFloor = null; var slipF = 0f;
                    var from = 0f; var to = 0f;
                    for (var i = 0; i < feet.Count; i++)
                    {
                        var at = pick(feet[i]) + path0[i].Root;
                        // A sample within 2 of that foot's lowest Y counts as on the floor, and
                        // each such run measures drift from its first sample. slipF keeps the
                        // largest drift over all runs, while from and to end up describing the
                        // last run.
                        if (pick(feet[i]).Y < lowest + 2f)
                        {
                            if (onFloor == null) { onFloor = at; from = path0[i].Time; }
                            to = path0[i].Time;
                            slipF = MathF.Max(slipF, new Vector2(at.X - onFloor.Value.X, at.Z - onFloor.Value.Z).Length());
                        }
                        else onFloor = null;
                    }
                    statsText += $"／{name} が低い間（{from:F2}〜{to:F2}秒）の動き {slipF:F2}cm";
                }
                statsText += $"／踏み替え {count} 回";
            }

            // The path is stored only with at least two points; otherwise the blank entry from the
            // start remains.
            if (path0.Count > 1)
            {
                _rootPaths[info.Name] = path0;
                Log($"[Motion] {info.Name} の前進量をこの体型で測った：終わりで ({path0[^1].Root.X:F1}, {path0[^1].Root.Z:F1})cm（{path0.Count} 点）" +
                    $"／{statsText}");
            }
        }
        finally
        {
            // This runs even on early return or exception, putting the body back and restoring the
            // current motion.
            RbfxBridge.AnimationControllerStop(_scene.BodyModel, path, 0, 0f);
            RbfxBridge.NodeSetPosition(_scene.BodyNode, body0);
            _currentInfo = oldInfo;
        }
    }
}
