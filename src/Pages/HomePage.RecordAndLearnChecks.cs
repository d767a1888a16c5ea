/*
 * Self-checks that drive the demo page through its check hooks and log an OK or NG line for each
 * result. The recording check writes small WAV files into the cache directory with WriteLevelsWav,
 * hands each one to the demo page, and then tests the status text and notes against the rules for
 * the current screen language. BuildLearnRowAsync fills the studio row with one tappable card per
 * catalog entry. LearnCheckCoreAsync presses each card and waits for the demo page to complete
 * DemoPage.LearnStarted, then judges language, chrome, length, playback progress and whether 3D
 * was reinitialised. For the wardrobe entry, TailorLearnRoundAsync repeats the round trip from
 * inside the tailor screen and checks that an unsaved hair colour survives it.
 */
using System.Text.Json;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Services;
using NorroRia.Ui;
using NorroRia.Studio;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    // ＜録音の区画の言葉の確認＞（ガードの言葉｜ATOI_IMPORT_CHECK=1）
    // 利用者に届く言葉は、英語の画面なら日本語を含まず、日本語の画面なら今までの文と同じであること。
    async Task RecordPanelLanguageAsync(DemoPage d)
    {
        // The language is read once, and it decides which of the two judging branches runs for
        // every case.
        var en = Str.IsEnglish;
        // When the variable is unset or not a number, TryParse leaves look at 0, so there is no
        // pause between cases.
        int.TryParse(Environment.GetEnvironmentVariable("ATOI_IMPORT_LOOK_MS"), out var look);
        // Collects every note shown across all accepted cases, so the end of the method can check
        // that each expected kind of note appeared at least once.
        var seen = new List<string>();
        var dir = FileSystem.CacheDirectory;
        (string what, string shot, string? refusal, Action<string>? put)[] cases =
        [
            ("間が足りない", "few_pauses",
                null, null),
            ("無音", "silent",
                null, f => WriteLevelsWav(f, (3, 0))),
            ("声と雑音の差が小さい", "noisy",
                null, f => WriteLevelsWav(f,
                    Enumerable.Range(0, 11).Select(i => (0.5, i % 2 == 0 ? 8000.0 : 3000.0)).ToArray())),
            ("6 番目の文だけ遅い", "uneven",
                null, f => WriteLevelsWav(f,
                    Enumerable.Range(0, 11).Select(i => (i == 10 ? 4.0 : i % 2 == 0 ? 1.0 : 0.4, i % 2 == 0 ? 8000.0 : 0.0)).ToArray())),
            // 置けないときは、置けない理由の言葉が画面に出たかを確かめる。
            ("WAV でないファイル", "not_wav",
                "WAV ではない（RIFF が無い）", f => File.WriteAllText(f, "this is not a wav file")),
            ("読めない形式の WAV", "bad_format",
                "WAV の形式 17 は読めない（PCM か float だけ）",
                f => { WriteLevelsWav(f, (1, 8000)); using var s = File.OpenWrite(f); s.Position = 20; s.WriteByte(17); }),
        ];
        // A case whose put is null places no file and inspects the panel as it already stands. A
        // case that has refusal text expects placement to be rejected.
        foreach (var c in cases)
        {
            // True when the case expects the file to be accepted, which is exactly when it carries
            // no refusal text.
            var places = c.refusal == null;
            if (c.put != null)
            {
                // The file name includes the case's shot name, so each case writes its own path
                // inside the cache directory.
                var wav = Path.Combine(dir, "import_check_" + c.shot + ".wav");
                c.put(wav);
                var put2 = d.PlaceRecordingForCheck(wav);
                // The file is removed as soon as placement returns. Every later step reads only
                // the panel's state, not the file.
                File.Delete(wav);
                // If acceptance does not match the expectation, the NG line records the current
                // status, and the language checks and screenshot for this case are skipped.
                if (put2 != places) { ImpNg($"録音の区画の言葉：{c.what}：置けた {put2}（{places} のはず）・「{d.RecordStatusForCheck}」"); continue; }
            }
            await d.ScrollToRecordStatusForCheck();
            var status = d.RecordStatusForCheck;
            // A refused case contributes no notes, so only accepted recordings feed the coverage
            // check at the end.
            var notes = places ? d.RecordNotesForCheck : [];
            seen.AddRange(notes);
            if (en)
            {
                // 英語の画面に日本語を出さないことを、出ている言葉で見ている。
                var ja = d.RecordJapaneseForCheck();
                ImpOk(ja.Count == 0, $"録音の区画の言葉：{c.what}：英語の画面の日本語の説明 {ja.Count}・注 {notes.Count}・「{status}」" +
                    (ja.Count > 0 ? "\u3000日本語 " + string.Join("／", ja) : ""));
            }
            else
            {
                // For an accepted case, at least one note must exist and the status must end with
                // all notes in order, each followed by "。". For example, notes A and B require the
                // status to end with "A。B。". For a refused case, the status must contain the
                // refusal text verbatim.
                var same = c.refusal == null
                    ? notes.Count > 0 && status.EndsWith(string.Concat(notes.Select(n => n + "。")), StringComparison.Ordinal)
                    : status.Contains(c.refusal, StringComparison.Ordinal);
                ImpOk(same, $"録音の区画の言葉：{c.what}：日本語の画面の{(c.refusal == null ? $"注 {notes.Count}" : "訳")}が今までの文と{(same ? "同じ" : "違う")}・「{status}」");
            }
            await SaveShot(d.Content, ImportShotDir, "record_" + c.shot);
            Log("[ImportCheck] 画 record_" + c.shot);
            if (look > 0) await Task.Delay(look);
        }
        // 出るはずの注の種類を一つずつ試したか。
        var keys = new[] { "見分けにくい", "無音の録音", "に足りない", "外れている" };
        // Each key counts as covered when any seen note contains it as a substring. The uncovered
        // keys are listed in the log.
        var absent = keys.Where(k => !seen.Any(n => n.Contains(k, StringComparison.Ordinal))).ToList();
        ImpOk(absent.Count == 0, $"録音の区画の言葉：注の種類 {keys.Length - absent.Count}／{keys.Length}" +
            (absent.Count > 0 ? "・出なかった " + string.Join("・", absent) : ""));
    }

    // 区間ごとの長さと振幅で 16 bit モノラルの WAV を書く。
    static void WriteLevelsWav(string path, params (double seconds, double amp)[] parts)
    {
        // Mono 16-bit output at this rate, so the byte rate is rate*2 and the block align is 2.
        const int rate = 44100;
        // Each segment is cut to a whole number of samples. For example, (0.5, 8000) gives 22050
        // samples, and eleven such segments give 242550.
        var n = parts.Sum(p => (int)(rate * p.seconds));
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        // This is the standard 44-byte PCM header. The RIFF size is 36 header bytes plus the data
        // bytes, and the data size is n*2 because each sample takes two bytes.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(n * 2);
        int i = 0;
        // i keeps counting across segments, so the 220 Hz sine stays continuous from one segment
        // to the next. The amplitude only scales it, and an amplitude of 0 writes silence.
        foreach (var (sec, amp) in parts)
            for (int k = (int)(rate * sec); k > 0; k--, i++)
                w.Write((short)(Math.Sin(2 * Math.PI * 220 * i / rate) * amp));
    }

    // 平らな波ではなく、0.5 秒ごとに声と間。
    static void WriteToneWav(string path, double seconds) =>
        WriteLevelsWav(path, Enumerable.Range(0, (int)Math.Round(seconds / 0.5))
            .Select(i => (0.5, i % 2 == 0 ? 8000.0 : 0.0)).ToArray());

    // ====================================================================
    //  スタジオと、見るだけの形（ガードの言葉｜ATOI_LEARN_CHECK=1）
    // ====================================================================
    internal int LearnCardCountForCheck => LearnRow.Children.OfType<Grid>().FirstOrDefault()?.Children.Count ?? 0;
    internal bool LearnRowShownForCheck => LearnRow.IsVisible;

    /// <summary>
    /// Rebuilds the row from scratch on every call, so calling it again replaces the old cards
    /// instead of adding to them.
    /// </summary>
    async Task BuildLearnRowAsync()
    {
        var entries = await LearnCatalog.LoadAsync();
        LearnRow.Children.Clear();
        // With an empty catalog the row is hidden and left empty, so LearnCardCountForCheck reads
        // 0.
        if (entries.Count == 0) { LearnRow.IsVisible = false; return; }
        LearnRow.Children.Add(new Label { Text = Str.Learn_StudioTitle, FontSize = 16, FontAttributes = FontAttributes.Bold });
        var grid = new Grid { ColumnSpacing = 8 };
        for (int i = 0; i < entries.Count; i++)
        {
            // One star column per entry gives every card an equal share of the width, and all
            // cards sit in row 0.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var e = entries[i];
            var card = new Border
            {
                Padding = 0, StrokeThickness = 1, BackgroundColor = Theme.Surface,
                AutomationId = "learn_card_" + e.Id,
                Content = new VerticalStackLayout
                {
                    Children =
                    {
                        new Image { HeightRequest = 72, Aspect = Aspect.AspectFill, Source = Raw(e.Image) },
                        new VerticalStackLayout
                        {
                            Padding = new Thickness(8, 6, 8, 8), Spacing = 2,
                            Children =
                            {
                                new Label { Text = e.Name.Value, FontSize = 12, FontAttributes = FontAttributes.Bold,
                                    LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 },
                                new Label { Text = "▶ " + Str.Learn_Seconds(e.Seconds), FontSize = 11, TextColor = Theme.Muted },
                            },
                        },
                    },
                },
            };
            var tap = new TapGestureRecognizer();
            // e is a fresh local on each iteration, so every card's handler navigates to its own
            // entry's "learn:" route.
            tap.Tapped += async (_, _) => await GoAsync("learn:" + e.Id);
            card.GestureRecognizers.Add(tap);
            Grid.SetColumn(card, i); Grid.SetRow(card, 0);
            grid.Children.Add(card);
        }
        LearnRow.Children.Add(grid);
        LearnRow.IsVisible = true;
        // The log line also reports how many problems the catalog found, which LearnCheckCoreAsync
        // later turns into NG lines.
        Log("[Learn] スタジオの列 " + entries.Count + " 枚：" + string.Join("・", entries.Select(e => e.Name.Value)) +
            "・問題 " + LearnCatalog.Problems.Count);
    }

    internal async Task<bool> PressLearnCardForCheckAsync(string id)
    {
        // An unknown id returns false without navigating, so callers can tell a missing entry
        // apart from a press.
        if (LearnCatalog.Find(id) is null) return false;
        _moving = false;
        await GoAsync("learn:" + id);
        return true;
    }

    static string LearnShotDir => Path.Combine(Path.GetTempPath(), "atoi_learn");
    static void LearnNg(string m) { _learnNg++; Log("[LearnCheck] NG " + m); }
    static void LearnJudge(bool ok, string m) { if (ok) { _learnOk++; Log("[LearnCheck] OK " + m); } else LearnNg(m); }

    async Task LearnCheckAsync()
    {
        // Any exception becomes a single NG line, so the summary line with the counters is always
        // written.
        try { await LearnCheckCoreAsync(); }
        catch (Exception e) { LearnNg("例外で止まった：" + e); }
        DemoPage.NoArForCheck = false;
        Log($"[LearnCheck] ===== 終わり OK {_learnOk}・NG {_learnNg}・字の欠け {_learnClip} =====");
    }

    static async Task<bool> WaitFor(Func<bool> cond, int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms until the time runs out. The final call after the loop lets a
        // condition that turns true at the deadline still count.
        while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; await Task.Delay(100); }
        return cond();
    }

    // 3D が描けていることの証拠（RbfxHostPage が描いた画）を残す。
    static void Save3D(string name)
    {
        try
        {
            // A nonzero return from the bridge, or a missing proof file, copies nothing.
            // Exceptions are logged but not counted as NG.
            if (RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() != 0) return;
            if (!File.Exists(RbfxHostPage.VisualProofPath)) return;
            var dst = Path.Combine(LearnShotDir, name + ".png");
            // Copies the proof image under the given name, so each capture survives the next call
            // overwriting the proof path.
            File.WriteAllBytes(dst, File.ReadAllBytes(RbfxHostPage.VisualProofPath));
            Log("[LearnCheck] 3D の画 " + dst);
        }
        catch (Exception e) { Log("[LearnCheck] 3D の画を残せない：" + e.Message); }
    }

    async Task LearnCheckCoreAsync()
    {
        Directory.CreateDirectory(LearnShotDir);
        // Old PNGs are removed first, so the folder holds only this run's screenshots.
        foreach (var f in Directory.GetFiles(LearnShotDir, "*.png")) File.Delete(f);
        DemoPage.NoArForCheck = true;
        await Task.Delay(2500);
        // 最後まで流すのが既定。1 本目のほかは目盛りだけ確かめて戻る短い線は ATOI_LEARN_FULL=0。
        var full = Environment.GetEnvironmentVariable("ATOI_LEARN_FULL") != "0";
        var entries = await LearnCatalog.LoadAsync();
        Log($"[LearnCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・頁 {Width:0}×{Height:0}・プレゼン {entries.Count} 本・最後まで流す {(full ? "3 本" : "1 本目だけ")} =====");
        foreach (var p in LearnCatalog.Problems) LearnNg("learn.json：" + p);
        // The studio row passes only when it is visible and shows exactly three cards, matching
        // three catalog entries.
        LearnJudge(LearnRowShownForCheck && LearnCardCountForCheck == entries.Count && entries.Count == 3,
            $"スタジオの列：出す {LearnRowShownForCheck}・カード {LearnCardCountForCheck}（{entries.Count} 本）");
        _learnClip += ChromeCheck.LogClipped(this, "スタジオ", "[LearnCheck]");
        await SaveShot(Content, LearnShotDir, "studio");
        int total = 0;
        // ATOI_LEARN_WARDROBE_LAST=1 なら wardrobe を最後に回す。既定は一覧どおり。
        var order = Environment.GetEnvironmentVariable("ATOI_LEARN_WARDROBE_LAST") == "1"
            ? entries.OrderBy(x => x.Id == "wardrobe" ? 1 : 0).ToList() : entries.ToList();
        foreach (var e in order)
        {
            total++;
            // A new completion source is published before the press, so the demo page completes
            // the one for this tutorial. Its result string is written into the log.
            var tcs = new TaskCompletionSource<string>();
            DemoPage.LearnStarted = tcs;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await PressLearnCardForCheckAsync(e.Id);
            // Waits up to 300000 ms (5 minutes). On timeout, the remaining tutorials are
            // abandoned.
            if (await Task.WhenAny(tcs.Task, Task.Delay(300000)) != tcs.Task)
            { LearnNg(e.Id + "：5 分待っても開かない"); break; }
            var d = DemoPage.Instance;
            await Task.Delay(800);
            LearnJudge(d.LearnOn && d.LearnIdForCheck == e.Id && d.OpenSceneIdForCheck == e.Scene
                    && !d.LearnFromTailorForCheck, $"{total}. スタジオから {e.Id}：{tcs.Task.Result}");
            // 画面の言葉の版を開き、その言葉の声で話しているか。
            var en = Str.IsEnglish;
            // A tag is expected only when the opened scene equals the version for the screen
            // language and is nonempty. For example, an English screen with Scene equal to SceneEn
            // expects "en-US" in the speech credit. Otherwise wantTag is null and the judgement
            // fails.
            var wantTag = e.Scene == (en ? e.SceneEn : e.SceneJa) && e.Scene.Length > 0
                ? (en ? "en-US" : "ja-JP") : null;
            LearnJudge(wantTag != null && d.SpeechCreditForCheck.Contains(wantTag, StringComparison.Ordinal),
                $"{e.Id}：{(en ? "英語" : "日本語")}の版 {e.Scene}・声 {d.SpeechCreditForCheck}");
            LearnJudge(d.LearnChromeForCheck, e.Id + "：見るだけの形（タブ・再生の列・作品・動画にするが無く ← がある）");
            var dur = d.LearnLengthForCheck;
            // Allows 1.5 s of difference, so a 60 s catalog length accepts anything from 58.5 to
            // 61.5.
            LearnJudge(Math.Abs(dur - e.Seconds) <= 1.5, $"{e.Id}：長さ {dur:0.0} 秒（learn.json {e.Seconds} 秒）");
            _learnClip += ChromeCheck.LogClipped(d, "見るだけ " + e.Id, "[LearnCheck]");
            await SaveShot(d.Content, LearnShotDir, "learn_" + e.Id + "_page");
            var init = d.RbfxInitCountNow;          // この片道で 3D を作り直さなかったか
            // For a 60 s tutorial, the clock must reach 3.6, 24 and 45 s, and the captures are
            // named _06, _40 and _75. Each wait allows the whole length plus 20 s, and the first
            // miss skips the remaining marks.
            foreach (var frac in new[] { 0.06, 0.40, 0.75 })
            {
                if (!await WaitFor(() => d.LearnClockForCheck >= dur * frac, (int)(dur * 1000 + 20000)))
                { LearnNg($"{e.Id}：{frac:P0} まで進まない（{d.LearnClockForCheck:0.0} 秒）"); break; }
                Save3D($"learn_{e.Id}_{(int)(frac * 100):D2}");
            }
            // Without full playback, only the first tutorial is watched to its end.
            if (full || total == 1)
            {
                var done = await WaitFor(() => d.LearnDoneForCheck, (int)(dur * 1000 + 30000));
                LearnJudge(done, $"{e.Id}：押さずに最後まで流れた（{d.LearnClockForCheck:0.0}／{dur:0.0} 秒・{sw.Elapsed.TotalSeconds:0.0} 秒）");
                Save3D("learn_" + e.Id + "_end");
                await SaveShot(d.Content, LearnShotDir, "learn_" + e.Id + "_done");
            }
            // Compared against the count taken before playback started.
            LearnJudge(d.RbfxInitCountNow == init, $"{e.Id}：流す間に 3D を作り直さない（{init} → {d.RbfxInitCountNow} 回目）");
            if (e.Id == "wardrobe")
            {
                // ＜このアクターで試す＞で仕立ての画面へ移る。
                var tt = new TaskCompletionSource<string>();
                // Published before pressing, so the tailor screen can report its opening through
                // this source.
                DemoPage.TailorStarted = tt;
                d.PressLearnPrimaryForCheck();
                // Waits up to 120 s. On timeout the step logs NG but still returns home below.
                if (await Task.WhenAny(tt.Task, Task.Delay(120000)) != tt.Task)
                { LearnNg("このアクターで試す：仕立ての画面が開かない"); }
                else
                {
                    await WaitFor(() => d.TailorReadyForCheck, 30000);
                    await Task.Delay(800);
                    // Passes when tailor is on, the tutorial is off, the tab matches the entry's
                    // Tab, and the top name starts with either written form of the expected name.
                    LearnJudge(d.TailorOn && !d.LearnOn && d.TabForCheck == e.Tab &&
                            (d.TopNameForCheck.StartsWith("ハナ", StringComparison.Ordinal) || d.TopNameForCheck.StartsWith("Hana", StringComparison.Ordinal)),
                        $"このアクターで試す：仕立ての画面 {tt.Task.Result}・タブ {d.TabForCheck}（{e.Tab}）・名前 {d.TopNameForCheck}");
                    await TailorLearnRoundAsync(d, entries);
                }
                // Leaves through the shell route rather than the back button, then allows time to
                // settle before the next tutorial.
                await Shell.Current.GoToAsync("//home"); await Task.Delay(1500);
            }
            else
            {
                d.PressBackHome();
                // Passes when the shell location contains "home" within 10 s and the tutorial has
                // closed.
                LearnJudge(await WaitFor(() => Shell.Current.CurrentState.Location.OriginalString.Contains("home", StringComparison.Ordinal), 10000) && !d.LearnOn,
                    $"{e.Id}：← でスタジオへ（{Shell.Current.CurrentState.Location}）");
                await Task.Delay(1500);
            }
        }
    }

    // 仕立ての中から見るだけの形を開き、仕立てへ戻る。保存していない髪の色が残っていることも見る。
    async Task TailorLearnRoundAsync(DemoPage d, IReadOnlyList<LearnCatalog.Entry> entries)
    {
        // Changing the hair colour first creates unsaved state that every round trip below must
        // preserve.
        d.ShowTabForCheck("a_hair");
        await Task.Delay(500);
        d.PressPickForCheck("haircolor", "pink");
        await WaitFor(() => !d.BusyForCheck && d.TailorDirtyForCheck, 30000);
        // Holds the JSON text of the hair_color value, or null when the look or the key is
        // missing, and is compared as a string after each return.
        var colorBefore = d.TailorLookForCheck?["hair_color"]?.ToJsonString();
        LearnJudge(d.TailorDirtyForCheck, $"仕立て：髪の色を替えた（保存していない {d.TailorDirtyForCheck}・{colorBefore}）");
        // Only entries that name a tab have a row to press inside the tailor screen.
        foreach (var e in entries.Where(x => x.Tab != null))
        {
            d.ShowTabForCheck(e.Tab!);
            await Task.Delay(500);
            var row = d.LearnRowTextForCheck(e.Tab!);
            LearnJudge(row is not null && row.Contains(e.Name.Value, StringComparison.Ordinal), $"タブ {e.Tab} の頭の 1 行「{row}」");
            _learnClip += ChromeCheck.LogClipped(d, "仕立て " + e.Tab, "[LearnCheck]");
            await SaveShot(d.Content, LearnShotDir, "tailor_" + e.Tab);
            var init = d.RbfxInitCountNow;
            var tcs = new TaskCompletionSource<string>();
            DemoPage.LearnStarted = tcs;
            // If the row cannot be pressed, or the tutorial does not open in time, that entry is
            // skipped and the next one is tried.
            if (!d.PressLearnRowForCheck(e.Tab!)) { LearnNg("タブ " + e.Tab + " の頭の 1 行を押せない"); continue; }
            if (await Task.WhenAny(tcs.Task, Task.Delay(120000)) != tcs.Task) { LearnNg(e.Id + "：仕立てから開かない"); continue; }
            await Task.Delay(800);                      // 切り替えのとき（0.8 秒）
            LearnJudge(d.LearnOn && d.LearnFromTailorForCheck && d.LearnChromeForCheck && !d.TailorOn,
                "仕立てから " + e.Id + "：" + tcs.Task.Result);
            await SaveShot(d.Content, LearnShotDir, "tailor_learn_" + e.Id);
            // Waits until at least 4 s have played before capturing 3D. A timeout here is not
            // judged.
            await WaitFor(() => d.LearnClockForCheck >= 4, 20000);
            Save3D("tailor_learn_" + e.Id + "_3d");
            // Wardrobe returns through its primary button, and the other tutorials return through
            // the back arrow.
            if (e.Id == "wardrobe") d.PressLearnPrimaryForCheck(); else d.PressBackHome();
            // 仕立てへ戻るのを待ってから読む
            var back = await WaitFor(() => d.TailorReadyForCheck && !d.LearnOn, 60000);
            await Task.Delay(800);
            var colorAfter = d.TailorLookForCheck?["hair_color"]?.ToJsonString();
            // Passes only when the tailor came back, the same tab is shown, the work is still
            // unsaved, the colour text is unchanged, and 3D was not reinitialised.
            LearnJudge(back && d.TabForCheck == e.Tab && d.TailorDirtyForCheck && colorAfter == colorBefore
                    && d.RbfxInitCountNow == init,
                $"{e.Id}：{(e.Id == "wardrobe" ? "「仕立てに戻る」" : "←")}で仕立てへ（タブ {d.TabForCheck}・保存していない {d.TailorDirtyForCheck}・髪の色 {colorAfter}・3D の初期化 {init} → {d.RbfxInitCountNow} 回目）");
        }
    }

    static string StoreShotDir => Path.Combine(Path.GetTempPath(), "atoi_store_shots");

    static string StudioShotDir => Path.Combine(Path.GetTempPath(), "atoi_studio");

    /// <summary>
    /// Counts one studio failure and logs it with the [StudioCheck] prefix.
    /// </summary>
    static void StudioNg(string m) { _studioNg++; Log("[StudioCheck] NG " + m); }
}
