/*
 * Runs a scripted self-check of the studio screen and records what it finds. It clears the
 * screenshot folder and checks the card count and the import row. It then opens each genre's
 * bottom sheet, counts its buttons against the genre data and waits for it to close. Next it
 * builds a list of destinations (samples, intros, templates, the live page, the user's first scene
 * and two scene lists) and opens each one in turn, reading tabs, lock prompts, voice language and
 * labels from DemoPage's check properties. Fixed delays let the UI settle before each read, and
 * _infoShown, _infoEmpty and _studioClip accumulate across the run for the closing summary.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Utilities;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class HomePage
{
    /// <summary>
    /// スタジオの点検：カード・板・作品を順に開き、状態と画を記録する。
    /// </summary>
    private async Task RunStudioCheckAsync()
    {
        // The info-row counters start from zero on every run because the end-of-run check reads
        // them as totals for this run only.
        _infoShown = _infoEmpty = 0;

        var outDir = StudioShotDir;
        Directory.CreateDirectory(outDir);
        // Screenshot names repeat from run to run, so removing the old PNGs leaves the folder
        // holding only this run's images.
        foreach (var old in Directory.GetFiles(outDir, "*.png"))
            File.Delete(old);

        // AR is turned off for the check unless the variable is exactly "1"; unset or any other
        // value sets NoArForCheck to true, which the later AR-button expectations require.
        DemoPage.NoArForCheck = Environment.GetEnvironmentVariable("EVSALIA_STUDIO_AR") != "1";

        // Gives the page time to lay out before its size, card count and column count are logged.
        await Task.Delay(2500);
        Log($"[StudioCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・頁 {Width:0}×{Height:0}・カード {_cards.Count}・列 {_cols}・AR {(ArAvailable ? "使える" : "使えない")} =====");

        foreach (var p in StudioCatalog.Problems)
            StudioNg($"genres.json：{p}");

        // カードは 5 枚そろって、取り込むが出ている
        if (_cards.Count != 5)
            StudioNg($"カードが {_cards.Count} 枚（5 枚のはず）");
        if (!ImportButton.IsVisible)
            StudioNg("取り込むの行が無い（段 6）");

        _studioClip += ChromeCheck.LogClipped(this, "スタジオ", "[StudioCheck]");

        IntroBadgeCheck();
        await SaveShot(Content, outDir, "studio");

        StampCheck();

        Log($"[StudioCheck] 自分の作品 {_mine.Count}：{string.Join("・", _mine.Take(8).Select(e => $"{e.Id}={e.Genre}{(e.GenreWritten ? "（書いた）" : "（中身で）")}"))}");

        // ===== 板をひとつずつ出して、ボタンの数・字の欠け・開いた後の状態を見る =====
        foreach (var g in _genres)
        {
            // The returned task is not awaited here because it stays pending while the sheet is
            // shown; it is awaited together with the close further down.
            var open = OpenGenreSheetAsync(g);
            await Task.Delay(1200);
            if (!BottomSheet.IsOpen)
            {
                StudioNg($"板「{g.Id}」が出ない");
                // When the sheet never appears, the open task is still awaited so it does not
                // overlap the next genre's sheet.
                await open;
                continue;
            }
            // 出す前に決めた数と、中身にあるボタンの数が合っているか
            var ids = _sheetButtons.Select(b => b.AutomationId).ToList();
            // Worked example: a genre with an intro, two StartsHere entries and three samples
            // expects 1+2+3 = 6 buttons; for "ar" with AR unavailable the samples are left out,
            // giving 1+2+0 = 3.
            int expect = (g.Intro != null ? 1 : 0)
                       + g.StartsHere.Count()
                       + (g.Id == "ar" && !ArAvailable ? 0 : g.Samples.Count);
            if (g.Intro != null && !ids.Contains($"sheet_{g.Id}_intro"))
                StudioNg($"板「{g.Id}」に紹介のボタンが無い");
            // Scene buttons, whose ids contain "_scene_", are excluded because the expected count
            // does not include them.
            int buttons = ids.Count(i => !i.Contains("_scene_"));
            if (buttons != expect)
                StudioNg($"板「{g.Id}」の始め方とサンプルのボタン {buttons}（{expect} のはず）");
            var bodyClip = BottomSheet.CurrentBody != null
                ? ChromeCheck.LogClipped(BottomSheet.CurrentBody, $"板 {g.Id}", "[StudioCheck]")
                : 0;
            _studioClip += bodyClip;
            var firstBtn = _sheetButtons.FirstOrDefault();
            Log($"[StudioCheck] 板「{g.Name.Value}」：ボタン {ids.Count}（{string.Join("／", ids)}）・字の欠け {bodyClip}・板の幅 {BottomSheet.CurrentBody?.Width ?? 0:0}・最初のボタンの高さ {firstBtn?.Height ?? 0:0}");
            await SaveShot(Content, outDir, $"sheet_{g.Id}");

            var close = BottomSheet.CloseAsync();
            // The five-second timeout never throws; a stuck close or open shows up only through
            // IsCompleted on the next line.
            await Task.WhenAny(Task.WhenAll(close, open), Task.Delay(5000));
            if (!close.IsCompleted || !open.IsCompleted)
                StudioNg($"板「{g.Id}」が 5 秒で閉じない（閉じる {close.IsCompleted}・出す {open.IsCompleted}）");
            await Task.Delay(600);
        }

        // ===== 作品を開く =====
        var opens = new List<(string id, string scene, string tabs, bool lyric)>
        {
            ("talk:sample:demo_narrated", "demo_narrated", ExpectedTabsFor("talk"), false),
            ("song:sample:idol_chorus",   "idol_chorus",   ExpectedTabsFor("song"), false),
            ("song:sample:male_chorus",   "male_chorus",   ExpectedTabsFor("song"), false),
        };

        // カードの絵：言葉に合った絵が選ばれていて、パッケージから開けるか
        foreach (var g in _genres)
        {
            // The English image is expected only when the UI is English and ImageEn is non-empty;
            // otherwise the Japanese image is expected.
            var want = Str.IsEnglish && g.ImageEn.Length > 0 ? g.ImageEn : g.ImageJa;
            if (g.Image != want) StudioNg($"カード「{g.Id}」の絵 {g.Image}（{want} のはず）");
            try
            {
                // The stream is disposed as soon as it opens; a successful open is enough to show
                // the file is in the app package.
                await using var stream = await FileSystem.OpenAppPackageFileAsync(g.Image);
            }
            catch (Exception ex)
            {
                StudioNg($"カード「{g.Id}」の絵 {g.Image} を開けない：{ex.Message}");
            }
        }
        Log($"[StudioCheck] カードの絵：{string.Join("・", _genres.Select(g => $"{g.Id}={g.Image}"))}");

        // 紹介の作品は言葉に合った版を開く。紹介は 1 本ずつ開く作品にも足す
        foreach (var g in _genres.Where(g => g.Intro != null))
        {
            var exp = Str.IsEnglish ? g.Intro.SceneEn : g.Intro.SceneJa;
            // An empty scene for the current language also counts as a failure, even when
            // Intro.Scene matches it.
            if (exp.Length == 0 || g.Intro.Scene != exp)
                StudioNg($"紹介「{g.Id}」：開く作品 {g.Intro.Scene}（{(Str.IsEnglish ? "英語の版" : "日本語の版")} {exp} のはず）");
            // Intro ids take the form "genre:intro:scene", which the loop below matches to open
            // them from the card badge.
            opens.Add(($"{g.Id}:intro:{g.Intro.Scene}", g.Intro.Scene, ExpectedTabsFor("pres"), false));
        }
        opens.Add(("talk:template", null, ExpectedTabsFor("talk"), false));
        opens.Add(("song:template", null, ExpectedTabsFor("song"), false));
        // The live page is the only lyric destination, so it expects the live row to be shown and
        // skips the slide check.
        opens.Add(("live:open", null, ExpectedTabsFor("live"), true));
        opens.Add(("ar:sample:idol_chorus", "idol_chorus", ExpectedTabsFor("song"), false));
        var mine = _mine.FirstOrDefault();

        // The user's own scene is added only when one exists, and its expected tabs follow its
        // genre.
        if (mine != null)
            opens.Add(($"{mine.Genre}:scene:{mine.Id}", mine.Id, ExpectedTabsFor(mine.Genre), false));

        opens.Add(("all:scenes", null, "look・set・camera・move・voice", false));
        opens.Add(("ar:scenes", null, ExpectedTabsFor("talk"), false));

        int openNo = 0;
        foreach (var (id, scene, tabs, lyric) in opens)
        {
            openNo++;
            // Each destination gets a fresh completion source, which DemoPage completes with the
            // result text that is checked below.
            var started = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = started;
            var sw = Stopwatch.StartNew();
            // A non-null result names a paid feature, and the destination is then expected to show
            // a lock prompt instead of opening.
            var lockFeat = DemoPage.LockedStart(id);
            var lockSceneBefore = DemoPage.Instance?.OpenSceneIdForCheck;
            // The open scene and the prompt count are recorded before opening so the lock check
            // can confirm that nothing changed except the prompt.
            var lockBefore = TierLock.ShownCount;

            // 紹介はカードの札から開く。それ以外は行き先の名前で開く
            if (id.Split(':') is [var gid, "intro", _]
                && _genres.FirstOrDefault(x => x.Id == gid) is { } introGenre
                && introGenre.Intro is { } intro)
            {
                // A missing badge is reported, but opening from the card still goes ahead.
                if (!_introBadges.ContainsKey(gid))
                    StudioNg($"{id}：カード「{gid}」に札が無い");
                await OpenIntroFromCardAsync(introGenre, intro);
            }
            else
            {
                await GoAsync(id);
            }

            // 600,000 ms is ten minutes; on timeout the loop stops, so no later destinations run,
            // but the summary lines below still log.
            var finished = await Task.WhenAny(started.Task, Task.Delay(600_000));
            if (finished != started.Task)
            {
                StudioNg($"{id}：10 分待っても開き終わらない");
                break;
            }
            await Task.Delay(1500);

            var d = DemoPage.Instance;
            var studioTabs = d?.StudioTabsForCheck ?? "—";
            // The template count appears in the log only when the page reports a non-negative
            // number.
            var tierNote = d?.TemplateCountForCheck is int tc && tc >= 0 ? $"・テンプレート {tc} 本" : "";
            var opened = await started.Task;
            bool okOpen = false;

            if (lockFeat is { } feat)
            {
                // 錠なら作品は開かず、出るのは案内（試す／買う）だけ。作品は開く前の 1 つのまま
                bool lockShown = TierLock.ShownCount > lockBefore && TierLock.LastShown == feat;
                bool sameScene = d?.OpenSceneIdForCheck == lockSceneBefore;
                // The lock passes only if all three hold: the result starts with "錠" plus the
                // feature, a new prompt was shown for that same feature, and the open scene is
                // unchanged.
                okOpen = opened.StartsWith($"錠 {feat}", StringComparison.Ordinal) && lockShown && sameScene;
                if (!okOpen) StudioNg($"{id}：錠 {feat} のはず：結果「{opened}」・案内 {(lockShown ? "出た" : "出ない")}・作品 {d?.OpenSceneIdForCheck ?? "—"}（{lockSceneBefore ?? "—"} のまま のはず）");
                // 案内が出たままだと、次の作品の試しはそこで止まって先へ進まないので閉じる。
                var box = TierLock.Open;
                if (box != null)
                {
                    await PopupClose.SafeAsync(box);
                    await Task.Delay(500);
                }
            }
            else
            {
                // Lyric destinations skip the slide check; every other destination must report the
                // slide as hidden.
                bool slideOk = lyric || (d?.StudioStateForCheck.Contains("スライド 出さない") ?? false);
                // The AR button is expected only for "ar:" non-intro destinations that have a
                // scene, when the page can enter AR and NoArForCheck is set; for example,
                // ar:sample:idol_chorus expects "出す" and talk:template expects "出さない".
                bool arShown = id.StartsWith("ar:", StringComparison.Ordinal) && !id.Contains(":intro:", StringComparison.Ordinal) && scene != null
                               && (d?.ArEnterCapableForCheck ?? false) && DemoPage.NoArForCheck;
                // An "ar:" destination without a scene, such as ar:scenes, passes the AR-button
                // check without it being read.
                bool hud = (id.StartsWith("ar:", StringComparison.Ordinal) && scene == null)
                           || (d?.StudioStateForCheck.Contains(arShown ? "AR のボタン 出す" : "AR のボタン 出さない") ?? false);
                // The scene id is compared only when the destination names one; templates and
                // lists pass with whatever scene is open.
                bool tabsOk = studioTabs == tabs
                              && (scene == null || d?.OpenSceneIdForCheck == scene)
                              && (d?.StudioStateForCheck.Contains(lyric ? "ライブの行 出す" : "ライブの行 出さない") ?? false);
                okOpen = tabsOk && slideOk && hud;
                if (!okOpen) StudioNg($"{id}：タブ {studioTabs}（{tabs} のはず）・作品 {d?.OpenSceneIdForCheck ?? "—"}（{scene ?? "—"}）・{d?.StudioStateForCheck}");

                // 紹介の声は選んだ言葉のまま
                if (id.Contains(":intro:", StringComparison.Ordinal) && d != null)
                {
                    // Intro voices must carry the locale tag of the chosen UI language, and a
                    // mismatch turns this destination's OK line into NG.
                    var lang = Str.IsEnglish ? "en-US" : "ja-JP";
                    bool voiceOk = d.SpeechCreditForCheck.Contains(lang, StringComparison.Ordinal);
                    if (!voiceOk)
                    {
                        okOpen = false;
                        StudioNg($"{id}：声 {d.SpeechCreditForCheck}（{lang} のはず）");
                    }
                    Log($"[StudioCheck] {(voiceOk ? "OK" : "NG")} {id}：声 {d.SpeechCreditForCheck}");
                }
            }

            Log($"[StudioCheck] {(okOpen ? "OK" : "NG")} {openNo}. {id}：{opened}{tierNote}・{sw.Elapsed.TotalSeconds:0.0} 秒・{ProcessMemory.Describe()}");

            // 動き・表情の行：開発の版だけに出て、畳まれても行の高さは残る
            if (lockFeat == null && d != null)
            {
                var pScene = d.SceneInfoForCheck;
                var pRow = d.SceneInfoRowKeptForCheck;
                // The shown and empty counts feed the end-of-run check that the row appeared at
                // least once in the developer UI.
                if (pScene.Length > 0) _infoShown++; else _infoEmpty++;
                // In the store UI any text in the row fails; in either UI the row must keep its
                // height even when it is empty.
                if (!DevUi.Visible && pScene.Length > 0)
                    StudioNg($"{id}：ストアの版（リリースの見た目）に動き・表情の行「{pScene}」");
                else if (!pRow)
                    StudioNg($"{id}：動き・表情の行が畳まれた（高さ {d.Height:0} の頁で行が無い）");
                else
                    Log($"[StudioCheck] OK {id}：動き・表情の行「{(pScene.Length > 0 ? pScene : "（空）")}」（{(DevUi.Visible ? "開発の版は出る" : "ストアの版は出ない")}・行の高さは残る）");
            }

            // 上の帯と状態の行には表示名を出し、作品の id は出さない
            if (lockFeat == null && d != null && scene != null && StudioCatalog.SceneName(scene) is { } sceneName)
            {
                var top = d.TopNameForCheck;
                var status = d.StatusForCheck;
                // This passes only if the top band equals the display name exactly, neither label
                // contains the raw scene id, and the status line contains the display name.
                if (top == sceneName && !top.Contains(scene, StringComparison.Ordinal)
                    && !status.Contains(scene, StringComparison.Ordinal) && status.Contains(sceneName, StringComparison.Ordinal))
                    Log($"[StudioCheck] OK {id}：上の帯「{top}」・状態の行「{status}」");
                else
                    StudioNg($"{id}：上の帯「{top}」・状態の行「{status}」（表示名「{sceneName}」のはず、{scene} を出さない）");
            }

            if (d != null)
            {
                _studioClip += ChromeCheck.LogClipped(d, id, "[StudioCheck]");
                // Colons in ids are replaced with underscores to form the screenshot file name.
                await SaveShot(d.Content, outDir, $"open_{openNo}_{id.Replace(':', '_')}");
            }

            // 一覧から idol_chorus を開いて、タブと状態を見る
            if (id.EndsWith(":scenes", StringComparison.Ordinal) && d != null && lockFeat == null)
            {
                // Opening idol_chorus from the list must give the song tabs under "ar:scenes" and
                // the fixed five tabs under "all:scenes".
                await d.ScenesOpenForCheckAsync("idol_chorus");
                await Task.Delay(1500);
                bool listAr = id.StartsWith("ar:", StringComparison.Ordinal) && d.ArEnterCapableForCheck && DemoPage.NoArForCheck;
                var state = d.StudioStateForCheck;
                var wantTabs = id.StartsWith("ar:", StringComparison.Ordinal) ? ExpectedTabsFor("song") : "look・set・camera・move・voice";
                bool listOk = d.OpenSceneIdForCheck == "idol_chorus" && d.StudioTabsForCheck == wantTabs
                              && state.Contains("ライブの行 出さない") && state.Contains("スライド 出さない")
                              && state.Contains(listAr ? "AR のボタン 出す" : "AR のボタン 出さない");
                if (!listOk)
                    StudioNg($"{id} の一覧から idol_chorus を開く：作品 {d.OpenSceneIdForCheck ?? "—"}・タブ {d.StudioTabsForCheck}（{wantTabs} のはず）・AR のボタンは{(listAr ? "出す" : "出さない")}はず・{state}");
                Log($"[StudioCheck] {(listOk ? "OK" : "NG")} {openNo}b. {id} の一覧から idol_chorus を開いた：{state}");
                _studioClip += ChromeCheck.LogClipped(d, $"{id} の作品", "[StudioCheck]");
                await SaveShot(d.Content, outDir, $"open_{openNo}b_{id.Replace(':', '_')}_idol_chorus");
            }

            // タブをひとつずつ出して画を撮る（手で見るときだけ）
            if (d != null && lockFeat == null && Environment.GetEnvironmentVariable("EVSALIA_MANUAL_TABS") == "1")
            {
                // "export" is added to the visible tabs so it is captured too, and afterwards the
                // first visible tab, or "look", is shown again.
                foreach (var tab in d.VisibleTabIdsForCheck.Append("export"))
                {
                    d.ShowTabForCheck(tab);
                    await Task.Delay(1200);
                    await SaveShot(d.Content, outDir, $"open_{openNo}_tab_{tab}");
                }
                d.ShowTabForCheck(d.VisibleTabIdsForCheck.FirstOrDefault() ?? "look");
            }

            if (id == "talk:sample:demo_narrated" && d != null)
            {
                // Opening a song scene on the same page must leave the 3D init count unchanged, so
                // the count is recorded before the switch.
                var inits = d.RbfxInitCountForCheck;
                var openedSong = await d.OpenSceneForCheckAsync("idol_chorus");
                await Task.Delay(1000);
                bool okInit = d.RbfxInitCountForCheck == inits;
                if (!openedSong || !okInit || d.StudioTabsForCheck != ExpectedTabsFor("song"))
                    StudioNg($"同じ頁で歌とダンスの作品を開く：開いた {openedSong}・3D の初期化 {inits}→{d.RbfxInitCountForCheck}・タブ {d.StudioTabsForCheck}");
                else
                    Log($"[StudioCheck] OK 同じ頁で歌とダンスの作品を開いた：タブ {d.StudioTabsForCheck}・3D の初期化 {inits} 回目のまま");
            }

            // After returning home, collecting twice around the finalizer wait means the previous
            // page's memory is released before the next destination's memory figure is logged.
            d?.PressBackHome();
            await Task.Delay(2000);
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            await Task.Delay(500);
        }

        Log($"[StudioCheck] 画の置き場：{outDir}");
        // 動き・表情の行は開発の版にだけ出る。開発の版で一度も出ないなら直し忘れ。
        if (DevUi.Visible && _infoShown == 0)
            StudioNg($"開発の版なのに動き・表情の行が一度も出ない（空 {_infoEmpty} 回）");
        Log($"[StudioCheck] 動き・表情の行：出た {_infoShown}・空 {_infoEmpty}（{(DevUi.Visible ? "開発の版" : "ストアの版・リリースの見た目")}）");
        Log($"[StudioCheck] まとめ：NG {_studioNg}・字の欠け {_studioClip}");
        DemoPage.NoArForCheck = false;
        Log("[StudioCheck] ===== 終わり =====");
    }
}
