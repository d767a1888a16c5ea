/*
 * Plays motion clips on the body model through the rbfx animation controller, dresses a garment
 * that shares the body's bones, and samples how deep garment vertices sink into the body while a
 * clip runs. Garment state and the penetration record are reset together, so each measurement
 * starts with no old frames. The walk and sleeve probes use a fixed order: pick a body, load it,
 * dress it, import the walk clip if it is missing, hold the standing pose for a baseline, and then
 * run the clip. Camera framing, wig cycling, face morphs and bone tracing are smaller helpers on
 * the same scene.
 */
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using System.Numerics;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// モーションの実用テスト。
/// </summary>
public partial class MotionPage : RbfxHostPage
{
    /// <summary>
    /// Builds a one-second clip that freezes every track at the last key of the retargeted clip,
    /// writes it beside the source file and plays it on the body model. It returns early when the
    /// clip has no retargeted file.
    /// </summary>
    private async Task HoldLastFrameAsync(MotionLibrary.Info clip)
    {
        if (!_retargeted.TryGetValue(clip.Name, out var path)) { return; }

        AniFile src;
        using (var s = File.OpenRead(path)) { src = AniFile.Read(s); }

        var hold = new AniFile { Name = clip.Name + "_hold", Length = 1f };
        foreach (var track in src.Tracks)
        {
            // Both keys carry the same values at 0 and 1 seconds, so the pose stays constant for
            // the whole length of the clip.
            var lastKey = track.Keys[track.Keys.Count - 1];
            var t = new AniFile.Track { Name = track.Name, Mask = track.Mask };
            t.Keys.Add(new AniFile.Key(0f, lastKey.Position, lastKey.Rotation, lastKey.Scale));
            t.Keys.Add(new AniFile.Key(1f, lastKey.Position, lastKey.Rotation, lastKey.Scale));
            hold.Tracks.Add(t);
        }

        // For example, ".../walk.ani" gives ".../walk_hold.ani" in the same folder.
        var outPath = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + "_hold.ani");
        hold.Write(outPath);

        var rc = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, outPath, 0, 1);
        if (rc != RbfxApiResult.Ok)
        {
            Log($"[Motion] 最後の姿勢を保てなかった rc={rc} err={RbfxBridge.GetLastError()}");
            return;
        }
        // From here on, the hold clip is the current animation path, and no library clip counts as
        // current.
        _currentPath = outPath;
        _currentInfo = null;
        // No awaits come earlier, so all the work above runs synchronously and this line only
        // keeps the async form.
        await Task.CompletedTask;
    }

    private void SyncGarmentBones() => _scene.SyncGarmentBones();

    /// <summary>
    /// The penetration frames and the recording flag are cleared with the garment, so frames from a
    /// removed garment never mix into the next measurement.
    /// </summary>
    private void RemoveGarment()
    {
        _scene.RemoveGarment();
        _penetration.Clear();
        _penetrationRecording = false;
    }

    private async void OnWearGarmentClicked(object sender, EventArgs e)
        => await WearGarmentAsync();
    private void OnRemoveGarmentClicked(object sender, EventArgs e)
    {
        RemoveGarment();
        SetStatus("衣服を脱がせた。", true);
    }
    private async void OnGarmentCheckClicked(object sender, EventArgs e) => await RunGarmentFollowCheckAsync();

    /// <summary>
    /// 衣服を読んで骨へ載せて着せる。
    /// 表示はスキニング（衣服も骨を共有して同じアニメーションに従う）。<br/>
    /// 着せ直す前に、ここで先に脱がせる。
    /// </summary>
    private async Task<bool> WearGarmentAsync(string garmentId = "tshirt")
    {
        RemoveGarment();
        var (ok, message) = _scene.WearGarment(garmentId, false, SceneAssembler.GarmentDisplay.Skinned);
        SetStatus(message, ok);
        await Task.CompletedTask;
        // Callers such as the probes stop when this is false, instead of measuring a bare body.
        return ok;
    }

    /// <summary>体の骨と衣服の骨の、ずれている所の大きさを度で返す。</summary>
    private double BodyGarmentPoseDiffDeg() => _scene.BodyGarmentPoseDiff(out _);

    /// <summary>モデルで今どのアニメーションが何ウェイトで走っているかを文字列で返す。</summary>
    private static string PlayingText(ulong model)
    {
        // Builds one entry per playing animation, with its layer, file name, time and weight, and
        // joins the entries with "／".
        if (!RbfxSceneUtilities.IsHandleValid(model)) { return "モデルが無い"; }
        if (RbfxBridge.AnimationControllerGetPlayingAnimationCount(model, out var n) != RbfxApiResult.Ok)
        { return "数を取れない"; }

        var parts = new List<string>();
        for (uint i = 0; i < n; i++)
        {
            if (RbfxBridge.AnimationControllerGetPlayingAnimationNameByIndex(
                model, i, out var an, out var layer) != RbfxApiResult.Ok) { continue; }
            // A null name is passed as an empty string. The return codes of the time and weight
            // calls are not checked.
            RbfxBridge.AnimationControllerGetTime(model, an ?? "", layer, out var t);
            RbfxBridge.AnimationControllerGetWeightCurrent(model, an ?? "", layer, out var w);
            parts.Add($"層{layer} {Path.GetFileNameWithoutExtension(an!)} t={t:F3} 重み{w:F2}");
        }
        return n == 0 ? "何も再生していない（骨は最後の姿勢のまま）" : string.Join("／", parts);
    }

    /// <summary>動作中に体と服の骨の姿勢がどう広がるかを見る。止まった後の一点では失敗が隠れる。</summary>
    private void WatchPoseDrift(double dt)
    {
        // With no garment bones, nothing is compared and the drift clock does not advance.
        if (_scene.GarmentBoneNodes.Count == 0) { return; }
        var d = _scene.BodyGarmentPoseDiff(out var top);
        var drifting = d > 1.0;
        if (drifting != _poseDrifting)
        {
            _poseDrifting = drifting;
            Log($"[PoseDrift] t={_driftClock:F2} ずれ {(drifting ? "開始" : "解消")}: 最大 {d:F2}°"
                + (top.Count > 0 ? "／" + string.Join("・", top.OrderByDescending(x => x.Ang).Take(4)
                    .Select(x => $"{x.Name} {x.Ang:F1}°")) : "") + $"／ずれている骨 {top.Count}本");
            Log("[PoseDrift]   体　: " + PlayingText(_scene.BodyModel));
            Log("[PoseDrift]   衣服: " + PlayingText(_scene.GarmentModel));
        }
        // The clock advances after the check, so a logged t is the time before this frame's dt was
        // added.
        _driftClock += dt;
    }

    /// <summary>自動確認用。<see cref="RbfxHostPage.VisualProofPath"/> に残した画面を、貫通の数と一緒に名前を付けて写す。</summary>
    private void SaveShot(string dir, int index, double t, double[] signed, double poseDiff)
    {
        try
        {
            if (RbfxBridge.SaveVisualProof() != RbfxApiResult.Ok) { return; }
            var src = VisualProofPath;
            if (!File.Exists(src)) { return; }
            Directory.CreateDirectory(dir);
            // Any vertex more than 0.3 cm inside counts. For example, signed {-0.5, -1.2, 0.1}
            // gives 2 points and a depth of 1.20 cm.
            var pen = signed.Count(d => d < -0.3);
            // The depth is the negated minimum, clamped at zero, so a garment fully outside
            // reports 0. An empty array throws here and ends in the catch log.
            var deep = Math.Max(-signed.Min(), 0.0);
            // Overwrite is on, so a rerun replaces files with the same name.
            File.Copy(src, Path.Combine(dir,
                $"{index:D3}_t{t:F2}_貫通{pen}点_最深{deep:F2}cm_姿勢差{poseDiff:F2}度.png"), true);
        }
        catch (Exception ex) { Log("[Motion] 画面を保存できなかった: " + ex.Message); }
    }

    /// <summary>いまの体の姿勢での貫通を測る。</summary>
    private double[]? MeasureSigned() => _scene.MeasureSigned();

    private void OnMorphChanged(object sender, ValueChangedEventArgs e)
    {
        MouthLabel.Text = $"表情 mouthOpen {MouthSlider.Value:F2}";
        SmileLabel.Text = $"表情 smile {SmileSlider.Value:F2}";
        // The labels update even without a model. Both weights are sent every time, whichever
        // slider moved.
        if (!RbfxSceneUtilities.IsHandleValid(_scene.BodyModel)) { return; }
        FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "mouthOpen", (float)MouthSlider.Value);
        FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "smile", (float)SmileSlider.Value);
    }

    private void RescanWigs()
    {
        _wigFiles = SceneAssembler.ScanWigs();
        // The index goes back to 0 so that it stays in range for the new list.
        _wigIndex = 0;
        UpdateWigButton();
    }

    private void UpdateWigButton()
        => WigCycleButton.Text = _wigFiles.Length == 0
            ? "カツラ: —" : $"カツラ: {Path.GetFileNameWithoutExtension(_wigFiles[_wigIndex])}";

    private void OnCycleWigClicked(object sender, EventArgs e)
    {
        if (_wigFiles.Length == 0) { return; }
        // Wraps around. With 3 files, index 2 goes to 0.
        _wigIndex = (_wigIndex + 1) % _wigFiles.Length;
        UpdateWigButton();
    }

    private void OnAttachWigClicked(object sender, EventArgs e) => AttachWig();

    /// <returns>付けられたら true</returns>
    private bool AttachWig()
    {
        // Rescan and the modulo step keep _wigIndex in range, so only the empty list needs a
        // guard.
        if (_wigFiles.Length == 0)
        {
            SetStatus("カツラの glb が無い。", false);
            return false;
        }
        var (ok, message) = _scene.AttachWig(_wigFiles[_wigIndex]);
        SetStatus(message, ok);
        return ok;
    }

    private void SetCameraPerspective(float dist)
    {
        if (RbfxSceneUtilities.IsHandleValid(MainCameraNodeHandle))
        {
            // Both clip values scale with distance. For example, dist 90 gives 0.9 and 18000.
            RbfxBridge.CameraSetPerspective(MainCameraNodeHandle, 40f, dist * 0.01f, dist * 200f);
        }
    }

    private void FrameCamera()
    {
        // The head is framed only when whole-body mode is off and the head position can be read.
        // Otherwise the code falls through to framing the whole body.
        if (!_orbitWhole && RbfxSceneUtilities.IsHandleValid(_scene.HeadNode)
            && RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var hp) == RbfxApiResult.Ok)
        {
            var dist = 90f;
            SetCameraPerspective(dist);
            SetOrbitTarget(hp, dist, 0f, 0f);
            return;
        }
        RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out var bp);
        var full = 419.99997f;
        SetCameraPerspective(full);
        // Aims 85 units above the body node's origin, with the camera 419.99997 units away.
        SetOrbitTarget(new RbfxVector3(bp.X, bp.Y + 85f, bp.Z), full, 0f, 0f);
    }
    private void OnOrbitLeftClicked(object sender, EventArgs e) => OrbitCamera(-20f, 0f, 1f);
    private void OnOrbitRightClicked(object sender, EventArgs e) => OrbitCamera(20f, 0f, 1f);
    /// <summary>
    /// The zoom factors do not exactly cancel: 0.85 × 1.18 = 1.003, so repeated in and out steps
    /// drift slightly outward.
    /// </summary>
    private void OnZoomInClicked(object sender, EventArgs e) => OrbitCamera(0f, 0f, 0.85f);
    private void OnZoomOutClicked(object sender, EventArgs e) => OrbitCamera(0f, 0f, 1.18f);
    private void OnOrbitResetClicked(object sender, EventArgs e) => FrameCamera();
    private void OnOrbitTargetClicked(object sender, EventArgs e)
    {
        // Switching the mode re-frames at once, so the camera matches the new label.
        _orbitWhole = !_orbitWhole;
        OrbitTargetButton.Text = _orbitWhole ? "注視: 全身" : "注視: 頭";
        FrameCamera();
    }

    // ----- 骨の軌跡 -----

    /// <summary>Wig は WigNode から、それ以外は BoneNodes から引く。</summary>
    private bool TryWorld(string bone, out Vector3 p)
    {
        p = default;
        // "Wig" resolves through WigNode even when BoneNodes has no such key. When WigNode is
        // valid, it is used even if BoneNodes also holds "Wig".
        if (!_scene.BoneNodes.TryGetValue(bone, out var node)
            && !(bone == "Wig" && RbfxSceneUtilities.IsHandleValid(_scene.WigNode))) { return false; }
        if (bone == "Wig") { node = _scene.WigNode; }
        if (RbfxBridge.NodeGetWorldPosition(node, out var v) != RbfxApiResult.Ok) { return false; }
        p = new Vector3(v.X, v.Y, v.Z);
        return true;
    }

    /// <summary>
    /// Negates X and prints each value signed, to one decimal. For example, (1.5, 2, -3) prints
    /// "(x-1.5 y+2.0 z-3.0)".
    /// </summary>
    private static string App(Vector3 rbfx) => $"(x{-rbfx.X:+0.0;-0.0} y{rbfx.Y:+0.0;-0.0} z{rbfx.Z:+0.0;-0.0})";

    private async Task WarmUpAsync(MotionLibrary.Info info) => await EnsureRetargetedAsync(info);

    private void StartTrace(params string[] bones)
    {
        _trace.Clear();
        _traceClock = 0;
        _traceBones = bones;
    }

    private List<(double T, Dictionary<string, Vector3> P)> StopTrace()
    {
        // Emptying the bone list ends sampling. ToList returns a new list, so a later Clear leaves
        // the returned samples intact.
        _traceBones = Array.Empty<string>();
        return _trace.ToList();
    }

    /// <summary>骨単位の歩幅（1 骨 1 枚ずつの移動量）で、歩幅が跳ねた枚を返す。</summary>
    private static (float Max, double MaxT, float MaxDist, float MaxStep)
        Steps(List<(double T, Dictionary<string, Vector3> P)> trace, string bone)
    {
        var steps = new List<(float Dist, float Speed, double T)>();
        // A step is counted only when both neighbouring frames contain the bone. The time gap is
        // floored at 0.001 s so that the speed never divides by zero.
        for (var i = 1; i < trace.Count; i++)
        {
            if (!trace[i].P.TryGetValue(bone, out var a) || !trace[i - 1].P.TryGetValue(bone, out var b)) { continue; }
            var d = Vector3.Distance(a, b);
            steps.Add((d, d / (float)Math.Max(trace[i].T - trace[i - 1].T, 0.001), trace[i].T));
        }
        // A spike needs a step on each side, so fewer than three steps report zeros.
        if (steps.Count < 3) { return (0f, 0, 0f, 0f); }

        var max = (Max: 0f, MaxT: 0.0, Dist: 0f);
        for (var i = 1; i < steps.Count - 1; i++)
        {
            // 前後の速さの平均より跳ねていれば「ジャンプ」
            var spike = steps[i].Speed / ((steps[i - 1].Speed + steps[i + 1].Speed) / 2f + 12f);
            if (spike > max.Max) { max = (spike, steps[i].T, steps[i].Dist); }
        }
        // The last value is the longest step over all steps, including the first and last, which
        // are never spike candidates.
        return (max.Max, max.MaxT, max.Dist, steps.Max(x => x.Dist));
    }

    private static Task Wait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    private async void OnAutoCheckClicked(object sender, EventArgs e) => await AutoCheckAsync();

    private async Task MeasureGarmentDuringAsync(MotionLibrary.Info info, double seconds, double[] baseline)
    {
        await WarmUpAsync(info);
        _penetration.Clear();
        // Counters and the worst sync angle are reset before recording is turned on, so the
        // summary covers only this clip.
        _penetrationClock = 0; _penetrationAccum = 1.0;
        _penetrationWorstSync = 0; _penetrationWorstSyncT = 0;
        _penetrationRecording = true;
        await PlayMotionAsync(info);
        await Wait(seconds);
        // Recording is turned off before the frames are read, so the list no longer changes while
        // it is copied and summarized.
        _penetrationRecording = false;
        Log($"[MotionCheck] {info.Name} の骨の姿勢のずれ（体 対 衣服、記録の間）: 最大 {_penetrationWorstSync:F3}°"
            + $"（t={_penetrationWorstSyncT:F2}秒。**0 でなければ体と衣服が別の姿勢を出している**）");
        var frames = _penetration.ToList();
        // When there is no garment or no frame was recorded, only a note is logged and no summary
        // is made.
        if (_scene.Garment == null || frames.Count == 0)
        {
            Log($"[MotionCheck] {info.Name}: 記録できなかった");
            return;
        }
        Log(GarmentPenetrationMeter.Summarize(
            frames, baseline, _scene.Garment.VerticesCm, _scene.GarmentPanelOf, info.Name, "直立ポーズ"));
    }

    private async Task GarmentWalkProbeAsync()
    {
        Log("[MotionCheck] ===== 歩きの詳しい確認 開始 =====");
        // If the body pattern is missing, FindIndex gives -1 and Math.Max falls back to the first
        // pattern.
        _bodyIndex = Math.Max(0, BodyMeshLoader.Patterns.ToList()
            .FindIndex(p => p.BodyId == "h165_muscular"));
        UpdateBodyButton();
        if (!await LoadBodyAsync()) { return; }
        if (!await WearGarmentAsync())
        {
            Log("[MotionCheck] 衣服を着せられなかった: " + StatusLabel.Text);
            return;
        }
        if (M("clip_walk_human") == null)
        {
            await ImportSampleAsync("Models/Kachujin", "Kachujin_Walk", "",
                "Models/Kachujin/Kachujin.mdl", "clip_walk_human", false);
        }

        var stand = M("pose_stand");
        // Holds the standing pose for 1.5 s so that the baseline is measured on a settled pose.
        if (stand != null) { await WarmUpAsync(stand); await PlayMotionAsync(stand); await Wait(1.5); }
        // If the live measurement returns null, the garment's rest values become the baseline.
        var baseline = MeasureSigned() ?? _scene.GarmentRestSigned;
        Log($"[MotionCheck] 基準（直立）: 貫通 {baseline.Count(d => d < -0.3)}点"
            + $"・最深 {Math.Max(-baseline.Min(), 0.0):F2}cm");

        var walk = M("clip_walk_human");
        if (walk == null) { Log("[MotionCheck] 歩きが無い"); return; }

        var dir = Path.Combine(Path.GetTempPath(), "evsalia_walk_shots");
        // Old screenshots are deleted so the folder holds only this run. The shot folder is set
        // only while measuring.
        if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
        _penetrationShotDir = dir;
        // Waits the clip length plus 1.5 s, so the record runs past the end of the clip.
        await MeasureGarmentDuringAsync(walk, walk.LengthSeconds + 1.5, baseline);
        _penetrationShotDir = null;

        foreach (var f in _penetration)
        {
            Log($"[MotionCheck]   t={f.TimeSeconds:F2} 貫通 {f.SignedCm.Count(d => d < -0.3),4}点"
                + $" 最深 {Math.Max(-f.SignedCm.Min(), 0):F2}cm 離れ {f.SignedCm.Max():F2}cm {(f.Synced ? "" : "**姿勢がずれている**")}");
        }
        Log("[MotionCheck] 画面を " + dir + " に保存した");
        Log("[MotionCheck] ===== 歩きの詳しい確認 終了 =====");
        SetStatus("歩きの確認が終わった。画面は " + dir, true);
    }

    /// <summary>
    /// 袖の露出をパネルごとに見る。衣服全体で数えると、どのパネルに出たのかが分からないので、
    /// パネルごとの最深と、中に入った頂点がある枚数を残す。
    /// </summary>
    private async Task GarmentSleeveProbeAsync()
    {
        Log("[MotionCheck] ===== 袖の露出を細かく見る 開始 =====");
        _bodyIndex = Math.Max(0, BodyMeshLoader.Patterns.ToList()
            .FindIndex(p => p.BodyId == "h165_muscular"));
        UpdateBodyButton();
        if (!await LoadBodyAsync()) { return; }
        if (!await WearGarmentAsync())
        {
            Log("[MotionCheck] 衣服を着せられなかった: " + StatusLabel.Text);
            return;
        }
        if (M("clip_walk_human") == null)
        {
            await ImportSampleAsync("Models/Kachujin", "Kachujin_Walk", "",
                "Models/Kachujin/Kachujin.mdl", "clip_walk_human", false);
        }

        var stand = M("pose_stand");
        if (stand != null) { await WarmUpAsync(stand); await PlayMotionAsync(stand); await Wait(1.5); }
        var baseline = MeasureSigned() ?? _scene.GarmentRestSigned;
        Log($"[MotionCheck] 基準（直立）: 貫通 {baseline.Count(d => d < -0.3)}点"
            + $"・最深 {Math.Max(-baseline.Min(), 0.0):F2}cm");

        // 歩きと手振り
        foreach (var name in new[] { "clip_walk_human", "clip_wave" })
        {
            var info = M(name);
            if (info == null) { continue; }
            await WarmUpAsync(info);
            await PlayMotionAsync(info, null, true);
            // _currentPath is used as the animation name for the speed and time calls. If nothing
            // is playing, the clip is skipped.
            var ap = _currentPath;
            if (ap == null) { continue; }
            // 1/10 の速さにして 0.5 秒待ち、測り終えたら戻す。
            RbfxBridge.AnimationControllerSetSpeed(_scene.BodyModel, ap, 0, 0.1f);
            await Wait(0.5);

            // 見るパネル。
            var panels = new[] { "front", "back", "left_sleeve", "right_sleeve" };
            // t ごとの『パネルごとの 最深(cm)と 中に入った頂点の数』

            var rows = new List<(float T, double[] Depth, int[] Pen)>();
            // Takes 140 samples, one per yield, so the span of motion covered depends on the frame
            // rate.
            for (var step = 0; step < 140; step++)
            {
                RbfxBridge.AnimationControllerGetTime(_scene.BodyModel, ap, 0, out var t);
                var s = MeasureSigned();
                if (s == null) { break; }
                var depth = new double[panels.Length];
                var pen = new int[panels.Length];
                // The loop is bounded by both arrays, and vertices whose panel is not in the list
                // are ignored.
                for (var ii = 0; ii < s.Length && ii < _scene.GarmentPanelOf.Length; ii++)
                {
                    var k = Array.IndexOf(panels, _scene.GarmentPanelOf[ii]);
                    if (k < 0) { continue; }
                    var d = -s[ii];                // 沈んでいれば正
                    // Any sinking above zero counts here, unlike the 0.3 cm threshold used in the
                    // other logs. The depth starts at 0, so a panel that never sinks reports 0.
                    if (d > 0) { pen[k]++; }
                    if (d > depth[k]) { depth[k] = d; }
                }
                rows.Add((t, depth, pen));
                await Task.Yield();
            }

            // The normal speed is restored and the clip stopped before clearing _currentPath, so
            // no later step drives a stale animation.
            RbfxBridge.AnimationControllerSetSpeed(_scene.BodyModel, ap, 0, 1f);
            RbfxBridge.AnimationControllerStop(_scene.BodyModel, ap, 0, 0);
            _currentPath = null;
            if (rows.Count == 0)
            {
                Log($"[MotionCheck] {name}: 記録できなかった");
                continue;
            }

            // 要約
            Log($"[MotionCheck] {name}（1/10 の速さ、{rows.Count}枚、動作時間 "
                + $"{rows.Min(r => r.T):F3}〜{rows.Max(r => r.T):F3}）");
            for (var k = 0; k < panels.Length; k++)
            {
                // For each panel, the single row with the greatest depth supplies the reported
                // time and point count.
                var worst = rows.OrderByDescending(r => r.Depth[k]).First();
                var cnt = rows.Count(r => r.Pen[k] > 0);
                Log($"[MotionCheck]   {panels[k],-13}: 最深 {worst.Depth[k]:F2}cm"
                    + $"（t={worst.T:F3}、そのとき中に入った頂点 {worst.Pen[k]}点）"
                    + $"／中に入った頂点があった枚数 {cnt}/{rows.Count}"
                    + $"／中に入った頂点の最多 {rows.Max(r => r.Pen[k])}点");
            }
            foreach (var r in rows)
            {
                // Each panel is shortened to its first two letters: "fr", "ba", "le", "ri".
                Log($"[MotionCheck]   t={r.T:F3} " + string.Join(" ",
                    Enumerable.Range(0, panels.Length).Select(k =>
                        $"{panels[k].Substring(0, 2)}{r.Depth[k]:F2}/{r.Pen[k],3}")));
            }
        }

        var st = M("pose_stand");
        // Returns to the standing pose after both clips.
        if (st != null) { await PlayMotionAsync(st); await Wait(1.0); }
        Log("[MotionCheck] ===== 袖の露出を細かく見る 終了 =====");
        SetStatus("袖の確認が終わった。", true);
    }

    private async Task AutoCheckAsync()
    {
        Log("[MotionCheck] ===== 自動確認 開始 =====");
        await CheckSampleAsync();
        var first = _bodyIndex;
        // The first body is checked with the flag set to true and the second with it set to false.
        await CheckBodyAsync(true);
        _bodyIndex = BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == "h184_slender");
        // If "h184_slender" is missing or is already the first body, the next pattern is used.
        // With 4 patterns and first = 3, that gives 0.
        if (_bodyIndex < 0 || _bodyIndex == first) { _bodyIndex = (first + 1) % BodyMeshLoader.Patterns.Count; }
        UpdateBodyButton();
        await CheckBodyAsync(false);
        Log("[MotionCheck] ===== 自動確認 終了 =====");
        SetStatus("自動確認が終わった。ログの [MotionCheck] を見る。", true);
    }
}
