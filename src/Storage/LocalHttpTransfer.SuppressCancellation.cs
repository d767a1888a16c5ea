/*
 * Lets a request handler finish a reply that its time limit cut short: the awaited task's
 * cancellation is swallowed, while any other failure still surfaces.
 */
namespace NorroRia.Storage;

public static partial class LocalHttpTransfer
{
    /// <summary>取り消しで終わった時は何もしない（ほかの失敗はそのまま投げる）。</summary>
    internal static async Task SuppressCancellation(this Task task)
    {
        try { await task; }
        catch (OperationCanceledException) { }
    }
}
