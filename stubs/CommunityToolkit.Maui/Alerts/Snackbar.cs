/*
 * Stands in for CommunityToolkit.Maui.Alerts.Snackbar. There is no snackbar view here: the text
 * and its action button's caption are written to the app's log (the console), and the snackbar
 * counts as shown for its duration, which Show waits out unless the token ends it first. Nobody
 * can press the button, so its action is never run.
 */
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

/// <summary>A message with an action button, shown for a while.</summary>
public class Snackbar : ISnackbar
{
    public string Text { get; init; } = "";
    public Action? Action { get; init; }
    public string ActionButtonText { get; init; } = "OK";
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(3);
    public SnackbarOptions VisualOptions { get; init; } = new();

    /// <summary>Makes a snackbar; it shows only when <see cref="Show"/> is called.</summary>
    public static ISnackbar Make(string message, Action? action = null, string actionButtonText = "OK",
        TimeSpan? duration = null, SnackbarOptions? visualOptions = null)
        => new Snackbar
        {
            Text = message,
            Action = action,
            ActionButtonText = actionButtonText,
            Duration = duration ?? TimeSpan.FromSeconds(3),
            VisualOptions = visualOptions ?? new(),
        };

    public async Task Show(CancellationToken token = default)
    {
        Console.WriteLine($"[Snackbar] {Text} [{ActionButtonText}]");
        try { await Task.Delay(Duration, token); }
        catch (OperationCanceledException) { }
    }
}
