/*
 * Turns a parsed scene into a player for one actor. A choreography is expanded into tracks first
 * and a length rule is settled from its recording or marker. Each body track's entries become
 * segments: the start follows the entry's at (or the previous entry's end), the end its duration,
 * its natural length times its repeats, or the next entry when it loops, and the layer is 0 for a
 * base motion and 2 plus the highest priority of the bone groups an overlay owns. The face track
 * becomes expression spans, recordings with a lip-sync become lips (gated to this actor's own
 * lines when the script names speakers), and moves, gaze and captions are resolved by their own
 * helpers. Anything wrong is listed in Problems; the player is still built.
 */
using System.Globalization;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    static ScenePlayer()
    {
        GarmentModes = ["baked", "light"];
        SectionKinds = ["intro", "verse", "pre", "chorus", "bridge", "interlude", "outro"];
        CaptionStyles = ["outline", "band", "off"];
        TitleKinds = ["name", "end"];
        TransitionTypes = [TransitionCut, TransitionDissolve, TransitionFade];
        VideoExtensions = [".mp4", ".mov", ".m4v"];
        SlideExtensions = [".png", ".jpg", ".jpeg", ".pdf"];
        ChoreoEvents = ["start", "bar", "beat", "section", "line"];
        VSpread = FormationVSpreadDefault;
        // Slots in metres (x to the right, z away from the camera), one per actor in the rule's
        // order; the slots a group uses are re-centred.
        Formations = new Dictionary<string, (float, float)[]>(StringComparer.Ordinal)
        {
            ["line"] = [(-1.35f, 0f), (-0.45f, 0f), (0.45f, 0f), (1.35f, 0f)],
            ["v"] = [(0f, -0.4f), (-0.9f, 0.2f), (0.9f, 0.2f), (-1.8f, 0.8f), (1.8f, 0.8f)],
            ["v_wide"] = [(0f, -0.4f), (-1.3f, 0.2f), (1.3f, 0.2f), (-2.6f, 0.8f), (2.6f, 0.8f)],
            ["diamond"] = [(0f, -0.6f), (-0.9f, 0f), (0.9f, 0f), (0f, 0.6f)],
            ["two_rows"] = [(-0.45f, -0.45f), (0.45f, -0.45f), (-0.45f, 0.45f), (0.45f, 0.45f)],
        };
    }

    /// <summary>The repeat mode that loops an entry until the next one (or the scene's end).</summary>
    public const string RepeatLoop = "until_next";

    /// <summary>場面を 1 人分の再生に解く。問題は Problems に、注記は Notes に書く。</summary>
    public static ScenePlayer Resolve(Scene scene, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, int> groupPriority, IReadOnlyCollection<string> morphNames,
        int actorIndex = 0, IReadOnlyDictionary<string, AudioEnvelope>? envelopes = null,
        MotionPoseTable? boneNames = null, VisemeMap? visemes = null)
    {
        var problems = new List<string>();
        var notes = new List<string>();
        if (scene.Choreography is not null)
        {
            var expanded = ExpandChoreo(scene, library, envelopes, boneNames);
            scene = expanded.Scene;
            problems.AddRange(expanded.Problems);
            notes.AddRange(expanded.Notes);
        }
        scene = SettleLength(scene, envelopes, problems);
        if (actorIndex < 0 || actorIndex >= scene.Actors.Count)
            throw new ArgumentOutOfRangeException(nameof(actorIndex), $"人物 {actorIndex} は場面に無い（{scene.Actors.Count} 人）");
        var actor = scene.Actors[actorIndex];
        // A later entry of the same name (a download replacing a bundled motion) wins.
        var byName = new Dictionary<string, MotionLibrary.Info>(StringComparer.Ordinal);
        foreach (var m in library) byName[m.Name] = m;

        var segments = new List<Segment>();
        var exprs = new List<ExprSegment>();
        foreach (var (track, entries) in actor.Tracks ?? new Dictionary<string, IReadOnlyList<Entry>>())
        {
            if (track == "face")
            {
                ResolveFace(entries, scene, morphNames, exprs, problems, notes);
                continue;
            }
            ResolveTrack(track, entries, scene, byName, groupPriority, segments, problems);
        }
        if (boneNames is not null && scene.Song is not null)
            AutoOverlayFades(segments, byName, boneNames, scene.Song.BeatSeconds, notes);

        var lips = new List<(AudioClip clip, AudioEnvelope envelope)>();
        var gates = new Dictionary<string, IReadOnlyList<(double a, double b)>>(StringComparer.Ordinal);
        foreach (var clip in scene.Audio)
        {
            if (clip.Lipsync is null || !clip.Sound) continue;
            if (envelopes is null || !envelopes.TryGetValue(clip.Id, out var env))
            {
                notes.Add($"録音「{clip.Id}」の音の大きさが無いので口を動かさない");
                continue;
            }
            lips.Add((clip, env));
            // A script that names its speakers moves this actor's mouth only on its own lines.
            if (clip.Lines.Any(l => l.Actor is not null))
                gates[clip.Id] = LineWindows(scene, clip, envelopes, useLineEnd: true)
                    .Where(w => w.line.Actor == actor.Id)
                    .Select(w => (w.start, w.end))
                    .ToList();
        }

        ResolveCaptions(scene, envelopes ?? new Dictionary<string, AudioEnvelope>(), problems, notes);
        var player = new ScenePlayer(scene, actor.Id, segments.OrderBy(s => s.Start).ThenBy(s => s.Layer).ToList(),
            exprs, problems, notes, lips)
        {
            LipGates = gates,
            Captions = BuildCaptions(scene, envelopes ?? new Dictionary<string, AudioEnvelope>(), false),
            PlacePath = ResolveMoves(actor, scene, byName, problems, notes),
            GazeSegments = ResolveGaze(actor, scene, problems),
        };
        if (visemes is not null) player.UseVisemes(visemes);
        return player;
    }

    /// <summary>A length written as "after a recording" or "after a marker" becomes seconds.</summary>
    static Scene SettleLength(Scene scene, IReadOnlyDictionary<string, AudioEnvelope>? envelopes, List<string> problems)
    {
        if (scene.Length is not { } rule) return scene;
        double? end = null;
        if (rule.Marker is { } marker)
        {
            if (scene.Markers.TryGetValue(marker, out var at)) end = at + rule.OffsetSeconds;
            else problems.Add($"length_s の目印「{marker}」が無い");
        }
        else
        {
            var clip = scene.Audio.FirstOrDefault(a => a.Id == rule.AudioId);
            if (clip is null) problems.Add($"length_s の録音「{rule.AudioId}」が無い");
            else if (envelopes is null || !envelopes.TryGetValue(rule.AudioId, out var env))
                problems.Add($"length_s の録音「{rule.AudioId}」の長さが分からない（音が読まれていない）");
            else end = clip.At + env.DurationSeconds + rule.OffsetSeconds;
        }
        return end is > 0 ? scene with { LengthSeconds = end.Value } : scene;
    }

    /// <summary>One body track's entries as segments.</summary>
    static void ResolveTrack(string track, IReadOnlyList<Entry> entries, Scene scene,
        IReadOnlyDictionary<string, MotionLibrary.Info> byName, IReadOnlyDictionary<string, int> groupPriority,
        List<Segment> segments, List<string> problems)
    {
        var song = scene.Song;
        var placed = new List<(Segment Seg, bool Open)>();
        double prevEnd = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var where = $"段「{track}」の {i + 1} 番目";
            if (e.Motion is null) { problems.Add(where + "：motion が無い"); continue; }
            if (!byName.TryGetValue(e.Motion, out var info)) { problems.Add($"{where}：動き「{e.Motion}」が無い"); continue; }
            if (e.Repeat is { } mode && mode != RepeatLoop) { problems.Add($"{where}：repeat「{mode}」は数か \"{RepeatLoop}\""); continue; }
            if (e.RepeatCount is < 1) { problems.Add($"{where}：repeat は 1 以上"); continue; }
            CheckParams(e, info, song, where, problems);

            var start = ResolveAt(e.At, prevEnd, scene, where, problems);
            if (start < 0 || start > scene.LengthSeconds + 1e-9)
                problems.Add(string.Format(CultureInfo.InvariantCulture, "{0}：始まり {1:0.00} 秒は場面（0〜{2:0.00} 秒）の外", where, start, scene.LengthSeconds));
            bool loops = e.Repeat == RepeatLoop || (e.RepeatCount is null && e.DurationSeconds is null && info.Loop);
            // An open segment runs until the next entry of its track starts (or the scene ends).
            bool open = e.DurationSeconds is null && (loops || info.IsPose);
            double end = e.DurationSeconds is { } d ? start + d
                : open ? scene.LengthSeconds
                : start + NaturalLength(e, info, song);
            if (end <= start && !open) { problems.Add($"{where}：長さが 0"); continue; }

            bool mirror = false;
            if (e.Side is { } side)
            {
                if (side is not ("left" or "right")) problems.Add($"{where}：side「{side}」は left か right");
                else if (info.Side is not { Mirror: true }) problems.Add($"{where}：「{info.Name}」は左右を替えられない");
                else mirror = side != (info.Side.Lead ?? "right");
            }
            int layer = 0;
            if (info.IsOverlay || e.Over)
            {
                var groups = (info.OwnsGroups ?? Array.Empty<string>()).Select(g => mirror ? MirrorGroup(g) : g);
                layer = 2 + groups.Select(g => groupPriority.GetValueOrDefault(g)).DefaultIfEmpty(0).Max();
            }
            double speed = e.Speed ?? 1;
            bool beatSync = song is not null && info.Beat is not null;
            double blend = e.BlendSeconds ?? (layer == 0 ? DefaultBaseBlend : DefaultOverlayBlend);
            var seg = new Segment(track, info.Name, start, end,
                FadeIn: blend, FadeOut: layer == 0 ? 0 : blend,
                LengthSeconds: info.LengthSeconds,
                Loop: loops || (e.RepeatCount ?? 1) > 1,
                RepeatCount: loops ? int.MaxValue : e.RepeatCount ?? 1,
                Layer: layer,
                Beat: beatSync ? info.Beat : null, SongBeatSeconds: beatSync ? song!.BeatSeconds : 0,
                Mirror: mirror,
                ClipFrom: e.FromSeconds is { } from ? start - from / speed : double.NaN,
                Speed: speed, Intensity: e.Intensity ?? 1,
                AutoFade: layer >= 2 && e.BlendSeconds is null);
            // The previous open segment of this track (at the same layer) ends where this one starts.
            for (int k = placed.Count - 1; k >= 0; k--)
                if (placed[k].Open && placed[k].Seg.Layer == seg.Layer && placed[k].Seg.End > start)
                {
                    placed[k] = (placed[k].Seg with { End = Math.Max(placed[k].Seg.Start, start) }, true);
                    break;
                }
            placed.Add((seg, open));
            // After an open entry the next one follows one cycle of it (at once after a pose).
            prevEnd = open ? start + info.LengthSeconds / speed : end;
        }
        foreach (var (seg, _) in placed)
            if (seg.End > seg.Start || seg.Layer == 0) segments.Add(seg);
    }
}
