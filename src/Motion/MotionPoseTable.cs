/*
 * Holds a rig, motion clips indexed by motion and then track name, and optional per-body rest
 * point tables, and answers posture questions from them. World stacks each bone's sampled rotation
 * onto its parent's in rig order, and the queries build on it: Points places touch-point bones by
 * turning rest offsets and caches results per motion, mirror flag, body and 1/120 s tick; TurnTime
 * scans the root for its first turn past an angle; Gap finds the bone whose world rotations differ
 * most. ForSceneAsync gathers a scene's clips and rest points to build an instance.
 */
using System.Numerics;
using System.Text.Json;

namespace NorroRia.Motion;

public sealed class MotionPoseTable
{
    private readonly IReadOnlyList<MotionImporter.RigBone> _rig;
    /// <summary>
    /// Outer key is the motion name, inner key the track name, both ordinal; duplicate track names
    /// in one clip make the constructor throw.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, AniFile.Track>> _tracks;

    /// The references' measurements, the same keys RestBodies reports
    /// (bundled rest_points.json).
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, Vector3>> _rest;

    public bool TouchCheckEnabled { get; set; } = true;

    /// <summary>
    /// Key is motion, mirror flag, body (empty string for null) and time in 1/120 s ticks; null
    /// results for unknown motions or missing rest data are cached too.
    /// </summary>
    private readonly Dictionary<(string, bool, string, int), IReadOnlyDictionary<string, Vector3>> _pointsMemo = new();

    public double EntryMinBeats { get; set; } = 0.5;

    public MotionPoseTable(IReadOnlyList<MotionImporter.RigBone> rig,
        IReadOnlyDictionary<string, AniFile> anis,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, Vector3>>? rest = null)
    {
        _rig = rig;
        _tracks = anis.ToDictionary(kv => kv.Key,
            kv => kv.Value.Tracks.ToDictionary(t => t.Name, StringComparer.Ordinal),
            StringComparer.Ordinal);
        _rest = rest ?? new Dictionary<string, IReadOnlyDictionary<string, Vector3>>(StringComparer.Ordinal);
    }

    public static readonly string[] TouchPoints = { "Head", "Spine1", "Root", "Lower_arm_L", "Lower_arm_R",
        "Index_bone1_L", "Index_bone1_R", "Shin_L", "Shin_R", "Foot1_L", "Foot1_R" };

    public bool HasRestPoints => _rest.Count > 0;

    public bool CanProbeTouch => HasRestPoints && TouchCheckEnabled;


    public IReadOnlyCollection<string> RestBodies => _rest.Keys.ToList();

    public bool HasRestBody(string body) => _rest.ContainsKey(body);

    /// <summary>
    /// Same body PointsCore falls back to when the requested one is missing or null: the ordinally
    /// first rest body name.
    /// </summary>
    public string? FallbackRestBody => _rest.Count == 0 ? null
        : _rest.Keys.OrderBy(k => k, StringComparer.Ordinal).First();

    /// <summary>
    /// Y of the body's Head rest point, or null when the body or its Head entry is absent.
    /// </summary>
    public double? RestHeadCm(string body) =>
        _rest.TryGetValue(body, out IReadOnlyDictionary<string, Vector3>? bones)
        && bones.TryGetValue("Head", out Vector3 h)
            ? h.Y : null;

    public IReadOnlyDictionary<string, Vector3>? Points(
        string motion, double t, bool mirror, string? body)
    {
        // Rounds to the nearest 1/120 s tick so nearby times share one entry: t = 0.5004 gives q =
        // 60 and is computed at exactly 0.5.
        int q = (int)Math.Round(t * 120);
        var key = (motion, mirror, body ?? "", q);
        lock (_pointsMemo)
            if (_pointsMemo.TryGetValue(key, out var hit)) return hit;
        // Computed outside the lock, so two callers missing the same key may both compute it; the
        // later write replaces the earlier with the same result.
        var r = PointsCore(motion, q / 120.0, mirror, body);
        lock (_pointsMemo) _pointsMemo[key] = r;
        return r;
    }
    public int MotionCount => _tracks.Count;
    public int PointsMemoCount { get { lock (_pointsMemo) return _pointsMemo.Count; } }

    private IReadOnlyDictionary<string, Vector3>? PointsCore(
        string motion, double t, bool mirror, string? body)
    {
        if (_rest.Count == 0 || !_tracks.TryGetValue(motion, out Dictionary<string, AniFile.Track>? tracks))
            return null;
        IReadOnlyDictionary<string, Vector3> probeRest = body is not null
            && _rest.TryGetValue(body, out IReadOnlyDictionary<string, Vector3>? b)
                ? b
                : _rest.OrderBy(kv => kv.Key, StringComparer.Ordinal).First().Value;

        Dictionary<string, Quaternion> world = World(tracks, t, mirror);
        var rotated = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // Bones without a rest point are skipped, and a bone whose parent has not been placed yet
        // takes the unparented branch, so the rig must list parents before children.
        foreach (MotionImporter.RigBone bone in _rig)
        {
            if (probeRest.TryGetValue(bone.Name, out Vector3 rp))
            {
                // Child position is the parent's placed position plus the rest offset from parent
                // to child, turned by the parent's world rotation; a rest offset (0,10,0) under a
                // parent turned 90° about Z lands at the parent plus (-10,0,0).
                if (bone.Parent is { } pn && rotated.TryGetValue(pn, out Vector3 rootR)
                                         && probeRest.TryGetValue(pn, out Vector3 restParent))
                    rotated[bone.Name] = rootR
                        + Vector3.Transform(rp - restParent, world.GetValueOrDefault(pn, Quaternion.Identity));
                else
                {
                    // Only the bone named Root gets the sampled Root translation; other unparented
                    // bones stay at their rest points. Mirroring negates the translation's X, as
                    // MirrorPosition does.
                    Vector3 hips = tracks.TryGetValue("Root", out AniFile.Track? r) && bone.Name == "Root"
                        ? SamplePosition(r, t) : Vector3.Zero;
                    if (mirror) hips.X = -hips.X;
                    rotated[bone.Name] = rp + hips;
                }
            }
        }

        var points = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // Touch points that the rig or rest table lacks are left out rather than defaulted.
        foreach (string name in TouchPoints)
        {
            if (rotated.TryGetValue(name, out Vector3 v)) points[name] = v;
        }
        return points;
    }

    private static Vector3 SamplePosition(AniFile.Track tr, double t)
    {
        List<AniFile.Key> keys = tr.Keys;
        // Bit 0 of Mask must be set for the track's positions to count; otherwise, or with no
        // keys, the offset is zero.
        if (keys.Count == 0 || (tr.Mask & 1) == 0) return Vector3.Zero;
        // Times before the first key or after the last clamp to those keys; between keys the
        // position is interpolated linearly, so keys at 0 s (0,0,0) and 1 s (2,0,0) give (0.5,0,0)
        // at 0.25 s. Keys sharing a time yield the earlier one.
        if (t <= keys[0].Time) return keys[0].Position;
        for (int i = 1; i < keys.Count; i++)
        {
            if (t <= keys[i].Time)
            {
                float span = keys[i].Time - keys[i - 1].Time;
                float f = span > 1e-6f ? (float)((t - keys[i - 1].Time) / span) : 0f;
                return Vector3.Lerp(keys[i - 1].Position, keys[i].Position, f);
            }
        }
        return keys[^1].Position;
    }

    public static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, Vector3>>?> LoadRestPointsAsync()
    {
        var points = new Dictionary<string, IReadOnlyDictionary<string, Vector3>>(StringComparer.Ordinal);
        // A null read yields null, which the constructor turns into an empty table, so
        // HasRestPoints and CanProbeTouch report false.
        string? text = await MotionLibrary.TryReadTextAsync("rest_points.json");
        if (text is null) return null;
        using JsonDocument doc = JsonDocument.Parse(text);
        // Expects a "bodies" object mapping each body name to bones, each bone an array of three
        // numbers read as X, Y, Z; GetProperty throws when "bodies" is absent.
        foreach (JsonProperty body in doc.RootElement.GetProperty("bodies").EnumerateObject())
            points[body.Name] = body.Value.EnumerateObject().ToDictionary(
                b => b.Name,
                b => new Vector3(b.Value[0].GetSingle(), b.Value[1].GetSingle(), b.Value[2].GetSingle()),
                StringComparer.Ordinal);
        return points;
    }

    public static async Task<MotionPoseTable> ForSceneAsync(ScenePlayer.Scene scene,
        IReadOnlyList<MotionLibrary.Info> library)
    {
        (IReadOnlyList<MotionImporter.RigBone> rig, _) = await MotionLibrary.LoadRigAsync();
        Dictionary<string, MotionLibrary.Info> byName = library.ToDictionary(m => m.Name, StringComparer.Ordinal);
        // Face tracks are left out, choreography motions and idle are added, and names without a
        // library entry are skipped without error; duplicate library names make the ToDictionary
        // above throw.
        var anis = new Dictionary<string, AniFile>(StringComparer.Ordinal);
        // The named motions, deduplicated: a motion named twice must not load a track twice.
        foreach (string name in scene.Actors.SelectMany(a => a.Tracks).Where(t => t.Key != "face")
                                    .SelectMany(t => t.Value).Select(e => e.Motion).OfType<string>()
                                    .Concat(ScenePlayer.ChoreoMotionNames(scene, library))
                                    .Append("idle").Distinct(StringComparer.Ordinal))
            if (byName.TryGetValue(name, out MotionLibrary.Info? m))
                anis[name] = await MotionLibrary.LoadAniAsync(m);
        return new MotionPoseTable(rig, anis, await LoadRestPointsAsync());
    }

    public EntryCap Entry { get; set; } = EntryCap.None;
    public enum EntryCap { None, Beat1, Turn }

    /// <summary>An overlay's pose where it has effectively entered: its motion, clip time, side and size, with the beat length (unit) the fade is counted in.</summary>
    public sealed record Effective(MotionPoseTable Table, string Motion, double Time, bool Mirror, double Intensity, double Unit);

    /// <summary>
    /// The pose an overlay reaches as it enters: EntryMinBeats in with None, one beat (at least
    /// EntryMinBeats) with Beat1, and with Turn that beat or, when earlier, the first time its
    /// root turns past AutoBlendDegPerBeat / 2. Null when the motion is not in the table.
    /// </summary>
    public Effective? AtEffective(string motion, bool mirror, double unit, double intensity)
    {
        if (!_tracks.ContainsKey(motion)) return null;
        double min = EntryMinBeats * unit;
        double t = Entry == EntryCap.None ? min : Math.Max(EntryMinBeats, 1) * unit;
        if (Entry == EntryCap.Turn && TurnTime(motion, mirror, ScenePlayer.AutoBlendDegPerBeat / 2) is double turn && turn < t)
            t = Math.Max(min, turn);
        return new Effective(this, motion, t, mirror, intensity, unit);
    }

    /// <summary>
    /// Gap with each side's size: a size other than 1 moves every local rotation from the stand
    /// pose (IntensityBase, when the table holds it) by that fraction, as MotionIntensity does.
    /// Returns the largest angle in degrees, or null when either motion is unknown.
    /// </summary>
    public double? Gap(string a, double ta, bool ma, double ka, string b, double tb, bool mb, double kb,
        IReadOnlyCollection<string>? only)
    {
        if (!_tracks.TryGetValue(a, out Dictionary<string, AniFile.Track>? ta_) ||
            !_tracks.TryGetValue(b, out Dictionary<string, AniFile.Track>? tb_)) return null;
        var wa = World(ta_, ta, ma, ka);
        var wb = World(tb_, tb, mb, kb);
        double worst = 0;
        foreach (MotionImporter.RigBone bn in _rig)
            if (Compared(bn.Name) && (only is null || only.Contains(bn.Name)))
                worst = Math.Max(worst, MotionRetargeter.AngleDeg(wa[bn.Name], wb[bn.Name]));
        return worst;
    }

    private Dictionary<string, Quaternion> World(Dictionary<string, AniFile.Track> tracks, double t, bool mirror, double k)
    {
        if (Math.Abs(k - 1) < 1e-9) return World(tracks, t, mirror);
        _tracks.TryGetValue(ScenePlayer.IntensityBase, out Dictionary<string, AniFile.Track>? stand);
        var w = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        foreach (MotionImporter.RigBone bone in _rig)
        {
            string target = mirror ? MotionMirror.MirrorName(bone.Name) : bone.Name;
            Quaternion local = tracks.TryGetValue(target, out AniFile.Track? tr) ? Sample(tr, t) : Quaternion.Identity;
            Quaternion rest = stand is not null && stand.TryGetValue(target, out AniFile.Track? st) ? Sample(st, 0) : Quaternion.Identity;
            local = Quaternion.Slerp(rest, local, (float)k);
            if (mirror) local = MotionMirror.MirrorRotation(local);
            w[bone.Name] = bone.Parent is { } parent && w.TryGetValue(parent, out Quaternion pw) ? pw * local : local;
        }
        return w;
    }

    /// How long after the root first turns this far, in the motion's own time —
    /// which is what every other time given to this class is. null when the track
    /// has no root, so a caller can read the motion as the player reads it.
    public double? TurnTime(string motion, bool mirror, double deg)
    {
        // MirrorName leaves "Root" unchanged, so both mirror settings read the same Root track;
        // null also when the motion is unknown or the track has no keys.
        if (!_tracks.TryGetValue(motion, out Dictionary<string, AniFile.Track>? tracks)
            || !tracks.TryGetValue(mirror ? MotionMirror.MirrorName("Root") : "Root", out AniFile.Track? root)
            || root.Keys.Count == 0) return null;
        // Compares each sample against the pose at time 0 in 1/120 s steps up to the last key
        // time, the 1e-9 slack keeping the final step despite floating-point drift; null when the
        // angle never exceeds deg.
        Quaternion q0 = Sample(root, 0);
        double end = root.Keys[^1].Time;
        const double step = 1.0 / 120;
        for (double t = 0; t <= end + 1e-9; t += step)
            if (MotionRetargeter.AngleDeg(q0, Sample(root, t)) > deg) return t;
        return null;
    }

    /// Two motions' posture, as the straight comparator reads it: both World()-stacked the same
    /// way, no police, no pacing.
    public (double Deg, string Bone)? Gap(
        string a, double ta, bool ma, string b, double tb, bool mb, IReadOnlyCollection<string>? only = null)
    {
        // Null when either motion is unknown.
        if (!_tracks.TryGetValue(a, out Dictionary<string, AniFile.Track>? ta_) ||
            !_tracks.TryGetValue(b, out Dictionary<string, AniFile.Track>? tb_)) return null;
        var wa = World(ta_, ta, ma);
        var wb = World(tb_, tb, mb);
        // Result is the largest angle over bones that pass Compared and, when only is given,
        // appear in it, with that bone's name; ties keep the earlier rig bone, and with no
        // difference the result is (0, "").
        double worst = 0;
        string bone = "";
        foreach (MotionImporter.RigBone bn in _rig)
            if (!Compared(bn.Name))
                continue;
            else if (only is null || only.Contains(bn.Name))
            {
                // World fills an entry for every rig bone, so both lookups find a value.
                double d = MotionRetargeter.AngleDeg(wa[bn.Name], wb[bn.Name]);
                if (d > worst) { worst = d; bone = bn.Name; }
            }
        return (worst, bone);
    }
    /// <summary>
    /// Leaves out twist bones, Jaw and finger bones by name, matched ordinally and
    /// case-sensitively.
    /// </summary>
    public static bool Compared(string bone) => !bone.Contains("twist", StringComparison.Ordinal)
        && bone != "Jaw" && !bone.StartsWith("Thumb", StringComparison.Ordinal)
        && !bone.StartsWith("Index", StringComparison.Ordinal) && !bone.StartsWith("Middle", StringComparison.Ordinal)
        && !bone.StartsWith("Ring", StringComparison.Ordinal) && !bone.StartsWith("Little", StringComparison.Ordinal);

    private Dictionary<string, Quaternion> World(Dictionary<string, AniFile.Track> tracks, double t, bool mirror)
    {
        var w = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        foreach (MotionImporter.RigBone bone in _rig)
        {
            // When mirroring, each bone reads its opposite side's track and reflects that
            // rotation, so a left bone carries the right side's motion.
            string target = mirror ? MotionMirror.MirrorName(bone.Name) : bone.Name;
            Quaternion local = tracks.TryGetValue(target, out AniFile.Track? tr)
                ? Sample(tr, t) : Quaternion.Identity;
            if (mirror) local = MotionMirror.MirrorRotation(local);
            // Missing tracks give identity; a bone whose parent is not already in w uses its local
            // rotation as its world rotation, so parents must precede children in the rig.
            w[bone.Name] = bone.Parent is { } parent && w.TryGetValue(parent, out Quaternion pw)
                ? pw * local : local;
        }
        return w;
    }

    /// <summary>
    /// Same clamping and key search as SamplePosition, but with spherical interpolation of
    /// rotations and no Mask check.
    /// </summary>
    private static Quaternion Sample(AniFile.Track tr, double t)
    {
        List<AniFile.Key> keys = tr.Keys;
        if (keys.Count == 0) return Quaternion.Identity;
        if (t <= keys[0].Time) return keys[0].Rotation;
        for (int i = 1; i < keys.Count; i++)
        {
            if (t <= keys[i].Time)
            {
                float span = keys[i].Time - keys[i - 1].Time;
                float f = span > 1e-6f ? (float)((t - keys[i - 1].Time) / span) : 0;
                return Quaternion.Slerp(keys[i - 1].Rotation, keys[i].Rotation, f);
            }
        }
        return keys[^1].Rotation;
    }
}
