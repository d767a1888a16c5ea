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
    public string Text { get; init; } = "";
    public ToastDuration Duration { get; init; } = ToastDuration.Short;
    public double TextSize { get; init; } = 14;

    /// <summary>Makes a toast; it shows only when <see cref="Show"/> is called.</summary>
    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
        => new Toast { Text = message, Duration = duration, TextSize = textSize };

    public async Task Show(CancellationToken token = default)
    {
        Console.WriteLine("[Toast] " + Text);
        try { await Task.Delay(Duration == ToastDuration.Long ? 3500 : 2000, token); }
        catch (OperationCanceledException) { }
    }
}
