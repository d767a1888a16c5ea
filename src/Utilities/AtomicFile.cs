/*
 * Writes files by filling a randomly named sibling temp file and then moving it over the target,
 * so the target is only replaced by a fully written file. Moves retry on transient errors with
 * short sleeps, and temp files are deleted when a step fails.
 */
namespace NorroRia.Utilities;

/// <summary>
/// 一時ファイルに全体を書いてから置き換えるための道具。
/// </summary>
public static class AtomicFile
{
    /// <summary>後でリネームする一時ファイルの経路。元の名前に乱数 8 桁と拡張子を足す。</summary>
    public static string TempPath(string path, string ext = ".tmp")
        => path + "." + System.Guid.NewGuid().ToString("N")[..8] + ext;

    /// <summary>一時ファイルで置き換える。使用中で失敗した時は 20、40、80、150、250 ミリ秒を空けて再試行し、
    /// それでも失敗した時は一時ファイルを消して例外を投げ直す。</summary>
    public static void Commit(string tmp, string path)
    {
        try { WithRetry(() => File.Move(tmp, path, overwrite: true)); }
        catch { TryDelete(tmp); throw; }
    }

    /// <summary>置き換え先がまだ無い時だけ一時ファイルを置く。
    /// 置き換え先が既にあれば一時ファイルを消すだけにする。
    /// 置けた時は true。</summary>
    public static bool CommitOrKeep(string tmp, string path)
    {
        bool placed = false;
        try
        {
            WithRetry(() =>
            {
                if (File.Exists(path)) return;
                // overwrite false keeps an existing target; if the move fails because the target
                // appeared meanwhile, the attempt ends without placing.
                try { File.Move(tmp, path, overwrite: false); placed = true; }
                catch (IOException) when (File.Exists(path)) { }  // 差し替え先が入ってきた競合
            });
            return placed;
        }
        finally
        {
            // Runs on every path; after a successful move the temp no longer exists, so this only
            // removes an unplaced temp.
            TryDelete(tmp);
        }
    }

    private static void WithRetry(System.Action act)
    {
        int[] delays = [20, 40, 80, 150, 250];
        // Five delays give up to six attempts; after the fifth retry, or on a non-transient error,
        // the exception escapes.
        for (int i = 0; ; i++)
        {
            try { act(); return; }
            catch (System.Exception ex) when (i < delays.Length && IsBusy(ex))
            {
                Thread.Sleep(delays[i]);
            }
        }
    }

    /// <summary>使用中など一時的な失敗か。ファイルやフォルダが無い時と経路が長すぎる時は除く。</summary>
    private static bool IsBusy(System.Exception ex) =>
        ex is UnauthorizedAccessException
        || (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException);

    /// <summary>非同期の文章保存（一時ファイルに全体を書いてから置き換え）。</summary>
    public static async Task WriteAllTextAsync(string path, string text)
    {
        var tmp = TempPath(path);
        try { await File.WriteAllTextAsync(tmp, text); }
        catch { TryDelete(tmp); throw; }
        Commit(tmp, path);
    }

    private static void TryDelete(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }
}
