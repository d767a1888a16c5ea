/*
 * Defines helpers that can be passed as operation delegates for timing. They keep a player, the
 * current wig name, a device label and the shared `ops` object. Dressing writes the garment list
 * into `ops.page` before calling `DressPrimaryAsync`, and `FormatRow` turns a finished `OpRow` into
 * one tab-separated result line.
 */
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage : Rbfx.RbfxHostPage
{
    private sealed class WigDressOps
    {
        public ScenePlayer player;
        public string wigNow;
        public string device;
        public OpsRun ops;
        public Func<Task<(bool ok, string body)>> redress;

        /// <summary>
        /// Stores the garment list before dressing and the player after it. On success the body is
        /// the garments joined by "+" with `ModeLabel` in full-width parentheses, such as
        /// "a+b（mode）". On failure it is the status label text.
        /// </summary>
        internal async Task<(bool ok, string body)> DressAsync(IReadOnlyList<string> garments)
        {
            ops.page._garments = garments;
            var ok = await ops.page.DressPrimaryAsync(ops.page._openSceneId, ops.page._openSceneJson, player, null);
            ops.page._player = player;
            return (ok, ok
                ? string.Join("+", ops.page._garments) + "（" + ops.page.ModeLabel + "）"
                : ops.page.StatusLabel.Text);
        }

        internal Task<(bool ok, string body)> AttachWigOpAsync()
            => Task.FromResult(ops.page._scene.AttachWig(wigNow));

        /// <summary>
        /// Dresses again with whatever garment list is currently stored.
        /// </summary>
        internal Task<(bool ok, string body)> RedressOpAsync()
            => DressAsync(ops.page._garments);

        /// <summary>
        /// Writes thirteen columns in a fixed order, with numbers rounded to whole values using
        /// `ops.inv`. Tabs in `Top` and `Note`, and newlines in `Note`, become spaces so the row
        /// stays one line.
        /// </summary>
        internal string FormatRow(OpRow r) => string.Join('\t',
            device,
            r.Kind,
            r.Name,
            r.Condition,
            r.Ok ? "OK" : "NG",
            r.OpMs.ToString("0", ops.inv),
            r.ShownMs.ToString("0", ops.inv),
            r.MaxStallMs.ToString("0", ops.inv),
            r.MemBefore.ToString("0", ops.inv),
            r.MemAfter.ToString("0", ops.inv),
            r.MemPeak.ToString("0", ops.inv),
            r.Top.Replace('\t', ' '),
            r.Note.Replace('\t', ' ').Replace('\n', ' '));
    }
}
