/*
 * Nested records describe gaze and slide data. Gaze entries keep optional strength, blend time and
 * an error, while segments and states carry concrete values. Slide cues, with their optional
 * video, derive marker names and a readable label from their fields.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Map = System.Collections.Generic.Dictionary<string, object?>;
using L = System.Collections.Generic.List<object?>;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    public sealed record GazeEntry(At At, GazeTarget Target, double? Strength, double? BlendSeconds, string? Error = null);

    public sealed record GazeSegment(double Start, GazeTarget Target, double Strength, double BlendSeconds);

    public sealed record GazeState(GazeTarget From, double FromStrength, GazeTarget To, double ToStrength, double Mix);

    public sealed record SlideCue(
        int Index,
        string? Id,
        At At,
        double? Start,
        string File,
        int? Page,
        string Screen,
        string? Error = null,
        SlideTransition? Transition = null,
        bool? Wait = null,
        SlideVideo? Video = null)
    {
        /// <summary>
        /// Id wins when present; otherwise Index is formatted in invariant culture, so Index 3
        /// gives the prefix followed by "3".
        /// </summary>
        public string Marker => SlideMarkerPrefix + (Id ?? Index.ToString(CultureInfo.InvariantCulture));

        public string VideoMarker => Marker + VideoMarkerSuffix;

        public string VideoEndMarker => Marker + VideoEndMarkerSuffix;

        /// <summary>
        /// Checks only the extension, ignoring case, so "deck.PDF" counts.
        /// </summary>
        public bool IsPdf => string.Equals(Path.GetExtension(File), ".pdf", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With Page 2 the label is File followed by the page number; with no page it is File
        /// alone.
        /// </summary>
        public string Label => Page is { } page ? $"{File} の {page} ページ" : File;
    }
}
