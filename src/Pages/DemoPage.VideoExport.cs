/*
 * Turns the open scene into an MP4 and then hands that file, its thumbnail or a still PNG to the
 * device's share sheet or save flow. Button handlers go through StartExportAsync or
 * CaptureStillAsync. Both use the _exporting and _exportStarting flags, so only one export or
 * capture runs at a time. StartExportCoreAsync checks its preconditions in order (rebake, encoder,
 * length, folder, free space), clears the old output and mixes the audio. It then runs
 * VideoExporter with a frame source while the frame loop is paused. The shared _exportCts lets the
 * cancel button stop a run, and _lastExportPath and _lastThumbPath are set only on success and
 * feed the share and save buttons.
 */
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using NorroRia.Utilities;
using NorroRia.Billing;
using Debug = System.Diagnostics.Debug;
using NorroRia.Localization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace NorroRia.Pages;

// 書き出し：レンダリングした絵を動画にし、書き出した動画を保存・シェアする
public partial class DemoPage
{
    /// <summary>
    /// Keeps the export task in _uiTask before awaiting it, so the same run can be reached outside
    /// this handler.
    /// </summary>
    private async void OnExportClicked(object sender, EventArgs e)
    {
        _uiTask = StartExportAsync();
        await _uiTask;
    }

    private void OnExportCancelClicked(object sender, EventArgs e)
    {
        // Does nothing unless an export is running and still owns a token source. The status text
        // changes at once, and the Cancelled result is shown later, when VideoExporter returns.
        if (!_exporting || _exportCts is null) return;
        SetExportStatus(Str.Export_Cancelling, true);
        _exportCts.Cancel();
    }

    private VideoExportOptions BuildExportOptions()
    {
        // Width and height come from the chosen aspect and quality, and the bitrate below comes
        // from the short side of that quality.
        var (w, h) = VideoExportPlan.SizeOf(_exportAspect, _exportQuality);
        var o = new VideoExportOptions
        {
            Width = w,
            Height = h,
            Fps = 30,
            FromSeconds = 0.0,
            ToSeconds = ExportLengthSeconds,
            Watermark = _exportWatermark || FeatureTiers.WatermarkForced,
            WithAudio = _exportAudio,
            GreenBack = _exportGreen && FeatureTiers.Allows(Feature.GreenBack),
            // 画質は短辺のドット数で選ぶ
            VideoBitrate = VideoExportOptions.BitrateFor(VideoExportPlan.ShortSideOf(_exportQuality)),
            VideoSegments = BuildExportVideoSegments(),
        };
        // 口の絵は既定で 1 フレームぶん前倒しして音に合わせる。
        // 実験：ATOI_EXPORT_LIP_LEAD_MS（前倒しのミリ秒）
        var lead = Environment.GetEnvironmentVariable("ATOI_EXPORT_LIP_LEAD_MS");
        // The environment value is in milliseconds, so 40 gives 0.04 s. Without it the lead is one
        // frame: at 30 fps that is 1/30 ≈ 0.033 s. A value that is not a number makes double.Parse
        // throw.
        o.LipsyncLeadSeconds = lead is { Length: > 0 }
            ? double.Parse(lead, CultureInfo.InvariantCulture) / 1000.0
            : 1.0 / o.Fps;
        return o;
    }

    // 場面の録音を、場面の始まりからの置きどころ（秒）の順に並べた 48 kHz モノラルの PCM にする。
    // ファイルの無い録音は差し引き、ひとつも無ければ null（動画は音を持たなくてよい）。
    private async Task<short[]?> PrepareExportAudioAsync(VideoExportOptions o, string sceneId)
    {
        // Returns null when audio is off or no player exists, and the MP4 is then written without
        // sound.
        if (!o.WithAudio || _player is null) return null;
        // Takes only clips that have a file name and the Sound flag set.
        var clips = _player.Source.Audio.Where(a => a.File.Length > 0 && a.Sound).ToList();

        // Recording paths are relative to the scene file's folder, and each source keeps its
        // placement a.At in seconds.
        var sources = clips
            .Select(a => new AudioMixdown.Source(
                Path.Combine(Path.GetDirectoryName(SceneFilePath(sceneId))!, a.File), a.At))
            .ToList();
        // Audio from video segments is added after the scene recordings.
        sources.AddRange(await ExportVideoAudioSourcesAsync(o.VideoSegments));

        if (sources.Count == 0) { Log("[Export] 場面に録音が無いので無音の MP4"); return null; }

        // 読み込みと合成は UI スレッドの外で行う
        var swMix = Stopwatch.StartNew();
        // The mix runs on the thread pool against the player's scene length, so decoding does not
        // block the UI.
        var mix = await Task.Run(() => AudioMixdown.Mix(sources, _player.LengthSeconds));
        // The duration is the PCM sample count divided by 48000, because the mix is 48 kHz mono.
        Log($"[Export] 音声：{mix.SourceCount} 本を {mix.Pcm.Length / 48000.0:0.00}秒・48kHz モノラルに合成（最大 {mix.PeakBeforeClip:0.000}・クリップ {mix.ClippedSamples}、{swMix.ElapsedMilliseconds}ms）{(mix.Note.Length > 0 ? "／" + mix.Note : "")}");
        return mix.Pcm;
    }

    /// <summary>
    /// While busy, only the cancel button stays enabled, and progress resets to zero when a run
    /// starts.
    /// </summary>
    private void SetExportBusy(bool busy)
    {
        SceneControls.IsEnabled = !busy;
        ExportSettings.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
        ExportCancelButton.IsEnabled = busy;
        ExportResultButtons.IsEnabled = !busy;
        if (busy) ExportProgress.Progress = 0;
    }

    private async Task<VideoExporter.Outcome?> StartExportAsync()
    {
        // Ignored clicks and a missing scene return null rather than an Outcome, so callers must
        // handle null separately from a failure.
        if (_exporting || _exportStarting) return null;
        if (_player is null || _openSceneId is null)
        {
            SetExportStatus(Str.Edit_OpenSceneFirst, false);
            return null;
        }

        // _exportStarting covers the whole core, including awaited steps such as the rebake, so a
        // second click is rejected before _exporting is set.
        SetExportStarting(true);
        try
        {
            return await StartExportCoreAsync();
        }
        finally
        {
            SetExportStarting(false);
        }
    }

    private async Task<VideoExporter.Outcome?> StartExportCoreAsync()
    {

        // 編集で光を強制していたときは、外して焼き直してから書き出す
        if (_editForcedLight)
        {
            // The flag is cleared before rebaking, so a failed bake does not leave forced light
            // marked as active.
            _editForcedLight = false;
            SetExportStatus(Str.Export_Rebaking, true);
            if (!await SwitchGarmentModeAsync(null))
            {
                SetExportStatus(Str.Export_BakeFailed, false);
                return VideoExporter.Outcome.Fail("焼けない");
            }
        }

        // Every early return after this point disposes the encoder itself, because the finally
        // block below only covers the export run.
        var encoder = VideoEncoders.Create();
        if (encoder is null)
        {
          SetExportStatus(Str.Export_NoEncoder, false);
          return VideoExporter.Outcome.Fail("エンコーダ無し");
        }

        // 書き出しの前に再生を止める
        _running = false;
        // Playback is stopped before the captions and options are built, so nothing is playing
        // while frames are rendered.
        PauseAudio();
        PlayButton.Text = Str.Common_Play;

        var options = BuildExportOptions();
        options.Captions = await BuildCaptionOverlayAsync(options.Width, options.Height);

        // フレーム数 = 場面の秒数×秒あたりのフレーム数
        var len = options.ToSeconds - options.FromSeconds;
        // The 1e-6 absorbs floating-point error: 10 s at 30 fps gives 300 frames even if the
        // product comes out as 299.9999999.
        var frames = (int)Math.Floor(len * options.Fps + 1e-6);
        if (frames <= 0)
        {
            encoder.Dispose();
            SetExportStatus(Str.Export_ZeroLength, false);
            return VideoExporter.Outcome.Fail("長さ 0");
        }

        // 置き場を作る
        string outputDir;
        try
        {
            Directory.CreateDirectory(ExportDir);
            outputDir = ExportDir;
        }
        catch (Exception ex)
        {
            encoder.Dispose();
            SetExportStatus(Str.Export_DirFailed(ex.Message), false);
            return VideoExporter.Outcome.Fail("置き場");
        }

        // 必要な空き＝書き出しの規模に合わせて見積もる。足りないなら止める。
        var needed = VideoExportPlan.RequiredFreeBytes(
            VideoExportPlan.EstimateBytes(len, options.VideoBitrate, options.WithAudio));
        // FreeBytes can return null, and the space check is then skipped rather than blocking the
        // export.
        if (VideoExportPlan.FreeBytes(outputDir) is { } freeBytes && freeBytes < needed)
        {
            encoder.Dispose();
            SetExportStatus(Str.Export_LowSpaceNotStarted(
                VideoExportPlan.HumanBytes(needed), VideoExportPlan.HumanBytes(freeBytes)), false);
            return VideoExporter.Outcome.Fail("空き容量不足");
        }

        // 前回の成果物を消す。別の書き出しと上書きして壊さない／中途半端な前回物が次の判定にかからない
        _lastExportPath = null;
        _lastThumbPath = null;
        // Deletes every file in the export folder, not only earlier MP4s, and any deletion failure
        // is ignored.
        try { foreach (var old in Directory.GetFiles(outputDir)) File.Delete(old); } catch { }

        // 縦横印・解像度印
        var name = $"{VideoExportPlan.AspectTag(_exportAspect)}_{VideoExportPlan.ShortSideOf(_exportQuality)}p";
        // With a short side of 1080, the video name ends in _1080p.mp4 and the thumbnail name ends
        // in _1080p_thumb.png.
        options.OutputPath = Path.Combine(outputDir, $"atoi_{_openSceneId}_{name}.mp4");
        options.ThumbnailPath = Path.Combine(outputDir, $"atoi_{_openSceneId}_{name}_thumb.png");

        PresActorBeforeExport();
        _exporting = true;
        SetExportBusy(true);
        UpdateExportButtons();
        // The token source is also held in a local, so the finally block disposes this run's
        // source even if the field has changed.
        var cts = _exportCts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        VideoExporter.Outcome outcome;
        try
        {
            // 音声：場面に置かれた録音を、置きどころ（秒）の順に 48 kHz モノラルの PCM に並べて渡す
            SetExportStatus(Str.Export_MixingAudio, true);
            var pcm = await PrepareExportAudioAsync(options, _openSceneId);

            // The frame source is given the same lip lead as the options, so mouth frames line up
            // with the mixed audio.
            var src = new ExportFrameSource(this) { LipsyncLeadSeconds = options.LipsyncLeadSeconds };
            // 扉の計測を捨てる
            _doorTrace?.Clear();
            // 書き出しの間はカメラを場面に従わせる
            _cameraFollowsScene = true;
            // Clearing _lastCut makes the camera take the scene's first cut again instead of
            // carrying over the last one.
            _lastCut = null;
            Log($"[Export] 動画にする：{options.Width}×{options.Height}・{options.Fps}fps・{len:0.##}秒・透かし {(options.Watermark ? "入" : "切")}・音声 {(pcm is not null ? "有" : "無")}・口の前倒し {options.LipsyncLeadSeconds * 1000.0:0}ms・グリーンバック {(options.GreenBack ? "入" : "切")}・{encoder.Name} → {options.OutputPath}");

            // 1 本を作る見込みの秒数
            var estSec = VideoExportPlan.EstimateSeconds(frames);
            // The callback sets both the bar and the status text, using the frame count and
            // stopwatch captured above.
            var progress = new DirectProgress(p =>
            {
                // 残り：進んだだけ ETA が縮む
                ExportProgress.Progress = p;
                // Once more than 2 % is done, time left is extrapolated from time elapsed: at p =
                // 0.25 after 20 s, 20×0.75/0.25 = 60 s. Before that it uses the estimate minus
                // time elapsed, never below zero.
                var elapsed = sw.Elapsed.TotalSeconds;
                // ほとんど進んでいない最初だけ見込みで出す
                var eta = p > 0.02 ? elapsed * (1 - p) / p : Math.Max(0, estSec - elapsed);
                // Frames done is p×frames truncated, so 0.5 of 301 shows 150.
                ExportStatusLabel.Text = Str.Export_Progress(p * 100, (int)(p * frames), frames, VideoExportPlan.HumanSeconds(eta));
            });
            // Reporting 0 shows the first status line before any frame is rendered.
            progress.Report(0);

            // 再生とフレームの更新を止めて書き出し、終わったらフレームの更新を戻す
            StopVideoNow("書き出し");
            // The live frame loop is paused so it does not draw while the exporter renders, and
            // the inner finally always resumes it.
            PauseFrameLoop();
            try
            {
                ProcessMemory.Activity = "書き出し";
                // Runs the export with the options, frame source, encoder, mixed PCM (or null),
                // the progress callback, the cancel token and the log.
                outcome = await VideoExporter.ExportAsync(options, src, encoder, pcm, progress, cts.Token, Log);
            }
            finally
            {
                ResumeFrameLoop();
            }
        }
        catch (Exception ex)
        {
            // Errors thrown while preparing, such as during the audio mix, become a Fail outcome,
            // so the switch below always has an outcome to report.
            outcome = VideoExporter.Outcome.Fail(Str.Export_PrepareFailed(ex.Message));
        }
        finally
        {
            // Cleanup runs on every path: it releases the encoder, clears the busy state and drops
            // the field only if it still holds this run's source.
            encoder.Dispose();
            _exporting = false;
            if (ReferenceEquals(_exportCts, cts)) _exportCts = null;
            cts.Dispose();
            SetExportBusy(false);
        }

        switch (outcome.Kind)
        {
            // An Ok outcome without Stats does not match here and falls to default, where it is
            // reported as a failure.
            case VideoExporter.OutcomeKind.Ok when outcome.Stats is { } st:
                _lastExportPath = options.OutputPath;
                // 作れなかった見本画像を添付には出さない（送信ボタンが押せるのに添付が空になる）
                _lastThumbPath = File.Exists(options.ThumbnailPath) ? options.ThumbnailPath : null;

                // 実測の記録：次の見積もりの元
                var inner = (st.TotalSeconds - st.SetupSeconds - st.FinishSeconds) * 1000.0 / Math.Max(1, st.Frames);
                // Time per frame leaves out setup and finish: a 40 s total with 2 s setup, 3 s
                // finish and 700 frames gives 35000/700 = 50 ms. Max(1, …) avoids dividing by
                // zero.
                VideoExportPlan.RecordMsPerFrame(inner);
                ExportProgress.Progress = 1;
                SetExportStatus(Str.Export_Done(len, options.Width, options.Height, VideoExportPlan.HumanBytes(st.OutputBytes), st.TotalSeconds, inner, st.PeakMb, ExportSaveButton.Text)
                    + (st.VideoNotes is { Count: > 0 } notes ? "\n" + string.Join("\n", notes) : "")
                    + (FeatureTiers.WatermarkForced && !IsReceivedPresOpen ? "\n" + Str.Tier_ExportFreeNote : ""), true);
                LogExportStats(options, st);
                break;
            case VideoExporter.OutcomeKind.Cancelled:
                ExportProgress.Progress = 0;
                SetExportStatus(Str.Export_Cancelled, true);
                break;
            case VideoExporter.OutcomeKind.Suspended:
                ExportProgress.Progress = 0;
                SetExportStatus(Str.Export_SuspendedRetry(outcome.Message), false);
                break;
            default:
                ExportProgress.Progress = 0;
                SetExportStatus(Str.Export_Failed(outcome.Message), false);
                break;
        }

        try
        {
            // 失敗・キャンセルのあとに残った中途半端な書き出しを捨てる
            if (!outcome.Ok) foreach (var p in new[] { options.OutputPath, options.ThumbnailPath }.Where(File.Exists)) File.Delete(p);
        }
        catch { }

        // Refreshes the buttons after the paths have been set or left null, so share and save
        // reflect what now exists.
        UpdateExportButtons();

        return outcome;
    }

    private void LogExportStats(VideoExportOptions o, VideoExportStats st)
    {
        var len = o.ToSeconds - o.FromSeconds;
        Log("[Export] 段：" + FeatureTiers.Describe());
        // The final ratio compares run time with scene length: 30 s spent on a 10 s scene logs
        // 3.00.
        Log($"[Export] 準備 {st.SetupSeconds:0.00}秒・閉じる {st.FinishSeconds:0.00}秒・1 フレーム平均 {(st.TotalSeconds - st.SetupSeconds - st.FinishSeconds) * 1000.0 / st.Frames:0.0}ms（場面 {len:0.0}秒の {st.TotalSeconds / len:0.00} 倍）");
        foreach (var stage in new[] { st.Apply, st.Render, st.Read, st.Watermark, st.Encode })
            Log($"[Export]   {stage}");
        if (st.Video is { } video)
            Log($"[Export]   {video}（動画のスライドの区間：待ち行列から取って写す。3D のコマは上の段）");
        if (st.VideoNotes is { Count: > 0 } notes)
            foreach (var note in notes) Log("[Export] 注：" + note);
        Log($"[Export] 最大メモリ {st.PeakMb:0}MB／{ProcessMemory.Describe()}・出力 {st.OutputBytes} バイト {o.OutputPath}");
        // Slide window statistics are logged only when the slide plate loads its images in
        // windows.
        if (_slidePlate is { Windowed: true } plate)
            Log(string.Create(CultureInfo.InvariantCulture,
                $"[Export] スライドの窓の作り：読んだ {plate.WindowLoads} 回・放した {plate.WindowUnloads} 回・1 枚を読む最大 {plate.WindowLoadMaxMs:0.0} ms・いま持っている {plate.LoadedCount} 枚"));
    }

    private async void OnExportShareClicked(object? sender, EventArgs e)
    {
        // _lastExportPath is null until an export succeeds, and ShareFileAsync then reports that
        // there is nothing to share.
        await ShareFileAsync(_lastExportPath, Str.Export_ShareVideoTitle);
    }

    private async void OnExportThumbnailClicked(object? sender, EventArgs e)
    {
        await ShareFileAsync(_lastThumbPath, Str.Export_ShareThumbnail);
    }

    private async void OnExportSaveClicked(object? sender, EventArgs e)
    {
        await SaveExportAsync(_lastExportPath, video: true);
    }

    // ---------------------------------- 共有 ----------------------------------
    private async Task<bool> ShareFileAsync(string? path, string title)
    {
        // The existence check also covers a file that was deleted after the path was recorded.
        if (path is null || !File.Exists(path))
        {
            SetExportStatus(Str.Export_NothingToShare, false);
            return false;
        }
        try
        {
            // The sheet is anchored to the share button, whatever control triggered the share.
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path),
                // iOS/iPadOS のシートは親ビュー上のアンカー矩形
                PresentationSourceBounds = BoundsInWindow(ExportShareButton),
            });
            // The status is set as soon as RequestAsync returns without throwing.
            SetExportStatus(Str.Export_ShareSheetShown(Path.GetFileName(path)), true);
            return true;
        }
        catch (Exception ex)
        {
            SetExportStatus(Str.Export_ShareFailed(ex.Message), false);
            return false;
        }
    }

    // 要素のウインドウ内の矩形
    private static Rect BoundsInWindow(VisualElement v)
    {
        // Adds each element's X and Y up the parent chain and subtracts ScrollView offsets. A
        // button at Y = 40 inside a ScrollView at Y = 100 scrolled by 30 ends at 110.
        double x = 0, y = 0;
        Element? e = v;
        while (e is VisualElement ve)
        {
            x += ve.X;
            y += ve.Y;
            if (e is ScrollView sv) y -= sv.ScrollY;
            e = e.Parent;
        }
        // Width and height are at least 1, so the anchor rectangle is never empty.
        return new Rect(x, y, Math.Max(1, v.Width), Math.Max(1, v.Height));
    }

    // 端末の「保存」操作へ渡す：写真の置き場があればそこへ、無い端末はファイルへ保存。
    private async Task<bool> SaveExportAsync(string? path, bool video)
    {
        if (path is null || !File.Exists(path))
        {
            SetExportStatus(Str.Export_NothingToSave, false);
            return false;
        }
        try
        {
            // Without a media library this falls through to FileSaver and saves an ordinary file.
            var library = MediaLibraries.Create();
            if (library is not null)
            {
                // The video flag alone decides between saving a video and saving an image.
                var r = video
                    ? await library.SaveVideoAsync(path, CancellationToken.None)
                    : await library.SaveImageAsync(path, CancellationToken.None);
                var msg = r.Ok
                    ? (r.Location is { } loc
                        ? Str.Export_SavedToPhotosAt(Path.GetFileName(path), loc)
                        : Str.Export_SavedToPhotos(Path.GetFileName(path)))
                    : Str.Export_SaveToPhotosFailed(r.Error);
                SetExportStatus(msg, r.Ok);
                return r.Ok;
            }
            // 写真の既定が無い端末は、ファイルとして残す
            await using var stream = File.OpenRead(path);
            var result = await FileSaver.Default.SaveAsync(Path.GetFileName(path), stream);
            if (result.IsSuccessful)
            {
                SetExportStatus(Str.Export_Saved(result.FilePath), true);
                return true;
            }
            // A result with no exception message shows the closed-picker text, and like other
            // outcomes it is passed to SetExportStatus with true.
            SetExportStatus(result.Exception?.Message is { } msg2 ? Str.Export_NotSaved(msg2) : Str.Export_NotSavedClosed, true);
            return false;
        }
        catch (Exception ex)
        {
            SetExportStatus(Str.Export_SaveFailed(ex.Message), false);
            return false;
        }
    }

    // ---- 静止画（PNG の絵を端末のシートで送る) --------------------------

    private async void OnExportStillClicked(object? sender, EventArgs e)
    {
        // A failed or skipped capture returns null, and then nothing is shared.
        var still = await CaptureStillAsync();
        if (still is not null) await ShareFileAsync(still, Str.Export_ShareStillTitle);
    }

    // 静止画を作って、PNG のパスを返す。失敗・キャンセルは null。
    private async Task<string?> CaptureStillAsync()
    {
        // Uses the same flags as the video export, so a still cannot start during an export and an
        // export cannot start during a still.
        if (_exporting || _exportStarting) return null;
        if (_player is null || _openSceneId is null)
        {
            SetExportStatus(Str.Edit_OpenSceneFirst, false);
            return null;
        }
        SetExportStarting(true);
        try { return await CaptureStillCoreAsync(); }
        finally { SetExportStarting(false); }
    }

    // 静止画を確認用に ShotRoot へ写す（ATOI_SHOT_ROOT=external のときだけ）。
    private static void CopyStillForCheck(string path)
    {
        // Copies only when ATOI_SHOT_ROOT is exactly "external", and otherwise returns at once.
        if (Environment.GetEnvironmentVariable("ATOI_SHOT_ROOT") != "external") return;
        try
        {
            var dir = Path.Combine(ShotRoot, "atoi_stills");
            Directory.CreateDirectory(dir);
            var to = Path.Combine(dir, Path.GetFileName(path));
            // Overwrites an earlier copy with the same file name.
            File.Copy(path, to, overwrite: true);
            MakeShotsReadable();
            Log($"[Shot] 静止画を写した：{to}（{new FileInfo(to).Length} バイト）");
        }
        catch (Exception ex)
        {
            // Copy failures are only logged, so a failed check copy never affects the still
            // itself.
            Log("[Shot] 静止画を写せない：" + ex.Message);
        }
    }
}
