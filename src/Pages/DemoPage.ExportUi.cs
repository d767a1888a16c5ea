/*
 * Keeps the export panel's options and labels in step with the open scene and the allowed feature
 * tier. The export length is derived from the scene length, the MaxSeconds cap and either a fixed
 * override or the chosen length. Each option handler changes one field and calls
 * UpdateExportButtons, which first clamps the settings to what FeatureTiers allows, so a locked
 * option cannot stay on. Quality, length, watermark and background handlers return without change
 * when TierLock.Check fails.
 */
using NorroRia.Billing;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 書き出し UI ----

    bool IsReceivedPresOpen => _openSceneId is { } sceneId && NorroRia.Presentation.PresPack.IsReceived(sceneId);

    static string ExportDir => Path.Combine(FileSystem.CacheDirectory, "exports");

    /// <summary>書き出す長さ（秒）。場面の長さを上限で切り、固定の長さか選んだ長さで更に切る。</summary>
    double ExportLengthSeconds
    {
        get
        {
            // Without a player the length is 0. For a 95 s scene with a 60 s cap, whole is 60; a
            // 30 s choice gives 30, and index 0 keeps 60.
            var whole = Math.Min(_player?.LengthSeconds ?? 0, NorroRia.Media.VideoExportPlan.MaxSeconds);
            // A fixed override takes precedence over the chosen index, but is still cut to the
            // capped scene length.
            if (_exportLengthOverride is { } fixedSeconds) return Math.Min(whole, fixedSeconds);
            return _exportLengthIndex > 0 ? Math.Min(whole, ExportLengthChoices[_exportLengthIndex - 1]) : whole;
        }
    }

    /// <summary>
    /// Index 0 shows the computed whole length; other indexes show the chosen value even when the
    /// scene is shorter.
    /// </summary>
    string ExportLengthLabel => _exportLengthIndex == 0
        ? NorroRia.Localization.Str.Export_LengthAllSeconds(ExportLengthSeconds)
        : NorroRia.Localization.Str.Export_LengthSeconds(ExportLengthChoices[_exportLengthIndex - 1]);

    void UpdateExportButtons()
    {
        // Clamping first makes the labels below show the values that will actually be used.
        ClampExportToTier();
        ExportAspectButton.Text = NorroRia.Media.VideoExportPlan.AspectLabel(_exportAspect);
        ExportQualityButton.Text = NorroRia.Media.VideoExportPlan.QualityLabel(_exportQuality);
        ExportLengthButton.Text = ExportLengthLabel;
        ExportAudioButton.Text = _exportAudio ? NorroRia.Localization.Str.Export_AudioOn : NorroRia.Localization.Str.Export_AudioOff;
        ExportWatermarkButton.Text = _exportWatermark ? NorroRia.Localization.Str.Export_WatermarkOn : NorroRia.Localization.Str.Export_WatermarkOff;
        ExportBackgroundButton.Text = _exportGreen ? NorroRia.Localization.Str.Export_BackgroundGreen : NorroRia.Localization.Str.Export_BackgroundAsIs;
        UpdateExportPicks();
        ExportSaveButton.Text = NorroRia.Media.MediaLibraries.Create() is not null
            ? NorroRia.Localization.Str.Export_SaveToPhotos : NorroRia.Localization.Str.Export_SaveEllipsis;
        ExportEstimateLabel.Text = ExportEstimateText();
        // 押せるのは書き出しが済んだあと。
        ExportShareButton.IsEnabled = ExportSaveButton.IsEnabled = _lastExportPath is { } video && File.Exists(video) && !_exporting;
        ExportThumbnailButton.IsEnabled = _lastThumbPath is { } thumb && File.Exists(thumb) && !_exporting;
        ExportStillButton.IsEnabled = _player is not null && !_exporting && !_exportStarting;
    }

    void SetExportStarting(bool on)
    {
        _exportStarting = on;
        // The export button stays disabled while an export is starting or running.
        ExportButton.IsEnabled = !on && !_exporting;
        UpdateExportButtons();
    }

    /// <summary>
    /// 書き出しの窓が見積もるしらせ（大きさ・長さ・かかる時間・容量・空き）。
    /// </summary>
    string ExportEstimateText()
    {
        if (_player is null) return NorroRia.Localization.Str.Export_EstimateNoScene;
        var (width, height) = NorroRia.Media.VideoExportPlan.SizeOf(_exportAspect, _exportQuality);
        var length = ExportLengthSeconds;
        // Length times 30, floored; the 1e-6 lets a product such as 59.9999999 still floor to 60.
        // For example, 10.5 s gives 315.
        var allSeconds = (int)Math.Floor(length * 30.0 + 1e-6);
        var bytes = NorroRia.Media.VideoExportPlan.EstimateBytes(length,
            NorroRia.Motion.VideoExportOptions.BitrateFor(NorroRia.Media.VideoExportPlan.ShortSideOf(_exportQuality)), _exportAudio);
        var text = NorroRia.Localization.Str.Export_Estimate(
            width, height, 30, length,
            NorroRia.Media.VideoExportPlan.HumanSeconds(NorroRia.Media.VideoExportPlan.EstimateSeconds(allSeconds)),
            NorroRia.Media.VideoExportPlan.HumanBytes(bytes));
        var free = NorroRia.Media.VideoExportPlan.FreeBytes(FileSystem.CacheDirectory);
        // When free space cannot be read, no space line is added.
        if (free is { } freeBytes)
        {
            // 足りない容量で作り始めると書き込みの途中で落ちる。
            var required = NorroRia.Media.VideoExportPlan.RequiredFreeBytes(bytes);
            // When space is short, a warning with required and free sizes goes on a new line;
            // otherwise the free size is appended directly.
            text += freeBytes < required
                ? "\n" + NorroRia.Localization.Str.Export_EstimateLowSpace(
                    NorroRia.Media.VideoExportPlan.HumanBytes(required), NorroRia.Media.VideoExportPlan.HumanBytes(freeBytes))
                : NorroRia.Localization.Str.Export_EstimateFree(NorroRia.Media.VideoExportPlan.HumanBytes(freeBytes));
        }
        // The cap note appears only when the scene is longer than MaxSeconds and the whole length
        // is chosen.
        if ((_player?.LengthSeconds ?? 0) > NorroRia.Media.VideoExportPlan.MaxSeconds && _exportLengthIndex == 0)
            text += "\n" + NorroRia.Localization.Str.Export_EstimateCapped(_player!.LengthSeconds, NorroRia.Media.VideoExportPlan.MaxSeconds);
        if (ExportVideoEstimateLine() is { } visual) text += "\n" + visual;
        return text;
    }

    void SetExportStatus(string message, bool ok)
    {
        ExportStatusLabel.Text = message;
        // The subscribe button appears only if the store is available and the message contains the
        // free-tier note.
        ExportSubscribeButton.IsVisible = StoreShop.Available && message.Contains(NorroRia.Localization.Str.Tier_ExportFreeNote, StringComparison.Ordinal);
        Log("[Export] " + (ok ? "" : "NG: ") + message);
    }

    async void OnExportSubscribeClicked(object? sender, EventArgs e) => await SubscriptionPage.OpenAsync();

    void OnCycleExportAspectClicked(object? sender, EventArgs e)
    {
        // Cycles through the three aspect values, wrapping back to the first after the third.
        _exportAspect = (NorroRia.Media.ExportAspect)(((int)_exportAspect + 1) % 3);
        UpdateExportButtons();
    }

    void ClampExportToTier()
    {
        if (FeatureTiers.WatermarkForced) _exportWatermark = true;
        if (!FeatureTiers.Allows(Feature.GreenBack)) _exportGreen = false;
        if (!FeatureTiers.Allows(Feature.Export1080)) _exportQuality = NorroRia.Media.ExportQuality.Fast720;
        // A chosen length above MaxSeconds falls back to index 0, the whole length.
        if (_exportLengthIndex > 0 && ExportLengthChoices[_exportLengthIndex - 1] > NorroRia.Media.VideoExportPlan.MaxSeconds)
            _exportLengthIndex = 0;
    }

    void OnCycleExportQualityClicked(object? sender, EventArgs e)
    {
        if (!TierLock.Check(this, Feature.Export1080)) return;
        _exportQuality = _exportQuality == NorroRia.Media.ExportQuality.Fast720 ? NorroRia.Media.ExportQuality.Standard1080 : NorroRia.Media.ExportQuality.Fast720;
        UpdateExportButtons();
    }

    void OnCycleExportLengthClicked(object? sender, EventArgs e)
    {
        if (!TierLock.Check(this, Feature.ExportLong)) return;
        // Cycles indexes 0 through ExportLengthChoices.Length, where 0 means the whole length and
        // n means choice n-1.
        _exportLengthIndex = (_exportLengthIndex + 1) % (ExportLengthChoices.Length + 1);
        UpdateExportButtons();
    }

    void OnToggleExportAudioClicked(object? sender, EventArgs e)
    {
        _exportAudio = !_exportAudio;
        UpdateExportButtons();
    }

    void OnToggleExportWatermarkClicked(object? sender, EventArgs e)
    {
        if (!TierLock.Check(this, Feature.ExportNoWatermark)) return;
        _exportWatermark = !_exportWatermark;
        UpdateExportButtons();
    }

    void OnToggleExportBackgroundClicked(object? sender, EventArgs e)
    {
        if (!TierLock.Check(this, Feature.GreenBack)) return;
        _exportGreen = !_exportGreen;
        UpdateExportButtons();
    }
}
