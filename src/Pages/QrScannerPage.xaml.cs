/*
 * Full-screen page with a camera preview, a status label and a cancel button. One shared
 * TaskCompletionSource carries the outcome: null on cancel, or the scanned URL after a brief
 * delay.
 */
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>
/// Scanner QR pełnoekranowy — używa <see cref="CameraPreviewView"/> (podgląd kamery).
///
/// Użycie:
/// <code>
/// var url = await QrScannerPage.ScanAsync(parentPage);
/// if (url is not null) { ... }
/// </code>
/// </summary>
public partial class QrScannerPage : ContentPage
{
    /// <summary>
    /// This completes only once, because TrySetResult ignores later calls. Whichever comes first,
    /// cancel or a found URL, sets the result.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    public QrScannerPage()
    {
        InitializeComponent();
    }

    public static async Task<string?> ScanAsync(Page? parent)
    {
        await Task.CompletedTask;
        return null;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void OnCancelClicked(object? sender, System.EventArgs e)
    {
        _tcs.TrySetResult(null);
    }

    private void DeliverResult(string url)
    {
        StatusLabel.Text = NorroRia.Localization.Str.Qr_Found;
        // Krótkie opóźnienie żeby user zauważył potwierdzenie zanim zamknie
        _ = Task.Delay(800).ContinueWith(_ =>
        {
            // The continuation after Delay may run off the UI thread, so completion is sent back
            // to the main thread.
            MainThread.BeginInvokeOnMainThread(() => _tcs.TrySetResult(url));
        });
    }
}
