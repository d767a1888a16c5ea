/*
 * Decides where the floor anchor sits and eases its height when a better measurement arrives.
 * Update is the per-tick state machine. While unplaced, it places on a plane hit at once, or from
 * 15 s on, on an estimate or a provisional point. On an estimated or provisional placement, it
 * starts a 0.5 s ease toward a differing plane height and commits it on a later tick. FollowFloor
 * starts the same ease after a measured height has held for a second, and Tap overrides
 * everything. OriginAt gives the eased position, while Origin keeps the start height until Update
 * commits.
 */
using System;
using System.Numerics;

namespace NorroRia.Ar;

/// <summary>
/// The placement frame: a floor point (y up) and a yaw about it, with
/// following a measured floor that differs from the placed one, and tap.
/// Platform-free so it can be driven without a device.
/// </summary>
public sealed class ArPlacement
{
    public enum Kind { None, Plane, Estimated, Provisional, Tap }

    // Placement timing: wait for a measured plane, fall back to the AR
    // estimate at 15s, and without one provision a floor below the eye,
    // ahead of the camera.
    public const double FallbackSeconds = 15.0;
    public const float ProvisionalBelowEyeM = 1.3f;
    public const float ProvisionalAheadM = 1.5f;
    public const double LowerSeconds = 0.5;           // smoothstep easing duration
    public const double FollowHoldSeconds = 1.0;      // measurement must hold this long before it's adopted
    public const float FollowMinM = 0.05f;            // smaller differences are treated as noise


    /// <summary>Start easing the floor to a measured height once it has differed for <see cref="FollowHoldSeconds"/>. Returns true when the easing starts.</summary>
    public bool FollowFloor(double t, float? underY)
    {
        // Any ineligible state resets the hold timer, so the difference must persist without a
        // break. Example: Origin.Y 0 and underY -0.2 at t 10 start the timer, t 10.5 returns
        // false, and t 11 starts an ease from 0 to -0.2.
        if (!IsPlaced || _lower != null || underY == null ||
            MathF.Abs(underY.Value - Origin.Y) < FollowMinM)
        {
            _followSince = double.NaN;
            return false;
        }
        if (double.IsNaN(_followSince)) { _followSince = t; return false; }
        if (t - _followSince < FollowHoldSeconds) return false;
        // The target is the height seen at adoption. Update commits this ease and sets Placed to
        // Plane whatever the earlier kind was.
        _lower = (t, Origin.Y, underY.Value);
        _followSince = double.NaN;
        Follows++;
        return true;
    }

    public Kind Placed { get; private set; } = Kind.None;
    public double PlacedAt { get; private set; } = double.NaN;
    public Vector3 Origin { get; private set; }
    public float Yaw { get; private set; }

    public bool IsPlaced => Placed != Kind.None;
    public int Lowerings { get; private set; }

    /// <summary>Number of times a measured floor was followed (diagnostic).</summary>
    public int Follows { get; private set; }

    double _followSince = double.NaN;

    (double At, float From, float To)? _lower;        // y-only ease toward a new floor height
    // --- Placement decision ---------------------------------------------

    /// <summary>
    /// One tick of the placement state machine: on a plane hit, place on it;
    /// without one for 15s, place on AR's estimate; on a measured plane while
    /// estimating, lower smoothly (once). Returns true when the button moved.
    /// </summary>
    public bool Update(
        double t,
        Vector3? planeHit,                       // hit on a measured horizontal plane, if any
        Vector3? estimatedHit,                   // ray/estimated-geometry floor hit, if any
        Vector3 camPos, Vector3 camFwd)
    {
        if (!IsPlaced)
        {
            if (planeHit is Vector3 h) { Place(t, h, camPos, Kind.Plane); return true; }
            // t is compared with FallbackSeconds as is, so the fallback counts from t = 0.
            if (t >= FallbackSeconds)
            {
                if (estimatedHit is Vector3 e) { Place(t, e, camPos, Kind.Estimated); return true; }
                // Nothing to hit yet: provision a floor below the eye, along
                // the camera's horizontal heading.
                Vector3 ahead = new(camFwd.X, 0f, camFwd.Z);
                // Looking straight up or down leaves no horizontal heading, so -Z is used.
                // Example: camPos (0, 1.6, 0) with fwd (0, 0, -1) gives a floor at (0, 0.3, -1.5).
                ahead = ahead.LengthSquared() < 1e-6f ? new Vector3(0, 0, -1) : Vector3.Normalize(ahead);
                Place(t, camPos + ahead * ProvisionalAheadM
                    - new Vector3(0f, ProvisionalBelowEyeM, 0f), camPos, Kind.Provisional);
                return true;
            }
            return false;
        }
        // A plane refines an estimated or provisional floor: ease to the
        // plane's height.
        if ((Placed == Kind.Estimated || Placed == Kind.Provisional) && _lower == null && planeHit is Vector3 p
            && MathF.Abs(p.Y - Origin.Y) > 0.005f)
        {
            // Differences of 5 mm or less are ignored. Because the commit turns the kind into
            // Plane, this runs at most once per such placement.
            _lower = (t, Origin.Y, p.Y);
            Lowerings++;
            return true;
        }
        if (_lower is { } l && t >= l.At + LowerSeconds)
        {
            // Origin takes the new height only here. Until then, OriginAt supplies the eased
            // value.
            Origin = new Vector3(Origin.X, l.To, Origin.Z);
            Placed = Kind.Plane;
            _lower = null;
        }
        return false;
    }

    /// <summary>Tap: the hit point becomes the floor instantly.</summary>
    public bool Tap(double t, Vector3? hit, Vector3 camPos)
    {
        if (hit is not Vector3 h)
            return false;
        // Cancelling any ease stops a pending commit in Update from overwriting the tapped height.
        _lower = null;
        Place(t, h, camPos, Kind.Tap);
        return true;
    }

    /// <summary>Current floor y, smoothstepped between the lower's endpoints.</summary>
    public Vector3 OriginAt(double t)
    {
        if (_lower is not {} l)
            return Origin;
        double p = Math.Clamp((t - l.At) / LowerSeconds, 0, 1);
        // This is 6p⁵ - 15p⁴ + 10p³, which has zero slope at both ends. Example: p = 0.5 gives
        // 0.5.
        double s = p * p * p * (10 - 15 * p + 6 * p * p);
        return new Vector3(Origin.X, (float)(l.From + (l.To - l.From) * s), Origin.Z);
    }

    void Place(double t, Vector3 floor, Vector3 camPos, Kind kind)
    {
        Origin = floor;
        Yaw = ArMath.PlaceYaw(floor, camPos);
        Placed = kind;
        PlacedAt = t;
        _followSince = double.NaN;            // a fresh placement rechecks from scratch
    }

}
