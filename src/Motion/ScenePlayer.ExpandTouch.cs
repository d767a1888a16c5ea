/*
 * Expands a scene's choreography into motion blocks, then samples every pair of performers at
 * fixed time steps to find spans where their pose points come closer than a distance line.
 * ExpandTouch drives a loop: after each TouchCheck it excludes one candidate motion per close span
 * and calls ExpandOnce again with the growing exclusion list, until nothing is close, nothing new
 * can be excluded or the round limit is reached. TouchCheck places each actor's live blocks in the
 * world and merges consecutive close samples into one hit per pair. The remaining helpers give a
 * motion's cycle length, a repeatable random value and every motion name the choreography may use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>
    /// Returns the final expansion, with notes and problems, together with the close spans that
    /// remain in it.
    /// </summary>
    private static (ChoreoResult, List<TouchHit>) ExpandTouch(Scene scene, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, AudioEnvelope> envelopes, MotionPoseTable poses, Func<int, float> scaleOf)
    {
        // Shared by every ExpandOnce call, so exclusions only accumulate across rounds and are
        // never removed.
        var excluded = new List<ChoreoExclusion>();
        var expandWatch = Stopwatch.StartNew();
        ChoreoResult r = ExpandOnce(scene, library, envelopes, excluded, scaleOf);
        // Times only the first expansion, and is null when the scene has no choreography.
        string timing = scene.Choreography is null
            ? null
            : string.Format(CultureInfo.InvariantCulture,
                "choreo の展開 1 回 {0:0.0} ms（動きの一覧 {1}・決まり {2}・候補の和 {3}・ブロック {4}）",
                expandWatch.Elapsed.TotalMilliseconds, library.Count, scene.Choreography.Rules.Count,
                r.PoolSizes?.Values.Sum() ?? 0, r.Blocks.Count);

        // Without pose probing, without choreography, or with problems already reported, the check
        // is skipped and no hits are returned.
        if (poses == null || !poses.CanProbeTouch || scene.Choreography is null || r.Problems.Count > 0)
            return (timing != null ? r with { Notes = r.Notes.Append(timing).ToList() } : r, new List<TouchHit>());

        // ToDictionary throws if two library entries share a name.
        var byName = library.ToDictionary(m => m.Name, StringComparer.Ordinal);
        var touchWatch = Stopwatch.StartNew();
        List<TouchHit> hits = TouchCheck(r, byName, poses);
        int rounds = 0;
        for (; rounds < TouchMaxRounds && hits.Count > 0; rounds++)
        {
            bool changed = false;
            foreach (TouchHit hit in hits)
            {
                // Only blocks whose rule has at least two candidates qualify, so excluding one
                // still leaves a choice; null blocks drop out and the higher rule index is tried
                // first.
                var candidates = new[] { hit.BlockA, hit.BlockB }.OfType<ChoreoBlock>()
                    .Where(b => b.Rule >= 0 && (r.PoolSizes?.GetValueOrDefault(b.Rule) ?? 0) >= 2)
                    .OrderByDescending(b => b.Rule);
                foreach (ChoreoBlock b in candidates)
                {
                    string ev = b.Event;
                    // Strips every trailing ContinuedSuffix so the exclusion is keyed on the base
                    // event, for example an event ending in the suffix twice is reduced to the
                    // bare event.
                    while (ev.EndsWith(ContinuedSuffix, StringComparison.Ordinal))
                        ev = ev.Substring(0, ev.Length - ContinuedSuffix.Length);
                    // At most one new exclusion per hit per round; a hit whose candidates are all
                    // already excluded adds nothing.
                    if (!excluded.Any(x => x.Rule == b.Rule && x.Event == ev && x.Motion == b.Motion))
                    {
                        excluded.Add(new ChoreoExclusion(b.Rule, ev, b.Motion, hit.Describe()));
                        changed = true;
                        break;
                    }
                }
            }
            // With no new exclusion, expanding again would give the same result, so the loop stops
            // here.
            if (!changed)
                break;
            r = ExpandOnce(scene, library, envelopes, excluded, scaleOf);
            hits = TouchCheck(r, byName, poses);
        }

        double touchMs = touchWatch.Elapsed.TotalMilliseconds;
        var problems = r.Problems.ToList();
        var notes = r.Notes.ToList();
        if (timing != null)
            notes.Add(timing);
        // Spans still close after the last round become problems rather than notes.
        foreach (TouchHit hit in hits)
            problems.Add("触れない検査：" + hit.Describe() + "（候補を外しても残る）");
        // Rule indices are shown one-based in the notes.
        var perRule = excluded.GroupBy(x => x.Rule).OrderBy(g => g.Key).Select(g => $"決まり {g.Key + 1} で {g.Count()}");
        notes.Add($"触れない検査（線 {TouchLineCm:0}cm・{TouchStepSeconds * 1000:0}ms ごと・体型 {string.Join("・", poses.RestBodies)}）：外した候補 {excluded.Count}"
            + (excluded.Count > 0 ? "（" + string.Join("・", perRule) + "）" : "")
            + $"・外し直し {rounds} 回・残った割れ {hits.Count}・{touchMs / 1000:0.00} 秒（姿勢の点の覚え {poses.PointsMemoCount}）");
        foreach (ChoreoExclusion x in excluded)
            notes.Add($"触れない検査：決まり {x.Rule + 1}（{x.Event}）の候補 {x.Motion} を外した ← {x.Why}");
        // The returned hits come from the same TouchCheck run as the returned expansion.
        return (r with { Problems = problems, Notes = notes, Excluded = excluded }, hits);
    }

    /// <summary>
    /// When rows is given, one tab-separated line is appended for every sample and actor pair,
    /// whether or not the pair is close.
    /// </summary>
    private static List<TouchHit> TouchCheck(ChoreoResult r, IReadOnlyDictionary<string, MotionLibrary.Info> byName,
        MotionPoseTable poses, List<string> rows = null)
    {
        Scene scene = r.Scene;
        var found = new List<TouchHit>();
        Song song = scene.Song;
        // Beat length is needed to find live blocks, so a scene without a song yields no hits.
        if (song is null)
            return found;
        double beatS = song.BeatSeconds;
        IReadOnlyList<Actor> actors = scene.Actors;
        var blocks = actors.ToDictionary(a => a.Id, a => BlocksOf(r, a), StringComparer.Ordinal);
        var segs = actors.ToDictionary(a => a.Id, a => PlaceSegsOf(r, a), StringComparer.Ordinal);
        var open = new Dictionary<(string, string), TouchHit>();

        // The epsilon keeps accumulated float error from adding a sample at the scene's end; with
        // a 0.1 s step and a 1 s scene the samples are 0 to 0.9.
        for (double t = 0; t < scene.LengthSeconds - 1e-9; t += TouchStepSeconds)
        {
            var posedBy = new Dictionary<string, List<(ChoreoBlock Block, List<(string Name, Vector3 At)> Points)>>(StringComparer.Ordinal);
            foreach (Actor actor in actors)
            {
                List<ChoreoBlock> own = blocks[actor.Id];
                // Live blocks are the latest started one, the previous one for one beat after that
                // start, and the next one from one beat before its start. With blocks at 0 s and 4
                // s and a 0.5 s beat, both are live from 3.5 s to 4.5 s.
                int p = own.FindLastIndex(b => b.At <= t + 1e-9);
                var live = new List<ChoreoBlock>();
                if (p >= 0)
                    live.Add(own[p]);
                if (p >= 1 && t < own[p].At + beatS)
                    live.Add(own[p - 1]);
                if (p + 1 < own.Count && t >= own[p + 1].At - beatS)
                    live.Add(own[p + 1]);

                Place place = actor.Place ?? Place.Origin;
                var (px, pz) = PlaceOnSegs(place, segs[actor.Id], t);
                Quaternion q = Quaternion.CreateFromAxisAngle(Vector3.UnitY, place.YawDeg * MathF.PI / 180f);
                var posed = new List<(ChoreoBlock Block, List<(string Name, Vector3 At)> Points)>();
                foreach (ChoreoBlock block in live)
                {
                    // The current or an already started block is posed at t; an upcoming block is
                    // posed at its own start time.
                    var points = PointsAt(r, byName, poses, beatS, block, actor.Appearance.Body,
                        (p >= 0 && block == own[p]) || block.At <= t ? t : block.At);
                    if (points != null)
                        posed.Add((block, points
                            .Select(kv => (kv.Key, Vector3.Transform(kv.Value, q) + new Vector3(px * 100f, 0f, pz * 100f)))
                            .ToList()));
                }
                posedBy[actor.Id] = posed;
            }

            // Each unordered pair is visited once, so the pair key always has the earlier actor
            // first.
            for (int i = 0; i < actors.Count; i++)
            {
                for (int j = i + 1; j < actors.Count; j++)
                {
                    string idA = actors[i].Id;
                    string idB = actors[j].Id;
                    double best = double.MaxValue;
                    string pointA = "";
                    string pointB = "";
                    ChoreoBlock blockA = null;
                    ChoreoBlock blockB = null;
                    // Takes the minimum over all live block combinations and all point pairs; if
                    // either side has no points, best stays at MaxValue and never counts as close.
                    foreach (var (ba, ptsA) in posedBy[idA])
                        foreach (var (bb, ptsB) in posedBy[idB])
                            foreach (var (na, va) in ptsA)
                                foreach (var (nb, vb) in ptsB)
                                {
                                    double cm = Vector3.Distance(va, vb);
                                    if (cm < best)
                                    {
                                        best = cm;
                                        pointA = na;
                                        pointB = nb;
                                        blockA = ba;
                                        blockB = bb;
                                    }
                                }

                    var pair = (idA, idB);
                    rows?.Add(string.Create(CultureInfo.InvariantCulture,
                        $"{t:0.0000}\t{idA}\t{idB}\t{best:0.00}\t{pointA}\t{pointB}\t{blockA?.Motion}\t{blockB?.Motion}"));
                    // While samples stay close the span grows: its end moves to t, and the time,
                    // points and blocks are replaced only when the distance is smaller than the
                    // closest so far.
                    if (best < TouchLineCm)
                    {
                        if (open.TryGetValue(pair, out TouchHit hit))
                            open[pair] = best < hit.Cm
                                ? hit with { T = t, Cm = best, PointA = pointA, PointB = pointB, BlockA = blockA, BlockB = blockB, To = t }
                                : hit with { To = t };
                        else
                            open[pair] = new TouchHit(t, idA, idB, pointA, pointB, best, blockA, blockB, t, t);
                    }
                    else if (open.Remove(pair, out TouchHit closed))
                    {
                        found.Add(closed);
                    }
                }
            }
        }

        // Spans still open at the scene's end are kept, and all hits are sorted by start time,
        // then by first actor id.
        found.AddRange(open.Values);
        return found.OrderBy(h => h.From).ThenBy(h => h.A, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A beat-synced motion cycles over its beat count, for example 4 beats at 0.5 s gives 2 s;
    /// otherwise the clip length is used.
    /// </summary>
    private static double CycleSeconds(MotionLibrary.Info info, double beatSeconds)
    {
        MotionLibrary.MotionBeat beat = info.Beat;
        if (beat is null)
            return info.LengthSeconds;
        return beat.Beats * beatSeconds;
    }

    /// <summary>
    /// Any value other than "right", null included, gives "right".
    /// </summary>
    private static string Opposite(string side) => side == "right" ? "left" : "right";

    /// <summary>
    /// Seed, rule and firing are folded in through three mixing passes, so the same three inputs
    /// always give the same value; negative ints are sign-extended by the cast.
    /// </summary>
    public static ulong ChoreoRandom(int seed, int rule, int firing)
    {
        static ulong Mix(ulong z)
        {
            z += 11400714819323198485ul;
            z = (z ^ z >> 30) * 13787848793156543929ul;
            z = (z ^ z >> 27) * 10723151780598845931ul;
            return z ^ z >> 31;
        }
        return Mix(Mix(Mix((ulong)seed) ^ (ulong)rule) ^ (ulong)firing);
    }

    /// <summary>
    /// Yields lazily and may repeat names; Move, Pose and PickFrom names are not checked against
    /// the library.
    /// </summary>
    public static IEnumerable<string> ChoreoMotionNames(Scene scene, IReadOnlyList<MotionLibrary.Info> library)
    {
        Choreo choreo = scene.Choreography;
        if (choreo is null)
            yield break;

        // Travel motions are listed once when any rule travels, not once per rule.
        if (choreo.Rules.Any(rule => rule.Travel))
            foreach (MotionLibrary.Info travel in library.Where(m => m.Travel != null && m.ChoreoAuto))
                yield return travel.Name;

        foreach (ChoreoRule r in choreo.Rules)
        {
            if (r.Move != null)
                yield return r.Move;
            if (r.Pose != null)
                yield return r.Pose;
            foreach (string name in r.PickFrom ?? Array.Empty<string>())
                yield return name;

            // A chain rule yields the motions tagged with its chain key and skips plain tag
            // picking; the scene's exclude list does not apply to these names.
            if (r.Chain is int chain && r.PickTags is { } chainTags && r.Beats is int beats)
            {
                string key = ChoreoChains.Key(chainTags, chain, beats, r.ChainLoop);
                foreach (MotionLibrary.Info linked in library.Where(x => x.Tags != null && x.Tags.Contains(key)))
                    yield return linked.Name;
                continue;
            }

            if (r.PickTags is { } tags)
            {
                // A tag pick needs every rule tag, skips chain motions and motions not marked
                // ChoreoAuto, and honours the scene's exclude list.
                foreach (MotionLibrary.Info picked in library.Where(x =>
                             x.Tags is { } mt && tags.All(t => mt.Contains(t)) && !ChoreoChains.IsChain(x.Name) && x.ChoreoAuto))
                {
                    if (choreo.Exclude == null || !choreo.Exclude.Contains(picked.Name))
                        yield return picked.Name;
                }
            }
        }
    }
}
