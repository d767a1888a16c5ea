/*
 * Runs an end-to-end check of the live slide mode and tallies each check as OK or NG through a
 * local helper that also logs it. It picks a slide source from environment variables, opens the
 * live scene, and drives pages with presenter commands at 300 ms and then 100 ms spacing. It then
 * checks that the stage plate shows each page, walks through the layouts, and covers pages past
 * ten when they exist. Finally it paces page turns for a set time to measure frame rate and
 * press-to-draw latency. The finally block always tears down and logs the totals, even after an
 * early return or an exception.
 */
using System.Globalization;
using NorroRia.Media;
using NorroRia.Utilities;
using Color = Microsoft.Maui.Graphics.Color;

namespace NorroRia.Pages;

public partial class DemoPage
{
/// <summary>
/// ライブのスライドを場面の板へ 1 頁ずつ送り、頁・並べ方・描画の速さを点検する。
/// </summary>
public async Task LiveSlidesShowcaseAsync()
{
    // Invariant culture keeps the duration parse and the decimal points in the logs independent of
    // the machine's locale.
    var cul = CultureInfo.InvariantCulture;
    Log("[LiveSlides] ===== ライブのスライド 開始 =====");
    int ok = 0, ng = 0;

    void Ok(bool pass, string what)
    {
        if (pass) ok++; else ng++;
        Log($"[LiveSlides] {(pass ? "OK" : "NG")} {what}");
    }

    // A non-empty pack variable wins; otherwise the semicolon list of files is used, with relative
    // entries resolved under VideoFitRoot().
    try
    {
        (bool haveSrc, string how) = Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_PACK") is { Length: > 0 } pk
            ? LiveSlidesFromPack(pk)
            : LiveSlidesFromFiles((Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_FILES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(f => Path.IsPathRooted(f) ? f : Path.Combine(VideoFitRoot(), f)).ToList());
        Log($"[LiveSlides] 選んだ：{(haveSrc ? "OK" : "NG")} {LiveSlidesLabel()} {how}");
        // Returning here still runs the finally block, so the end marker and counts are logged.
        if (!haveSrc) return;

        LiveSlidesPickButton.Text = LiveSlidesLabel();
        if (!await OpenSceneAsync(LiveSceneId()) || _player == null)
        {
            Log($"[LiveSlides] NG 場面を開けなかった: {StatusLabel.Text}");
            return;
        }
        // Both the clock and the running flag are set before slides begin.
        _clock = 0; _running = true;
        LiveSlidesBegin(Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_PHONE") == "1");
        Ok(_liveSlidesOn && _liveSlideCount > 0,
            $"ライブのスライド {_liveSlideCount} 枚・始まりは演者だけ（{_liveSlideView}）");
        // The pause lets the scene settle before the first screenshot.
        await Task.Delay(1500);

        string dir = FreshShotDirectory("atoi_live_slides");
        bool portrait = Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_PORTRAIT") == "1";
        Task Shot(string name) => CaptureShotAsync(dir, name, portrait);
        await Shot("0_actor_only");

        int[] periods = { 300, 100 };
        for (int pr = 0; pr < periods.Length; pr++)
        {
            int period = periods[pr];
            // Counters are snapshotted so that only this round's commands, moves and edge hits are
            // compared.
            int c0 = _liveSlideCmds, m0 = _liveSlideMoves, e0 = _liveSlideEdges;
            var pages = new List<int>();
            for (int n = 0; n < 10; n++)
            {
                PresenterInput.Raise(PresenterInput.Command.Next, "check");
                await Task.Delay(period);
                pages.Add(_liveSlidePage);
            }
            // Ten Next presses should stop on page ten, or on the last page of a shorter deck, in
            // a layout that is not Actor.
            bool hitEnd = _liveSlidePage == Math.Min(10, _liveSlideCount) && _liveSlideView != LiveSlideView.Actor;
            // Screenshots are taken only in the slower round, so the faster round does not add
            // capture time.
            if (period == periods[0]) await Shot($"1_page{_liveSlidePage:D2}_normal");
            for (int n = 0; n < 10; n++)
            {
                PresenterInput.Raise(PresenterInput.Command.Previous, "check");
                await Task.Delay(period);
                pages.Add(_liveSlidePage);
            }
            bool backToActor = _liveSlidePage == 0 && _liveSlideView == LiveSlideView.Actor;
            int cmds = _liveSlideCmds - c0, moves = _liveSlideMoves - m0, edges = _liveSlideEdges - e0;
            // Presses beyond the last slide count as edges in both directions. For example, with 7
            // slides there are 3 extra presses each way, so noBack is 6 and 14 moves are expected.
            // Math.Max keeps this at zero for decks of ten or more.
            int noBack = Math.Max(0, 10 - _liveSlideCount) * 2;
            Ok(hitEnd && backToActor && cmds == 20 && moves == 20 - noBack && edges == noBack,
                $"① 間 {period} ms：命令 {cmds}・動いた {moves}・端 {edges}・頁の並び {string.Join(",", pages)}（10 枚目まで行って演者だけへ戻る）");
        }

        // ③ 頁ごとに板の頁が合っているか。
        int bad = 0;
        // The loops above end on page 0, so this steps up one page at a time and compares the
        // first screen's plate index after a 120 ms wait.
        for (int page = 1; page <= _liveSlideCount; page++)
        {
            while (_liveSlidePage < page) LiveSlideStep(1, "check");
            await Task.Delay(120);
            string key = _scene!.StageSet.Screens[0].Key;
            if (_slidePlate.ShownIndex(key) != page) bad++;
        }
        Ok(bad == 0, $"頁ごとに板の頁が合う：食い違い {bad}");

        while (_liveSlidePage > 2) LiveSlideStep(-1, "check");
        SetLiveSlideView(LiveSlideView.Normal, "check");
        await Shot("2_normal");
        SetLiveSlideView(LiveSlideView.Small, "check");
        await Shot("3_small");
        SetLiveSlideView(LiveSlideView.Corner, "check");
        await Shot("4_corner");
        SetLiveSlideView(LiveSlideView.Actor, "check");
        // Stepping forward from the hidden Actor layout is expected to return the last visible
        // layout, Corner, and advance from page 2 to 3.
        await Shot("5_actor_hidden");
        LiveSlideStep(1, "check");
        await Shot("6_after_hidden_next");
        Ok(_liveSlidePage == 3 && _liveSlideView == LiveSlideView.Corner,
            $"演者だけで隠した後の次へ：頁 {_liveSlidePage}・並べ方 {_liveSlideView}（3・前の大きさ）");

        // Pages past ten are visited only in longer decks. In phone mode no video pages may load,
        // and each page must show its image on the plate.
        if (_liveSlideCount > 10)
        {
            bool rcv = Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_PHONE") == "1";
            Log(LVD + $"動画の頁 {_liveVideos.Count} 個（{(rcv ? "スマートフォン 1 台" : "受ける側")}）・流している {(LiveVideoShowing ? "はい" : "いいえ")}");
            if (rcv) Ok(_liveVideos.Count == 0, $"スマートフォン 1 台は動画を読まない：動画の頁 {_liveVideos.Count} 個");
            for (int page = 11; page <= _liveSlideCount; page++)
            {
                while (_liveSlidePage < page) LiveSlideStep(1, "check");
                await Shot($"7_page{page:D2}_{_liveSlideView.ToString().ToLowerInvariant()}");
                if (rcv) Ok(!LiveVideoShowing && _liveSlideView != LiveSlideView.Actor && _slidePlate?.ShownIndex(_scene!.StageSet.Screens[0].Key) == page,
                    $"{page} 頁：板に絵（並べ方 {_liveSlideView}・動画を流していない）");
            }
            while (_liveSlidePage > 3) LiveSlideStep(-1, "check");
        }

        SetLiveSlideView(LiveSlideView.Normal, "check");
        // The running flag is set again before the timed pass.
        _running = true;
        (double lm, double l95, double lx) = LatencyQuantiles(_liveSlideLatMs);
        // This figure covers every step taken so far and is only logged; the list is cleared so
        // that check ② measures only the paced pass.
        Log(string.Create(cul, $"[LiveSlides] ② の参考（①・並べ方の間。静止画の前後を含む）{_liveSlideLatMs.Count} 回：中央 {lm:0.0}・95% {l95:0.0}・最大 {lx:0.0} ms"));
        _liveSlideLatMs.Clear();

        // The duration is in seconds and defaults to 60. Unparsable text throws, and the catch
        // counts it as NG.
        double showD = double.Parse(Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_FPS_S") ?? "60", cul);
        _frameDts.Clear();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int dir2 = 1;
        // Every 2 s one page turn is raised, reversing direction at the last page and at page 1,
        // so the deck bounces between its ends.
        while (sw.Elapsed.TotalSeconds < showD)
        {
            await Task.Delay(2000);
            if (_liveSlidePage >= _liveSlideCount) dir2 = -1;
            else if (_liveSlidePage <= 1) dir2 = 1;
            PresenterInput.Raise(dir2 > 0 ? PresenterInput.Command.Next : PresenterInput.Command.Previous, "check");
        }
        var ds = _frameDts.ToList();
        // Frames divided by total frame time in seconds gives the rate. For example, 3600 frames
        // over 60 s gives 60 fps. The 1e-6 floor avoids dividing by zero when no frames were
        // recorded.
        double fps = (double)ds.Count / Math.Max(1e-6, ds.Sum());
        Ok(fps >= 55, string.Create(cul, $"④ 描画 {fps:0.0} fps（{ds.Count} コマ・コマの間 最大 {(ds.Count > 0 ? ds.Max() * 1000 : 0):0.0} ms・50ms 超え {ds.Count(d => d > 0.05)} 回）"));
        (double am, double a95, double ax) = LatencyQuantiles(_liveSlideLatMs);
        // This passes when the value logged as the median is at most 50 ms and the 95% value is at
        // most 100 ms.
        Ok(am <= 50 && a95 <= 100,
            string.Create(cul, $"② 押してから描くまで {_liveSlideLatMs.Count} 回：中央 {am:0.0}・95% {a95:0.0}・最大 {ax:0.0} ms"));
        Log($"[LiveSlides] 窓の作り：{(_slidePlate.Windowed ? "あり" : "なし")}・読んだ {_slidePlate.WindowLoads} 回・1 枚を読む最大 {_slidePlate.WindowLoadMaxMs:0.0} ms・{ProcessMemory.Describe()}");
    }
    catch (Exception e) { Log($"[LiveSlides] NG 例外: {e}"); ng++; }
    finally
    {
        // Always runs, so the live mode is ended and the running flag cleared on every path.
        LiveSlidesEnd();
        _running = false;
        Log($"[LiveSlides] 結果 OK {ok}・NG {ng}");
        Log("[LiveSlides] ===== ライブのスライド 終わり =====");
    }
}

}
