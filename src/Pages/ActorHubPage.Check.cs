/*
 * Holds the shared parts of the headless self-check that runs when ATOI_AUTORUN is actor-studio:
 * failure and clipped-text counters, a polling wait, a screenshot folder in the temp directory,
 * and the current Shell route. ActorCheckAsync wraps the main run and always prints the totals.
 * OpenTailorForCheckAsync opens an actor and waits on a completion source that DemoPage fills.
 * ToolRoundTripAsync goes out to the makeup tool and back, then checks the look and the 3D init
 * count.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Pages;

// ヘッドレスの確認（ATOI_AUTORUN=actor-studio）。
public sealed partial class ActorHubPage
{
    private static bool _checkStarted;
    /// <summary>
    /// These are running totals of failures and clipped-text findings across every step, printed in
    /// the summary.
    /// </summary>
    private static int _ng, _clip;
    private static string ShotDir => Path.Combine(Path.GetTempPath(), "atoi_actor");
    private static void Log(string m) => Console.WriteLine(m);
    private static void Ng(string m) { _ng++; Log("[ActorCheck] NG " + m); }
    /// <summary>
    /// This is the current Shell route, which every wait below matches by ordinal prefix.
    /// </summary>
    private static string Where => Shell.Current.CurrentState.Location.OriginalString;

    private async Task ActorCheckAsync()
    {
        // An exception ends the run, but the finally block still clears the save name and prints
        // the totals.
        try { await ActorCheckCoreAsync(); }
        catch (Exception ex) { Ng("例外で止まった：" + ex); }
        finally
        {
            DemoPage.TailorNameForCheck = null;
            Log("[ActorCheck] 画の置き場：" + ShotDir);
            Log($"[ActorCheck] まとめ：NG {_ng}・字の欠け {_clip}");
            Log("[ActorCheck] ===== 終わり =====");
        }
    }

    private static async Task<bool> WaitAsync(Func<bool> cond, int seconds)
    {
        // It polls every 100 ms, so 15 seconds means 150 polls, and it tests once more after the
        // last delay before giving up.
        for (var i = 0; i < seconds * 10; i++)
        {
            if (cond()) return true;
            await Task.Delay(100);
        }
        return cond();
    }

    // 仕立ての画面から詳しい道具（メイク）へ行って戻り、外見と 3D の作り直しが 1 回かを見る
    private async Task ToolRoundTripAsync(DemoPage demo, JsonObject lookBefore)
    {
        // This is the 3D init count before leaving; after the return exactly one more init is
        // expected.
        var initBefore = demo.RbfxInitCountNow;
        var swTool = Stopwatch.StartNew();
        await demo.GoToToolAsync("makeup");
        if (!await WaitAsync(() => Where.StartsWith("//makeup", StringComparison.Ordinal), 15))
            Ng("メイクの頁へ行かない：" + Where);
        await Task.Delay(4000);
        var back = Shell.Current.CurrentPage?.GetVisualTreeDescendants().OfType<Button>()
            .FirstOrDefault(x => x.AutomationId == "chrome_back_makeup");
        if (back == null) Ng("メイクの頁に ← が無い");
        else ((IButtonController)back).SendClicked();
        if (!await WaitAsync(() => Where.StartsWith("//demo", StringComparison.Ordinal), 15))
            Ng("メイクの頁の ← で仕立ての画面に戻らない：" + Where);
        // The counters are read from DemoPage.Instance after the return, not from the page that
        // was passed in.
        demo = DemoPage.Instance!;
        await Task.Delay(1500);
        // 300 seconds is the five minutes named in the message.
        if (!await WaitAsync(() => demo.RbfxInitCountNow > initBefore && demo.TailorReadyForCheck, 300))
            Ng($"仕立ての画面に戻った後、5 分で開き直さない（3D の初期化 {demo.RbfxInitCountNow} 回目）");
        var look = demo.TailorLookForCheck;
        var same = look != null && ActorStore.SameAppearance(look, lookBefore);
        if (!same) Ng("詳しい道具から戻ると外見が違う");
        if (demo.RbfxInitCountNow != initBefore + 1)
            Ng($"詳しい道具から戻った 3D の初期化 {initBefore}→{demo.RbfxInitCountNow}（1 回のはず）");
        Log($"[ActorCheck] {(same && demo.RbfxInitCountNow == initBefore + 1 ? "OK" : "NG")} 詳しい道具（メイク）へ行って戻った " +
            $"{swTool.Elapsed.TotalSeconds:0.0} 秒・3D の初期化 {initBefore}→{demo.RbfxInitCountNow}・{ProcessMemory.Describe()}");
        demo.PressBackHome();
        if (!await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 15))
            Ng("← で一覧に戻らない：" + Where);
        await Task.Delay(1500);
    }

    private async Task<DemoPage?> OpenTailorForCheckAsync(string id)
    {
        // The completion source is published before OpenAsync so the tailoring screen can report
        // its result. _opening is cleared so an earlier open does not block this one.
        var tcs = new TaskCompletionSource<string>();
        DemoPage.TailorStarted = tcs;
        var sw = Stopwatch.StartNew();
        _opening = false;
        await OpenAsync(id);
        // 600000 ms is the ten-minute limit, and the result counts as success only when it starts
        // with 開いた.
        if (await Task.WhenAny(tcs.Task, Task.Delay(600000)) != tcs.Task)
        {
            Ng(id + "：10 分待っても仕立ての画面が開かない");
            return null;
        }
        var demo = DemoPage.Instance;
        if (demo == null || !tcs.Task.Result.StartsWith("開いた", StringComparison.Ordinal))
        {
            Ng(id + "：" + tcs.Task.Result);
            return null;
        }
        if (!await WaitAsync(() => demo.TailorReadyForCheck, 60))
        {
            Ng(id + "：60 秒待っても仕立ての画面が整わない");
            return null;
        }
        await Task.Delay(800);
        Log($"[ActorCheck] OK {id} を開いた {sw.Elapsed.TotalSeconds:0.0} 秒：{tcs.Task.Result}");
        return demo;
    }

    internal bool OpenFirstSampleTailorForCheck()
    {
        if (Samples.Count == 0) return false;
        // The open is started without waiting, so this returns at once; it returns false only when
        // there are no samples.
        _ = OpenAsync(Samples[0].Id);
        return true;
    }
}
