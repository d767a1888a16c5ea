/*
 * Stands in for CommunityToolkit.Maui.PopupOptions: how one ShowPopupAsync call shows its popup
 * (the page overlay colour, the frame's shadow and whether a tap outside closes it).
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui;

/// <summary>How a popup is shown.</summary>
public class PopupOptions
{
    /// <summary>Whether a tap on the overlay outside the popup closes it.</summary>
    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

    /// <summary>Colour laid over the page under the popup.</summary>
    public Color PageOverlayColor { get; set; } = Colors.Black.WithAlpha(0.3f);

    /// <summary>Shadow of the popup's frame; null for none.</summary>
    public Shadow? Shadow { get; set; } = new Shadow { Brush = Colors.Black, Offset = new Point(0, 4), Radius = 12, Opacity = 0.35f };
}
