/*
 * Runs a developer self-check over every requested pair of body type and scene template. For each
 * pair it builds a scene from the template, opens it in the player, and logs timing, alignment
 * breaks, captions, camera cuts, composition, motion sync and hand framing. EnvOr switches
 * choose the templates, the bodies, field and narration overrides, and whether stills, a repeated
 * still-capture loop or a test export run. Each pair adds a line to an in-memory summary and a
 * tab-separated row to summary.tsv, and each NG raises a shared fail count. Created scenes are
 * recorded so the finally block removes them even if a step throws or the loop returns early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using Color = Microsoft.Maui.Graphics.Color;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// ひな形を順に開いて、長さ・区切り・字幕・カメラの割り当て・構図・動きを
    /// 記録し、まとめを summary.tsv に足す。合図しだいで静止画と書き出しも
    /// 出す。確かめで作った場面は片付ける（抜けても）。
    /// </summary>
    private async Task RunTemplateCheckAsync()
    {
        Log("[Template] ===== ひな形の確認 開始 =====");
        // Invariant culture keeps decimal points in logged break times, captions and TSV values
        // the same on every device locale.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var catalog = await SceneTemplate.LoadIndexAsync();
        Log($"[Template] 一覧 v{catalog.Version}：" +
            string.Join("・", catalog.Templates.Select(t =>
                $"{t.Id}（{t.Name} v{t.Version}・目安 {t.LengthSeconds:0} 秒・空欄 " +
                $"{string.Join("/", t.Fields.Select(f => f.Label))}）")));
        // Any value other than the literal all is split on commas, and unknown ids are counted as
        // failures later in the loop. A key repeated in ATOI_TEMPLATE_FIELDS makes the
        // ToDictionary below throw before any scene is made.
        var templateEnv = EnvOr("ATOI_TEMPLATE", "all");
        var tids = templateEnv == "all"
            ? catalog.Templates.Select(t => t.Id).ToList()
            : templateEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // "id1=値;id2=値" の形の値で、ひな形の空欄を上書きする。
        var overrideFields = EnvOr("ATOI_TEMPLATE_FIELDS", "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0].Trim(), kv => kv[1], StringComparer.Ordinal);
        // 台本の録音に差し替える。
        var overrideWav = EnvOr("ATOI_TEMPLATE_WAV", "");
        // Only the exact string 1 turns these switches on; any other value, true included, leaves
        // them off.
        var stillBackground = EnvOr("ATOI_TEMPLATE_SHOTS", "0") == "1";
        var exportTest = EnvOr("ATOI_TEMPLATE_EXPORT", "0") == "1";
        // The folder is fixed under the temp path and reused across runs, so summary.tsv keeps
        // growing.
        var shotDir = Path.Combine(Path.GetTempPath(), "atoi_demo_template");
        var summary = new List<string>();
        var fails = 0;
        // 体型だけひな形の外から渡せるようにしておく。未指定なら 1 体型で回す。
        var bodies = EnvOr("ATOI_TEMPLATE_BODIES", "");
        // With ATOI_TEMPLATE_BODIES unset, the array holds a single null, so each template runs
        // once with no body override. The value all expands to every BodyMeshLoader pattern;
        // otherwise it is a comma list, so "a, b" gives two passes per template.
        string[] bodyIds = bodies.Length > 0 ? (bodies == "all"
            ? BodyMeshLoader.Patterns.Select(p => p.BodyId)
            : bodies.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToArray() : [null];
        Directory.CreateDirectory(shotDir);
        var summaryPath = Path.Combine(shotDir, "summary.tsv");
        // The header is written only for a new file, so later runs append under the same twelve
        // columns that the row at the end of the loop fills.
        if (!File.Exists(summaryPath))
            await File.WriteAllTextAsync(summaryPath, "時刻\t体型\tひな形\t長さ秒\t構図\t字幕NG\t動き\t動きNG\t動きNGの中身\t手が枠の外\t開く秒\t書き出し\n");
        LogTemplateMemory("始める前");
        // Holds the ids of scenes this run created, so cleanup touches nothing else.
        var made = new List<string>();
        try
        {
        // Body is the outer loop and template the inner one, and each failed step uses continue so
        // the remaining pairs still run.
        foreach (var body in bodyIds)
        foreach (var tid in tids)
        {
            _overrideBody = body;
            var info = catalog.Templates.FirstOrDefault(t => t.Id == tid);
            if (info is null) { Log($"[Template] NG ひな形「{tid}」が一覧に無い"); fails++; continue; }
            // With no body the folder sits directly under shotDir, and it is emptied first so
            // stills from earlier runs don't mix in.
            var dir = body is null ? Path.Combine(shotDir, tid) : Path.Combine(shotDir, body, tid);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            Log($"[Template] ----- {tid}（{info.Name}）{(body is null ? "" : $"・体型 {body}")} -----");
            var sw = Stopwatch.StartNew();
            // The keys of the template's defaults decide which overrides apply; the second element
            // of the tuple is not used.
            var (defaults, _) = SceneTemplate.Defaults(await SceneTemplate.LoadTemplateJsonAsync(tid));
            // Overrides whose keys this template lacks are dropped, so a single
            // ATOI_TEMPLATE_FIELDS value can serve all templates.
            var fields = overrideFields.Where(kv => defaults.ContainsKey(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            var problems = new List<string>();
            // The bool argument is true only when no replacement narration is given, and problems
            // gathers the reasons that are logged when no scene comes back.
            var scene = await SceneTemplate.CreateSceneAsync(tid, fields, null,
                overrideWav.Length == 0, DateTime.Now, problems);
            if (scene is null) { Log($"[Template] NG 場面を作れない：{string.Join("／", problems)}"); fails++; continue; }
            made.Add(scene);
            // The copy overwrites narration.wav in the new scene's folder before the scene is
            // opened.
            if (overrideWav.Length > 0)
                File.Copy(overrideWav, Path.Combine(SceneTemplate.SceneDir(scene), "narration.wav"), true);
            // Empty defaults are shown as a placeholder holding their key, so the log shows which
            // fields had no text.
            Log($"[Template] 場面 {scene} を作った {sw.ElapsedMilliseconds}ms（空欄 " +
                string.Join("・", defaults.Select(kv => kv.Value is { Length: > 0 } v ? v : $"（{kv.Key}　ここに書く）")) +
                $"・録音 {(overrideWav.Length > 0 ? overrideWav : "同梱の試験の録音")}）");
            // 開くまでの時間を測る。
            sw.Restart();
            // A scene that fails to open gets a summary line but no TSV row.
            if (!await OpenSceneAsync(scene))
            { Log($"[Template] NG 場面を開けなかった：{StatusLabel.Text}"); fails++; summary.Add($"{tid}：開けない"); continue; }
            var p = _player;
            LogTemplateMemory($"{tid} を開いた後");
            // 静止画だけの切り分け枚数（ATOI_TEMPLATE_STILL_REPEAT、0 なら素通り）
            if (int.TryParse(EnvOr("ATOI_TEMPLATE_STILL_REPEAT", "0"), out var stillRepeat) && stillRepeat > 0)
            {
                // 既定は 9:16。構図は ATOI_TEMPLATE_STILL_SIZES で並べられる。
                var sizes = EnvOr("ATOI_TEMPLATE_STILL_SIZES", "9:16").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => VideoExportPlan.SizeOf(VideoExportPlan.ParseAspect(a), ExportQuality.Standard1080))
                    .ToArray();
                var stillPath = Path.Combine(dir, "repeat.png");
                for (var i = 1; i <= stillRepeat; i++)
                {
                    // Sizes are cycled by index, so with ATOI_TEMPLATE_STILL_SIZES set to 9:16,1:1
                    // and four repeats the shots go 9:16, 1:1, 9:16, 1:1.
                    var (sw2, sh2) = sizes[(i - 1) % sizes.Length];
                    // The mode is read on every pass, and any unrecognised value, including the
                    // default still, falls through to ExportStillForCheckAsync at 5 seconds.
                    var mode = EnvOr("ATOI_TEMPLATE_STILL_MODE", "still");
                    if (mode == "png")
                        // バッファを経ず GPU → PNG
                        await Task.Run(() => PlayerHooks.SaveSceneProbePng(stillPath, sw2, sh2));
                    else if (mode == "begin")
                        // 撮る支度だけして閉じる
                        { if (RbfxBridge.CaptureBegin(sw2, sh2, 0f, 0f, 0f, 1f, 0) == 0) RbfxBridge.CaptureEnd(); }
                    else if (mode == "capture")
                    {
                        // Each pass here does a full begin, a frame at 5 seconds, one 1/30 s tick,
                        // an RGBA read and an end. The buffer is width times height times 4 bytes,
                        // so a 100 by 200 size allocates 80,000 bytes.
                        var grab = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
                        // The page's frame loop is paused around the capture and resumed in
                        // finally, even when a step throws.
                        PauseFrameLoop();
                        try
                        {
                            // The inner steps run only when CaptureBegin returns 0, and the aspect
                            // is cleared again only on that path.
                            if (RbfxBridge.CaptureBegin(sw2, sh2, 0f, 0f, 0f, 1f, 0) == 0)
                            {
                                grab.SetFrameAspect((float)sw2 / sh2);
                                grab.Apply(5);
                                grab.Tick(1.0 / 30);
                                RbfxBridge.CaptureReadRgba(new byte[sw2 * sh2 * 4], out _, out _);
                                RbfxBridge.CaptureEnd();
                                grab.SetFrameAspect(null);
                            }
                        }
                        finally { ResumeFrameLoop(); }
                    }
                    else if (mode == "render")
                    {
                        // 描くだけで読み戻さない
                        var grab = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
                        PauseFrameLoop();
                        try
                        {
                            // Same steps as capture but with no read, so drawing can be timed
                            // apart from read-back.
                            if (RbfxBridge.CaptureBegin(sw2, sh2, 0f, 0f, 0f, 1f, 0) == 0)
                            {
                                grab.SetFrameAspect((float)sw2 / sh2);
                                grab.Apply(5);
                                grab.Tick(1.0 / 30);
                                RbfxBridge.CaptureEnd();
                                grab.SetFrameAspect(null);
                            }
                        }
                        finally { ResumeFrameLoop(); }
                    }
                    else if (mode == "readback")
                    {
                        // 撮る支度は初回だけ行い、最後の一枚で閉じる
                        var grab = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
                        PauseFrameLoop();
                        try
                        {
                            // The capture stays open across passes: only the first pass begins it
                            // and only the last ends it. With stillRepeat 1, both happen in the
                            // same pass.
                            if (i == 1 && RbfxBridge.CaptureBegin(sw2, sh2, 0f, 0f, 0f, 1f, 0) == 0)
                                grab.SetFrameAspect((float)sw2 / sh2);
                            grab.Apply(5);
                            grab.Tick(1.0 / 30);
                            var (rw, rh) = sizes[0];
                            RbfxBridge.CaptureReadRgba(new byte[rw * rh * 4], out _, out _);
                            if (i == stillRepeat) { RbfxBridge.CaptureEnd(); grab.SetFrameAspect(null); }
                        }
                        finally { ResumeFrameLoop(); }
                    }
                    else
                        await ExportStillForCheckAsync(stillPath, sw2, sh2, 5, null);
                    // An unparsable or non-positive gap skips the delay.
                    if (int.TryParse(EnvOr("ATOI_TEMPLATE_STILL_GAP_MS", "0"), out var stillGapMs) && stillGapMs > 0)
                        await Task.Delay(stillGapMs); // 出し方の切り分け：合間に端末を休める
                    // Memory is logged after stills 20, 40, 60 and so on.
                    if (i % 20 == 0) LogTemplateMemory($"静止画 {i} 枚の後");
                }
                await Task.Delay(3000); // 静止画を出し終えた直後の刻みを観察
                LogTemplateMemory("静止画の後に刻みを 3 秒流した後");
                // Returning here still runs the finally cleanup, but it skips the summary lines
                // and the fail total.
                if (EnvOr("ATOI_TEMPLATE_STILL_ONLY", "0") == "1")
                { Log("[Template] ===== ひな形の確認 終わり：静止画の切り分けだけ（ATOI_TEMPLATE_STILL_ONLY=1）====="); return; }
            }
            // The stopwatch has run since just before OpenSceneAsync, so when the repeat loop ran,
            // this time also covers it and its 3-second wait.
            var openMs = sw.Elapsed.TotalSeconds;
            // The body is read from _bodyIndex, so the log shows the body that actually opened.
            Log($"[Template] 開いた {sw.Elapsed.TotalSeconds:0.0}秒・体型 {BodyMeshLoader.Patterns[_bodyIndex].BodyId}・長さ {p.LengthSeconds:0.00}秒（目安 {info.LengthSeconds:0} 秒）");
            foreach (var (name, a) in _lastAlignments)
            {
                Log($"[Template] 区切り（録音の中の秒）：{string.Join(" ", a.Starts.Select(s => s.ToString("0.00", culture)))}・end {a.End.ToString("0.00", culture)}{(a.ByRatio ? "（文字数の比で割った）" : "")}{(a.Notes.Count > 0 ? "／注 " + string.Join("／", a.Notes) : "")}");
            }
            foreach (var c in p.Captions)
                Log(string.Format(culture, "[Template]   {0,-7} {1,-16} {2,6:0.00}〜{3,6:0.00}秒 「{4}」",
                    c.Kind, c.Id, c.Start, c.End, c.Text));
            foreach (var cut in p.Source.Camera.OrderBy(c => c.At))
                Log(string.Format(culture, "[Template]   カメラ {0,6:0.00}秒 {1}", cut.At, CutName(cut)));
            // Composition is checked at 16:9, square, and 0.5625, which is 9 divided by 16.
            var comp = CheckComposition(new[] { 16f / 9f, 1f, 0.5625f }, true);
            // The pose evaluated at time 0 is applied before the sync and hand checks read it.
            _animator.Apply(p.Evaluate(_clock, 0));
            _scene.ApplyBodyPoseNow(); // 開いた直後の姿勢で読む。
            var sync = MotionSyncCheck(p);
            // Only results whose Ok is false count as motion NG.
            var syncNg = sync.Count(r => !r.Ok);
            var hand = HandFrameCheck(p, new[] { "9:16", "1:1", "16:9" });
            var captionNg = await CaptionChecksAsync(scene, stillBackground,
                Path.Combine(dir, "字幕"));
            if (stillBackground)
            {
                // The bow moment follows the narration/end marker, or length minus 3 when the
                // marker is missing. A 20-second scene with no marker gives 17, so the bow still
                // is at 18.4 s and the end still at 19.6 s.
                var grade = p.Source.Markers.TryGetValue("narration/end", out var topicEnd)
                    ? topicEnd : p.LengthSeconds - 3;
                var moments = new (string Name, double At)[]
                {
                    ("0_全身", 0), ("1_寄る途中", 1), ("2_顔", 2),
                    ("3_お辞儀", grade + 1.4), ("4_終わり", p.LengthSeconds - 0.4)
                };
                // One caption overlay is built per aspect and reused for all five moments. The
                // colon becomes x in file names, as in 9x16_2_顔_2.0s.png.
                foreach (var aspect in new[] { "9:16", "1:1", "16:9" })
                {
                    var (width, height) = VideoExportPlan.SizeOf(
                        VideoExportPlan.ParseAspect(aspect), ExportQuality.Standard1080);
                    // 書き出しと同じく字幕を重ねる。
                    var overlay = await BuildCaptionOverlayAsync(width, height);
                    foreach (var (nameOfMoment, at) in moments)
                    {
                        var path = Path.Combine(dir, $"{aspect.Replace(':', 'x')}_{nameOfMoment}_{at:0.0}s.png");
                        if (!await ExportStillForCheckAsync(path, width, height, at, overlay))
                        { Log($"[Template] NG 静止画 {path}"); fails++; }
                    }
                }
            }
            string exportLog = "なし";
            if (exportTest)
            {
                // Export settings are forced to fixed values, with aspect from ATOI_EXPORT_ASPECT,
                // so every template is exported the same way.
                _exportAspect = VideoExportPlan.ParseAspect(EnvOr("ATOI_EXPORT_ASPECT", "9:16"));
                _exportQuality = ExportQuality.Standard1080;
                _exportLengthOverride = null;
                _exportWatermark = true;
                _exportAudio = true;
                _exportGreen = false;
                UpdateExportButtons();
                sw.Restart();
                // A null outcome means the export never started; it is logged as such and counted
                // as a failure below.
                var outcome = await StartExportAsync();
                Log($"[Template] 書き出し {outcome?.Kind.ToString() ?? "始めなかった"}（{sw.Elapsed.TotalSeconds:0.0}秒）：{ExportStatusLabel.Text.Replace('\n', '／')}");
                // The copied file is named after the template and aspect because _lastExportPath
                // is reused by the next export.
                if (outcome?.Ok == true && _lastExportPath is { } exported && File.Exists(exported))
                {
                    // パスは次の書き出しでも変わらないので、このひな形のぶんを移しておく
                    var kept = Path.Combine(dir, $"{tid}_{EnvOr("ATOI_EXPORT_ASPECT", "9:16").Replace(':', 'x')}_1080p.mp4");
                    File.Copy(exported, kept, true);
                    // The size uses decimal megabytes, so 12,345,678 bytes shows as 12.3MB, and
                    // the seconds cover only the export because the stopwatch was restarted just
                    // before it.
                    exportLog = $"{new FileInfo(kept).Length / 1_000_000.0:0.0}MB・{sw.Elapsed.TotalSeconds:0.0}秒";
                }
                else { fails++; exportLog = "NG"; }
            }
            // Composition problems, caption NG and motion NG add to the fail count; hand framing
            // goes into the TSV only.
            fails += comp.Problems.Count + captionNg + syncNg;
            LogTemplateMemory($"{tid} の終わり");
            var bodyName = BodyMeshLoader.Patterns[_bodyIndex].BodyId;
            summary.Add(
                $"{bodyName} × {tid}：長さ {p.LengthSeconds:0.00}秒・構図 {comp.Problems.Count} 件・字幕 NG {captionNg} 件・" +
                $"動き {sync.Count} 件中 NG {syncNg} 件・書き出し {exportLog}");
            // The row matches the header's columns in order, with failed motion results joined by
            // " | " and the hand results by spaces.
            await File.AppendAllTextAsync(summaryPath, string.Join('\t',
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), bodyName, tid,
                p.LengthSeconds.ToString("0.00", culture),
                comp.Problems.Count, captionNg, sync.Count, syncNg,
                string.Join(" | ", sync.Where(r => !r.Ok).Select(r => $"{r.Track}/{r.Motion}@{r.Marker}: {r.Why}")),
                string.Join(" ", hand.Select(x => $"{x.Label}:{x.Bad}/{x.Total}({x.Rate:0.0}%{x.Note})")),
                openMs.ToString("0.0", culture), exportLog) + "\n");
        }
        }
        finally
        {
            // 片付け（抜けても）。
            _overrideBody = null;
            // Only scenes listed in made are removed, under the Template label.
            RemoveTemplateCheckScenes("Template", made);
        }
        // The summary is logged after cleanup, followed by the image folder and the total NG
        // count.
        foreach (var line in summary) Log($"[Template] まとめ {line}");
        Log($"[Template] 画 → {shotDir}");
        Log($"[Template] ===== ひな形の確認 終わり：NG {fails} 件 =====");
    }
}
