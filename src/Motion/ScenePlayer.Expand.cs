/*
 * One expansion of a scene's choreography. The song gives the events a rule can fire on (the
 * start, every bar, every beat, each section's first bar, each sung line); kind limits a rule to
 * bars of the named section kinds, and every/offset pick which of its events fire. Each firing
 * gives the rule's actors a block: a named move or pose, or one motion picked with a repeatable
 * random value from the rule's pool (from a list, by tags, or from a chain), minus the candidates
 * the touch check excluded. A formation or a step out moves the actors (scaled by scaleOf), with
 * a travel motion when the rule travels and the move runs straight. Blocks become entries of the
 * actors' full_body (or, for overlays, choreo_over) tracks and moves become their place moves.
 */
using System.Globalization;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>The track choreographed base blocks go to, and the one overlays go to.</summary>
    private const string ChoreoBaseTrack = "full_body";
    private const string ChoreoOverTrack = "choreo_over";

    private static ChoreoResult ExpandOnce(Scene scene, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, AudioEnvelope> envelopes, List<ChoreoExclusion> excluded, Func<int, float> scaleOf)
    {
        var choreo = scene.Choreography;
        var problems = new List<string>();
        var notes = new List<string>();
        var blocks = new List<ChoreoBlock>();
        var moves = new List<ChoreoMove>();
        var pools = new Dictionary<int, int>();
        if (choreo is null)
            return new ChoreoResult(scene, blocks, problems, notes, moves, excluded, pools);
        var song = scene.Song;
        if (song is null)
        {
            problems.Add("choreo を使うには song（拍と小節）が要る");
            return new ChoreoResult(scene with { Choreography = null }, blocks, problems, notes, moves, excluded, pools);
        }

        var byName = new Dictionary<string, MotionLibrary.Info>(StringComparer.Ordinal);
        foreach (var m in library) byName[m.Name] = m;
        double beatS = song.BeatSeconds;
        var actors = scene.Actors;
        var singers = SingerIds(scene);
        // Where each actor stands now, as the moves so far leave it.
        var at = actors.ToDictionary(a => a.Id, a => (a.Place ?? Place.Origin), StringComparer.Ordinal);

        for (int ri = 0; ri < choreo.Rules.Count; ri++)
        {
            var rule = choreo.Rules[ri];
            string where = $"choreo の決まり {ri + 1}（{rule.On}）";
            if (!ChoreoEvents.Contains(rule.On))
            {
                problems.Add($"{where}：on は {string.Join("・", ChoreoEvents)} のどれか");
                continue;
            }
            if (rule.Kinds?.FirstOrDefault(k => !SectionKinds.Contains(k)) is { } badKind)
                problems.Add($"{where}：kind「{badKind}」は {string.Join("・", SectionKinds)} のどれか");
            if (rule.Every < 1) { problems.Add($"{where}：every は 1 以上"); continue; }
            if (rule.Beat < 1 || rule.Beat > song.BeatsPerBar) { problems.Add($"{where}：beat は 1〜{song.BeatsPerBar}"); continue; }
            if (rule.Side is not (null or "left" or "right" or "alternate"))
                problems.Add($"{where}：side は left・right・alternate");
            if (rule.Pair is not (null or "mirror"))
                problems.Add($"{where}：pair は mirror");

            // The rule's actors, in scene order (ids in the order given).
            List<Actor> who;
            if (rule.WhoIds is { } ids)
            {
                who = new List<Actor>();
                foreach (var id in ids)
                    if (actors.FirstOrDefault(a => a.Id == id) is { } a) who.Add(a);
                    else problems.Add($"{where}：who の人物「{id}」は場面に無い");
            }
            else who = rule.Who switch
            {
                CameraAllActors => actors.ToList(),
                CameraSinger => actors.Where(a => singers.Contains(a.Id)).ToList(),
                "others" => actors.Where(a => !singers.Contains(a.Id)).ToList(),
                _ => null,
            };
            if (who is null) { problems.Add($"{where}：who「{rule.Who}」は all・singer・others か人物の id の配列"); continue; }
            if (who.Count == 0) { notes.Add($"{where}：当てはまる人物がいない"); continue; }

            (float X, float Z)[]? slots = null;
            if (rule.Formation is { } fname)
            {
                if (!Formations.TryGetValue(fname, out var table))
                    problems.Add($"{where}：formation「{fname}」は {string.Join("・", Formations.Keys)} のどれか");
                else if (who.Count > table.Length)
                    problems.Add($"{where}：formation「{fname}」は {table.Length} 人まで（{who.Count} 人）");
                else slots = FormationSlots(table, who.Count, scaleOf?.Invoke(ri) ?? 1f);
            }

            var pool = ChoreoPool(rule, ri, choreo, library, byName, excluded, where, problems);
            if (pool is null) continue;
            pools[ri] = pool.Count;
            if (pool.Count == 0 && slots is null && rule.StepOut is null)
            {
                problems.Add($"{where}：選べる動きが無い");
                continue;
            }

            int firing = 0, count = 0;
            string? side = rule.Side is "alternate" ? "right" : rule.Side;
            foreach (var (t, bar, beat) in ChoreoEventTimes(rule, scene, song))
            {
                if (rule.Kinds is { } kinds && (bar is not int b || song.SectionOfBar(b) is not { } sec || !kinds.Contains(sec.Kind)))
                    continue;
                int n = count++;
                if (n < rule.Offset || (n - rule.Offset) % rule.Every != 0) continue;
                if (t >= scene.LengthSeconds - 1e-9) break;
                string? motion = pool.Count == 0 ? null
                    : pool[(int)(ChoreoRandom(choreo.Seed, ri, firing) % (ulong)pool.Count)];
                for (int k = 0; k < who.Count; k++)
                {
                    var actor = who[k];
                    string? s = side is not null && rule.Pair == "mirror" && k % 2 == 1 ? Opposite(side) : side;
                    double startAt = t;
                    if (slots is not null || rule.StepOut is not null)
                    {
                        var cur = at[actor.Id];
                        float x = slots?[k].X ?? cur.XM, z = slots?[k].Z ?? cur.ZM;
                        if (rule.StepOut is double so) z -= (float)so;
                        double mb = rule.Beats ?? (slots is not null ? FormationDefaultBeats
                            : rule.Travel ? StepOutTravelBeats : StepOutDefaultBeats);
                        var travel = rule.Travel ? TravelFor(library, x - cur.XM, z - cur.ZM, choreo.Seed, ri, firing) : null;
                        moves.Add(new ChoreoMove(actor.Id, ri, rule.On, t, bar, beat, x, z, mb,
                            UseTravel: travel is not null, BeatsGiven: rule.Beats is not null,
                            Travel: travel?.Name, TravelSide: travel is null ? null : x < cur.XM ? "left" : "right"));
                        at[actor.Id] = cur with { XM = x, ZM = z };
                        if (travel is not null)
                        {
                            // The travel motion carries the body while it moves; the rule's own
                            // block follows it.
                            blocks.Add(new ChoreoBlock(actor.Id, -2, rule.On, t, bar, beat, travel.Name, null));
                            startAt = t + mb * beatS;
                        }
                    }
                    if (motion is not null)
                        blocks.Add(new ChoreoBlock(actor.Id, ri, startAt > t ? rule.On + ContinuedSuffix : rule.On,
                            startAt, bar, beat, motion, s));
                }
                if (rule.Side is "alternate") side = Opposite(side);
                firing++;
            }
            if (firing == 0) notes.Add($"{where}：曲の中で一度も当たらない");
        }

        // The blocks become track entries: each lasts until the actor's next block, a loop or beat
        // motion repeating until then.
        var expandedActors = new List<Actor>();
        foreach (var actor in actors)
        {
            var own = blocks.Where(b => b.ActorId == actor.Id).OrderBy(b => b.At).ToList();
            var ownMoves = moves.Where(m => m.ActorId == actor.Id).OrderBy(m => m.At).ToList();
            if (own.Count == 0 && ownMoves.Count == 0) { expandedActors.Add(actor); continue; }
            var tracks = new Dictionary<string, IReadOnlyList<Entry>>(actor.Tracks ?? new Dictionary<string, IReadOnlyList<Entry>>(), StringComparer.Ordinal);
            foreach (var g in own.GroupBy(b => byName.TryGetValue(b.Motion, out var i) && i.IsOverlay ? ChoreoOverTrack : ChoreoBaseTrack))
            {
                var list = tracks.TryGetValue(g.Key, out var had) ? had.ToList() : new List<Entry>();
                var groupBlocks = g.ToList();
                for (int i = 0; i < groupBlocks.Count; i++)
                {
                    var b = groupBlocks[i];
                    byName.TryGetValue(b.Motion, out var info);
                    double? dur = null;
                    if (g.Key == ChoreoOverTrack)
                        dur = (i + 1 < groupBlocks.Count ? groupBlocks[i + 1].At : scene.LengthSeconds) - b.At;
                    bool loops = info is not null && !info.IsPose && (info.Loop || info.Beat is not null);
                    // A side is written only for a motion that can change sides.
                    list.Add(new Entry(b.Motion, null, new At(b.At, null, false, 0), loops && dur is null ? RepeatLoop : null,
                        null, null, null, dur, info?.Side is { Mirror: true } ? b.Side : null));
                }
                tracks[g.Key] = list;
            }
            var placeMoves = (actor.Moves ?? Array.Empty<PlaceMove>()).ToList();
            placeMoves.AddRange(ownMoves.Select(m => new PlaceMove(new At(m.At, null, false, 0), m.XM, m.ZM, m.Beats, null, m.Travel)));
            expandedActors.Add(actor with { Tracks = tracks, Moves = placeMoves });
        }
        notes.Add(string.Format(CultureInfo.InvariantCulture, "choreo：決まり {0}・ブロック {1}・移り {2}（種 {3}）",
            choreo.Rules.Count, blocks.Count, moves.Count, choreo.Seed));
        return new ChoreoResult(scene with { Choreography = null, Actors = expandedActors },
            blocks, problems, notes, moves, excluded, pools);
    }

    /// <summary>The singers: actors named by the sung lines, else the first actor.</summary>
    private static HashSet<string> SingerIds(Scene scene)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (SingerLinesClip(scene) is { } clip)
            foreach (var l in clip.Lines) if (l.Actor is { } a) ids.Add(a);
        if (ids.Count == 0 && scene.Actors.Count > 0) ids.Add(scene.Actors[0].Id);
        return ids;
    }

    /// <summary>
    /// The times a rule's event happens, with their bar and beat: the start and each bar at the
    /// rule's beat, every beat, each section's first bar, and each sung line (snapped to the beat;
    /// a line within LinePickupBeats of the last one is picked up with it).
    /// </summary>
    private static IEnumerable<(double T, int? Bar, int? Beat)> ChoreoEventTimes(ChoreoRule rule, Scene scene, Song song)
    {
        switch (rule.On)
        {
            case "start":
                yield return (song.BarTime(1, rule.Beat), 1, rule.Beat);
                break;
            case "bar":
                for (int bar = 1; bar <= song.Bars; bar++) yield return (song.BarTime(bar, rule.Beat), bar, rule.Beat);
                break;
            case "beat":
                for (int bar = 1; bar <= song.Bars; bar++)
                    for (int beat = 1; beat <= song.BeatsPerBar; beat++) yield return (song.BarTime(bar, beat), bar, beat);
                break;
            case "section":
                foreach (var s in song.Sections ?? Array.Empty<Section>()) yield return (song.BarTime(s.Bar, rule.Beat), s.Bar, rule.Beat);
                break;
            case "line":
                double last = double.NegativeInfinity;
                var lines = SingerLinesClip(scene) is { } clip
                    ? clip.Lines.Where(l => l.At is not null).Select(l => clip.At + l.At!.Value + l.ShiftSeconds).OrderBy(x => x)
                    : Enumerable.Empty<double>();
                foreach (var lt in lines)
                {
                    double beats = Math.Round((lt - song.ClipAt - song.FirstBeatSeconds) / song.BeatSeconds);
                    double t = song.ClipAt + song.FirstBeatSeconds + beats * song.BeatSeconds;
                    if (t - last < LinePickupBeats * song.BeatSeconds - 1e-9) continue;
                    last = t;
                    int bar = (int)Math.Floor(beats / song.BeatsPerBar) + 1;
                    yield return (t, bar, (int)(beats - (bar - 1) * song.BeatsPerBar) + 1);
                }
                break;
        }
    }

    /// <summary>
    /// The motions a rule picks from, in a fixed order: its move or pose, its from list, its chain
    /// or its tags; the touch check's exclusions for this rule are taken out, and keep limits the
    /// poses or moves to that many, ranked by the seed. Null when the rule names an unknown motion.
    /// </summary>
    private static List<string>? ChoreoPool(ChoreoRule rule, int ri, Choreo choreo, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, MotionLibrary.Info> byName, List<ChoreoExclusion> excluded, string where, List<string> problems)
    {
        var pool = new List<string>();
        foreach (var name in new[] { rule.Move, rule.Pose }.OfType<string>().Concat(rule.PickFrom ?? Array.Empty<string>()))
        {
            if (!byName.TryGetValue(name, out var info)) { problems.Add($"{where}：動き「{name}」がこの端末に無い"); return null; }
            if (name == rule.Pose && !info.IsPose) problems.Add($"{where}：「{name}」は姿勢でない");
            if (!pool.Contains(name)) pool.Add(name);
        }
        if (rule.Chain is int chain && rule.PickTags is { } chainTags)
        {
            if (rule.Beats is not int beats) { problems.Add($"{where}：chain には beats が要る"); return null; }
            string key = ChoreoChains.Key(chainTags, chain, beats, rule.ChainLoop);
            pool.AddRange(library.Where(x => x.Tags != null && x.Tags.Contains(key)).Select(x => x.Name));
        }
        else if (rule.PickTags is { } tags)
            pool.AddRange(library.Where(x => x.Tags is { } mt && tags.All(t => mt.Contains(t)) && !ChoreoChains.IsChain(x.Name)
                && x.ChoreoAuto && (choreo.Exclude == null || !choreo.Exclude.Contains(x.Name))).Select(x => x.Name));
        pool = pool.Distinct(StringComparer.Ordinal)
            .Where(n => !excluded.Any(x => x.Rule == ri && x.Event == rule.On && x.Motion == n)).ToList();
        int? keep = rule.Pose is not null || pool.All(n => byName.TryGetValue(n, out var i) && i.IsPose)
            ? choreo.Keep?.Pose : choreo.Keep?.Move;
        if (keep is int kp && pool.Count > kp && rule.Move is null && rule.Pose is null)
            pool = pool.OrderBy(n => ChoreoChains.Rank(choreo.Seed, n)).Take(kp).ToList();
        return pool;
    }

    /// <summary>
    /// The formation's first count slots, re-centred so the group's middle stays at the stage
    /// centre, spread by scale and, front to back, by VSpread.
    /// </summary>
    private static (float X, float Z)[] FormationSlots((float, float)[] table, int count, float scale)
    {
        var used = table.Take(count).ToArray();
        float mx = used.Average(s => s.Item1), mz = used.Average(s => s.Item2);
        return used.Select(s => ((s.Item1 - mx) * scale, (s.Item2 - mz) * scale * (1f + VSpread))).ToArray();
    }

    /// <summary>
    /// A travel motion for a straight move (sideways, forward or back; a move more diagonal than
    /// TravelDiagonalTan gets none), picked with the rule's random value. Null when none fits.
    /// </summary>
    private static MotionLibrary.Info? TravelFor(IReadOnlyList<MotionLibrary.Info> library, double dx, double dz, int seed, int rule, int firing)
    {
        if (Math.Abs(dx) < 1e-4 && Math.Abs(dz) < 1e-4) return null;
        string? dir = Math.Abs(dz) <= Math.Abs(dx) * TravelDiagonalTan ? "side"
            : Math.Abs(dx) <= Math.Abs(dz) * TravelDiagonalTan ? (dz < 0 ? "forward" : "back") : null;
        if (dir is null) return null;
        var fits = library.Where(m => m.Travel is { } tr && tr.Dir == dir && m.ChoreoAuto).ToList();
        return fits.Count == 0 ? null : fits[(int)(ChoreoRandom(seed, rule, firing) % (ulong)fits.Count)];
    }
}
