/*
 * Runs a screenshot plan read from the environment: it first sizes the window so the page reaches
 * a target size, then handles each plan entry in one of three ways. An entry either shoots the
 * home page, goes to a route and shoots it, or opens a demo page through GoAsync and shoots that.
 * Every step waits a fixed time for the screen to settle before saving a still, and the home and
 * demo cases also write a small JSON file beside the image. A failure adds to ng instead of
 * stopping the run, and each entry's exceptions are caught so the later entries still run. The
 * demo case depends on a DemoPage static completion source being set before navigation starts.
 */
using System;                                           // Stringなどの基本機能
using System.Collections.Generic;                       // List・Dictionaryなどの集まりを使う機能
using System.Diagnostics;                             // Stopwatch（かかった時間を測る）の機能
using System.IO;                                        // ファイル・フォルダの読み書きの機能
using System.Linq;                                      // 集まりに問い合わせをかける機能
using System.Net;                                       // ネットの土台（IPアドレスなど）
using System.Net.Http;                                  // ネットに文を送る・返すの機能
using System.Net.NetworkInformation;                    // LANのケーブルかどうか調べる機能
using System.Net.Sockets;                               // ネットのコンセント（AtoIManagerとの窓口）
using System.Text;                                      // 文字を並べる機能
using System.Text.Json;                                 // JSONを読む・作る機能
using System.Text.Json.Serialization;                   // JSONの読み書きに目印を付ける機能
using System.Text.RegularExpressions;                   // 文字の形（正規表現）で探す・置き換える機能
using NorroRia.Ui;                                    // 広域部品（タブをブロックに変える係）
using QRCoder;                                          // QR画像を作る道具（QRCoder）
using SixLabors.ImageSharp;                             // 画像を読む・切るの道具

namespace NorroRia.Pages;                             // このファイルがNorroRiaのPagesの住所

public partial class HomePage : ContentPage             // ホームの画面
{
    // 環境変数 ATOI_STORE_SHOTS の予定どおりに頁を開いて撮り、棚（atoi_store_shots）へ画と置き方（JSON）を置く
    public static async System.Threading.Tasks.Task StoreShotRunAsync(HomePage home)
    {
        // Every image and JSON file goes into this one folder; CreateDirectory does nothing when
        // the folder already exists.
        string dir = StoreShotDir;                      // 棚の住所
        Directory.CreateDirectory(dir);                 // 無ければ作る
        int ng = 0;                                     // 撮れなかった数
        // A missing variable becomes an empty string, which gives no plan entries, so the run only
        // writes its log lines.
        string plan = Environment.GetEnvironmentVariable("ATOI_STORE_SHOTS") ?? "";
        Log($"[StoreShots] 始め：{plan}");               // 確かめる目印
        await System.Threading.Tasks.Task.Delay(2500);  // 画ができ上がるのを待つ
        // 窓の寸法（ATOI_STORE_WIN = "幅,高さ"）。頁がこの寸法になるように窓を合わせる
        string[] win = (Environment.GetEnvironmentVariable("ATOI_STORE_WIN") ?? "").Split(',');
        // Resizing happens only when the value has exactly two comma-separated parts; for example
        // "1280,800" gives ww 1280 and wh 800.
        if (win.Length == 2)
        {
            var window = home.Window;
            if (
                window is not null
                && double.TryParse(win[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ww)
                && double.TryParse(win[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double wh)
            )
            {
                // The border is measured again on every pass because a resize can change it; after
                // three passes the run goes on whether or not the size was reached.
                for (int k = 0; k < 3; k++)             // 寸法は3回まで付け直す
                {
                    // Window size minus page size is the frame. A window of 1300×860 holding a
                    // page of 1280×800 gives dw 20 and dh 60, so a target of 1280×800 sets the
                    // window to 1300×860.
                    double dw = window.Width - home.Width,  // 飾り枠の横
                        dh = window.Height - home.Height;   // 飾り枠・題の縦
                    window.Width = ww + dw; window.Height = wh + dh;
                    await System.Threading.Tasks.Task.Delay(2500);
                    Log(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[StoreShots] 窓 {window.Width:0.#}×{window.Height:0.#}・頁 {home.Width:0.#}×{home.Height:0.#}（{ww:0}×{wh:0} のはず）"));
                    // Both sides must be within 0.6 pt of the target to stop early.
                    if (Math.Abs(home.Width - ww) < 0.6 && Math.Abs(home.Height - wh) < 0.6)
                        break;                          // 着いた
                }
            }
        }
        // Empty entries are dropped and spaces are trimmed, so "a|home; ;b|route:x" gives two
        // entries.
        string[] plans = plan.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);   // 撮る予定
        for (int i = 0; i < plans.Length; i++)         // 一枚ずつ
        {
            // Fields are positional, as in "shot1|actor:x|3.5|end|1"; missing fields fall back to
            // action "home", pause 0, an empty tab and no 3D.
            string[] pg = plans[i].Split('|');          // 名前|したいこと|撮る刻み|しおり|3Dを出すか
            string name = pg[0], act = pg.Length > 1 ? pg[1] : "home";
            // A pause that does not parse becomes 0.
            double pause = pg.Length > 2 && double.TryParse(pg[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pp) ? pp : 0;   // 撮る刻み（秒）
            var tab = pg.Length > 3 ? pg[3] : "";       // しおり。end/id:など
            bool three = pg.Length > 4 && pg[4] == "1"; // 3Dを出す指図が入っているか
            try
            {
                if (act == "home")                      // ホーム頁＝土台
                {
                    await System.Threading.Tasks.Task.Delay(1500);   // 画ができ上がるのを待つ
                    // SaveShot returning null is treated as a failed shot.
                    string still = await NorroRia.Ui.ChromeCheck.SaveShot(home.Content, "atoi_store_shots", name);
                    string jsonPath = Path.Combine(dir, name + ".json");   // 置き方の箱
                    // Invariant culture keeps the decimal point as '.' whatever the system locale
                    // is.
                    await File.WriteAllTextAsync(jsonPath, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"{{\"page_w\":{home.Width:0.###},\"page_h\":{home.Height:0.###}}}"));   // 頁の幅と高さ
                    Log($"[StoreShots] {(still == null ? "NG" : "OK")} {name}：ホーム");
                    if (still == null) ng++;
                }
                else if (act.StartsWith("route:", StringComparison.Ordinal))   // 場所を変えて撮る
                {
                    // Substring(6) removes the "route:" prefix before navigating.
                    await NorroRia.Ui.AppChrome.GoAsync(act.Substring(6));   // 送る
                    await System.Threading.Tasks.Task.Delay(6000); // 次の頁を組み終わるまで待つ
                    Page page = Shell.Current.CurrentPage;
                    // Scrolling only happens when the tab is "end" or starts with "id:"; any other
                    // tab value is ignored on this path.
                    if ((tab == "end" || tab.StartsWith("id:", StringComparison.Ordinal)) && page is not null)
                    {
                        System.Collections.Generic.IEnumerable<ScrollView> scrollCandidates =
                            page.GetVisualTreeDescendants().OfType<ScrollView>();
                        // A ScrollView whose AutomationId is "sub_scroll" is preferred; otherwise
                        // the first one in tree order is used.
                        ScrollView sub = scrollCandidates
                            .OrderBy(x => x.AutomationId == "sub_scroll" ? 0 : 1)
                            .FirstOrDefault();
                        if (sub is not null && sub.Content is not null)   // 送る窓（末端か、しおりの所まで）
                        {
                            // For "id:" tabs the prefix is removed and the rest is matched
                            // against AutomationId.
                            Element tgt = tab == "end" ? sub.Content
                                : page.GetVisualTreeDescendants().OfType<Element>()
                                    .FirstOrDefault(x => x.AutomationId == tab.Substring(3));
                            if (tgt is not null)
                            {
                                await sub.ScrollToAsync(tgt, tab == "end" ? ScrollToPosition.End : ScrollToPosition.Start, false);
                            }
                            await System.Threading.Tasks.Task.Delay(1500);
                            // The log shows whether the target was missing, together with the
                            // final scroll position, the content height and the viewport height.
                            Log(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[StoreShots] 送った {name}：{tab}{(tgt is null ? "（無い）" : "")} 位置 {sub.ScrollY:0}／中身 {sub.ContentSize.Height:0}・窓 {sub.Height:0}"));
                        }
                    }
                    // Only a ContentPage has a root to shoot; any other page leaves stillPath null
                    // and counts as a failure.
                    VisualElement? root = (page as ContentPage)?.Content;   // 頁の外箱
                    string? stillPath = root is null ? null
                        : await NorroRia.Ui.ChromeCheck.SaveShot(root, "atoi_store_shots", name);
                    Log($"[StoreShots] 撮ってよい {name}：{act}・頁 {page?.GetType().Name}・{pause:0} 秒置く");
                    // The still is already saved at this point, so the pause here only delays the
                    // next step, and never for less than 1 second.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(Math.Max(pause, 1))); // 少なくとも1秒置く
                    Log($"[StoreShots] {(stillPath == null ? "NG" : "OK")} {name}：{act}");
                    if (stillPath == null) ng++;
                    // Going back home makes each entry start from the home page.
                    await NorroRia.Ui.AppChrome.GoAsync("home");   // ホームへ戻る
                    await System.Threading.Tasks.Task.Delay(2500);   // 戻り終えるのを待つ
                }
                else
                {                                       // 演者・studioなどの頁を開いて撮る
                    Stopwatch watch = Stopwatch.StartNew();   // かかった時間
                    // The completion source has to be in place before GoAsync so the opening page
                    // can complete it; "actor:" entries use TailorStarted and all others use
                    // StudioStarted.
                    var tcsCheck = new System.Threading.Tasks.TaskCompletionSource<string>();   // 開いたしるし
                    if (act.StartsWith("actor:", StringComparison.Ordinal)) DemoPage.TailorStarted = tcsCheck;   // 演者
                    else DemoPage.StudioStarted = tcsCheck;                      // studioなどの頁
                    home._moving = false;                   // ホームを動ける状態へ戻す
                    await home.GoAsync(act);                // 頁が開く
                    // The signal races a 600000 ms timeout. On timeout dp stays null and continue
                    // skips straight to the next entry.
                    var first = await System.Threading.Tasks.Task.WhenAny(tcsCheck.Task, System.Threading.Tasks.Task.Delay(600000));  // 最大10分待つ
                    DemoPage dp = first == tcsCheck.Task ? DemoPage.Instance : null;   // 開いた頁
                    if (dp is null) { ng++; Log($"[StoreShots] NG {name}：開かない"); continue; }
                    // This polls every 500 ms, up to 600 times (300 s), and carries on even if the
                    // page never reports ready.
                    for (int k = 0; k < 600 && !dp.StoreShotReady; k++)       // 頁の用意が終わるのを待つ（最大5分）
                        await System.Threading.Tasks.Task.Delay(500);
                    await System.Threading.Tasks.Task.Delay(2000);
                    dp.StoreShotPauseAt(pause);             // 置く姿が出る所で止める
                    if (tab.Length > 0) dp.ShowTabForCheck(tab);   // しおりを開く
                    if (three) await dp.StoreShotPlanAsync(true);   // 3D撮りの用意
                    await System.Threading.Tasks.Task.Delay(2500);
                    // Pausing again after the tab and 3D setup holds the same time point before
                    // the shot is taken.
                    dp.StoreShotPauseAt(pause);             // もう一度同じ所で止める
                    await System.Threading.Tasks.Task.Delay(1500);
                    VisualElement? still = dp.Content;      // 頁の中身
                    string? stillPath = still is null ? null : await NorroRia.Ui.ChromeCheck.SaveShot(still, "atoi_store_shots", name);
                    // When the 3D flag is not set, the rectangle is null, so no 3D still is made and
                    // the JSON gets zeros for x, y, w and h.
                    Rect? rectForPage = three ? dp.StoreShot3DRect() : null;   // 3Dの枠
                    double pageShotWidth = still is null ? 0 : still.Width;
                    double pageShotHeight = still is null ? 0 : still.Height;
                    string jsonStill = "";
                    // Checking for a positive page width prevents a division by zero in the scale.
                    if (stillPath is not null && rectForPage is Rect stillRect && pageShotWidth > 0)
                    {
                        var meta = SixLabors.ImageSharp.Image.Identify(stillPath);   // 画の寸法
                        // The scale is pixels per point: a 2560 px image of a 1280 pt page gives
                        // 2.0, so a 400×300 rectangle becomes 800×600 px.
                        double stillScale = meta.Width / pageShotWidth;   // pt→画の比
                        int sx = (int)Math.Round(stillRect.Width * stillScale), sy = (int)Math.Round(stillRect.Height * stillScale);
                        string stillPath3d = Path.Combine(dir, name + "_3d.png");
                        // A failed 3D still adds to the failure count, but the main still stays
                        // saved.
                        if (await dp.TryCaptureStoreStillAsync(sx, sy, stillPath3d)) jsonStill = Path.GetFileName(stillPath3d);   // 撮った3Dの画
                        else ng++;
                    }
                    string jsonPath = Path.Combine(dir, name + ".json");   // 置き方の箱
                    // The JSON holds the page size, the rectangle (zeros when there is none), the
                    // 3D file name or an empty string, the pause, the action and the tab.
                    await File.WriteAllTextAsync(jsonPath, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"{{\"page_w\":{pageShotWidth:0.###},\"page_h\":{pageShotHeight:0.###},\"x\":{(rectForPage?.X ?? 0):0.###},\"y\":{(rectForPage?.Y ?? 0):0.###},\"w\":{(rectForPage?.Width ?? 0):0.###},\"h\":{(rectForPage?.Height ?? 0):0.###},\"still\":\"{jsonStill}\",\"t\":{pause:0.###},\"start\":\"{act}\",\"tab\":\"{tab}\"}}"));
                    Log($"[StoreShots] {(stillPath == null ? "NG" : "OK")} {name}：{act} 時刻 {pause:0.0}・タブ {tab}・3D {(rectForPage is Rect r ? $"{r.X:0},{r.Y:0} {r.Width:0}×{r.Height:0}" : "なし")}・{watch.Elapsed.TotalSeconds:0} 秒");
                    // Together with the 3D failure above, one entry can add two to the failure
                    // count.
                    if (stillPath == null) ng++;
                    // The 3D setup is undone only after both stills are taken.
                    if (three) await dp.StoreShotPlanAsync(false);   // 3D撮りの用意を元に戻す
                    dp.PressBackHome();         // ホームへ戻す
                    await System.Threading.Tasks.Task.Delay(2500);   // 戻って置き終わるのを待つ
                    // Collecting twice around the finalizer wait frees what the closed page held
                    // before the next entry opens.
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();   // 閉じた頁の道具を片付ける
                }
            }
            catch (Exception e) { ng++; Log($"[StoreShots] NG {name}：{e.GetType().Name} {e.Message}"); }
        }
        Log($"[StoreShots] 画の置き場：{dir}");
        // The total covers all entries; 0 means every shot was saved.
        Log($"[StoreShots] まとめ：NG {ng}");
        Log("[StoreShots] ===== 終わり =====");
    }
}
