/*
 * Measures a caption plate for the label off the UI thread, then places it at the lower-right of a
 * w×h screen and logs the outcome. A busy flag brackets the build, and a failure sets a retry
 * time.
 */
using System.Diagnostics;
using NorroRia.Media;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private async Task MakeSlideHint(string text, int w, int h, string key)
    {
        _slideHintBuilding = true;

        try
        {
            var sw = Stopwatch.StartNew();
            var family = await CaptionFont.GetAsync();
            var (cy, blockW, blockH) = await Task.Run(() =>
                CaptionLayout.RenderBadge(text, family, w, h));

            // Right margin is 3% of width, e.g. w=1000, blockW=200 gives x=1000-200-30=770.
            var x = w - blockW - (int)Math.Round(w * 0.03);
            var y = h - blockH - (int)Math.Round(h * 0.05);
            // Created once, then reused for later builds.
            _slideHint ??= new HintPlate(Log);
            var done = _slideHint.Build(MainCameraNodeHandle, key, cy, blockW, blockH, w, h, x, y);
            if (!done) _slideHintRetryAt = DateTime.UtcNow.AddSeconds(2);
            Log(string.Create(SlidesInv, $"[Slides] 札「{text}」を板に{(done ? "した" : "できなかった")}：画面 {w}×{h} の ({x},{y}) に {blockW}×{blockH}・{sw.ElapsedMilliseconds} ms"));
        }
        catch (Exception e)
        {
            _slideHintRetryAt = DateTime.UtcNow.AddSeconds(2);
            Log($"[Slides] 札を作れない：{e.Message}");
        }
        finally
        {
            // Cleared in finally so a thrown build never leaves the flag stuck.
            _slideHintBuilding = false;
        }
    }
}
