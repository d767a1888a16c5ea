/*
 * Copies a sample scene into a fresh working scene, opens it and drives the editor's buttons to
 * shift one subtitle line by +0.5 s, then checks the result against snapshots of captions, mouth
 * gates, moves, camera and the lyrics timing file taken before the press. The later steps build on
 * that state: undo must restore the scene JSON by value and the lyrics file byte for byte, redo
 * must restore the pressed bytes, an all-lines −0.1 s shift must move every caption, pushing past
 * the next line must be refused, and the shifts must survive reopening. Every failure goes through
 * the local Fail, which counts and logs it, while Shot saves a screenshot and adds its
 * clipped-text count.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Utilities;
using Microsoft.Maui;
using Button = Microsoft.Maui.Controls.Button;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>字幕の時刻の調整を編集の釦で押して確かめる。取り消し・やり直し・全部の行・断る形・開き直しを順に見る。</summary>
    private async Task DemoLineTimingAsync()
    {
        Log("[LineTiming] ===== 字幕の時刻の確認 開始 =====");
        var inv = CultureInfo.InvariantCulture;
        var from = Environment.GetEnvironmentVariable("ATOI_TIMING_FROM");
        var srcScene = string.IsNullOrEmpty(from) ? "bring_timing_src" : from;
        var sceneEnv = Environment.GetEnvironmentVariable("ATOI_SCENE");
        var scene = string.IsNullOrEmpty(sceneEnv) ? srcScene + "_timing" : sceneEnv;
        // The line number is 1-based and must be at least 2 because the previous line is checked
        // too; a missing, unparsable or smaller value such as 1 falls back to 3.
        var lineNo = int.TryParse(Environment.GetEnvironmentVariable("ATOI_TIMING_LINE"), out var n) && n >= 2 ? n : 3;
        var srcDir = Path.GetDirectoryName(SceneFilePath(srcScene));
        var dir = Path.GetDirectoryName(SceneFilePath(scene))!;
        if (!Directory.Exists(srcDir))
        {
            Log($"[LineTiming] NG 元の場面 {srcScene} が無い");
            return;
        }
        // The working scene is rebuilt from the source on every run, and edit_log.tsv and
        // dot-files are not copied, so the edit history starts empty.
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(srcDir!))
        {
            if (Path.GetFileName(file) != "edit_log.tsv" && !Path.GetFileName(file).StartsWith('.'))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        var ng = 0;
        var clipped = 0;
        void Fail(string why)
        {
            ng++;
            Log("[LineTiming] NG " + why);
        }
        var shotDir = FreshShotDirectory("atoi_demo_line_timing");
        // LineTimingShotAsync returns a count that is added to clipped and reported at the end.
        async Task Shot(string name) => clipped += await LineTimingShotAsync(shotDir, name);

        _uiSceneId = scene;
        var watch = Stopwatch.StartNew();
        if (!await OpenSceneAsync(scene))
        {
            Log("[LineTiming] NG 場面を開けなかった: " + StatusLabel.Text);
            return;
        }
        Log($"[LineTiming] 場面 {scene} を開いた（{watch.Elapsed.TotalSeconds:0.0} 秒、元 {srcScene}）・問題 {_player?.Problems.Count ?? -1}・言語 {Str.Culture.Name}");

        var lines = LineTiming.Read(_openSceneJson);
        if (lines.Count < lineNo + 1)
        {
            Fail($"行が {lines.Count} しかない（行 {lineNo} と次の行が要る）");
            return;
        }
        var line = lines[lineNo - 1];
        var scenePath = SceneFilePath(scene);
        var lyricsPath = Path.Combine(dir, "song.lyrics.json");
        // The scene is compared by normalized JSON value, while the lyrics file is compared as raw
        // text; an absent file reads as "" so absent-before and absent-after still match.
        var sceneBefore = NormalizeJson(File.ReadAllText(scenePath));
        var lyricsBefore = File.Exists(lyricsPath) ? File.ReadAllText(lyricsPath) : "";
        var cap0 = ReadLineTimingCaptions();
        var gates0 = MouthGateSignature();
        var moves0 = MoveSignature();
        var camera0 = CameraSignature(inv);
        Log(string.Create(inv, $"[LineTiming] 押す前：行 {lines.Count}・行 {lineNo}（{line.Id}）の字幕 {cap0[line.CueId].Item1:0.000}〜{cap0[line.CueId].Item2:0.000}・門の区間 {gates0.Count(IsGateSpanMark)}・振りの区間 {moves0.Count(IsMoveSpanMark) + LineTimingPlayers().Count}"));

        // The last argument is true only for the press meant to cross the next line.
        await PressLineTimingAsync(EditButton, "動きを編集", false);
        await Shot("1_開いた");
        await PressLineTimingAsync(EditPanelButton("edit_s_" + line.CueId), $"行 {lineNo} を選ぶ", false);
        await Shot("2_行を選んだ");
        await PressLineTimingAsync(EditPanelButton("edit_lt_p0_5"), "＋0.5 秒", false);
        await Shot("3_押した後");

        var cap1 = ReadLineTimingCaptions();
        var gates1 = MouthGateSignature();
        var moves1 = MoveSignature();
        var camera1 = CameraSignature(inv);
        var prev = lines[lineNo - 2];
        // For example, a start of 12.000 before and 12.500 after gives +0.5; the previous line's
        // end may move +0.5 or stay, and no other cue may change.
        var startShift = cap1[line.CueId].Item1 - cap0[line.CueId].Item1;
        var prevEndShift = cap1[prev.CueId].Item2 - cap0[prev.CueId].Item2;
        var others = cap0.Keys.Count(k => k != line.CueId && k != prev.CueId && cap1[k] != cap0[k]);
        Log(string.Create(inv, $"[LineTiming] 1 字幕：行 {lineNo} の始まり {startShift:+0.000;-0.000} 秒・行 {lineNo - 1} の終わり {prevEndShift:+0.000;-0.000} 秒・ほかの行で変わった字幕 {others}"));
        if (Math.Abs(startShift - 0.5) > 1e-6 || others != 0)
            Fail("字幕が決まりどおりに動かない");
        if (Math.Abs(prevEndShift - 0.5) > 1e-6 && Math.Abs(prevEndShift) > 1e-6)
            Fail("前の行の字幕の終わりが ＋0.5 でも 0 でもない");

        Log("[LineTiming] 2 口パクの門：" + (gates0 != gates1 ? "変わった" : "変わらない（NG）"));
        if (gates0 == gates1)
            Fail("口パクの門が動かない");
        else
        {
            // Gate signatures are compared segment by segment on '|', and the text before ':' in
            // each changed segment is logged.
            var gatesBefore = gates0.Split('|');
            var gatesAfter = gates1.Split('|');
            for (var i = 0; i < gatesBefore.Length; i++)
            {
                if (gatesBefore[i] != gatesAfter[i])
                    Log("[LineTiming]   門が動いた人 " + gatesBefore[i].Split(':')[0]);
            }
        }
        Log("[LineTiming] 3 振り " + (moves0 != moves1 ? "違う（NG）" : "同じ") + "・カメラ " + (camera0 != camera1 ? "違う（NG）" : "同じ"));
        if (moves0 != moves1)
            Fail("振りが動いた");
        if (camera0 != camera1)
            Fail("カメラが動いた");

        // The raw text after the press is kept so redo can be checked byte for byte.
        var scenePressed = File.ReadAllText(scenePath);
        var lyricsPressed = File.Exists(lyricsPath) ? File.ReadAllText(lyricsPath) : "";
        Log("[LineTiming]   歌詞の時刻ファイルに shift_s：" + (lyricsPressed.Contains("\"shift_s\"") ? "ある" : "無い（NG）"));
        if (!lyricsPressed.Contains("\"shift_s\""))
            Fail("歌詞の時刻ファイルにずらしが無い");

        await PressLineTimingAsync(EditUndoButton, "取り消し", false);
        var sceneSame = NormalizeJson(File.ReadAllText(scenePath)) == sceneBefore;
        var lyricsSame = (File.Exists(lyricsPath) ? File.ReadAllText(lyricsPath) : "") == lyricsBefore;
        var captionsSame = ReadLineTimingCaptions().All(kv => kv.Value == cap0[kv.Key]);
        Log($"[LineTiming] 4 取り消した後：場面 {(sceneSame ? "元と JSON の値で同じ" : "違う")}・歌詞の時刻ファイル {(lyricsSame ? "元とバイトで同じ" : "違う")}・字幕 {(captionsSame ? "元と同じ" : "違う")}");
        if (!sceneSame)
            Fail("取り消しで場面が元に戻らない");
        if (!lyricsSame)
            Fail("取り消しで歌詞の時刻ファイルが元に戻らない");

        await PressLineTimingAsync(EditRedoButton, "やり直し", false);
        var sceneRedone = File.ReadAllText(scenePath) == scenePressed;
        var lyricsRedone = (File.Exists(lyricsPath) ? File.ReadAllText(lyricsPath) : "") == lyricsPressed;
        Log("[LineTiming]   やり直した後：場面 " + (sceneRedone ? "押した後とバイトで同じ" : "違う") + "・歌詞の時刻ファイル " + (lyricsRedone ? "押した後と同じ" : "違う"));
        if (!sceneRedone || !lyricsRedone)
            Fail("やり直しで押した後に戻らない");

        var capA = ReadLineTimingCaptions();
        await PressLineTimingAsync(EditPanelButton("edit_lt_all_m0_1"), "全部の行 −0.1 秒", false);
        var capB = ReadLineTimingCaptions();
        // Counts cues whose start moved by −0.1 within 1e-6; every cue must move.
        var movedAll = capA.Keys.Count(k => Math.Abs(capB[k].Item1 - (capA[k].Item1 - 0.1)) <= 1e-6);
        Log($"[LineTiming] 5 全部の行：始まりが −0.1 秒動いた字幕 {movedAll}／{capA.Count}・振り {(MoveSignature() == moves0 ? "同じ" : "違う（NG）")}");
        if (movedAll != capA.Count)
            Fail("全部の行が −0.1 動かない");
        if (MoveSignature() != moves0)
            Fail("全部の行で振りが動いた");
        await Shot("4_全部の行");

        var shifted = LineTiming.Read(_openSceneJson);
        // The gap is taken after the +0.5 and −0.1 shifts, between this line's shifted time and
        // the next line's.
        var gap = shifted[lineNo].Shifted - shifted[lineNo - 1].Shifted;
        // Presses needed to cross the gap less 0.5 s: if that difference is 1.2 s,
        // ceil(2.4) = 3, so two presses are accepted and the third should be refused; the 1e-9
        // turns an exact 1.0 into 3 presses instead of 2.
        var presses = (int)Math.Ceiling((gap - 0.5 + 1e-9) / 0.5);
        var sceneBeforeRefusal = File.ReadAllText(scenePath);
        // Labels count on from the first +0.5 press, so the first extra press is number 2.
        for (var i = 0; i < presses - 1; i++)
            await PressLineTimingAsync(EditPanelButton("edit_lt_p0_5"), $"＋0.5 秒（{i + 2} 回目）", false);
        await PressLineTimingAsync(EditPanelButton("edit_lt_p0_5"), "＋0.5 秒（次の行を越える）", true);
        await Shot("5_断った");
        // Only the accepted presses are undone, since the refused one left nothing to undo; the
        // raw scene must then equal the text from before this step.
        for (var i = 0; i < presses - 1; i++)
            await PressLineTimingAsync(EditUndoButton, "取り消し", false);
        Log($"[LineTiming] 7 断る形：次の行まで {gap:0.000} 秒・{presses} 回目で断った・取り消した後 {(File.ReadAllText(scenePath) == sceneBeforeRefusal ? "断る前と同じ" : "違う（NG）")}");
        if (File.ReadAllText(scenePath) != sceneBeforeRefusal)
            Fail("断る形の後の取り消しで戻らない");

        // Captured with the +0.5 and −0.1 still applied; reopening must keep exactly these.
        var capSaved = ReadLineTimingCaptions();
        // The back button is looked up in the edit panel's visual tree before the scene is
        // reopened.
        await PressLineTimingAsync(EditPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(IsBackButton), "戻る", false);
        if (!await OpenSceneAsync(scene))
            Fail("開き直せなかった: " + StatusLabel.Text);
        else
        {
            var kept = ReadLineTimingCaptions().All(kv => kv.Value == capSaved[kv.Key]);
            Log($"[LineTiming] 6 開き直した：問題 {_player?.Problems.Count ?? -1}・字幕のずらし {(kept ? "残っている" : "違う（NG）")}・振り {(MoveSignature() == moves0 ? "元と同じ" : "違う（NG）")}");
            if (!kept)
                Fail("開き直すとずらしが残っていない");
            if (MoveSignature() != moves0)
                Fail("開き直すと振りが違う");
        }

        // The final scene, lyrics and edit log are copied next to the screenshots, replacing any
        // earlier copies.
        foreach (var name in new[] { "scene.json", "song.lyrics.json", "edit_log.tsv" })
        {
            if (File.Exists(Path.Combine(dir, name)))
                File.Copy(Path.Combine(dir, name), Path.Combine(shotDir, name), true);
        }
        MakeShotsReadable();
        Log($"[LineTiming] 8 字幕の時刻の区画の字の欠け {clipped}");
        // Any clipped text adds exactly one failure, however many characters were clipped.
        if (clipped > 0)
            ng++;
        Log($"[LineTiming] NG {ng}・{watch.Elapsed.TotalSeconds:0.0} 秒・メモリ {ProcessMemory.Summary()}");

        // 編集の区画のボタン
        Button? EditPanelButton(string automationId) =>
            EditPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == automationId);

        static bool IsBackButton(Button b) => b.Text == Str.Common_Back;

        // 押して仕事の終わりを待つ。refused のときは断りの字が出ることを、ほかは出ないことを確かめる。
        async Task PressLineTimingAsync(Button? button, string label, bool refused)
        {
            if (button == null || !button.IsEnabled) { Fail($"押せない：{label}"); return; }
            string before = EditStatus.Text ?? "";
            _uiTask = Task.CompletedTask;
            ((IButtonController)button).SendClicked();
            await _uiTask;
            string after = EditStatus.Text ?? "";
            Log($"[LineTiming]   押した：{label}・{Snip(after)}");
            if (refused && after == before) Fail($"{label}：断らない");
        }

        // 字幕ごとの始まりと終わり（id から）
        Dictionary<string, (double, double)> ReadLineTimingCaptions() =>
            (_player?.Captions ?? []).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => (g.First().Start, g.First().End));

        List<NorroRia.Motion.ScenePlayer> LineTimingPlayers() =>
            (_player is { } p ? new[] { p } : []).Concat(_crowd.Select(x => x.Player)).ToList();

        // 人ごとの口パクの門の区間。区間の頭に [ を付ける。
        string MouthGateSignature() => string.Join("|", LineTimingPlayers().Select(p =>
            p.ActorId + ":" + string.Join(",", (p.LipGates ?? new Dictionary<string, IReadOnlyList<(double a, double b)>>())
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .SelectMany(kv => kv.Value.Select(g => string.Create(inv, $"[{kv.Key} {g.a:0.000}-{g.b:0.000}")))) ));

        // 人ごとの振りの区間。区間の頭に [ を付ける。
        string MoveSignature() => string.Join("|", LineTimingPlayers().Select(p =>
            p.ActorId + ":" + string.Join(",", p.Segments.Select(s => string.Create(inv, $"[{s.Track} {s.Motion} {s.Start:0.000}-{s.End:0.000}")))));

        static bool IsGateSpanMark(char c) => c == '[';
        static bool IsMoveSpanMark(char c) => c == '[';

        // 場面を値で比べるための形
        static string NormalizeJson(string text) => System.Text.Json.Nodes.JsonNode.Parse(text)?.ToJsonString() ?? "";

        // 一枚撮って、区画の字の欠けを数える
        async Task<int> LineTimingShotAsync(string to, string name)
        {
            await SaveShotAsync(to, name, "full_body", 0f);
            return Ui.ChromeCheck.LogClipped(this, name, "[LineTiming]");
        }
    }
}
