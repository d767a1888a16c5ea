/*
 * Drives the studio screens through the work page's (DemoPage) test hooks and checks where each
 * back press lands. Each case opens the template or scene list, either from home or from a work's
 * page, presses that list's back button, and reads the Shell location to see whether the app went
 * home or stayed on the work page. Before each navigation, a fresh TaskCompletionSource is handed
 * to DemoPage.StudioStarted, and GoAsync waits for it to complete, so the cases must run strictly
 * one after another. Failures go through StudioNg or TplBackNg; TplBackNg also raises the shared
 * _tplBackNg counter, which is reported at the end. Separate checks cover the genre intro badges
 * on home cards and stamping a genre into a scene file, and helpers poll conditions, time presses
 * and save PNG screenshots.
 */
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Pages;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class HomePage
{
    /// <summary>創作室への入口を順に確かめる。例外で止まったら記録して終える。</summary>
    private async Task StudioEntryCheckAsync()
    {
        // Any exception from the core check is caught here, so the page keeps running, and the
        // failure is logged followed by the end marker.
        try
        {
            await RunStudioCheckAsync();
        }
        catch (Exception ex)
        {
            Log($"[StudioCheck] NG 例外で止まった：{ex}");
            Log("[StudioCheck] ===== 終わり =====");
        }
    }

    /// <summary>紹介の札の数・見え方・大きさ・押す所の重なり・薄さを確かめる。</summary>
    private void IntroBadgeCheck()
    {
        // The expected badge count is the number of genres with a non-null Intro; e.g. if 5 genres
        // exist and 2 have intros, exactly 2 badges must be present.
        var withIntro = _genres.Count(g => g.Intro is not null);
        if (_introBadges.Count != withIntro)
            StudioNg($"紹介の札 {_introBadges.Count}（{withIntro} のはず）");
        foreach (var (gid, badge) in _introBadges)
        {
            // Cards are matched by the AutomationId "studio_card_" plus the genre id. When no card
            // matches, card is null, and the width and gesture checks that need it are skipped.
            var card = _cards.FirstOrDefault(c => c.AutomationId == "studio_card_" + gid);
            // The label is the content of the first Border inside the badge when the badge is a
            // Grid. It feeds only the log line, so any other shape just logs empty text.
            var label = (badge is Grid grid ? grid.Children.OfType<Border>().FirstOrDefault()?.Content : null) as Label;
            var bad = new List<string>();
            // A badge counts as visible when ChromeCheck.ChainVisible accepts it and it has a
            // positive laid-out width.
            if (!ChromeCheck.ChainVisible(badge) || badge.Width <= 0)
                bad.Add("見えない");
            if (badge.Height < 44)
                bad.Add($"押す所の高さ {badge.Height:0}");
            // The 0.5 slack absorbs layout rounding, so a badge 0.4 wider than its card still
            // passes.
            if (card is not null && badge.Width > card.Width + 0.5)
                bad.Add($"札の幅 {badge.Width:0}＞カード {card.Width:0}");
            // The first child of the card's Grid is taken as the part that opens the panel, and it
            // must carry at least one gesture recognizer.
            if (card?.Content is Grid cardGrid && cardGrid.Children.FirstOrDefault() is View opener && opener.GestureRecognizers.Count == 0)
                bad.Add("板を出す所に押しが無い");
            // Walks up from the badge to the card. Any ancestor with gestures means a tap on the
            // badge also lands inside that tappable area, and each such ancestor adds one
            // complaint.
            for (var p = badge.Parent; p is not null && p != card; p = p.Parent)
            {
                if (p is View pv && pv.GestureRecognizers.Count > 0)
                    bad.Add("札が板を出す所の中にある");
            }
            // Effective opacity is the product of the badge's opacity and that of every ancestor
            // up to the root; e.g. 0.9 on the badge and 0.5 on a parent gives 0.45, which fails
            // the 0.99 bar.
            var opacity = 1d;
            for (Element? e = badge; e is not null; e = e.Parent)
            {
                if (e is VisualElement ve)
                    opacity *= ve.Opacity;
            }
            if (opacity < 0.99)
                bad.Add($"薄い（{opacity:0.00}）");
            if (bad.Count > 0)
                StudioNg($"札「{gid}」：{string.Join("・", bad)}");
            // Every badge is logged with its size and its card's width (0 when there is no card).
            // " OK" is appended only when the problem list is empty.
            Log($"[StudioCheck] 札「{gid}」：「{label?.Text}」{badge.Width:0}×{badge.Height:0}（カード {(card?.Width ?? 0):0}）{(bad.Count == 0 ? " OK" : "")}");
        }
    }

    /// <summary>ジャンルを書く：1 回目は中身から書き、2 回目は書かず、注は残る事を確かめる。</summary>
    private static void StampCheck()
    {
        // Works on a throwaway scene file in the cache directory. The folder is deleted
        // recursively at the end, which happens only when no exception escapes first.
        var dir = Path.Combine(FileSystem.CacheDirectory, "studio_stamp_check");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "scene.json");
        // The file holds a // comment, a "song" object and an empty actors list. A genre taken
        // from the content should therefore be "song", and the comment must survive the rewrite.
        File.WriteAllText(path, "{\n  // 注\n  \"schema\": \"evsalia-scene-2\",\n  \"song\": { \"bpm\": 120 },\n  \"actors\": []\n}\n");
        // The first call passes no genre, so the expected "song" has to come from the file's
        // content.
        var first = StudioCatalog.StampGenre(path, null);
        // The second call passes "talk" after a genre is already stamped. Null is expected here,
        // meaning nothing was written and "song" stays.
        var second = StudioCatalog.StampGenre(path, "talk");
        var json = File.ReadAllText(path);
        // Reading the file back must give written true and genre "song". All five conditions in ok
        // must hold; otherwise every value goes into one NG line.
        var back = StudioCatalog.GenreOfJson(json, out var written);
        var ok = first == "song" && second == null && written && back == "song" && json.Contains("// 注");
        if (!ok)
            StudioNg($"ジャンルを書く：1 回目 {first}・2 回目 {second}・読み戻し {back}（書いた {written}）・注 {json.Contains("// 注")}");
        else
            Log("[StudioCheck] OK ジャンルを書く：中身で song を書き、2 回目は書かず、注は残る");
        Directory.Delete(dir, true);
    }

    /// <summary>画を撮って残す（5 秒で撮れなければ飛ばす）。</summary>
    private static async Task SaveShot(VisualElement v, string dir, string name)
    {
        // The capture is raced against a 5-second delay. On timeout a skip is logged and the check
        // moves on without awaiting the capture any further.
        var t = SaveShotCore(v, dir, name);
        if (await Task.WhenAny(t, Task.Delay(5000)) != t)
            Log("[StudioCheck] " + name + "：画が 5 秒で撮れない（飛ばす）");
    }

    private static async Task SaveShotCore(VisualElement v, string dir, string name)
    {
        try
        {
            // A null element or a null capture result returns early and writes no file.
            var shot = v is null ? null : await Microsoft.Maui.ViewExtensions.CaptureAsync(v);
            if (shot is null)
                return;
            // The image is encoded as PNG at quality 100 and copied into dir/name.png, overwriting
            // any earlier file with that name. Any failure is logged with its message instead of
            // being thrown.
            await using var s = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
            await using var d = File.Create(Path.Combine(dir, name + ".png"));
            await s.CopyToAsync(d);
        }
        catch (Exception ex)
        {
            Log("[StudioCheck] " + name + "：画を撮れない " + ex.Message);
        }
    }

    /// <summary>NG を数えて出す。</summary>
    private static void TplBackNg(string m) { _tplBackNg++; Log("[TplBack] NG " + m); }

    /// <summary>一覧の「戻る」の行き先を確かめ、NG の数をまとめて出す。</summary>
    private async Task TemplateBackCheckAsync()
    {
        try
        {
            await TemplateBackCheckCoreAsync();
        }
        catch (Exception ex)
        {
            // An exception counts as one more NG. The summary below runs on both paths, so the log
            // always ends with the total count.
            TplBackNg($"例外で止まった：{ex}");
        }
        Log($"[TplBack] まとめ：NG {_tplBackNg}");
        Log("[TplBack] ===== 終わり =====");
    }

    /// <summary>今の頁の場所（分からなければ —）。</summary>
    private static string ShellWhere() => Shell.Current?.CurrentState?.Location?.OriginalString ?? "—";

    /// <summary>
    /// テンプレートの一覧の「戻る」の行き先。ホームから来た一覧はホームへ、
    /// 作品の頁から来た一覧は作品の頁へ戻る。違えば数える。
    /// </summary>
    private async Task TemplateBackCheckCoreAsync()
    {
        // The 2.5-second wait lets the home page settle before the first navigation.
        await Task.Delay(2500);
        // The press mode defaults to "send", which clicks buttons in code; "human" waits for a
        // person instead. The wait for a person defaults to 60 seconds when its variable is
        // missing or not an integer.
        var press = Environment.GetEnvironmentVariable("EVSALIA_TPLBACK_PRESS") is { Length: > 0 } p ? p : "send";
        var waitS = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_TPLBACK_WAIT_S"), out var n) ? n : 60;
        Log($"[TplBack] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Platform}・ストアの版・" +
            $"押し方 {press}・頁 {ShellWhere()} =====");
        // Each case is (route tag, go through the template form first, reach the list from the
        // work page's create-from-template button).
        var cases = new[]
        {
            // タグ，選んだ空欄と文の画面を挟んでから戻るか，作品の頁
            // の「テンプレートから作る」から来たか
            ("talk:template", false, false), ("talk:template", true, false),
            ("song:template", false, false), ("talk:scenes", false, true),
        };
        // The counter numbers each case and is passed on to the scene cases, so log prefixes and
        // screenshot names stay distinct across both loops.
        int line = 0;
        foreach (var (tag, viaForm, fromPage) in cases)
        {
            line++;
            var tag1 = $"{line}. {tag}{(viaForm ? "（選んでから一覧へ戻り、戻る）" : "")}{(fromPage ? "（作品の頁の「テンプレートから作る」から）" : "")}";
            // A fresh source is made per case, and the page completes it with a status string when
            // the studio starts. A result starting with "錠 " marks a stop at a tier lock.
            var tcs = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = tcs;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await GoAsync(tag);
            // If the page does not signal within 2 minutes, the remaining cases are abandoned with
            // break rather than skipped one by one.
            if (await Task.WhenAny(tcs.Task, Task.Delay(120_000)) != tcs.Task)
            {
                TplBackNg(tag1 + "：2 分待っても一覧が出ない"); break;
            }
            await Task.Delay(1000);
            var demo = DemoPage.Instance;
            // For the from-page case, the list opened by navigation is closed to reveal the work
            // page. The page's template button is then pressed so the list reopens from there.
            if (fromPage && demo is not null && !tcs.Task.Result.StartsWith("錠 ", StringComparison.Ordinal))
            {
                // 作品の頁を出して「テンプレートから作る」を押す。
                demo.CloseScenesForCheck();
                await WaitUntil(() => demo.SceneChromeForCheck, 5000);
                var tb = demo.TemplateButtonForCheck;
                if (!tb.IsVisible || !tb.IsEnabled)
                    TplBackNg($"{tag1}：作品の頁の「{tb.Text}」を押せない（見える {tb.IsVisible}・押せる {tb.IsEnabled}）");
                else
                {
                    ((IButtonController)tb).SendClicked();
                    await WaitUntil(() => demo.TemplatePanelOpenForCheck, 5000);
                    await Task.Delay(800);
                }
            }
            // A lock result counts as NG. Any open lock panel is closed, the app returns home, and
            // the loop moves to the next case.
            if (tcs.Task.Result.StartsWith("錠 ", StringComparison.Ordinal))
            {
                // 錠で止まった時は錠の板を閉じてホームへ戻る（EVSALIA_TIER=3 で流し直す）
                TplBackNg($"{tag1}：錠で止まった（今の段 {FeatureTiers.Current}・{FeatureTiers.Source}）。EVSALIA_TIER=3 で流す：{tcs.Task.Result}");
                var panel = TierLock.Open;
                if (panel is not null) { await PopupClose.SafeAsync(panel); await Task.Delay(500); }
                demo?.PressBackHome();
                await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                await Task.Delay(1500);
                continue;
            }
            // Without the page or an open template list, nothing else in the case can run, so it
            // is counted and skipped.
            if (demo is null || !demo.TemplatePanelOpenForCheck)
            {
                TplBackNg(tag1 + "：一覧が出ていない（" + tcs.Task.Result + "）"); continue;
            }

            Log($"[TplBack] {tag1}：一覧が出た（{sw.Elapsed.TotalSeconds:0.0} 秒・頁 {ShellWhere()}）・{tcs.Task.Result}");
            CheckTemplateTexts(demo, tag1);

            // The first template is chosen so the blank-and-text form opens. Back must then return
            // to the list with the form closed before the list's own back is tested.
            if (viaForm)
            {
                var first = demo.FirstTemplateButtonForCheck;
                if (first is null) { TplBackNg(tag1 + "：一覧にボタンが無い"); continue; }
                ((IButtonController)first).SendClicked();
                await WaitUntil(() => demo.TemplateFormOpenForCheck, 5000);
                if (!demo.TemplateFormOpenForCheck)
                {
                    TplBackNg(tag1 + "：テンプレートを選んでも空欄と文の画面が出ない"); continue;
                }
                await Task.Delay(800);
                Log("[TplBack] " + tag1 + "：空欄と文の画面の見出し：" + demo.TemplateFormLabelsForCheck);
                // On an English UI, form headings that contain Japanese characters count as a
                // failure.
                if (Str.IsEnglish && HasJapanese(demo.TemplateFormLabelsForCheck))
                    TplBackNg(tag1 + "：英語の画面で空欄の見出しが日本語：" + demo.TemplateFormLabelsForCheck);
                var t1 = await PressTemplateBack(demo, press, waitS,
                    () => demo.TemplatePanelOpenForCheck && !demo.TemplateFormOpenForCheck);
                // A negative time means the done condition never held within the allowed wait.
                if (t1 < 0) { TplBackNg($"{tag1}：「{demo.TemplateBackButtonForCheck.Text}」で一覧へ戻らない（頁 {ShellWhere()}）"); continue; }
                Log($"[TplBack] OK {tag1}：一覧へ戻った（{t1} ms）");
                await Task.Delay(800);
                // 一覧へ戻った上で、続けて一覧の「戻る」を押す
            }

            // 行き先は先に押さずに見る（押した後は一覧が片づいて、行き先の値が見えない）
            var toHome = demo.TemplateBackGoesHomeForCheck;
            // toHome must be the opposite of fromPage; e.g. for a list opened from home, toHome
            // must be true, so equal values mean the wrong target.
            if (toHome == fromPage)
                TplBackNg($"{tag1}：「戻る」の行き先が違う（ホームへ {toHome}・{(fromPage ? "作品の頁から来たので作品の頁" : "板から来たのでホーム")} のはず）");
            if (!fromPage)
            {
                // From home, back counts as working only once the Shell location contains "home".
                var er = await PressTemplateBack(demo, press, waitS,
                    () => ShellWhere().Contains("home", StringComparison.Ordinal));
                if (er < 0) TplBackNg($"{tag1}：「戻る」を押してもホームへ戻らない（一覧 {(demo.TemplatePanelOpenForCheck ? "出たまま" : "閉じた")}・← {(demo.BackHomeButtonForCheck.IsVisible ? "見える" : "見えない")}・頁 {ShellWhere()}）");
                else Log($"[TplBack] OK {tag1}：「戻る」→ ホーム {er} ms（頁 {ShellWhere()}）");
                await Task.Delay(1000);
                Directory.CreateDirectory(StudioShotDir);
                await SaveShot(Content, StudioShotDir, $"tplback_{line}_after_back");
                // If back did not reach home, the page's home action is pressed so the next case
                // still starts from home.
                if (!ShellWhere().Contains("home", StringComparison.Ordinal))
                {
                    demo.PressBackHome();
                    await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                }
                await Task.Delay(1500);
            }
            else
            {
                // From the work page, back counts as working once the page's top bar is showing.
                var t2 = await PressTemplateBack(demo, press, waitS, () => demo.SceneChromeForCheck);
                if (t2 < 0) TplBackNg($"{tag1}：「戻る」を押しても戻らない（一覧 {(demo.TemplatePanelOpenForCheck ? "出たまま" : "閉じた")}・← {(demo.BackHomeButtonForCheck.IsVisible ? "見える" : "見えない")}・頁 {ShellWhere()}）");
                else Log($"[TplBack] OK {tag1}：「戻る」→ 作品の頁の上の帯（← が見える）まで {t2} ms・頁 {ShellWhere()}・{demo.StudioStateForCheck}");
                await Task.Delay(1000);
                // The Shell route must still contain "demo", which shows that back did not leave
                // the work page.
                if (!ShellWhere().Contains("demo", StringComparison.Ordinal))
                    TplBackNg(tag1 + "：作品の頁に残るはずが " + ShellWhere());
                await SaveShotForTplBack(demo, $"tplback_{line}_after_back");
                // ここまでで「戻る」が作品の頁まで戻した事を見た．続けて上の帯の「←」で
                // 作品の頁を出て、ホームの頁が出ること
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                // The top bar's ← must then take the app home. The elapsed time is measured from
                // just before the press.
                if (demo.BackHomeButtonForCheck.IsVisible)
                    demo.PressBackHome();
                await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                if (!ShellWhere().Contains("home", StringComparison.Ordinal))
                    TplBackNg(tag1 + "：← でホームへ戻らない（頁 " + ShellWhere() + "）");
                else Log($"[TplBack] OK {tag1}：← → ホーム {sw2.ElapsedMilliseconds} ms（頁 {ShellWhere()}）");
                await Task.Delay(1500);
            }
        }
        // 作品の一覧：ホームから出た一覧ではホームへ、作品の頁から出た一覧では作品の頁へ戻る
        await ScenesBackCheckAsync(press, waitS, line);
    }

    /// <summary>作品の一覧の戻る行き先。ホームから出た一覧ではホームへ、作品の頁から出た一覧では作品の頁へ戻る。</summary>
    private async Task ScenesBackCheckAsync(string press, int waitS, int line)
    {
        // タグ，作品の頁から来たか
        (string, bool)[] sceneCases =
        {
            ("all:scenes", false), ("talk:scenes", false), ("talk:scenes", true),
        };
        // Same flow for the scene list. Each case is (route tag, reopen the list from the work
        // page's scenes button).
        foreach (var (tag, fromPage) in sceneCases)
        {
            line++;
            var tag1 = $"{line}. 作品の一覧 {tag}{(fromPage ? "（作品の頁の「作品の一覧」から）" : "（ホームから）")}";
            var tcs = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = tcs;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await GoAsync(tag);
            if (await Task.WhenAny(tcs.Task, Task.Delay(120_000)) != tcs.Task)
            {
                TplBackNg(tag1 + "：2 分待っても一覧が出ない"); break;
            }
            await Task.Delay(1000);
            var demo = DemoPage.Instance;
            // The scene list must be open after navigation before anything else can be checked.
            if (demo is null || !demo.ScenesPanelOpenForCheck)
            {
                TplBackNg(tag1 + "：作品の一覧が出ていない（" + tcs.Task.Result + "）"); continue;
            }
            if (fromPage)
            {
                // The list opened by navigation is closed and the code waits for the work page's
                // top bar. The list is then reopened with the page's own scenes button.
                demo.CloseScenesForCheck();
                await WaitUntil(() => demo.SceneChromeForCheck, 5000);
                var sb = demo.ScenesButtonForCheck;
                if (!sb.IsVisible || !sb.IsEnabled)
                {
                    TplBackNg($"{tag1}：作品の頁の「{sb.Text}」を押せない（見える {sb.IsVisible}・押せる {sb.IsEnabled}）");
                    continue;
                }
                ((IButtonController)sb).SendClicked();
                await WaitUntil(() => demo.ScenesPanelOpenForCheck, 5000);
                await Task.Delay(800);
                if (!demo.ScenesPanelOpenForCheck) { TplBackNg(tag1 + "：作品の頁から作品の一覧が出ない"); continue; }
            }
            Log($"[TplBack] {tag1}：作品の一覧が出た（{sw.Elapsed.TotalSeconds:0.0} 秒・頁 {ShellWhere()}）・{tcs.Task.Result}");
            // Same rule as for templates: toHome must differ from fromPage.
            var toHome = demo.ScenesBackGoesHomeForCheck;
            if (toHome == fromPage)
                TplBackNg($"{tag1}：「戻る」の行き先が違う（ホームへ {toHome}・{(fromPage ? "作品の頁" : "ホーム")} のはず）");
            // The scene list's own back button is passed to the press helper in place of the
            // template back button.
            var back = demo.ScenesBackButtonForCheck;
            await SaveShotForTplBack(demo, $"tplback_{line}_scenes_open");
            if (!fromPage)
            {
                var er = await PressTemplateBack(demo, press, waitS,
                    () => ShellWhere().Contains("home", StringComparison.Ordinal), back);
                if (er < 0) TplBackNg($"{tag1}：「戻る」を押してもホームへ戻らない（一覧 {(demo.ScenesPanelOpenForCheck ? "出たまま" : "閉じた")}・頁 {ShellWhere()}）");
                else Log($"[TplBack] OK {tag1}：「戻る」→ ホーム {er} ms（頁 {ShellWhere()}）");
                await Task.Delay(1000);
                await SaveShot(Content, StudioShotDir, $"tplback_{line}_after_back");
                if (!ShellWhere().Contains("home", StringComparison.Ordinal))
                {
                    demo.PressBackHome();
                    await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                }
                await Task.Delay(1500);
            }
            else
            {
                // Done only when the list is closed and the top bar is showing, so a back that
                // merely hides the list without revealing the page fails.
                var t2 = await PressTemplateBack(demo, press, waitS,
                    () => !demo.ScenesPanelOpenForCheck && demo.SceneChromeForCheck, back);
                if (t2 < 0) TplBackNg($"{tag1}：「戻る」を押しても作品の頁に戻らない（一覧 {(demo.ScenesPanelOpenForCheck ? "出たまま" : "閉じた")}・頁 {ShellWhere()}）");
                else Log($"[TplBack] OK {tag1}：「戻る」→ 作品の頁の上の帯（← が見える）まで {t2} ms・頁 {ShellWhere()}");
                await Task.Delay(1000);
                if (!ShellWhere().Contains("demo", StringComparison.Ordinal))
                    TplBackNg(tag1 + "：作品の頁に残るはずが " + ShellWhere());
                await SaveShotForTplBack(demo, $"tplback_{line}_after_back");
                // ここまでで「戻る」が作品の頁まで戻した事を見た。続けて上の帯の ← で作品の頁を出て、ホームの頁が出ること
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                demo.PressBackHome();
                await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                if (!ShellWhere().Contains("home", StringComparison.Ordinal))
                    TplBackNg(tag1 + "：← でホームへ戻らない（頁 " + ShellWhere() + "）");
                else Log($"[TplBack] OK {tag1}：← → ホーム {sw2.ElapsedMilliseconds} ms（頁 {ShellWhere()}）");
                await Task.Delay(1500);
            }
        }
    }

    /// <summary>done になるまで待つ（最大 maxMs ミリ秒）。</summary>
    private static async Task WaitUntil(Func<bool> done, int maxMs)
    {
        // Polls done every 50 ms and returns when it is true or maxMs has passed. It does not
        // report which, so callers re-check the condition themselves.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < maxMs) await Task.Delay(50);
    }

    /// <summary>
    /// 「戻る」を押して done を見るまでのミリ秒。見ないままなら -1（信号で押すか、human なら人の押しを
    /// EVSALIA_TPLBACK_WAIT_S 秒まで待つ。信号で押した時は 5 秒待つ）。
    /// </summary>
    private static async Task<long> PressTemplateBack(DemoPage demo, string press, int waitS, Func<bool> done,
        Button? button = null)
    {
        // With no button given, the template list's back button is used.
        var b = button ?? demo.TemplateBackButtonForCheck;
        // 押す前に見え方・重なり・置き場を報告する
        Log($"[TplBack] 「{b.Text}」：見える {b.IsVisible}・押せる {b.IsEnabled}・枠 {b.Width:0}×{b.Height:0}・重なり {HitTestText(b)}");
        // The page reports whether the button's centre lies in the visible page area. If not, an
        // NG is counted, but the press still goes ahead.
        var (shown, place) = demo.TemplateBackPlaceForCheck(b);
        Log($"[TplBack] 「{b.Text}」の置き場：{(shown ? "頁の中" : "頁の外か隠れている")}（{place}）");
        if (!shown) TplBackNg($"「{b.Text}」の真ん中が頁の見える所に無い（{place}）");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // "send" mode clicks through IButtonController and allows 5 s. Human mode allows waitS
        // seconds instead; e.g. the default 60 gives 60000 ms.
        var maxMs = 5000;
        if (press == "human")
        {
            Log($"[TplBack] 人の押しを待つ（最大 {waitS} 秒）：「{b.Text}」を押してください");
            maxMs = waitS * 1000;
        }
        else
        {
            ((IButtonController)b).SendClicked();
        }
        await WaitUntil(done, maxMs);
        // done is checked once more after the wait, so a condition met right at the deadline still
        // counts as a success.
        return done() ? sw.ElapsedMilliseconds : -1;
    }

    /// <summary>日本語の文字が入っているか（英語の画面で日本語が残っていないか調べる）。</summary>
    private static bool HasJapanese(string s) =>
        s.Any(ch => (ch >= '一' && ch <= '鿿') || (ch >= 'ぁ' && ch <= 'ん') || (ch >= 'ァ' && ch <= 'ヶ'));

    /// <summary>テンプレートの一覧の名と説明を報告に出し、空の一覧と英語の画面に残る日本語を数える。</summary>
    private static void CheckTemplateTexts(DemoPage demo, string tag)
    {
        // Every row's name and note are logged together, so the report shows what the list held
        // even when nothing fails.
        var rows = demo.TemplateTextsForCheck;
        Log($"[TplBack] {tag}：一覧 {rows.Count} 本：{string.Join("／", rows.Select(t => $"{t.name}｜{t.desc}"))}");
        // An empty list counts as one NG. On an English UI, each row whose name or note contains
        // Japanese adds one more.
        if (rows.Count == 0) TplBackNg(tag + "：一覧が空");
        if (Str.IsEnglish)
            foreach (var (name, note) in rows.Where(t => HasJapanese(t.name) || HasJapanese(t.desc)))
                TplBackNg($"{tag}：英語の画面で日本語のまま：{name}｜{note}");
    }

    /// <summary>画を残して保存する（創作室）</summary>
    private static async Task SaveShotForTplBack(DemoPage demo, string name)
    {
        var dir = StudioShotDir;
        // The folder is created first because File.Create in SaveShotCore needs it to exist.
        Directory.CreateDirectory(dir);
        await SaveShot(demo.Content, dir, name);
    }
}
