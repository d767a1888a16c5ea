/*
 * Stands in for CommunityToolkit.Maui's Options, DefaultPopupSettings and
 * DefaultPopupOptionsSettings: the app-wide popup defaults set in UseMauiCommunityToolkit. A new
 * Popup takes its background from the popup defaults, and every shown popup's frame takes its
 * shape from the popup-options defaults.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui;

/// <summary>Defaults for every <see cref="Views.Popup"/>.</summary>
public record DefaultPopupSettings
{
    public Color BackgroundColor { get; init; } = Colors.White;
}

/// <summary>Defaults for the frame every popup is shown in.</summary>
public record DefaultPopupOptionsSettings
{
    public Shape? Shape { get; init; } = new RoundRectangle { CornerRadius = 15, Stroke = Colors.LightGray, StrokeThickness = 2 };
}

/// <summary>The toolkit's options, given to <see cref="AppBuilderExtensions.UseMauiCommunityToolkit"/>.</summary>
public class Options
{
    internal static DefaultPopupSettings PopupDefaults { get; private set; } = new();
    internal static DefaultPopupOptionsSettings PopupOptionsDefaults { get; private set; } = new();

    public void SetPopupDefaults(DefaultPopupSettings settings) => PopupDefaults = settings;

    public void SetPopupOptionsDefaults(DefaultPopupOptionsSettings settings) => PopupOptionsDefaults = settings;
}
