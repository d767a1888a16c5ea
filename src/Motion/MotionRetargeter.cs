/*
 * Retarget walks each canonical track, looks up its bone in the caller's rest dictionary and
 * rebuilds every key with a rotation re-expressed against that model's rest pose and a position
 * starting from the bone's rest local position. Tracks whose mask has bit 0 set also emit one
 * time-stamped horizontal offset per key, and SampleRootPath interpolates that list later.
 * AngleDeg measures how far apart two rotations are. All members are static and share no state.
 */
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>
/// <para>
/// Cross-skeleton retargeting of canonical motion with rest-pose
/// correction. Each canonical track's sparse world-rotation keys are
/// converted into THIS model's joint-local space against ITS OWN rest pose:</para>
/// <code>
///   local = inv(restWorld[parent]) * worldC * restWorld[bone]
/// </code>
/// <para>
/// This is quaternion warping (same core math as <see cref="MotionConverter"/>)
/// and degrades gracefully: onto a model missing a bone, that track is skipped
/// and reported (its movement falls to the parent bone, like the engine's own
/// move-bone fallback).
/// </para>
/// <para>
/// <b>Root offset</b> (scaled by <c>rootOffsetScale</c>):
/// the canonical root position delta is split into a horizontal part
/// (XZ) and a vertical part (Y). XZ movement belongs to the game's Move system
/// ('M' in m*/c* animations, e.g. running forward, combat strafing) and by
/// default is NOT baked into the bone — doing so shifts the character away from
/// the visual origin and desynchronises the collision / facing model. Only the
/// Y component (jumping — there is no jump engine, it is baked into 'O' keys)
/// is added to the retargeted root translation, and the horizontal path is
/// returned separately for sidecar export. With <c>horizontalInBone</c> the
/// whole delta is baked into the bone and the returned path holds zeros.
/// </para>
/// </summary>
public static class MotionRetargeter
{
    /// <summary>
    /// Rest data for one bone, keyed by bone name in the dictionary passed to Retarget; Global is
    /// the world rest rotation used on both sides of the warp.
    /// </summary>
    public sealed record BoneRest(string? Parent, Quaternion Local, Quaternion Global,
                                  Vector3 LocalPosition);

    /// <summary>
    /// Tracks counts only the tracks that were kept, so it equals the canonical track count minus
    /// the MissingBones count.
    /// </summary>
    public sealed record Result(AniFile Ani, int Tracks, IReadOnlyList<string> MissingBones,
                                IReadOnlyList<(float Time, Vector3 Offset)> RootPath);

    public static Result Retarget(AniFile canonical,
        IReadOnlyDictionary<string, BoneRest> rest, float rootOffsetScale,
        string name, bool horizontalInBone = false)
    {
        AniFile ani = new AniFile { Name = name, Length = canonical.Length };
        var missing = new List<string>();
        var rootPath = new List<(float Time, Vector3 Offset)>();

        foreach (AniFile.Track track in canonical.Tracks)
        {
            if (!rest.TryGetValue(track.Name, out BoneRest? m))
            {
                missing.Add(track.Name);          // move-bone fallback: drop track
                continue;
            }
            // A bone with no parent, or whose parent name is absent from the rest dictionary, is
            // treated as parented to the world.
            Quaternion parentWorld = m.Parent != null && rest.TryGetValue(m.Parent, out BoneRest? pm)
                ? pm.Global : Quaternion.Identity;
            Quaternion invParent = Quaternion.Inverse(parentWorld);

            var outTrack = new AniFile.Track
            {
                Name = track.Name, Mask = track.Mask,
                PositionWeight = track.PositionWeight,
                RotationWeight = track.RotationWeight,
                ScaleWeight = track.ScaleWeight,
            };
            foreach (AniFile.Key k in track.Keys)
            {
                // world→local against this model's rest pose
                Quaternion local = Quaternion.Normalize(
                    invParent * k.Rotation * m.Global);

                // Positions from the canonical keys never replace the rest position; for tracks
                // without mask bit 0 every key keeps exactly the bone's rest local position.
                Vector3 position = m.LocalPosition;
                if ((track.Mask & 1) != 0)
                {
                    Vector3 offset = k.Position * rootOffsetScale;
                    if (horizontalInBone)
                    {
                        position += offset;
                        rootPath.Add((k.Time, Vector3.Zero));
                    }
                    else
                    {
                        position += new Vector3(0f, offset.Y, 0f);
                        // The Y component zeroed here was already added to the bone above, so the
                        // bone and the path together still carry the full scaled delta.
                        rootPath.Add((k.Time, new Vector3(offset.X, 0f, offset.Z)));
                    }
                }

                outTrack.Keys.Add(new AniFile.Key(k.Time, position, local, k.Scale));
            }
            ani.Tracks.Add(outTrack);
        }

        return new Result(ani, ani.Tracks.Count, missing, rootPath);
    }

    /// <summary>Linearly interpolated root offset at <paramref name="time"/>,
    /// clamped to the first and last samples.</summary>
    public static Vector3 SampleRootPath(IReadOnlyList<(float Time, Vector3 Offset)> path, float time)
    {
        if (path.Count == 0)
            return Vector3.Zero;
        // Path times are assumed ascending; any time at or before the first sample returns that
        // sample's offset unchanged.
        if (time <= path[0].Time)
            return path[0].Offset;

        for (int i = 1; i < path.Count; i++)
        {
            if (time > path[i].Time)
                continue;
            float span = path[i].Time - path[i - 1].Time;
            // For samples (0, 0) and (1, (2,0,0)), time 0.25 gives t = 0.25 and offset (0.5,0,0);
            // two samples at the same time give t = 0, returning the earlier one.
            float t = span > 1e-6f ? (time - path[i - 1].Time) / span : 0f;
            return Vector3.Lerp(path[i - 1].Offset, path[i].Offset, t);
        }
        // Reached only when time lies past every sample, so the last offset is held.
        return path[path.Count - 1].Offset;
    }

    /// <summary>Angle between two normalised quaternions, degrees.</summary>
    public static float AngleDeg(Quaternion a, Quaternion b)
    {
        // The absolute dot product makes q and −q, which encode the same rotation, read as 0
        // degrees apart.
        float d = MathF.Abs(Quaternion.Dot(Quaternion.Normalize(a),
                                           Quaternion.Normalize(b)));
        // Clamping to 1 stops rounding from pushing Acos out of its domain and returning NaN;
        // identical inputs give d = 1 and 0 degrees.
        return 2f * MathF.Acos(MathF.Min(1f, d)) * 180f / MathF.PI;
    }
}
