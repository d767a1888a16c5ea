/*
 * Defines the data records for staging a scene: door details, wall spots, a scene input bundle and
 * authored up-clips. UprightClip answers two questions from its samples. At turns a clip time into
 * a blended root pose from Path. RiseFraction turns the grip points in GripPath into a closing
 * fraction per sample, measured against the final sample's angle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace NorroRia.Motion;

public static partial class Blocking
{
    /// <summary>One authored angle×height up-clip: the body at a LOW prop, hooking
    /// it, rising, and ending up standing on it. <c>Fall</c>: the fall the rise is
    /// arrived FROM. <c>Path</c>: the root path sampled at <c>Fps</c> over
    /// <c>LengthS</c>; <c>StartDu</c>/<c>StartDw</c>/<c>StartDyaw</c>: the start
    /// offset. <c>GripS</c>, <c>RiseStartS</c>, <c>RiseEndS</c> and
    /// <c>ReleaseS</c> mark the grip, the rise and the release on the clip's one
    /// timeline. <c>GripFrac</c>: the grip as a fraction of the hooked arm;
    /// <c>GripPath</c>: that grip point sampled along the fall (X/Y), and
    /// <c>RiseFraction</c> below is its closing fraction at each sample.
    /// <c>AngleDeg</c>: the parameter that selects this angle;
    /// <c>BuildRootScale</c>: the root-only body relation used on this build
    /// (1 proportional).</summary>
    public sealed record UprightClip(string Motion, string Fall, string Hand,
        double LengthS, double Fps,
        IReadOnlyList<(double U, double W, double YawRad)> Path,
        double StartDu, double StartDw, double StartDyaw,
        double GripS, double RiseStartS, double RiseEndS, double ReleaseS,
        Vector3 GripFrac, IReadOnlyList<(double U, double W)> GripPath,
        double AngleDeg, double BuildRootScale = 1)
    {
        /// <summary>The clip's path sample at <c>clipT</c> on the clip's own
        /// clock: linear interpolation between the two neighbouring samples,
        /// the last sample once the clip has run out.</summary>
        public (double U, double W, double Yaw) At(double clipT)
        {
            // An empty path yields a zero pose and zero yaw, so the indexing below never runs on
            // an empty list.
            if (Path.Count == 0) return (0, 0, 0);
            // Time is clamped to the clip length, so negative times act as 0, then converted to a
            // fractional sample index; at Fps 30, clipT 0.5 gives u = 15.0.
            double u = System.Math.Clamp(clipT, 0, LengthS) * Fps;
            // Capping at the last index also covers a LengthS × Fps that reaches past the sampled
            // path.
            int i = System.Math.Min((int)u, Path.Count - 1);
            if (i >= Path.Count - 1) return Path[^1];
            // The fractional part is the blend weight; u = 15.4 gives i = 15 and f = 0.4, 40% of
            // the way to sample 16.
            double f = u - i;
            var a = Path[i]; var b = Path[i + 1];
            return (a.U + (b.U - a.U) * f, a.W + (b.W - a.W) * f,
                a.YawRad + (b.YawRad - a.YawRad) * f);
        }
        /// <summary>The fall's measured motion as the grip's closing fraction: each
        /// GripPath sample's polar angle relative to the LAST sample's,
        /// fraction = (θ₀ − θ₍ᵢ₎)/(θ₀ − θ₍first₎) — 1 at the hooked pose, 0 once the
        /// body is standing; the last sample is always 0.</summary>
        public IReadOnlyList<double> RiseFraction()
        {
            // GripPath must hold at least one sample, since the last-element index throws on an
            // empty list.
            var (fu, fw) = GripPath[^1];
            double phi0 = System.Math.Atan2(fw, fu);
            // Each entry is how far that sample's polar angle still sits from the final direction.
            var closes = GripPath.Select(g => phi0 - System.Math.Atan2(g.W, g.U)).ToList();
            double c0 = closes[0];
            // Closes are divided by the first sample's close, so 0.6, 0.3, 0 becomes 1, 0.5, 0; if
            // the first close is within 1e-9 of zero, every fraction is 0.
            var fs = closes.Select(c => System.Math.Abs(c0) > 1e-9 ? c / c0 : 0)
                .ToList();
            fs[fs.Count - 1] = 0;   // standing is the close's definition
            return fs;
        }
    }

    /// <summary>One wall spot: its key, its center and the hall-inward unit.</summary>
    public sealed record WallSpot(string Key, Vector2 Center, Vector2 Inward);

    /// <summary>The BODY + WALK bundle one scene needs: the library body's height,
    /// hip offset and walk cycle; the prop layout; the floor's walkable rectangle;
    /// and the walk's named landmarks.</summary>
    public sealed partial record Input;
}
