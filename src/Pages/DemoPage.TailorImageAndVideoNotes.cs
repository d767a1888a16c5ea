/*
 * Lets the user place a photo on a garment and re-applies garment fabrics, and also holds check
 * hooks and video logging. The photo panel is built once per garment. Each edit writes the new
 * choice into the look's garment_fabrics at once and refreshes the panel. The scene mesh is
 * rebuilt about 0.4 s later through ApplyTailorFabricAsync, and only for the last edit in a burst.
 * The check hooks swap the export settings for one still image and always restore them, and they
 * also export or import scene and package zips. The video helpers reset video state when a scene
 * opens, log every video slide, and list where a video with sound overlaps a spoken line.
 */
namespace NorroRia.Pages;

using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using static NorroRia.Motion.ScenePlayer;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

/// <summary>シーン組み立てで作るスライドだけを試しに映すためのページ。</summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>柄の行で写真が選ばれたら写真選びを始める。true = 写真の行だった。</summary>
    private bool TailorPickUserImageCard(string garment, string id)
    {
        // "image" starts a fresh pick with no name, while "up:" ids pass on the text after the
        // prefix, so "up:abc" picks with "abc"; PatternCardId builds these same "up:" ids from the
        // current choice.
        if (id == "image") { RunPick(() => SetTailorPatternImageAsync(garment, null)); return true; }
        if (id.StartsWith("up:", StringComparison.Ordinal))
        { var n = id["up:".Length..]; RunPick(() => SetTailorPatternImageAsync(garment, n)); return true; }
        return false;
    }

    /// <summary>いま当たっている柄の行の選びを出す。</summary>
    private static string PatternCardId(Pattern.Fabric.FabricChoice? fc) =>
        fc?.IsImage == true ? "up:" + fc.Image : (fc?.Pattern ?? "solid");

    /// <summary>
    /// Edits the look first, then rebuilds the fabric map and tiles, then asks the scene to rebuild
    /// the meshes, and only then saves and reports; the tiles are prepared before SetGarmentFabrics
    /// so the scene can find them.
    /// </summary>
    private async Task ApplyTailorFabricAsync(string garment, Pattern.Fabric.FabricChoice next, string what)
    {
        var st = _tailor;
        if (st == null) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var fabrics = st.Look["garment_fabrics"] as JsonObject;
        if (fabrics == null) st.Look["garment_fabrics"] = fabrics = new JsonObject();
        // Plain cotton with a solid pattern is stored as no entry at all, and an emptied
        // garment_fabrics is dropped so the look carries no empty object.
        if (next.Material == "cotton" && next.Pattern == "solid")
            fabrics.Remove(garment);
        else fabrics[garment] = next.ToJson();
        if (fabrics.Count == 0) st.Look.Remove("garment_fabrics");
        _primaryFabrics = FabricsOf(st.Look);
        await PrepareFabricTilesAsync(_primaryFabrics);
        var (changed, verdict) = _scene!.SetGarmentFabrics(
            id => FabricFor(id, _primaryFabrics), id => ColorFor(id, _primaryColors));
        // Success is judged only from the verdict text: any "NG " in it counts as a failure, while
        // the scene is still saved and marked dirty either way.
        var ok = !verdict.Contains("NG ", StringComparison.Ordinal);
        WriteTailorScene();
        MarkTailorDirty();
        SetStatus(ok ? Str.Tailor_Applied(what, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(verdict), ok);
        Log($"[Tailor] {(ok ? "OK" : "NG")} {garment} の素材と柄 {next.Key} を当てた " +
            $"{sw.Elapsed.TotalMilliseconds:0} ms（網を作り直した服 {changed}：{verdict}）");
    }

    /// <summary>柄の行の見本を、服ごとのいまの色で描き直す。</summary>
    private void RefillPatternRows()
    {
        if (_garmentColorBox == null || _tailor == null) return;
        foreach (var box in _garmentColorBox.Children.OfType<VerticalStackLayout>())
            foreach (var pat in box.Children.OfType<CardRow>().Where(r => r.ClassId.StartsWith("pat:", StringComparison.Ordinal)))
            {
                // A color set in the look's garment_colors for this garment wins; otherwise the
                // baked color is converted to sRGB and then to hex.
                var hex = (_tailor.Look["garment_colors"] as JsonObject)?[box.ClassId] is JsonValue j
                          && j.TryGetValue<string>(out var h) ? h : null;
                StartFabricFill(pat, false, hex ?? Pattern.Fabric.FabricCatalog.ToHex(
                    DressTextures.ToSrgb(BakedColor(box.ClassId))));
            }
    }

    /// <summary>この服の柄を画像にしたとき出す「写真の置き方」の欄。</summary>
    private View BuildImageAdjust(string garment, string rowName)
    {
        // Starts hidden; UpdateImageAdjust shows it only while the garment's fabric is an image.
        var box = new VerticalStackLayout { Spacing = 4, ClassId = "img:" + garment, IsVisible = false };
        box.Add(new Label { Text = Str.Tailor_GarmentImage(rowName), FontSize = 15,
            FontAttributes = FontAttributes.Bold });
        var mode = new ChipRow { Title = Str.Fabric_ImageMode, ClassId = "imgmode:" + garment };
        mode.SetItems(new List<PickItem>
        {
            new("tile", Str.Fabric_ImageTile, null),
            new("single", Str.Fabric_ImageSingle, null),
        });
        // Switching between tile and single clears the scale and both offsets but keeps the angle.
        mode.Picked += id => EditTailorImage(garment, c => c with
        {
            Single = id == "single", ScaleCm = 0, OffsetXCm = 0, OffsetYCm = 0,
        }, "貼り方 " + id);
        box.Add(mode);
        var now = new Label { FontSize = 15,
            TextColor = Theme.Muted, LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
            ClassId = "imgline:" + garment, AutomationId = "img_line_" + garment };
        box.Add(now);
        var k = "img_" + garment;
        // Scale stays within 2 to 120 cm, and the step comes from ImageScaleStep of the current
        // effective scale; at 119 any step lands on 120, and at 3 any step lands on 2.
        box.Add(StepRow(Str.Fabric_Scale, new Label(), k + "_scale",
            () => EditTailorImage(garment, c =>
                c with { ScaleCm = Math.Max(2, c.EffectiveScaleCm - ImageScaleStep(c.EffectiveScaleCm)) }, "大きさ −"),
            () => EditTailorImage(garment, c =>
                c with { ScaleCm = Math.Min(120, c.EffectiveScaleCm + ImageScaleStep(c.EffectiveScaleCm)) }, "大きさ ＋")));
        // Angles wrap through NormDeg, so 0 − 15 becomes 345 rather than −15.
        box.Add(StepRow(Str.Fabric_AngleFree, new Label(), k + "_angle",
            () => EditTailorImage(garment, c => c with { AngleDeg = NormDeg(c.AngleDeg - 15) }, "向き −15°"),
            () => EditTailorImage(garment, c => c with { AngleDeg = NormDeg(c.AngleDeg + 15) }, "向き ＋15°")));
        // Offsets are rounded to two decimals so repeated 2 cm steps don't gather float noise; the
        // minus button is the one labelled up.
        box.Add(StepRow(Str.Tailor_ImageUpDown, new Label(), k + "_updown",
            () => EditTailorImage(garment, c => c with { OffsetYCm = Math.Round(c.OffsetYCm - 2, 2) }, "上へ 2cm"),
            () => EditTailorImage(garment, c => c with { OffsetYCm = Math.Round(c.OffsetYCm + 2, 2) }, "下へ 2cm")));
        box.Add(StepRow(Str.Tailor_ImageLeftRight, new Label(), k + "_leftright",
            () => EditTailorImage(garment, c => c with { OffsetXCm = Math.Round(c.OffsetXCm - 2, 2) }, "左へ 2cm"),
            () => EditTailorImage(garment, c => c with { OffsetXCm = Math.Round(c.OffsetXCm + 2, 2) }, "右へ 2cm")));
        // Reset clears scale, angle and offsets but leaves the tile or single mode as it is.
        var reset = new Button { Text = Str.Tailor_ImageReset, FontSize = 15, MinimumHeightRequest = 44,
            AutomationId = k + "_reset" };
        reset.Clicked += (_, _) => EditTailorImage(garment,
            c => c with { ScaleCm = 0, AngleDeg = 0, OffsetXCm = 0, OffsetYCm = 0 }, "置き方を元に戻す");
        box.Add(reset);
        return box;
    }

    /// <summary>画像の大きさの押し幅（cm）：小さいときは細かく、大きいときは大きく進める。</summary>
    private static double ImageScaleStep(double cm) => cm < 10 ? 1 : cm < 30 ? 2 : 4;

    /// <summary>
    /// C# % keeps the sign, so −15 % 360 is −15 and gets 360 added to become 345, while 725 becomes
    /// 5.
    /// </summary>
    private static double NormDeg(double a) { a %= 360; if (a < 0) a += 360; return a; }

    /// <summary>
    /// Hides the panel for non-image fabrics; for images it selects the mode chip and fills the
    /// summary line in the current culture.
    /// </summary>
    private static void UpdateImageAdjust(View box, Pattern.Fabric.FabricChoice? fc)
    {
        box.IsVisible = fc?.IsImage == true;
        if (fc?.IsImage != true || box is not Layout lay) return;
        foreach (var v in lay.Children.OfType<View>())
        {
            if (v is ChipRow mode) mode.Select(fc.Single ? "single" : "tile");
            if (v is Label lb && (v.ClassId ?? "").StartsWith("imgline:", StringComparison.Ordinal))
                lb.Text = Str.Tailor_ImageNow(fc.EffectiveScaleCm.ToString("0.#", CultureInfo.CurrentCulture),
                    fc.AngleDeg.ToString("0", CultureInfo.CurrentCulture),
                    fc.OffsetXCm.ToString("0.#", CultureInfo.CurrentCulture),
                    fc.OffsetYCm.ToString("0.#", CultureInfo.CurrentCulture));
        }
    }

    /// <summary>写真の置き方を変えて garment_fabrics に書き、少し待ってから網を作り直す。</summary>
    private void EditTailorImage(string garment, Func<Pattern.Fabric.FabricChoice, Pattern.Fabric.FabricChoice> edit, string what)
    {
        // Only acts when the garment's current fabric is an image, so these edits never turn a
        // plain fabric into a photo.
        if (_tailor == null ||
            FabricOfLook(_tailor.Look, garment) is not { IsImage: true } cur) return;
        var next = edit(cur);
        // The new choice is written into an existing garment_fabrics object only; no new object is
        // made here.
        if (_tailor.Look["garment_fabrics"] is JsonObject f) f[garment] = next.ToJson();
        WriteTailorScene();
        MarkTailorDirty();
        if (_garmentColorBox != null)
            foreach (var box in _garmentColorBox.Children.OfType<VerticalStackLayout>())
                foreach (var inner in box.Children.OfType<VerticalStackLayout>()
                    .Where(v => v.ClassId == "img:" + garment))
                    UpdateImageAdjust(inner, next);
        Log($"[Tailor] 画像の置き方 {garment} {what}：{next.Key}（0.4 秒後に網を作り直す）");
        // Each edit cancels the previous pending rebuild, so three clicks within 0.4 s rebuild the
        // mesh once with the last choice.
        _imageAdjustCts?.Cancel();
        var run = _imageAdjustCts = new CancellationTokenSource();
        _ = Dispatcher.DispatchAsync(async () =>
        {
            await Task.Delay(400);
            // Also gives up if the tailor state was cleared during the wait.
            if (run.IsCancellationRequested || _tailor == null) return;
            await ApplyTailorFabricAsync(garment, next, what);
        });
    }

    /// <summary>書き出しの設定を正方形・720・透かしなし・緑背景なしにして静止画を一枚作る。
    /// 終わったら設定を元に戻す。</summary>
    internal async Task<bool> ExportStillForCheckAsync(string dest)
    {
        // Saves the four export settings and whether playback was running, so the finally block
        // can put them back even when capture fails or throws.
        var aspect = _exportAspect; var wm = _exportWatermark; var q = _exportQuality; var g = _exportGreen;
        var wasRun = _running;
        try
        {
            _exportAspect = ExportAspect.Square; _exportWatermark = false; _exportQuality = ExportQuality.Fast720;
            _exportGreen = false;
            // Rewinds the clock to zero, so the still shows the scene's first moment.
            _clock = 0;
            var frame = await CaptureStillAsync();
            if (frame == null) return false;
            // The captured frame is copied to dest and then the temp file is deleted, with delete
            // errors ignored; a null frame returns false and copies nothing.
            File.Copy(frame, dest, overwrite: true);
            try { File.Delete(frame); } catch { }
            return true;
        }
        finally
        {
            (_exportAspect, _exportWatermark, _exportQuality, _exportGreen) = (aspect, wm, q, g);
            UpdateExportButtons();
            // 再生していたのに止まっていたら再生に戻す。
            if (wasRun && !_running) OnPlayClicked(null, EventArgs.Empty);
        }
    }

    /// <summary>作った姿をシーンアーカイブとして書き出す。</summary>
    internal Task<SceneArchive.ExportResult> ExportTailorSceneForCheckAsync() =>
        SceneArchive.ExportAsync(TailorSceneId, _motions, _wigFiles, DateTime.Now, "check");

    /// <summary>シーン zip を取り込む。</summary>
    internal Task<SceneArchive.ImportResult> ImportSceneZipForCheckAsync(string zip) =>
        SceneArchive.ImportAsync(zip, _motions, _wigFiles, BundledSceneIds);

    /// <summary>
    /// Exports the tailor scene as a package with no source included.
    /// </summary>
    internal Task<PresPack.ExportResult> ExportTailorPresPackForCheckAsync() =>
        PresPack.ExportAsync(TailorSceneId, _motions, _wigFiles, DateTime.Now,
            "check", "user-pattern-check", includeSource: false, scenarioSourceZip: null);

    /// <summary>包みを検証して入れ、断られたらその理由を返す（通れば null）。</summary>
    internal async Task<string?> VerifyPresPackForCheckAsync(string zip)
    {
        // Builds the source info from the zip's size and the current time before verifying.
        var source = new PresPack.SourceInfo("https://check.invalid/user-pattern.zip", "https://check.invalid/user-pattern.zip", null, null,
            new FileInfo(zip).Length, DateTimeOffset.Now);
        var outcome = await PresPack.VerifyAndInstallAsync(zip, source, _motions, _wigFiles, true);
        // A refusal becomes its code and message joined by a space; a package that passes returns
        // null.
        return outcome.Refused is { } refusal ? refusal.Code + " " + refusal.Message : null;
    }

    /// <summary>服の行のボタンを AutomationId で取る。</summary>
    internal Button? ImageAdjustButtonForCheck(string automationId)
        => _garmentColorBox?.GetVisualTreeDescendants().OfType<Button>()
            .FirstOrDefault(b => b.AutomationId == automationId);

    /// <summary>服ごとの貼り方の切り替え行を取る。</summary>
    internal ChipRow? ImageModeChipsForCheck(string garment)
        => _garmentColorBox?.GetVisualTreeDescendants().OfType<ChipRow>()
            .FirstOrDefault(c => c.ClassId == "imgmode:" + garment);

    /// <summary>画像の置き方パネルが可視かどうか。</summary>
    internal bool ImageAdjustVisibleForCheck(string garment)
        => _garmentColorBox?.GetVisualTreeDescendants().OfType<VerticalStackLayout>()
            .FirstOrDefault(v => v.ClassId == "img:" + garment)?.IsVisible == true;

    /// <summary>
    /// Uses the system temp folder.
    /// </summary>
    private static string VideoFitRoot() => Path.GetTempPath();

    /// <summary>スライドの動画ファイルの場所（シーンのファイルと同じフォルダからの相対）。</summary>
    private string VideoPath(SlideCue c) =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SceneFilePath(_openedSceneIdForVideo))!,
            c.Video!.File.Replace('/', Path.DirectorySeparatorChar)));

    private void VideoNote(string s)
    {
        // Each note carries both the scene clock and the wall clock, is formatted with VideoInv,
        // and is kept in _videoEvents as well as written to the log.
        var line = string.Create(VideoInv, $"[Video] {s}（場面 {_clock:0.000} 秒・壁 {_videoWall.Elapsed.TotalSeconds:0.000} 秒）");
        _videoEvents.Add(line);
        Log(line);
    }

    /// <summary>場面を開くたびに動画の状態を空にし、動画つきのスライドを記録に書く。</summary>
    private void PrepareVideoSlides(string sceneId)
    {
        // Any playing video is stopped and the load, open and failure state cleared before the new
        // scene is recorded, so nothing from the previous scene carries over.
        StopVideoNow("場面を開き直した");
        _openedSceneIdForVideo = sceneId;
        _videoLoaded = null;
        _videoOpened = false;
        _videoFailedCue = null;
        // With no slides there is nothing to log, but the reset above has already happened.
        if (_slidePlate is not { Count: > 0 } plate) return;
        foreach (var c in plate.Cues.Where(c => c.Video != null))
        {
            var v = c.Video!;
            Log(string.Create(VideoInv, $"[Video] {c.Index} 枚目に動画 {v.File}：{v.Start:0.000}〜{v.End:0.000} 秒（{v.Duration:0.###} 秒・音 {(v.Audio ? $"あり {v.Volume:0.##}" : "なし")}・目印 {c.VideoMarker}・{c.VideoEndMarker}）・代わりの頁 {c.Label}"));
        }
    }

    private static string? VideoUnsupportedReason => null;

    /// <summary>音のある動画の区間と台詞の区間が重なるところを書き出す。</summary>
    private static List<string> VideoSpeechOverlapNotes(Scene scene, IEnumerable<SlideCue> cues)
    {
        // Only cues whose video has sound and a start time are checked.
        var notes = new List<string>();
        foreach (var c in cues)
        {
            if (c.Video is not { Audio: true })
                continue;
            var v = c.Video;
            if (v.Start is not { } start)
                continue;
            foreach (var audio in scene.Audio)
                foreach (var line in audio.Script ?? [])
                    if (!scene.Markers.TryGetValue($"{audio.Id}/{line.Id}", out var speechStart))
                        continue;
                    else
                    {
                        // Speech starts at the marker "audioId/lineId" and ends at ".../end", or
                        // half a second later without it, so a line starting at 12 s without an
                        // end marker counts as 12 to 12.5 s; lines without a start marker are
                        // skipped.
                        var speechEnd = scene.Markers.TryGetValue($"{audio.Id}/{line.Id}/end", out var e) ? e : speechStart + 0.5;
                        // The video window is narrowed by WaitLeadSeconds at both ends, so a line
                        // that only touches the edges of the video is not reported.
                        if (speechEnd > start + WaitLeadSeconds && speechStart < v.End - WaitLeadSeconds)
                            notes.Add(string.Create(VideoInv,
                                $"スライドの {c.Index} 番目の動画（{v.Start:0.##}〜{v.End:0.##} 秒）と台詞「{audio.Id}/{line.Id}」（{speechStart:0.##}〜{speechEnd:0.##} 秒）が重なっている（両方鳴らす）"));
                    }
        }
        return notes;
    }
}
