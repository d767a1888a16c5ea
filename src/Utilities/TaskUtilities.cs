/*
 * Awaits a task without the caller awaiting it, sending any exception to the background log and
 * then to the optional handler.
 */
using NorroRia.Diagnostics;
using NorroRia.Services;

namespace NorroRia.Utilities;

public static class TaskUtilities
{
    /// <summary>
    /// The catch here is the only place the task's failure is observed.
    /// </summary>
    public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler? handler = null)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            AppLog.ReportBackground(ex, nameof(FireAndForgetSafeAsync));
            handler?.HandleError(ex);
        }
    }
}
