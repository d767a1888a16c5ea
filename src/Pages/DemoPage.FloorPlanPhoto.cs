/*
 * Captures the floor-plan view, writes it to dir as tag plus .png and logs its pixel size, or logs
 * a failure with the tag.
 */
namespace NorroRia.Pages
{
    public partial class DemoPage : Rbfx.RbfxHostPage
    {
        /// <summary>平面図を写真にして、いま立っているフォルダに残す</summary>
        async Task FloorPlanPhotoSaveAsync(string dir, string tag)
        {
            try
            {
                var shot = await FloorPlanView.CaptureAsync();
                if (shot is not null)
                {
                    await using var stream = await shot.OpenReadAsync();
                    // File.Create overwrites any existing file with that name.
                    await using var file = File.Create(Path.Combine(dir, tag + ".png"));
                    await stream.CopyToAsync(file);
                    PcLog($"平面図の画 {tag}：{shot.Width}×{shot.Height}");
                }
                else
                {
                    PcLog($"平面図の画を撮れない（{tag}）");
                }
            }
            catch (Exception ex)
            {
                // Errors from capture, opening, file creation or copying all end here and are
                // logged, not rethrown.
                PcLog($"平面図の画を撮れない（{tag}）：{ex.Message}");
            }
        }
    }
}
