/*
 * Stands in for CommunityToolkit.Maui.Core.IPopupResult: what a shown popup's task completes with
 * once the popup is closed.
 */
namespace CommunityToolkit.Maui.Core;

/// <summary>Result of a popup, given when it closes.</summary>
public interface IPopupResult
{
    /// <summary>True when the popup was closed by a tap outside of it rather than by the code.</summary>
    bool WasDismissedByTappingOutsideOfPopup { get; }
}
