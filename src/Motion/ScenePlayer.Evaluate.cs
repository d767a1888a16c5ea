/*
 * Works out, for any time t, the state of a staged performance and provides the helper steps that
 * build and check that state from script entries. Evaluate reads the prepared Segments, Exprs,
 * Lips and LipGates. It crossfades each base segment (layer 0) from the one before it, can swap
 * the base for an outside pose while keeping the old base on top, adds overlay layers (2 and up)
 * with their fades, takes the strongest weight per expression from face segments and lip movement,
 * and then picks the camera cut, light and gaze. The build-time helpers resolve start times, place
 * face segments while trimming or dropping same-expression overlaps, check entry parameters
 * against the motion library, and derive overlay fades from pose differences. Floor position comes
 * from an override, or from a chain of move segments where each one starts where the previous one
 * was.
 */
using System.Linq;

namespace NorroRia.Motion;

/// <summary>
/// 演出台本の再生。
/// 時刻 t で体の層・表情・カメラ・照明・視線・立ち位置がどうなっているかを出す。
/// 底（layer 0）は前の底から次の底へ溶かし、layer 2 以上は底の上に乗せる。
/// </summary>
public sealed partial class ScenePlayer
{
    /// <summary>歌詞を持つ音声（曲の音声を先に、次に演者付きの台詞を持つ音声、次に台詞を持つ音声。無ければ null）。</summary>
    static private ScenePlayer.AudioClip SingerLinesClip(ScenePlayer.Scene scene)
    {
        var song = scene.Song;
        // Tried in order: the song's own clip if it has lines, then the first clip with any line
        // naming an actor, then the first clip with any lines at all.
        return (song is not null ? scene.Audio.FirstOrDefault(a => a.Id == song.AudioId && a.Lines.Count > 0) : null)
               ?? scene.Audio.FirstOrDefault(a => a.Lines.Any(l => l.Actor is not null))
               ?? scene.Audio.FirstOrDefault(a => a.Lines.Count > 0);
    }
    /// <summary>
    /// 口のゲート（LipGates の 1 本分: (開始, 終了) 秒の列）の時刻 t での重み。
    /// 開始から CaptionFadeSeconds でふわっと付き、終了の CaptionFadeSeconds 前からふわっと消える。
    /// 重なるゲートは強い方。
    /// </summary>
    public static double GateWeight(System.Collections.Generic.IReadOnlyList<(double Start, double End)> gates, double t)
    {
        var w = 0.0;
        foreach (var (gStart, gEnd) in gates)
        {
            // Both ends are inclusive, but at exactly gStart or gEnd the ramp below gives 0.
            if (t < gStart || t > gEnd) continue;
            // With F = CaptionFadeSeconds, a gate (1, 5) at t = 1 + F/2 gives 0.5. A gate shorter
            // than 2F never reaches full weight.
            w = System.Math.Max(w, System.Math.Clamp(System.Math.Min((t - gStart) / CaptionFadeSeconds, (gEnd - t) / CaptionFadeSeconds), 0, 1));
        }
        // Returns 0 when the list is empty or t lies outside every gate, so a gated clip is silent
        // between its gates.
        return w;
    }
    /// <summary>
    /// The numbers 6 and 5 are the lengths of "right_" and "left_", so "right_arm" becomes
    /// "left_arm". Names without either prefix come back unchanged.
    /// </summary>
    static private string MirrorGroup(string g) => g.StartsWith("right_", System.StringComparison.Ordinal) ? "left_" + g[6..] : g.StartsWith("left_", System.StringComparison.Ordinal) ? "right_" + g[5..] : g;
    // upper_body は頭・腕・手を含み、腕はその側の手を含む。
    static private bool Contains(string outer, string inner) =>
        outer switch
        {
            "upper_body" => inner is "head" or "left_arm" or "right_arm" or "left_hand" or "right_hand",
            "left_arm" => inner == "left_hand",
            "right_arm" => inner == "right_hand",
            _ => false,
        };
    static private double NaturalLength(ScenePlayer.Entry e, MotionLibrary.Info info, ScenePlayer.Song? song)
    {
        if (info.IsPose) return 0; // 姿勢は長さを持たない
        // A beat-synced motion under a song takes beats × BeatSeconds and ignores speed. Otherwise
        // the length is divided by speed, so a 2 s clip at speed 0.5 lasts 4 s.
        var secs = song is not null && info.Beat is { } b
            ? b.Beats * song.BeatSeconds
            : info.LengthSeconds / (e.Speed ?? 1);
        // Repeats multiply the result, so that 4 s clip repeated 3 times gives 12 s.
        return secs * (e.RepeatCount ?? 1);
    }
    static private void AutoOverlayFades(System.Collections.Generic.List<ScenePlayer.Segment> segments, System.Collections.Generic.IReadOnlyDictionary<string, MotionLibrary.Info> byName, MotionPoseTable poses, double unit, System.Collections.Generic.List<string> notes)
    {
        // Bases are sorted once here. The loop only rewrites overlay entries, so this list stays
        // valid throughout.
        var bases = segments.Where(s => s.Layer == 0).OrderBy(s => s.Start).ToList();
        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            // Only overlays (layer 2 and up) that ask for AutoFade and whose motion is in the
            // library are touched; all others keep the fades they had.
            if (s.Layer >= 2 && s.AutoFade && byName.TryGetValue(s.Motion, out var info))
            {
                // When the motion owns bone groups, the distance is measured over those groups
                // only, after passing each through MirrorGroup when the segment is mirrored. With
                // no owned groups, null is passed and every bone counts.
                System.Collections.Generic.HashSet<string>? only = info.Owns is { Count: > 0 } owns
                    ? new System.Collections.Generic.HashSet<string>(owns.Select(x => s.Mirror ? MirrorGroup(x) : x), System.StringComparer.Ordinal) : null;
                // Half the segment length, so the fade-in and fade-out ramps can never overlap.
                var cap = (s.End - s.Start) / 2;
                double dist(double at)
                {
                    var a = PoseAt(at, bases);
                    return a is null ? double.NaN : PoseDistance(a, poses.AtEffective(info.Name, s.Mirror, unit, s.Intensity), only);
                }
                var fadeIn = dist(s.Start);
                var fadeOut = dist(s.End);
                // If there is no base pose at either end, the segment keeps its existing fades and
                // no note is written.
                if (double.IsNaN(fadeIn) || double.IsNaN(fadeOut)) continue;
                // Segments are records, so the updated copy goes back into the same index.
                segments[i] = s with { FadeIn = System.Math.Min(fadeIn, cap), FadeOut = System.Math.Min(fadeOut, cap) };
                notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "段「{0}」の {1}（{2:0.00}〜{3:0.00} 秒）：入り {4:0.00} 秒・抜け {5:0.00} 秒（受け持つ骨の姿勢の差から自動）",
                    s.Track, s.Motion, s.Start, s.End, System.Math.Min(fadeIn, cap), System.Math.Min(fadeOut, cap)));
            }
        }
    }
    static private void CheckParams(ScenePlayer.Entry e, MotionLibrary.Info info, ScenePlayer.Song? song, string where, System.Collections.Generic.List<string> problems)
    {
        // The 1e-9 margin lets values at a range boundary pass despite floating-point rounding.
        static bool inRange(double v, (double Min, double Max) r) => v >= r.Min - 1e-9 && v <= r.Max + 1e-9;
        void ck(string key, double? value, MotionLibrary.ParamRange? range)
        { if (value.HasValue && range is { } r && !inRange(value.Value, (r.Min, r.Max))) problems.Add($"{where}：{key} {value} は「{info.Name}」の {r.Min}〜{r.Max} の外"); }
        ck("speed", e.Speed, info.Params?.Speed);
        ck("intensity", e.Intensity, info.Params?.Intensity);
        if (info.Params?.RepeatMax is { } max && e.RepeatCount is { } rc && rc > max) problems.Add($"{where}：repeat {rc} は「{info.Name}」の上限 {max} を超える");
        // NaturalLength ignores speed for beat-synced motions under a song, so any speed other
        // than 1 is reported there.
        if (e.Speed is { } sp && System.Math.Abs(sp - 1) > 1e-9 && song is not null && info.Beat is not null)
            problems.Add(where + "：「" + info.Name + "」は曲の拍に合わせて伸び縮みするので speed は書けない");
    }
    static private double ResolveAt(ScenePlayer.At at, double previousEnd, ScenePlayer.Scene scene, string where, System.Collections.Generic.List<string> problems)
    {
        // Precedence is explicit seconds, then end of previous + offset, then marker + offset. For
        // example, a marker at 12.0 with offset -0.5 gives 11.5.
        if (at.Seconds is { } s) return s;
        if (at.AfterPrevious) return previousEnd + at.Offset;
        if (at.Marker is { } m)
        {
            if (scene.Markers.TryGetValue(m, out var ms)) return ms + at.Offset;
            problems.Add(where + "：音声の目印「" + m + "」が無い");
        }
        // This is reached for an unknown marker (after reporting it) or when no form is given.
        // Either way the entry follows on from the previous one.
        return previousEnd;
    }
    static private void ResolveFace(System.Collections.Generic.IReadOnlyList<ScenePlayer.Entry> entries, ScenePlayer.Scene scene, System.Collections.Generic.IReadOnlyCollection<string> knownExprs, System.Collections.Generic.List<ScenePlayer.ExprSegment> exprs, System.Collections.Generic.List<string> problems, System.Collections.Generic.List<string> notes)
    {
        // anchored: 目印で置いた段か。replaced: 目印が見つかって置けた段か。
        var anchored = new System.Collections.Generic.List<bool>();
        // Both lists are kept index-parallel to the segments added here, which is why every
        // removal below is applied to all three.
        var replaced = new System.Collections.Generic.List<bool>();
        // End of the last face entry that was placed; it is the default start for the next one.
        var fadeEnd = 0.0;
        foreach (var (e, i) in entries.Select((e, i) => (e, i)))
        {
            var where = $"段「face」の {i + 1} 番目";
            // Skipped entries leave fadeEnd unchanged, so the next entry still chains from the
            // last placed one.
            if (e.Expr is null) { problems.Add(where + "：expr が無い（口パクは face の段ではなく audio の lipsync で）"); continue; }
            if (!knownExprs.Contains(e.Expr)) { problems.Add($"{where}：表情「{e.Expr}」はこの体に無い（{string.Join("・", knownExprs)}）"); continue; }
            var start = ResolveAt(e.At, fadeEnd, scene, where, problems);
            // Without a duration, the expression runs to the end of the scene.
            var end = e.DurationSeconds is { } d ? start + d : scene.LengthSeconds;
            var weight = e.Weight ?? 1;
            // Out-of-range weight is only reported here; it is clamped when the segment is added
            // below.
            if (weight < 0 || weight > 1) problems.Add($"{where}：weight {weight} は 0〜1 の外");
            // 先に置いた同じ表情で時間が重なる段。目印で置いた段どうしで順が入れ替わったものは捨て、
            // 目印に関わる重なりは前の段を新しい開始で終える。
            int sameOverlap() => exprs.FindLastIndex(s => s.Expr == e.Expr && s.Start < end && start < s.End);
            var moved = sameOverlap();
            var anchoredNow = e.At.Marker is { } anchor && scene.Markers.ContainsKey(anchor);
            // While this entry sits on a found marker and the overlapping earlier segment also did
            // but starts at or after this one, the earlier one is dropped and the search repeats.
            for (; moved >= 0 && anchoredNow && replaced[moved] && exprs[moved].Start >= start;
                 moved = sameOverlap())
            {
                var old = exprs[moved];
                notes.Add($"{where}：前の「{e.Expr}」（{old.Start:0.##}〜{old.End:0.##} 秒）は使わない（目印の順が入れ替わった。録音の声が少ない）");
                exprs.RemoveAt(moved); anchored.RemoveAt(moved); replaced.RemoveAt(moved);
            }
            if (moved >= 0)
            {
                // If a marker is involved and the old segment started earlier, it is cut to end at
                // the new start. Its fade is capped at half what remains: old 2–8 with fade 0.3
                // and a new start at 2.4 gives 2–2.4 with fade 0.2.
                if ((e.At.Marker is not null || anchored[moved]) && exprs[moved].Start < start)
                {
                    var old = exprs[moved];
                    notes.Add($"{where}：前の「{e.Expr}」（{old.Start:0.##}〜{old.End:0.##} 秒）は {start:0.##} 秒で終える（文が短い）");
                    exprs[moved] = old with { End = start, Fade = System.Math.Min(old.Fade, (start - old.Start) / 2) };
                }
                else
                {
                    // A plain overlap is only reported. Both segments stay, and Evaluate takes the
                    // stronger weight.
                    problems.Add(where + "：表情「" + e.Expr + "」が同じ表情と時間が重なる");
                }
            }
            // The blend defaults to 0.3 s and is capped at half the segment, so a 0.4 s segment
            // blends over 0.2 s.
            var blend = System.Math.Min(e.BlendSeconds ?? 0.3, (end - start) / 2);
            exprs.Add(new ScenePlayer.ExprSegment(e.Expr, start, end, blend, System.Math.Clamp(weight, 0, 1)));
            anchored.Add(e.At.Marker is not null);
            replaced.Add(anchoredNow);
            fadeEnd = end;
        }
    }
    public double LengthSeconds => this.Source.LengthSeconds;
    /// <summary>
    /// 時刻 t での体の層・表情・カメラ・照明・視線。
    /// from があり mix が 1 未満なら、底を from の姿勢に替え、それまでの底を mix の重みで上に残す。
    /// </summary>
    public ScenePlayer.Frame Evaluate(double t, double lipsyncLeadSeconds = 0, ScenePlayer.BaseFrom? from = default, double fromElapsed = 0, double mix = 1, double loopShift = 0)
    {
        // t is clamped into the scene, so times outside it show the first or last moment.
        t = System.Math.Clamp(t, 0, this.Source.LengthSeconds);
        var layers = new System.Collections.Generic.List<ScenePlayer.LayerState>();
        // ① モーションの層（底・上乗せ）。底を前の底から次の底へ溶かす。
        var bases = this.Segments.Where(s => s.Layer == 0).OrderBy(s => s.Start).ToList();
        // This finds the last base that has started by t; before the first base no base layer is
        // emitted.
        var b = bases.FindLastIndex(s => s.Start <= t + 1e-9);
        if (b >= 0)
        {
            var cur = bases[b];
            var inBlend = t - cur.Start;
            // The crossfade happens only after the first base, when FadeIn is positive, and while
            // t is still inside it. The old base sits at layer 0 at full weight and the new one
            // fades in at layer 1.
            if (b > 0 && cur.FadeIn > 0 && inBlend < cur.FadeIn)
            {
                // 前の底を下に置き、今の底を溶かし入れる
                var prev = bases[b - 1];
                var prevTime = HeldClipTime(prev, t, cur.Start);
                // With a loop shift, the previous base uses the shifted loop time only while its
                // held time is still before its own end.
                if (loopShift != 0 && prevTime < prev.LengthSeconds) prevTime = ShiftedLoopTime(prev, t, loopShift);
                layers.Add(new ScenePlayer.LayerState(prev.Motion, 0, prevTime, prev.LengthSeconds, 1, prev.Mirror, prev.Intensity));
                var w = Smooth(inBlend / cur.FadeIn);
                if (w >= ScenePlayer.MinWeight)
                    layers.Add(new ScenePlayer.LayerState(cur.Motion, 1, ShiftedLoopTime(cur, t, loopShift), cur.LengthSeconds, w, cur.Mirror, cur.Intensity));
            }
            else
            {
                layers.Add(new ScenePlayer.LayerState(cur.Motion, 0, ShiftedLoopTime(cur, t, loopShift), cur.LengthSeconds, 1, cur.Mirror, cur.Intensity));
            }
        }
        if (from is { } f)
        {
            // A mix of (almost) 1 means the outside pose is ignored entirely.
            if (mix < 0.999999)
            {
                // 底を from の姿勢に替え、それまでの底を mix の重みで上に残す
                var nextBase = layers.Count switch { 0 => null as ScenePlayer.LayerState?, 1 => layers[0], _ => layers[1].Weight >= 0.5 ? layers[1] : layers[0] };
                layers.Clear();
                layers.Add(f.At(fromElapsed));
                // A negative mix is treated as 0.
                var w = Smooth(System.Math.Max(0.0, mix));
                if (nextBase is { } nb && w >= ScenePlayer.MinWeight)
                    layers.Add(nb with { Layer = 1, Weight = w });
            }
        }
        foreach (var s in this.Segments.Where(s => s.Layer >= 2))
        {
            // The 1e-9 margin keeps overlays whose ends fall exactly on t.
            if (t < s.Start - 1e-9 || t > s.End + 1e-9) continue;
            var w = 1.0;
            // Weight is the smaller of the fade-in and fade-out ramps, so a short overlay may
            // never reach 1.
            if (s.FadeIn > 0) w = System.Math.Min(w, Smooth((t - s.Start) / s.FadeIn));
            if (s.FadeOut > 0) w = System.Math.Min(w, Smooth((s.End - t) / s.FadeOut));
            if (w < ScenePlayer.MinWeight) continue;
            layers.Add(new ScenePlayer.LayerState(s.Motion, s.Layer, ClipTime(s, t), s.LengthSeconds, w, s.Mirror, s.Intensity));
        }
        // ② 表情（表情の段と口パク。同じ名の重なりは強い方）
        var exprWeights = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
        foreach (var e in this.Exprs)
        {
            double w = 0;
            if (t >= e.Start && t <= e.End)
            {
                w = e.Weight;
                if (e.Fade > 0) w *= System.Math.Min(Smooth((t - e.Start) / e.Fade), Smooth((e.End - t) / e.Fade));
            }
            // Names outside their window still get an entry of 0, so every known expression is
            // present in each frame.
            exprWeights[e.Expr] = System.Math.Max(exprWeights.GetValueOrDefault(e.Expr), w);
        }
        foreach (var (clip, env) in this.Lips)
        {
            if (clip.Lipsync is not { } li) continue;
            if (li.IsVisemes && li.Track is { } track)
            {
                // 母音ごとの口の形
                foreach (var m in Visemes.Morphs) exprWeights.TryAdd(m, 0);
                // Viseme tracks use the clip's own LeadSeconds; the lipsyncLeadSeconds argument
                // applies only to the single-expression path below.
                var tt = t + li.LeadSeconds;
                // The envelope is read in clip-local time, measured from the clip's At.
                var amt = System.Math.Clamp(li.MaxWeight, 0, 1) * env.LevelAt(tt - clip.At);
                if (this.LipGates.TryGetValue(clip.Id, out var gates)) amt *= ScenePlayer.GateWeight(gates, tt);
                if (amt <= 0) continue;
                Visemes.Evaluate(track, tt - clip.At, li.BlendSeconds, amt, exprWeights);
                continue;
            }
            var a = System.Math.Clamp(li.MaxWeight, 0, 1) * env.LevelAt(t + lipsyncLeadSeconds - clip.At);
            if (this.LipGates.TryGetValue(clip.Id, out var gates2)) a *= ScenePlayer.GateWeight(gates2, t + lipsyncLeadSeconds);
            // Amplitude lip movement drives one expression and merges into it by taking the
            // stronger weight.
            exprWeights[li.Expr] = System.Math.Max(exprWeights.GetValueOrDefault(li.Expr), a);
        }
        // ③ カメラ・照明・視線
        var cut = this.CameraCutAt(t);
        // The light is the latest cue at or before t; it is null if there are no cues or none has
        // started yet.
        var light = this.Source.Lights is { } lits
            ? lits.Where(c => c.At <= t + 1e-9).OrderBy(c => c.At).LastOrDefault()
            : null;
        return new ScenePlayer.Frame(t, layers, exprWeights, cut, light, ScenePlayer.ZoomProgress(cut, t), this.GazeAt(t));
    }
    /// <summary>時刻 t での表情（口パクを含む）ひとつの重み。台本に無い名なら 0。</summary>
    public float ExpressionAt(double t, string expr) => (float)Evaluate(t).Morphs.GetValueOrDefault(expr);
    /// <summary>立ち位置の上書き。あれば PlaceAt は台本の行程の代わりにこれを返す。</summary>
    public System.Func<double, ScenePlayer.Place>? PlaceOverride { get; set; }
    /// <summary>持ち上げの上書き（時刻を受けて高さを返す）。</summary>
    public System.Func<double, double>? LiftOverride { get; set; }
    /// <summary>1 フレームの適用が済んだ直後に呼ぶフック（引数は時刻）。</summary>
    public System.Action<double>? FrameHook { get; set; }
    /// <summary>時刻 t での立ち位置（PlaceOverride があればそれ。行程が無ければ null）</summary>
    public ScenePlayer.Place? PlaceAt(double t)
    {
        // The override wins even when there is no path.
        if (this.PlaceOverride is { } po) return po(t);
        if (this.PlacePath.Count == 0) return null;
        // The path starts from the matching actor's Place, or Place.Origin if that actor is not
        // found.
        var p0 = this.Source.Actors.FirstOrDefault(a => a.Id == this.ActorId)?.Place ?? Place.Origin;
        var (x, z) = PlaceOnSegs(p0, this.PlacePath, t);
        // Only x and z move; yaw stays that of the starting place.
        return new(x, z, p0.YawDeg);
    }
    /// <summary>時刻 t での床の (x, z)。最初の区間より前は p0 のまま。</summary>
    static internal (float X, float Z) PlaceOnSegs(ScenePlayer.Place p0, System.Collections.Generic.IReadOnlyList<ScenePlayer.PlaceSeg> segs, double t)
    {
        var x = p0.XM; var z = p0.ZM;
        foreach (var s in segs)
        {
            // Segments are expected in start order (BuildPlacePath sorts them). The last segment
            // that has started decides the position, even after its own end.
            if (t < s.Start) break;
            (x, z) = s.At(t);
        }
        return (x, z);
    }
    /// <summary>
    /// 移動の並び（開始時刻順に並べ替える）から立ち位置の行程を作る。
    /// 各区間は直前の区間がその開始時刻にいた所から始まる。
    /// </summary>
    static internal System.Collections.Generic.List<ScenePlayer.PlaceSeg> BuildPlacePath(ScenePlayer.Place p0, System.Collections.Generic.IEnumerable<(double Start, double Length, float Xm, float Zm, int Easing, System.Func<double, double>? Travel)> moves)
    {
        var path = new System.Collections.Generic.List<ScenePlayer.PlaceSeg>();
        var x = p0.XM; var z = p0.ZM;
        foreach (var (start, len, toX, toZ, easing, travel) in moves.OrderBy(m => m.Start))
        {
            // Each move starts where the previous one was at this start time. If a move starts at
            // 2 s while the previous runs 0–4 s, it picks up from the previous segment's position
            // at 2 s.
            if (path.Count > 0) (x, z) = path[^1].At(start); // 直前の行程の端で止まったところから
            path.Add(new ScenePlayer.PlaceSeg(start, start + len, x, z, toX, toZ, easing, travel));
        }
        return path;
    }
    /// <summary>足で進む型の（向き, 行程）。向きは横なら 1、それ以外は 2。行程は時刻を受けて進み具合を返す。
    /// 移動の無い型や長さの無い型は null。</summary>
    static internal System.ValueTuple<int, System.Func<double, double>>? TravelProgress(MotionLibrary.Info info, double start, double beatSeconds)
    {
        // Returns null for motions with no travel or no positive length, which also protects the
        // division at the end.
        if (info.Travel is not { } tr || info.LengthSeconds <= 0) return null;
        return (tr.Dir == "side" ? 1 : 2, t =>
        {
            var elapsed = System.Math.Max(0, t - start);
            // 拍に合わせる型は拍から、それ以外は経過時間から型の時刻を出す
            var clip = info.Beat is { } b && beatSeconds > 0
                ? b.Warp.ClipTime(System.Math.Min(elapsed / beatSeconds, b.Beats))
                : System.Math.Min(elapsed, info.LengthSeconds);
            // Progress is given as a fraction of the clip: a 2 s clip 1 s in passes 0.5.
            return tr.At(clip / info.LengthSeconds);
        });
    }
}
