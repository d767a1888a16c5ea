/*
 * Runs a chosen list of exception scenarios in order and records how many new reports each one
 * adds, using the change in AppLog.ReportCount before and after the step. Step names come from
 * ATOI_EXTEST, and results go to a folder named after ATOI_EXTEST_TAG, so launches with different
 * tags keep separate results. Steps that end the process call WriteList first, so list.tsv and the
 * copied files already exist when the app goes down. WriteList copies the outbox JSON files and
 * ring logs into the result folder and writes one tab-separated row per report.
 */
using System.Text.Json;
using NorroRia.Utilities;

namespace NorroRia.Diagnostics;

/// <summary>
/// 例外経路の受入れ試験。ATOI_EXTEST=caught,crash,…（既定は
/// "caught,faf,task,sync"。落ちる試しは種類ごとに起動し直す）。結果は
/// <see cref="OutDir"/> に書く（ATOI_EXTEST_TAG で種類ごとに分ける）。クラッシュ確認を挟む試しは
/// 書いた後に落ちる。
/// </summary>
public static class ExceptionTest
{
    // abort()。.NET はこれを捕まえられず終了する
    [System.Runtime.InteropServices.DllImport("/usr/lib/libSystem.dylib", EntryPoint = "abort")]
    private static extern void NativeAbort();

    private static void Log(string m) => System.Console.WriteLine($"[ExTest] {m}");

    /// <summary>
    /// With ATOI_EXTEST_TAG unset this is the temp folder plus atoi_ex_test/default, so untagged
    /// launches overwrite each other's results.
    /// </summary>
    public static string OutDir()
    {
        string tag = Environment.GetEnvironmentVariable("ATOI_EXTEST_TAG") ?? "default";
        return Path.Combine(Path.GetTempPath(), "atoi_ex_test", tag);
    }

    public static async Task RunAsync()
    {
        // Empty and whitespace-only entries are dropped, so "caught, ,faf" gives two steps. Names
        // are matched case-sensitively, and an unknown name only logs a message.
        string[] steps = (Environment.GetEnvironmentVariable("ATOI_EXTEST") ?? "caught,faf,task,sync")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string dir = OutDir();
        Directory.CreateDirectory(dir);
        Log($"===== 開始：{string.Join(",", steps)}・溜め場 {AppLog.OutboxDir}・この起動で溜めた {AppLog.ReportCount} 件 =====");

        // 起動直後の処理が進むまで待つ
        await Task.Delay(3000);

        foreach (string step in steps)
        {
            // The count is taken again for each step, so the figure logged at the end covers only
            // this step and its 800 ms wait. A report that arrives later is counted under the next
            // step.
            int before = AppLog.ReportCount;
            Log($"--- {step}");
            switch (step)
            {
                case "caught":
                    try { ThrowForTest("caught"); }
                    catch (Exception ex) { AppLog.Caught(ex, "ExceptionTest.caught"); }
                    break;
                case "faf":
                    TaskUtilities.FireAndForgetSafeAsync(Task.Run(() => ThrowForTest("faf")), null);
                    break;
                case "task":
                    // 捨てられたタスクで投げる（観測されるのはファイナライザ経由）
                    StartUnobserved();
                    // 溜まるまで GC を促す（回数には上限を設ける）
                    for (int i = 0; i < 4 && AppLog.ReportCount == before; i++)
                    {
                        await Task.Delay(500);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    break;
                case "sync":
                    try { ThrowForTest("sync"); }
                    catch (Exception ex) { AppLog.ReportUnhandled(ex, "ExceptionTest.sync"); }
                    break;
                case "crash":
                    // Nothing after the throw runs if the crash works; the NG line is logged only
                    // if the app survives 5 seconds.
                    WriteList(dir);
                    Log("UI のスレッドで受け手の無い例外を投げる（ここで落ちる）");
                    await Task.Delay(500);
                    MainThread.BeginInvokeOnMainThread(() => ThrowForTest("crash"));
                    await Task.Delay(5000);
                    Log("NG 落ちなかった");
                    break;
                case "asyncvoid":
                    WriteList(dir);
                    Log("async void の中で投げる（ここで落ちる）");
                    await Task.Delay(500);
                    AsyncVoidThrow();
                    await Task.Delay(5000);
                    Log("NG 落ちなかった");
                    break;
                case "native":
                    WriteList(dir);
                    Log("C の abort() を呼ぶ（ここで落ちる。次の起動で「前回は落ちた」）");
                    // Nothing after NativeAbort runs, and no managed handler sees it, so Flush has
                    // to come first.
                    AppLog.Flush();
                    await Task.Delay(500);
                    NativeAbort();
                    break;
                case "clear":
                    // 溜め場の json を消す
                    foreach (string f in Directory.GetFiles(AppLog.OutboxDir, "*.json"))
                        File.Delete(f);
                    Log("溜め場を空にした");
                    break;
                // This step does nothing by itself; it lets a launch simply list what an earlier
                // crashing launch left in the outbox.
                case "check":
                    break;
                default:
                    Log($"知らない試し {step}");
                    break;
            }
            await Task.Delay(800);
            Log($"{step}：この起動で溜めた {AppLog.ReportCount - before} 件");
        }

        WriteList(dir);
        // done.txt is written only when every step returns, so a crashing launch leaves none in
        // its tag folder.
        File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("o"));
        Log("===== 終わり =====");
    }

    /// <summary>
    /// NoInlining keeps ThrowForTest as its own frame in recorded stack traces.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ThrowForTest(string kind) => throw new InvalidOperationException($"EX-1 の試し：{kind}");

    /// <summary>
    /// Starting the task in a separate method keeps any reference to it out of RunAsync's state
    /// machine, so the GC can collect it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void StartUnobserved() => _ = Task.Run(() => ThrowForTest("task"));

    /// <summary>
    /// The exception is thrown after the first await, so it has no Task to be stored in, and
    /// AsyncVoidThrow has already returned to RunAsync.
    /// </summary>
    private static async void AsyncVoidThrow()
    {
        await Task.Delay(100);
        ThrowForTest("asyncvoid");
    }

    /// <summary>結果を一覧に書く（クラッシュ確認を挟む試しは、落ちる前に書いておく）</summary>
    private static void WriteList(string dir)
    {
        try
        {
            // 溜め場の中身を結果の場所に複製しておく
            string copyDir = Path.Combine(dir, "outbox");
            Directory.CreateDirectory(copyDir);

            var rows = new List<string>
            {
                "file\tseverity\tsource\tfingerprint\ttype\tmessage\tframes",
            };
            // 並びは名前の昇順に固定する
            foreach (string f in Directory.GetFiles(AppLog.OutboxDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                File.Copy(f, Path.Combine(copyDir, Path.GetFileName(f)), overwrite: true);
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(f));
                var r = doc.RootElement;
                // A missing key gives an empty string. Tabs and newlines become spaces, so each
                // report stays on one row with seven columns.
                string S(string k) => r.TryGetProperty(k, out var p) ? p.ToString().Replace('\t', ' ').Replace('\n', ' ') : "";
                // Only the first three frames are kept; for example, ["a","b","c","d"] becomes "a
                // < b < c".
                string frames = r.TryGetProperty("frames", out var ef)
                    ? string.Join(" < ", ef.EnumerateArray().Take(3).Select(x => x.GetString()))
                    : "";
                rows.Add($"{Path.GetFileName(f)}\t{S("severity")}\t{S("source")}\t{S("fingerprint")}\t{S("type")}\t{S("message")}\t{frames}");
            }
            File.WriteAllLines(Path.Combine(dir, "list.tsv"), rows);
            foreach (string name in new[] { "ring.log", "ring_prev.log" })
                if (File.Exists(Path.Combine(AppLog.Dir, name)))
                    File.Copy(Path.Combine(AppLog.Dir, name), Path.Combine(dir, name), overwrite: true);
            // The header row is left out of the count.
            Log($"溜め場 {rows.Count - 1} 件 → {dir}/list.tsv");
        }
        catch (Exception e) { Log($"一覧を書けない：{e.Message}"); }
    }
}
