/*
 * Runs a caller-supplied transfer on a modal page and ends with a status and a close. The transfer
 * delegate receives a URL callback and this page's cancellation token, which the Cancel button
 * trips. When the URL arrives, the code image is rendered and revealed. Success, cancellation and
 * failure each leave a different status. The page is then popped if it is still modal.
 */
using NorroRia.Localization;
using NorroRia.Storage;

namespace NorroRia.Pages;

/// <summary>
/// Shows a transfer URL as a large QR code so it scans cleanly across the room.
///
/// <para>The page goes away on its own once the transfer finishes; cancel just
/// stops waiting for the scan.</para>
/// </summary>
public partial class QrDisplayPage : ContentPage
{
    /// <summary>
    /// Each page has its own source, and cancelling it is the only route from the button to the
    /// running transfer.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public QrDisplayPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pushes the page modally, waits on <paramref name="transferTask"/> (which is
    /// handed the URL to display once it is up), and pops the page when it ends.
    /// </summary>
    /// <param name="parent">The page that is pushing this one.</param>
    /// <param name="instruction">Instruction shown over the code.</param>
    /// <param name="transferTask">Starts the transfer, reports the displayed URL.</param>
    public static async Task ShowAndWaitAsync(Page parent, string instruction,
                                              Func<Action<string>, CancellationToken, Task> transferTask)
    {
        var page = new QrDisplayPage();
        page.InstructionLabel.Text = instruction;
        page.StatusLabel.Text = Str.Qr_Starting;
        // Kept hidden until the delegate reports a URL, so no empty image shows while starting.
        page.QrImage.IsVisible = false;

        await parent.Navigation.PushModalAsync(page);
        try
        {
            // Work is posted to the main thread so the delegate can report the URL from whichever
            // thread it runs on.
            await transferTask(url => MainThread.BeginInvokeOnMainThread(() =>
            {
                page.UrlLabel.Text = url;
                page.QrImage.Source = QrCodeService.GenerateImageSource(url, 10);
                page.QrImage.IsVisible = true;
                page.StatusLabel.Text = Str.Qr_Waiting;
            }), page._cts.Token);

            page.StatusLabel.Text = Str.Qr_Done;
            // Holds the done message on screen briefly before the page closes. The error path
            // waits 2000 ms instead.
            await Task.Delay(1200);
        }
        catch (OperationCanceledException)
        {
            // user pressed cancel
        }
        catch (Exception ex)
        {
            page.StatusLabel.Text = Str.Qr_Error(LocalHttpTransfer.UserMessage(ex));
            await Task.Delay(2000);
        }
        finally
        {
            // Skips the pop when this page is no longer on the modal stack, so a different modal
            // page is not popped.
            if (parent.Navigation.ModalStack.Contains(page))
                await parent.Navigation.PopModalAsync();
        }
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        _cts.Cancel();
    }

    protected override bool OnBackButtonPressed()
    {
        // The system back button cancels like the Cancel button, so the transfer ends and the
        // page is popped by ShowAndWaitAsync.
        _cts.Cancel();
        return true;
    }
}
