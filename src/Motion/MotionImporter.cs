/*
 * Converts a source clip's per-frame bone rotations and positions into world rotations for our
 * rig, then into a keyframe track file, a JSON motion definition and a text report. Build runs per
 * frame over the rig in list order: direction-matched bones aim their rest direction at the source
 * bone direction, with arms also matching the elbow hinge, name-mapped bones copy the source delta
 * from rest, and all other bones inherit their parent. The per-frame world rotations are checked
 * by JointReport and then pushed out of the torso by ClearArms, which edits them in place. Only
 * after that does Build turn them into parent-relative keys, add hip travel driven by the support
 * foot, and find foot contacts and the loop seam.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using NorroRia.Utilities;

namespace NorroRia.Motion;

/// <summary>
/// 外部の動きファイルを我々の骨の動きの表に直して取り込む。
/// ① 向きの対応表にある骨は、取り込み元の骨の向き（子の骨へ向かう向き）から我々の静止の向きを回して当てる。
/// ② 名前の対応表にある骨は、取り込み元の静止姿勢からの回転の差分を我々の座標へ写して当てる。
/// ③ どちらにもない骨は親の回転をそのまま渡す。
/// 肘は蝶番の向きをフレーム間でつなぎ、胴との当たりは上腕を回して押し出す。
/// </summary>
public static class MotionImporter
{
    /// <summary>我々の骨。Name・親の名前、静止姿勢での向き（取り込み元の骨の向きを当てる元）。</summary>
    public sealed record RigBone(string Name, string Parent, Vector3? RestDir = null);

    /// <summary>取り込み元の 1 フレーム。骨ごとの回転と位置。</summary>
    public sealed record Frame(float Time, Dictionary<string, (Quaternion Rotation, Vector3 Position)> Bones);

    /// <param name="ToOurs">取り込み元の座標を我々の座標へ写す変換。</param>
    /// <param name="ReferenceHipHeightCm">我々の静止の腰の高さの基準。取り込み元の腰の高さとの比を、位置の倍率に使う。</param>
    /// <param name="DirectionMatch">骨 → （向きの元の骨、向きの先の骨）＝取り込み元の対応。骨の向きから回転を出す。</param>
    /// <param name="ExtraRotationZDeg">取り込んだ後に骨へ足す Z まわりの回転（骨 → 度）。</param>
    public sealed record Options(
        string Name, string Kind, bool Loop,
        IReadOnlyDictionary<string, string> BoneMap,
        string SourceHipBone, string SourceLeftFoot, string SourceRightFoot,
        Quaternion ToOurs,
        IReadOnlyDictionary<string, (string From, string To)> DirectionMatch,
        IReadOnlyDictionary<string, float> ExtraRotationZDeg,
        float ReferenceHipHeightCm,
        float ContactHeightCm = 2f, float ContactSpeedCmPerSec = 20f, bool InPlace = false,
        TorsoClearance Torso = null, bool ElbowTwist = true);

    /// <summary>
    /// Returned together: the track file with one track per rig bone, the motion definition as JSON
    /// text, and the accumulated report lines.
    /// </summary>
    public sealed record Result(AniFile Ani, string Json, string Report);

    /// <summary>
    /// Frame indices for which JointReport prints an extra detailed line with the raw vectors and
    /// rotations; it is shared by all calls and starts empty.
    /// </summary>
    public static HashSet<int> DumpFrames { get; } = new HashSet<int>();

    /// <summary>
    /// Label of the deepest arm point found by the latest CorrectFrame call on this thread;
    /// ClearArms reads it right after a measuring call to name the point in its report.
    /// </summary>
    [ThreadStatic]
    static string _lastWorstPoint = "";

    /// <summary>
    /// Assumes at least one frame, that every frame has both source feet and the source hip, and
    /// that rest has those bones too; a missing one throws on the dictionary lookup.
    /// </summary>
    public static Result Build(
        IReadOnlyList<RigBone> ourRig,
        IReadOnlyDictionary<string, (Quaternion Rotation, Vector3 Position)> rest,
        IReadOnlyList<Frame> frames, Options o)
    {
        // Collects every diagnostic line in order: scale, joint check, elbow stats, torso
        // clearance, contacts, loop seam and end position.
        var report = new StringBuilder();

        // toOurs carries vectors and rotations from source space into ours; fromOurs is needed to
        // conjugate rest-to-pose deltas, as in toOurs * delta * fromOurs.
        Quaternion toOurs = Quaternion.Normalize(o.ToOurs);
        Quaternion fromOurs = Quaternion.Inverse(toOurs);

        // The last frame's time is the clip length, so frame times are assumed to start near zero
        // and rise.
        var times = frames[^1].Time;

        // 腰の高さで大きさを合わせる
        float srcHip = rest[o.SourceHipBone].Position.Y;
        // Example: a reference hip of 90 cm and a source rest hip at 0.9 units give a scale of
        // 100. The 1e-6 floor stops a zero or negative hip height from dividing by zero.
        float scale = o.ReferenceHipHeightCm / MathF.Max(srcHip, 1e-6f);
        report.AppendLine($"取り込み元の腰の高さ {srcHip:F3}（元の単位）→ 我々の基準 {o.ReferenceHipHeightCm:F2}cm、倍率 {scale:F2}{(o.InPlace ? "、その場（水平の前進は 0）" : "")}");

        // ---- 骨ごとの向きを出す ----
        var mapped = new HashSet<string>();
        // One dictionary per frame from bone name to world rotation. ForwardKinematics,
        // JointReport and ClearArms read and edit these same dictionaries before they become keys.
        var byFrame = new List<Dictionary<string, Quaternion>>();
        // 腕ごとの前のフレームの蝶番の向きと、その数え（フレーム数・保った数・制限した数・曲げの和・捨てた数）
        var hingeByArm = new Dictionary<string, Vector3>();
        // Held counts frames that kept the previous hinge, and Clamped counts frames clamped to
        // 45°. Only the upper arm's pass writes stats, so each arm is counted once per frame.
        var elbowStats = new Dictionary<string, (int Frames, int Held, int Clamped, float BendSum, float Flipped)>();

        // Bones are handled in ourRig order. A bone that inherits its parent can only see the
        // parent if the parent comes earlier in the list.
        foreach (var f in frames)
        {
            // World rotation of each rig bone for this frame, filled as the bones are visited.
            var w = new Dictionary<string, Quaternion>();
            foreach (var bone in ourRig)
            {
                // Every branch below assigns q, and the optional Z rotation is applied after
                // whichever branch ran.
                Quaternion q;
                if (o.DirectionMatch.TryGetValue(bone.Name, out var dm) && bone.RestDir is { } restDir
                    && DirOf(f, dm, out var srcDir))
                {
                    // 先の骨が無いときは鏡の骨の静止の向きから出した
                    if (!f.Bones.ContainsKey(dm.To)) mapped.Add(bone.Name);
                    // Source bone direction carried into our space; the shortest-arc rotation from
                    // our rest direction to it sets the bone's aim but leaves roll about the bone
                    // free.
                    var tSrc = ScalarVector3.Normalize(ScalarVector3.Transform(srcDir, toOurs));
                    q = RotationBetween(restDir, tSrc);
                    // 上腕・前腕は、骨の向きに加えて肘の蝶番の向きも合わせる
                    if (o.ElbowTwist && (bone.Name.StartsWith("Upper_arm", StringComparison.Ordinal)
                        || bone.Name.StartsWith("Lower_arm", StringComparison.Ordinal)))
                    {
                        // The side suffix is whatever follows the prefix, e.g. "_L" from
                        // "Upper_arm_L", so the partner bone is found by the same suffix.
                        bool upper = bone.Name.StartsWith("Upper_arm", StringComparison.Ordinal);
                        string side = bone.Name[(upper ? "Upper_arm" : "Lower_arm").Length..];
                        if (ourRig.FirstOrDefault(b => b.Name == "Upper_arm" + side)?.RestDir is { } uRest
                            && ourRig.FirstOrDefault(b => b.Name == "Lower_arm" + side)?.RestDir is { } lRest
                            && o.DirectionMatch.TryGetValue("Upper_arm" + side, out var udm) && o.DirectionMatch.TryGetValue("Lower_arm" + side, out var ldm)
                            && DirOf(f, udm, out var usrc) && DirOf(f, ldm, out var lsrc))
                        {
                            // The hinge is the part of the rest forearm direction at right angles
                            // to the rest upper arm, i.e. the direction the forearm bends at rest.
                            var aUn = ScalarVector3.Normalize(uRest);
                            var aLn = ScalarVector3.Normalize(lRest);
                            var hinge = aLn - ScalarVector3.Dot(aLn, aUn) * aUn;
                            // Current source upper-arm and forearm directions in our space; both
                            // arm bones use both, so both can share one hinge.
                            var uDir = ScalarVector3.Normalize(ScalarVector3.Transform(usrc, toOurs));
                            var lSrc = ScalarVector3.Normalize(ScalarVector3.Transform(lsrc, toOurs));
                            // A straight rest arm has no hinge length; the bone then keeps the
                            // direction-only rotation from above.
                            if (ScalarVector3.Length(hinge) > 1e-4f)
                            {
                                hinge = ScalarVector3.Normalize(hinge);
                                // The part of the forearm at right angles to the upper arm. Its
                                // length is the sine of the bend: at 30° of bend it is 0.5, and
                                // asin gives back 30°. Past 90° asin folds back, so 120° reads as
                                // 60°.
                                var bendPerp = lSrc - ScalarVector3.Dot(lSrc, uDir) * uDir;
                                float bendDeg = MathF.Asin(Math.Clamp(ScalarVector3.Length(bendPerp), 0f, 1f)) * 180f / MathF.PI;
                                string key = "arm" + side;
                                // hingeByArm holds the hinge last stored by the upper arm. If the
                                // upper arm comes before the lower arm in ourRig, the lower arm
                                // reads the hinge stored in this same frame.
                                bool hasPrev = hingeByArm.TryGetValue(key, out var prevHinge);
                                var stats = elbowStats.GetValueOrDefault(key);
                                // 前のフレームの蝶番（無ければ静止の蝶番を上腕ごと回したもの）を上腕に垂直にして持ち越す
                                var carried = hasPrev
                                    ? prevHinge - ScalarVector3.Dot(prevHinge, uDir) * uDir
                                    : ScalarVector3.Transform(hinge, RotationBetween(aUn, uDir));
                                // When the previous hinge lies almost along the new upper arm,
                                // projecting it leaves almost nothing. The code then uses the rest
                                // hinge swung by the upper arm's aim instead.
                                if (ScalarVector3.Length(carried) < 1e-3f)
                                    carried = ScalarVector3.Transform(hinge, RotationBetween(aUn, uDir));
                                // Made exactly perpendicular to the upper arm and unit length, so
                                // the signed angle below is measured in the plane around uDir.
                                carried = ScalarVector3.Normalize(carried - ScalarVector3.Dot(carried, uDir) * uDir);
                                Vector3 newHinge;
                                // Under 8° of bend, bendPerp is too short to give a reliable
                                // direction, so the carried hinge is kept.
                                if (bendDeg < 8f)
                                {
                                    // 伸びきっていて曲がる向きが測れない
                                    newHinge = carried;
                                    stats.Held++;
                                }
                                else
                                {
                                    var measured = ScalarVector3.Normalize(bendPerp);
                                    // Signed angle from the carried hinge to the measured bend
                                    // direction about the upper arm. atan2 of the sine and cosine
                                    // parts gives the range −180° to 180°.
                                    float phi = MathF.Atan2(ScalarVector3.Dot(ScalarVector3.Cross(carried, measured), uDir), ScalarVector3.Dot(carried, measured));
                                    float phiDeg = MathF.Abs(phi) * 180f / MathF.PI;
                                    // Both limits apply only when a previous frame exists; the
                                    // first measured frame is taken as it is. Past 120° the
                                    // reading counts as flipped and the carried hinge stays.
                                    if (hasPrev && phiDeg > 120f)
                                    {
                                        // 裏返りは捨てる
                                        newHinge = carried;
                                        stats.Flipped++;
                                    }
                                    else if (hasPrev && phiDeg > 45f)
                                    {
                                        // 1 キーで回るのは 45° まで
                                        newHinge = ScalarVector3.Transform(carried, Quaternion.CreateFromAxisAngle(uDir, MathF.Sign(phi) * 45f * MathF.PI / 180f));
                                        // Example: phi of +70° turns the carried hinge by +45°
                                        // about the upper arm, not 70°; the rest is left for later
                                        // frames.
                                        stats.Clamped++;
                                    }
                                    else
                                    {
                                        newHinge = measured;
                                    }
                                }
                                // Re-projected because the carried or rotated hinge may have
                                // drifted off perpendicular to the upper arm.
                                newHinge = ScalarVector3.Normalize(newHinge - ScalarVector3.Dot(newHinge, uDir) * uDir);
                                if (upper)
                                {
                                    // Only the upper arm stores the hinge and stats, so the lower
                                    // arm's pass never changes the carried state.
                                    hingeByArm[key] = newHinge;
                                    elbowStats[key] = (stats.Frames + 1, stats.Held, stats.Clamped, stats.BendSum + bendDeg, stats.Flipped);
                                }
                                var boneDir = upper ? uDir : lSrc;
                                var restAxis = upper ? aUn : aLn;
                                // The shared hinge is projected onto the plane at right angles to
                                // this bone's own direction, at rest and now. FrameRotation then
                                // maps (rest axis, rest hinge) onto (bone direction, current
                                // hinge), which fixes the roll as well as the aim.
                                var hingeNow = newHinge - ScalarVector3.Dot(newHinge, boneDir) * boneDir;
                                var hingeRest = hinge - ScalarVector3.Dot(hinge, restAxis) * restAxis;
                                // If either projected hinge collapses, because the hinge runs
                                // along the bone, q keeps the direction-only rotation.
                                if (ScalarVector3.Length(hingeNow) > 1e-3f && ScalarVector3.Length(hingeRest) > 1e-3f)
                                    q = FrameRotation(restAxis, ScalarVector3.Normalize(hingeRest), boneDir, ScalarVector3.Normalize(hingeNow));
                            }
                        }
                    }
                }
                else if (o.BoneMap.TryGetValue(bone.Name, out var tgt) && f.Bones.TryGetValue(tgt, out var m) && rest.TryGetValue(tgt, out var r0))
                {
                    // Source rotation relative to its own rest, in source axes; conjugating by
                    // toOurs re-expresses the same turn about our axes.
                    var delta = Quaternion.Normalize(m.Rotation) * Quaternion.Inverse(Quaternion.Normalize(r0.Rotation)); // 静止からの回転（相手の座標系）
                    q = Quaternion.Normalize(toOurs * delta * fromOurs);
                }
                else
                {
                    // 相手にもない中継の骨は親に合わせる（上にあるねじれを下へ渡す）
                    q = bone.Parent != null && w.TryGetValue(bone.Parent, out var pq) ? pq : Quaternion.Identity;
                }

                // 追加の Z まわりの回転
                if (o.ExtraRotationZDeg.TryGetValue(bone.Name, out var zdeg) && MathF.Abs(zdeg) > 1e-3f)
                    q = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, zdeg * MathF.PI / 180f) * q);

                // This is a world rotation, and later bones in the loop read it as their parent
                // value.
                w[bone.Name] = q;
            }
            byFrame.Add(w);
        }

        // Runs before ClearArms, so the joint check reports the rotations as mapped, before any
        // torso push.
        report.Append(JointReport(ourRig, byFrame));
        if (mapped.Count > 0) report.AppendLine($"子の骨が無く、鏡の骨の静止時の向き＋回転の差分で向きを出した骨：{string.Join("・", mapped.OrderBy(x => x))}");
        // Held gives frames that kept the hinge and Clamped gives frames clamped to 45°.
        foreach (var (arm, s) in elbowStats)
            report.AppendLine($"肘の枠 {arm}：曲げ 平均 {s.BendSum / Math.Max(s.Frames, 1):F1}°（{s.Frames} フレーム、伸びきりで前の蝶番を保った {s.Held}・裏返り（120° 超）を捨てた {(int)s.Flipped}・1 キー 45° に制限した {s.Clamped}）");
        // ClearArms rewrites byFrame in place, so the arm keys written below include the torso
        // push.
        if (o.Torso is { } tc) report.Append(ClearArms(ourRig, byFrame, tc));

        // ---- 腰の移動：支えている足（低い方）の水平の動きから作る ----
        var pos = new List<Vector3>();
        var contacts = new List<string>();
        var run = Vector3.Zero;
        // The lower of the two rest foot heights is the floor against which contact height is
        // measured.
        float sourceGround = MathF.Min(rest[o.SourceLeftFoot].Position.Y, rest[o.SourceRightFoot].Position.Y);
        for (int k = 0; k < frames.Count; k++)
        {
            var fL = frames[k].Bones[o.SourceLeftFoot].Position;
            var fR = frames[k].Bones[o.SourceRightFoot].Position;
            // The lower foot counts as the support foot in this frame; at equal height the left
            // foot wins.
            var sup = fL.Y <= fR.Y ? o.SourceLeftFoot : o.SourceRightFoot;
            // With InPlace set, run stays zero, so the hip keeps only its vertical change.
            if (k > 0 && !o.InPlace)
            {
                var a = frames[k].Bones[sup].Position;
                var b = frames[k - 1].Bones[sup].Position;
                // 支えている足が後ろへ動いた分だけ体が前へ進む
                run -= new Vector3(a.X - b.X, 0, a.Z - b.Z);
            }
            // contacts is only filled here and is not read later in this method.
            contacts.Add(sup);
            pos.Add(run);
        }
        // Hip height is stored as an offset from the source rest hip, so a standing frame has a
        // vertical offset of 0.
        float hip0 = rest[o.SourceHipBone].Position.Y;
        var ani = new AniFile { Name = o.Name, Length = times };
        // Every non-null Parent must name a bone in ourRig, because the key loop looks up the
        // parent's rotation in each frame's dictionary.
        var parents = ourRig.ToDictionary(b => b.Name, b => b.Parent);
        foreach (var bone in ourRig)
        {
            // Mask 3 marks the Root track as carrying position as well as rotation; every other
            // track has mask 2 and keeps a zero position.
            var mask = (byte)(bone.Name == "Root" ? 3 : 2);
            var track = new AniFile.Track { Name = bone.Name, Mask = mask };
            for (int k = 0; k < frames.Count; k++)
            {
                // Parent-relative rotation: the inverse of the parent's world rotation times the
                // bone's world rotation. A root bone uses identity as its parent.
                var local = Quaternion.Normalize(Quaternion.Inverse(parents[bone.Name] is { } p ? byFrame[k][p] : Quaternion.Identity) * byFrame[k][bone.Name]);
                // 符号をそろえる：キー間の補間が遠回りしないように
                if (track.Keys.Count > 0 && Quaternion.Dot(local, track.Keys[^1].Rotation) < 0) local = new Quaternion(-local.X, -local.Y, -local.Z, -local.W);
                var loc = Vector3.Zero;
                if ((mask & 1) != 0)
                {
                    var h = frames[k].Bones[o.SourceHipBone].Position.Y - hip0;
                    // Travel and hip height are scaled to cm in source axes and then turned into
                    // our axes.
                    loc = ScalarVector3.Transform(new Vector3(pos[k].X, h, pos[k].Z) * scale, toOurs);
                }
                track.Keys.Add(new AniFile.Key(frames[k].Time, loc, local, Vector3.One));
            }
            ani.Tracks.Add(track);
        }

        // ---- 接地区間：足の高さと速さのしきい値で判定 ----
        var contactJson = new List<string>();
        // Each foot is checked for contacts on its own.
        foreach (var (foot, srcFoot) in new[] { ("left", o.SourceLeftFoot), ("right", o.SourceRightFoot) })
        {
            // Reports our bone mapped to this source foot: the first BoneMap entry whose value
            // matches, or the source name if none does.
            var name = o.BoneMap.FirstOrDefault(kv => kv.Value == srcFoot).Key ?? srcFoot;
            var intervals = new List<(float Enter, float Leave)>();
            (float Start, float End, Vector3 P)? open = null;
            for (int k = 0; k < frames.Count; k++)
            {
                // Foot position with the accumulated body travel added, in cm, so a planted foot
                // reads as still even while the body travels.
                var ps = (frames[k].Bones[srcFoot].Position + pos[k]) * scale;
                float gy = (frames[k].Bones[srcFoot].Position.Y - sourceGround) * scale;
                // Speed is the distance since the previous frame over the time step, with the step
                // kept at 1 ms or more. The first frame has speed 0.
                float sp = k == 0 ? 0 : ScalarVector3.Distance(ps, (frames[k - 1].Bones[srcFoot].Position + pos[k - 1]) * scale) / MathF.Max(frames[k].Time - frames[k - 1].Time, 1e-3f);
                // Both must hold. Example with the defaults: 1.5 cm high and 10 cm/s counts as on
                // the ground, while 1.5 cm and 25 cm/s does not.
                bool on = gy < o.ContactHeightCm && sp < o.ContactSpeedCmPerSec;
                // An interval opens on the first grounded frame and its end moves forward on each
                // later grounded frame; a one-frame contact gives [t, t].
                if (on && open == null) open = (frames[k].Time, frames[k].Time, ps);
                else if (on) open = (open!.Value.Start, frames[k].Time, open.Value.P);
                else if (open != null)
                {
                    intervals.Add((open.Value.Start, open.Value.End));
                    open = null;
                }
            }
            // A contact still open at the end of the clip closes at the last grounded frame.
            if (open != null) intervals.Add((open.Value.Start, open.Value.End));
            string where = string.Join(", ", intervals.Select(s => $"[{F(s.Enter)}, {F(s.Leave)}]"));
            contactJson.Add($"{{\"foot\": \"{foot}\", \"rbfx_bone\": \"{name}\", \"intervals\": [{where}]}}");
            report.AppendLine($"{foot}（{name}）接地 {intervals.Count} 区間 {where}（滑りは再生側で測る）");
        }

        // ---- ループ判定 ----
        float seam = 0;
        string seamBone = "";
        foreach (var t in ani.Tracks)
        {
            // For each track, the angle between its first and last key; the seam is the largest
            // one.
            float d = MotionRetargeter.AngleDeg(t.Keys[0].Rotation, t.Keys[^1].Rotation);
            if (d > seam) { seam = d; seamBone = t.Name; }
        }
        // A loop is marked either when Options asked for one or when no bone differs by 3° or more
        // between the ends.
        bool loop = o.Loop || seam < 3f;
        report.AppendLine($"先頭と末尾の姿勢の差 最大 {seam:F2}°（{seamBone}）→ ループ {(loop ? "可" : "不可")}");

        // Build needs a rig bone named Root; First throws if there is none. Its last key is the
        // final hip offset.
        var rootKeys = ani.Tracks.First(t => t.Name == "Root").Keys;
        var endPos = rootKeys[^1].Position;
        report.AppendLine($"腰の移動：終わりで ({endPos.X:F1}, {endPos.Y:F1}, {endPos.Z:F1})cm（負の Z が正面）");

        // ---- 動作定義 ----
        string json = $$"""
{
 "format": "atoi-motion-1",
 "name": "{{o.Name}}",
 "kind": "{{o.Kind}}",
 "ani": "{{o.Name}}.ani",
 "length_s": {{F(times)}},
 "fps": {{(int)MathF.Round((frames.Count - 1) / MathF.Max(times, 1e-3f))}},
 "loop": {{(loop ? "true" : "false")}},
 "loop_seam_deg": {{F(seam)}},
 "convention": {
  "rotation": "c = W(parent)^-1 * W(bone): rbfx world-space rest-to-pose delta, rest = identity",
  "retarget": "local(bone) = G(parent)^-1 * c * G(bone)",
  "root_position": "Root key = hip point offset from rest [rbfx cm]; play as rest + offset * (hip_height / reference.hip_height_cm)",
  "bone_names": "rbfx names: Blender *_L (anatomical left, +X) == rbfx *_R"
 },
 "reference": {"source_blend": "imported", "hip_height_cm": {{F(o.ReferenceHipHeightCm)}}},
 "root_offset_cm": {"start": [0.0, 0.0, 0.0], "end": [{{F(endPos.X)}}, {{F(endPos.Y)}}, {{F(endPos.Z)}}], "min_y": {{F(ani.Tracks.First(t => t.Name == "Root").Keys.Min(k => k.Position.Y))}}},
 "contacts": [{{string.Join(", ", contactJson)}}],
 "import": {"from": "{{o.Name}}", "note": "imported by MotionImporter from an external clip; see 引継_動き"}
}
""";
        // In the JSON, fps is (frame count − 1) / length rounded; for example 31 frames over 1.0 s
        // give 30.
        return new Result(ani, json, report.ToString());

        // 取り込み元の骨の向き（元の骨 → 先の骨）。先の骨が無いときは鏡の骨の静止の向きを左右反転し、元の骨の回転の差分で回す
        bool DirOf(Frame frame, (string From, string To) match, out Vector3 dir)
        {
            // The direction runs from the From bone's position to the To bone's position. Without
            // the From bone nothing can be found and false is returned.
            dir = default;
            if (!frame.Bones.TryGetValue(match.From, out var from)) return false;
            // Positions closer than 1e-4 count as missing, since normalizing that difference would
            // give no usable direction.
            if (frame.Bones.TryGetValue(match.To, out var to) && ScalarVector3.Distance(from.Position, to.Position) > 1e-4f)
            {
                dir = ScalarVector3.Normalize(to.Position - from.Position);
                return true;
            }
            // Fallback: the direction of the mirrored bone pair at rest. It only works for names
            // that contain Left or Right, because otherwise the mirror name equals the original
            // and false is returned.
            string mirrorFrom = MirrorName(match.From);
            string mirrorTo = MirrorName(match.To);
            if (mirrorFrom == match.From || !rest.TryGetValue(mirrorFrom, out var mf) || !rest.TryGetValue(mirrorTo, out var mt)
                || !rest.TryGetValue(match.From, out var fromRest))
                return false;
            var restDir = mt.Position - mf.Position;
            // Negating X mirrors the other side's rest direction across the X = 0 plane.
            restDir.X = -restDir.X;
            if (ScalarVector3.Length(restDir) < 1e-4f) return false;
            // The mirrored rest direction is then turned by the From bone's rotation since rest,
            // so it follows this frame's pose.
            var delta = Quaternion.Normalize(from.Rotation) * Quaternion.Inverse(Quaternion.Normalize(fromRest.Rotation));
            dir = ScalarVector3.Normalize(ScalarVector3.Transform(ScalarVector3.Normalize(restDir), delta));
            return true;
        }
    }

    /// <summary>
    /// Swaps every occurrence: a name with "Left" gets all of them made "Right", otherwise every
    /// "Right" becomes "Left". A name with neither comes back unchanged.
    /// </summary>
    static string MirrorName(string n) =>
        n.Contains("Left") ? n.Replace("Left", "Right") : n.Replace("Right", "Left");

    // ---- 順運動学：骨ごとの回転から、静止位置の骨の並びを親から順に回した位置 ----
    static Dictionary<string, Vector3> ForwardKinematics(
        IReadOnlyList<RigBone> rig, IReadOnlyDictionary<string, Quaternion> w, IReadOnlyDictionary<string, Vector3> rest)
    {
        // Memoized recursion: each bone's position is computed once, after its parent's.
        var pos = new Dictionary<string, Vector3>();
        var parents = rig.ToDictionary(b => b.Name, b => b.Parent);
        Vector3 Pos(string b)
        {
            if (pos.TryGetValue(b, out var p)) return p;
            var par = parents.GetValueOrDefault(b);
            // Each position is the parent's position plus the rest offset from parent to bone,
            // turned by the parent's world rotation. A bone with no parent, or whose parent or
            // itself is missing from rest, sits at its rest position (the default of zero if
            // absent).
            var x = (par is not null && rest.ContainsKey(par) && rest.ContainsKey(b))
                ? Pos(par) + ScalarVector3.Transform(rest[b] - rest[par], w.GetValueOrDefault(par, Quaternion.Identity))
                : rest.GetValueOrDefault(b);
            return pos[b] = x;
        }
        // Only bones with a rest position are placed; others never appear in the result.
        foreach (var b in rig)
            if (rest.ContainsKey(b.Name)) Pos(b.Name);
        return pos;
    }

    /// <summary>
    /// Torso model as an elliptic cylinder along the hip-to-head axis. Its half-width and front and
    /// back depth profiles are sampled evenly from hip height (0) to head height (1), in cm.
    /// </summary>
    public sealed record TorsoClearance(
        IReadOnlyDictionary<string, Vector3> OurRestPositions,
        float[] HalfWidthCm, float[] FrontDepthCm, float[] BackDepthCm, float MarginCm = 1f, int Smooth = 2)
    {
        public float At(float[] profile, float h01)
        {
            // Linear interpolation between even samples. Example: five samples and h01 = 0.3 give
            // t = 1.2, so 0.8 × sample 1 plus 0.2 × sample 2. Values outside 0..1 are clamped, and
            // a profile needs at least two entries.
            float t = Math.Clamp(h01, 0f, 1f) * (profile.Length - 1);
            // Capping i at Length − 2 keeps i + 1 in range at h01 = 1, where f becomes 1 and the
            // last sample is returned.
            int i = Math.Min((int)t, profile.Length - 2);
            float f = t - i;
            return profile[i] * (1 - f) + profile[i + 1] * f;
        }
    }

    // 胴との当たりを測る腕の点（骨、中点を取る相手の骨、半径 cm）
    static (string Bone, string Next, float RadiusCm)[] ArmPoints(string side) => new (string Bone, string Next, float RadiusCm)[]
    {
        ("Lower_arm" + side, null, 4.5f),
        ("Lower_arm" + side, "Index_bone1" + side, 4f),
        ("Index_bone1" + side, null, 2.5f),
        ("Middle_bone3" + side, null, 1.5f),
    };

    /// <summary>
    /// For each arm it pushes frames out of the torso, smooths the push across frames, re-pushes,
    /// then measures what is left. The edits go straight into byFrame.
    /// </summary>
    static string ClearArms(IReadOnlyList<RigBone> rig, List<Dictionary<string, Quaternion>> byFrame, TorsoClearance tc)
    {
        var rest = tc.OurRestPositions;
        var parents = rig.ToDictionary(b => b.Name, b => b.Parent);
        // Breadth-first list of the given bone and everything below it in the rig. These are the
        // bones that turn together when the arm is pushed.
        List<string> Descendants(string root)
        {
            var list = new List<string> { root };
            for (int i = 0; i < list.Count; i++) list.AddRange(rig.Where(b => b.Parent == list[i]).Select(b => b.Name));
            return list;
        }
        var sb = new StringBuilder();
        foreach (var side in new[] { "_L", "_R" })
        {
            var arm = Descendants("Upper_arm" + side);
            // The torso frame needs Root, Head1 and Spine1, and the arm points need the shoulder,
            // forearm and index bone. If any rest position is missing, that side is skipped with a
            // note.
            if (!rest.ContainsKey("Upper_arm" + side) || !rest.ContainsKey("Lower_arm" + side)
                || !rest.ContainsKey("Index_bone1" + side) || !rest.ContainsKey("Root")
                || !rest.ContainsKey("Head1") || !rest.ContainsKey("Spine1"))
            { sb.AppendLine($"胴との当たり{side}：骨の静止位置が足りないので掛けない"); continue; }

            // Checked for contact with the torso: the forearm, the point midway to the index bone,
            // the index base and a fingertip.
            var points = ArmPoints(side);

            // occluded counts frames that were inside at the start, fixedN frames that got a push,
            // remaining frames still inside after all passes. worstAt is the frame of the deepest
            // first reading.
            int occluded = 0, fixedN = 0, remaining = 0;
            float deepest = 0, maxDelta = 0, worstAt = -1;
            var qfix = new Quaternion[byFrame.Count];
            for (int k = 0; k < byFrame.Count; k++) qfix[k] = Quaternion.Identity;
            for (int k = 0; k < byFrame.Count; k++)
            {
                // The first pass allows up to 8 push rounds per frame and applies them to the
                // frame's rotations. The returned push is the whole world rotation added to the
                // arm in that frame.
                var (before, push, _) = CorrectFrame(rig, byFrame[k], rest, tc, side, arm, points, parents, true, 8);
                // With equal depths the later frame wins, because the check runs after the max.
                if (before > 0) { occluded++; deepest = MathF.Max(deepest, before); if (deepest == before) worstAt = k; }
                if (push != Quaternion.Identity) { fixedN++; qfix[k] = push; maxDelta = MathF.Max(maxDelta, AngleDeg(push)); }
            }
            // 押し出しの回転を前後のフレームでならす
            if (tc.Smooth > 0 && fixedN > 0)
            {
                // Each frame's push is replaced by a weighted average over neighbouring frames.
                // With Smooth = 2 the weights are 1, 2, 3, 2, 1, and indices past either end
                // repeat the edge frame.
                var qs = new Quaternion[byFrame.Count];
                for (int k = 0; k < byFrame.Count; k++)
                {
                    var sum = Vector4.Zero; float wsum = 0;
                    for (int j = -tc.Smooth; j <= tc.Smooth; j++)
                    {
                        int m = Math.Clamp(k + j, 0, byFrame.Count - 1);
                        float wk = tc.Smooth + 1 - MathF.Abs(j);
                        var qq = qfix[m];
                        // Each push is flipped into the hemisphere of identity so that q and −q
                        // don't cancel in the linear average, which is then normalized.
                        if (Quaternion.Dot(qq, Quaternion.Identity) < 0) qq = Quaternion.Negate(qq);
                        sum += new Vector4(qq.X, qq.Y, qq.Z, qq.W) * wk; wsum += wk;
                    }
                    sum /= wsum;
                    qs[k] = Quaternion.Normalize(new Quaternion(sum.X, sum.Y, sum.Z, sum.W));
                }
                for (int k = 0; k < byFrame.Count; k++)
                {
                    // swap undoes this frame's own push and applies the smoothed one, so the arm
                    // ends up rotated by the averaged push alone.
                    var swap = Quaternion.Normalize(qs[k] * Quaternion.Inverse(qfix[k]));
                    foreach (var n in arm)
                        if (byFrame[k].ContainsKey(n)) byFrame[k][n] = Quaternion.Normalize(swap * byFrame[k][n]);
                    // Smoothing can leave points inside again, so up to 6 more rounds push the arm
                    // out once more.
                    var after = CorrectFrame(rig, byFrame[k], rest, tc, side, arm, points, parents, true, 6).Item2;
                    // The reported maximum angle counts the smoothed push together with any second
                    // push.
                    if (after != Quaternion.Identity) maxDelta = MathF.Max(maxDelta, AngleDeg(Quaternion.Normalize(after * qs[k])));
                }
            }

            var stuck = new List<(int Frame, float Depth, string Point)>();
            for (int k = 0; k < byFrame.Count; k++)
            {
                // Measuring only: one round and no changes. Depths up to 0.05 cm are not counted
                // as remaining.
                float d = CorrectFrame(rig, byFrame[k], rest, tc, side, arm, points, parents, false, 1).Item1;
                // _lastWorstPoint is valid here because a depth above zero means this call just
                // set it.
                if (d > 0.05f) { remaining++; stuck.Add((k, d, _lastWorstPoint)); }
            }
            if (stuck.Count > 0) sb.AppendLine("  残りの入り込み" + side + "：" + string.Join("、", stuck.OrderByDescending(r => r.Depth).Take(6).Select(r => $"フレーム {r.Frame} {r.Point} {r.Depth:F1}cm")));
            sb.AppendLine($"胴との当たり{side}（半幅 {tc.HalfWidthCm.Min():F1}〜{tc.HalfWidthCm.Max():F1}・前 {tc.FrontDepthCm.Min():F1}〜{tc.FrontDepthCm.Max():F1}・後ろ {tc.BackDepthCm.Min():F1}〜{tc.BackDepthCm.Max():F1}cm、余白 {tc.MarginCm:F1}cm）：入っていたフレーム {occluded}／{byFrame.Count}（いちばん深い {deepest:F1}cm、フレーム {worstAt}）→ 上腕を回した {fixedN} フレーム（最大 {maxDelta:F1}°）、残り {remaining} フレーム");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Angle of the rotation from identity, i.e. how far the push turned the arm.
    /// </summary>
    static float AngleDeg(Quaternion q) => MotionRetargeter.AngleDeg(q, Quaternion.Identity);

    /// <summary>骨の向きと蝶番の向きの組 A を、組 B へ写す回転。</summary>
    public static Quaternion FrameRotation(Vector3 dirA, Vector3 hingeA, Vector3 dirB, Vector3 hingeB)
    {
        // Builds a rotation from an orthonormal frame: the unit direction, the hinge made
        // perpendicular to it, and their cross product as the third axis.
        Quaternion Basis(Vector3 d, Vector3 h)
        {
            d = ScalarVector3.Normalize(d);
            h = ScalarVector3.Normalize(h - ScalarVector3.Dot(h, d) * d);
            var e = ScalarVector3.Cross(d, h);
            return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                d.X, d.Y, d.Z, 0f,
                h.X, h.Y, h.Z, 0f,
                e.X, e.Y, e.Z, 0f,
                0f, 0f, 0f, 1f)));
        }
        var a = Basis(dirA, hingeA);
        var b = Basis(dirB, hingeB);
        // Which product order maps frame A onto frame B depends on how the matrix rows are read.
        // The result is therefore checked by whether it sends dirA to dirB.
        var c = Quaternion.Normalize(b * Quaternion.Inverse(a));
        // If dirA lands more than about 2.6° from dirB (dot below 0.999), the other order is
        // tried.
        if (ScalarVector3.Dot(ScalarVector3.Transform(ScalarVector3.Normalize(dirA), c), ScalarVector3.Normalize(dirB)) < 0.999f)
            c = Quaternion.Normalize(Quaternion.Inverse(a) * b);
        // If neither order works, for example with a hinge parallel to a direction, only the
        // shortest-arc rotation of direction is returned and the hinge roll is dropped.
        if (ScalarVector3.Dot(ScalarVector3.Transform(ScalarVector3.Normalize(dirA), c), ScalarVector3.Normalize(dirB)) < 0.999f)
            c = RotationBetween(dirA, dirB);
        return c;
    }

    // 前の角度から続くように角度を選ぶ。伸びきりでの大きな飛びは保ち、1 キーの変化を制限する
    static float ContinuousAngle(float? prev, float phi, float bendDeg, ref int held, ref int limited, float maxStepDeg = 25f)
    {
        if (prev is not float p) return phi;
        while (phi - p > MathF.PI) phi -= 2f * MathF.PI;
        while (phi - p < -MathF.PI) phi += 2f * MathF.PI;
        float d = phi - p;
        if (bendDeg < 25f && MathF.Abs(d) > MathF.PI / 2f)
        {
            held++;
            return p;
        }
        float maxStep = maxStepDeg * MathF.PI / 180f;
        if (MathF.Abs(d) > maxStep)
        {
            limited++;
            return p + MathF.Sign(d) * maxStep;
        }
        return phi;
    }

    /// <summary>肘・膝の曲がる向きのずれと、関節をまたぐねじれを数える。</summary>
    public static string JointReport(IReadOnlyList<RigBone> rig, List<Dictionary<string, Quaternion>> w, float devLimitDeg = 60f, float twistLimitDeg = 60f)
    {
        var sb = new StringBuilder();
        var joints = new[]
        {
            ("Upper_arm_L", "Lower_arm_L", "本人の右肘"),
            ("Upper_arm_R", "Lower_arm_R", "本人の左肘"),
            ("Thigh_L", "Shin_L", "本人の右膝"),
            ("Thigh_R", "Shin_R", "本人の左膝"),
        };
        foreach (var (upperN, lowerN, label) in joints)
        {
            // A joint is skipped when either bone has no rest direction.
            if (rig.FirstOrDefault(b => b.Name == upperN)?.RestDir is not { } uRest
                || rig.FirstOrDefault(b => b.Name == lowerN)?.RestDir is not { } lRest)
                continue;
            var u0 = ScalarVector3.Normalize(uRest);
            var l0 = ScalarVector3.Normalize(lRest);
            // The rest bend direction of the lower bone at right angles to the upper one. A
            // straight rest limb gives none, and that joint is reported and skipped.
            var hinge = l0 - ScalarVector3.Dot(l0, u0) * u0;
            if (ScalarVector3.Length(hinge) < 1e-4f)
            {
                sb.AppendLine($"関節 {label}：静止姿勢がまっすぐで蝶番の向きが取れない");
                continue;
            }
            hinge = ScalarVector3.Normalize(hinge);
            int total = 0, bent = 0, devOver = 0, twistOver = 0;
            float maxDev = 0f, maxTwist = 0f, maxBend = 0f;
            int devAt = -1, twistAt = -1;
            for (int k = 0; k < w.Count; k++)
            {
                if (!w[k].TryGetValue(upperN, out var wu) || !w[k].TryGetValue(lowerN, out var wl)) continue;
                total++;
                var u = ScalarVector3.Normalize(ScalarVector3.Transform(u0, wu));
                var l = ScalarVector3.Normalize(ScalarVector3.Transform(l0, wl));
                // Full bend from 0° to 180°, from the angle between the two bones' current
                // directions.
                float bend = MathF.Acos(Math.Clamp(ScalarVector3.Dot(u, l), -1f, 1f)) * 180f / MathF.PI;
                maxBend = MathF.Max(maxBend, bend);
                // Frames bent less than 10° count toward total but not toward bent. Their bend
                // direction is too short to compare.
                if (bend < 10f) continue;
                bent++;
                var bendDir = ScalarVector3.Normalize(l - ScalarVector3.Dot(l, u) * u);
                var hU = ScalarVector3.Transform(hinge, wu);
                hU = ScalarVector3.Normalize(hU - ScalarVector3.Dot(hU, u) * u);
                // Deviation is the angle between the actual bend direction and the rest hinge
                // turned by the upper bone, which shows whether the joint bends the way it did at
                // rest.
                float dev = MathF.Acos(Math.Clamp(ScalarVector3.Dot(bendDir, hU), -1f, 1f)) * 180f / MathF.PI;
                var hL = ScalarVector3.Transform(hinge, wl);
                hL -= ScalarVector3.Dot(hL, l) * l;
                // Twist is the signed angle about the lower bone between the hinge carried by the
                // upper bone and the hinge carried by the lower bone. Its size shows roll across
                // the joint.
                var hUl = hU - ScalarVector3.Dot(hU, l) * l;
                float twist = 0f;
                if (ScalarVector3.Length(hL) > 1e-4f && ScalarVector3.Length(hUl) > 1e-4f)
                {
                    var x = ScalarVector3.Normalize(hUl);
                    var y = ScalarVector3.Normalize(hL);
                    twist = MathF.Abs(MathF.Atan2(ScalarVector3.Dot(ScalarVector3.Cross(x, y), l), ScalarVector3.Dot(x, y))) * 180f / MathF.PI;
                }
                // The printed time is the frame index divided by 30.
                if (DumpFrames.Contains(k))
                    sb.AppendLine($"  [JointDump 取り込み側] フレーム {k}（{k / 30d:0.00}秒）{label}：曲げ {bend:F1}° ずれ {dev:F1}° ねじれ {twist:F1}° u=({u.X:F3},{u.Y:F3},{u.Z:F3}) l=({l.X:F3},{l.Y:F3},{l.Z:F3}) hU=({hU.X:F3},{hU.Y:F3},{hU.Z:F3}) wu=({wu.X:F3},{wu.Y:F3},{wu.Z:F3},{wu.W:F3}) wl=({wl.X:F3},{wl.Y:F3},{wl.Z:F3},{wl.W:F3})");
                if (dev > maxDev) { maxDev = dev; devAt = k; }
                if (twist > maxTwist) { maxTwist = twist; twistAt = k; }
                if (dev > devLimitDeg) devOver++;
                if (twist > twistLimitDeg) twistOver++;
            }
            // A joint gets NG if any bent frame goes over either limit, which is 60° by default.
            bool ng = devOver > 0 || twistOver > 0;
            sb.AppendLine($"関節 {label}：{(ng ? "**NG**" : "OK")} 曲げ 最大 {maxBend:F0}°、曲がる向きのずれ 最大 {maxDev:F0}°（フレーム {devAt}）・{devLimitDeg:F0}° 超 {devOver}／{bent}、関節をまたぐねじれ 最大 {maxTwist:F0}°（フレーム {twistAt}）・{twistLimitDeg:F0}° 超 {twistOver}／{bent}（曲げ 10° 以上のフレームで数えた。全 {total}）");
        }
        return sb.ToString();
    }

    // 腕の点が胴の楕円柱に入っていれば、いちばん深い点を表面へ出すように腕全体を肩まわりに回す
    static (float Before, Quaternion Push, float After) CorrectFrame(
        IReadOnlyList<RigBone> rig, Dictionary<string, Quaternion> w, IReadOnlyDictionary<string, Vector3> rest,
        TorsoClearance tc, string side, List<string> arm, (string Bone, string Next, float RadiusCm)[] points,
        Dictionary<string, string> parents, bool apply, int rounds)
    {
        // push collects every per-round rotation so the caller gets the total turn.
        var push = Quaternion.Identity;
        // before starts at −1 so a loop that stops before measuring is returned as 0 through the
        // Max below.
        float before = -1f;
        float after = 0f;
        for (int round = 0; round < rounds; round++)
        {
            // Positions are recomputed each round because the previous round's rotation moved the
            // arm.
            var pos = ForwardKinematics(rig, w, rest);
            var root = pos["Root"];
            var axis = pos["Head1"] - root;
            float height = ScalarVector3.Length(axis);
            if (height < 1e-3f) break;
            // The torso axis runs from Root to Head1. right is Spine1's turned X axis made
            // perpendicular to it, and back is their cross product, flipped if needed to agree
            // with Spine1's turned Z.
            var up = axis / height;
            var lateral = ScalarVector3.Transform(Vector3.UnitX, w.GetValueOrDefault("Spine1", Quaternion.Identity));
            var right = ScalarVector3.Normalize(lateral - ScalarVector3.Dot(lateral, up) * up);
            var back = ScalarVector3.Cross(up, right);
            if (ScalarVector3.Dot(back, ScalarVector3.Transform(Vector3.UnitZ, w.GetValueOrDefault("Spine1", Quaternion.Identity))) < 0f)
                back = -back;
            var shoulder = pos["Upper_arm" + side];
            float worst = 0f;
            Vector3 worstP = default;
            Vector3 worstTarget = default;
            foreach (var (bone, next, radius) in points)
            {
                if (!pos.TryGetValue(bone, out var p)) continue;
                if (next != null)
                {
                    if (!pos.TryGetValue(next, out var pn)) continue;
                    p = (p + pn) * 0.5f;
                }
                var rel = p - root;
                float hgt = ScalarVector3.Dot(rel, up);
                // Only points from 4 cm below the hips to 6 cm above the head are tested.
                if (hgt < -4f || hgt > height + 6f) continue;
                var radial = rel - hgt * up;
                float x = ScalarVector3.Dot(radial, right);
                float z = ScalarVector3.Dot(radial, back);
                // The ellipse is grown by the point's radius and the margin. Front or back depth
                // is chosen by which side of the axis the point is on.
                float halfW = tc.At(tc.HalfWidthCm, hgt / height) + radius + tc.MarginCm;
                float depth = tc.At(z >= 0f ? tc.BackDepthCm : tc.FrontDepthCm, hgt / height) + radius + tc.MarginCm;
                // r is the point's normalized elliptic radius: below 1 is inside. A point on the
                // axis (r near 0) has no outward direction and is skipped.
                float r = MathF.Sqrt(x * x / (halfW * halfW) + z * z / (depth * depth));
                if (r >= 1f || r < 1e-4f) continue;
                // Scaling the radial offset by 1/r moves the point onto the surface at the same
                // height. Example: x = 5, z = 0, halfW = 10 gives r = 0.5, so the target is 10 cm
                // out and the depth is 5 cm.
                var target = root + hgt * up + radial / r;
                float d = ScalarVector3.Distance(target, p);
                if (d > worst)
                {
                    worst = d;
                    worstP = p;
                    worstTarget = target;
                    _lastWorstPoint = next == null ? bone : bone + "〜" + next;
                }
            }
            if (round == 0) before = worst;
            after = worst;
            // Stops when the deepest point is within 0.02 cm, or at once when only measuring.
            if (worst <= 0.02f || !apply) break;
            var from = worstP - shoulder;
            var to = worstTarget - shoulder;
            // A point within 3 cm of the shoulder gives an unreliable turning direction, so no
            // push is made.
            if (ScalarVector3.Length(from) < 3f) break;
            var rot = Quaternion.Normalize(RotationBetween(from, to));
            // Left-multiplying the world rotations of the shoulder and all its descendants turns
            // the whole arm about the shoulder point, because ForwardKinematics builds child
            // positions from these rotations.
            foreach (var n in arm)
                if (w.ContainsKey(n)) w[n] = Quaternion.Normalize(rot * w[n]);
            push = Quaternion.Normalize(rot * push);
        }
        // After is the depth found in the last round that ran, measured before that round's push.
        return (MathF.Max(before, 0f), push, after);
    }

    public static Quaternion RotationBetween(Vector3 a, Vector3 b)
    {
        a = ScalarVector3.Normalize(a);
        b = ScalarVector3.Normalize(b);
        float c = Math.Clamp(ScalarVector3.Dot(a, b), -1f, 1f);
        // Nearly parallel vectors give identity.
        if (c > 0.99999f) return Quaternion.Identity;
        if (c < -0.99999f)
        {
            // Nearly opposite vectors give a half turn about any axis at right angles to a. X is
            // used unless a lies close to X, then Y.
            var ortho = MathF.Abs(a.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            return Quaternion.CreateFromAxisAngle(ScalarVector3.Normalize(ScalarVector3.Cross(a, ortho)), MathF.PI);
        }
        return Quaternion.CreateFromAxisAngle(ScalarVector3.Normalize(ScalarVector3.Cross(a, b)), MathF.Acos(c));
    }

    /// <summary>
    /// Invariant culture with up to four decimals, so 1.5 becomes "1.5" and 0.123456 becomes
    /// "0.1235" whatever the device locale.
    /// </summary>
    static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>取り込み元の正面（足首 → つま先）を測り、我々の正面（−Z）へ向ける Y まわりの回転を返す。</summary>
    public static (Quaternion Turn, float LeftX, float RightX, string Note) MeasureFacing(
        IReadOnlyDictionary<string, (Quaternion Rotation, Vector3 Position)> rest,
        string ankle, string toe, string leftFoot, string rightFoot)
    {
        // The ankle-to-toe offset at rest, flattened onto the ground plane, is taken as the source
        // forward direction.
        var forward = rest[toe].Position - rest[ankle].Position;
        forward.Y = 0f;
        forward = ScalarVector3.Normalize(forward);
        // Yaw is 0 when the toe already points along −Z, and the turn is that yaw about Y.
        float yaw = MathF.Atan2(forward.X, -forward.Z);
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
        // Foot X after the turn, returned so the caller can tell which named foot lands on which
        // side.
        var left = ScalarVector3.Transform(rest[leftFoot].Position, turn);
        var right = ScalarVector3.Transform(rest[rightFoot].Position, turn);
        string note = $"取り込み元の正面 ({forward.X:F2}, {forward.Z:F2}) → Y まわり {yaw * 180f / MathF.PI:F1}° 回して我々の正面(−Z)へ。"
            + $"回したあとの足の X：左と呼ばれる足 {left.X:F2}／右 {right.X:F2}（rbfx では本人の左が +X。左が正なら名前どおり）";
        return (turn, left.X, right.X, note);
    }
}
