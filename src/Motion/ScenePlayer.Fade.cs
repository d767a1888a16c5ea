/*
 * Helpers of the automatic overlay fades: the base layer's pose at a time, and how long a fade
 * must last to carry the body from that pose to the overlay's effective pose (the angle between
 * the two over the overlay's bones, at AutoBlendDegPerBeat, kept between the min and max beats).
 */
namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>The base layer at time at: the latest base segment started by then, or null before the first.</summary>
    private static LayerState? PoseAt(double at, List<Segment> bases)
    {
        Segment? cur = null;
        foreach (var b in bases)
            if (b.Start <= at + 1e-9 && (cur is null || b.Start >= cur.Start)) cur = b;
        if (cur is null) return null;
        return new LayerState(cur.Motion, 0, ClipTime(cur, at), cur.LengthSeconds, 1, cur.Mirror, cur.Intensity);
    }

    /// <summary>Fade seconds from the base pose a to the overlay's effective pose b; NaN when either motion is not in the table.</summary>
    private static double PoseDistance(LayerState? a, MotionPoseTable.Effective? b, IReadOnlyCollection<string>? only)
    {
        if (a is not { } pa || b is null) return double.NaN;
        var deg = b.Table.Gap(pa.Motion, pa.Time, pa.Mirror, pa.Intensity, b.Motion, b.Time, b.Mirror, b.Intensity, only);
        if (deg is null) return double.NaN;
        var beats = Math.Clamp(deg.Value / AutoBlendDegPerBeat, AutoBlendMinBeats, AutoBlendMaxBeats);
        return beats * b.Unit;
    }
}
