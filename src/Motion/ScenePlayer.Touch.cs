/*
 * Helpers of the touch check over an expanded choreography: an actor's blocks in time order, the
 * floor path its choreographed moves give, the pose points a block puts its body at a given time,
 * where a formation slot holds an actor at a time (and under which rule), and an actor with its own
 * place and moves spread by a factor.
 */
using System.Numerics;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>The actor's choreographed blocks, earliest first.</summary>
    private static List<ChoreoBlock> BlocksOf(ChoreoResult r, Actor a)
        => r.Blocks.Where(b => b.ActorId == a.Id).OrderBy(b => b.At).ToList();

    /// <summary>The floor path of the actor's choreographed moves (each lasts its beats of the song).</summary>
    private static List<PlaceSeg> PlaceSegsOf(ChoreoResult r, Actor a)
    {
        double beat = r.Scene.Song?.BeatSeconds ?? 0.5;
        var moves = (r.Moves ?? Array.Empty<ChoreoMove>())
            .Where(m => m.ActorId == a.Id)
            .Select(m => (Start: m.At, Length: m.Beats * beat, Xm: m.XM, Zm: m.ZM, Easing: 0, Travel: (Func<double, double>?)null));
        return BuildPlacePath(a.Place ?? Place.Origin, moves);
    }

    /// <summary>The touch points (cm, actor space) of a block's motion at scene time t: the clip
    /// time follows the song's beats for a beat motion, loops or holds at the end otherwise, and the
    /// pose is mirrored when the block asks for the other side. Null when the motion is unknown or
    /// the table cannot pose it.</summary>
    private static IReadOnlyDictionary<string, Vector3>? PointsAt(ChoreoResult r, IReadOnlyDictionary<string, MotionLibrary.Info> byName,
        MotionPoseTable poses, double beatS, ChoreoBlock block, string? body, double t)
    {
        if (!byName.TryGetValue(block.Motion, out var info)) return null;
        double e = Math.Max(0, t - block.At);
        double clipT;
        if (info.Beat is { } b && beatS > 0 && b.Beats > 0)
        {
            var beats = e / beatS;
            clipT = b.Warp.ClipTime(info.Loop ? beats % b.Beats : Math.Min(beats, b.Beats));
        }
        else if (info.LengthSeconds > 0)
            clipT = info.Loop ? e % info.LengthSeconds : Math.Min(e, info.LengthSeconds);
        else clipT = 0;
        bool mirror = block.Side is { } side && info.Side is { Mirror: true } ms && side != (ms.Lead ?? "right");
        return poses.Points(block.Motion, clipT, mirror, body);
    }

    /// <summary>Where the actor stands at t and under which rule: the last choreographed move
    /// that has started (rule −1 when that rule places no formation), else the actor's own place.</summary>
    private static (int Rule, double X, double Z) FormationSlotAt(ChoreoResult r, IReadOnlyList<ChoreoRule> rulesOf, string actorId, double t)
    {
        var m = (r.Moves ?? Array.Empty<ChoreoMove>())
            .Where(x => x.ActorId == actorId && x.At <= t + 1e-9)
            .OrderBy(x => x.At)
            .LastOrDefault();
        if (m != null)
            return (m.Rule >= 0 && m.Rule < rulesOf.Count && rulesOf[m.Rule].Formation != null ? m.Rule : -1, m.XM, m.ZM);
        var place = r.Scene.Actors.FirstOrDefault(a => a.Id == actorId)?.Place ?? Place.Origin;
        return (-1, place.XM, place.ZM);
    }

    /// <summary>The actor with its place and moves spread from the stage centre by <paramref name="s"/>.</summary>
    private static Actor ScaleActorSpacing(Actor x, float s) => x with
    {
        Place = x.Place is { } p ? p with { XM = p.XM * s, ZM = p.ZM * s } : null,
        Moves = x.Moves?.Select(m => m with { XM = m.XM * s, ZM = m.ZM * s }).ToList(),
    };
}
