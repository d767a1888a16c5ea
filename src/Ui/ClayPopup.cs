/*
 * A CommunityToolkit popup of a fixed size around a given content view. Unless it is bare, the
 * content sits on a rounded surface card with padding; with showCloseButton a small × button in
 * the top right corner closes the popup through PopupClose.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace NorroRia.Ui;

/// <summary>決まった大きさの板。閉じる印を右上に置ける。</summary>
public class ClayPopup : Popup
{
    public ClayPopup(View content, Size size, bool showCloseButton = false, bool bare = false)
    {
        WidthRequest = size.Width;
        HeightRequest = size.Height;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        Padding = 0;

        // A bare popup shows the content as it is; otherwise it goes on a rounded card.
        View body = bare ? content : new Border
        {
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Padding = new Thickness(12),
            Content = content,
        };
        var grid = new Grid();
        grid.Add(new ScrollView { Content = body });
        if (showCloseButton)
        {
            var close = new Button
            {
                Text = "×",
                FontSize = 18,
                Padding = 0,
                WidthRequest = 44,
                HeightRequest = 44,
                BackgroundColor = Colors.Transparent,
                TextColor = Theme.Muted,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
            };
            close.Clicked += async (_, __) => await PopupClose.SafeAsync(this);
            grid.Add(close);
        }
        Content = grid;
    }
}
