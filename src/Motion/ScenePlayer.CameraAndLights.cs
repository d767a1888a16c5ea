/*
 * Holds the immutable scene data a player reads: each actor's tracks, garment motion, placement,
 * moves, gaze and seat, plus timed camera cuts, light cues and lip-sync settings. Camera cuts and
 * light cues start at an At time in seconds. A cut can also carry an At rule and a marker flag. A
 * cut's total move time adds 0.4 seconds on each side of MoveSeconds, so 1 becomes 1.8; it stays 0
 * when there is no move. The lip-sync blend and lead parameter defaults equal the public
 * constants, 0.05 and 0.04 seconds.
 */
using System.Collections.Generic;

namespace NorroRia.Motion
{
    /// <summary>
    /// シーンの再生。
    /// </summary>
    public sealed partial class ScenePlayer
    {
        /// <summary>
        /// 演技者。
        /// </summary>
        public sealed partial record Actor
        {
            /// <summary>
            /// Null means the actor has no tracks; otherwise each key maps to an ordered list of
            /// entries.
            /// </summary>
            public IReadOnlyDictionary<string, IReadOnlyList<Entry>>? Tracks { get; init; } = Tracks;

            public GarmentMotion GarmentMotion { get; init; } = GarmentMotion;

            public Place? Place { get; init; } = Place;

            public IReadOnlyList<PlaceMove>? Moves { get; init; } = Moves;

            public IReadOnlyList<GazeEntry>? Gaze { get; init; } = Gaze;

            public string? Sit { get; init; } = Sit;
        }

        /// <summary>
        /// カメラ割り。<paramref name="At"/> 秒から <paramref name="Frame"/> に切り替える。
        /// </summary>
        public sealed record CameraCut(
            double At,
            string Frame,
            string? ActorId,
            string? View = null,
            string? Zoom = null,
            double DurationSeconds = 0,
            string? ZoomTo = null,
            At? AtRule = null,
            bool FromMarker = false,
            string? Follow = null,
            double LeadSeconds = 0,
            string? Side = null,
            string? Screen = null,
            string? ActorSize = null,
            double? FaceSlideDeg = null,
            double? AzDeg = null,
            double? ElDeg = null,
            double MoveSeconds = 0)
        {
            /// <summary><see cref="MoveSeconds"/> に前後の間を足した秒数。移動がなければ 0。</summary>
            public double MoveTotalSeconds => MoveSeconds > 0 ? MoveSeconds + 0.4 + 0.4 : 0;

            /// <summary><see cref="Frame"/> が <c>slides_full</c> か。</summary>
            public bool SlidesFull => Frame == "slides_full";

            /// <summary>表示用の説明。</summary>
            public string Label
            {
                get
                {
                    // A set View takes precedence over Frame, and "full_body" is used only when
                    // Frame is null.
                    var viewText = View is { } ? $"視点 {View}" : Frame ?? "full_body";
                    // Zoom "in" reads 寄る and any other non-null value reads 引く, and "0.#" drops a
                    // zero decimal. For example, Zoom "out", ZoomTo "face" and DurationSeconds 2
                    // give "・引く（face へ） 2秒".
                    var zoom = Zoom is null ? "" : $"・{(Zoom == "in" ? "寄る" : "引く")}{(ZoomTo is { } ? $"（{ZoomTo} へ）" : "")} {DurationSeconds:0.#}秒";
                    // MoveSeconds 0 adds nothing; MoveSeconds 1.5 appends "・寄る 1.5秒" after any
                    // zoom text.
                    return viewText + zoom + (MoveSeconds > 0 ? $"・寄る {MoveSeconds:0.#}秒" : "");
                }
            }
        }

        /// <summary>
        /// 照明の切り替え。
        /// </summary>
        public sealed record LightCue(double At, string Preset, double Brightness, double Warmth);

        /// <summary>
        /// 口の動き（リップシンク）。
        /// </summary>
        public sealed partial record Lipsync(
            string Expr,
            double MaxWeight,
            AudioEnvelope.Options Envelope,
            string? Script = null,
            string? Mode = null,
            string? File = null,
            double BlendSeconds = Lipsync.DefaultBlendSeconds,
            double LeadSeconds = Lipsync.DefaultLeadSeconds,
            VisemeTrack? Track = null)
        {
            /// <summary><see cref="Mode"/> の口形素モード。</summary>
            public const string ModeVisemes = "visemes";

            /// <summary>既定のブレンド秒数。</summary>
            public const double DefaultBlendSeconds = 0.05;

            /// <summary>既定の先行秒数。</summary>
            public const double DefaultLeadSeconds = 0.04;
        }
    }
}
