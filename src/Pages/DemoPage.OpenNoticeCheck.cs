/*
 * Runs a developer check that opens each sample scene in turn and grades the resulting status
 * text, tallying OK and NG results and logging each one. A handler on StatusLabel collects the
 * distinct status messages shown while a scene opens, so both the final notice and the messages
 * along the way are checked for count words and, in English mode, for Japanese characters. After
 * the checks, the page's visible Label and Button texts are scanned, and a screenshot is saved
 * under a five-second limit. Separate helpers log timing spans for a scene open and measure the
 * gaps between rendered frames.
 */
using System.Diagnostics;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.ComponentModel;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>各作品を開かせ、知らせを読んで数えの字・英語の混じりを点検し、開発用の欄の見え方を見る。</summary>
    private async Task OpenNoticeCheckAsync()
    {
        int ok = 0, ng = 0;
        var en = Str.IsEnglish;
        var state = "store";
        // A non-empty ATOI_OPEN_NOTICE_SCENES overrides the list, split on commas with blanks
        // dropped and items trimmed; otherwise the default list swaps in pres_sample_en in English
        // mode.
        var scenes = (Environment.GetEnvironmentVariable("ATOI_OPEN_NOTICE_SCENES") is { Length: > 0 } v ? v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : ["demo_narrated", "garment_test", "idol_quartet", en ? "pres_sample_en" : "pres_sample"]);
        Directory.CreateDirectory(OpenNoticeShotDir);
        OnLog($"===== 開始：言葉 {(en ? "en" : "ja")}・状態 {state}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString}・作品 {string.Join(",", scenes)} =====");
        // 途中に出た知らせ。
        List<string> seen = [];
        // The handler is attached once before the loop and removed in finally, so it never
        // outlives the check.
        StatusLabel.PropertyChanged += OnSeen;
        // Keeps only non-empty texts without the placeholder phrase, and drops a text equal to the
        // last one kept, so repeats in a row count once.
        void OnSeen(object? s, PropertyChangedEventArgs e) { if (e.PropertyName == "Text" && StatusLabel.Text is { Length: > 0 } t && !t.Contains("まだ開いていません", StringComparison.Ordinal) && (seen.Count == 0 || seen[^1] != t)) seen.Add(t); }
        void NG(bool pass, string label)
        {
            if (pass) ok++; else ng++;
            OnLog((pass ? "OK " : "NG ") + label);
        }
        // Any exception ends the whole loop and counts as a single NG.
        try
        {
            foreach (var id in scenes)
            {
                // Clearing per scene keeps the mid-open messages scoped to the current scene.
                seen.Clear();
                var sw = Stopwatch.StartNew();
                var opened = await OpenSceneAsync(id);
                var (status, output, debug) = OpenNoticeForCheck;
                OnLog($"{id}：開いた {opened}（{sw.Elapsed.TotalSeconds:0.0} 秒）・知らせ「{status}」");
                // A scene that fails to open scores one NG and skips every other check and its
                // screenshot.
                if (!opened) { NG(false, $"{id}：開けない「{status}」"); continue; }
                // 数えの字が混じっていないか。
                var counts = CountWords.Where(w => status.Contains(w, StringComparison.OrdinalIgnoreCase)).ToList();
                NG(counts.Count == 0, $"{id}：知らせに数えが無い" + (counts.Count > 0 ? $"（{string.Join("・", counts)}）" : ""));
                // The scene id is removed first so the id itself is never judged.
                if (en) NG(!HasCjk(status.Replace(id, "")), $"{id}：英語の知らせに日本語が無い");
                NG(status.Length <= 40, $"{id}：知らせは短い（{status.Length} 字）");
                // Stays empty in Japanese mode, so no line is marked as mixed.
                var midCjk = en ? seen.Where(t => HasCjk(t.Replace(id, ""))).Distinct().ToList() : [];
                OnLog($"{id}：途中の知らせ {seen.Count} 回{(en ? $"・日本語の混じり {midCjk.Count}" : "")}");
                foreach (var t in seen) OnLog("  途中「" + Cut(t, 160) + "」" + (midCjk.Contains(t) ? " ← 混じり" : ""));
                if (en) NG(midCjk.Count == 0, $"{id}：開く途中の知らせにも日本語が無い（{midCjk.Count} 回）");
                switch (state)
                {
                    // Passes only when debug is true and output contains both ".ani" and the scene
                    // id, ignoring case.
                    case "dev": NG(debug && output?.Contains(".ani", StringComparison.OrdinalIgnoreCase) == true && output.Contains(id, StringComparison.OrdinalIgnoreCase), $"{id}：開発用の欄に数えが見える「{Cut(output ?? "(無い)", 120)}」"); break;
                    case "look": NG(!debug, $"{id}：リリースの見た目では開発用の欄が隠れている（{(output == null ? "無い" : "隠れている")}）"); break;
                    default: NG(output == null, $"{id}：ストアの版に開発用の欄が無い"); break;
                }
                // Scans what is on screen after opening, not just the status label.
                if (en) { var vis = VisibleTextsForOpenNotice().Where(t => HasCjk(t.Replace(id, ""))).Distinct().ToList(); NG(vis.Count == 0, $"{id}：作品の頁の見えている字に日本語が無い（{vis.Count} 個）{(vis.Count > 0 ? "：" + string.Join("｜", vis.Select(t => Cut(t, 60))) : "")}"); }
                await Task.Delay(512);
                await SaveOpenNoticeShotAsync($"{(en ? "en" : "ja")}_{state}_{id}");
            }
        }
        catch (Exception x) { NG(false, "例外 " + x.GetType().Name + ": " + x.Message); }
        finally { StatusLabel.PropertyChanged -= OnSeen; }
        OnLog($"まとめ：言葉 {(en ? "en" : "ja")}・状態 {state}・OK {ok}・NG {ng}");
        OnLog("===== 終わり =====");
    }

    /// <summary>
    /// Flattens newlines to ⏎ before trimming: a 200-character text with n = 160 keeps 160
    /// characters plus "…".
    /// </summary>
    private static string Cut(string s, int n) { s = s.Replace('\n', '⏎'); return s.Length <= n ? s : s[..n] + "…"; }

    /// <summary>見えている字の欄（Label と Button）を集める。</summary>
    private List<string> VisibleTextsForOpenNotice()
    {
        // Elements other than Label and Button map to null and are filtered out with blank texts.
        return this.GetVisualTreeDescendants().OfType<VisualElement>()
            .Where(v => ChromeCheck.ChainVisible(v) && !SkipForOpenNotice(v))
            .Select(v => v is Label l ? l.Text : v is Button b ? b.Text : null)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t!).ToList();
    }

    /// <summary>
    /// 「宛先'やること'名'値…」の言付けを受ける。screenshot は見えている作品の頁を OpenNoticeShotDir の
    /// 「name の値.png」に撮る。dispatch なら画面の糸へ回して、待たずに戻る。
    /// </summary>
    private void HandleShotMessage(string message, bool dispatch = false)
    {
        var f = message.Split('\'');
        var args = new Dictionary<string, string>();
        for (int i = 2; i + 1 < f.Length; i += 2) args[f[i]] = f[i + 1];
        if (f.Length < 2 || f[1] != "screenshot" || !args.TryGetValue("name", out var name))
        {
            OnLog("言付けが読めない：" + message);
            return;
        }
        async Task Shot()
        {
            var wv = this.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.WebView>().FirstOrDefault(x => x.Width > 0 && ChromeCheck.ChainVisible(x));
            if (wv == null) return;
            Directory.CreateDirectory(OpenNoticeShotDir);
            await SaveViewShotAsync(wv, Path.Combine(OpenNoticeShotDir, name + ".png"));
        }
        if (dispatch) Dispatcher.Dispatch(() => _ = Shot());
        else _ = Shot();
    }

    private async Task SaveOpenNoticeShotAsync(string name)
    {
        var save = Task.Run(delegate
        {
            try
            {
                var wv = this.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.WebView>().FirstOrDefault(x => x.Width > 0 && ChromeCheck.ChainVisible(x));
                if (wv == null)
                {
                    OnLog(name + "：画は無い（作品の頁が出ていない）");
                }
                else
                {
                    HandleShotMessage("DemoOpenNotice'screenshot'name'screenshot-" + name, dispatch: true);
                    Thread.Sleep(ShotWaitMs);
                    var path = Path.Combine(OpenNoticeShotDir, "screenshot-" + name + ".png");
                    // Success is judged only by the PNG existing after ShotWaitMs.
                    if (File.Exists(path))
                    {
                        OnLog(name + " → " + path);
                    }
                    else
                    {
                        OnLog(name + "：画が取れない（無い）");
                    }
                }
            }
            catch (Exception x)
            {
                OnLog(name + "：画が取れない " + x.Message);
            }
        });
        // On timeout the method returns, but the save task is not cancelled and may still log
        // afterwards.
        if (await Task.WhenAny(save, Task.Delay(5000)) != save)
        {
            OnLog(name + "：画が 5 秒で撮れない（飛ばす）");
        }
    }

    /// <summary>
    /// Logs every span indented by depth, then, for install-all and wire spans, sums their child
    /// spans by label. With totalMs 2000 and depth-0 spans summing to 1500, it prints 75.0% with
    /// 500 ms outside them.
    /// </summary>
    private void LogOpenSpans(string sceneId, double totalMs, IReadOnlyList<OpSpans.Span> spans)
    {
        var top = spans.Where(s => s.Depth == 0).ToList();
        var topTotal = top.Sum(s => s.Ms);
        Log($"[OpenSpans] 場面「{sceneId}」を開く {totalMs:0}ms：段（深さ 0）{top.Count} つの合計 {topTotal:0}ms（{100.0 * topTotal / totalMs:0.0}%）・段の外 {totalMs - topTotal:0}ms");
        // Spans on a thread other than the first span's are tagged as background.
        var host = spans.Count > 0 ? spans[0].Thread : -1;
        foreach (var s in spans) Log($"[OpenSpans]   {s.StartMs,7:0} +{s.Ms,6:0}ms {new string('\u3000', s.Depth)}{s.Label}{(s.Thread != host ? "（裏）" : "")}");
        var leaves = spans.Where(s => s.Label is "install-all" or "wire").ToList();
        if (leaves.Count == 0) return;
        // 子の段の名ごとに、親の段ごとの合計。
        var by = new List<(string label, Dictionary<string, double> ms)>();
        foreach (var s in leaves)
        {
            foreach (var c in spans.Where(x => x.Parent == s.Id))
            {
                var row = by.FirstOrDefault(x => x.label == c.Label);
                // A missing row comes back as a default tuple with a null label; the dictionary is
                // shared by reference, so updating the copy updates the stored row.
                if (row.label == null) { row = (c.Label, new()); by.Add(row); }
                row.ms[s.Label] = row.ms.GetValueOrDefault(s.Label) + c.Ms;
            }
        }
        Log("[OpenSpans] 人ごとの段（ms）：" + string.Join("・", leaves.Select(l => $"{l.Label} {l.Ms:0}")));
        // Each row prints one value per parent span, with 0 where that parent had no such child.
        foreach (var (lbl, ms) in by) Log($"[OpenSpans]   {lbl}：" + string.Join("・", leaves.Select(l => $"{l.Label} {ms.GetValueOrDefault(l.Label):0}")));
    }

    /// <summary>描画の 1 こまごとに前のこまからの間を数える（100ms を超える間は OpSpans.On の間だけ残す）。</summary>
    private void OpsFrameTick(long now)
    {
        // The first tick only records a timestamp.
        if (_opsLastFrameTs != 0)
        {
            // At 10,000,000 ticks per second, a difference of 1,500,000 ticks gives 150 ms.
            var gap = (now - _opsLastFrameTs) * 1000.0 / Stopwatch.Frequency;
            _opsMaxGapMs = Math.Max(_opsMaxGapMs, gap);
            // The maximum gap is always tracked, but gaps over 100 ms are kept only while
            // OpSpans.On.
            if (gap > 100 && OpSpans.On) _opsGaps.Add((OpSpans.NowMs, gap));
        }
        _opsLastFrameTs = now;
        _opsFrames++;
    }
}
