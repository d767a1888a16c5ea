/*
 * Replays the timeline at 30 samples per second, posing the skeleton at each step to record the
 * two foot bones and a chain of bones, and every third sample it evaluates the skinned mesh to
 * count body vertices in tabletop bands and in oriented furniture boxes. Counts, deepest overlaps
 * and door-leaf hits gather in dictionaries keyed by shape and segment kind. After the replay it
 * writes two CSV tables and logs foot sliding per contact run, walk arrival error, path clearance,
 * door contacts, overlap depths and the lowest corners of fallen props. It returns early without a
 * body skin and pose, and it leaves the animator and scene posed at the last sampled time.
 */
namespace NorroRia.Pages;

using NorroRia.Motion;
using static NorroRia.Motion.Blocking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;

using RbfxMauiHost.Native;
using NorroRia.Pattern;
using NorroRia.Rbfx;

partial class DemoPage
{
    // -----------------------------------------------------------------
    // 体と物の形を、形ごとに分けて数える。
    private void MeasureBlocking(Timeline tl)
    {
        var inv = CultureInfo.InvariantCulture;
        string Describe(double t) => t.ToString("0.00", inv) + " 秒";
        if (_scene.BodySkin is not { } skin || _scene.BodyPose is not { } pose) return;
        const double dt = 1.0 / 30.0;
        // The added one makes t = 0 a sample as well as every whole step up to the clip length.
        int n = (int)Math.Floor(_player.LengthSeconds / dt) + 1;
        // 足は骨ごとに記録する。
        string[] feetNames = { "Foot1_L", "Foot1_R" };
        // Indexed as [foot][sample]; when a bone lookup or position query fails the entry stays at
        // zero, and those zeros count toward the ground height and the slide figures below.
        var feet = new Vector3[2][];
        for (int f = 0; f < 2; f++) feet[f] = new Vector3[n];
        // 骨の経路は表にして読む。
        string[] chainNames = { "Toe_Roll_L", "Toe_Roll_R", "Root", "Spine1", "Spine",
            "Head", "Upper_arm_L", "Upper_arm_R", "Lower_arm_L", "Lower_arm_R" };
        // Each bone gets seven columns: its world position divided by Cm, then its rotation
        // quaternion x, y, z, w.
        var chainCsv = new System.Text.StringBuilder(
            "t," + string.Join(",", chainNames.Select(c => c + "_x," + c + "_y," + c
            + "_z," + c + "_qx," + c + "_qy," + c + "_qz," + c + "_qw")) + "\n");
        // Holds the segment kind at each sample, or an empty string where no segment covers t; it
        // splits contact runs and keys the depth table.
        string[] kindAt = new string[n];
        SitParts(skin);
        var stackWorst = new Dictionary<string, (int Count, double T)>(StringComparer.Ordinal);
        var stackShapes = _blockingShapes.Where(s => s.Boxes.Count > 0).ToList();
        // Keyed by sample index: the summed world position of vertices inside "/leaf" boxes, their
        // count, and their lowest and highest Y.
        var leaves = new Dictionary<int, (Vector3 Sum, int N, float Lo, float Hi)>();
        // Stores the deepest penetration and its time under the key "box｜segment kind".
        var depth = new Dictionary<string, (float D, double T)>(StringComparer.Ordinal);
        bool[] fingers = new bool[skin.VertexCount];
        // A vertex counts as a finger when the heaviest of its four bone weights belongs to a
        // finger bone; on a tie the earlier slot wins.
        for (int i = 0; i < skin.VertexCount; i++)
        {
            int bb = 0;
            for (int k = 1; k < 4; k++)
                if (skin.BoneWeights[i * 4 + k] > skin.BoneWeights[i * 4 + bb]) bb = k;
            string bn = skin.Bones[skin.BoneIndices[i * 4 + bb]].Name;
            fingers[i] = bn.StartsWith("Index") || bn.StartsWith("Middle")
                || bn.StartsWith("Ring") || bn.StartsWith("Little") || bn.StartsWith("Thumb");
        }
        for (int i = 0; i < n; i++)
        {
            double t = i * dt;
            // The pose must be applied in this order before bone nodes are read, or the positions
            // belong to the previous sample.
            _animator.Apply(_player.Evaluate(t));
            ApplyScenePlace(_scene, _player, t);
            _scene.ApplyBodyPoseNow();
            kindAt[i] = tl.SegAt(t)?.Kind ?? "";
            for (int f = 0; f < 2; f++)
                if (_scene.BoneNodes.TryGetValue(feetNames[f], out var fh)
                    && RbfxBridge.NodeGetWorldPosition(fh, out var fp) == 0)
                    feet[f][i] = new Vector3(fp.X, fp.Y, fp.Z) / Cm;
            chainCsv.Append(string.Create(inv, $"{t:0.000}"));
            foreach (string bn in chainNames)
                if (_scene.BoneNodes.TryGetValue(bn, out var bh)
                    && RbfxBridge.NodeGetWorldPosition(bh, out var bp) == 0
                    && RbfxBridge.NodeGetWorldRotation(bh, out var bq) == 0)
                    chainCsv.Append(string.Create(inv, $",{bp.X / Cm:0.00000},{bp.Y / Cm:0.00000},{bp.Z / Cm:0.00000},"
                        + $"{bq.X:0.000000},{bq.Y:0.000000},{bq.Z:0.000000},{bq.W:0.000000}"));
                else chainCsv.Append(",,,,,,,");
            chainCsv.Append('\n');
            // Bone tables run at every sample, but the costly mesh tests run only every third one,
            // which is every 0.1 s.
            if (i % 3 != 0) continue;
            var verts = pose.Evaluate();
            var placeNow = BlockingPlace(t);
            float liftNow = _blkSoleRest - (float)BlockingLift(t);
            var late = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only every second vertex is tested, half the mesh, as the log lines state.
            for (int v = 0; v < verts.Length; v += 2)
            {
                var pc = BodyToWorld(verts[v], placeNow, liftNow);
                // A tabletop hit needs the vertex's XZ inside the footprint and its height within
                // 0.02 m below TopM.
                foreach (var s in stackShapes)
                    if (pc.Y < s.TopM && pc.Y > s.TopM - 0.02f
                        && Inside(new Vector2(pc.X, pc.Z), s.Footprint))
                        late[s.Key + "（天板）"] = late.GetValueOrDefault(s.Key + "（天板）", 0) + 1;
                if (_blkBoxes == null) continue;
                // Box tracks use 60 frames per second after PoseLeadInFrames; for example t = 0.5
                // reads frame PoseLeadInFrames + 30, and frames past a track's end are skipped.
                int frame = PoseLeadInFrames + (int)Math.Round(t * 60.0);
                Vector3 bodyCm = SitPlan.WorldToBodyCm(pc, placeNow, liftNow);
                foreach (var (key, bMin, side, hs) in _blkBoxes)
                {
                    if (frame >= bMin.Length) continue;
                    // The offset from bMin[frame], projected on the three side axes, must be
                    // strictly under hs on each axis for the vertex to be inside the oriented box.
                    Vector3 pw = bodyCm - bMin[frame];
                    if (Math.Abs(Vector3.Dot(pw, side[frame][0])) >= hs.X) continue;
                    if (Math.Abs(Vector3.Dot(pw, side[frame][1])) >= hs.Y) continue;
                    if (Math.Abs(Vector3.Dot(pw, side[frame][2])) >= hs.Z) continue;
                    late[key] = late.GetValueOrDefault(key, 0) + 1;
                    // 重なっている箱に入っている深さ
                    float belly = Math.Min(hs.X - Math.Abs(Vector3.Dot(pw, side[frame][0])),
                        Math.Min(hs.Y - Math.Abs(Vector3.Dot(pw, side[frame][1])),
                        hs.Z - Math.Abs(Vector3.Dot(pw, side[frame][2]))));
                    // 受け皿：区間と鍵ごとに最も深い値と時刻を持っていく
                    string onSeg = key + "｜" + kindAt[i];
                    // A new key reads as depth 0, and belly is always positive here because each
                    // inside test was strict.
                    if (belly > depth.GetValueOrDefault(onSeg).D)
                        depth[onSeg] = (belly, t);
                    // 手を除いた量
                    if (v < fingers.Length && !fingers[v])
                    {
                        string nf = onSeg + "（手を除く）";
                        if (belly > depth.GetValueOrDefault(nf).D)
                            depth[nf] = (belly, t);
                    }
                    // Lo takes the first vertex's Y when N is 0, since the default Lo of 0 would
                    // otherwise stay the minimum.
                    if (key.EndsWith("/leaf", StringComparison.Ordinal))
                        leaves[i] = (leaves.GetValueOrDefault(i).Sum + pc, leaves.GetValueOrDefault(i).N + 1,
                            pc.Y < leaves.GetValueOrDefault(i).Lo || leaves.GetValueOrDefault(i).N == 0 ? pc.Y : leaves.GetValueOrDefault(i).Lo,
                            Math.Max(leaves.GetValueOrDefault(i).Hi, pc.Y));
                }
            }
            // Each key keeps the sample with the most inside vertices; ties keep the earliest.
            foreach (var (key, c) in late)
                if (c > stackWorst.GetValueOrDefault(key).Count)
                    stackWorst[key] = (c, t);
        }
        // 各列の足の表
        try
        {
            var csv = new StringBuilder("t,kind,place_x,place_z,yaw,lift,l_x,l_y,l_z,r_x,r_y,r_z\n");
            for (int fr = 0; fr < n; fr++)
            {
                var place = BlockingPlace(fr * dt);
                csv.Append(string.Create(inv, $"{fr * dt:0.000},{kindAt[fr]},{place.XM:0.0000},{place.ZM:0.0000},{place.YawDeg:0.00},{BlockingLift(fr * dt):0.00}"));
                csv.Append(string.Create(inv, $",{feet[0][fr].X:0.0000},{feet[0][fr].Y:0.0000},{feet[0][fr].Z:0.0000}"));
                csv.Append(string.Create(inv, $",{feet[1][fr].X:0.0000},{feet[1][fr].Y:0.0000},{feet[1][fr].Z:0.0000}\n"));
            }
            // A failed write is only logged, and the checks below still run.
            File.WriteAllText(Path.Combine(ShotRoot, "atoi_blocking_feet.csv"), csv.ToString());
            File.WriteAllText(Path.Combine(ShotRoot, "atoi_blocking_bones.csv"), chainCsv.ToString());
        }
        catch (Exception e) { Log("[Blocking] 足の表を書けない：" + e.Message); }
        // 歩く列の滑りは接地区間ごとに見る（区間の種類が変わる所でも区切る）
        var lines = new List<string>();
        for (int f = 0; f < 2; f++)
        {
            // Ground is the lowest foot Y over the whole clip; a sample is in contact within 0.01
            // of it, reported as 1 cm.
            float minY = feet[f].Min(v => v.Y);
            var sums = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            int start = -1;
            // Running to i == n closes a run that is still open at the last sample.
            for (int i = 0; i <= n; i++)
            {
                bool on = i < n && feet[f][i].Y < minY + 0.01f;
                if (on && start < 0) start = i;
                // A run ends when the foot lifts, at the end, or where the segment kind changes;
                // the reset below reopens it at i if the foot is still down.
                if (!on || i == n || (start >= 0 && kindAt[i] != kindAt[start]))
                {
                    if (start >= 0)
                    {
                        int end = i - 1;
                        double dev = 0;
                        // Slide is the farthest horizontal distance from the run's first sample; x
                        // positions 0, 0.01, 0.04 give 4 cm.
                        for (int k = start; k <= end; k++)
                            dev = Math.Max(dev, Vector2.Distance(
                                new Vector2(feet[f][k].X, feet[f][k].Z),
                                new Vector2(feet[f][start].X, feet[f][start].Z)));
                        // Runs of a single sample are dropped.
                        if (end > start) // 接地のある区間
                        {
                            string seg = kindAt[start];
                            if (!sums.TryGetValue(seg, out var dv)) sums[seg] = dv = new List<double>();
                            dv.Add(dev);
                        }
                        start = on && i < n ? i : -1;
                    }
                }
            }
            foreach (var (seg, dv) in sums)
                lines.Add(string.Create(inv, $"{(f == 0 ? "左" : "右")}足・{seg}：接地 {dv.Count} 回・滑り 最大 {dv.Max() * 100:0.0}cm・平均 {dv.Average() * 100:0.0}cm・3cm 超え {dv.Count(d => d > 0.03)} 回"));
        }
        Log("[Blocking] 足の滑り（足首の骨、1/30 秒ごと、接地は足首が最低＋1cm 以内）：\n  " + string.Join("\n  ", lines));
        // 立ち位置と道の終わりの差
        foreach (var w in tl.Segs.OfType<Walk>())
        {
            // Arrival is checked 0.35 s after the walk ends, clamped to the last sample.
            int idx = Math.Min(n - 1, (int)Math.Round((w.End + 0.35) / dt));
            var mid = (new Vector2(feet[0][idx].X, feet[0][idx].Z)
                + new Vector2(feet[1][idx].X, feet[1][idx].Z)) / 2;
            var (pos, yaw) = tl.At(w.End + 0.35);
            // The timeline's standing point is compared with both the path end and the midpoint of
            // the two feet.
            Log(string.Create(inv, $"[Blocking] 着いた {w.End:0.00} 秒（{w.SpeedName}・{w.Length:0.00}m）：立ち位置 ({pos.X:0.000},{pos.Y:0.000})・道の終わりとの差 {Vector2.Distance(pos, w.Path[^1]) * Cm:0.0}cm・両足の中点との差 {Vector2.Distance(mid, pos) * Cm:0.0}cm・向き {yaw:0.0}°"));
        }
        // 道と物の形の縁までの最短距離。構造物に埋まると負。
        foreach (var w2 in tl.Segs.OfType<Walk>())
        {
            double worst = double.MaxValue;
            string worstk = "";
            // The path is sampled every 0.02 of its length; with no shapes, worst stays at
            // MaxValue and the key stays empty.
            for (double s = 0; s <= w2.Length; s += 0.02)
            {
                var p = PathPoint(w2.Path, s);
                foreach (var sh in _blockingShapes)
                {
                    // 負に深いほど重なっている
                    float d = -InsideDepth(p, sh.Footprint);
                    if (d < worst) { worst = d; worstk = sh.Key; }
                }
            }
            Log(string.Create(inv, $"[Blocking] 道 {w2.Start:0.00}〜{w2.End:0.00} 秒：物の形の縁までの最短 {worst * 100:+0.0;-0.0}cm（{worstk}、−は中を通る）"));
        }
        // 扉の板の箱に入った体の頂点が多い時刻と、その位置と高さ
        foreach (var (frameIndex, (sum, cnt, lo, hi)) in leaves.OrderByDescending(kv => kv.Value.N).Take(3))
        {
            // cnt is at least 1, because an entry is only created when a vertex is added.
            Vector3 c = sum / cnt;
            double t = frameIndex * dt;
            var pl = BlockingPlace(t);
            // Only door infos with Yaw 0 are listed, each as Cx↔Cz rounded to centimetres.
            string defs = string.Join("・", _blkDoorInfos.Where(d => d.Yaw == 0)
                .Select(d => $"{(int)Math.Round(d.Cx * 100)}cm↔{(int)Math.Round(d.Cz * 100)}cm"));
            Log(string.Create(inv, $"[Door] 扉の板の箱に入った体の頂点 {t:0.00} 秒：{cnt} 点・平均の位置 ({c.X:0.000},{c.Y:0.000},{c.Z:0.000})・高さ {lo:0.00}〜{hi:0.00}m・立ち位置 ({pl.XM:0.000},{pl.ZM:0.000})・向き {pl.YawDeg:0.0}°／{defs}"));
        }
        Log("[Blocking] 体と物の箱の重なり（0.1 秒ごと・体の頂点の半分）：" + (stackWorst.Count == 0 ? "無し" : string.Join("・", stackWorst.Select(kv => kv.Key + "　" + kv.Value.Count + " 回"))));
        // Keys are sorted ordinally, so each box's segments sit together, and the hands-excluded
        // entries follow their full counterparts.
        Log("[Blocking] 体と物の箱の重なりの深さ（箱｜区間、0.1 秒ごと・体の頂点の半分）：" + (depth.Count == 0 ? "無し" : string.Join("・", depth.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + " " + Describe(kv.Value.T) + "に" + (kv.Value.D * 100).ToString("0.0", inv)))));
        // 倒れた後の最も低い角
        foreach (var f in tl.Falls)
        {
            // Falls whose prop has no shape with boxes log nothing.
            var sh = _blockingShapes.FirstOrDefault(x => x.Key == f.PropKey);
            if (sh == null || sh.Boxes.Count == 0) continue;
            var corners = new List<Vector3>();
            // Bits 0, 1 and 2 of x choose the sign of each half size; the corner is rotated about
            // Y by BoxYawDeg, then moved by MoveFallen.
            float yaw = sh.BoxYawDeg * (float)Math.PI / 180f, c = MathF.Cos(yaw), s = MathF.Sin(yaw);
            foreach (var (_, center, size) in sh.Boxes)
                for (int x = 0; x < 8; x++)
                {
                    float lx = ((x & 1) != 0 ? 0.5f : -0.5f) * size.X, ly = ((x & 2) != 0 ? 0.5f : -0.5f) * size.Y,
                        lz = ((x & 4) != 0 ? 0.5f : -0.5f) * size.Z;
                    corners.Add(f.MoveFallen(new Vector3(center.X + lx * c + lz * s,
                        center.Y + ly, center.Z - lx * s + lz * c)));
                }
            // The lowest of all corners across the prop's boxes, scaled by Cm, shows how far the
            // fallen prop reaches above or below zero.
            Log(string.Concat("[Blocking] 倒れた後 ", f.PropKey, "（", f.DirName, "）：最も低い角 ",
                (corners.Min(v => v.Y) * Cm).ToString("+0.00;-0.00", inv), "cm・傾き ",
                f.AngleDeg.ToString("0.0", inv), "°・", f.Start.ToString("0.00", inv), "〜", f.End.ToString("0.00", inv), " 秒／", f.Reason));
        }
        Log("[Blocking] 配置の答え：" + BlockingAnswer(tl));
    }

}
