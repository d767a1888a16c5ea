/*
 * Measures how a playing motion deforms the body mesh across elbows and knees, and compares bone
 * rotations against retargeted or imported clip data. PrepareJointChecksAsync loads rig rest
 * directions, then PrepareJointChecks picks the mesh edges that cross each joint and stores their
 * rest lengths in _jointChecks. UpdateJointChecks runs once per frame with the playback time and
 * adds edge length ratios and bone angles into each JointEdgeCheck. ReportJointChecks logs the
 * totals and sets _jointChecks to null, so DumpJointDeltas must run before it, and preparation
 * must run again before the next clip is measured.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using Microsoft.Maui.Storage;
using System.Globalization;

namespace NorroRia.Pages;

public partial class MotionPage
{
    /// <summary>
    /// Finds the largest angle between each scene bone's current local rotation and the first key
    /// of the same-named track in the retargeted pose. Tracks with no scene bone are skipped, so if
    /// nothing matches it logs 0 with an empty bone name.
    /// </summary>
    private async Task CompareWithPoseAsync(string label, MotionLibrary.Info pose)
    {
        // A null path means no retargeted file is available, so nothing is logged.
        var path = await EnsureRetargetedAsync(pose);
        if (path == null) return;
        AniFile ani;
        using (var fs = File.OpenRead(path)) ani = AniFile.Read(fs);

        float worst = 0;
        string worstBone = "";
        foreach (var t in ani.Tracks)
        {
            if (!_scene.BoneNodes.TryGetValue(t.Name, out var node)) continue;
            RbfxBridge.NodeGetRotation(node, out var rot);
            // The bridge rotation is rebuilt as a System.Numerics quaternion in X, Y, Z, W order
            // so that AngleDeg can compare it with the key rotation.
            var diff = MotionRetargeter.AngleDeg(new System.Numerics.Quaternion(rot.X, rot.Y, rot.Z, rot.W), t.Keys[0].Rotation);
            if (diff > worst) { worst = diff; worstBone = t.Name; }
        }
        Log($"[MotionCheck] {label}: 骨のローカル回転と {pose.Name} の差 最大 {worst:F3}°（{worstBone}）");
    }

    /// <summary>
    /// If the rig fails to load, _rigBones keeps its previous value and preparation still runs.
    /// Without rest directions the rest vectors stay zero, and the bone-angle checks in
    /// UpdateJointChecks are skipped while the edge checks still run.
    /// </summary>
    private async Task PrepareJointChecksAsync()
    {
        // 辺の検査だけに使う「骨の長さと向き」は rig.json から持ってくる。
        try
        {
            (_rigBones, _) = await MotionLibrary.LoadRigAsync();
        }
        catch (Exception e)
        {
            Log("[JointCheck] rig.json を読めない: " + e.Message);
        }
        PrepareJointChecks();
    }

    // 骨の世界回転の、静止姿勢からの差分を求める。
    private bool TryWorldDelta(string bone, out System.Numerics.Quaternion w)
    {
        // Identity is assigned first so the out value is defined on every false return.
        w = System.Numerics.Quaternion.Identity;
        if (!_scene.BoneNodes.TryGetValue(bone, out var node) || !_scene.Rest.TryGetValue(bone, out var rest)) return false;
        if (RbfxBridge.NodeGetWorldRotation(node, out var q) != RbfxApiResult.Ok) return false;
        // System.Numerics applies the right operand first, so this undoes the rest rotation and
        // then applies the current one. Transforming a rest-pose world direction by w therefore
        // gives the direction that bone points in now.
        w = System.Numerics.Quaternion.Normalize(new System.Numerics.Quaternion(q.X, q.Y, q.Z, q.W)
            * System.Numerics.Quaternion.Inverse(System.Numerics.Quaternion.Normalize(rest.Global)));
        return true;
    }

    // 関節の両側で頂点が属する骨の重みを合わせ、上の骨と下の骨の両方にまたがる辺を拾う。片方だけに寄っている辺は関節をまたがない。
    // 同じ辺は 1 回だけ数える。
    private void PrepareJointChecks()
    {
        // Cleared first so that a failed preparation leaves UpdateJointChecks and
        // ReportJointChecks with nothing to do.
        _jointChecks = null;
        _scene.EnsureBodyPose();
        var sk = _scene.BodySkin;
        var pose = _scene.BodyPoseWorld();
        if (sk is null || pose is null)
        {
            Log("[JointCheck] 体のスキニングが無いので関節の辺の検査はしない");
            return;
        }

        // ねじれ骨（名前に _twist を含む骨）の重みは元の骨に集めて数える。
        var boneIndex = new Dictionary<string, int>();
        // Maps a twist bone to its base bone on the same side. For example, "Upper_arm_twist_L"
        // has side "_L" and base "Upper_arm_L". If that base bone is absent, the bone keeps its
        // own index. boneIndex is filled before any call to this, because the local function reads
        // the dictionary as it is at call time.
        int group(int bi)
        {
            var n = sk.Bones[bi].Name;
            int idx = n.IndexOf("_twist", StringComparison.Ordinal);
            if (idx > 0)
            {
                var side = n.Substring(n.LastIndexOf('_'));
                var baseName = n.Substring(0, idx) + side;
                if (boneIndex.TryGetValue(baseName, out var bi2)) return bi2;
            }
            return bi;
        }
        // With duplicate bone names, the later index wins.
        for (int i = 0; i < sk.Bones.Length; i++) boneIndex[sk.Bones[i].Name] = i;
        int v = sk.VertexCount;
        // dominant holds, for each vertex, the grouped bone with the largest summed weight, or -1
        // when no weight is positive. For example, Upper_arm_L 0.4, its twist bone 0.35 and
        // Lower_arm_L 0.25 sum to Upper_arm 0.75, so the upper arm wins.
        var dominant = new int[v];
        for (int i = 0; i < v; i++)
        {
            var w = new Dictionary<int, float>();
            // Each vertex has four influence slots, stored at i*4 to i*4+3.
            for (int k = 0; k < 4; k++)
            {
                float wt = sk.BoneWeights[i * 4 + k];
                if (wt <= 0) continue;
                int b = group(sk.BoneIndices[i * 4 + k]);
                w[b] = w.GetValueOrDefault(b) + wt;
            }
            dominant[i] = w.Count == 0 ? -1 : w.MaxBy(kv => kv.Value).Key;
        }

        var checks = new List<JointEdgeCheck>();
        // 本人の左右はリグの骨では反対側に当たる。
        var pairs = new[]
        {
            ("Upper_arm_L", "Lower_arm_L", "本人の左肘", "Upper_arm_R", "Lower_arm_R", "Index_bone1_R"),
            ("Upper_arm_R", "Lower_arm_R", "本人の右肘", "Upper_arm_L", "Lower_arm_L", "Index_bone1_L"),
            ("Thigh_L", "Shin_L", "本人の左膝", "Thigh_R", "Shin_R", "Foot1_R"),
            ("Thigh_R", "Shin_R", "本人の右膝", "Thigh_L", "Shin_L", "Foot1_L")
        };
        // Each tuple gives the mesh-side upper and lower bones used for edge selection, then the
        // opposite-side rig bones used for all scene and rest lookups, plus the child bone that
        // serves as the end point for the position-based bend.
        foreach (var (upper, lower, label, rUpper, rLower, child) in pairs)
        {
            // A joint whose mesh bones are missing is dropped silently and does not appear in the
            // summary log.
            if (!boneIndex.TryGetValue(upper, out var bu) || !boneIndex.TryGetValue(lower, out var bl)) continue;
            var c = new JointEdgeCheck { Label = label, UpperBone = rUpper, LowerBone = rLower, ChildBone = child };
            // 静止姿勢の骨の向きは rig.json から取る。
            var upperDir = _rigBones?.FirstOrDefault(b => b.Name == rUpper)?.RestDir ?? default;
            var lowerDir = _rigBones?.FirstOrDefault(b => b.Name == rLower)?.RestDir ?? default;
            // If the rig has no rest direction for a bone, the value stays at the zero default,
            // which later turns off the bone-angle checks for this joint.
            c.UpperRestDir = upperDir; c.LowerRestDir = lowerDir;

            // The loop walks the index buffer as a triangle list with edges (0,1), (1,2) and
            // (2,0), ignoring any incomplete trailing triangle. Keys put the smaller index in the
            // high 32 bits, so edge 7–3 and edge 3–7 both become 3<<32|7.
            var seen = new HashSet<long>();
            for (int t = 0; t + 2 < sk.Indices.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = (int)sk.Indices[t + e], b = (int)sk.Indices[t + (e + 1) % 3];
                    if (!((dominant[a] == bu && dominant[b] == bl) || (dominant[a] == bl && dominant[b] == bu))) continue;
                    long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                    if (!seen.Add(key)) continue;
                    float len0 = System.Numerics.Vector3.Distance(pose[a], pose[b]);
                    // Near-zero rest lengths are dropped so the per-frame ratio never divides by
                    // almost nothing.
                    if (len0 > 0.001f) c.Edges.Add((a, b, len0));
                }
            if (c.Edges.Count > 0) checks.Add(c);
        }
        _jointChecks = checks;
        Log($"[JointCheck] 関節をまたぐ辺：{string.Join("・", checks.Select(c => $"{c.Label} {c.Edges.Count} 本"))}（しきい値 伸び {JointStretchNg} 倍・縮み {JointSqueezeNg} 倍）");
    }

    // 毎フレーム、体の頂点の世界位置を読んで辺の長さを静止時の長さと見比べる。いちばん伸びた辺と、いちばん詰まった辺と、そのときの曲げの角を残す。
    private void UpdateJointChecks(double t)
    {
        // Does nothing until PrepareJointChecks has succeeded, and again after ReportJointChecks
        // has cleared the list.
        var w = _scene.BodyPoseWorld();
        if (w is null || _jointChecks is null) return;
        foreach (var c in _jointChecks)
        {
            // The ratio is current length over rest length. A 2-unit edge that is now 3 gives 1.5.
            // The value 9 is a starting sentinel for the minimum, matching MinRatio's initial
            // value.
            float mx = 0, mn = 9;
            int mxA = -1, mxB = -1;
            foreach (var (a, b, len0) in c.Edges)
            {
                float r = System.Numerics.Vector3.Distance(w[a], w[b]) / len0;
                if (r > mx) { mx = r; mxA = a; mxB = b; }
                if (r < mn) mn = r;
            }

            // 切り分け用（ATOI_JOINT_DUMP_T=秒,秒,...）。指定した時刻に「いちばん伸びた辺の位置」と「そのとき肘がどこにいたか」を残す。
            if (_jointDumpTimes.Any(dt => Math.Abs(dt - t) < 0.02) && mxA >= 0)
            {
                // Any frame within 0.02 s of a requested time logs, so a single requested time can
                // log on more than one frame.
                if (TryWorld(c.LowerBone, out var el))
                    Log($"[JointDump 辺] t={t:0.00} {c.Label}：いちばん伸びた辺 {mx:F2} 倍 頂点 {mxA}-{mxB} 位置 ({w[mxA].X:F1},{w[mxA].Y:F1},{w[mxA].Z:F1})-({w[mxB].X:F1},{w[mxB].Y:F1},{w[mxB].Z:F1}) 肘 ({el.X:F1},{el.Y:F1},{el.Z:F1})" +
                        $" 静止の長さ {c.Edges.First(e => e.A == mxA && e.B == mxB).Len0:F2}cm いま {System.Numerics.Vector3.Distance(w[mxA], w[mxB]):F2}cm");
            }

            // The bend is the angle between the upper-to-lower and lower-to-child segments. It is
            // 0 for a straight limb and 90 for a right angle, and it stays 0 if any of the three
            // bones cannot be located.
            float bend = 0;
            if (TryWorld(c.UpperBone, out var shU) && TryWorld(c.LowerBone, out var shL) && TryWorld(c.ChildBone, out var shC))
            {
                var u1 = System.Numerics.Vector3.Normalize(shL - shU);
                var u2 = System.Numerics.Vector3.Normalize(shC - shL);
                bend = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(u1, u2), -1, 1)) * 180f / MathF.PI;
            }

            // 骨の角。静止時の骨の向きを、骨の世界回転の差分で回して比べる。
            float twist = 0;
            // Needs both rig rest directions and both world deltas. Otherwise this frame adds
            // nothing to the angle fields.
            if (c.UpperRestDir != default && c.LowerRestDir != default && TryWorldDelta(c.UpperBone, out var du) && TryWorldDelta(c.LowerBone, out var dl))
            {
                // Recorded on every frame that passes the check above, for DumpJointDeltas to
                // match against requested times.
                c.Deltas.Add((t, du, dl));
                // 曲げの回転軸は、下の骨の静止の向きから上の骨の静止の向きの成分を除いたもの。
                var uaRest = System.Numerics.Vector3.Normalize(c.UpperRestDir);
                var faRest = System.Numerics.Vector3.Normalize(c.LowerRestDir);
                // For example, an upper rest direction (1,0,0) and a lower rest direction
                // (0.98,-0.2,0) give (0,-0.2,0). A limb that is straight at rest gives almost
                // zero, and the angle checks are then skipped.
                var axis = faRest - System.Numerics.Vector3.Dot(faRest, uaRest) * uaRest;
                if (axis.Length() > 0.0001f)
                {
                    axis = System.Numerics.Vector3.Normalize(axis);
                    var uaNow = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Transform(uaRest, du));
                    var faNow = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Transform(faRest, dl));
                    // This bend comes from the rotated rest directions, not from vertex positions,
                    // so it can differ from bend.
                    float bend2 = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(uaNow, faNow), -1, 1)) * 180f / MathF.PI;
                    c.BendMax = MathF.Max(c.BendMax, bend2);

                    // 曲がっているときだけ見る。
                    if (bend2 >= 10f)
                    {
                        // Bent counts only the frames with a bend of 10° or more. It is the
                        // denominator for DevOver and TwistOver in the report.
                        c.Bent++;

                        // ずれは、曲がる向きが上の骨で回した曲げの向きから外れた量。
                        var shafts = System.Numerics.Vector3.Normalize(faNow - System.Numerics.Vector3.Dot(faNow, uaNow) * uaNow);
                        // The rest bend direction, carried by the upper bone's rotation, is made
                        // perpendicular to the current upper bone. dev is then 0 when the limb
                        // bends the expected way and 180 when it bends the opposite way.
                        var devAxis = System.Numerics.Vector3.Transform(axis, du);
                        devAxis = System.Numerics.Vector3.Normalize(devAxis - System.Numerics.Vector3.Dot(devAxis, uaNow) * uaNow);
                        float dev = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(shafts, devAxis), -1, 1)) * 180f / MathF.PI;

                        // 関節をまたぐねじれ。上下それぞれで回した軸を下の骨に垂直な平面に射影して比べる。
                        var cv = System.Numerics.Vector3.Transform(axis, dl);
                        // Both axes are flattened onto the plane perpendicular to the current
                        // lower bone, so only spin around that bone is compared.
                        cv = cv - System.Numerics.Vector3.Dot(cv, faNow) * faNow;
                        var cv2 = devAxis - System.Numerics.Vector3.Dot(devAxis, faNow) * faNow;
                        float crossTwist = 0;
                        if (cv.Length() > 0.0001f && cv2.Length() > 0.0001f)
                        {
                            var a1 = System.Numerics.Vector3.Normalize(cv2);
                            var a2 = System.Numerics.Vector3.Normalize(cv);
                            // Atan2 of the cross product projected on the bone and the dot product
                            // gives a signed angle, and its absolute value falls in 0 to 180. For
                            // example, a1=(1,0,0), a2=(0,1,0) and faNow=(0,0,1) give atan2(1,0),
                            // which is 90°.
                            crossTwist = MathF.Abs(MathF.Atan2(System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(a1, a2), faNow), System.Numerics.Vector3.Dot(a1, a2))) * 180f / MathF.PI;
                        }

                        // 切り分け用（ATOI_JOINT_DUMP_T）。骨の角の数字と骨の世界回転を残す。
                        if (_jointDumpTimes.Any(dt => Math.Abs(dt - t) < 0.02))
                        {
                            Log($"[JointDump アプリ側] t={t:0.00} {c.Label}：曲げ {bend2:F1}° ずれ {dev:F1}° ねじれ {crossTwist:F1}° u=({uaNow.X:F3},{uaNow.Y:F3},{uaNow.Z:F3}) l=({faNow.X:F3},{faNow.Y:F3},{faNow.Z:F3}) hU=({devAxis.X:F3},{devAxis.Y:F3},{devAxis.Z:F3}) wu=({du.X:F3},{du.Y:F3},{du.Z:F3},{du.W:F3}) wl=({dl.X:F3},{dl.Y:F3},{dl.Z:F3},{dl.W:F3})");
                        }

                        // Keeps the worst values and their times. The counters below count frames
                        // above 60°.
                        if (dev > c.DevMax) { c.DevMax = dev; c.DevAt = t; }
                        if (crossTwist > c.TwistMax) { c.TwistMax = crossTwist; c.TwistAt = t; }
                        if (dev > 60) c.DevOver++;
                        if (crossTwist > 60) c.TwistOver++;
                    }
                }
            }

            // Frames counts every call, including frames where the angle checks were skipped.
            c.Frames++;
            // Per-frame maxima are kept so that the report can take a percentile.
            c.FrameMax.Add(mx);
            if (mx > c.MaxRatio) { c.MaxRatio = mx; c.MaxAt = t; }
            // UnderBend stores the position-based bend at the most squeezed frame.
            if (mn < c.MinRatio) { c.MinRatio = mn; c.MinAt = t; c.UnderBend = bend; }
            if (mx > JointStretchNg) { c.Over++; c.OverList.Add((t, mx, bend)); }
            // A squeeze is counted only when the bend is under 60°, so frames bent 60° or more
            // never add to Under.
            if (mn < JointSqueezeNg && bend < 60) c.Under++;
        }
    }

    // 切り分け用（ATOI_JOINT_DUMP_T=秒,...）。その時刻に近いフレームで、アプリが骨に渡した回転と .ani の回転から作る回転を比べる。
    private void DumpJointDeltas(string clipName)
    {
        // Runs only after preparation and with rig data, and only while ATOI_JOINT_DUMP_T is set.
        // It must be called before ReportJointChecks, because that method clears the Deltas it
        // reads.
        if (_jointChecks is null || _rigBones is null) return;
        var env = Environment.GetEnvironmentVariable("ATOI_JOINT_DUMP_T");
        if (string.IsNullOrEmpty(env)) return;
        if (!_importedAni.TryGetValue(clipName, out var path) || !File.Exists(path)) { Log("[JointDump] 取り込んだ .ani が無い"); return; }
        AniFile ani;
        using (var fs = File.OpenRead(path)) ani = AniFile.Read(fs);
        var tracks = ani.Tracks.ToDictionary(t => t.Name);
        var parents = _rigBones.ToDictionary(b => b.Name, b => b.Parent);
        // 骨ごとの静止時の骨の向き。
        var rest = _rigBones.ToDictionary(b => b.Name, b => b.RestDir ?? System.Numerics.Vector3.Zero);

        // .ani のキーから骨の世界回転を組み立てる（親へたどって掛ける）。
        System.Numerics.Quaternion worldAt(string bone, float time)
        {
            // Walks from the bone up through its rig parents and multiplies each parent key on the
            // left, giving parent·…·child. Each bone uses its nearest key in time without
            // interpolation, and bones with no track or no keys contribute nothing.
            var q = System.Numerics.Quaternion.Identity;
            for (var cur = bone; cur != null; cur = parents.GetValueOrDefault(cur))
            {
                if (!tracks.TryGetValue(cur, out var tr) || tr.Keys.Count == 0) continue;
                var key = tr.Keys.MinBy(k => MathF.Abs(k.Time - time));
                q = System.Numerics.Quaternion.Normalize(key.Rotation * q);
            }
            return q;
        }

        var inv = CultureInfo.InvariantCulture;
        foreach (var s in env.Split(','))
        {
            // Entries that do not parse are skipped. The invariant culture means decimals use a
            // dot, as in 1.5.
            if (!float.TryParse(s, NumberStyles.Float, inv, out var target)) continue;
            foreach (var c in _jointChecks)
            {
                if (c.Deltas.Count == 0) continue;
                // Uses the recorded frame closest to the requested time. Its actual time is shown
                // in the log.
                var near = c.Deltas.MinBy(d => Math.Abs(d.T - target));
                var mine = near.Q1;                                      // アプリが骨に渡した回転の差分（静止姿勢から）
                var theirs = worldAt(c.UpperBone, target);
                var mineLower = near.Q2;
                var theirsLower = worldAt(c.LowerBone, target);
                // The rotation difference includes spin around the bone, while the direction
                // difference does not. For example, a pure 30° twist about the bone gives a
                // rotation difference of 30° and a direction difference of 0°.
                float da = MotionRetargeter.AngleDeg(mine, theirs), db = MotionRetargeter.AngleDeg(mineLower, theirsLower);
                // 回したあとの骨の向き。回転の差だけでなく、骨の向きとしての差も見る。
                var upperMine = System.Numerics.Vector3.Transform(rest[c.UpperBone], mine);
                var upperTheirs = System.Numerics.Vector3.Transform(rest[c.UpperBone], theirs);
                var lowerMine = System.Numerics.Vector3.Transform(rest[c.LowerBone], mineLower);
                var lowerTheirs = System.Numerics.Vector3.Transform(rest[c.LowerBone], theirsLower);
                float upperDirDiff = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(System.Numerics.Vector3.Normalize(upperMine), System.Numerics.Vector3.Normalize(upperTheirs)), -1, 1)) * 180f / MathF.PI;
                float lowerDirDiff = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(System.Numerics.Vector3.Normalize(lowerMine), System.Numerics.Vector3.Normalize(lowerTheirs)), -1, 1)) * 180f / MathF.PI;
                Log($"[JointDump] t={target:0.00}（記録 {near.T:0.00}）{c.Label}：上腕 回転の差 {da:F1}°（向きの差 {upperDirDiff:F1}°）・前腕 回転の差 {db:F1}°（向きの差 {lowerDirDiff:F1}°）／アプリ 上腕 ({mine.X:F3},{mine.Y:F3},{mine.Z:F3},{mine.W:F3}) .ani ({theirs.X:F3},{theirs.Y:F3},{theirs.Z:F3},{theirs.W:F3})");
            }
        }
    }

    /// <summary>
    /// NG depends only on stretch frames. Squeeze and angle results are logged but do not change
    /// this verdict.
    /// </summary>
    private void ReportJointChecks(string clipName)
    {
        if (_jointChecks is null) return;
        foreach (var c in _jointChecks)
        {
            bool bad = c.Over > 0;
            var xs = c.FrameMax.OrderBy(x => x).ToList();
            // The percentile index is truncated. For example, 101 frames give index (100*0.95)=95
            // in ascending order.
            float p95 = xs.Count > 0 ? xs[(int)((xs.Count - 1) * 0.95)] : 0;
            Log($"[JointCheck] {clipName} {c.Label}：{(bad ? "**NG**" : "OK")} 辺の伸び 最大 {c.MaxRatio:F2} 倍（t={c.MaxAt:F2}）・95% 点 {p95:F2}・{JointStretchNg} 倍超 {c.Over}／{c.Frames} フレーム、" +
                      $"縮み 最小 {c.MinRatio:F2} 倍（t={c.MinAt:F2}、曲げ {c.UnderBend:F0}°）・曲げ 60° 未満で {JointSqueezeNg} 倍未満 {c.Under}");
            // 切り分け用。しきい値を超えたフレームの曲げの角を残す。
            if (c.OverList.Count > 0)
            {
                // Counts over-threshold frames where the position-based bend was still under 90°.
                int early = c.OverList.Count(o => o.Bend < 90);
                Log($"[JointCheck] {clipName} {c.Label} 伸び {JointStretchNg} 倍超のフレーム {c.OverList.Count}：曲げ {c.OverList.Min(o => o.Bend):F0}〜{c.OverList.Max(o => o.Bend):F0}°、曲げ 90° 未満 {early}／最大 5 つ：{string.Join("、", c.OverList.OrderByDescending(o => o.Ratio).Take(5).Select(o => $"t={o.T:F2} {o.Ratio:F2}倍 曲げ{o.Bend:F0}°"))}");
            }
            // Logged only when at least one frame was bent 10° or more, because all of these
            // fields stay at zero otherwise.
            if (c.Bent > 0)
                Log($"[JointCheck] {clipName} {c.Label} 骨の角（アプリの回転から）：{(c.DevOver > 0 || c.TwistOver > 0 ? "**NG**" : "OK")} 曲げ 最大 {c.BendMax:F0}°、曲がる向きのずれ 最大 {c.DevMax:F0}°（t={c.DevAt:F2}）・60° 超 {c.DevOver}／{c.Bent}、関節をまたぐねじれ 最大 {c.TwistMax:F0}°（t={c.TwistAt:F2}）・60° 超 {c.TwistOver}／{c.Bent}");
        }
        // Cleared so that later UpdateJointChecks calls do nothing until PrepareJointChecks runs
        // again.
        _jointChecks = null;
    }

    /// <summary>
    /// Holds one joint's selected edges and its running totals for one clip. Being a class, it is
    /// updated in place through the foreach loops in UpdateJointChecks.
    /// </summary>
    private class JointEdgeCheck
    {
        public string Label, UpperBone, LowerBone, ChildBone;
        /// <summary>
        /// A zero vector means the rig gave no rest direction, which turns off the angle checks.
        /// </summary>
        public System.Numerics.Vector3 UpperRestDir, LowerRestDir;
        /// <summary>
        /// Pairs of vertex indices as they were found in the triangles, each with its rest length
        /// in the body pose.
        /// </summary>
        public List<(int A, int B, float Len0)> Edges = new();
        public List<(double T, System.Numerics.Quaternion Q1, System.Numerics.Quaternion Q2)> Deltas = new(); // 切り分け用の記録
        public int Frames;
        public List<float> FrameMax = new();
        /// <summary>
        /// MinRatio starts at 9 so that the first frame's minimum always replaces it.
        /// </summary>
        public float MaxRatio, MinRatio = 9, UnderBend;
        public double MaxAt, MinAt;
        public int Over, Under;
        public float BendMax, DevMax, TwistMax;
        public double DevAt, TwistAt;
        public int Bent, DevOver, TwistOver; // 骨の角で見たずれ・ねじれ。曲がっているフレームだけ
        public List<(double T, float Ratio, float Bend)> OverList = new();
    }
}
