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
    string _text = "";
    string _actionButtonText = "OK";
    TimeSpan _duration;

    /// <summary>Makes a snackbar; it shows only when <see cref="Show"/> is called. The action and
    /// the visual options only matter where a snackbar is drawn.</summary>
    public static ISnackbar Make(string message, Action? action = null, string actionButtonText = "OK",
        TimeSpan? duration = null, SnackbarOptions? visualOptions = null)
        => new Snackbar { _text = message, _actionButtonText = actionButtonText, _duration = duration ?? TimeSpan.FromSeconds(3) };

    public async Task Show(CancellationToken token = default)
    {
        Console.WriteLine($"[Snackbar] {_text} [{_actionButtonText}]");
        try { await Task.Delay(_duration, token); }
        catch (OperationCanceledException) { }
    }
}
