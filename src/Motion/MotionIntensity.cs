/*
 * Builds a new animation whose bone keys sit K times as far from a per-bone stand reference as the
 * source keys do. The reference is the first key of the stand track with the same name, and track
 * settings, key times and scales are copied across unchanged.
 */
using System.Linq;
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>
/// Scale an attack animation's pose K times relative to a stand reference.
///
/// Every key's offset from the supplied stand reference becomes
/// K·(attack−stand), so K=1 gives back the original attack. Positions are
/// lerped from the stand position and rotations slerped from the stand
/// rotation by K, then normalised. Bones without a stand key use the identity
/// rotation and a zero position as reference.
/// Pure; input unchanged.
/// </summary>
public static class MotionIntensity
{
    public static AniFile Scale(AniFile source, AniFile stand, double k)
    {
        // Empty stand tracks are skipped, so those bones fall back to identity and zero, and two
        // non-empty stand tracks with one name make ToDictionary throw.
        var f = (float)k;
        // per-source stand reference (position/rotation) keyed by bone name.
        var standByName = stand.Tracks
            .Where(t => t.Keys.Count > 0)
            .ToDictionary(t => t.Name, t => t.Keys[0]);

        var scaled = new AniFile
        {
            Name = source.Name,
            Length = source.Length,
        };

        foreach (var t in source.Tracks)
        {
            var nt = new AniFile.Track
            {
                Name = t.Name,
                Mask = t.Mask,
                PositionWeight = t.PositionWeight,
                RotationWeight = t.RotationWeight,
                ScaleWeight = t.ScaleWeight,
            };
            standByName.TryGetValue(t.Name, out var s);
            var sRot = s?.Rotation ?? Quaternion.Identity;
            var sPos = s?.Position ?? Vector3.Zero;

            foreach (var key in t.Keys)
            {
                var v = key.Position;
                // With stand X=1, key X=3 and K=2 this gives 1+(3−1)·2=5, while K=0 returns the
                // stand value.
                var pos = new Vector3(
                    sPos.X + (v.X - sPos.X) * f,
                    sPos.Y + (v.Y - sPos.Y) * f,
                    sPos.Z + (v.Z - sPos.Z) * f);
                // For K above one the slerp carries on past the attack rotation along the shorter
                // arc.
                var rot = Quaternion.Normalize(Quaternion.Slerp(sRot, key.Rotation, f));
                nt.Keys.Add(new AniFile.Key(key.Time, pos, rot, key.Scale));
            }

            scaled.Tracks.Add(nt);
        }

        return scaled;
    }
}
