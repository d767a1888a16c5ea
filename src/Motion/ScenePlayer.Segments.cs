/*
 * Declares the immutable records ScenePlayer passes around: per-layer playback snapshots,
 * expression spans, slide and presentation fields of a scene, and timed motion segments.
 */
using NorroRia.Services;
using System.Text.Json;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    public readonly partial record struct LayerState(string Motion, int Layer,
        double Time, double LengthSeconds, double Weight,
        bool Mirror = false, double Intensity = 1);

    public sealed record ExprSegment(string Expr, double Start, double End,
        double Fade, double Weight);

    public sealed partial record Scene
    {
        /// <summary>
        /// Null is allowed, so readers must handle a scene that has no slide list.
        /// </summary>
        public IReadOnlyList<SlideCue>? Slides { get; init; } = Slides;
        public PresentationSpec Presentation { get; init; } = Presentation;
    }

    /// <summary>
    /// ClipFrom defaults to NaN, and every comparison with NaN is false, so an unset value can only
    /// be detected with double.IsNaN.
    /// </summary>
    public sealed record Segment(string Track, string Motion,
        double Start, double End, double FadeIn, double FadeOut,
        double LengthSeconds, bool Loop, int RepeatCount, int Layer,
        MotionLibrary.MotionBeat? Beat = null, double SongBeatSeconds = 0,
        bool Mirror = false, double ClipFrom = double.NaN,
        double Speed = 1, double Intensity = 1, bool AutoFade = false);
}
