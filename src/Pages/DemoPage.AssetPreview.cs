/*
 * Shows one catalogue asset in 3D ("asset:<kind>/<id>" from the asset hub). StartAssetPreviewAsync
 * finds the asset, closes panels and stops any run, writes the preview scene through
 * RenderAssetPreviewAsync, opens and plays it, and reports the outcome to a waiting check through
 * AssetPreviewStarted. While an asset is shown the page is in its viewing shape: no tabs, no
 * transport row, no export. Leaving drops the asset and goes back to the asset hub.
 */
using NorroRia.Localization;
using NorroRia.Studio;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>品の「3D で見る」を待つ点検が結果を受け取る</summary>
    internal static TaskCompletionSource<string>? AssetPreviewStarted;

    /// <summary>見ている品の場面が開いて流れている</summary>
    internal bool AssetPreviewReadyForCheck => _assetView != null && _player != null && _openSceneId == AssetPreviewSceneId;

    /// <summary>見るだけの帯の形：タブ・再生の列・書き出しが出ていない</summary>
    internal bool AssetPreviewChromeForCheck => _assetView != null && !TabBar.IsVisible && !TransportRow.IsVisible && !ExportSection.IsVisible;

    private async Task StartAssetPreviewAsync(string start)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var key = start["asset:".Length..];
        await AssetCatalog.LoadAsync();
        var a = AssetCatalog.Find(key);
        _assetPending = false;
        if (a == null)
        {
            Log($"[Asset] NG「{key}」は目録に無い");
            SetStatus(Str.Assets_PreviewFailed(key), false);
            AssetPreviewStarted?.TrySetResult($"NG {key} は目録に無い");
            ApplyLayout();
            return;
        }
        if (TemplatePanel.IsVisible)
        {
            CloseTemplatePanel();
        }
        if (ScenesPanel.IsVisible)
        {
            OnScenesBackClicked(null, EventArgs.Empty);
        }
        if (_running)
        {
            OnStopClicked(null, EventArgs.Empty);
        }
        PauseAudio();
        _assetView = a;
        ApplyAssetPreviewUi(true);
        _uiSceneId = AssetPreviewSceneId;
        _startKind = "";
        UpdateButtons();
        var seqBefore = _openSeq;
        await RenderAssetPreviewAsync(a);
        await OpenSceneAsync(AssetPreviewSceneId);
        // A newer request may have replaced the asset while the scene opened.
        var opened = _player != null && _openSceneId == AssetPreviewSceneId && _assetView == a;
        if (opened)
        {
            _clock = 0;
            if (!_running)
            {
                OnPlayClicked(null, EventArgs.Empty);
            }
            TopSceneName.Text = a.Name.Value;
        }
        else if (!OpenGaveUp(seqBefore, AssetPreviewSceneId))
        {
            SetStatus(Str.Assets_PreviewFailed(a.Name.Value), false);
        }
        Log($"[Asset] 3D で見る：{a.Key}（{(opened ? "開いた" : "NG 開けない")}・{sw.Elapsed.TotalSeconds:0.0} 秒）");
        AssetPreviewStarted?.TrySetResult(opened ? "開いた " + a.Key : "NG 開けない " + a.Key);
    }

    /// <summary>見るだけの形に入る・出る。名前は上の帯に出す</summary>
    private void ApplyAssetPreviewUi(bool on)
    {
        if (on)
        {
            _studioCard = null;
            _studioGenre = null;
            LiveStartRow.IsVisible = false;
            LiveSlidesPickButton.IsVisible = false;
            ExportSection.IsVisible = false;
            TopSceneName.Text = _assetView?.Name.Value ?? "";
        }
        else
        {
            ApplyStudioTabs(null);
            ShowTab("scene");
        }
        ApplyLayout();
        UpdateArEnterButton();
    }

    private async Task LeaveAssetPreviewAsync()
    {
        var a = _assetView;
        if (a == null)
        {
            return;
        }
        if (_running)
        {
            OnStopClicked(null, EventArgs.Empty);
        }
        PauseAudio();
        _assetView = null;
        ApplyAssetPreviewUi(false);
        Log($"[Asset] 戻る：{a.Key} → 素材");
        await ShellNav.GoAsync("//assets", "3D で見るの ←");
    }
}
