/*
 * Builds multi-pose clips from a choreography's rules: for each distinct (tags, count, beats,
 * loop) group it gathers the tagged poses, measures every pose pair with Geometry.Pair, and keeps
 * a pair only if it passes the angle, leg and torso-depth limits. The passing pairs are chained
 * into two- or three-pose sequences, optionally capped by seeded Rank, and each sequence is
 * blended by Build into an .ani file with a matching MotionLibrary.Info entry. Pose .ani data is
 * loaded once and cached across groups, and a clip produced by several groups is written once and
 * collects each group's key as a tag.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using static NorroRia.Motion.ScenePlayer;

namespace NorroRia.Motion;

/// <summary>姿勢を何枚か並べた曲（連なり）を作る。\n
/// 作るかどうかと何を通すかは、振付の規則（Chain・PickTags）が決める。\n
/// 体の大きさは骨の頭の表だけから取る。</summary>
public static class ChoreoChains
{
    // 姿勢 2 枚を繋げてよい境目
    public const double GapMaxDeg = 120, LegMaxDeg = 30, DepthMaxCm = 2;
    /// <summary>
    /// Each pose is held this many beats; the remaining beats are spread over the transitions in
    /// Build.
    /// </summary>
    public const double HoldBeats = 0.5;
    public const double AniTempo = 120;
    /// <summary>胴の形：左右の半幅・前後の半厚み</summary>
    public const double TorsoHalfWidthCm = 14, TorsoHalfDepthCm = 10;
    /// <summary>骨の頭の表を取る体（無ければ名前順で最初の体）</summary>
    public const string ProbeBody = "h165_muscular";

    /// <summary>
    /// A loop name also starts with NamePrefix, so IsChain is true for loop clips as well.
    /// </summary>
    private const string NamePrefix = "chain";
    private const string LoopPrefix = "chainloop";
    private const string Sep = "__";

    /// <summary>連なりとして作った曲の名前か。</summary>
    public static bool IsChain(string name) => name.StartsWith(NamePrefix, StringComparison.Ordinal) && name.Contains(Sep, StringComparison.Ordinal);
    public static bool IsLoop(string name) => name.StartsWith(LoopPrefix, StringComparison.Ordinal) && name.Contains(Sep, StringComparison.Ordinal);
    public static string Key(IReadOnlyList<string> tags, int n, int beats, bool loop = false) =>
        $"chain:{string.Join("+", tags)}:{n}:{beats}{(loop ? ":loop" : "")}";
    /// <summary>
    /// Strips a leading "pose_" from each pose, so beats 4 with poses pose_a and pose_b gives
    /// chain4__a__b, and the loop form gives chainloop4__a__b.
    /// </summary>
    public static string NameOf(int beats, IEnumerable<string> poses, bool loop = false) =>
        (loop ? LoopPrefix : NamePrefix) + beats.ToString(CultureInfo.InvariantCulture)
        + Sep + string.Join(Sep, poses.Select(p => p.StartsWith("pose_", StringComparison.Ordinal) ? p[5..] : p));
    /// <summary>
    /// Only the order of the returned values matters, since they are used solely as a sort key for
    /// the Keep cap.
    /// </summary>
    public static ulong Rank(int seed, string name)
    {
        uint h = 2166136261;                                      // FNV-1a
        foreach (byte b in Encoding.UTF8.GetBytes(name)) { h ^= b; h *= 16777619; }
        // The mask clears the sign bit so the hash passes to the int parameter as a non-negative
        // value.
        return ChoreoRandom(seed, 1000003, (int)(h & 0x7fffffff));
    }

    public static async Task<(IReadOnlyList<MotionLibrary.Info> Made, IReadOnlyList<string> Notes)> PrepareAsync(Choreo choreo,
        IReadOnlyList<MotionLibrary.Info> library, string outDir)
    {
        var notes = new List<string>();
        var made = new Dictionary<string, MotionLibrary.Info>(StringComparer.Ordinal);
        // Only rules that set both Chain and PickTags take part; with none, nothing is loaded or
        // written.
        var rules = choreo.Rules.Where(r => r.Chain is not null && r.PickTags is not null).ToList();
        if (rules.Count == 0) return (Array.Empty<MotionLibrary.Info>(), notes);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // 体の大きさは骨の頭の表だけから
        var (rig, _) = await MotionLibrary.LoadRigAsync();
        var all = await MotionPoseTable.LoadRestPointsAsync();
        // Falls back to the ordinally first body; an empty table yields a null Value, which the
        // next line turns into an early return with a note.
        var rest = all.TryGetValue(ProbeBody, out var b) ? b : all.OrderBy(kv => kv.Key, StringComparer.Ordinal).FirstOrDefault().Value;
        if (rest is null) { notes.Add("連なり：静止の骨の頭の表（rest_points.json）が無いので作らない"); return (Array.Empty<MotionLibrary.Info>(), notes); }
        var geo = new Geometry(rig, rest);
        var anis = new Dictionary<string, AniFile>(StringComparer.Ordinal);
        Directory.CreateDirectory(outDir);

        // 同じ組（タグ・枚数・拍・繰り返し）は一度だけ作る
        foreach (var key in rules.Select(r => (PickTags: r.PickTags!, Chain: r.Chain!.Value, Beats: r.Beats ?? (r.Chain.Value <= 2 ? 4 : 8), ChainLoop: r.ChainLoop))
                     .DistinctBy(k => Key(k.PickTags, k.Chain, k.Beats, k.ChainLoop)))
        {
            // This key names the group in notes and becomes the tag on every clip the group
            // produces.
            var ck = Key(key.PickTags, key.Chain, key.Beats, key.ChainLoop);
            // A pose qualifies if any one of its tags is in PickTags; ordinal name order makes
            // pair and sequence order repeatable.
            var poses = library.Where(m => m.Tags.Any(tg => key.PickTags.Contains(tg, StringComparer.Ordinal)))
                .OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
            foreach (var m in poses) if (!anis.ContainsKey(m.Name)) anis[m.Name] = await MotionLibrary.LoadAniAsync(m);

            // 繋げてよい組（角の差・脚の角の差・胴に入る深さの増えで分ける）
            var insep = new HashSet<(string, string)>();
            // The tests run in order and a pair is counted only under the first limit it breaks.
            int rGap = 0, rLeg = 0, rDepth = 0;
            // Each unordered pair is measured once and, if it passes, stored in both directions,
            // so insep.Count is twice the number of passing pairs.
            for (int i = 0; i < poses.Count; i++) for (int j = i + 1; j < poses.Count; j++)
            {
                var (gap, leg, depth) = geo.Pair(anis[poses[i].Name], anis[poses[j].Name]);
                if (gap > GapMaxDeg) { rGap++; continue; }
                if (leg > LegMaxDeg) { rLeg++; continue; }
                if (depth > DepthMaxCm) { rDepth++; continue; }
                insep.Add((poses[i].Name, poses[j].Name));
                insep.Add((poses[j].Name, poses[i].Name));
            }

            // 並び：2 枚なら組そのまま、それより多ければ元へ戻らない 3 枚
            var seqs = new List<string[]>();
            // With pairs A–B and B–C passing, a Chain of 2 yields A→B and B→A; any Chain above 2
            // yields three-pose sequences such as A→B→C, where only adjacent poses are checked (and,
            // for a loop, the last pose against the first) and a sequence never revisits its first pose.
            foreach (var (first, second) in insep)
            {
                if (key.Chain <= 2) { seqs.Add([first, second]); continue; }
                foreach (var (head, next) in insep)
                    if (head == second && next != first && (!key.ChainLoop || insep.Contains((next, first)))) seqs.Add([first, second, next]);
            }
            // Distinct by name drops repeated sequences, since the name holds the beats, loop flag
            // and every pose in order.
            var chooseF = seqs.Select(s => (Name: NameOf(key.Beats, s, key.ChainLoop), Poses: s)).DistinctBy(x => x.Name).ToList();
            int found = chooseF.Count;
            // 本の Keep.Chain があれば Rank の順に上限まで取る
            if (choreo.Keep?.Chain is int keep && chooseF.Count > keep)
                chooseF = chooseF.OrderBy(x => Rank(choreo.Seed, x.Name)).Take(keep).ToList();
            // Re-sorting by name makes file writing and note order independent of the Rank order
            // used for the cap.
            chooseF = chooseF.OrderBy(x => x.Name, StringComparer.Ordinal).ToList();

            foreach (var (name, poseNames) in chooseF)
            {
                // Different groups can produce the same name, for example when their tags select
                // overlapping poses; the clip is then kept once and gains this group's key as a
                // tag.
                if (made.TryGetValue(name, out var existing))
                {
                    made[name] = existing with { Tags = [.. existing.Tags.Append(ck).Distinct(StringComparer.Ordinal)] };
                    continue;
                }
                var poses2 = poseNames.Select(s => library.First(m => m.Name == s)).ToList();
                var built = Build(name, poseNames.Select(s => anis[s]).ToList(), key.Beats, key.ChainLoop);
                var path = Path.Combine(outDir, name + ".ani");
                built.Write(path);
                // At the fixed tempo of 120 each beat is half a second, so 4 beats gives 2
                // seconds.
                double seconds = key.Beats * 60.0 / AniTempo;
                // 全部の姿勢が鏡なら連なりも鏡
                bool mirrored = poses2.All(s => s.Side is { Mirror: true });
                // The clip is flagged as mirrored only when every source pose has Side.Mirror set,
                // and it takes its reference hip height from the first pose.
                made[name] = new MotionLibrary.Info(name, "clip", name + ".ani", (float)seconds, key.ChainLoop,
                    poses2[0].ReferenceHipHeightCm,
                    // 終りの根っこのずれ：繰り返すなら先頭の姿勢、そうでなければ最後の姿勢
                    key.ChainLoop ? poses2[0].RootOffsetEndCm : poses2[^1].RootOffsetEndCm,
                    null,
                    null,
                    Array.Empty<MotionLibrary.Contact>(),
                    null,
                    0,
                    null,
                    false,
                    path,
                    mirrored ? new MotionLibrary.MotionSide(true, null) : null,
                    new MotionLibrary.MotionBeat(AniTempo, key.Beats, 4, Array.Empty<int>(), null, new BeatWarp(key.Beats, seconds, null)),
                    new List<string> { ck },
                    null,
                    new Dictionary<string, string> { ["ja"] = "連なり：" + string.Join("→", poses2.Select(s => s.DisplayName("ja"))) + (key.ChainLoop ? "→（繰り返す）" : "") },
                    null,
                    null,
                    null,
                    null,
                    1.0,
                    1,
                    null,
                    false);
            }
            // The pair total is n(n−1)/2 and the passing count halves insep because each passing
            // pair is stored twice.
            notes.Add($"連なり {ck}：姿勢 {poses.Count}・組 {poses.Count * (poses.Count - 1) / 2} のうち線の内 {insep.Count / 2}（差 {GapMaxDeg:0}° 超 {rGap}・脚 {LegMaxDeg:0}° 超 {rLeg}・胴に入る深さの増え {DepthMaxCm:0}cm 超 {rDepth}）・並び {found} → 曲の組 {chooseF.Count}（{string.Join("・", chooseF.Select(x => x.Name))}）");
        }
        notes.Add($"連なりを作った：{made.Count} 本・{sw.Elapsed.TotalMilliseconds:0} ms（{outDir}）");
        // Sorted by name so callers get a stable order.
        return (made.Values.OrderBy(m => m.Name, StringComparer.Ordinal).ToList(), notes);
    }

    /// <summary>繋げる：姿勢 n 枚を beats 拍に並べる。各姿勢を HoldBeats 拍止め、間は滑らかに補う。loop なら最初の姿勢へ戻る。</summary>
    public static AniFile Build(string name, IReadOnlyList<AniFile> poses, int beats, bool loop = false)
    {
        int n = poses.Count;
        // For a loop the first pose is appended again, so n counts the real poses and m counts the
        // key poses including the return.
        if (loop) poses = [.. poses, poses[0]];
        int m = poses.Count;
        double secPerBeat = 60.0 / AniTempo;
        // Example: 2 poses, 4 beats, no loop gives m 2 and (4 − 1) / 1 = 3 blend beats; with a
        // loop of 3 poses in 8 beats it is (8 − 1.5) / 3 ≈ 2.17.
        double blendBeats = (beats - n * HoldBeats) / Math.Max(1, m - 1);

        var times = new List<(double Time, int Pose, double Lerp)>();
        // The last key pose always starts at beats − HoldBeats without a loop and at exactly beats
        // with one, so the final key lands on Length.
        for (int i = 0; i < m; i++)
        {
            double start = i * (HoldBeats + blendBeats);
            times.Add((start, i, 0));
            // The appended return pose gets only its start key, with no hold.
            if (i < n) times.Add((start + HoldBeats, i, 0));
            if (i + 1 < m)
            {
                // Two inner keys at a third and two thirds of the blend use smoothstep weights
                // 7/27 and 20/27; the 2-pose, 4-beat example gives keys at beats 0, 0.5, 1.5, 2.5,
                // 3.5 and 4.
                times.Add((start + HoldBeats + blendBeats / 3, i, Smooth(1.0 / 3)));
                times.Add((start + HoldBeats + 2 * blendBeats / 3, i, Smooth(2.0 / 3)));
            }
        }
        // Every bone found in any pose gets a track; a pose lacking it contributes identity
        // rotation and zero position.
        var bones = poses.SelectMany(p => p.Tracks.Select(t => t.Name)).Distinct(StringComparer.Ordinal).ToList();
        var result = new AniFile { Name = name, Length = (float)(beats * secPerBeat) };
        foreach (string bone in bones)
        {
            var src = poses.Select(p => p.Tracks.FirstOrDefault(t => t.Name == bone)).ToList();
            byte mask = 2; // 回転
            if (src.Any(t => t is not null && (t.Mask & 1) != 0)) mask |= 1; // 位置を持つ姿勢が在れば位置も
            // Only a track's first key is read, since each source is a still pose.
            Quaternion Rot(int i) => src[i] is { Mask: var mk, Keys.Count: > 0 } t && (mk & 2) != 0 ? t.Keys[0].Rotation : Quaternion.Identity;
            Vector3 Pos(int i) => src[i] is { Mask: var mk, Keys.Count: > 0 } t && (mk & 1) != 0 ? t.Keys[0].Position : Vector3.Zero;
            var track = new AniFile.Track { Name = bone, Mask = mask };
            foreach (var (t, i, lerp) in times)
            {
                // A weight of 0 means a held key for pose i itself; otherwise it blends toward
                // pose i + 1, which exists because inner keys are only added when i + 1 < m.
                var rot = lerp == 0 ? Rot(i) : Quaternion.Normalize(Quaternion.Slerp(Rot(i), Rot(i + 1), (float)lerp));
                var pos = lerp == 0 ? Pos(i) : Vector3.Lerp(Pos(i), Pos(i + 1), (float)lerp);
                track.Keys.Add(new AniFile.Key((float)(t * secPerBeat), pos, rot, Vector3.One));
            }
            result.Tracks.Add(track);
        }
        return result;
    }

    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves, with zero slope at both ends.
    /// </summary>
    private static double Smooth(double x) => x * x * (3 - 2 * x);

    /// <summary>姿勢 2 枚の差を測る。体の大きさは骨の頭の表だけから取る。</summary>
    private sealed class Geometry(IReadOnlyList<MotionImporter.RigBone> rig, IReadOnlyDictionary<string, Vector3> rest)
    {
        /// <summary>
        /// The leg limit is checked on these bones separately from the compared set.
        /// </summary>
        static readonly string[] Leg = ["Thigh_L", "Thigh_R", "Shin_L", "Shin_R", "Foot1_L", "Foot1_R"];

        /// <summary>
        /// Builds a per-bone map of first-key rotations, taking only tracks whose mask has the
        /// rotation bit set.
        /// </summary>
        static Dictionary<string, Quaternion> C(AniFile a) => a.Tracks.Where(t => (t.Mask & 2) != 0 && t.Keys.Count > 0)
            .ToDictionary(t => t.Name, t => t.Keys[0].Rotation, StringComparer.Ordinal);
        static Vector3 RootPos(AniFile a) => a.Tracks.FirstOrDefault(t => t.Name == "Root" && (t.Mask & 1) != 0 && t.Keys.Count > 0)?.Keys[0].Position ?? Vector3.Zero;

        // 骨の並び順に回転を積み、静止の骨の頭の表から各骨の頭の位置を出す（表に無い骨は位置を持たない）
        (Dictionary<string, Quaternion> Local, Dictionary<string, Vector3> Pos) Fk(Func<string, Quaternion> rot, Vector3 root)
        {
            var parent = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
            // Accumulates world rotation parent times child; this depends on rig listing parents
            // before children, and a bone whose parent is absent starts from its own rotation.
            foreach (var b in rig) parent[b.Name] = b.Parent is not null && parent.TryGetValue(b.Parent, out var p) ? p * rot(b.Name) : rot(b.Name);
            var dist = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            foreach (var b in rig)
            {
                if (!rest.TryGetValue(b.Name, out var r)) continue;
                // A child's head is its parent's head plus the rest offset from the parent rotated
                // by the parent's world rotation; Root, or a bone with no placed parent, starts at
                // its rest point, and Root also adds the pose's root translation.
                dist[b.Name] = b.Parent is { } pn && dist.TryGetValue(pn, out var pd) && rest.TryGetValue(pn, out var pr)
                    ? pd + Vector3.Transform(r - pr, parent[pn])
                    : r + (b.Name == "Root" ? root : Vector3.Zero);
            }
            return (parent, dist);
        }

        /// <summary>姿勢 2 枚の差：\n
        /// ①比べる骨の角の差の一番大きさ(°) ②脚の角の差の一番大きさ(°) ③間を補うあいだに腕が胴に入る深さの増え(cm)。</summary>
        public (double Gap, double Leg, double Depth) Pair(AniFile a, AniFile b)
        {
            var ca = C(a); var cb = C(b);
            var ra = RootPos(a);
            var rb = RootPos(b);
            // Bones missing from a pose count as identity rotation, so both poses have an entry
            // for every rig bone.
            var (rotA, distA) = Fk(n => ca.TryGetValue(n, out var q) ? q : Quaternion.Identity, ra);
            var (rotB, distB) = Fk(n => cb.TryGetValue(n, out var q) ? q : Quaternion.Identity, rb);
            double gap = 0, leg = 0;
            foreach (var bone in rig)
            {
                // Takes the largest world-rotation angle between the poses over the bones
                // MotionPoseTable marks as compared.
                if (MotionPoseTable.Compared(bone.Name)) gap = Math.Max(gap, MotionRetargeter.AngleDeg(rotA[bone.Name], rotB[bone.Name]));
            }
            foreach (string bone in Leg)
            {
                if (rotA.ContainsKey(bone)) leg = Math.Max(leg, MotionRetargeter.AngleDeg(rotA[bone], rotB[bone]));
            }

            // 胴（首から頭への軸のまわりの楕円の筒）に肘・前腕の中ほど・手が入る深さ
            double Depth(Dictionary<string, Quaternion> w, Dictionary<string, Vector3> pos)
            {
                // Without the neck, head or Spine1 data the depth counts as 0.
                if (!pos.TryGetValue("Spine2", out var neck) || !pos.TryGetValue("Head1", out var head) || !w.TryGetValue("Spine1", out var spine)) return 0;
                var axis = head - neck;
                float len2 = axis.LengthSquared();
                var inv = Quaternion.Conjugate(spine);
                double worst = 0;
                foreach (string side in new[] { "L", "R" })
                {
                    if (!pos.TryGetValue("Lower_arm_" + side, out var el) || !pos.TryGetValue("Index_bone1_" + side, out var hand)) continue;
                    foreach (var p in new[] { el, (el + hand) / 2, hand })
                    {
                        // t is the point's position along neck-to-head as a fraction; points below
                        // the neck or above the head are ignored.
                        double t = Vector3.Dot(p - neck, axis) / len2;
                        if (t is < 0 or > 1) continue;
                        // The offset from the axis is turned into Spine1's frame so X and Z are
                        // the torso's width and depth directions.
                        var q = Vector3.Transform(p - (neck + axis * (float)t), inv);
                        // Elliptic radius: 1 on the torso surface and below 1 inside; a point 5 cm
                        // straight forward gives 0.5.
                        double r = Math.Sqrt(Math.Pow(q.X / TorsoHalfWidthCm, 2) + Math.Pow(q.Z / TorsoHalfDepthCm, 2));
                        // Depth scales by the half-depth, so r 0.5 means (1 − 0.5) × 10 = 5 cm
                        // inside.
                        if (r < 1) worst = Math.Max(worst, (1 - r) * TorsoHalfDepthCm);
                    }
                }
                return worst;
            }

            double dA = Depth(rotA, distA), dB = Depth(rotB, distB), dLerp = 0;
            // Samples 19 in-between steps at 0.05 to 0.95 with plain linear slerp and root lerp,
            // not the smoothstep timing Build uses.
            for (int i = 1; i < 20; i++)
            {
                float s = i / 20f;
                var (rot, dist) = Fk(n => Quaternion.Normalize(Quaternion.Slerp(ca.TryGetValue(n, out var qa) ? qa : Quaternion.Identity, cb.TryGetValue(n, out var qb) ? qb : Quaternion.Identity, s)), Vector3.Lerp(ra, rb, s));
                dLerp = Math.Max(dLerp, Depth(rot, dist));
            }
            // 両端の姿勢より深く入った分だけを数える
            double bump = Math.Max(0, dLerp - Math.Max(dA, dB));
            // Example: end depths 1 and 0.5 with an in-between worst of 3.5 give a bump of 2.5,
            // which exceeds DepthMaxCm and rejects the pair.
            return (gap, leg, bump);
        }
    }
}
