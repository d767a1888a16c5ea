/*
 * Helpers of the Create screen's self-checks. The edge watch counts the frames drawn and the time
 * taken between a reset and its summary; the window helpers resize or turn the window so the
 * layout follows; the shot-view helpers shrink or hide the 3D surface while a check waits and put
 * it back. The hint check looks at the next-page plate while playback waits for a manual turn.
 * The hair helpers apply a picked hair colour to the wig and turn the tailor screen once to see
 * that the hair tab survives the new layout. The prop preview places one prop in the plain room
 * with an asset_view view fitted to it. The template check's hand framing projects both hands at
 * each camera cut for each picture shape; the presenter check turns the slides by Next and
 * Previous; the layer steps hold the tailor screen at fixed times twice and compare the bones.
 * The pack-making step writes its packs into a fresh folder for the pack server to serve; the
 * background step downloads a slow pack while the page keeps drawing; the overlay step installs a
 * pack again over its installed copy and checks that one consistent copy stays.
 */
using System.Net.Http.Json;
using NorroRia.Presentation;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Studio;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 端の見張り：始めたときの描いたコマと時間
    private long _edgeWatchFrames0;
    /// <summary>
    /// Measures elapsed time from the last EdgeWatchReset; it and _edgeWatchFrames0 are set
    /// together so frames and seconds cover the same span.
    /// </summary>
    private readonly Stopwatch _edgeWatchClock = new();
    // 撮る間に変えた 3D の面の高さと見え方（戻すため）
    private (double HeightRequest, bool Visible)? _shotViewSaved;

    /// <summary>端の見張りを始め直す（描いたコマと時間をここから数える）。</summary>
    private void EdgeWatchReset()
    {
        // TickedFrames is kept as a baseline, and EdgeWatchSummary subtracts it instead of
        // resetting the page's own frame counter.
        _edgeWatchFrames0 = TickedFrames;
        _edgeWatchClock.Restart();
    }

    /// <summary>端の見張りのまとめ：始め直してから描いたコマ・時間・1 秒あたりのコマ・最後の Tick。</summary>
    private void EdgeWatchSummary(string label)
    {
        // Frames drawn since the reset. If the summary comes without any reset, this counts from
        // the baseline of zero.
        long frames = TickedFrames - _edgeWatchFrames0;
        double seconds = _edgeWatchClock.Elapsed.TotalSeconds;
        // If no time has passed, the rate is written as 0 rather than divided by zero. For
        // example, 90 frames over 3.0 s gives 30.0.
        double fps = seconds > 0 ? frames / seconds : 0;
        // Invariant culture keeps the decimal point a dot in the log whatever the device's locale.
        Log(string.Create(CultureInfo.InvariantCulture,
            $"[EdgeWatch] {label}：描いたコマ {frames}・{seconds:0.0} 秒（{fps:0.0} コマ/秒）・最後の Tick {LastTickMs:0} ms"));
    }

    /// <summary>切り替えを撮る時刻：切り替わりと寄りの長さの後。</summary>
    private static double CameraCatchAt(ScenePlayer.CameraCut cut) => cut.At + Math.Max(0, cut.DurationSeconds);

    /// <summary>その視点が画面の物に合わせる視点（fit_props がある）か。</summary>
    private bool ViewNever(string? view) =>
        view is not null && _views.Any(v => v.Id == view && v.FitProps is { Count: > 0 });

    /// <summary>画面の物の四隅（無ければ空）。</summary>
    private IEnumerable<Vector3> Covers(string key) => ScreenFitPoints(key) ?? Array.Empty<Vector3>();

    /// <summary>窓の大きさを変える（並べ直しは大きさの変化で走る）。</summary>
    private void EdgeSetWindow(double w, double h)
    {
        // Without a window the call does nothing, so checks on a windowless host leave the layout
        // as it is.
        if (Window is not { } win) return;
        win.Width = w;
        win.Height = h;
        // Layout is applied at once rather than left to the size-change event, so callers see the
        // new arrangement right after this returns.
        ApplyLayout();
    }

    /// <summary>窓を回す（幅と高さを入れ替える）。合わせた引きと最後の切り替えは捨てる。</summary>
    private void EdgeReset()
    {
        // Both are cleared before the turn so the next framing is worked out afresh for the new
        // shape instead of reusing the old one.
        _edgeAppliedPose = null;
        _lastCut = null;
        // Passing height as width and width as height turns the window. Calling this twice puts it
        // back.
        if (Window is { } win) EdgeSetWindow(win.Height, win.Width);
    }

    /// <summary>撮る間、3D の面をページの高さの ratio にする（0 で隠す）。</summary>
    private void SetShotViewRatio(double ratio)
    {
        // ??= keeps only the first saved state until RestoreShotView clears it, so repeated ratio
        // changes still restore the look from before the first one.
        _shotViewSaved ??= (Demo3DSurface.HeightRequest, Demo3DSurface.IsVisible);
        if (ratio <= 0) Demo3DSurface.IsVisible = false;
        else
        {
            Demo3DSurface.IsVisible = true;
            // Ratio is a share of the page's current Height. For example, 0.5 on an 800-unit page
            // gives 400.
            Demo3DSurface.HeightRequest = Height * ratio;
        }
    }

    /// <summary>SetShotViewRatio の前の 3D の面に戻す。</summary>
    private void RestoreShotView()
    {
        // Without a saved state there is nothing to undo, so calling this twice or without
        // SetShotViewRatio is harmless.
        if (_shotViewSaved is not { } saved) return;
        Demo3DSurface.HeightRequest = saved.HeightRequest;
        Demo3DSurface.IsVisible = saved.Visible;
        // Clearing the saved state lets the next SetShotViewRatio record a fresh original.
        _shotViewSaved = null;
    }

    /// <summary>待つめくりで止まっている間の「次へ」の札：出ているか・文言が今の案内か・画を撮る。</summary>
    private async Task HintCheckWaitingAsync(string dir, Action<bool, string> have)
    {
        // The result goes to the caller's have judge, and the later checks run only if the plate
        // became visible within the wait.
        bool shown = await WaitUntil(() => _slideHint is { Visible: true }, 5);
        have(shown, "待つ間は「次へ」の札が出ている（見えている " + _slideHint?.Visible + "）");
        if (!shown) return;
        var hint = _slideHint!;
        // The key must start with the current hint text plus "|", so a plate still showing older
        // wording fails this check.
        have(hint.Key?.StartsWith(SlideHintText + "|", StringComparison.Ordinal) == true,
            $"札の文言は今の案内「{SlideHintText}」（鍵 {hint.Key}）");
        var (x, y, w, h) = hint.Rect;
        // The plate must have a positive size and lie wholly inside the frame. For example, x 10
        // and w 100 in a 1280-wide frame passes because 110 ≤ 1280.
        have(w > 0 && h > 0 && x >= 0 && y >= 0 && x + w <= hint.FrameW && y + h <= hint.FrameH,
            string.Create(SlidesInv, $"札はコマの中（{x},{y} {w}×{h}・コマ {hint.FrameW}×{hint.FrameH}）"));
        // A few frames pass before the shot so the picture shows the plate as drawn now.
        await EdgeWaitFramesAsync(3);
        SaveShot(dir, "hint_waiting");
    }

    /// <summary>仕立ての画が描ける（3D ができて仕立ての状態がある）か。</summary>
    internal bool CanDraw => RbfxReady && _tailor != null;

    /// <summary>途中の操作が済むのを待っている（差し替えの操作をまだ受けられない）か。</summary>
    internal bool IdleNow => PickBlocked;

    /// <summary>窓を回して並べ直し、ヘアのタブが残るかを見て、元の向きへ戻す。</summary>
    internal async Task HairRotateAsync()
    {
        if (Window is not { } win) { HNg("回す：窓が無い"); return; }
        // The orientation before the turn is kept both to judge the turn and to check the return
        // at the end.
        bool before = Landscape;
        EdgeSetWindow(win.Height, win.Width);
        await Task.Delay(1200);
        bool turned = Landscape != before;
        // The check passes only if the turn changed orientation and the tone row still has exactly
        // 9 built entries.
        var tones = _hairToneRow?.BuiltCount ?? 0;
        _hclip += ChromeCheck.LogClipped(this, "回した後のヘアのタブ", "[HairCheck]");
        await HShot(this, "09_hair_rotated");
        if (turned && tones == 9) HOk($"回して置き直した（{(before ? "横→縦" : "縦→横")}）・色味 {tones}");
        else HNg($"回した後：向きが替わった {turned}・色味 {tones}");
        // A second swap turns the window back. After the same wait, the orientation must match the
        // one at the start.
        EdgeSetWindow(win.Height, win.Width);
        await Task.Delay(1200);
        if (Landscape != before) HNg("元の向きへ戻らない");
    }

    /// <summary>選んだ髪の色を場面の髪へ入れる（null なら髪の元の色へ戻す）。</summary>
    private async Task ApplyHairColorAsync((float, float, float)? value, string id)
    {
        // The value is stored on the scene before the wig is touched, including null, which clears
        // it.
        _scene.HairColor = value;
        if (value is { } hsv)
        {
            // 色相°・彩度・明度（0〜100）をそのまま髪の目標色へ
            if (!WigAttacher.SetHairColor(_scene.WigMaterial, hsv.Item1, hsv.Item2, hsv.Item3, Log))
                Log("[Tailor] 髪の色 " + id + "：髪の材質が無い");
        }
        else await SwitchWigAsync(_wigIndex);   // 元の色は髪を付け直して戻す
    }

    /// <summary>物の品目を見る場面の上書き：部屋の真ん中に 1 つ置き、asset_view でそれに合わせる。</summary>
    private static JsonObject PropPreviewOverrides(AssetCatalog.Asset asset) => new()
    {
        ["props"] = new JsonObject
        {
            ["preview"] = new JsonObject { ["item"] = asset.Id, ["at_m"] = new JsonArray(0.0, 0.0) },
        },
        ["views"] = new JsonObject
        {
            ["asset_view"] = new JsonObject
            {
                ["display"] = new JsonObject { ["ja"] = asset.Id },
                ["at_m"] = new JsonArray(0.0, 1.4, -2.4),
                ["look"] = "floor",
                ["fit"] = "full_body",
                ["fit_props"] = new JsonArray("preview"),
            },
        },
    };

    /// <summary>撮る前の手立て：撮る大きさで描いて、描いた画をそのまま PNG に写す（読み戻しの buffer を経ない）。</summary>
    private static class PlayerHooks
    {
        /// <summary>
        /// If CaptureBegin fails, the method returns and writes nothing. Once it succeeds, finally
        /// always calls CaptureEnd, even when saving or copying throws.
        /// </summary>
        internal static void SaveSceneProbePng(string path, int w, int h)
        {
            if (RbfxBridge.CaptureBegin(w, h, 0f, 0f, 0f, 1f, 0) != RbfxApiResult.Ok) return;
            try
            {
                // The copy overwrites any file already at path, so repeated probes to one name
                // keep only the latest.
                if (RbfxBridge.SaveVisualProof() == RbfxApiResult.Ok && File.Exists(VisualProofPath))
                    File.Copy(VisualProofPath, path, true);
            }
            finally { RbfxBridge.CaptureEnd(); }
        }
    }

    /// <summary>
    /// 手の収まり：縦横比ごとに、カメラの切り替えの時刻で両手を写し、画の外に出た切り替えを数える。
    /// 終わったら今の時刻の姿へ戻す。
    /// </summary>
    private List<(string Label, int Bad, int Total, double Rate, string Note)> HandFrameCheck(ScenePlayer p, string[] aspects)
    {
        var result = new List<(string Label, int Bad, int Total, double Rate, string Note)>();
        // Cuts are taken in time order, and any cut starting after the clip's length is dropped.
        var cuts = p.Source.Camera.OrderBy(c => c.At).Where(c => c.At <= p.LengthSeconds).ToList();
        foreach (var label in aspects)
        {
            var wh = label.Split(':');
            // A label like "16:9" gives 16/9 ≈ 1.778. A label that is malformed or has a zero
            // height falls back to FrameAspect.
            float aspect = wh.Length == 2 && float.TryParse(wh[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var aw)
                && float.TryParse(wh[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ah) && ah > 0 ? aw / ah : FrameAspect;
            int bad = 0, total = 0;
            string note = "";
            foreach (var cut in cuts)
            {
                // The catch time is the cut start plus any non-negative duration. For example, a
                // cut at 4 s lasting 1.5 s is checked at 5.5 s.
                double t = CameraCatchAt(cut);
                // The pose is evaluated and applied right away so the hand bone positions read
                // below belong to time t.
                _animator.Apply(p.Evaluate(t, 0));
                _scene.ApplyBodyPoseNow();
                var anch = Shifted(p.ActorId, _camAnchors, t) ?? AnchorsNow;
                // Cuts with no camera pose or no hands are skipped and left out of total. Note
                // keeps only the last such reason.
                if (anch is null || p.CameraAt(t, anch, _views, aspect, CurrentBackdrop()) is not { } pose) { note = "・カメラなし"; continue; }
                var hands = new List<Vector3>();
                foreach (var bone in new[] { "Hand_L", "Hand_R" })
                    if (_scene.BoneNodes.TryGetValue(bone, out ulong bn) && RbfxBridge.NodeGetWorldPosition(bn, out var rp) == RbfxApiResult.Ok)
                        hands.Add(new Vector3(rp.X, rp.Y, rp.Z) / Cm);
                if (hands.Count == 0) { note = "・手の骨なし"; continue; }
                // The total counts only cuts whose hands could be projected, so the rate is
                // measured against those.
                total++;
                // 後ろに回った手も、画の外に出た手も外れに数える
                if (hands.Any(h => SceneCamera.Project(pose, aspect, h) is not { } sp || sp.X < 0 || sp.X > 1 || sp.Y < 0 || sp.Y > 1))
                    bad++;
            }
            // The rate is a percentage of judged cuts. For example, 2 bad out of 8 gives 25.0, and
            // no judged cuts gives 0.
            result.Add((label, bad, total, total > 0 ? bad * 100.0 / total : 0, note));
        }
        // After the checks the pose at the current clock is applied again, so the view returns to
        // where playback stands.
        _animator.Apply(p.Evaluate(_clock, 0));
        _scene.ApplyBodyPoseNow();
        return result;
    }

    /// <summary>発表者の操作：手でめくる設定で、次へで 1 枚進み、前へで 1 枚戻るか。</summary>
    private async Task PresenterCheckAsync()
    {
        var cues = PresenterCues();
        if (cues.Count < 2) { Log("[Slides] NG 発表者の操作：めくりが 2 枚無い"); return; }
        // The previous manual setting is put back at the end, whatever the results were.
        bool wasManual = _slideManual;
        SetSlideManual(true);
        PresenterReset();
        // Playback starts at the first cue's start, or 0 when it has none, and is never negative.
        _clock = Math.Max(0, cues[0].Start ?? 0);
        StartRunning();
        await Task.Delay(300);
        int at0 = ScenePlayer.SlideIndexAt(cues, _clock);
        PresenterInput.Raise(PresenterInput.Command.Next, "check");
        // Each command gets 700 ms to take effect before the slide index is read.
        await Task.Delay(700);
        int at1 = ScenePlayer.SlideIndexAt(cues, _clock);
        // Next passes only if the index moved exactly one ahead of at0.
        Log(string.Create(SlidesInv, $"[Slides] {(at1 == at0 + 1 ? "OK" : "NG")} 発表者の次へ：{at0 + 1} 枚目 → {at1 + 1} 枚目（{_clock:0.000} 秒）"));
        PresenterInput.Raise(PresenterInput.Command.Previous, "check");
        await Task.Delay(700);
        int at2 = ScenePlayer.SlideIndexAt(cues, _clock);
        // Previous passes only if the index is back at at0, so an overshoot either way fails.
        Log(string.Create(SlidesInv, $"[Slides] {(at2 == at0 ? "OK" : "NG")} 発表者の前へ：{at1 + 1} 枚目 → {at2 + 1} 枚目（{_clock:0.000} 秒）"));
        _running = false;
        SetSlideManual(wasManual);
    }

    /// <summary>着るもののタブで、同じ時刻を 2 回止めて骨・ルート・モーフが揃うかを見る。</summary>
    internal async Task LayerStepsAsync()
    {
        _hclip += ChromeCheck.LogClipped(this, "着るもののタブ", "[LayerCheck]");
        await HShot(this, "01_wear_tab");
        var times = new[] { 0.5, 1.0, 2.0 };
        // The same times are held in two separate passes, and each result is a map from time to
        // bones, root and morphs.
        var first = await HHold(times);
        var again = await HHold(times);
        foreach (var t in times)
        {
            var (b1, r1, m1) = first[t];
            var (b2, r2, m2) = again[t];
            // 骨の向きの違いの最大（度）
            double worst = 0;
            // The angle between two quaternions is 2·acos(|dot|) in degrees. Abs treats q and −q
            // as the same turn, and Min(1) stops rounding above 1 from giving NaN. For example, a
            // dot of 0.99999 gives about 0.51°, just over the 0.5° limit.
            foreach (var (n, q) in b1)
                if (b2.TryGetValue(n, out var q2))
                    worst = Math.Max(worst, 2 * Math.Acos(Math.Min(1, Math.Abs(Quaternion.Dot(q, q2)))) * 180 / Math.PI);
            float root = Vector3.Distance(r1, r2);
            // Only morphs present in both passes are compared. With none shared, the difference is
            // 0.
            float morph = m1.Keys.Where(m2.ContainsKey).Select(k => Math.Abs(m1[k] - m2[k])).DefaultIfEmpty(0f).Max();
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{t:0.0} 秒：骨 {b1.Count}・向きの違い {worst:0.00}°・ルート {root:0.000}・モーフ {morph:0.000}");
            // A pass needs a non-zero, equal bone count, under 0.5°, and root and morph
            // differences under 0.01.
            if (b1.Count > 0 && b1.Count == b2.Count && worst < 0.5 && root < 0.01f && morph < 0.01f) HOk("同じ時刻の姿が揃う " + line);
            else HNg("同じ時刻の姿が違う " + line);
        }
        await H3D("02_layers", null, 500, 24);
    }

    /// <summary>包みを作る段（ATOI_PACK_STEP=make）：作った包みを新しい置き場へ書き、置き場を記録する。</summary>
    private async Task PresPackMakeAsync(Action<bool, string> judge)
    {
        // A fresh folder keeps files from earlier runs out of the pack listing written afterwards.
        var outDir = FreshShotDirectory("atoi_pack_make");
        PackLog("作った包みの置き場：" + outDir);
        await PresPackMakeSplitAsync(judge, outDir);
        PackLog("作った包み：" + string.Join("・", Directory.GetFiles(outDir).Select(f => Path.GetFileName(f))));
    }

    /// <summary>置き場の一式が名指す小さい包みの名（無ければ small.zip）。</summary>
    private static async Task<string> PresSmallPackAsync(Func<string, Uri> url)
    {
        var cases = await PresFetch.Client.GetFromJsonAsync<JsonObject>(url("cases.json"));
        // When cases.json has no "small" entry, the name small.zip is used.
        return cases?["small"]?.GetValue<string>() ?? "small.zip";
    }

    /// <summary>包みの段 bg：遅い置き場から落とす間も 3D が描き続け、落とし終えて置けるか。</summary>
    private async Task PresPackBackgroundAsync(Action<bool, string> judge, Func<string, Uri> url)
    {
        var small = await PresSmallPackAsync(url);
        var link = new PresLink.Parsed(url("/slow/" + small), null, "direct");
        // The cached copy is deleted first so the open has to download from the slow path.
        PresPack.Delete(PresPack.KeyOf(link.PackUrl));
        long frames0 = TickedFrames;
        var sw = Stopwatch.StartNew();
        // The job is started without awaiting so frames can be counted while it runs.
        var job = OpenPresLinkAsync(link, false);
        long during = 0;
        // Every 100 ms the loop records how many frames have been drawn since the start, until the
        // job completes.
        while (!job.IsCompleted)
        {
            await Task.Delay(100);
            during = TickedFrames - frames0;
        }
        var res = await job;
        judge(res.Outcome == "installed", string.Create(CultureInfo.InvariantCulture,
            $"裏で落として置けた（{res.Outcome}・{res.Code}・{sw.ElapsedMilliseconds} ms）"));
        // A download too short for the loop to see frames, under 200 ms, also passes.
        judge(during > 0 || sw.ElapsedMilliseconds < 200, string.Create(CultureInfo.InvariantCulture,
            $"落とす間も描き続けた（{during} コマ・{sw.ElapsedMilliseconds} ms）"));
    }

    /// <summary>包みの段 overlay：置いた包みの上へ同じ包みをもう一度置いても、包みは 1 つで置き場が揃っている。</summary>
    private async Task PresPackOverlayAsync(Action<bool, string> judge, Func<string, Uri> url)
    {
        var small = await PresSmallPackAsync(url);
        var link = new PresLink.Parsed(url("/ok/" + small), null, "direct");
        // Deleting first makes the first open a fresh install, so the second is the one laid over
        // it.
        PresPack.Delete(PresPack.KeyOf(link.PackUrl));
        var first = await OpenPresLinkAsync(link, false);
        int count = PackCount();
        var second = await OpenPresLinkAsync(link, false);
        // The overlay passes only when the first open installed, both opens give the same scene
        // id, the pack count is unchanged, and storage is consistent.
        judge(first.Outcome == "installed" && second.SceneId == first.SceneId && PackCount() == count && PresStorageConsistent(),
            $"重ねて置いても包みは 1 つ（1 回目 {first.Outcome}・2 回目 {second.Outcome}・包み {count} → {PackCount()}・置き場が揃う {PresStorageConsistent()}）");
    }
}
