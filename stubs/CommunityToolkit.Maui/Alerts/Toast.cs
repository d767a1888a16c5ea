/*
 * Stands in for CommunityToolkit.Maui.Alerts.Toast. There is no toast view here: the text is
 * written to the app's log (the console) and the toast counts as shown for its duration, which
 * Show waits out unless the token ends it first.
 */
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

/// <summary>A short message shown for a while.</summary>
public class Toast : IToast
{
    string _text = "";
    ToastDuration _duration;

    /// <summary>Makes a toast; it shows only when <see cref="Show"/> is called. The text size only
    /// matters where a toast is drawn.</summary>
    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
        => new Toast { _text = message, _duration = duration };

    public async Task Show(CancellationToken token = default)
    {
        Console.WriteLine("[Toast] " + _text);
        try { await Task.Delay(_duration == ToastDuration.Long ? 3500 : 2000, token); }
        catch (OperationCanceledException) { }
    }
}
