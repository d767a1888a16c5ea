/*
 * Stands in for CommunityToolkit.Maui.Extensions' ShowPopupAsync: shows a popup on a modal page
 * above the given page and completes with the popup's result once it is closed, by the code or
 * by a tap outside. Cancelling the token closes the popup.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Extensions;

/// <summary>Shows popups.</summary>
public static class PopupExtensions
{
    public static async Task<IPopupResult> ShowPopupAsync(this Page page, Popup popup, PopupOptions? options = null, CancellationToken token = default)
    {
        if (popup.Parent is not null)
            throw new InvalidOperationException("The popup is already shown.");
        var host = new PopupPage(popup, options ?? new PopupOptions());
        await host.ShowOnAsync(page.Navigation);
        using var stop = token.Register(() => _ = CloseQuietlyAsync(host));
        return await host.Result;
    }

    static async Task CloseQuietlyAsync(PopupPage host)
    {
        try { await host.CloseAsync(new PopupResult(false), CancellationToken.None); }
        catch (InvalidOperationException) { }
    }
}
