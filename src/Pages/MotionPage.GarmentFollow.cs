/*
 * Runs a scripted check that dresses a body model in a shirt, plays a series of poses and clips
 * through PlayMotionAsync, and logs how far garment vertices sink below the skin before, during
 * and after each motion. Penetration is read from signed per-vertex distances. Values under -0.3
 * count as penetrating points, and the most negative value gives the deepest sink in cm.
 * PlayMotionAsync starts each clip on layer 0 and cross-fades from the clip in _currentPath. It
 * leaves the old clip to be stopped later through _stopAfterFadePath and _stopAfterFadeLeft, and
 * resets the per-clip root and clip-end fields.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class MotionPage : RbfxHostPage
{
    // ---- ステップ4の確認：取り込んだ動きに衣服が追従するか ----

    private async Task RunGarmentFollowCheckAsync()
    {
        Log("[MotionCheck] ===== 衣服の追従（ステップ4）確認 開始 =====");

        // 着せるのは h165_muscular の人体。
        int muscularIndex = BodyMeshLoader.Patterns.ToList().FindIndex(body => body.BodyId == "h165_muscular");
        // FindIndex gives -1 when no body has that id, so the check then falls back to the first
        // body in the list.
        _bodyIndex = Math.Max(0, muscularIndex);
        UpdateBodyButton();

        // The body and the garment must both be in place before any motion is measured; if either
        // fails, the check ends with only a log line.
        if (!await LoadBodyAsync())
        {
            Log("[MotionCheck] 人体を読めなかった");
            return;
        }

        bool worn = await WearGarmentAsync("tshirt");
        if (!worn)
        {
            Log($"[MotionCheck] 衣服を着せられなかった: {StatusLabel.Text}");
            return;
        }

        await Wait(0.5);

        // --- 1） 腕を上げさせる ---
        var armInfo = M("test_arm_raise");
        if (armInfo is not null)
        {
            await WarmUpAsync(armInfo);   // 曲を先に取り込んでおく（続けて再生できるように）
            await PlayMotionAsync(armInfo);
            await Wait(1.2);

            var garmentPose = _scene.GarmentPose;
            // With no garment pose the tuple falls back to zeros, so the log then shows X=+0.0 and
            // 0.0cm.
            var (liftedMaximumX, liftedDistanceCm) = garmentPose?.MovedSideX() ?? (0f, 0f);

            // rbfx 空間で左右を見る。
            var indexL = TryWorld("Index_bone1_L", out var wl);
            var indexR = TryWorld("Index_bone1_R", out var wr);
            // A bone that cannot be found is logged as NaN rather than stopping the check.
            float indexLX = indexL ? wl.X : float.NaN;
            float indexRX = indexR ? wr.X : float.NaN;

            Log($"[MotionCheck] 左右: 腕を上げたとき、衣服のいちばん動いた頂点の X={liftedMaximumX:+0.0;-0.0}（{liftedDistanceCm:F1}cm 動いた）"
                + $"／手のノードの X: Index_bone1_L {indexLX:+0.0;-0.0}・Index_bone1_R {indexRX:+0.0;-0.0}（どちらも rbfx 空間。同じ符号なら左右は合っている。アプリ空間では X の符号が逆）"
                + "／");

            // --- 2） 直立姿勢へ戻す ---
            if (M("pose_stand") is { } standInfo)
            {
                await PlayMotionAsync(standInfo);
                await Wait(1);
            }
        }

        // 歩きが無ければ取り込んでおく。
        if (M("clip_walk_human") is null)
        {
            Log("[MotionCheck] 歩き（clip_walk_human）が無いので取り込む");
            await ImportSampleAsync("Models/Kachujin", "Kachujin_Walk", "", HumanSourceModel, "clip_walk_human", false);
        }

        // 基準は着せた直後の値。直立ポーズで測れたらそちらに置き換える。
        double[] garmentRestSigned = _scene.GarmentRestSigned;
        var standBase = M("pose_stand");
        if (standBase is not null)
        {
            await WarmUpAsync(standBase);
            await PlayMotionAsync(standBase);
            await Wait(1.5);

            // 直立姿勢に戻ってから測る。
            if (MeasureSigned() is { } restForCheck)
            {
                garmentRestSigned = restForCheck;
                // The deepest sink is the negated minimum clamped at zero: a minimum of -1.2 logs
                // 1.20cm, while a minimum of 0.4 logs 0.00cm.
                int countAfterLift = restForCheck.Count(value => value < -0.3);
                int countRest = _scene.GarmentRestSigned.Count(value => value < -0.3);
                double maximumRest = Math.Max(-_scene.GarmentRestSigned.Min(), 0d);

                Log($"[MotionCheck] 基準（直立ポーズ）: 貫通 {countAfterLift}点"
                    + $"・最深 {Math.Max(-restForCheck.Min(), 0d):F2}cm"
                    + $"（A姿勢＝着せた直後は {countRest}点"
                    + $"・最深 {maximumRest:F2}cm"
                    + $"）{"\u3000※布は A 姿勢で収束させてあるので、腕を下ろすだけでこれだけ出る"}");
            }
        }

        // --- 3） モーションを入れた衣服はどうか ---
        var testMotionCandidates = new[] { "pose_point", "clip_wave", "clip_bob", "test_step", "test_arm_raise", "clip_walk_human" };
        foreach (var candidate in testMotionCandidates)
        {
            var motionInfo = M(candidate);
            if (motionInfo is null)
            {
                Log($"[MotionCheck] {candidate} が無い");
                continue;
            }

            // Poses are held for 2 seconds, while clips run their full length plus 1 second, so a
            // 3.5-second clip is watched for 4.5 seconds.
            await MeasureGarmentDuringAsync(motionInfo, motionInfo.IsPose ? 2d : motionInfo.LengthSeconds + 1d, garmentRestSigned);

            // 次のモーションへ進む前に直立姿勢へ戻す。
            if (M("pose_stand") is { } standBetween)
            {
                await PlayMotionAsync(standBetween);
                await Wait(1.5);
                if (MeasureSigned() is { } restAfter)
                {
                    int countAfter = restAfter.Count(value => value < -0.3);
                    int countBefore = garmentRestSigned.Count(value => value < -0.3);
                    double maximumAfter = Math.Max(-restAfter.Min(), 0d);
                    double maximumBefore = Math.Max(-garmentRestSigned.Min(), 0d);
                    // The garment counts as back in place only when it has no more penetrating
                    // points than the baseline and its deepest sink is at most 0.05cm deeper: with
                    // a 0.80cm baseline, 0.84cm passes and 0.86cm fails.
                    Log($"[MotionCheck] {candidate} のあと直立へ戻した: 貫通 {countAfter}点・最深 {maximumAfter:F2}cm"
                        + $"（基準は {countBefore}点・最深 {maximumBefore:F2}cm）→ "
                        + (countAfter <= countBefore && maximumAfter <= maximumBefore + 0.05
                            ? "**戻っている**"
                            : "**戻っていない**"));
                }
            }
        }

        // 歩きながら手を振る：層を重ねた姿勢で、体全体が動いている最中の衣服を計る。
        if (M("clip_walk_human") is not null
            && M("clip_wave_upper") is not null)
        {
            _penetration.Clear();            // 歩行をもう一度計るので、いまの列は消す
            _penetrationClock = 0;
            _penetrationAccum = 1;
            // Recording stays on only across the walk-and-wave start and the 3-second wait, and
            // the samples gathered in _penetration are then summarized against the standing
            // baseline.
            _penetrationRecording = true;
            await WalkAndWaveAsync();
            await Wait(3);                   // 歩きと手を振りの両方がはいる長さで
            _penetrationRecording = false;

            if (_scene.Garment is not null && _penetration.Count > 0)
            {
                Log(GarmentPenetrationMeter.Summarize(
                    _penetration.ToList(), garmentRestSigned, _scene.Garment.VerticesCm, _scene.GarmentPanelOf,
                    "歩きながら手を振る（層0＋層1）", "直立ポーズ"));
            }

            if (_scene.GarmentPose is { } layeredPose)
            {
                var (layeredMaximumX, layeredDistanceCm) = layeredPose.MovedSideX();
                Log($"[MotionCheck] 重ね: 衣服のいちばん動いた頂点 X={layeredMaximumX:+0.0;-0.0}（{layeredDistanceCm:F1}cm 動いた。rbfx 空間）");
            }
            if (M("pose_stand") is { } standAfter)
            {
                await PlayMotionAsync(standAfter);
                await Wait(1.5);
            }
        }

        Log("[MotionCheck] ===== 衣服の追従（ステップ4）確認 終了 =====");
        // The early returns above skip this status update.
        SetStatus("衣服の確認が終わった。ログの [MotionCheck] を見る。", true);
    }

    // モーションを再生する。前のモーションがあればフェードで切り替える。
    private async Task<bool> PlayMotionAsync(MotionLibrary.Info info, float? fadeOverride = null, bool? loopOverride = null)
    {
        // Without a loaded body model nothing is played, and the caller gets false.
        if (!RbfxSceneUtilities.IsHandleValid(_scene.BodyModel))
        {
            SetStatus("先に人体を読むこと。", false);
            return false;
        }

        // A null path means the clip could not be prepared, so the method returns false before
        // touching the current clip or any state.
        string? path = await EnsureRetargetedAsync(info);
        if (path is null)
        {
            return false;
        }

        // 根が水平に 1 を超えて動くモーションは短めのフェードにする。
        bool movesRoot = _rootPaths.TryGetValue(info.Name, out var rootPath)
            && rootPath.Count > 1
            && rootPath.Max(sample => new Vector2(sample.Item2.X, sample.Item2.Z).Length()) > 1f;
        // Root motion counts as moving only when the path has more than one sample and some sample
        // lies more than 1 unit from the origin on the X-Z plane. A sample at (0.8, 0.6) is
        // exactly 1, so that clip keeps PoseFadeSeconds. fadeOverride wins over both.
        float fade = fadeOverride ?? (movesRoot ? 0.25f : PoseFadeSeconds);
        string? previousPath = _currentPath;

        // Replaying the same clip only seeks it back to time 0; Play, and with it loopOverride, is
        // reached only when that seek fails.
        if (previousPath == path)
        {
            if (RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, path, 0, 0f) != RbfxApiResult.Ok)
            {
                var replayResult = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, path, 0, (loopOverride ?? info.Loop) ? 1 : 0);
                if (replayResult != RbfxApiResult.Ok)
                {
                    Report(info.Name + " の再生", replayResult);
                    return false;
                }
                RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, path, 0, 0f);
            }
        }
        else
        {
            bool loop = loopOverride ?? info.Loop;
            var playResult = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, path, 0, loop ? 1 : 0);
            if (playResult != RbfxApiResult.Ok)
            {
                Report(info.Name + " の再生", playResult);
                return false;
            }
            RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, path, 0, 0f);

            if (previousPath is not null && fade > 0f)
            {
                // The new clip starts at weight 0 and ramps to 1 over the fade, while the previous
                // clip keeps playing underneath until its delayed stop.
                RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, path, 0, 0f, 0f);
                RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, path, 0, 1f, fade);
                // Only one clip can wait for a delayed stop, so one still pending from an earlier
                // cross-fade is stopped at once, unless it is the clip being started now.
                string? pendingStop = _stopAfterFadePath;
                if (pendingStop is not null && pendingStop != path)
                {
                    RbfxBridge.AnimationControllerStop(_scene.BodyModel, pendingStop, 0, 0f);
                }
                _stopAfterFadePath = previousPath;
                _stopAfterFadeLeft = fade;
            }
            else if (previousPath is not null)
            {
                // With a zero fade the previous clip is cut at once.
                RbfxBridge.AnimationControllerStop(_scene.BodyModel, previousPath, 0, 0f);
            }
        }

        _currentPath = path;
        // When loopOverride differs from the clip's own setting, a copy with that Loop value is
        // stored, so _currentInfo matches how the clip was actually started.
        _currentInfo = loopOverride is bool loopValue && loopValue != info.Loop
            ? info with { Loop = loopValue }
            : info;

        if (RbfxSceneUtilities.IsHandleValid(_scene.BodyNode))
        {
            // The body node's position is taken before the per-clip fields below are reset, so
            // state left by the previous clip does not carry into this one.
            RbfxBridge.NodeGetPosition(_scene.BodyNode, out _rootBase);
        }
        _lastRootTime = 0f;
        bool switched = previousPath is not null && previousPath != path;
        // Root fade time is set only when switching from a different clip; a first play or a
        // replay of the same clip gets zero.
        _rootFadeTotal = _rootFadeLeft = switched ? fade : 0f;
        _clipEndHandled = false;
        _timeLogAccum = 0;

        SetStatus($"{info.Name}（{(info.IsPose ? "ポーズ" : "動作")} {info.LengthSeconds:F1}秒"
            + (switched && fade > 0f ? $"、{fade:F1}秒で遷移" : "")
            + "）", true);
        return true;
    }
}
