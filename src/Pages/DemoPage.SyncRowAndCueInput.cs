/*
 * Extends the sync-check row with bone, pass flag and reason, and pairs left/right cues with
 * optional deltas.
 */
using static NorroRia.Motion.VideoFit.ContactDetect;

namespace NorroRia.Pages;

public partial class DemoPage
{
    public sealed partial record SyncRow
    {
        public string? Bone { get; init; } = Bone;
        public bool Ok { get; init; } = Ok;
        public string? Why { get; init; } = Why;
    }

    private sealed record CueInput(SegCue SegL, SegCue SegR, double? DeltaL, double? DeltaR);
}
