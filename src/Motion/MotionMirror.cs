/*
 * Reflects motion clips across the plane where X is zero, so left-side motion plays on the right:
 * bone names swap their _L and _R suffixes, positions negate X, and rotations negate their Y and Z
 * parts to match that reflection.
 */
using System.Numerics;

namespace NorroRia.Motion;

public static class MotionMirror
{
    /// <summary>
    /// Only an exact ordinal suffix counts, so "Shin_L" becomes "Shin_R" while "Head" or "shin_l"
    /// stay unchanged.
    /// </summary>
    public static string MirrorName(string name) =>
        name.EndsWith("_L", StringComparison.Ordinal) ? name[..^2] + "_R"
      : name.EndsWith("_R", StringComparison.Ordinal) ? name[..^2] + "_L"
      : name;

    public static Quaternion MirrorRotation(Quaternion q) => new(q.X, -q.Y, -q.Z, q.W);

    public static Vector3 MirrorPosition(Vector3 p) => new(-p.X, p.Y, p.Z);

    public static AniFile Mirror(AniFile source)
    {
        var result = new AniFile { Name = source.Name, Length = source.Length };
        foreach (var track in source.Tracks)
        {
            var mirrored = new AniFile.Track
            {
                Name = MirrorName(track.Name),
                Mask = track.Mask,
                PositionWeight = track.PositionWeight,
                RotationWeight = track.RotationWeight,
                ScaleWeight = track.ScaleWeight,
            };
            foreach (var key in track.Keys)
                mirrored.Keys.Add(new AniFile.Key(key.Time, MirrorPosition(key.Position),
                    MirrorRotation(key.Rotation), key.Scale));
            result.Tracks.Add(mirrored);
        }
        return result;
    }
}
