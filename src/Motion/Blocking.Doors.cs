/*
 * Holds door geometry and the motion clips played at a door. DoorInfo measures how deep a point
 * sits relative to the wall, clamps positions into the hall box, and turns door-space coordinates
 * into floor positions by rotating them about the pivot. DoorClip holds a pose path sampled at Fps
 * and an optional handle path. At interpolates a pose for any clip time. OpenFraction and
 * CloseFraction turn the handle angles into per-frame swing values. Neither record holds mutable
 * state, so its members can be called in any order.
 */
using System.Numerics;
using System.Text.Json;

namespace NorroRia.Motion;

/// <summary>
/// Door blocking data: door geometry (<see cref="DoorInfo"/>) and the
/// motion clips that go with a door (<see cref="DoorClip"/>).
/// </summary>
public static partial class Blocking
{
    public sealed partial record DoorInfo(
        string Key, double OpenDeg, double OpenS, double CloseS,
        Vector2? Pivot, Vector2? FreeEdge, Vector2? SwingDir, string ItemId,
        Vector2? Inward, Vector2? WallCenter, Vector2? HallMin, Vector2? HallMax,
        IReadOnlyDictionary<string, (string File, double At)> Sounds)
    {
        /// <summary>The wall centre's x and z (0 when WallCenter is missing).</summary>
        public double Cx => WallCenter?.X ?? 0;
        public double Cz => WallCenter?.Y ?? 0;

        /// <summary>The door's facing in whole degrees, from Inward (0 faces +z, and 0 when Inward
        /// is missing).</summary>
        public double Yaw => Inward is { } i ? Math.Round(Math.Atan2(i.X, i.Y) * 180 / Math.PI) : 0;

        /// <summary>Signed depth of a point along Inward, measured from the
        /// wall centre. 0 when Inward or WallCenter is missing.</summary>
        public float Depth(Vector2 p)
            => Inward is { } i && WallCenter is { } wc ? Vector2.Dot(p - wc, i) : 0f;

        /// <summary>True when a point lies more than 5 cm against Inward,
        /// measured from the wall centre. False when Inward or WallCenter
        /// is missing.</summary>
        public bool IsOutside(Vector2 p)
            => Inward is not null && WallCenter is not null && Depth(p) < -0.05f;

        /// <summary>Clamps a point into the hall box (HallMin..HallMax),
        /// shrunk by the body radius on every side. The point is returned
        /// unchanged when no hall box is set.</summary>
        public Vector2 ClampHall(Vector2 p)
            => HallMin is not { } mn || HallMax is not { } mx ? p : new(
                System.Math.Clamp(p.X, System.Math.Min(mn.X + BodyRadiusM, mx.X), System.Math.Max(mx.X - BodyRadiusM, mn.X)),
                System.Math.Clamp(p.Y, System.Math.Min(mn.Y + BodyRadiusM, mx.Y), System.Math.Max(mx.Y - BodyRadiusM, mn.Y)));

        /// <summary>Door axis A (pivot -> free edge).</summary>
        public Vector2 AlongA => Vector2.Normalize(FreeEdge!.Value - Pivot!.Value);

        /// <summary>World position of a door point: door space (a, n) rotated by
        /// the door angle into the (A, swing) plane, around the pivot.</summary>
        public Vector2 ToFloor(double a, double n, double deg = 0)
        {
            // Converts the door angle from degrees to radians, so 90 becomes π/2.
            var th = deg * System.Math.PI / 180.0;
            double c = System.Math.Cos(th), s = System.Math.Sin(th);
            // Rotates the door-space point counterclockwise in the (A, swing) plane. For example,
            // a=1, n=0, deg=90 gives ra≈0 and rn=1, so a point one unit along the closed door ends
            // up one unit along SwingDir.
            double ra = a * c - n * s, rn = a * s + n * c;
            // Pivot, FreeEdge and SwingDir must all be set, since reading Value on an empty
            // nullable throws InvalidOperationException.
            return Pivot!.Value + AlongA * (float)ra + SwingDir!.Value * (float)rn;
        }
    }

    public sealed partial record DoorClip(
        string Motion, string Kind, string Hand, double LengthS, double Fps,
        IReadOnlyList<(double X, double Y, double Phi)> Path, double StartA, double StartN,
        double? OpenAtS, double? ReleaseS, double? CloseAfterS,
        double OpenS, double OpenDeg, string ItemId,
        double HandleA, double HandleN, double HandleY,
        double? GripS = null, double? CloseStartS = null, double? CloseEndS = null,
        IReadOnlyList<(double X, double Y)>? HandlePath = null,
        bool? FreeEdgeRight = null,
        string? AfterPassMotion = null, double? AfterPassS = null,
        string StartFrom = "stand", double StartPhase = 0, string SpeedName = "normal")
    {
        /// <summary>A crossing motion: Kind starts with "flow_".</summary>
        public bool IsFlow => Kind.StartsWith("flow_", StringComparison.Ordinal);
        /// <summary>
        /// Drops the five-character "flow_" prefix, so "flow_push" yields "push"; other kinds are
        /// returned unchanged.
        /// </summary>
        public string PassKind => IsFlow ? Kind[5..] : Kind;
        /// <summary>
        /// Only the exact, case-sensitive value "walk" counts; any other StartFrom means the clip
        /// starts from a stand.
        /// </summary>
        public bool FromWalk => StartFrom == "walk";

        /// <summary>Door swing along the handle path, one value per frame:
        /// the handle angle relative to the first frame, scaled so that it
        /// runs from 1 at the first frame to 0 at the last.</summary>
        public IReadOnlyList<double> OpenFraction()
        {
            var h = HandlePath;
            // With fewer than two handle points there is no swing to measure, so the result is an
            // empty list.
            if (h is null || h.Count <= 1) return Array.Empty<double>();
            double phi0 = Math.Atan2(h[0].Y, h[0].X);
            var rel = h.Select(v => Math.Atan2(v.Y, v.X) - phi0).ToList();
            double total = rel[^1];
            // For example, relative angles [0, 0.5, 1] give total 1 and fractions [1, 0.5, 0].
            // When the total is near zero, every value falls to 0 before the ends are pinned.
            var frac = rel.Select(x => Math.Abs(total) > 1e-9 ? 1 - x / total : 0d).ToList();
            // exactly at the ends: first frame 1, last frame 0.
            frac[0] = 1;
            // Because of the pinning, a path with no net rotation still reads 1 then 0 at its
            // ends.
            frac[^1] = 0;
            return frac;
        }

        /// <summary>A closing motion: Kind starts with "close".</summary>
        public bool Closes => Kind.StartsWith("close", StringComparison.Ordinal);

        /// <summary>Closing door swing along the handle path, one value per
        /// frame: the handle angle relative to the last frame, scaled by the
        /// first frame. 1 = still open, 0 = fully closed.</summary>
        public IReadOnlyList<double> CloseFraction()
        {
            var h = HandlePath;
            if (h is null || h.Count <= 1) return Array.Empty<double>();
            var last = h[^1];
            double phi0 = Math.Atan2(last.Y, last.X);          // angle at the end of the movement
            var rel = h.Select(v => Math.Atan2(v.Y, v.X) - phi0).ToList();
            double t0 = rel[0];                                 // travel starts with the door open
            // For example, relative angles [1, 0.5, 0] give t0=1 and fractions [1, 0.5, 0]. When
            // t0 is near zero, the handle never turned and every value is 0.
            var frac = rel.Select(x => Math.Abs(t0) > 1e-9 ? x / t0 : 0d).ToList();
            // exactly at the end: shut (0)
            frac[^1] = 0;
            return frac;
        }

        /// <summary>Pose (door space) at clip time: the time is clamped to
        /// 0..LengthS and the pose is interpolated linearly between the path
        /// frames sampled at Fps; past the last frame the last pose is
        /// returned.</summary>
        public (double X, double Y, double Phi) At(double clipT)
        {
            // An empty path yields the origin pose with zero heading.
            if (Path.Count == 0) return (0, 0, 0);
            // cf is a fractional frame index. For example, LengthS=2, Fps=30 and clipT=0.51 give
            // cf=15.3.
            double cf = Math.Clamp(clipT, 0, LengthS) * Fps;
            int i = Math.Min((int)cf, Path.Count - 1);
            // This covers the clamped end time and any path shorter than LengthS·Fps frames, so
            // Path[i + 1] below is always in range.
            if (i >= Path.Count - 1) return Path[^1];
            // f lies in [0, 1). For the example above it is 0.3, so the pose is 30% of the way
            // from frame 15 to frame 16.
            double f = cf - i;
            var a = Path[i]; var b = Path[i + 1];
            return (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Phi + (b.Phi - a.Phi) * f);
        }
    }
}
