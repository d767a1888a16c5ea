/*
 * Walks the template flow through the page's real controls in one async method, logging every step
 * and tallying failures in ng. With ATOI_TEMPLATE_UI_REOPEN set, it only opens that scene and
 * compares it with a snapshot left by an earlier full run. Otherwise it picks a template, forces a
 * validation stop, fills fields, places or records narration, opens the scene, exports, captures
 * stills and caption checks, saves with band captions, reopens and diffs, and finally opens older
 * scenes. State such as _player, _openSceneId, _tplFlowSceneId and _uiSceneId is set by the page
 * and read back after each press, so a full run must come before a reopen run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>
/// ひな形から場面を作り、開き、修正し、開き直し、録音を足して動画にするまでの導線を、
/// ボタンを押す手順のまま通して確かめる。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// Any early return logs its reason but skips the closing summary and the cleanup of created
    /// scenes.
    /// </summary>
    async Task RunTemplateFlowUiCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        // The folder is fixed, so it is reused across runs. Screenshots are cleared at the start
        // of a full run, while the mp4, the snapshot and last_scene.txt are overwritten.
        string root = Path.Combine(Path.GetTempPath(), "atoi_demo_template_ui");
        Directory.CreateDirectory(root);
        int ng = 0;
        // Only the recording steps add to this count ("録る" and "止める"); other presses through
        // PerformAsync are not counted.
        int ops = 0;    // 押したボタンの回数
        // Counts each environment-supplied field value or script line actually applied. An unknown
        // field id is not counted.
        int fieldReplaced = 0;
        var shotWatch = new Stopwatch();

        var opLog = new List<string>();

        string reopen = EnvOr("ATOI_TEMPLATE_UI_REOPEN", "");
        // Reopen mode depends on files written at the end of a previous full run: the snapshot
        // json and last_scene.txt under root.
        if (reopen is { Length: > 0 })
        {
            // 起動し直して開く：前に作った場面を「場面を開く」から開き、保存した見本と比べる
            Log($"[TemplateUI] ===== 起動し直して開く：{reopen} =====");
            _uiSceneId = reopen;
            UpdateButtons();
            await PerformAsync(OpenSceneButton, "場面を開く");
            // The press alone proves nothing, so this also requires a live player whose open id
            // matches the requested scene.
            if (_player == null || _openSceneId != reopen)
            { Log("[TemplateUI] NG 開けなかった：" + StatusLabel.Text); return; }
            // ReadAllTextAsync throws if no snapshot was saved for this id, so reopen mode cannot
            // run before a full run.
            var saved = JsonSerializer.Deserialize<SceneSnapshot>(
                await File.ReadAllTextAsync(Path.Combine(root, reopen + ".snapshot.json")));
            var left = DiffSnapshots(saved, SnapshotScene());
            Log($"[TemplateUI] 出口 6（起動し直し）：" +
                (left.Count == 0 ? "同じ（台本・目印・字幕・字幕の出し方・空欄の値・長さ）" : "NG " + string.Join("／", left)));
            string last = Path.Combine(root, "last_scene.txt");
            // Cleanup happens only when the id matches the scene the last full run recorded.
            // Reopening any other id leaves its scenes in place.
            bool resume = File.Exists(last) && (await File.ReadAllTextAsync(last)).Trim() == reopen;
            if (resume)
            {
                // 既定の見本に戻し、確かめ用に作った場面を片付ける
                _uiSceneId = "demo_narrated";
                UpdateButtons();
                RemoveTemplateCheckScenes("TemplateUI", new[] { reopen });
            }
            // Reports at most one NG, however many snapshot fields differ.
            Log($"[TemplateUI] ===== 起動し直して開く 終わり：NG {(left.Count != 0 ? 1 : 0)} 件 =====");
            return;
        }
        string tid = EnvOr("ATOI_TEMPLATE", "product_intro");
        Log($"[TemplateUI] ===== 導線の確認 開始：{tid} =====");
        foreach (var p in Directory.GetFiles(root, "画面_*.png")) File.Delete(p);

        // 「ひな形から作る」で一覧を出す
        if (!await PerformAsync(TemplateButton, "ひな形から作る")) return;
        // Only buttons one level inside each child layout of TemplateList count as template cells.
        var cells = TemplateList.Children.OfType<Layout>().SelectMany(g => g.Children.OfType<Button>()).ToList();
        Log("[TemplateUI] 一覧：" + string.Join(" ／ ", cells.Select(c => c.Text)));
        await ShotAsync("1_一覧");

        // Uses a substring match on the button text and takes the first hit. A short id could
        // therefore match a longer template's cell.
        var target = cells.FirstOrDefault(c => c.Text.Contains(tid));
        if (target == null) { Log("[TemplateUI] NG 一覧に「" + tid + "」が無い"); return; }
        // The display name comes from the catalog. First throws if the id is absent there, even
        // though a cell matched.
        if (!await PerformAsync(target, "一覧の「" + _tplCatalog!.Templates.First(i => i.Id == tid).Name + "」")) return;

        // これからの導線での経過秒数は、開いた時点からの差で測る
        var flowAtOpen = _tplFlowWatch.Elapsed;
        // shotWatch restarts here, so only screenshot time after the template opens is subtracted
        // from the flow time at the end.
        shotWatch.Reset();

        // まず、空欄を残したまま場面を作ると、問題が出て止まることを確かめる
        shotWatch.Start(); await ShotAsync("2_空欄と文_既定"); shotWatch.Stop();
        // Needs at least one field entry and two line editors; indexing throws otherwise. The
        // original values are kept so both edits can be undone at 98–99.
        var field = _tplFieldEntries[0];
        var keepValue = field.Entry.Text;           // 空欄のまま（あとで入れ直す）
        field.Entry.Text = "";
        var key = _tplLineEditors[1].Editor.Text;   // 差し込みの印（{色}）を 1 つ足してから作る
        _tplLineEditors[1].Editor.Text = key + "{色}";
        // The create button is expected to be disabled here, so the press is made with
        // expectEnabled false.
        await PerformAsync(TemplateCreateButton, "この原稿で場面を作って録音へ（問題あり）", expectEnabled: false);
        Log($"[TemplateUI] 問題の出方：{(TemplateProblems.IsVisible ? TemplateProblems.Text.Replace('\n', '／') : "NG 出ない")}・録音の区画 {RecordPanel.IsVisible}");
        // The invalid state counts as one NG if problems are hidden, the record panel appears, or
        // a flow scene id was assigned.
        if (!TemplateProblems.IsVisible || RecordPanel.IsVisible || _tplFlowSceneId != null)
        { Log("[TemplateUI] NG 問題があるのに場面を作った"); ng++; }
        shotWatch.Start(); await ShotAsync("3_問題"); shotWatch.Stop();

        // 直して作り直す（欄・文を入れ、差し込みの印を戻して、今度は場面ができる）
        field.Entry.Text = keepValue;
        _tplLineEditors[1].Editor.Text = key;
        // 入れる字（ATOI_TEMPLATE_UI_FIELDS="欄の名前=文;…"）
        foreach (var kv in EnvOr("ATOI_TEMPLATE_UI_FIELDS", "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)).Where(x => x.Length == 2))
        {
            var hit = _tplFieldEntries.FirstOrDefault(x => x.Field.Id == kv[0].Trim());
            // A missing id yields the default tuple, whose Entry is null. This is logged as NG and
            // the remaining entries still apply.
            if (hit.Entry == null) { Log("[TemplateUI] NG 空欄「" + kv[0] + "」が画面に無い"); ng++; continue; }
            hit.Entry.Text = kv[1];
            fieldReplaced++;
        }
        foreach (var kv in EnvOr("ATOI_TEMPLATE_UI_LINES", "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)).Where(x => x.Length == 2))
        {
            // Line numbers are 1-based, so "2=…" edits editor index 1. A non-numeric or
            // out-of-range number throws.
            int i = int.Parse(kv[0], inv) - 1;
            _tplLineEditors[i].Editor.Text = kv[1];
            fieldReplaced++;
        }
        Log("[TemplateUI] 空欄：" + string.Join("・", _tplFieldEntries.Select(x => x.Field.Label + "=" + x.Entry.Text)));
        for (int i = 0; i < _tplLineEditors.Count; i++)
            Log($"[TemplateUI]   {i + 1}. {_tplLineEditors[i].Editor.Text}　{_tplLineEditors[i].Item2.Text}");
        shotWatch.Start(); await ShotAsync("4_空欄と文_直した後"); shotWatch.Stop();
        if (!await PerformAsync(TemplateCreateButton, "この原稿で場面を作って録音へ")) return;
        string? flowSceneId = _tplFlowSceneId;
        if (flowSceneId == null || !RecordPanel.IsVisible)
        { Log("[TemplateUI] NG 録音の区画へ進まない：" + TemplateProblems.Text.Replace('\n', '／') + "・" + StatusLabel.Text); return; }

        // 作った場面のフォルダには、録音がまだ無い
        string sceneFile = SceneFilePath(flowSceneId);
        // The content is discarded; reading only proves the scene file was written, and throws if
        // it is missing.
        await File.ReadAllTextAsync(sceneFile);
        string sceneDir = Path.GetDirectoryName(sceneFile)!;
        Log($"[TemplateUI] 作った場面のフォルダ：{string.Join("・", Directory.GetFiles(sceneDir).Select(Path.GetFileName))}" +
            $"（試験の録音は写していない＝{!File.Exists(Path.Combine(sceneDir, "narration.wav"))}）");
        shotWatch.Start(); await ShotAsync("5_録音_録る前"); shotWatch.Stop();

        // 録音に入る（ATOI_TEMPLATE_UI_MIC に秒数があればマイクで録り、無ければ渡した録音を置く）
        string wav = EnvOr("ATOI_TEMPLATE_WAV", "");
        // An empty or unparsable value gives 0, which selects placing a file instead of recording.
        double micSeconds = double.TryParse(EnvOr("ATOI_TEMPLATE_UI_MIC", ""), NumberStyles.Float, inv, out double m) ? m : 0;
        var recWatch = new Stopwatch();
        double talk;
        if (micSeconds > 0)
        {
            // ① 「録る」を押して録り始める
            recWatch.Start();
            ((IButtonController)RecordToggleButton).SendClicked();
            // Polls every 100 ms for at most 100 rounds, roughly 10 seconds, for the recorder to
            // report that it is recording.
            for (int i = 0; i < 100 && _recorder?.IsRecording != true; i++) await Task.Delay(100);
            if (_recorder?.IsRecording != true) { Log("[TemplateUI] NG 録り始めない：" + RecordStatus.Text); return; }
            ops++; opLog.Add("録る");
            Log($"[TemplateUI] 合図：録り始めた（画面の文を読み、終わったら「止める」を押す。最大 {micSeconds:0} 秒）");

            // ② 人が「止める」を押すか、最大の秒に達するまで待つ
            var hmWatch = Stopwatch.StartNew();
            while (_recorder?.IsRecording == true && hmWatch.Elapsed.TotalSeconds < micSeconds) await Task.Delay(200);
            if (_recorder?.IsRecording == true)
            { Log("[TemplateUI] 最大の秒に達したので止める（人の操作ではない）"); ((IButtonController)RecordToggleButton).SendClicked(); }
            // Waits up to about 10 seconds for the open button to become enabled, which is taken
            // as the sign that the take was processed.
            for (int i = 0; i < 100 && !RecordOpenSceneButton.IsEnabled; i++) await Task.Delay(100);
            recWatch.Stop();
            ops++; opLog.Add("止める");
            string micCopy = Path.Combine(NorroRia.Motion.SceneTemplate.SceneDir(flowSceneId), "narration.wav");
            // The take must land as narration.wav in the scene folder. A copy is kept in root as
            // <scene>_mic.wav.
            if (!File.Exists(micCopy)) { Log("[TemplateUI] NG 録音が置かれていない：" + RecordStatus.Text); return; }
            File.Copy(micCopy, Path.Combine(root, flowSceneId + "_mic.wav"), overwrite: true);
            talk = AudioEnvelope.FromWav(micCopy).DurationSeconds;
            Log($"[TemplateUI] マイクで録った {talk:0.0} 秒（写し {flowSceneId}_mic.wav）：{RecordStatus.Text}");
        }
        else
        {
            // With no ATOI_TEMPLATE_WAV, the template's packaged narration is copied to the cache
            // under a per-template name and used instead.
            if (wav.Length == 0)
            {
                // 渡されていなければ、ひな形に入っている録音を写して使う
                wav = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "tpl_ui_" + tid + ".wav");
                await using (var pack = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("templates/" + tid + "/narration.wav"))
                await using (var dst = File.Create(wav)) await pack.CopyToAsync(dst);
            }
            recWatch.Start();
            if (!PlaceRecording(wav, "渡した録音 " + Path.GetFileName(wav))) { Log("[TemplateUI] NG 録音を置けない：" + RecordStatus.Text); return; }
            recWatch.Stop();
            talk = AudioEnvelope.FromWav(wav).DurationSeconds;
            // 録音を置いた時も、人が「録る」→「止める」した回数に数える
            ops += 2; opLog.Add("録る"); opLog.Add("止める");
            Log($"[TemplateUI] 録音を置いた（人なら「録る」「止める」の 2 回、読む時間 {talk:0.0} 秒）：{RecordStatus.Text}");
        }
        foreach (var hint in RecordLines.Children.OfType<Label>()) Log("[TemplateUI]   " + hint.Text);
        shotWatch.Start(); await ShotAsync("6_録音_区切りの後"); shotWatch.Stop();
        // ③ 「この録音で場面を開く」を押してから場面が開くまで
        var openWatch = Stopwatch.StartNew();
        if (!await PerformAsync(RecordOpenSceneButton, "この録音で場面を開く")) return;
        openWatch.Stop();
        if (_player == null || _openSceneId != flowSceneId)
        { Log("[TemplateUI] NG 場面を開けなかった：" + StatusLabel.Text); return; }
        Log($"[TemplateUI] 場面を開いた {openWatch.Elapsed.TotalSeconds:0.0} 秒・長さ {_player.LengthSeconds:0.00} 秒：{ProcessMemory.Describe()}");
        // Each entry pairs a name with its alignment, described via ScriptAligner.
        foreach (var (name, al) in _lastAlignments)
        {
            Log("[TemplateUI] 区切り（" + name + "）：" + NorroRia.Motion.ScriptAligner.Describe(al));
        }
        foreach (var cue in _player.Captions)   // 字幕の始まり・終わり
            Log(string.Format(inv, "[TemplateUI]   {0,-7} {1,-16} {2,6:0.00}〜{3,6:0.00}秒 「{4}」", cue.Kind, cue.Id, cue.Start, cue.End, cue.Text));
        shotWatch.Start(); await ShotAsync("7_場面を開いた後"); shotWatch.Stop();

        Log($"[TemplateUI] 動画にするの設定（既定のまま）：{ExportAspectButton.Text}・{ExportQualityButton.Text}・{ExportLengthButton.Text}・{ExportAudioButton.Text}・{ExportWatermarkButton.Text}・{ExportBackgroundButton.Text}");
        // 設定をいじらず、既定のまま書き出す
        var exportWatch = Stopwatch.StartNew();
        if (!await PerformAsync(ExportButton, "動画にする")) return;
        exportWatch.Stop();
        var flowAtExport = _tplFlowWatch.Elapsed;
        var shotElapsed = shotWatch.Elapsed;   // 画面を撮った時間（所要時間から除く）

        string? mp4 = _lastExportPath;
        bool written = mp4 != null && File.Exists(mp4);
        Log($"[TemplateUI] 書き出し {(written ? "OK" : "NG")}（{exportWatch.Elapsed.TotalSeconds:0.0} 秒）：{ExportStatusLabel.Text.Replace('\n', '／')}");
        if (!written) { ng++; return; }
        File.Copy(_lastExportPath!, Path.Combine(root, flowSceneId + "_9x16_1080p.mp4"), overwrite: true);
        await ShotAsync("8_動画にした後");
        // 選んでから MP4 までの時間（画面を撮った時間と録音を置いた時間を除く）
        double doSec = (flowAtExport - flowAtOpen - shotElapsed).TotalSeconds - recWatch.Elapsed.TotalSeconds;
        Log(string.Format(inv,
            "[TemplateUI] 出口 1（Mac）：操作 {0} 回（{1}）＋文字の入力 {2} か所・選んでから MP4 まで {3:0.0} 秒（録音を置いた時間・区画の画 {8:0.0} 秒を除く。場面を開く {4:0.0} 秒・書き出し {5:0.0} 秒）＋人が読む時間 {6:0.0} 秒 ≒ {7:0.0} 秒",
            ops, string.Join("→", opLog), fieldReplaced, doSec, openWatch.Elapsed.TotalSeconds, exportWatch.Elapsed.TotalSeconds,
            talk, doSec + talk, shotElapsed.TotalSeconds));

        // 構図・字幕の確認と、冒頭末尾の静止画
        var player = _player!;
        // Checks composition at 16:9, 1:1 and 9:16.
        var report = CheckComposition(new[] { 16.0f / 9f, 1f, 9f / 16f }, true);
        _animator.Apply(player.Evaluate(_clock, 0, null, 0, 1, 0));
        _scene.ApplyBodyPoseNow();
        int captionNg = await CaptionChecksAsync(flowSceneId, true, Path.Combine(root, "字幕"));
        // After the caption checks, caption style and export aspect are reset to no override and
        // portrait, and their buttons are refreshed.
        _uiCaptionStyle = null;
        _exportAspect = ExportAspect.Portrait;
        RefreshCaptionButton();
        UpdateExportButtons();
        // Without a "narration/end" marker, the end is taken as 3 s before the scene end. A 30 s
        // scene gives 27 s, placing the bow still at 28.4 s.
        double narrationEnd = player.Source.Markers.TryGetValue("narration/end", out var sc) ? sc : player.LengthSeconds - 3;
        var stills = new[]
        {
            ("0_全身と名前",   0.5),
            ("1_寄る途中",     1.6),
            ("2_話し始め",     player.Source.Markers.GetValueOrDefault("narration/s1") + 0.5),
            ("3_お辞儀",       narrationEnd + 1.4),      // 読み終わりの後
            ("4_終わりの文字", player.LengthSeconds - 0.4),
        };
        // Each aspect is sized at Standard1080. One caption overlay is built per size and reused
        // for all five stills; file names use "9x16" and "16x9".
        foreach (string aspectLabel in new[] { "9:16", "16:9" })
        {
            var (ew, eh) = VideoExportPlan.SizeOf(VideoExportPlan.ParseAspect(aspectLabel), ExportQuality.Standard1080);
            var overlay = await BuildCaptionOverlayAsync(ew, eh);
            foreach (var (tag, t) in stills)
                if (!await ExportStillForCheckAsync(Path.Combine(root, $"冒頭末尾_{aspectLabel.Replace(':', 'x')}_{tag}_{t:0.0}s.png"), ew, eh, t, overlay))
                { Log("[TemplateUI] NG 静止画 " + tag); ng++; }
        }
        ng += report.Problems.Count + captionNg;
        Log($"[TemplateUI] 構図 {report.Problems.Count} 件・字幕 NG {captionNg} 件");
        // 字幕の出し方を帯に替えて保存し、開き直しても残るかを確かめる
        var atoiDoc = SnapshotScene();
        if (!await PerformAsync(CaptionChips.ButtonOf("outline"), "字幕:（縁取り）", expectEnabled: false)
            || !await PerformAsync(CaptionChips.ButtonOf("band"), "字幕:（帯）", expectEnabled: false)) return;
        Log($"[TemplateUI] 字幕の出し方：{CaptionStyleButton.Text}（{CaptionStyleNow}）");
        var bandDoc = atoiDoc with { CaptionStyle = CaptionStyleNow };
        if (!await PerformAsync(SaveSceneButton, "場面を保存", expectEnabled: false)) return;
        var jsonB = JsonNode.Parse(await File.ReadAllTextAsync(sceneFile))!;
        // True only when no script line of audio[0] carries "at" and audio[0].markers has no
        // "end". The null-forgiving operators throw if "audio" is missing.
        bool pacingOpen = jsonB["audio"]![0]!["script"]!.AsArray().OfType<JsonObject>().ToList()
            .All(l => !l.ContainsKey("at")) && jsonB["audio"]![0]!["markers"]?["end"] == null;   // 台本に時刻を書いていない
        Log("[TemplateUI] 保存したファイル：字幕 " + jsonB["captions"]?["style"]
            + "・空欄 " + jsonB["template"]?["fields"]?.ToJsonString(SnapshotJson).Replace("\n", "").Replace("  ", "")
            + "・台本の時刻 " + (pacingOpen ? "無し（開くたびに区切る＝録り直せる）" : "NG 書いてある") + "・" + StatusLabel.Text);
        if (!pacingOpen) ng++;
        if (jsonB["captions"]?["style"]?.GetValue<string>() != "band") { Log("[TemplateUI] NG 字幕の出し方が保存されていない"); ng++; }
        var bandSaved = SnapshotScene();
        var bandSaveLeft = DiffSnapshots(bandDoc, bandSaved);
        Log("[TemplateUI] 保存した直後：" + (bandSaveLeft.Count == 0 ? "同じ" : "NG " + string.Join("／", bandSaveLeft)));
        if (!await PerformAsync(OpenSceneButton, "場面を開く（開き直す）", expectEnabled: false)) return;
        var bandReopen = SnapshotScene();
        var bandLeft = DiffSnapshots(bandDoc, bandReopen);
        Log("[TemplateUI] 出口 6（開き直し）：" + (bandLeft.Count == 0 ? "同じ（台本・目印・字幕・字幕の出し方・空欄の値・長さ）" : "NG " + string.Join("／", bandLeft)));
        // Every differing field, both right after saving and after reopening, adds one NG.
        ng += bandSaveLeft.Count + bandLeft.Count;
        // 起動し直して開く確かめのために、開き直した場面の見本と場面の名前を残す
        await File.WriteAllTextAsync(Path.Combine(root, flowSceneId + ".snapshot.json"),
            JsonSerializer.Serialize(bandReopen, SnapshotJson));
        await File.WriteAllTextAsync(Path.Combine(root, "last_scene.txt"), flowSceneId);
        // A saved scene must still allow re-recording. The panel is closed again only when it
        // opened.
        bool recordOpened = await OpenRecordPanelAsync(flowSceneId);
        Log("[TemplateUI] 保存した場面の録音の区画：" + (recordOpened ? "開ける（録り直せる）" : "NG 開けない：" + StatusLabel.Text));
        if (!recordOpened) ng++;
        else await CloseRecordPanelAsync(false);

        // 今までの場面が変わらず開けるか
        foreach (string check in EnvOr("ATOI_TEMPLATE_UI_COMPAT", "demo_narrated,demo_explainer,demo_narrated_aligned,demo_narrated_set1").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The scene id must be set and the buttons refreshed before pressing open, as in
            // reopen mode.
            _uiSceneId = check; UpdateButtons();
            var sw = Stopwatch.StartNew();
            await PerformAsync(OpenSceneButton, "場面を開く（" + check + "）", expectEnabled: false);
            // Passes only if a player exists and the open id matches, since a failed open may
            // leave the previous scene loaded.
            bool ok = _player != null && _openSceneId == check;
            Log($"[TemplateUI] 今までの場面「{check}」（{_player?.Source.SchemaName}）：" + (ok
                ? $"開いた {sw.Elapsed.TotalSeconds:0.0} 秒・長さ {_player!.LengthSeconds:0.00} 秒・字幕と文字 {_player.Captions.Count}・注 {_player.Notes.Count}"
                : "NG " + StatusLabel.Text));
            if (!ok) ng++;
        }
        Log("[TemplateUI] " + ProcessMemory.Describe());
        Log("[TemplateUI] 画 → " + root);
        // 確かめ用に作った場面を片付ける
        RemoveTemplateCheckScenes("TemplateUI", new[] { flowSceneId });
        Log($"[TemplateUI] ===== 導線の確認 終わり：NG {ng} 件（場面 {flowSceneId}）=====");

        // 押して、走った仕事の終わりを待つ。expectEnabled のときは押せないボタンを NG に数える。
        async Task<bool> PerformAsync(Button? button, string label, bool expectEnabled = true)
        {
            if (button == null) { ng++; Log($"[TemplateUI] NG ボタンが無い：{label}"); return false; }
            if (expectEnabled && !button.IsEnabled)
            {
                ng++;
                Log($"[TemplateUI] NG {label}：押せない");
                return false;
            }
            _uiTask = Task.CompletedTask;
            ((IButtonController)button).SendClicked();
            await _uiTask;
            Log($"[TemplateUI] 押した：{label}{(button.IsEnabled ? "" : "（押せない形で）")}");
            return true;
        }
    }
}
