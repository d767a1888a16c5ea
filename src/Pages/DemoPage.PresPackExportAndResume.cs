/*
 * Exports a scene as a signed pack, and self-tests that an interrupted pack download resumes and
 * then plays. The export path first rejects received scenes. Bundled scenes get their files
 * ensured, then scene.json is read leniently and must hold slides. The user is warned about fixed
 * faces. The scene is opened if it is not already open, then exported, signed, logged and shared
 * when the scenes panel is showing. The check clears stored and partial downloads and opens a link
 * while a background task polls the growing .part file. It retries once on failure, then judges
 * suspend count, resume counts, playback progress and leftover partial files. Both paths rely on
 * page state such as _openSceneId, _clock, _running and EngineSuspendCount.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using NorroRia.Localization;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages
{
    /// <summary>
    /// 選んだ場面を包みにして署名し、共有へ渡す。
    /// 裏へ回った時の落とし直しの確かめもここで行う。
    /// </summary>
    public partial class DemoPage : RbfxHostPage
    {
        /// <summary>
        /// 場面を包みにする：場面の中身（scene.json）を確かめ、その場面を開いてから書き出し、
        /// 署名を添えて見せる。画面が出ていれば包みと演者の包みを共有へ渡す。
        /// </summary>
        private async Task<PresPack.ExportResult?> ExportPresScenePackAsync(string sceneId, bool bundled, bool splitActors, string fallback)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Received scenes are refused before any file is touched.
                if (PresPack.IsReceived(sceneId)) { ShowScenesProblem(Str.Pres_ReceivedViewOnly, "scene"); return null; }
                if (bundled)
                {
                    // Bundled scenes have their file and audio ensured here because scene.json is
                    // read right after.
                    await EnsureSceneFileAsync(sceneId);
                    await EnsureBundledAudioAsync(sceneId);
                }
                var text = await File.ReadAllTextAsync(Path.Combine(SceneArchive.SceneDir(sceneId), "scene.json"));
                // Comments and trailing commas are accepted; malformed JSON throws and ends in the
                // catch block.
                var doc = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // A missing, non-array or empty slides entry ends with a problem message and null.
                if (doc?["slides"] is not JsonArray slides || slides.Count <= 0) { ShowScenesProblem(Str.Pres_NoSlides, "scene"); return null; }
                var actors = doc?["actors"] as JsonArray;
                // 顔を決め打ちにした演者が居る時は作る前に確かめる
                var abort = actors is not null && actors.OfType<JsonObject>().Any(a =>
                {
                    // A face that is absent or "latest" is not fixed; any other string counts as
                    // fixed, and a non-string value throws into the catch.
                    var face = a["appearance"]?["face"]?.GetValue<string>();
                    return face != null && face != "latest";
                }) && !PresAutoConfirm;
                // The alert returns true for the make-pack button, which clears abort; cancelling
                // keeps it set.
                if (abort) abort = !await Dialogs.AlertAsync(this, Str.Pres_MakePack, Str.Pres_FaceWarn, Str.Pres_MakePack, Str.Common_Cancel);
                if (abort) return null;
                var failed = _openSceneId != sceneId;
                // The scene is opened only when another one is open; the failure message reuses
                // the status label's text.
                if (failed) failed = !await OpenSceneAsync(sceneId);
                if (failed) { ShowScenesProblem(Str.Pres_MakeFailed(StatusLabel.Text), "scene"); return null; }
                // Audio is ensured again after opening, so non-bundled scenes get it too.
                await EnsureBundledAudioAsync(sceneId);
                var result = await PresPack.ExportAsync(sceneId, _motions, _wigFiles, DateTime.Now, $"{DeviceInfo.Current.Model} {DeviceInfo.Current.Platform}", null, splitActors, fallback);
                // The title falls back to sceneId when it is missing, not a string, or blank.
                var title = doc?["title"] is JsonValue tv && tv.TryGetValue<string>(out var t) && !string.IsNullOrWhiteSpace(t) ? t : sceneId;
                var sign = await PresSignPackAsync(sceneId, result.ZipPath, title);
                var actorList = result.ActorZips is { Count: > 0 } az ? string.Join(",", az.Select(Path.GetFileName)) : "なし";
                PackLog(string.Create(Inv, $"包みを作った {result.ZipPath}：{result.Files} ファイル・{result.Bytes} バイト（開くと {result.TotalBytes}）・私物 {string.Join(",", result.Private)}・顔 {result.HasFace}・演者の包み {actorList}・{sw.ElapsedMilliseconds} ms{(result.Notes.Count > 0 ? "・注 " + string.Join(" / ", result.Notes) : "")}"));
                if (ScenesPanel.IsVisible)
                {
                    // Size is shown in MiB with one decimal, e.g. 3145728 bytes gives "3.0".
                    ScenesSay(
                        Str.Pres_Made(Path.GetFileName(result.ZipPath), result.Files, (result.Bytes / 1048576.0).ToString("0.0", Inv))
                        + (result.ActorZips is { Count: > 0 } zips ? "\n" + Str.Pres_MadeActors(string.Join("・", zips.Select(Path.GetFileName))) : "")
                        + (result.Notes.Count > 0 ? "\n" + string.Join("\n", result.Notes) : "")
                        + "\n" + sign, "scene");
                    BuildPresSection();
                    // The main pack is shared first, then each actor pack in order, one at a time.
                    await ScenesShareAsync(result.ZipPath);
                    foreach (var z in result.ActorZips ?? Array.Empty<string>())
                        await ScenesShareAsync(z);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown, and returns null like the earlier exits.
                PackLog("包みを作れなかった：" + ex.Message);
                ShowScenesProblem(Str.Pres_MakeFailed(ex.Message), "scene");
                return null;
            }
        }

        /// <summary>
        /// 裏から戻った落とし直し：落とし始めてすぐ裏へ回し、戻ってから届き切るまで見届ける。
        /// 開いて動くこと・再生が進むこと・落としかけが残らないことを確かめる。
        /// </summary>
        public async Task VerifyFetchAbandonAsync(Func<string, Uri> urlOf, Action<bool, string> judge)
        {
            var inv = CultureInfo.InvariantCulture;
            var path = Environment.GetEnvironmentVariable("ATOI_PACK_BG_PATH") ?? "/slow/medium.zip";
            var url = urlOf(path);
            var key = PresPack.KeyOf(url);
            // The stored pack and every partial file are removed so the download starts from zero;
            // deletion errors are ignored.
            PresPack.Delete(key);
            try { if (Directory.Exists(PresPack.PartialDir)) foreach (var f in Directory.EnumerateFiles(PresPack.PartialDir)) File.Delete(f); } catch { }
            string part = Path.Combine(PresPack.PartialDir, key + ".part");
            // Baseline for judging later that the engine was suspended during the download.
            int before = EngineSuspendCount;

            using var stop = new CancellationTokenSource();
            // Polls the .part file every 2.5 s and ends after logging once it reaches 2 MiB
            // (2097152 bytes), or when stop is cancelled.
            var pressuspend = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    long was = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (was >= 2 * 1024 * 1024)              // この光に少なくとも 1 回は下せている
                    {
                        PackLog($"裏へ回す確かめ：{was / 1048576.0:0.0} MB（この光に一度は受けた。裏へ回す）");
                        return;
                    }
                    try { await Task.Delay(2500, stop.Token); } catch (OperationCanceledException) { return; }
                }
            });

            PackLog($"裏へ回す確かめ：落とし始める {url}");
            var first = await OpenPresLinkAsync(new PresLink.Parsed(url, null, "direct"), true);
            int after = EngineSuspendCount;

            // 1 回目が落とし切れなかったらもう一度開く：一部だけ落ちている物の続きから。
            if (!first.Opened && first.Outcome == "failed")
            {
                PackLog($"1 回目は落とし切れなかった（{first.Code}・{first.Message}）。もう一度開く（続きから）");
                var second = await OpenPresLinkAsync(new PresLink.Parsed(url, null, "direct"), true);
                judge(second.Opened && second.Fetch is not null && second.Fetch.Resumes >= 1, $"もう一度開くと続きから落とした：{second.Outcome}・試し {second.Fetch?.Attempts}・続きから {second.Fetch?.Resumes}");
                // Later checks judge the second attempt's result.
                first = second;
            }

            // The poller is stopped and awaited so it does not outlive the check.
            stop.Cancel();
            await pressuspend;
            judge(after > before, $"落とす間に裏へ回った（{after - before} 回）");

            var fetch = first.Fetch;
            // Passes with one attempt, or when every later attempt resumed: Attempts 3 with
            // Resumes 2 passes, but 3 with 1 fails.
            judge(first.Opened && fetch is not null && (fetch.Attempts == 1 || fetch.Resumes == fetch.Attempts - 1), string.Create(inv, $"裏から戻って頭から落とし直さずに開いた：{first.Outcome}・試し {fetch?.Attempts}・続きから {fetch?.Resumes}・{fetch?.Bytes} バイト・{first.Ms} ms"));

            if (first.Opened)
            {
                // The clock is reset, then play is started only if it is not running; the loop
                // waits up to 8 s in 100 ms steps for 2 seconds of playback.
                _clock = 0;
                if (!_running) OnPlayClicked(null, EventArgs.Empty);
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 8_000 && _clock < 2) await Task.Delay(100);
                judge(_clock >= 2, string.Create(inv, $"再生が進んだ（{_clock:0.0} 秒）"));
                if (_running) OnStopClicked(null, EventArgs.Empty);
            }
            // Passes when the partial folder is gone or empty.
            judge(!Directory.Exists(PresPack.PartialDir) || !Directory.EnumerateFiles(PresPack.PartialDir).Any(), "落としかけの物が残っていない");
        }
    }
}
