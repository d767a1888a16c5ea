/*
 * Runs the demo-whisper-pack check here only as a log note, between start and end banners, that it
 * is Android-only.
 */
using NorroRia.Studio;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private async Task WhisperPackCheckAsync()
    {
        Log("[WhisperPack] ===== モデルの pack 開始 =====");

        await Task.CompletedTask;
        Log("[WhisperPack] Android だけ");


        Log("[WhisperPack] ===== モデルの pack 終了 =====");
    }
}
