/*
 * Builds the result card for an imported script and runs two checks driven by environment
 * variables. ShowScriptResultAsync turns a ScriptBuild into a bottom popup and returns whether
 * Create was pressed. While the popup is open, _scriptPopup and _scriptPopupCreate point at it and
 * its button. ScriptImportCheckAsync copies the script, PDF and videos into a scratch folder,
 * imports them, then logs timing, memory and the written scene files. SeparateCheckAsync loads the
 * separation model once, then on a worker thread separates the song a set number of times, writing
 * vocals WAVs and a JSON report of per-chunk timings, memory stages and estimated array sizes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.ML.OnnxRuntime;
namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>台本の結果カード。作るを押したら true、キャンセルなら false を返す。
    /// auto なら出たあと自動で押す。</summary>
    private async Task<bool> ShowScriptResultAsync(ScriptBuild b, bool auto)
    {
        // Set only by the Create button or by the auto path, so cancel, Close and tapping outside
        // the card all leave it false.
        var created = false;
        Popup? popup = null;
        VerticalStackLayout? body = null;
        var all = new System.Text.StringBuilder();
        // Each row becomes a label in body and is also added to `all`, so the whole card text can
        // be logged in one entry; body is assigned inside the popup initializer below, before Row
        // is first called.
        void Row(string text, bool strong = false, bool problem = false)
        {
            var label = new Label
            {
                FontSize = 13,
                FontAttributes = strong ? FontAttributes.Bold : FontAttributes.None,
                TextColor = problem ? Theme.Accent : Theme.Muted
            };
            body!.Children.Add(label);
            StageEnglish.Attach(label, text);
            all.AppendLine(text);
        }

        // Grid row 0 takes the remaining height for the scrolling text rows, and row 1 sizes to
        // the button row that is added after the text rows.
        popup = new Popup
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            Padding = 8,
            Content = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
                RowSpacing = 6,
                Children =
                {
                    new ScrollView { Content = (body = new VerticalStackLayout { Spacing = 4 }) }
                }
            }
        };
        Row(Str.Script_ResultTitle(b.Title), strong: true);
        // Row has just appended the title label, so the last child is the title and the help tip
        // attaches to it.
        HelpTip.Attach((View)body!.Children[^1], "PresScript", 44);
        // Create is offered only when a scene was built; this flag also switches the second button
        // between Cancel and Close.
        var ok = b.Result?.Scene != null;
        // When both are set, Failure is shown instead of the answer's error.
        if (b.Answer.Error != null || b.Failure != null)
        {
            Row(Str.Script_LoadFailed(b.Failure ?? b.Answer.Error), problem: true);
        }
        else if (b.Result != null)
        {
            if (b.Answer.How != null) Row(Str.Script_Extracted);
            var scene = b.Result.Scene;
            if (scene != null)
            {
                // Summary returns seven values, and only shapes, frames, uncertain and captions go
                // on the card.
                var (shapes, frames, _, uncertain, captions, _, _) = PresScript.Summary(scene);
                // "?" is shown when the page count is unknown.
                var pagesText = b.Pages?.ToString() ?? "?";
                Row(Str.Script_Summary(shapes, frames, pagesText,
                    captions, uncertain));
            }
            if (b.Result.Problems.Count > 0)
            {
                Row(Str.Script_ProblemsHead(b.Result.Problems.Count), strong: true, problem: true);
                // The language notice appears once: under the problems if there are any, otherwise
                // under the notes.
                Row(Str.Script_DetailsInJapanese);
                foreach (var p in b.Result.Problems) Row("・" + p, problem: true);
            }
            if (b.Result.Notes.Count > 0)
            {
                Row(Str.Script_NotesHead(b.Result.Notes.Count), strong: true);
                if (b.Result.Problems.Count == 0) Row(Str.Script_DetailsInJapanese);
                foreach (var n in b.Result.Notes) Row("・" + n);
            }
            else if (ok) Row(Str.Script_NoNotes);
        }
        // 押し方の行はボタンにした（一行に連ねない）。
        var row = new HorizontalStackLayout { Spacing = 8 };
        Button? create = null;
        if (ok)
        {
            create = new Button
            {
                Text = Str.Script_Create, FontSize = 13, Padding = new Thickness(8, 4),
                AutomationId = "script_create", BackgroundColor = Theme.Accent,
                TextColor = Theme.OnAccent
            };
            // created is set before the close starts, so it is already true when the awaited show
            // task finishes.
            create.Clicked += (_, _) => { created = true; _ = PopupClose.SafeAsync(popup); };
            row.Children.Add(create);
        }
        var close = new Button
        {
            Text = ok ? Str.Common_Cancel : Str.Common_Close,
            FontSize = 12, Padding = new Thickness(6, 4), AutomationId = "script_close"
        };
        // Closing leaves created false.
        close.Clicked += (_, _) => _ = PopupClose.SafeAsync(popup);
        row.Children.Add(close);
        ((Grid)popup.Content).Add(row, 0, 1);
        FitPopupToOpArea(popup);

        // Cleared again after the popup has closed, so they are non-null only while the card can
        // be on screen.
        _scriptPopup = popup; _scriptPopupCreate = create;
        Log("[ScriptUI] 結果の Popup：作れる " + ok + "・字 " + all.Length + "\n" + all.ToString().TrimEnd());
        // Not awaited yet, so the auto branch can wait for the card and press it while it is
        // showing.
        var shown = this.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
        {
            PageOverlayColor = Colors.Transparent,
            CanBeDismissedByTappingOutsideOfPopup = true,
            Shadow = null
        });
        // Waits at most 100 × 50 ms = 5 s for the popup to get a Parent, then proceeds either way
        // and logs whether it appeared.
        if (auto)
        {
            // 出てから少し置く（画面で見られる）。出ているかを Popup 自身に聞く
            for (var attempt = 0; attempt < 100 && popup.Parent == null; attempt++)
                await Task.Delay(50);
            // ATOI_SCRIPT_HOLD_MS sets the pause; a missing or unparsable value gives 1200 ms.
            await Task.Delay(int.TryParse(ScriptEnv("ATOI_SCRIPT_HOLD_MS", "1200"), out var hold) ? hold : 1200);
            Log("[ScriptUI] 自動確認：Popup は出ていた " + (popup.Parent != null) +
                "・" + (ok ? "作って開く" : "閉じる") + "を押す");
            // The automatic press picks Create only when a scene exists, so it returns true
            // exactly when ok is true.
            created = ok;
            await PopupClose.SafeAsync(popup);
        }
        // Completes when the popup closes by any route, so the fields below are reset after every
        // close.
        await shown;
        _scriptPopup = null; _scriptPopupCreate = null;
        return created;
    }

    /// <summary>台本 txt とスライド PDF から場面を作る確認。
    /// 入力は environment の ATOI_SCRIPT_* で渡す。</summary>
    private async Task ScriptImportCheckAsync()
    {
        Log("[ScriptImport] ===== 台本とスライドから場面 開始 =====");
        try
        {
            var scriptPath = ResolveInputPath(ScriptEnv("ATOI_SCRIPT_FILE", ""));
            var pdfPath = ResolveInputPath(ScriptEnv("ATOI_SCRIPT_PDF", ""));
            // The asset id defaults to pres_script_import and also locates the scene folder listed
            // at the end.
            var assetId = ScriptEnv("ATOI_SCRIPT_ID", "pres_script_import");
            // 動画の差し込みは「動画の名 = ファイル名」の並び。
            var videoSources = ScriptEnv("ATOI_SCRIPT_VIDEOS", "")
                .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('=', 2))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x[0], x => ResolveInputPath(x[1]), StringComparer.Ordinal);
            // The video list is parsed by this point: entries split on ';', each split at its
            // first '=', entries with no '=' dropped, and a repeated name makes ToDictionary throw
            // into the catch below. A missing script or PDF returns before any scratch folder
            // exists.
            if (!File.Exists(scriptPath) || !File.Exists(pdfPath))
            {
                Log("[ScriptImport] NG ファイルが無い：台本 " + scriptPath + "・PDF " + pdfPath);
                return;
            }
            // Wiping and recreating the scratch folder is needed because File.Copy without
            // overwrite throws when the target already exists.
            var tmp = Path.Combine(ShotRoot, ".script_pick");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            // The copy's name keeps only the lowercased extension, so "Talk.TXT" becomes
            // script.txt; the original file name is passed separately to the import.
            var pick = Path.Combine(tmp, "script" + Path.GetExtension(scriptPath).ToLowerInvariant());
            var pdf = Path.Combine(tmp, "deck.pdf");
            File.Copy(scriptPath, pick);
            File.Copy(pdfPath, pdf);
            var videos = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, src) in videoSources)
            {
                // A missing video is logged and skipped, and the rest are still copied.
                if (!File.Exists(src)) { Log("[ScriptImport] 動画「" + name + "」が無い：" + src); continue; }
                // The video name is used as a path under videos, and its directory is created
                // before the copy.
                var picked = Path.Combine(tmp, "videos", name);
                Directory.CreateDirectory(Path.GetDirectoryName(picked)!);
                File.Copy(src, picked);
                videos[name] = picked;
            }
            var sw = Stopwatch.StartNew();
            // The memory figure is taken before the import so the log line shows it before and
            // after.
            var memBefore = ProcessMemory.Split();
            bool opened;
            try
            {
                // The finally block removes the scratch copies even when the import throws.
                opened = await ScriptImportAsync(pick, Path.GetFileName(scriptPath), pdf, assetId,
                    true, videos);
            }
            finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
            Log("[ScriptImport] 開けた " + opened + "・" + sw.Elapsed.TotalSeconds.ToString("0.0") +
                " 秒（合成 " + _speechSynthRuns + " 回）・状態「" + StatusLabel.Text + "」・メモリ 前 " +
                memBefore + " → 後 " + ProcessMemory.Split());
            // 置かれたファイルと大きさ。
            var sceneDir = Path.GetDirectoryName(SceneFilePath(assetId))!;
            // Ordinal sorting keeps the file listing in the same order from run to run, so logs
            // can be compared.
            if (Directory.Exists(sceneDir))
                foreach (var f in Directory.GetFiles(sceneDir, "*", SearchOption.AllDirectories)
                             .OrderBy(x => x, StringComparer.Ordinal))
                    Log("[ScriptImport] ファイル " + Path.GetRelativePath(sceneDir, f) + " " +
                        new FileInfo(f).Length + " バイト");
        }
        catch (Exception e) { Log("[ScriptImport] NG " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
        // The end marker is logged after failures too, because the catch is inside.
        Log("[ScriptImport] ===== 終了 =====");
    }
    private async Task SeparateCheckAsync()
    {
        Log("[Separate] ===== 歌声を分ける 開始 =====");
        try
        {
            // ATOI_SEPARATE_WAV is either "name=path" or a bare path. For "song=in/a.wav", name is
            // song; for "in/a.wav", name is a. A relative path is taken under ShotRoot.
            var env = Environment.GetEnvironmentVariable("ATOI_SEPARATE_WAV") ?? "";
            var kv = env.Split('=', 2);
            var name = kv.Length == 2 ? kv[0] : Path.GetFileNameWithoutExtension(env);
            var src = kv.Length == 2 ? kv[1] : env;
            var wav = Path.IsPathRooted(src) ? src : Path.Combine(ShotRoot, src);
            // The repeat count must parse and be positive or it becomes 2. Offset accepts any
            // integer and defaults to 22050, and variant defaults to "a".
            var repeat = int.TryParse(Environment.GetEnvironmentVariable("ATOI_SEPARATE_REPEAT"), out var n) && n > 0 ? n : 2;
            var offset = int.TryParse(Environment.GetEnvironmentVariable("ATOI_SEPARATE_OFFSET"), out var o) ? o : 22050;
            var variant = Environment.GetEnvironmentVariable("ATOI_SEPARATE_VARIANT") is { Length: > 0 } vr ? vr : "a";
            var dir = FreshShotDirectory("atoi_demo_separate");
            if (!File.Exists(wav)) { Log("[Separate] NG " + name + "：" + wav + " が無い"); return; }
            // The model is resolved on the calling thread; loading and all separation runs happen
            // inside Task.Run.
            var (modelPath, modelFrom) = await DemucsModel.ResolveAsync();
            Log("[Separate] モデル " + modelPath + "（" + modelFrom + "、" + new FileInfo(modelPath).Length + " バイト）・" +
                "試し " + variant + "・ずらし " + offset + "・" + repeat + " 回");
            await Task.Run(() =>
            {
                var trace = Environment.GetEnvironmentVariable("ATOI_SEPARATE_TRACE") == "1";
                var profile = Environment.GetEnvironmentVariable("ATOI_SEPARATE_PROFILE") == "1";
                // The using disposes the watcher when the worker lambda ends, after Finish has
                // been read.
                using var mem = new MemoryWatch(trace);
                mem.Stage("分ける前");
                // The collection runs after the first stage mark, so the next stage starts from a
                // settled heap.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                mem.Stage("WAV を読む");
                var tr = Stopwatch.StartNew();
                var (pcm, rate) = Wav16.ReadStereo(wav);
                var rtMs = tr.Elapsed.TotalMilliseconds;
                // n is the number of samples per channel and drives the duration, the WAV write
                // and the size estimates.
                var n = pcm[0].Length;
                mem.Stage("モデルを読む");
                ProcessMemory.Activity = "分ける モデルを読む";
                // Variant "a" gives null. The log-level and profiling blocks create options only
                // when needed, and an unknown variant throws into the outer catch.
                var options = MakeSessionOptions(variant);
                // Only levels 0 to 4 are applied; any other value leaves logging untouched.
                if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_SEPARATE_ORTLOG"), out var lv) && lv >= 0 && lv <= 4)
                {
                    options ??= new SessionOptions();
                    options.LogSeverityLevel = (OrtLoggingLevel)lv;
                    options.LogVerbosityLevel = 0;
                    Log("[Separate] ONNX Runtime の記録の重さ " + lv);
                }
                if (profile)
                {
                    options ??= new SessionOptions();
                    // Profile output is written into the same fresh output folder as the WAVs and
                    // report.
                    options.ProfileOutputPathPrefix = Path.Combine(dir, "ort_profile");
                    options.EnableProfiling = true;
                }
                var lt = Stopwatch.StartNew();
                // The load time includes building the session with whichever options were chosen.
                var htd = new HtDemucsOnnx(modelPath, options);
                var loadMs = lt.Elapsed.TotalMilliseconds;
                Log("[Separate] モデルを読む " + loadMs.ToString("0") + " ms・WAV を読む " + rtMs.ToString("0") +
                    " ms（" + rate + "Hz・" + ((double)n / rate).ToString("0.000") + " 秒）・" + MemText());
                var runs = new List<Dictionary<string, object>>();
                try
                {
                for (var i = 0; i < repeat; i++)
                {
                    var stats = new HtDemucsOnnx.Stats();
                    var chunkMs = new List<double>();
                    var chunkGraphMs = new List<double>();
                    mem.Stage($"{i + 1} 回目 区切り 0");
                    ProcessMemory.Activity = $"分ける {i + 1} 回目 区切り 0";
                    // The for variable is shared across iterations, so callbacks capture this copy
                    // to log their own run number.
                    var ii = i;
                    // stats.Chunks is read when each step fires, so it shows how many chunks had
                    // finished at that moment.
                    htd.Step = step => Log("[Separate] 段 " + (ii + 1) + " 回目 区切り " + stats.Chunks + " " + step + "・" + MemText());
                    var st = Stopwatch.StartNew();
                    // The callback receives a zero-based chunk index with its total and graph
                    // milliseconds, so the next stage is named c + 1.
                    var stems = htd.Separate(pcm, offset, new[] { 3 }, stats, (c, ms, g) =>
                    {
                        chunkMs.Add(Math.Round(ms, 1));
                        chunkGraphMs.Add(Math.Round(g, 1));
                        mem.Stage($"{ii + 1} 回目 区切り {c + 1}");
                        var (rss, peak) = ProcessMemory.Read();
                        var availMb = ProcessMemory.AvailableMb();
                        ProcessMemory.Activity = $"分ける {ii + 1} 回目 区切り {c + 1}";
                        Log($"[Separate] {ii + 1} 回目 区切り {c} 済 {ms:0} ms（うちグラフ {g:0}）・いま {rss:0} MB・起動からの最大 {peak:0} MB" +
                            (double.IsNaN(availMb) ? "" : $"・残り {availMb:0} MB"));
                    });
                    var sepMs = st.Elapsed.TotalMilliseconds;
                    mem.Stage($"{i + 1} 回目 書く");
                    var path = Path.Combine(dir, $"{name}.vocals.r{i + 1}.wav");
                    // Only stems[0] is written, as name.vocals.r1.wav, r2 and so on.
                    Wav16.WriteStereo(path, stems[0], n, rate);
                    // The median sorts a copy and takes index Count / 2, so with 4 chunks it picks
                    // the third value.
                    var mid = chunkMs.ToList(); mid.Sort();
                    Log("[Separate] " + (i + 1) + " 回目 分ける " + sepMs.ToString("0") + " ms（区切り " + stats.Chunks +
                        "・うちグラフ " + stats.GraphMs.ToString("0") + "・外 " + stats.OtherMs.ToString("0") + "・正規化 " + stats.NormalizeMs.ToString("0") +
                        "、区切りの中央 " + mid[mid.Count / 2].ToString("0") + " ms）" +
                        "・平均 " + stats.Mean.ToString("0.0000000e+00") + "・標準偏差 " + stats.Std.ToString("0.00000000") +
                        " → " + Path.GetFileName(path));
                    runs.Add(new Dictionary<string, object>
                    {
                        ["separate_ms"] = Math.Round(sepMs),
                        ["chunks"] = stats.Chunks,
                        ["graph_ms"] = Math.Round(stats.GraphMs),
                        ["other_ms"] = Math.Round(stats.OtherMs),
                        ["normalize_ms"] = Math.Round(stats.NormalizeMs),
                        ["chunk_ms"] = chunkMs,
                        ["chunk_graph_ms"] = chunkGraphMs,
                        ["mean"] = stats.Mean,
                        ["std"] = stats.Std,
                        ["vocals"] = Path.GetFileName(path)
                    });
                    // Dropping the stems reference lets the collection below reclaim this run's
                    // output.
                    stems = null;
                    // 周と周の間でメモリを畳んで、次の周がこの周の残りに圧されないようにする。
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                }
                }
                catch
                {
                    htd.Dispose();
                    options?.Dispose();
                    throw;
                }
                // Profiling is ended before the session is disposed, and the options are disposed
                // only after the session.
                mem.Stage("モデルを捨てる");
                if (profile) Log("[Separate] プロファイル " + htd.EndProfiling());
                htd.Dispose();
                options?.Dispose();
                // After the final collection, the sleeps give the memory watcher time to sample
                // settled figures before the last stage ends.
                pcm = null;
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                Thread.Sleep(200);
                mem.Stage("終わり");
                Thread.Sleep(100);
                var stages = mem.Finish();
                ProcessMemory.Activity = "分けた後";
                foreach (var s in stages)
                    Log("[Separate] メモリ " + s.Name + "：始め " + s.StartMb.ToString("0") + " MB・終わり " +
                        s.EndMb.ToString("0") + " MB・最大 " + s.MaxMb.ToString("0") + " MB" +
                        (double.IsFinite(s.MinAvailMb) ? "・残りの最小 " + s.MinAvailMb.ToString("0") + " MB" : ""));
                // These figures are estimates computed from sizes, not measurements: float is 4
                // bytes, so stereo costs 8 bytes per frame. With n = 441000 and offset 22050,
                // shLen = 441000 + 22050 − 22050 = 441000, and the song buffer is 8 × 441000 =
                // 3,528,000 bytes.
                var seg = htd.Segment; var specLen = 2048 * htd.Frames;
                var pad = 22050;
                var shLen = n + pad - offset;
                var arrays = new Dictionary<string, object>
                {
                    ["曲（float 2×n）"] = ToMb(8.0 * n),
                    ["曲のモノラル（float n）"] = ToMb(4.0 * n),
                    ["正規化した曲（float 2×(n+2×22050)）"] = ToMb(8.0 * (n + 2 * pad)),
                    ["足し込み（float 2×shLen、音源 1 つ）"] = ToMb(8.0 * shLen),
                    ["重みの和（float shLen）"] = ToMb(4.0 * shLen),
                    ["結果（float 2×n）"] = ToMb(8.0 * n),
                    ["区切りの入力 mix（float 2×Segment）"] = ToMb(8.0 * seg),
                    ["mag（float 4×2048×336）"] = ToMb(16.0 * specLen),
                    ["出力 spec の写し（float 16×2048×336）"] = ToMb(64.0 * specLen),
                    ["出力 wave の写し（float 8×Segment）"] = ToMb(32.0 * seg),
                    ["区切りの出力 outBuf（float 8×Segment）"] = ToMb(32.0 * seg),
                    ["iSTFT の作業（double 3×351232）"] = ToMb(3.0 * 351232 * 8)
                };
                // Read returns the current figure first and the peak second, as in MemText, so
                // `start` holds the lifetime peak reported as memory_lifetime_max_mb.
                var (end, start) = ProcessMemory.Read();
                var report = new Dictionary<string, object>
                {
                    ["where"] = "アプリ demo-separate（" + DeviceInfo.Current.Model + "・" + DeviceInfo.Current.Platform +
                        " " + DeviceInfo.Current.VersionString + "）",
                    ["wav"] = Path.GetFileName(wav),
                    ["seconds_of_audio"] = Math.Round((double)n / rate, 3),
                    ["offset"] = offset,
                    ["variant"] = variant,
                    ["variant_text"] = VariantText(variant),
                    ["model"] = modelPath,
                    ["model_from"] = modelFrom,
                    ["model_bytes"] = new FileInfo(modelPath).Length,
                    ["ort_version"] = typeof(InferenceSession).Assembly.GetName().Version?.ToString() ?? "",
                    ["processors"] = Environment.ProcessorCount,
                    ["load_ms"] = Math.Round(loadMs),
                    ["read_ms"] = Math.Round(rtMs),
                    ["runs"] = runs,
                    ["memory_stages"] = stages.Select(s => new Dictionary<string, object>
                    {
                        ["stage"] = s.Name,
                        ["start_mb"] = Math.Round(s.StartMb, 1),
                        ["end_mb"] = Math.Round(s.EndMb, 1),
                        ["max_mb"] = Math.Round(s.MaxMb, 1),
                        ["min_available_mb"] = double.IsFinite(s.MinAvailMb) ? Math.Round(s.MinAvailMb, 1) : (object)"測れない",
                        ["samples"] = s.Samples
                    }).ToList(),
                    ["memory_lifetime_max_mb"] = Math.Round(start, 1),
                    ["memory_end_mb"] = Math.Round(end, 1),
                    ["csharp_arrays_mb"] = arrays
                };
                File.WriteAllText(Path.Combine(dir, name + ".separate.json"), JsonSerializer.Serialize(report,
                    new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                Log("[Separate] 起動からの最大 " + start.ToString("0") + " MB・終わり " + end.ToString("0") + " MB");
            });
            // The input song is deleted only when this is set to "1", and the log records whether
            // the file is still there.
            if (Environment.GetEnvironmentVariable("ATOI_SEPARATE_DELETE_INPUT") == "1")
            {
                File.Delete(wav);
                Log("[Separate] " + name + "：読んだ曲を消した（" + wav + "、残り " +
                    (File.Exists(wav) ? "あり" : "なし") + "）");
            }
            // Lists only the top level of the output folder.
            Log("[Separate] 書いた所 " + dir + "：" + string.Join(" ", Directory.EnumerateFiles(dir).Select(Path.GetFileName)));
        }
        catch (Exception e) { Log("[Separate] NG " + e.GetType().Name + ": " + e.Message); }
        Log("[Separate] ===== 歌声を分ける 終了 =====");
    }

    /// <summary>
    /// The available-memory part is left out when ProcessMemory.AvailableMb returns NaN.
    /// </summary>
    private static string MemText()
    {
        var (rss, peak) = ProcessMemory.Read();
        var avail = ProcessMemory.AvailableMb();
        return $"いま {rss:0} MB・起動からの最大 {peak:0} MB" +
            (double.IsNaN(avail) ? "" : $"・残り {avail:0} MB");
    }

    /// <summary>
    /// Maps a variant letter to the text stored in the report; any other letter gives "不明".
    /// </summary>
    private static string VariantText(string v) => v switch
    {
        "a" => "既定",
        "b" => "arena・memory pattern を切る",
        "c" => "b＋prepacking を切る（session.disable_prepacking=1）",
        "d" => "b＋グラフの最適化を基本まで（ORT_ENABLE_BASIC）",
        "e" => "b＋スレッド 1 本（intra-op 1）",
        _ => "不明"
    };

    /// <summary>
    /// Variant "a" returns null so the session uses its built-in defaults. Every other variant
    /// starts with the CPU arena and memory pattern off, and an unknown letter disposes the options
    /// before throwing. The caller owns and disposes what is returned.
    /// </summary>
    private static SessionOptions? MakeSessionOptions(string v)
    {
        if (v == "a") return null;   // 対照：組み込みの既定のまま
        var o = new SessionOptions { EnableCpuMemArena = false, EnableMemoryPattern = false };
        switch (v)
        {
            case "b": break;
            case "c": o.AddSessionConfigEntry("session.disable_prepacking", "1"); break;
            case "d": o.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC; break;
            case "e": o.IntraOpNumThreads = 1; break;
            default:
                o.Dispose();
                throw new ArgumentException("ATOI_SEPARATE_VARIANT=" + v + " は無い");
        }
        return o;
    }
}
