/*
 * Stands in for the toolkit's popup page: the modal page a popup is shown on. The page is laid
 * with the overlay colour; a tap on the overlay closes the popup when the popup allows it. The
 * popup sits in a frame (a Border) with the default popup shape and the options' shadow, placed
 * by the popup's own horizontal and vertical options. Closing pops the page when it is the top
 * modal page, takes the popup out of its frame and completes the show task with the result.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace CommunityToolkit.Maui.Views;

/// <summary>The modal page one popup is shown on.</summary>
sealed class PopupPage : ContentPage
{
    readonly TaskCompletionSource<IPopupResult> _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Border _frame;
    readonly Popup _popup;
    INavigation? _navigation;
    bool _closing;

    public PopupPage(Popup popup, PopupOptions options)
    {
        _popup = popup;
        popup.CanBeDismissedByTappingOutsideOfPopup = options.CanBeDismissedByTappingOutsideOfPopup;
        BackgroundColor = options.PageOverlayColor;

        var shape = Options.PopupOptionsDefaults.Shape;
        _frame = new Border
        {
            Stroke = shape?.Stroke,
            StrokeThickness = shape?.StrokeThickness ?? 0,
            BackgroundColor = popup.BackgroundColor,
            HorizontalOptions = popup.HorizontalOptions,
            VerticalOptions = popup.VerticalOptions,
            Content = popup,
        };

        // Each frame gets its own shape: one shape element cannot belong to two borders.
        if (shape is not null)
            _frame.StrokeShape = shape is RoundRectangle r ? new RoundRectangle { CornerRadius = r.CornerRadius } : shape;
        if (options.Shadow is not null)
            _frame.Shadow = options.Shadow;

        var overlay = new BoxView { Color = Colors.Transparent };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            if (!_popup.CanBeDismissedByTappingOutsideOfPopup) return;
            try { await CloseAsync(new PopupResult(true), CancellationToken.None); }
            catch (PopupNotFoundException) { }
        };
        overlay.GestureRecognizers.Add(tap);
        Content = new Grid { Children = { overlay, _frame } };
    }

    /// <summary>Completes with the result when the popup closes.</summary>
    public Task<IPopupResult> Result => _closed.Task;

    /// <summary>The page a shown popup sits on, or null.</summary>
    public static PopupPage? Of(Popup popup)
    {
        Element? e = popup.Parent;
        while (e is not null && e is not Page) e = e.Parent;
        return e as PopupPage;
    }

    /// <summary>Pushes this page modally on the given navigation.</summary>
    public Task ShowOnAsync(INavigation navigation)
    {
        _navigation = navigation;
        return navigation.PushModalAsync(this, false);
    }

    public async Task CloseAsync(IPopupResult result, CancellationToken token)
    {
        var navigation = _navigation;
        if (_closing || navigation is null || !navigation.ModalStack.Contains(this))
            throw new PopupNotFoundException();
        if (!ReferenceEquals(navigation.ModalStack[^1], this))
            throw new InvalidOperationException("Another page is above the popup; it cannot be closed now.");
        token.ThrowIfCancellationRequested();
        _closing = true;
        try
        {
            await navigation.PopModalAsync(false);
        }
        catch
        {
            _closing = false;
            throw;
        }
        _frame.Content = null;
        _closed.TrySetResult(result);
    }
}
