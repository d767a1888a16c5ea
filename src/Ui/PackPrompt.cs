/*
 * Makes optional content ready before use: samples are installed without asking when StarterAssets
 * reports them missing, while voice and depth always report ready.
 */
using NorroRia.Billing;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Storage;
using CommunityToolkit.Maui.Views;
using QRCoder;

namespace NorroRia.Ui;

/// <summary>
/// 追加の中身は訊かずに付ける。
/// </summary>
public static class PackPrompt
{
    /// <summary>見本がまだなら訊かずに付ける</summary>
    public static async Task<bool> EnsureSamplesAsync(Page page, Action<string>? status, Action<string>? log)
    {
        // Returns true at once when samples are done; otherwise it returns SamplesDone as it
        // stands after the install attempt, so an install that leaves it unset yields false.
        if (StarterAssets.SamplesDone) { return true; }
        status?.Invoke(Str.Pack_Installing(Str.Pack_Samples));
        await StarterAssets.EnsureSamplesInstalledAsync(log);
        return StarterAssets.SamplesDone;
    }

    /// <summary>いつも揃っている扱い</summary>
    public static Task<bool> EnsureVoiceAsync(Page page, Action<string>? status, Action<string>? log) => Task.FromResult(true);

    /// <summary>いつも揃っている扱い</summary>
    public static Task<bool> EnsureDepthAsync(Page page, Action<string>? status, Action<string>? log) => Task.FromResult(true);
}
