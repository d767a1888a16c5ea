/*
 * Builds the "next" hint plate shown while a presentation waits for a manual page turn: the hint
 * text is drawn as a one-line badge sized to the preview frame and set in its lower right corner
 * in front of the camera. A failed build is retried no sooner than two seconds later.
 */
using NorroRia.Media;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private async Task BuildSlideHintAsync(string key, string text, int w, int h)
    {
        _slideHintBuilding = true;
        try
        {
            var family = await CaptionFont.GetAsync(null);
            var (rgba, bw, bh) = await Task.Run(() => RenderCaptionBadge(text, family, w, h));
            _slideHint ??= new HintPlate(Log);
            int margin = (int)Math.Round(Math.Min(w, h) * 0.03);
            if (_slideHint.Build(MainCameraNodeHandle, key, rgba, bw, bh, w, h, w - bw - margin, h - bh - margin))
                Log($"[Slides] 次への案内板を作った：{bw}×{bh}（画 {w}×{h}）");
            else
                _slideHintRetryAt = DateTime.UtcNow.AddSeconds(2);
        }
        catch (Exception ex)
        {
            Log("[Slides] 次への案内板を作れない：" + ex.Message);
            _slideHintRetryAt = DateTime.UtcNow.AddSeconds(2);
        }
        finally { _slideHintBuilding = false; }
    }
}
