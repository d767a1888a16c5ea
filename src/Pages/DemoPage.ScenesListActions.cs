/*
 * Handles the scene list actions on the demo page: two-click deletion of scenes and local ZIPs,
 * ZIP export and import through SceneArchive, sharing, copying a picked ZIP into the archives
 * folder, and building a scene from a picked script, PDF deck and videos. These actions share the
 * selection fields _scenesSel, _scenesZipSel and _uiSceneId, plus the single _scenesArmed slot
 * that records which deletion is waiting for its second click. Most actions end with
 * RebuildScenesPanelAsync on both success and failure, so the panel always reflects the files on
 * disk. Each action also appends a row to the TSV log through LogScenes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>場面を消す。一押し目は構えるだけで、同じ場面をもう一度押すと消す</summary>
    async Task ScenesDeleteAsync(string id)
    {
        // _scenesArmed holds one target at a time and is also used by ZIP deletion, so arming a
        // ZIP disarms any armed scene. A first click on a different scene simply moves the arm to
        // that scene.
        if (_scenesArmed != id)
        {
            _scenesArmed = id;
            LogScenes("消す（1 回目）", id, true, "");
            ScenesSay(Str.Scenes_DeleteArmed(id), "scene");
            // Only the selected-scene view is rebuilt to show the armed state, and the method
            // returns before deleting anything.
            BuildSelectedScene();
            return;
        }
        try
        {
            // 開いている場面を消すなら、先に舞台を片付ける
            if (_openSceneId == id)
            {
                // The stage, audio, open scene JSON and edit history are all cleared together, so
                // no state is left pointing at a folder that is about to disappear.
                StopScene(false);
                DisposeAudio();
                _openSceneId = null;
                _openSceneJson = null;
                _editHistory = null;
                _editHistorySceneId = null;
            }
            // Deletes the scene folder and everything in it. If this throws, the catch block
            // leaves _scenesArmed set, so the next click on the same scene retries the deletion at
            // once.
            Directory.Delete(SceneArchive.SceneDir(id), true);
            LogScenes("消す", id, true, "");
            ScenesSay(Str.Scenes_Deleted(id), "scene");
            _scenesSel = null;
            _scenesArmed = null;
            // If the UI was showing the deleted scene, it falls back to DefaultSceneId.
            if (_uiSceneId == id)
                _uiSceneId = DefaultSceneId;
            ShowScenesProblem(null, "scene");
        }
        catch (Exception ex)
        {
            LogScenes("消す", id, false, ex.Message);
            ShowScenesProblem(Str.Scenes_DeleteFailed(ex.Message), "scene");
        }
        // The panel is rebuilt whether the deletion worked or failed.
        await BuildScenesListAsync();
    }

    /// <summary>場面を ZIP に書き出す。同梱の場面は先に手元へ出してから書く</summary>
    async Task ScenesExportAsync(SceneArchive.Entry entry)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Bundled scenes first get their scene file and audio written locally, so the export
            // has files to read.
            if (entry.Bundled)
            {
                await EnsureSceneFileAsync(entry.Id);
                await EnsureBundledAudioAsync(entry.Id);
            }
            // The motion and wig lists are passed with the current local time and a "Model
            // Platform" device string.
            var result = await SceneArchive.ExportAsync(entry.Id, _motions, _wigFiles, DateTime.Now,
                $"{DeviceInfo.Current.Model} {DeviceInfo.Current.Platform}");
            // The new ZIP becomes the selected ZIP, and any pending deletion is disarmed.
            _scenesZipSel = result.ZipPath;
            _scenesArmed = null;
            LogScenes("ZIP に書き出す", entry.Id, true,
                $"{Path.GetFileName(result.ZipPath)}・{result.Files} ファイル・{result.Bytes} バイト・私物 {string.Join(",", result.Private)}");
            // The notes suffix is added to the debug log only when there are notes.
            var notes = result.Notes.Count > 0 ? "・注 " + string.Join(" / ", result.Notes) : "";
            Log($"[Scenes] 書き出した {result.ZipPath}：{result.Files} ファイル・{result.Bytes} バイト・{sw.ElapsedMilliseconds}ms・資産 {string.Join(" ", result.Assets)}・私物 {string.Join(" ", result.Private)}{notes}");
            // Size is shown in MiB with one decimal in invariant culture: for example 3,670,016
            // bytes / 1024 / 1024 gives "3.5". Any notes follow, one per line.
            ScenesSay(Str.Scenes_Exported(entry.Id,
                    result.Files.ToString(Inv),
                    (result.Bytes / 1024d / 1024d).ToString("0.0", Inv),
                    result.Assets.Count.ToString(Inv),
                    result.Private.Count.ToString(Inv))
                + (result.Notes.Count > 0 ? "\n" + string.Join("\n", result.Notes) : ""), "zip");
        }
        catch (Exception ex)
        {
            LogScenes("ZIP に書き出す", entry.Id, false, ex.Message);
            ShowScenesProblem(Str.Scenes_ExportFailed(ex.Message), "zip");
        }
        await BuildScenesListAsync();
    }

    /// <summary>ZIP から場面を読み込み、読めたらその場面を選ぶ</summary>
    async Task ScenesImportAsync(string zip)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await SceneArchive.ImportAsync(zip, _motions, _wigFiles, BundledSceneIds);
            // A null SceneId means the archive was refused. Refusal may be null; it is logged as
            // an empty string but passed unchanged into the message.
            if (result.SceneId == null)
            {
                LogScenes("ZIP を読み込む", Path.GetFileName(zip), false, result.Refusal ?? "");
                ShowScenesProblem(Str.Scenes_ImportRefused(result.Refusal), "zip");
            }
            else
            {
                var hasNotes = result.Notes.Count > 0;
                LogScenes("ZIP を読み込む", Path.GetFileName(zip), true,
                    $"{result.SceneId}・{result.Files} ファイル{(hasNotes ? "・" + string.Join(" / ", result.Notes) : "")}");
                Log($"[Scenes] 読み込んだ {zip} → {result.SceneId}：{result.Files} ファイル・{sw.ElapsedMilliseconds}ms{(hasNotes ? "・注 " + string.Join(" / ", result.Notes) : "")}");
                // The imported scene is selected both in the list and in the UI, so the rebuilt
                // panel shows it.
                _scenesSel = result.SceneId;
                _uiSceneId = result.SceneId;
                _scenesArmed = null;
                ScenesSay(Str.Scenes_Imported(result.SceneId, result.Files)
                    + (hasNotes ? "\n" + string.Join("\n", result.Notes) : ""), "scene");
            }
        }
        catch (Exception ex)
        {
            LogScenes("ZIP を読み込む", Path.GetFileName(zip), false, ex.Message);
            ShowScenesProblem(Str.Scenes_ImportFailed(ex.Message), "zip");
        }
        await BuildScenesListAsync();
    }

    /// <summary>ZIP を OS の共有シートへ渡す</summary>
    async Task ScenesShareAsync(string zip)
    {
        // The log row is written as successful before the share sheet opens. A later share failure
        // is only shown on screen and never logged to the TSV.
        LogScenes("共有", Path.GetFileName(zip), true, "");
        try
        {
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = Path.GetFileName(zip),
                File = new ShareFile(zip, "application/zip"),
            });
        }
        catch (Exception ex)
        {
            ShowScenesProblem(Str.Scenes_ShareFailed(ex.Message), "scene");
        }
    }

    /// <summary>手元の ZIP を消す。一押し目は構えるだけ</summary>
    async Task ScenesZipDeleteAsync(string zip)
    {
        // Uses the same armed slot as scene deletion, but here only the ZIP list is rebuilt to
        // show the armed state.
        if (_scenesArmed != zip)
        {
            _scenesArmed = zip;
            LogScenes("ZIP を消す（1 回目）", Path.GetFileName(zip), true, "");
            BuildZipList();
            return;
        }
        try
        {
            // If the delete throws, _scenesArmed keeps the path, so the next click retries. This
            // failure is shown but not written to the TSV log.
            File.Delete(zip);
            LogScenes("ZIP を消す", Path.GetFileName(zip), true, "");
            _scenesZipSel = null;
            _scenesArmed = null;
        }
        catch (Exception ex)
        {
            ShowScenesProblem(Str.Scenes_DeleteFailed(ex.Message), "scene");
        }
        await BuildScenesListAsync();
    }

    /// <summary>
    /// The task is stored in _uiTask before it is awaited, so other code can see the running pick.
    /// ScenesPickAsync catches its own exceptions, so this async void handler does not rethrow
    /// them.
    /// </summary>
    async void OnScenesPickClicked(object sender, EventArgs e)
    {
        await (_uiTask = ScenesPickAsync());
    }

    /// <summary>ファイルを選ぶ：選んだ ZIP を置き場へ写す（同じ名があれば _2, _3 … を付ける）</summary>
    async Task ScenesPickAsync()
    {
        try
        {
            var pick = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = Str.Scenes_PickZipTitle });
            // A cancelled picker returns early without rebuilding the panel.
            if (pick == null)
                return;
            Directory.CreateDirectory(SceneArchive.ArchivesDir);
            var name = Path.GetFileName(pick.FileName);
            // Only the file-name extension is checked, ignoring case. The contents are not
            // examined here.
            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ShowScenesProblem(Str.Scenes_PickZipOnly, "scene");
                return;
            }
            var dst = Path.Combine(SceneArchive.ArchivesDir, name);
            // Finds a free name: if "a.zip" exists the next try is "a_2.zip", then "a_3.zip", and
            // so on until no file has that name.
            for (var n = 2; File.Exists(dst); n++)
                dst = Path.Combine(SceneArchive.ArchivesDir, $"{Path.GetFileNameWithoutExtension(name)}_{n}.zip");
            await using (var src = await pick.OpenReadAsync())
            await using (var outStream = File.Create(dst))
                await src.CopyToAsync(outStream);
            // Both the picked name and the stored name are logged, since they differ after a name
            // collision.
            LogScenes("ファイルを選ぶ", name, true, Path.GetFileName(dst));
            _scenesZipSel = dst;
            _scenesArmed = null;
            ScenesSay(Str.Scenes_Received(Path.GetFileName(dst)), "zip");
        }
        catch (Exception ex)
        {
            ShowScenesProblem(Str.Scenes_PickFailed(ex.Message), "scene");
        }
        await BuildScenesListAsync();
    }

    /// <summary>場面の一覧の操作を scenes_log.tsv に一行ずつ足す</summary>
    void LogScenes(string op, string target, bool ok, string detail)
    {
        // Tabs and newlines become spaces so each action stays a single five-column row.
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ');

        try
        {
            Directory.CreateDirectory(SceneArchive.ScenesDir);
            var path = Path.Combine(SceneArchive.ScenesDir, "scenes_log.tsv");
            // The header row is written only when the log file is first created.
            if (!File.Exists(path))
                File.WriteAllText(path, "time\top\ttarget\tok\tdetail\n");
            // The time is local with milliseconds and UTC offset in invariant culture, and success
            // is written as 1 or 0.
            File.AppendAllText(path, string.Join('\t',
                DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", Inv),
                Clean(op),
                Clean(target),
                ok ? "1" : "0",
                Clean(detail)) + "\n");
        }
        catch (Exception ex)
        {
            // Logging errors are swallowed into the debug log, so a failed log write never stops
            // the action being logged.
            Log("[Scenes] 記録を書けない: " + ex.Message);
        }
    }

    /// <summary>
    /// Any exception from the core check is logged in full, and the end marker is always written
    /// afterwards.
    /// </summary>
    async Task ScenesUiCheckAsync()
    {
        try
        {
            await RunScenesUiCheckAsync();
        }
        catch (Exception ex)
        {
            Log($"[ScenesUI] 例外: {ex}");
        }
        Log("[ScenesUI] ===== 場面の一覧の確認 終了 =====");
    }

    /// <summary>path が baseDir の中を指すか</summary>
    static bool IsUnder(string baseDir, string path)
    {
        // The root gets exactly one trailing separator, so "/x/videos2/a" does not count as inside
        // "/x/videos". A path equal to baseDir itself also returns false. The comparison is
        // ordinal, so letter case matters.
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    static string ScriptEnv(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // An empty variable is treated the same as an unset one.
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>台本が使う動画の名の一覧（台本が読めなければ空）</summary>
    static async Task<List<string>> ScriptVideoNamesAsync(string scriptPath, string scriptName)
    {
        var text = await File.ReadAllTextAsync(scriptPath, Encoding.UTF8);
        // When LoadAnswer yields no JsonObject script, an empty list is returned, so no video
        // pickers are shown.
        return PresScript.LoadAnswer(text, scriptName).Script is JsonObject script
            ? PresScript.VideoNames(script)
            : new List<string>();
    }

    /// <summary>台本を選ぶ。何人もの芝居の台本ならそのまま取り込み、そうでなければ PDF と動画も選んで場面にする</summary>
    async Task<bool> ScriptFromPickerAsync()
    {
        try
        {
            // The picker is limited per platform to JSON, plain text and Markdown.
            var scriptPick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = Str.Script_PickScriptTitle,
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.iOS] = new[] { "public.json", "public.plain-text", "net.daringfireball.markdown", "public.text" },
                    [DevicePlatform.MacCatalyst] = new[] { "public.json", "public.plain-text", "net.daringfireball.markdown", "public.text" },
                    [DevicePlatform.Android] = new[] { "application/json", "text/plain", "text/markdown", "text/*" },
                    [DevicePlatform.WinUI] = new[] { ".json", ".txt", ".md" },
                }),
            });
            if (scriptPick == null)
                return false;

            // 先に台本だけ写して、芝居の台本かどうかを見分ける
            var probeDir = Path.Combine(ShotRoot, ".script_pick");
            // The probe folder is recreated empty, so no files from an earlier pick can remain in
            // it.
            if (Directory.Exists(probeDir))
                Directory.Delete(probeDir, true);
            Directory.CreateDirectory(probeDir);
            try
            {
                // The extension is lowercased, so "Talk.JSON" is copied as "script.json".
                var probePath = Path.Combine(probeDir, "script" + Path.GetExtension(scriptPick.FileName).ToLowerInvariant());
                await using (var src = await scriptPick.OpenReadAsync())
                await using (var dst = File.Create(probePath))
                    await src.CopyToAsync(dst);
                if (await IsTalkScriptFileAsync(probePath, scriptPick.FileName))
                {
                    Log($"[ScriptUI] 台本「{scriptPick.FileName}」は何人もの芝居の台本（atoi-script-4）");
                    // The scene id comes from the local time, for example talk_ followed by
                    // yyyyMMdd_HHmmss. TalkImportAsync runs inside the try, so the probe copy
                    // still exists until it finishes.
                    return await TalkImportAsync(probePath, scriptPick.FileName, $"talk_{DateTime.Now:yyyyMMdd_HHmmss}", false);
                }
            }
            finally
            {
                if (Directory.Exists(probeDir))
                    Directory.Delete(probeDir, true);
            }

            // The PDF is asked for only when the script is not a multi-person talk script.
            // Cancelling here returns false.
            var pdfPick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = Str.Script_PickPdfTitle,
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.iOS] = new[] { "com.adobe.pdf" },
                    [DevicePlatform.MacCatalyst] = new[] { "com.adobe.pdf" },
                    [DevicePlatform.Android] = new[] { "application/pdf" },
                    [DevicePlatform.WinUI] = new[] { ".pdf" },
                }),
            });
            if (pdfPick == null)
                return false;

            // This is the same folder as the probe, recreated empty. The script stream is opened a
            // second time to copy it again.
            var tmp = Path.Combine(ShotRoot, ".script_pick");
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            try
            {
                var scriptPath = Path.Combine(tmp, "script" + Path.GetExtension(scriptPick.FileName).ToLowerInvariant());
                var pdfPath = Path.Combine(tmp, "deck.pdf");
                await using (var src = await scriptPick.OpenReadAsync())
                await using (var dst = File.Create(scriptPath))
                    await src.CopyToAsync(dst);
                await using (var src = await pdfPick.OpenReadAsync())
                await using (var dst = File.Create(pdfPath))
                    await src.CopyToAsync(dst);
                Log($"[ScriptUI] 台本「{scriptPick.FileName}」・PDF「{pdfPick.FileName}」");

                // 台本が名指す動画を一つずつ選ばせる（選ばなかったものは飛ばす）
                var videoPaths = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var name in await ScriptVideoNamesAsync(scriptPath, scriptPick.FileName))
                {
                    var videoPath = Path.Combine(tmp, "videos", name);
                    // Names such as "../x.mp4" would resolve outside videos. They are logged and
                    // skipped without opening a picker.
                    if (!IsUnder(Path.Combine(tmp, "videos"), videoPath))
                    {
                        Log($"[ScriptUI] 動画「{name}」は videos の外を指すので飛ばす");
                        continue;
                    }
                    var videoPick = await FilePicker.Default.PickAsync(new PickOptions
                    {
                        PickerTitle = Str.Script_PickVideoTitle(name),
                        FileTypes = FilePickerFileType.Videos,
                    });
                    if (videoPick == null)
                        continue;
                    // A name can contain subfolders, so the parent directory is created before
                    // copying.
                    Directory.CreateDirectory(Path.GetDirectoryName(videoPath));
                    await using (var src = await videoPick.OpenReadAsync())
                    await using (var dst = File.Create(videoPath))
                        await src.CopyToAsync(dst);
                    videoPaths[name] = videoPath;
                    Log($"[ScriptUI] 動画「{name}」← 「{videoPick.FileName}」（{new FileInfo(videoPath).Length} バイト）");
                }
                // ScriptImportAsync copies the PDF and videos into the scene folder and opens the
                // scene before returning. Only then does the finally block delete the temporary
                // files.
                return await ScriptImportAsync(scriptPath, scriptPick.FileName, pdfPath, $"pres_{DateTime.Now:yyyyMMdd_HHmmss}", false, videoPaths);
            }
            finally
            {
                if (Directory.Exists(tmp))
                    Directory.Delete(tmp, true);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including picker and copy errors, is shown through PickFailed and
            // logged with its exception type, and false is returned.
            PickFailed(Str.Script_BuildFailed(ex.Message));
            Log("[ScriptUI] NG " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>台本と PDF（と動画）から場面を組み、場面の置き場へ書いて開く</summary>
    async Task<bool> ScriptImportAsync(string scriptPath, string scriptName, string pdfPath, string id, bool auto, IReadOnlyDictionary<string, string> videoPaths = null)
    {
        var build = await BuildFromScriptAsync(scriptPath, scriptName, pdfPath, videoPaths);
        Log($"[ScriptUI] 検査 {build.Ms:0} ms：台本「{build.Title}」・PDF {build.Pages?.ToString() ?? "?"} ページ・取り出し {build.Answer.How ?? "なし"}・読めない {build.Failure ?? build.Answer.Error ?? "なし"}・問題 {build.Result?.Problems.Count ?? 0}・注 {build.Result?.Notes.Count ?? 0}");
        // The cast lets a null Result fall back to an empty array instead of throwing.
        foreach (var problem in (IEnumerable<string>)build.Result?.Problems ?? Array.Empty<string>())
            Log("[ScriptUI] 問題: " + problem);
        foreach (var note in (IEnumerable<string>)build.Result?.Notes ?? Array.Empty<string>())
            Log("[ScriptUI] 注: " + note);
        // ShowScriptResultAsync decides whether to continue, with auto passed through. Nothing is
        // written to disk if it returns false.
        if (!await ShowScriptResultAsync(build, auto))
            return false;
        var scene = build.Result?.Scene;
        if (scene == null)
            return false;

        // The scene's existing folder is removed entirely, so files from an earlier build under
        // the same id do not survive.
        var dir = Path.GetDirectoryName(SceneFilePath(id));
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        Directory.CreateDirectory(Path.Combine(dir, "slides"));
        File.Copy(pdfPath, Path.Combine(dir, "slides/deck.pdf"), true);
        // 場面のスライドが実際に使う動画だけを写す
        foreach (var (name, path) in videoPaths ?? new Dictionary<string, string>())
        {
            var videoDst = Path.Combine(dir, "videos", name);
            // A video is copied only if it stays inside videos and some slide's video.file equals
            // "videos/" plus its name. For example, "intro.mp4" is copied only if a slide has
            // "videos/intro.mp4".
            if (IsUnder(Path.Combine(dir, "videos"), videoDst)
                && scene["slides"] is JsonArray slides
                && slides.Any(it => it?["video"]?["file"]?.GetValue<string>() == "videos/" + name))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(videoDst));
                File.Copy(path, videoDst, true);
            }
        }
        if (auto)
            scene["check_only"] = true;
        await File.WriteAllTextAsync(SceneFilePath(id), PresScript.SceneFileText(scene, scriptName, build.Title));
        // The scene is written first and then stamped with the "pres" genre.
        StampStudioGenre(id, "pres");
        Log($"[ScriptUI] 場面「{id}」を置いた（{dir}）→ 開く");
        StatusLabel.Text = Str.Script_Created(id);
        _uiSceneId = id;
        UpdateButtons();
        // The method's result is whether the new scene opened.
        return await OpenSceneAsync(id);
    }
}
