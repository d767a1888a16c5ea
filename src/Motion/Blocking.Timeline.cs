/*
 * Holds one actor's staging as a timeline of segments, falls and door swings, and builds timed
 * JSON motion entries on per-channel tracks. Position, seating and door angle are each found by
 * taking the last segment or swing that has started by time t, using a 1e-9 tolerance. This only
 * works if Segs and Swings are kept in time order. A door swing gets its angle either from a
 * per-frame fraction table or from Ease with Peak.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

/// <summary>
/// Staging: where the actor is over time, which doors the body swings by hand,
/// and the motion tracks that carry it.
/// </summary>
public static partial class Blocking
{
    /// <summary>A door swing leg: from one angle to another over a window of time.</summary>
    public sealed record DoorSwing(string Key, double Start, double Duration,
        double FromDeg, double ToDeg, double Peak, bool Closing)
    {
        public double End => Start + Duration;
        /// <summary>Frame-by-frame fractions of the swing, 1 at FromDeg and 0 at ToDeg.
        /// Null: the ease curve gives it.</summary>
        public IReadOnlyList<double>? Table { get; init; }
        /// <summary>How many frames per second the table is defined for. Default is 30.</summary>
        public double TableFps { get; init; } = 30;
        /// <summary>The swing follows the body's own script.</summary>
        public bool ByHand => Table != null;

        /// <summary>The door's angle at t, in degrees.</summary>
        public double AngleAt(double t)
        {
            // Outside the window the angle is pinned to its endpoints. When Duration is zero, any
            // t past Start also reaches End, so the Ease division below is never reached with a
            // zero duration.
            if (t <= Start) return FromDeg;
            if (t >= End) return ToDeg;
            // A table with fewer than two entries cannot be interpolated, so the swing falls back
            // to the ease curve.
            if (Table is { Count: > 1 } table)
            {
                // This is the elapsed time in table frames. For example, 0.1 s at 30 fps gives f =
                // 3. It is capped at the last entry.
                double f = Math.Min((t - Start) * TableFps, table.Count - 1);
                // Capping i at Count-2 keeps i+1 in range. At f = Count-1 this gives frac = 1,
                // which returns exactly the last entry.
                int i = Math.Min((int)f, table.Count - 2);
                double frac = f - i;
                // A fraction of 1 gives FromDeg and 0 gives ToDeg. With FromDeg 0, ToDeg 90 and a
                // fraction of 0.25, the angle is 90 - 90*0.25 = 67.5.
                return ToDeg + (FromDeg - ToDeg) * (table[i] + (table[i + 1] - table[i]) * frac);
            }
            return FromDeg + (ToDeg - FromDeg) * Ease((t - Start) / Duration, Peak);
        }
    }

    #region The actor's 2D timeline
    /// <summary>"Where is a1 now" — the actor's segments, falls and door swings.</summary>
    public sealed class Timeline
    {
        /// <summary>The doors that have at least one leg.</summary>
        public double DoorAngle(string key, double t)
        {
            // The last matching leg in list order whose start has been reached wins, so a door's
            // later legs override earlier ones only if they come later in Swings.
            DoorSwing? cur = null;
            foreach (var s in Swings)
                if (s.Key == key && s.Start <= t + 1e-9) cur = s;
            // A door with no leg started yet reads as 0 degrees.
            return cur?.AngleAt(t) ?? 0;
        }

        /// <summary>Doors that have at least one leg.</summary>
        public IEnumerable<string> DoorKeys =>
            Swings.Select(s => s.Key).Distinct();

        /// <summary>
        /// Returned by At before any segment has begun.
        /// </summary>
        public Vector2 StartP { get; init; }
        public float StartYaw { get; init; }
        /// <summary>When the moves part ends.</summary>
        public double MovesEnd { get; set; }

        /// <summary>When the timeline ends for door checks: the latest of the moves' end, the last
        /// segment's end and the last door swing's end.</summary>
        public double DoorTimelineEnd =>
            Math.Max(MovesEnd, Math.Max(Segs.Count > 0 ? Segs.Max(s => s.End) : 0, Swings.Count > 0 ? Swings.Max(s => s.End) : 0));

        /// <summary>The actor's position at time t. Before the first segment: the start state.
        /// Past a segment's end, it stays at that end unless it is a Walk.</summary>
        public (Vector2 P, float Yaw) At(double t)
        {
            Seg? last = null;
            // The loop stops at the first segment that starts after t, so an out-of-order list
            // would hide later segments.
            foreach (var s in Segs) { if (s.Start > t + 1e-9) break; last = s; }
            if (last == null) return (StartP, StartYaw);
            // A Walk is evaluated at t even past its end, while every other kind is held at its
            // End.
            if (last is Walk) return last.At(t);
            return last.At(Math.Min(t, last.End));
        }

        /// <summary>
        /// Unlike At, this scans every segment rather than stopping early. With a sorted list it
        /// returns the same segment.
        /// </summary>
        public Seg? SegAt(double t) => Segs.LastOrDefault(s => s.Start <= t + 1e-9);

        /// <summary>
        /// Any Transition counts as seated, as does a Hold only when its Seated flag is set.
        /// </summary>
        public bool SeatedAt(double t) => SegAt(t) is Hold h && h.Seated || SegAt(t) is Transition;

        public IEnumerable<Transition> Transitions =>
            Segs.OfType<Transition>();

        /// <summary>
        /// The actor id defaults to "a1" when none is given.
        /// </summary>
        public string ActorId { get; init; } = "a1";
        public List<Seg> Segs { get; } = new();
        public List<Fall> Falls { get; } = new();
        /// <summary>The doors the body opens by hand, each door's legs in time order.</summary>
        public List<DoorSwing> Swings { get; } = new();
    }
    #endregion

    /// <param name="Json">Final motion JSON.</param>
    /// <param name="Timeline">The actor's timeline.</param>
    public sealed record Result(string Json, Timeline Timeline, List<string> Notes, List<string> Log,
                                Dictionary<string, double> Markers);

    private sealed class Track
    {
        /// <summary>
        /// Entries are appended in call order, and LastAt reads the final one, so callers add them
        /// in time order.
        /// </summary>
        public readonly List<JsonObject> Items = new();
        /// <summary>Final `at` on this channel.</summary>
        public double LastAt =>
            Items.Count == 0 ? double.NegativeInfinity : Items[^1]["at"]!.GetValue<double>();

        /// <summary>A pose held until the next entry.</summary>
        public void Pose(double at, string motion, double blend)
        {
            // A pose entry carries no speed and holds until the next entry on the track.
            Items.Add(new JsonObject
            {
                ["motion"] = motion, ["at"] = R(at, 3), ["blend_s"] = R(blend, 3),
                ["repeat"] = "until_next",
            });
        }

        /// <summary>A clip that repeats until the next entry, optionally starting part way in.</summary>
        public void Clip(double at, string motion, double speed, double blend, double fromS = 0)
        {
            var o = new JsonObject
            {
                ["motion"] = motion, ["at"] = R(at, 3), ["speed"] = R(speed, 4),
                ["blend_s"] = R(blend, 3), ["repeat"] = "until_next",
            };
            // from_s is written only for a positive offset, so a zero start leaves the key out.
            if (fromS > 0) o["from_s"] = R(fromS, 4);
            Items.Add(o);
        }

        /// <summary>A clip that plays and ends.</summary>
        public void Once(double at, string motion, double speed, double blend)
        {
            // Leaving out "repeat" marks this clip as one that plays once and ends, unlike Pose
            // and Clip.
            Items.Add(new JsonObject
            {
                ["motion"] = motion, ["at"] = R(at, 3), ["speed"] = R(speed, 4),
                ["blend_s"] = R(blend, 3),
            });
        }
    }

    private sealed record SeatInfo(string Key, string Anchor, Vector2 SitP, Vector2 StandP,
                                   float Yaw, Vector3 SeatW);
    private sealed partial record DoorPlanInfo(DoorInfo Door, DoorClip Reach, DoorClip Pass,
                                               Vector2 P, float Yaw, string Why);
}
