/*
 * Stands in for CommunityToolkit.Maui.Views.Popup: a content view that ShowPopupAsync shows on a
 * modal page above the current one, and that CloseAsync takes down again. A popup that is not
 * shown (never shown, already closed, or closing) has no page, and closing it then throws
 * PopupNotFoundException.
 */
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

/// <summary>A view shown above the page until it is closed.</summary>
public class Popup : ContentView
{
    public Popup()
    {
        BackgroundColor = Options.PopupDefaults.BackgroundColor;
    }

    /// <summary>Whether a tap on the overlay outside the popup closes it; ShowPopupAsync sets it
    /// from its options, and it is read at the moment of the tap.</summary>
    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

    /// <summary>Closes the popup; its ShowPopupAsync task then completes.</summary>
    public Task CloseAsync(CancellationToken token = default)
    {
        var page = PopupPage.Of(this) ?? throw new PopupNotFoundException();
        return page.CloseAsync(new PopupResult(false), token);
    }
}

/// <summary>Thrown when a popup that is not shown is closed.</summary>
public sealed class PopupNotFoundException : InvalidOperationException
{
    public PopupNotFoundException() : base("The popup is not shown (never shown, closed or closing).") { }
}

/// <summary>The result a popup's task completes with.</summary>
sealed record PopupResult(bool WasDismissedByTappingOutsideOfPopup) : Core.IPopupResult;
