/*
 * Immutable records describe what the scene player's timeline holds: script lines with optional
 * time anchors, songs laid under one music clip, mouth-movement settings, and speech clips that
 * carry their lines. Song turns musical positions into absolute timeline seconds by combining its
 * clip position, the music file's own downbeat offset and its tempo. SectionOfBar returns the
 * first listed section whose half-open range from Bar to Bar + Bars contains the bar, so when
 * sections overlap the earlier one wins, and a song with no Sections list always yields null.
 * AudioClip.Lines returns an empty array for a clip without a script, so callers can enumerate it
 * without a null check.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer {
    // ---- Model ----------------------------------------------------------------

    /// <summary>
    /// A sung or spoken line on the timeline: two time anchors
    /// (<paramref name="At"/> and <paramref name="End"/>), a human-edited
    /// <paramref name="Text"/>, and the actor who voices it in <paramref name="Actor"/>.
    /// </summary>
    /// <param name="Text">The line as displayed and read aloud — the usual language.</param>
    /// <param name="TextEn">The same line in English. <c>null</c> on a Japanese-only line.</param>
    public sealed record ScriptLine(
        string Id, double? At, string Text, string? Actor = null,
        double? End = null, double ShiftSeconds = 0, string? TextEn = null);

    /// <summary>
    /// A song section: a named span of bars — verse, chorus, bridge.
    /// </summary>
    public sealed record Section(string Id, string Kind, int Bar, int Bars);

    /// <param name="AudioId">The one music <c>AudioClip</c> the whole song is laid
    /// under.</param>
    /// <param name="Tempo">Beats per minute, so every bar and beat has a time.</param>
    /// <param name="BeatsPerBar">The bar length in beats — 4 for 4/4.</param>
    /// <param name="FirstBeatSeconds">Where the downbeat is inside the music
    /// file, measured from the clip's start.</param>
    /// <param name="Bars">The song's length in bars.</param>
    /// <param name="ClipAt">Where the music clip sits on the timeline.</param>
    /// <param name="Sections">The song's named bar-ranges, in timeline order.</param>
    public sealed record Song(
        string AudioId, double Tempo, int BeatsPerBar, double FirstBeatSeconds,
        int Bars, string Lyrics, double ClipAt,
        IReadOnlyList<Section>? Sections = null) {
        /// <summary>Which named section holds a bar.
        /// <see langword="null"/> where no section covers it.</summary>
        public Section? SectionOfBar(int bar) =>
            Sections?.FirstOrDefault(x => bar >= x.Bar && bar < x.Bar + x.Bars);

        /// <summary>
        /// Seconds per beat comes from beats per minute; for example, 120 BPM gives 0.5 s. This is
        /// floating-point division, so a Tempo of 0 yields infinity rather than throwing, and every
        /// bar and beat time derived from it becomes non-finite.
        /// </summary>
        public double BeatSeconds => 60.0 / Tempo;
        /// <summary>
        /// A bar lasts one beat times the beats per bar; 120 BPM in 4/4 gives 2 s. BarTime counts
        /// whole bars and beats from 1, so with ClipAt 10, FirstBeatSeconds 0.5 and 120 BPM in 4/4,
        /// bar 3 beat 2 is (2 × 4 + 1) × 0.5 = 4.5 s past the downbeat, which lands at 15.0 s on
        /// the timeline.
        /// </summary>
        public double BarSeconds => BeatSeconds * BeatsPerBar;
        /// <summary>Absolute timeline time of a bar's downbeat, and of any beat
        /// inside it (<paramref name="beat"/> from 1): the clip's position, plus
        /// the file's own downbeat, plus the beats already played.</summary>
        public double BarTime(int bar, int beat = 1) =>
            ClipAt + FirstBeatSeconds + ((bar - 1) * BeatsPerBar + (beat - 1)) * BeatSeconds;
    }

    /// <summary>One cue performed as talking.</summary>
    /// <param name="Expr">The morph that opens this character's mouth.</param>
    /// <param name="MaxWeight">The weight at the loudest sample (0–1).</param>
    /// <param name="Script">Only while <see cref="Mode"/> is <c>visemes</c>:
    /// the vowel script the mouth follows.</param>
    /// <param name="File">The timed vowel file the line was aligned to, if any.</param>
    /// <param name="LeadSeconds">How long a cue's opening vowel has to land
    /// before its spoken instant. <c>0</c> for anything that is not a spoken cue.</param>
    /// <param name="Track">The synthetic performance applied on top of <see cref="Script"/>.</param>
    public sealed partial record Lipsync {
        /// <summary>
        /// This is an exact, case-sensitive string comparison against ModeVisemes.
        /// </summary>
        public bool IsVisemes => Mode == ModeVisemes;
    }

    /// <summary>
    /// One clip: an id, when to speak, what to say, and its mouth.
    /// </summary>
    /// <param name="File">Project-relative speech audio path.</param>
    /// <param name="At">Explicit elapsed timeline time in seconds.</param>
    /// <param name="Sound">Whether the clip plays its speech. <c>false</c> switches
    /// the clip off without losing its words.</param>
    /// <param name="Script">The lines the clip's sound holds; <see cref="Lines"/>
    /// is them all.</param>
    public sealed partial record AudioClip(
        string Id, string File, double At,
        Lipsync Lipsync, string Lang = "ja",
        IReadOnlyList<ScriptLine>? Script = null, bool Sound = true) {
        /// <summary><see cref="Script"/> or nothing — a clip may live without one.</summary>
        public IReadOnlyList<ScriptLine> Lines => Script ?? Array.Empty<ScriptLine>();
    }
}
