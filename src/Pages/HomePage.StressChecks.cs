/*
 * Two window and navigation stress checks run on HomePage. For each case, UpBegin returns a mark,
 * the code presses a sheet or a button through AutomationId lookups or
 * IButtonController.SendClicked, and then starts a Stopwatch. UpSettleAsync gets the case label,
 * that mark, the screen expected after the back press, and the stopwatch. DemoPage.StudioStarted
 * must hold a fresh TaskCompletionSource before each press, so the check can tell when the studio
 * has finished opening.
 */
using System.Diagnostics;
using NorroRia.Services;
using NorroRia.Ui;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class HomePage
{
    // ════════════════════════════════════════════════════════════════════
    //  U6 — 押したあとに 向き と 窓 を変えた。それでも開き終える
    // ════════════════════════════════════════════════════════════════════
    private async Task UpChromeChangedWhileLoading()
    {
        // Only the first window is used. If there is none, every size reads as 0.
        Window? win = Application.Current?.Windows.FirstOrDefault();
        (double W, double H) second = (win?.Width ?? 0, win?.Height ?? 0);
        // The change is made at two points after the press: 300 ms, while loading is still early,
        // and 1500 ms, later on.
        int[] lags = [300, 1500];

        foreach (int lag in lags)
        {
            int mark = UpBegin();
            TaskCompletionSource<string> started = new();
            // The new source is set before the press, so a completion that happens during the
            // press is not missed.
            DemoPage.StudioStarted = started;

            Stopwatch clock = new();        // 押してから
            if (!await UpPressSheetAsync("song", "sheet_song_sample_idol_chorus"))
            {
                UpJudge(false, "U6：押せない");
                // A failed press skips the rest of this lag, including the restore of the
                // orientation and window.
                continue;
            }

            await Task.Delay(lag);
            ChromeCheck.RequestOrientation(false, win);
            UpLog($"U6 押して {lag} ms で向き・窓を変えた：" +
                  $"{second.W:0}×{second.H:0} → {win?.Width ?? 0:0}×{win?.Height ?? 0:0}");

            // This waits at most 90 s. The run counts as opened only if StudioStarted completed
            // first, and its string result goes into the judgement text.
            Task done = await Task.WhenAny(started.Task, Task.Delay(90000));
            bool opened = done == started.Task;

            await Task.Delay(1500);
            // To pass, the page must have opened and must still show the idol_chorus scene after
            // the 1.5 s pause.
            bool kept = opened && DemoPage.Instance?.OpenSceneIdForCheck == "idol_chorus";
            UpJudge(kept,
                $"U6 {lag} ms：開き終えた {(opened ? started.Task.Result : "90 秒で開かない")}・" +
                $"頁 {Width:0}×{Height:0}");

            ChromeCheck.RequestOrientation(true, win, second);     // あとの題は心得どおりの向き・窓で
            await Task.Delay(2000);
            // The clock is restarted here, so it measures only from the back press to settling.
            clock = Stopwatch.StartNew();
            DemoPage.Instance?.PressBackHome();
            await UpSettleAsync($"U6 {lag} ms の後の ←", mark, "home", clock);
        }
    }

    // ════════════════════════════════════════════════════════════════════
    //  U12 — 遷移に飛ばされない
    // ════════════════════════════════════════════════════════════════════
    private async Task UpFastClicking()
    {
        // A gap of 0 ms presses back at the same moment the template list opens.
        int[] gaps = [0, 50, 200];            // 押して 0／50／200 ms で戻す
        foreach (int gap in gaps)
        {
            int mark = UpBegin();
            DemoPage.StudioStarted = new TaskCompletionSource<string>();

            Stopwatch clock = new();          // 押してから
            if (!await UpPressSheetAsync("talk", "sheet_talk_template"))
            {
                UpJudge(false, "U12：テンプレートを押せない");
                continue;
            }

            // The result of this 30 s wait is ignored, so the back press happens even if the panel
            // never opened.
            await UpWait(() => OnDemo && (DemoPage.Instance?.TemplatePanelOpenForCheck ?? false), 30000);

            await Task.Delay(gap);
            clock = Stopwatch.StartNew();
            Microsoft.Maui.Controls.Button? backStudio = DemoPage.Instance?.TemplateBackButtonForCheck;
            // The template's own back button is preferred. PressBackHome is used only when that
            // button is missing.
            if (backStudio != null) ((Microsoft.Maui.Controls.IButtonController)backStudio).SendClicked();
            else DemoPage.Instance?.PressBackHome();

            await UpSettleAsync($"U12 テンプレートの一覧を開いて {gap} ms で戻る", mark, "home", clock);
        }

        // ―― 設定 → ライセンス
        for (int pair = 1; pair <= 10; pair++)
        {
            int mark = UpBegin();
            await AppChrome.GoAsync("settings");
            // If navigation fails, UpRecoverAsync runs and the loop moves on to the next pair.
            if (!await UpWait(() => Shell.Current.CurrentPage is SettingsPage, 5000))
            {
                UpJudge(false, $"U12 設定 {pair}：設定の頁へ行けない");
                await UpRecoverAsync();
                continue;
            }
            await Task.Delay(300);
            Microsoft.Maui.Controls.Button? licOpen = Shell.Current.CurrentPage
                .GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Button>()
                .FirstOrDefault(b => b.AutomationId == "settings_licenses");
            if (licOpen != null)
            {
                ((Microsoft.Maui.Controls.IButtonController)licOpen).SendClicked();
                if (!await UpWait(() => Shell.Current.CurrentPage is LicensesPage, 5000))
                { UpJudge(false, $"U12 ライセンス {pair}/10：ライセンスの頁が開かない（{UpWhere}・{Shell.Current.CurrentPage?.GetType().Name}）"); await UpRecoverAsync(); continue; }

                Stopwatch clock = Stopwatch.StartNew();
                Microsoft.Maui.Controls.Button? back = Shell.Current.CurrentPage
                    .GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Button>()
                    .FirstOrDefault(b => b.AutomationId?.StartsWith("chrome_back_", StringComparison.Ordinal) ?? false);
                if (back != null) ((Microsoft.Maui.Controls.IButtonController)back).SendClicked();
                else UpLog("U12：ライセンスの頁に ← が無い");
                // Back from licences should land on settings, not home.
                await UpSettleAsync($"U12 ライセンスを開いてすぐ ← {pair}/10", mark, "settings", clock);
            }
            else
            {
                UpLog("U12：設定の頁にライセンスの行を開く口が無い（飛ばす）");
                // Without a licence button, the remaining pairs cannot run, so the whole loop
                // stops.
                break;
            }

            // Each pair starts again from home.
            await Shell.Current.GoToAsync("//home");
            await Task.Delay(800);
        }
    }

}
