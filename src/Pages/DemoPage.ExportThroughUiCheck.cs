/*
 * A developer self-test that drives the export screen the way a user would, with export settings
 * read from environment variables. It opens a scene, sets the export fields, refreshes the export
 * buttons, starts the export and logs the outcome, the files in the export folder and the state of
 * the buttons. Optional timers can cancel or suspend the export partway through. Afterwards it
 * plays the scene for two seconds to check that the clock still advances. It can also capture a
 * still, save to photos and open the share sheet, and these steps reuse _lastExportPath from the
 * export.
 */
namespace NorroRia.Pages;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

public partial class DemoPage
{
    /// <summary>
    /// Gathers every non-empty audio file name and the song's lyrics file from scene.json, and
    /// restores each one that is still missing in the scene folder by copying it from the app
    /// package.
    /// </summary>
    private static async Task EnsureSceneFilesAsync(string sceneId)
    {
        string sceneDir = SceneArchive.SceneDir(sceneId);
        ScenePlayer.Scene scene = ScenePlayer.Parse(await File.ReadAllTextAsync(Path.Combine(sceneDir, "scene.json")));
        List<string> list = scene.Audio.Select((ScenePlayer.AudioClip a) => a.File).Where((string f) => f.Length > 0).ToList();
        string lyrics = scene.Song?.Lyrics;
        if (lyrics != null && lyrics.Length > 0)
        {
            list.Add(lyrics);
        }

        // Distinct keeps a file shared by several clips from being fetched twice.
        foreach (string item in list.Distinct())
        {
            string path = Path.Combine(sceneDir, item);
            // This call gets the same two package paths; the copy below runs only if the file is
            // still missing afterwards.
            await RefreshBundledSceneFileAsync(sceneId, path, new[] { "scenes/" + sceneId + "." + item, "scenes/" + item }, (string m) => Console.WriteLine(m));
            if (File.Exists(path))
            {
                continue;
            }

            // For sceneId "demo" and item "a.m4a", "scenes/demo.a.m4a" is tried first and
            // "scenes/a.m4a" second; the first copy that succeeds ends the loop.
            foreach (string packagePath in new[] { "scenes/" + sceneId + "." + item, "scenes/" + item })
            {
                try
                {
                    await using Stream source = await FileSystem.OpenAppPackageFileAsync(packagePath);
                    await using FileStream target = File.Create(path);
                    await source.CopyToAsync(target);
                    break;
                }
                catch
                {
                    // A failed copy can leave an empty file behind; deleting it keeps File.Exists
                    // from treating that empty file as restored.
                    if (File.Exists(path) && new FileInfo(path).Length == 0L)
                    {
                        File.Delete(path);
                    }
                }
            }
        }
    }

    private async Task DevExportThroughUiAsync()
    {
        Log("[ExportUI] ===== 動画にする（画面の経路）開始 =====");
        CultureInfo culture = CultureInfo.InvariantCulture;
        string sceneId = EnvOr("EVSALIA_SCENE", "demo_narrated");
        Log("[ExportUI] 場面を開く前：" + ExportEstimateLabel.Text);
        Stopwatch openWatch = Stopwatch.StartNew();
        if (!await OpenSceneAsync(sceneId))
        {
            Log("[ExportUI] NG 場面を開けなかった: " + StatusLabel.Text);
            return;
        }

        Log($"[ExportUI] 場面を開いた {openWatch.Elapsed.TotalSeconds:0.0}秒：{ProcessMemory.Describe()}");
        _exportAspect = VideoExportPlan.ParseAspect(EnvOr("EVSALIA_EXPORT_ASPECT", "9:16"));
        _exportQuality = EnvOr("EVSALIA_EXPORT_H", "1080") == "720" ? ExportQuality.Fast720 : ExportQuality.Standard1080;
        string lengthText = EnvOr("EVSALIA_EXPORT_TO", "");
        // An empty EVSALIA_EXPORT_TO keeps the scene's own length; any other value must parse as
        // an invariant-culture number, or it throws.
        _exportLengthOverride = (lengthText != null && lengthText.Length > 0) ? double.Parse(lengthText, culture) : (double?)null;
        _exportWatermark = EnvOr("EVSALIA_EXPORT_WATERMARK", "1") == "1";
        _exportAudio = EnvOr("EVSALIA_EXPORT_AUDIO", "1") == "1";
        _exportGreen = EnvOr("EVSALIA_EXPORT_GREEN", "0") == "1";
        string lights = EnvOr("EVSALIA_EXPORT_LIGHTS", "");
        if (lights != null && lights.Length > 0)
        {
            SetUiLighting(lights, null, null);
        }

        // The export fields are set first so that the buttons and the estimate logged next reflect
        // the environment settings.
        UpdateExportButtons();
        Log($"[ExportUI] 確認画面：{ExportAspectButton.Text}・{ExportQualityButton.Text}・{ExportLengthButton.Text}・{ExportAudioButton.Text}・{ExportWatermarkButton.Text}・{ExportBackgroundButton.Text}・保存ボタン「{ExportSaveButton.Text}」");
        Log($"[ExportUI] 推定：{ExportEstimateLabel.Text.Replace('\n', '／')}（1 フレームの見込み {VideoExportPlan.MsPerFrame:0.0}ms）");
        // The cancel and suspend timers are not awaited and start before the export. They run on
        // the thread pool and fire the given number of seconds from this point.
        if (double.TryParse(EnvOr("EVSALIA_EXPORT_CANCEL_AT_S", ""), NumberStyles.Float, culture, out double cancelAt))
        {
            _ = Task.Delay(TimeSpan.FromSeconds(cancelAt)).ContinueWith(_ => OnDevExportCancelAt(cancelAt), TaskScheduler.Default);
        }

        if (double.TryParse(EnvOr("EVSALIA_EXPORT_SUSPEND_AT_S", ""), NumberStyles.Float, culture, out double suspendAt))
        {
            _ = Task.Delay(TimeSpan.FromSeconds(suspendAt)).ContinueWith(_ => OnDevExportSuspendAt(suspendAt), TaskScheduler.Default);
        }

        Stopwatch exportWatch = Stopwatch.StartNew();
        VideoExporter.Outcome result = await StartExportAsync();
        Log($"[ExportUI] 結果 {result?.Kind.ToString() ?? "始めなかった"}（{exportWatch.Elapsed.TotalSeconds:0.0}秒）：{ExportStatusLabel.Text.Replace('\n', '／')}");
        string[] files = Directory.Exists(ExportDir) ? Directory.GetFiles(ExportDir) : Array.Empty<string>();
        Log($"[ExportUI] 置き場 {ExportDir}：{files.Length} 個{(files.Length != 0 ? "：" + string.Join("・", files.Select((string f) => $"{Path.GetFileName(f)} {new FileInfo(f).Length} バイト")) : "")}");
        Log($"[ExportUI] ボタン：共有 {ExportShareButton.IsEnabled}・保存 {ExportSaveButton.IsEnabled}・サムネイル {ExportThumbnailButton.IsEnabled}・中止 {ExportCancelButton.IsEnabled}・操作 {SceneControls.IsEnabled}");
        // Waits at most 50 × 100 ms = 5 s for the engine to leave suspension before checking
        // playback.
        for (int i = 0; i < 50 && EngineSuspended; i++)
        {
            await Task.Delay(100);
        }

        Log($"[ExportUI] 前面：休止 {EngineSuspended}・刻みの描画の停止 {FrameLoopPaused}");
        // If the clock is within 2 s of the end, it is rewound to 0 so the two-second run has room
        // to advance. With no player the limit is −2, so the clock is always rewound.
        if (_clock >= (_player?.LengthSeconds ?? 0.0) - 2.0)
        {
            _clock = 0.0;
        }

        double startClock = _clock;
        _running = true;
        PlayButton.Text = Str.Common_Pause;
        await Task.Delay(500);
        double midClock = _clock;
        await Task.Delay(1500);
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        // Speed is measured over the 1.5 s that follow the first 0.5 s. For example, going from
        // 3.0 to 4.5 gives 1.0. The run passes only if the total advance reaches 1 s and
        // the speed reaches 0.8.
        double speed = (_clock - midClock) / 1.5;
        Log($"[ExportUI] 書き出しの後の再生：{startClock:0.00} → {midClock:0.00} → {_clock:0.00} 秒（最初の 0.5 秒で {midClock - startClock:0.00} 秒・続く 1.5 秒の速さ {speed:0.00} 倍：{((_clock - startClock >= 1.0 && speed >= 0.8) ? "進んだ" : "NG 進まない")}）");
        string stillPath = null;
        if (EnvOr("EVSALIA_EXPORT_STILL", "0") == "1")
        {
            // The still is taken at the moment set by EVSALIA_EXPORT_STILL_AT, 5.5 s by default,
            // by moving the clock there before capture.
            _clock = double.Parse(EnvOr("EVSALIA_EXPORT_STILL_AT", "5.5"), culture);
            Stopwatch stillWatch = Stopwatch.StartNew();
            stillPath = await CaptureStillAsync();
            Log($"[ExportUI] 静止画 {((stillPath != null) ? "OK" : "NG")}（{stillWatch.Elapsed.TotalSeconds:0.0}秒）：{ExportStatusLabel.Text}");
        }

        if (EnvOr("EVSALIA_EXPORT_SAVE", "0") == "1")
        {
            IMediaLibrary library = MediaLibraries.Create();
            // A null library takes the branch that shows a save dialog instead of saving to the
            // photos app.
            if (library != null)
            {
                Stopwatch saveWatch = Stopwatch.StartNew();
                bool saved = await SaveExportAsync(_lastExportPath, video: true);
                Log($"[ExportUI] 写真に保存（{library.Name}）{(saved ? "OK" : "NG")}（{saveWatch.Elapsed.TotalSeconds:0.0}秒）：{ExportStatusLabel.Text}");
                if (stillPath != null)
                {
                    // The still goes through the same save call with video false, and this
                    // happens only when a library exists and a still was captured.
                    bool stillSaved = await SaveExportAsync(stillPath, video: false);
                    Log($"[ExportUI] 静止画を写真に保存（{library.Name}）{(stillSaved ? "OK" : "NG")}：{ExportStatusLabel.Text}");
                }
            }
            else
            {
                SaveExportAsync(_lastExportPath, video: true);
                Log("[ExportUI] この OS は写真アプリへの保存が無い。保存ダイアログを出した（閉じるのは人）");
            }
        }

        if (EnvOr("EVSALIA_EXPORT_SHARE", "0") == "1")
        {
            // Shares _lastExportPath, which is whatever path the export step left there.
            bool shared = await ShareFileAsync(_lastExportPath, "動画を共有");
            Log("[ExportUI] 共有シート " + (shared ? "OK" : "NG") + "：" + ExportStatusLabel.Text);
        }

        Log("[ExportUI] 終わり：" + ProcessMemory.Describe());
        Log("[ExportUI] ===== 動画にする（画面の経路）終了 =====");
    }

    // 書き出しの確認：決めた秒で中止を押す（中止ボタンと同じ口）
    private void OnDevExportCancelAt(double seconds) => Dispatcher.Dispatch(() =>
    {
        Log(string.Create(CultureInfo.InvariantCulture, $"[ExportUI] {seconds:0.0} 秒で中止を押す（書き出し中 {_exporting}）"));
        OnExportCancelClicked(null, EventArgs.Empty);
    });

    // 書き出しの確認：決めた秒で裏へ回し、1 秒後に前へ戻す（Window.Stopped／Resumed と同じ口）
    private void OnDevExportSuspendAt(double seconds) => Dispatcher.Dispatch(async () =>
    {
        Log(string.Create(CultureInfo.InvariantCulture, $"[ExportUI] {seconds:0.0} 秒で裏へ回す（書き出し中 {_exporting}）"));
        HostRuntimeState.SetEngineSuspended(true);
        await Task.Delay(1000);
        HostRuntimeState.SetEngineSuspended(false);
        Log("[ExportUI] 前へ戻した");
    });
}
