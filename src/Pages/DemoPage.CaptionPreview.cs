/*
 * The live captions of the preview. UpdateCaptionPreview runs once a frame: when the open player,
 * the caption style or the preview size changed it hides the plates and builds new ones in the
 * background (one build at a time, keyed in _plateKey); otherwise it shows the caption of the
 * scene clock, unless the preview hides captions for a shot or a video is being exported.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>画面の字幕：いまの時刻の板を出す（場面・出し方・大きさが変われば作り直す）</summary>
    private void UpdateCaptionPreview()
    {
        var style = CaptionStyleNow;
        if (_player == null || _player.Captions.Count == 0 || style == "off")
        { _captionPlate?.Hide(); return; }
        var (w, h) = PreviewCaptionSize();
        if (!(_plateKey is { } k && ReferenceEquals(k.Player, _player) && k.Style == style && k.W == w && k.H == h))
        {
            _captionPlate?.Hide();
            if (!_plateBuilding) _ = BuildCaptionPlateAsync(_player, style, w, h);
            return;
        }
        _captionPlate?.Update(_clock, !_captionPreviewHidden && !_exporting);
    }

    /// <summary>字幕の板を作り直す。作れなかった時も鍵は置き、同じ条件では毎フレーム作り直さない</summary>
    private async Task BuildCaptionPlateAsync(ScenePlayer player, string style, int w, int h)
    {
        _plateBuilding = true;
        try
        {
            var overlay = await BuildCaptionOverlayAsync(w, h);
            // The player or the style changed while building: the next frame starts over.
            if (!ReferenceEquals(player, _player) || style != CaptionStyleNow) return;
            _captionPlate ??= new CaptionPlate(Log);
            if (overlay == null || !_captionPlate.Build(MainCameraNodeHandle, overlay)) _captionPlate.Clear();
            _plateKey = (player, style, w, h);
        }
        finally { _plateBuilding = false; }
    }
}
