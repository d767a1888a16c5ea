/*
 * Runs four kinds of overlapping Shell navigation in each round and logs, per pattern and in
 * total, how many calls threw, how many sections were left with an unfinished pending navigation
 * outside the current one, and how many later navigations failed. Each navigation goes either
 * straight to GoToAsync or through ShellNav, depending on an environment variable. RunAsync reads
 * the settings and hands each pattern body to PatternAsync. PatternAsync runs the body, waits,
 * checks sections through reflection in StuckSections, and then walks a fixed cleanup route. The
 * three counters are static and never reset, so a second RunAsync call adds to the earlier totals.
 */
using Microsoft.Maui.Controls;
using NorroRia.Storage;

namespace NorroRia.Ui;

/// <summary>
/// 画面移動を立て続けに重ねたとき、移りが途中で立ち往生しないかを確かめる。
///
/// 巡ごとに 4 つの重ね方（A〜D）を走らせ、投げた例外・今の移りの外で途中のまま残った区画・
/// その後に移れなかった数 を 1 行ずつ出す。
///
/// 呼び方：ATOI_NAV_OVERLAP_MODE=raw なら直に GoToAsync、そうでなければ ShellNav。
/// 重ねの回数：ATOI_NAV_OVERLAP_ROUNDS（既定 3）。
/// </summary>
public static class NavOverlapCheck
{
    /// <summary>
    /// Only Thrown increments this, and only raw mode calls Thrown; PatternAsync compares it with a
    /// snapshot to get per-pattern counts.
    /// </summary>
    private static int _thrown;     // GoTo に渡した例外（あってはならない）
    /// <summary>
    /// Running sum of StuckSections results across every pattern and round.
    /// </summary>
    private static int _stuck;      // 移りが途中のまま残った区画（今の移り以外）
    /// <summary>
    /// Counts cleanup steps that were refused or ended somewhere other than their route.
    /// </summary>
    private static int _ng;         // その後の移りが通らなかった
    /// <summary>
    /// Set once at the start of RunAsync, before any Go call, and read by Go to choose its branch.
    /// </summary>
    private static bool _raw;       // 比較用：RunAsync 冒頭で設定する

    private static void Log(string m) => Console.WriteLine("[NavOverlap] " + m);

    /// <summary>アプリを起こしたあとに走らせる。</summary>
    public static async Task RunAsync()
    {
        _raw = Environment.GetEnvironmentVariable("ATOI_NAV_OVERLAP_MODE") == "raw";
        // A missing or non-numeric value falls back to 3, but zero or a negative number parses,
        // runs no rounds, and leaves only the summary.
        var rounds = int.TryParse(Environment.GetEnvironmentVariable("ATOI_NAV_OVERLAP_ROUNDS"), out var n) ? n : 3;
        Log($"===== 開始：呼び方 {(_raw ? "直に GoToAsync（直す前）" : "ShellNav（直した後）")}・{rounds} 巡 =====");
        await Task.Delay(3000);   // 初回の集め直しが終ろうとする頃に最初の重なりが来る

        for (var r = 1; r <= rounds; r++)
        {
            // A: 並びの決まった 3 つを、返事を待たずに立て続けに
            await PatternAsync(r, "A 同じ順番で 3 つ（アクター・作品・メイク）", () =>
            {
                // Go returns at once in both modes, so all three requests are issued before the
                // first one finishes.
                Go("//actor"); Go("//demo"); Go("//makeup");
                return Task.CompletedTask;
            });
            // B: 次の run を、直前の run が動き始めてから続けて
            await PatternAsync(r, "B 次の順番で続けて（作品 → メイク → アクター）", async () =>
            {
                Go("//demo");
                await Task.Yield();            // まだ動き出さない方が多い
                Go("//makeup");
                // Unlike the Yield above, 30 ms gives the second request a head start before the
                // third is issued.
                await Task.Delay(30);
                Go("//actor");
            });
            // C: 知らせ Navigated の中から次の run を投げる（移りは終わったあと＝外で始まる形）
            await PatternAsync(r, "C 頁が出た知らせの中で次へ（ホーム → アクター、出たらメイク）", async () =>
            {
                var shell = Shell.Current;
                void Hop(object? s, ShellNavigatedEventArgs e)
                {
                    // Unsubscribing first keeps the navigations issued here from firing this
                    // handler again.
                    shell.Navigated -= Hop;
                    Go("//makeup"); Go("//home");
                }
                shell.Navigated += Hop;
                Go("//actor");
                await Task.Delay(50);
                shell.Navigated -= Hop;        // 0.05 秒で出なかったら触れない
            });
            // D: 移りが始まる知らせ Navigating の中から次の run（出切らないうちに次が入る形）
            await PatternAsync(r, "D 移りが始まる知らせの中で次へ（作品へ移り始めたらアクター・メイク）", async () =>
            {
                var shell = Shell.Current;
                void Hop(object? s, ShellNavigatingEventArgs e)
                {
                    // Removed before issuing more, so the two new navigations do not re-enter this
                    // handler.
                    shell.Navigating -= Hop;
                    Go("//actor"); Go("//makeup");
                }
                shell.Navigating += Hop;
                Go("//demo");
                await Task.Delay(50);
                shell.Navigating -= Hop;
            });
        }

        Log($"まとめ：呼び方 {(_raw ? "raw" : "nav")}・投げた {_thrown}・途中のまま残った区画 {_stuck}・移れなかった {_ng}");
        Log("===== 終わり =====");
    }

    /// <summary>同じ場のいまの知らせの中から所在を切り替える。</summary>
    private static void Go(string location)
    {
        if (_raw)
        {
            Task t;
            // GoToAsync can throw before returning a task; that case is counted and no
            // continuation is attached.
            try { t = Shell.Current.GoToAsync(location); }
            catch (Exception ex) { Thrown(location, ex); return; }
            var source = location;
            // The faulted task is observed on the pool, and the count and log are then dispatched
            // to the main thread, so the increment happens there.
            t.ContinueWith(task =>
            {
                if (task.Exception is { } ex)
                    MainThread.BeginInvokeOnMainThread(() =>
                        Thrown(source, ex.GetBaseException()));
            }, TaskScheduler.Default);
            return;
        }
        // The task is discarded and Thrown is never reached, so in this mode _thrown stays
        // unchanged.
        _ = ShellNav.GoAsync(location, "重ねる確かめ");
    }

    /// <summary>投げた例外は計数する。比較する走り（ATOI_NAV_OVERLAP_MODE=raw）だけの差し替え。</summary>
    private static void Thrown(string location, Exception ex)
    {
        _thrown++;
        Log($"投げた（{location}）：{ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>1 つの重なりのかたまり。始まる前と、置く掃除の前に点検し、あとで呼び方の身軽さを見る。</summary>
    private static async Task PatternAsync(int round, string name, Func<Task> body)
    {
        // Snapshots let the final OK/NG line judge only what this pattern added.
        var thrownBefore = _thrown;
        var ngBefore = _ng;
        Log($"{round} 巡目 {name}");
        await body();
        await Task.Delay(9000);                // 重なったあとの落ち着きを待ち、須臾ぶんの呼び合いを流しておく

        // Checked after the long wait, so a transition that is still running normally has had time
        // to finish.
        var stuck = StuckSections();
        _stuck += stuck.Count;
        Log($"  → 投げた {_thrown - thrownBefore}・今の頁 {Shell.Current.CurrentState.Location}・途中のまま {(stuck.Count == 0 ? "なし" : string.Join("／", stuck))}");

        // 掃除：次の巡目に持ち越さない。同じ起動で次の巡目に入れる身軽さを見る（行き先で移れないときは落とさず数える）
        foreach (var route in new[] { "//home", "//actor", "//makeup", "//home" })
        {
            // Cleanup always goes through ShellNav, even in raw mode, so it measures whether the
            // app can still move no matter how the overlap was issued; for example, asking for
            // //actor and still being at //home after the wait counts one NG.
            var started = await ShellNav.GoAsync(route, "重ねる確かめの後");
            // //makeup is given 4000 ms to settle and the other routes 1200 ms.
            await Task.Delay(route == "//makeup" ? 4000 : 1200);
            var now = Shell.Current.CurrentState.Location.OriginalString;
            if (!started || !now.StartsWith(route, StringComparison.Ordinal))
            {
                _ng++;
                Log($"  NG {route} へ移れない（{(started ? "移った知らせはあった" : "断られた")}・今 {now}）");
            }
        }
        // OK only when this pattern left no stuck section, threw nothing new and added no NG.
        Log("  " + (stuck.Count == 0 && _thrown == thrownBefore && _ng == ngBefore ? "OK" : "NG") + " " + name);
    }

    /// <summary>今走っている移り（ShellItem の現在値だった区画）の外で完了していない移りが残っている区画。</summary>
    private static List<string> StuckSections()
    {
        // Reads PendingNavigationTask on every section of every ShellItem; an incomplete task
        // counts as stuck unless the section is the current item's current section, which is only
        // logged, and if the property is not found PendingProp is null and the list stays empty.
        var result = new List<string>();
        var shell = Shell.Current;     // MainThread のうえで
        foreach (var item in shell.Items)
            foreach (var section in item.Items)
                if (PendingProp?.GetValue(section) is Task task && !task.IsCompleted)
                {
                    // 今の移りは家の中（ShellItem の現在値から下っている）で続く——立ち往生とは呼ばない
                    if (ReferenceEquals(shell.CurrentItem?.CurrentItem, section))
                        Log($"  （今の区画 {section.Items.FirstOrDefault()?.Route} は移りの途中）");
                    else
                        result.Add(section.Items.FirstOrDefault()?.Route ?? section.Route);
                }
        return result;
    }

    /// <summary>移りがまだ終わっていない区画の印（ShellSection の公開されていない値・呼び方は分かっている）。</summary>
    private static readonly System.Reflection.PropertyInfo? PendingProp = typeof(ShellSection).GetProperty(
        "PendingNavigationTask",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
}
