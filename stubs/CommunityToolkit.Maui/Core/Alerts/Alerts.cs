/*
 * Stands in for the alert types of CommunityToolkit.Maui.Core: the toast duration, the snackbar's
 * visual options and the toast/snackbar interfaces that Toast.Make and Snackbar.Make return.
 */
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core;

/// <summary>How long a toast stays up.</summary>
public enum ToastDuration
{
    /// <summary>About two seconds.</summary>
    Short,
    /// <summary>About three and a half seconds.</summary>
    Long,
}

/// <summary>Looks of a snackbar.</summary>
public class SnackbarOptions
{
    public Color BackgroundColor { get; set; } = Colors.LightGray;
    public Color TextColor { get; set; } = Colors.Black;
    public Color ActionButtonTextColor { get; set; } = Colors.Black;
    public CornerRadius CornerRadius { get; set; } = new(4);
    public Microsoft.Maui.Font Font { get; set; } = Microsoft.Maui.Font.SystemFontOfSize(14);
    public Microsoft.Maui.Font ActionButtonFont { get; set; } = Microsoft.Maui.Font.SystemFontOfSize(14);
}

/// <summary>A short message shown for a while.</summary>
public interface IToast
{
    /// <summary>Shows the message; the task ends when its time is up or the token is cancelled.</summary>
    Task Show(CancellationToken token = default);
}

/// <summary>A message with an action button, shown for a while.</summary>
public interface ISnackbar
{
    /// <summary>Shows the message; the task ends when its time is up or the token is cancelled.</summary>
    Task Show(CancellationToken token = default);
}
