/*
 * The page's still shooter for review frames: ShootAsync takes the still's orientation
 * (portrait 3:4, landscape 4:3, otherwise square, `size` on the long side) and the cut that
 * FrameCut frames, and saves one PNG through SaveAspectStillAsync.
 */
namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>向きと構図の名前で一枚撮る。</summary>
    private sealed class FrameShooter(DemoPage page)
    {
        public Task ShootAsync(string dir, string label, int size, string orientation, string cut)
        {
            var (w, h) = orientation switch
            {
                "portrait" => (size * 3 / 4, size),
                "landscape" => (size, size * 3 / 4),
                _ => (size, size),
            };
            return page.SaveAspectStillAsync(dir, label, w, h, () => page.FrameCut(cut, 0f, 0f));
        }
    }

    private FrameShooter _rbfx => new(this);
}
