/*
 * Turns a scene's authored data into answers for playback. ResolveMoves converts an actor's stage
 * moves into timed place segments, sending errors to problems and a summary to notes. The camera
 * methods pick the latest cut at a time; for a full-screen slide cut with a move time, they blend
 * from the previous cut's pose into a screen-filling pose. The base-layer methods find the latest
 * layer-0 segment and map scene time to clip time with looping, repeat limits and beat warping,
 * holding the previous loop through the first half of a fade-in. Describe prints the scene as
 * text, and ParseGaze reads gaze entries, keeping each entry's target error instead of throwing.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace NorroRia.Motion;

/// <summary>場面の再生——立ち位置の移り・カメラの姿勢・base 層の振りの時刻・楽譜の読み上げ・視線（gaze）の読み取り。</summary>
public sealed partial class ScenePlayer
{
    /// <summary>立ち位置の移り（moves）を解いて区間の並びにする。時刻・長さ・移動の振りを求め、誤りは problems へ、重なりと一覧は notes へ書く。</summary>
    private static List<PlaceSeg> ResolveMoves(Actor actor, Scene scene, IReadOnlyDictionary<string, MotionLibrary.Info> byName, List<string> problems, List<string> notes)
    {
        var moves = actor.Moves;
        // No moves yields an empty path, and nothing is written to problems or notes.
        if (moves is null || moves.Count == 0) return [];
        var from = actor.Place ?? Place.Origin;
        var raw = new List<(double t, double dur, float x, float z, int axis, Func<double, double>? ease)>();
        foreach (var mv in moves)
        {
            var ctx = $"{actor.Id} の立ち位置の移り（to_m [{mv.XM:0.##}, {mv.ZM:0.##}]）";
            var t = ResolveAt(mv.At, 0, scene, ctx, problems);
            double dur;
            if (mv.Beats is { } beats)
            {
                // A beat length needs the song's beat width, so such a move is reported and
                // dropped rather than given a guessed length.
                if (scene.Song is not { } so) { problems.Add(ctx + "：beats を使うには song が要る（曲の無い場面は duration_s）"); continue; }
                // For example, beats 4 with a BeatSeconds of 0.5 gives a duration of 2.0 seconds;
                // without beats, a missing Seconds becomes 0.
                dur = beats * so.BeatSeconds;
            }
            else dur = mv.Seconds.GetValueOrDefault();
            if (dur < 0) { problems.Add(ctx + "：長さが負"); continue; }
            // Out-of-range targets are only reported; unlike a negative length, the move is still
            // kept.
            if (Math.Abs(mv.XM) > PlaceMaxM || Math.Abs(mv.ZM) > PlaceMaxM) problems.Add($"{ctx}：±{PlaceMaxM:0}m の外");
            var axis = 0;
            Func<double, double>? ease = null;
            if (mv.Travel is { } travel)
            {
                var path = travel;
                // An unknown or non-travel motion is reported, but the move stays with axis 0 and
                // no ease, so it plays as a plain move.
                if (!byName.TryGetValue(path, out var touch)) problems.Add(ctx + "：移動の振り「" + path + "」がこの端末に無い");
                else if (touch.Travel is null) problems.Add(ctx + "：「" + path + "」は移動の振りでない（.motion.json に travel が無い）");
                else if (TravelProgress(touch, t, scene.Song?.BeatSeconds ?? 0.5) is { } done) (axis, ease) = done;
            }
            raw.Add((t, dur, mv.XM, mv.ZM, axis, ease));
        }
        // Times are sorted separately so that two moves at the same moment are found whatever
        // their order in the data; 1e-9 absorbs rounding.
        var times = raw.Select(t => t.t).OrderBy(t => t).ToList();
        for (var i = 1; i < times.Count; i++)
            if (Math.Abs(times[i] - times[i - 1]) < 1e-9)
                problems.Add(string.Format(CultureInfo.InvariantCulture, "{0} の立ち位置：{1:0.00} 秒に移りが 2 つ", actor.Id, times[i]));
        var segs = BuildPlacePath(from, raw);
        // Overlap is checked on the built path, not the raw list, and is only a note because a
        // move may start before the previous one ends.
        for (var i = 1; i < segs.Count; i++)
            if (segs[i].Start < segs[i - 1].End - 1e-9)
                notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} の立ち位置：{1:0.00} 秒の移りは前の移りの途中から始まる", actor.Id, segs[i].Start));
        notes.Add($"{actor.Id} の立ち位置の移り {segs.Count} つ（" + string.Join("・", segs.Select(q => string.Format(
            CultureInfo.InvariantCulture, "{0:0.00}〜{1:0.00} 秒 ({2:0.00}, {3:0.00})→({4:0.00}, {5:0.00}){6}",
            q.Start, q.End, q.FromX, q.FromZ, q.ToX, q.ToZ,
            q.Axis == 0 ? "" : q.Axis == 1 ? "・横は移動の振り" : "・前後は移動の振り"))) + "）");
        return segs;
    }

    /// <summary>ある時刻にいちばん新しいカット——同じ時刻に 2 つあれば後ろのもの。</summary>
    public CameraCut? CameraCutAt(double t)
        => Source.Camera.Where(c => c.At <= t + 1e-9).OrderBy(c => c.At).LastOrDefault();

    /// <summary>寄り・引きの進み具合（0〜1）。カットが無い・zoom が無い・長さが無いときは 0。</summary>
    public static double ZoomProgress(CameraCut? cut, double t)
        => cut is null || cut.Zoom is null || !(cut.DurationSeconds > 0)
            ? 0 : SceneCamera.EaseInOut((t - cut.At) / cut.DurationSeconds);

    /// <summary>時刻 t（秒）のカメラの姿勢。全面のカットで move_s があるときは、1 つ前のカットの姿勢から画面を満たす姿勢へ移る。カットが無ければ null。</summary>
    public SceneCamera.Pose? CameraAt(double t, SceneCamera.Anchors anchors, IReadOnlyList<SceneCamera.View> views, float aspect, SceneCamera.Backdrop? backdrop = null)
    {
        // Clamping keeps times before the start or after the end on the first or last cut's pose.
        t = Math.Clamp(t, 0, Source.LengthSeconds);
        var cut = CameraCutAt(t);
        if (cut is not null && cut.SlidesFull && cut.MoveSeconds > 0
            && SlidesMoveAt(cut, t, anchors, views, aspect, backdrop) is { } move)
        {
            if (move.Phase == SceneCamera.SlidesPhase.Push)
            {
                // During Push, the position and the look point are both interpolated with the same
                // eased fraction, from the previous cut's pose to the fill pose.
                var k = (float)SceneCamera.EaseInOut(move.K);
                return new SceneCamera.Pose(Vector3.Lerp(move.From.Position, move.Fill.Position, k), Vector3.Lerp(move.From.Look, move.Fill.Look, k));
            }
            if (move.Phase == SceneCamera.SlidesPhase.Dissolve) return move.Fill;
        }
        // Any other slide phase, or a cut without a slide move, falls back to the cut's own
        // resolved pose with its zoom progress.
        return cut is null ? null : SceneCamera.Resolve(cut, ZoomProgress(cut, t), anchors, views, aspect, backdrop);
    }

    /// <summary>時刻順でカットの 1 つ前のカット——無ければ null。</summary>
    public CameraCut? PreviousCut(CameraCut cut)
    {
        CameraCut? prev = null;
        foreach (var c in Source.Camera.OrderBy(c => c.At))
        {
            // The cut is matched by reference, so an equal but separate cut object is never found;
            // equal At values keep their source order.
            if (ReferenceEquals(c, cut)) return prev;
            prev = c;
        }
        return null;
    }

    /// <summary>時刻 t（秒）の全面のカットへの移り。move_s が無い・1 つ前のカットが無い・1 つ前も全面・画面を満たす姿勢が決まらないときは null で、why に理由を書く。</summary>
    public SceneCamera.SlidesMove? SlidesMoveAt(CameraCut? cut, double t, SceneCamera.Anchors anchors, IReadOnlyList<SceneCamera.View> views, float aspect, SceneCamera.Backdrop? backdrop, out string? why)
    {
        why = null;
        if (cut is null || !cut.SlidesFull || !(cut.MoveSeconds > 0)) { why = "move_s なし"; return null; }
        var prev = PreviousCut(cut);
        if (prev is null) { why = "1 つ前の切り替えが無い"; return null; }
        if (prev.SlidesFull) { why = "1 つ前も全面"; return null; }
        // The start pose is where the previous cut had reached at the moment this cut begins, with
        // its zoom progress evaluated at cut.At.
        var from = SceneCamera.Resolve(prev, ZoomProgress(prev, cut.At), anchors, views, aspect, backdrop);
        // On failure, ScreenFillPlan supplies the reason through why.
        if (SceneCamera.ScreenFillPlan(cut, anchors, aspect, out why) is not { } fill) return null;
        var (phase, k) = SceneCamera.SlidesPhaseAt(cut, t);
        return new SceneCamera.SlidesMove(phase, k, from, fill, prev);
    }

    /// <summary>
    /// Same as the overload above, with the reason discarded.
    /// </summary>
    public SceneCamera.SlidesMove? SlidesMoveAt(CameraCut? cut, double t, SceneCamera.Anchors anchors, IReadOnlyList<SceneCamera.View> views, float aspect, SceneCamera.Backdrop? backdrop = null)
        => SlidesMoveAt(cut, t, anchors, views, aspect, backdrop, out _);

    /// <summary>
    /// Maps scene time to the segment's clip time: elapsed time since ClipFrom (or Start when
    /// ClipFrom is NaN), never negative, times Speed.
    /// </summary>
    private static double ClipTime(Segment s, double t)
    {
        var raw = Math.Max(0, t - (double.IsNaN(s.ClipFrom) ? s.Start : s.ClipFrom)) * s.Speed;
        if (s.LengthSeconds <= 0) return 0;
        if (s.Beat is { } beat && s.SongBeatSeconds > 0)
        {
            var c = raw / s.SongBeatSeconds;
            if (!s.Loop) return beat.Warp.ClipTime(Math.Min(c, beat.Beats));
            // RepeatCount of int.MaxValue means endless; a finite count holds the last pose once
            // Beats × RepeatCount beats have passed.
            if (s.RepeatCount != int.MaxValue && c >= (double)beat.Beats * s.RepeatCount) return s.LengthSeconds;
            return beat.Warp.ClipTime(c % beat.Beats);
        }
        if (!s.Loop) return Math.Min(raw, s.LengthSeconds);
        // For example, length 2, speed 1 and 5 s elapsed gives 1.0 when endless, but 2.0 (held at
        // the end) when RepeatCount is 2, since 5 ≥ 4.
        if (s.RepeatCount != int.MaxValue && raw >= s.LengthSeconds * s.RepeatCount) return s.LengthSeconds;
        return raw % s.LengthSeconds;
    }

    /// <summary>切り替えの時刻（switchAt）までに始まった loop の周を終えたら、その終わりの姿で止める振りの時刻。1 周の長さは拍数 × 拍の幅か、長さ ÷ 速さ。</summary>
    private static double HeldClipTime(Segment s, double t, double switchAt)
    {
        if (!s.Loop || s.LengthSeconds <= 0) return ClipTime(s, t);
        var origin = double.IsNaN(s.ClipFrom) ? s.Start : s.ClipFrom;
        var cycle = s.Beat is { } beat && s.SongBeatSeconds > 0 ? beat.Beats * s.SongBeatSeconds : s.LengthSeconds / s.Speed;
        // Counts the cycles already started by switchAt; the tolerance stops a switch exactly on a
        // boundary from starting one more. With origin 0, cycle 2 and switchAt 3, this gives 2, so
        // from t = 4 the clip holds at its end.
        var beats = Math.Ceiling((switchAt - origin) / cycle - 1e-9);
        // If switchAt is at or before the origin, the count is below 1 and nothing is held.
        if (beats >= 1 && t - origin >= beats * cycle - 1e-9) return s.LengthSeconds;
        return ClipTime(s, t);
    }

    /// <summary>loop を shift 秒ずらしたときの振りの時刻——拍に沿う loop・loop でない振り・ずらし無しはそのまま。</summary>
    private static double ShiftedLoopTime(Segment s, double t, double shift)
    {
        if (shift == 0 || !s.Loop || s.Beat is not null || s.LengthSeconds <= 0) return ClipTime(s, t);
        // The double modulo keeps a negative shifted time inside the loop: with length 2, speed 1,
        // 0.5 s elapsed and a shift of -1, -0.5 % 2 is -0.5, and adding 2 gives 1.5.
        return (((t - (double.IsNaN(s.ClipFrom) ? s.Start : s.ClipFrom) + shift) * s.Speed) % s.LengthSeconds + s.LengthSeconds) % s.LengthSeconds;
    }

    /// <summary>時刻 t（秒）にいちばん新しい層 0 の振りの loop 1 周の秒（長さ ÷ 速さ）。loop でない・拍に沿う・速さが 0 以下なら 0。</summary>
    public double BaseLoopCycleAt(double t)
    {
        var baseSegs = Segments.Where(s => s.Layer == 0).OrderBy(s => s.Start).ToList();
        // The list is sorted by Start, so the last match is the latest-started layer-0 segment;
        // its End is not checked.
        var index = baseSegs.FindLastIndex(s => s.Start <= t + 1e-9);
        if (index < 0) return 0;
        var seg = baseSegs[index];
        return seg.Loop && seg.Beat is null && seg.Speed > 0 ? seg.LengthSeconds / seg.Speed : 0;
    }

    /// <summary>時刻 t（秒）の層 0 の振りとその時刻。引き継ぎ（fade_in）の前半では前の振りを、切り替えまでに始まった周の終わりで止めて返す。層 0 の振りが無ければ無し。</summary>
    public BaseFrom? BaseFromAt(double t)
    {
        t = Math.Clamp(t, 0, Source.LengthSeconds);
        var baseSegs = Segments.Where(s => s.Layer == 0).OrderBy(s => s.Start).ToList();
        var index = baseSegs.FindLastIndex(s => s.Start <= t + 1e-9);
        if (index < 0) return null;
        var seg = baseSegs[index];
        var age = t - seg.Start;
        // Smoothstep is 0.5 at the midpoint, so the previous motion is shown only for the first
        // half of the fade-in, e.g. ages below 0.2 s for a FadeIn of 0.4.
        if (index > 0 && seg.FadeIn > 0 && age < seg.FadeIn && Smooth(age / seg.FadeIn) < 0.5)
        {
            var prev = baseSegs[index - 1];
            // The previous segment is frozen at the end of the loop cycle it had started by the
            // new segment's Start, rather than cut off mid-cycle.
            return new BaseFrom(prev.Motion, HeldClipTime(prev, t, seg.Start), prev.LengthSeconds, prev.Loop && prev.Beat is null, prev.Speed, prev.Mirror, prev.Intensity);
        }
        // The loop flag passed on is true only for loops not tied to beats.
        return new BaseFrom(seg.Motion, ClipTime(seg, t), seg.LengthSeconds, seg.Loop && seg.Beat is null, seg.Speed, seg.Mirror, seg.Intensity);
    }

    /// <summary>smoothstep（0〜1）</summary>
    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0.0, 1.0);
        // For example, 0.25 gives 0.15625 and 0.5 gives 0.5; inputs outside 0 to 1 are clamped
        // first.
        return x * x * (3 - 2 * x);
    }

    /// <summary>楽譜の読み上げ——振り・表情・録音・曲の一覧</summary>
    public string Describe()
    {
        // The invariant culture keeps decimal points fixed whatever the device's locale.
        var inv = CultureInfo.InvariantCulture;
        // Layer-0 rows come first, then all other layers, each in start order; rows with the same
        // start keep their source order.
        var rows = Segments
            .OrderBy(s => s.Layer == 0 ? 0 : 1).ThenBy(s => s.Start)
            .Select(s => string.Format(
                inv, "  {0,-10} 層{1} {2,-13} {3,6:0.00}〜{4,6:0.00}秒 入り{5:0.00} 抜け{6:0.00}{7}{8}{9}{10}",
                s.Track, s.Layer, s.Motion, s.Start, s.End, s.FadeIn, s.FadeOut,
                s.Loop ? " ループ" : "", s.Mirror ? " 反転" : "",
                s.Beat is { } b ? $" 拍 {b.Beats}（{(b.Warp.Linear ? "線形" : "印")}）" : "",
                (s.Speed != 1 ? $" 速さ {s.Speed:0.##}" : "") + (s.Intensity != 1 ? $" 大きさ {s.Intensity:0.##}" : "")))
            .Concat(Exprs.Select(e => string.Format(inv, "  face       表情 {0,-10} {1,6:0.00}〜{2,6:0.00}秒 重み{3:0.00}", e.Expr, e.Start, e.End, e.Weight)))
            .Concat(Lips.Select(l => string.Format(
                inv, "  audio      録音 {0,-10} {1,6:0.00}〜{2,6:0.00}秒 {3}／{4}",
                l.clip.Id, l.clip.At, l.clip.At + l.envelope.DurationSeconds,
                l.clip.Lipsync is { IsVisemes: true } lt
                    ? $"口パク 口形素 {lt.File}（{lt.Track?.Describe() ?? "未読"}）最大 {lt.MaxWeight:0.00}"
                        + (LipGates.TryGetValue(l.clip.Id, out var ys) ? $"（{ActorId} の区間 {ys.Count} つ）" : "")
                    : l.clip.Lipsync is null ? "口パクなし"
                    : $"口パク {l.clip.Lipsync.Expr} 最大 {l.clip.Lipsync.MaxWeight:0.00}"
                        + (LipGates.TryGetValue(l.clip.Id, out var xs) ? $"（{ActorId} の区間 {xs.Count} つ）" : ""),
                l.envelope.Describe())));
        if (Source.Song is { } song)
            rows = rows.Append(string.Format(
                inv, "  song       録音 {0} テンポ {1} {2}/4 小節 {3} 秒 × {4}（小節 1 の頭 {5:0.000} 秒）",
                song.AudioId, song.Tempo, song.BeatsPerBar, song.BarSeconds.ToString("0.000", inv),
                song.Bars, song.BarTime(1, 1)));
        // Rows are joined without a trailing newline, and an empty scene with no song gives an
        // empty string.
        return string.Join("\n", rows);
    }

    // ---------------- 視線（gaze） ----------------

    /// <summary>場面に視線の線があるか</summary>
    public bool HasGaze => GazeSegments.Count > 0;

    /// <summary>gaze —— 項目の並び（各項目 at・target・strength・blend_s）を読む。null なら null、並びでなければ FormatException。target の誤りは項目ごとに書き残す。</summary>
    private static IReadOnlyList<GazeEntry>? ParseGaze(JsonElement e, Song? song)
    {
        // A JSON null means no gaze at all, which is kept apart from an empty list.
        if (e.ValueKind == JsonValueKind.Null) return null;
        if (e.ValueKind != JsonValueKind.Array)
            throw new FormatException("gaze は項目の並び（[{\"at\": …, \"target\": …}]）で書く");
        var entries = new List<GazeEntry>();
        foreach (var item in e.EnumerateArray())
        {
            // A missing at falls back to a fixed At value instead of being reported.
            var at = item.TryGetProperty("at", out var at0) ? ParseAt(at0, song) : new At(0, null, false, 0);
            // A non-numeric strength or blend_s, such as a quoted number, is silently treated as
            // absent.
            var strength = item.TryGetProperty("strength", out var s) && s.ValueKind == JsonValueKind.Number
                ? (double?)s.GetDouble() : null;
            var blend = item.TryGetProperty("blend_s", out var b) && b.ValueKind == JsonValueKind.Number
                ? (double?)b.GetDouble() : null;
            GazeTarget? target = null;
            string? error = null;
            // Target errors go into error, and the entry is still added with a null target, so one
            // bad item never drops the others.
            if (!item.TryGetProperty("target", out var tgt)) error = "target が無い";
            else if (tgt.ValueKind == JsonValueKind.String)
            {
                var name = tgt.GetString()!;
                if (name is GazeCamera or GazeNone) target = new GazeTarget(name, null, 0, 0, 0);
                else error = "target「" + name + "」は分からない（camera・none か {\"actor\": id}・{\"point_m\": [x, y, z]}）";
            }
            else if (tgt.ValueKind == JsonValueKind.Object && tgt.TryGetProperty(GazeActor, out var a) && a.ValueKind == JsonValueKind.String)
                target = new GazeTarget(GazeActor, a.GetString(), 0, 0, 0);
            else if (tgt.ValueKind == JsonValueKind.Object && tgt.TryGetProperty("point_m", out var pt))
            {
                // Only exactly three numbers are accepted, read in x, y, z order.
                if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() == 3 && pt.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number))
                    target = new GazeTarget(GazePoint, null, pt[0].GetDouble(), pt[1].GetDouble(), pt[2].GetDouble());
                else error = "point_m は 3 つの数 [x, y, z]（m）";
            }
            else error = "target は camera・none か {\"actor\": id}・{\"point_m\": [x, y, z]}";
            entries.Add(new GazeEntry(at, target, strength, blend, error));
        }
        return entries;
    }

}
