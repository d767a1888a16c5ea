/*
 * Drives the home screen through scripted user paths, each opening genre sheets, pressing their
 * buttons, moving to demo pages or other tabs and coming back, then judging whether the app came
 * to rest cleanly. UserPathsCheckAsync starts a 100 ms dispatcher timer that records gaps between
 * main-thread ticks into shared static fields, then runs each wanted scene in order. Each trial
 * calls UpBegin first and ends in UpSettleAsync, which compares against UpBegin's snapshot and
 * calls UpRecoverAsync on failure so the next trial starts from home. Verdicts accumulate in
 * static OK/NG counters and are written through UpLog. HitTestText separately reports whether the
 * touch target at a view's centre belongs to that view.
 */
using NorroRia.Billing;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.Handlers;
using System.Diagnostics;
using System.Threading.Channels;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    // どの画が着いているかは、読まない。見る——窓の真ん中の点が、どの画の上に立つかを試す。
    // ささる子どもが居るか（SubviewsInLayoutOrder）は見ない。見るべきは、
    // 線を受け取らない画（IsUserInteractionEnabled == false）を飛ばした、いちばん上の一つ。
    private static string HitTestText(View v)
    {
        // Any exception from the native calls becomes a text result, so the caller never fails
        // here.
        try
        {
            // Measurement needs a UIKit view that is attached to a window; otherwise the method
            // falls through to the "cannot measure" text.
            if (v.Handler is IPlatformViewHandler h && h.PlatformView is UIKit.UIView pv && pv.Window is { } w)
            {
                // Takes the centre in the view's own bounds and converts it to window coordinates;
                // a 200×44 button gives (100,22) before conversion.
                var p = pv.ConvertPointToView(new CoreGraphics.CGPoint(pv.Bounds.Width / 2, pv.Bounds.Height / 2), w);
                // UIKit's hit test returns the deepest view that would receive a touch at that
                // window point.
                var top = w.HitTest(p, null);
                // A touch landing on a label or other subview inside the button still counts as
                // hitting it.
                bool hit = top != null && (ReferenceEquals(top, pv) || top.IsDescendantOfView(pv));
                return (hit ? "ボタンに当たる" : "ボタンに当たらない") +
                       $"（窓の {p.X:0},{p.Y:0}・窓 {w.Bounds.Width:0}×{w.Bounds.Height:0}・いちばん上 {top?.GetType().Name ?? "なし"}）";
            }
        }
        catch (Exception e) { return $"（測れない：{e.Message}）"; }
        return "（測れない）";
    }

    // ===== 使われるときの穴探し（使う人の道を通す）=====================

    private static void UpLog(string m) => Log("[UserPaths] " + m);

    /// <summary>
    /// Every verdict both bumps a run-wide counter and writes one OK/NG line.
    /// </summary>
    private static void UpJudge(bool pass, string what)
    {
        if (pass) _upOk++; else _upNg++;
        UpLog((pass ? "OK" : "NG") + " " + what);
    }

    /// <summary>
    /// A null filter means every scene is wanted.
    /// </summary>
    private static bool UpWant(string u) => _upOnly == null || _upOnly.Contains(u);

    // いま開いている頁（Shell の現在地）。
    private static string UpWhere => Shell.Current?.CurrentState?.Location?.OriginalString ?? "";

    /// <summary>
    /// Polls every 25 ms until the condition holds or the time runs out. The last check after the
    /// deadline catches a condition that became true during the final delay.
    /// </summary>
    private static async Task<bool> UpWait(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (cond()) return true;
            await Task.Delay(25);
        }
        return cond();
    }


    // 使われるときの穴探し（使う人の道を通す）。「動かない」で済ませない。
    // 印者：UI（メインスレッド）の拍が止まっていないかを、別の時刻で測る。
    private async Task UserPathsCheckAsync()
    {
        // ATOI_UP_ONLY "U3, U5" becomes {"U3","U5"}: entries are trimmed, empty ones dropped, and
        // matching is ordinal, so case matters.
        string? only = Environment.GetEnvironmentVariable("ATOI_UP_ONLY");
        _upOnly = string.IsNullOrEmpty(only) ? null : only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        DemoPage.NoArForCheck = true;
        // Seeds the beat so the first tick measures from the moment the timer starts.
        _upLastBeat = Stopwatch.GetTimestamp();
        Dispatcher.StartTimer(TimeSpan.FromMilliseconds(100), () =>
        {
            long now = Stopwatch.GetTimestamp();
            // Converts the tick difference to milliseconds. A healthy gap is about 100, while 1200
            // means the main thread was blocked for roughly 1.1 s.
            double gap = (now - _upLastBeat) * 1000.0 / Stopwatch.Frequency;
            _upLastBeat = now;
            // The per-trial maximum is reset by UpBegin, and the run maximum is kept for the
            // summary.
            _upTrialGapMs = Math.Max(_upTrialGapMs, gap);
            _upMaxGapMs = Math.Max(_upMaxGapMs, gap);
            if (gap >= 1000) UpLog($"UI の拍が {gap:0} ms 空いた（頁 {UpWhere}）");
            // Returning false stops the timer once the run is marked done.
            return !_upDone;
        });
        await Task.Delay(2500);
        UpLog($"===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model}・段 {Billing.FeatureTiers.Current}・AR {(ArAvailable ? "使える" : "使えない")}・場面 {(_upOnly == null ? "全部" : string.Join(",", _upOnly))} =====");
        var all = Stopwatch.StartNew();
        var scenes = new (string u, Func<Task> run)[]{
            ("U1", () => U1Async("U1")), ("U2", U2Async), ("U3", U3Async), ("U4", U4Async), ("U5", U5Async),
            ("U6", UpChromeChangedWhileLoading), ("U7", UpU7Async), ("U8", U8Async), ("U9", U9Async), ("U10", U10Async), ("U11", U11Async), ("U12", UpFastClicking),
            ("U14", U14Async)
        };
        foreach (var (id, run) in scenes)
        {
            if (!UpWant(id)) continue;
            // U14 は場面を名指ししたときだけ動かす。
            if (id == "U14" && _upOnly == null) continue;
            var sw = Stopwatch.StartNew();
            // The NG count is snapshotted so the end line reports only this scene's failures.
            int ng0 = _upNg;
            UpLog($"--- {id} 始め ---");
            try { await run(); }
            catch (Exception ex)
            {
                // An exception counts as one NG, and recovery lets the remaining scenes still run
                // from home.
                UpJudge(false, $"{id}：例外で止まった {ex.GetType().Name}: {ex.Message}");
                await UpRecoverAsync();
            }
            UpLog($"--- {id} 終わり：{sw.Elapsed.TotalSeconds:0} 秒・NG {_upNg - ng0} ---");
        }
        // Setting this stops the beat timer on its next tick.
        _upDone = true;
        DemoPage.NoArForCheck = false;
        UpLog($"まとめ：OK {_upOk}・NG {_upNg}・UI の拍の最大の空き {_upMaxGapMs:0} ms・例外の溜め場 {AppLog.ReportCount}・{all.Elapsed.TotalSeconds:0} 秒・{ProcessMemory.Describe()}");
        UpLog("===== 終わり =====");
    }

    /// <summary>
    /// Must start every trial: it clears the per-trial gap and returns the baseline report count
    /// that UpSettleAsync subtracts.
    /// </summary>
    private static int UpBegin()
    {
        _upTrialGapMs = 0;
        return AppLog.ReportCount;
    }

    // 着いたことを見て——残りが無いか、例外が出ていないかを数える。
    private async Task<bool> UpSettleAsync(string tag, int reports0, string want = "home", Stopwatch? since = null)
    {
        // Without a caller's stopwatch, arrival time is measured from this call.
        since ??= Stopwatch.StartNew();
        // The location is matched by substring, so "home" matches a route such as "//home".
        bool arrived = await UpWait(() => UpWhere.Contains(want, StringComparison.Ordinal), 10000);
        long arriveMs = since.ElapsedMilliseconds;
        // The extra wait lets late navigation, sheets or exceptions show up before anything is
        // counted.
        await Task.Delay(1500);
        var nav = Shell.Current.Navigation;
        int pages = nav.NavigationStack.Count, modals = nav.ModalStack.Count;
        bool sheet = BottomSheet.IsOpen;
        bool popup = TierLock.Open != null;
        // An even EngineGeneration is read as the 3D engine having stopped. For destinations other
        // than home, this check is skipped.
        bool engineIdle = want != "home" || RbfxHostPage.EngineGeneration % 2 == 0;
        int reports = AppLog.ReportCount - reports0;
        // A pass needs all of these: arrival, exactly one page, no modal, no sheet, no popup, an
        // idle engine, no new reports, and a per-trial gap under 5000 ms.
        bool ok = arrived && pages == 1 && modals == 0 && !sheet && !popup && engineIdle && reports == 0 && _upTrialGapMs < 5000;
        UpJudge(ok, $"{tag}：着いた {(arrived ? $"{arriveMs} ms" : "10 秒で着かない（" + UpWhere + "）")}・頁 {pages}/{modals}・板 {(sheet ? "残る" : "無し")}・案内 {(popup ? "残る" : "無し")}・3D {(engineIdle ? "止まっている" : $"動いている（世代 {RbfxHostPage.EngineGeneration}）")}・例外 {reports}・拍の空き {_upTrialGapMs:0} ms");
        if (!ok) await UpRecoverAsync();
        return ok;
    }

    // 戻す——次の試しに、残りを持たないように。
    private async Task UpRecoverAsync()
    {
        try
        {
            // Layers are removed from the inside out: sheet, popup, then modals, before any page
            // navigation.
            if (BottomSheet.IsOpen) await BottomSheet.CloseAsync();
            if (TierLock.Open is { } l) { await PopupClose.SafeAsync(l); }
            while (Shell.Current.Navigation.ModalStack.Count > 0) await Shell.Current.Navigation.PopModalAsync(false);
            // The demo page's own back path is tried first. If 5 s pass without reaching home, the
            // code routes there directly.
            if (!UpWhere.Contains("home", StringComparison.Ordinal))
            {
                DemoPage.Instance?.PressBackHome();
                await UpWait(() => UpWhere.Contains("home", StringComparison.Ordinal), 5000);
            }
            if (!UpWhere.Contains("home", StringComparison.Ordinal))
                await Shell.Current.GoToAsync("//home");
            // Gives the home screen time to settle before the next trial.
            await Task.Delay(2000);
            UpLog($"戻した：頁 {UpWhere}・積み重なり {Shell.Current.Navigation.NavigationStack.Count}/{Shell.Current.Navigation.ModalStack.Count}");
        }
        catch (Exception ex) { UpLog("戻せない：" + ex.Message); }
    }

    // 板を開いて、出たボタンを押す
    private async Task<bool> UpPressSheetAsync(string genreId, string aid)
    {
        // An unknown genre returns false without opening anything.
        var g = _genres.FirstOrDefault(x => x.Id == genreId);
        if (g == null) return false;
        // This call is not awaited because its task may finish only when the sheet closes, so
        // readiness is polled instead.
        _ = OpenGenreSheetAsync(g);
        // Waits for the sheet to be open and for its buttons to be populated.
        if (!await UpWait(() => BottomSheet.IsOpen && _sheetButtons.Count > 0, 3000)) { UpLog($"{genreId}：板が出ない"); return false; }
        await Task.Delay(300);     // 板が出切ってから押す
        var b = _sheetButtons.FirstOrDefault(x => x.AutomationId == aid);
        // When the button is missing, the sheet is closed so it does not leak into the next trial.
        if (b == null)
        {
            UpLog($"{genreId}：板に {aid} が無い（{string.Join("／", _sheetButtons.Select(x => x.AutomationId))}）");
            await BottomSheet.CloseAsync();
            await Task.Delay(500);   // 畳み切ってから返る
            return false;
        }
        // A true result only means the press was sent, not that navigation followed.
        b.SendClicked();
        return true;
    }

    /// <summary>
    /// Gives each genre up to three entry points: intro, template, and first sample. The AR sample
    /// is added only when AR is available. A genre "talk" with sample "demo_narrated" yields
    /// "sheet_talk_sample_demo_narrated".
    /// </summary>
    private List<(string genre, string aid)> UpStarts()
    {
        var r = new List<(string, string)>();
        foreach (var g in _genres)
        {
            if (g.Intro != null) r.Add((g.Id, "sheet_" + g.Id + "_intro"));
            if (g.StartsHere.Any(s => s.Id == "template")) r.Add((g.Id, "sheet_" + g.Id + "_template"));
            var s = g.Samples.FirstOrDefault();
            if (s != null && (g.Id != "ar" || ArAvailable)) r.Add((g.Id, "sheet_" + g.Id + "_sample_" + s.Scene));
        }
        return r;
    }

    // いま作品の上に居る（ボタンを押した）ことを、いまの頁の型で読む
    private static bool OnDemo => Shell.Current.CurrentPage is DemoPage;

    // U1 作品へ行き、様々な待ちで ← を押したときに帰れるか
    private async Task U1Async(string id)
    {
        // Each entry point is tried once per delay, and every attempt is judged on its own.
        foreach (var (genre, aid) in UpStarts())
        {
            foreach (int delay in UpDelays)
            {
                int r0 = UpBegin();
                if (!await UpPressSheetAsync(genre, aid)) { UpJudge(false, $"{id} {aid}：押せない"); continue; }
                // A page that never opens is one NG, followed by recovery before the next attempt.
                if (!await UpWait(() => OnDemo, 10000)) { UpJudge(false, $"{id} {aid}：10 秒で作品の頁にならない（{UpWhere}）"); await UpRecoverAsync(); continue; }
                await Task.Delay(delay);
                var back = Stopwatch.StartNew();
                DemoPage.Instance?.PressBackHome();
                // Passing the back stopwatch keeps the wait before pressing out of the arrival
                // time.
                await UpSettleAsync($"{id} {aid} {delay} ms で ←", r0, "home", back);
            }
        }
    }

    // U2 作品の中で、様々に待って帯を押し、帯の先へ着けるか・帰れるか
    private async Task U2Async()
    {
        // Takes the first three samples or the pres intro, in genre order.
        var starts = UpStarts().Where(s => s.aid.Contains("_sample_") || s.aid == "sheet_pres_intro").Take(3).ToList();
        foreach (var (genre, aid) in starts)
        {
            // 3 starts × 3 destinations × 3 delays gives up to 27 trials.
            foreach (var dest in new[] { "home", "actor", "assets" })
            {
                foreach (int delay in new[] { 0, 200, 1500 })
                {
                    int r0 = UpBegin();
                    if (!await UpPressSheetAsync(genre, aid)) { UpJudge(false, $"U2 {aid}：押せない"); continue; }
                    if (!await UpWait(() => OnDemo, 10000)) { UpJudge(false, $"U2 {aid}：10 秒で作品の頁にならない"); await UpRecoverAsync(); continue; }
                    await Task.Delay(delay);
                    var gsw = Stopwatch.StartNew();
                    await AppChrome.GoAsync(dest);
                    await UpSettleAsync($"U2 {aid} {delay} ms で帯の {dest}", r0, dest, gsw);
                    // Non-home destinations are judged where they land, then routed home for the
                    // next trial.
                    if (dest != "home") { await Shell.Current.GoToAsync("//home"); await Task.Delay(1500); }
                }
            }
        }
    }

    // U3 連打 ×2——板も頁も2枚たまらず、帰れる
    private async Task U3Async()
    {
        // 板のボタンを2度
        foreach (var (genre, aid) in UpStarts().Where(s => s.aid.Contains("_sample_") || s.aid.EndsWith("_template", StringComparison.Ordinal)).Take(3))
        {
            int r0 = UpBegin();
            if (!await UpPressSheetAsync(genre, aid)) { UpJudge(false, $"U3 {aid}：押せない"); continue; }
            // The button is looked up again and pressed a second time 50 ms later; if the buttons
            // were cleared, nothing is pressed.
            await Task.Delay(50);
            var b = _sheetButtons.FirstOrDefault(x => x.AutomationId == aid);
            b?.SendClicked();
            await UpWait(() => OnDemo, 10000);
            await Task.Delay(3000);
            var nav = Shell.Current.Navigation;
            // A pass means one demo page is on top, with no stacked pages, no modal, and no sheet
            // left behind.
            UpJudge(nav.NavigationStack.Count == 1 && nav.ModalStack.Count == 0 && !BottomSheet.IsOpen && OnDemo,
                $"U3 {aid} を 50 ms で 2 回：作品の頁 {OnDemo}・頁 {nav.NavigationStack.Count}/{nav.ModalStack.Count}・板 {BottomSheet.IsOpen}");
            // 戻してから、次の穴へ
            DemoPage.Instance?.PressBackHome();
            await UpSettleAsync($"U3 {aid} の後の ←", r0, "home");
        }
        // カードを2度
        int r0b = UpBegin();
        var g = _genres.First();
        _ = OpenGenreSheetAsync(g);
        await Task.Delay(50);
        // A second open request for the same card, 50 ms after the first.
        _ = OpenGenreSheetAsync(g);
        await UpWait(() => BottomSheet.IsOpen, 3000);
        await Task.Delay(800);
        int sheets = BottomSheet.IsOpen ? 1 : 0;
        UpJudge(sheets == 1 && Shell.Current.Navigation.ModalStack.Count == 0,
            $"U3 カード「{g.Id}」を 50 ms で 2 回：板 {sheets} 枚・全面 {Shell.Current.Navigation.ModalStack.Count}");
        await BottomSheet.CloseAsync();
        await UpSettleAsync("U3 カードの 2 回押しの後", r0b, "home");
    }

    // U4 板が出ている間に閉じる・よそへ行く・別のカードを押す——板が残らないか
    private async Task U4Async()
    {
        var g = _genres.First();
        var g2 = _genres.Skip(1).First();
        // 板を出して畳む
        foreach (int delay in new[] { 0, 50, 200 })
        {
            int r0 = UpBegin();
            // The open task is kept so it can be awaited, capped at 5 s, so a stuck open cannot
            // hang the scene.
            var open = OpenGenreSheetAsync(g);
            await Task.Delay(delay);
            await BottomSheet.CloseAsync();
            await Task.WhenAny(open, Task.Delay(5000));
            await UpSettleAsync($"U4 板を出して {delay} ms で閉じる", r0);
        }
        // 板を出したまま帯の別の所へ
        int r0c = UpBegin();
        _ = OpenGenreSheetAsync(g);
        await UpWait(() => BottomSheet.IsOpen, 3000);
        var csw = Stopwatch.StartNew();
        // Navigates away while the sheet is up; the trial is judged at "actor", not at home.
        await AppChrome.GoAsync("actor");
        await UpSettleAsync("U4 板を出したまま帯のアクター", r0c, "actor", csw);
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(1500);
        // 板を出したまま別のカード
        int r0d = UpBegin();
        _ = OpenGenreSheetAsync(g);
        await UpWait(() => BottomSheet.IsOpen, 3000);
        _ = OpenGenreSheetAsync(g2);
        await Task.Delay(800);
        // Only logged; the settle call that follows gives the verdict.
        UpLog($"U4 板を出したまま別のカード：板 {(BottomSheet.IsOpen ? "出ている" : "無い")}・題 {g.Id}→{g2.Id}");
        await BottomSheet.CloseAsync();
        await UpSettleAsync("U4 板を出したまま別のカードの後", r0d, "home");
    }

    // U5 作品を開く途中で裏へ回して戻す——開き終えて帰れるか
    private async Task U5Async()
    {
        foreach (int at in new[] { 500, 1500, 3000 })
        {
            int r0 = UpBegin();
            // The completion source is assigned before the press so the demo page can report the
            // opened scene.
            var tcs = new TaskCompletionSource<string?>();
            DemoPage.StudioStarted = tcs;   // 開け切った報
            if (!await UpPressSheetAsync("talk", "sheet_talk_sample_demo_narrated")) { UpJudge(false, "U5：押せない"); continue; }
            await Task.Delay(at);
            UpLog($"U5 押して {at} ms で裏へ回す（Window.Stopped と同じ口）：頁 {UpWhere}");
            // Suspends the engine mid-open for 1000 + at % 2000 ms: 500 gives 1500, 1500 gives
            // 2500, and 3000 gives 2000.
            HostRuntimeState.SetEngineSuspended(true);
            await Task.Delay(1000 + at % 2000);
            HostRuntimeState.SetEngineSuspended(false);
            UpLog("U5 前へ戻した");
            // The scene counts as done only if the opening report arrives within 60 s.
            bool done = await Task.WhenAny(tcs.Task, Task.Delay(60000)) == tcs.Task;
            // Also requires that the opened scene is the pressed sample.
            bool ok = done && DemoPage.Instance?.OpenSceneIdForCheck == "demo_narrated";
            UpJudge(ok, $"U5 {at} ms で裏へ回して戻す：開き終えた {(done ? tcs.Task.Result : "60 秒で開かない")}・作品 {DemoPage.Instance?.OpenSceneIdForCheck}");
            await Task.Delay(1000);
            var bsw = Stopwatch.StartNew();
            DemoPage.Instance?.PressBackHome();
            await UpSettleAsync($"U5 {at} ms の後の ←", r0, "home", bsw);
        }
    }
}
