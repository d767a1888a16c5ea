/*
 * While a door is worked or a fallen prop is lifted upright, these checks replay the timeline at
 * 1/30 s steps and measure the gap between the centre of eight finger bones and the target point.
 * Each sample runs the same pose sequence: evaluate the player, apply it to the animator, place
 * the scene, then force the body pose, and only then read world positions. Both methods share the
 * scene, player, animator and the Cm scale, and they leave the pose at the last sampled time.
 * Upright also sweeps each prop box's corners to find the lowest point during the rise.
 */
using static NorroRia.Motion.Blocking;
using RbfxMauiHost.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 戸を開け閉めする間、両手の指の骨（Index〜Little の bone2・bone4）の真ん中が
    // 取っ手から何センチ離れているかを測ってログに出す。
    private void MeasureDoorHands(Timeline tl)
    {
        var c = CultureInfo.InvariantCulture;
        // Sampling step is 1/30 s, so a 0.5 s window gives about 16 samples.
        const double step = 0.1 / 3.0;
        foreach (var dp in tl.Segs.OfType<DoorPass>())
        {
            var info = _blkDoorInfos!.FirstOrDefault(d => d.Key == dp.Door);
            if (info == null || info.Pivot == null) continue;
            // A clip with Hand "r" reads the bones with the _L suffix; any other value reads _R.
            var g = dp.Clip.Hand == "r" ? "_L" : "_R";
            // 着き（reach）の直後に続く型があれば、取っ手の位置はその型の値で見る。
            var holdClip = dp.Clip;
            // For a reach, the handle values come from the non-reach pass that starts within 1e-6
            // s of this pass's end; if there is none, the reach clip's own values are used.
            if (dp.Clip.Kind == "reach")
                holdClip = tl.Segs.OfType<DoorPass>().FirstOrDefault(x =>
                    x.Clip.Kind != "reach" && Math.Abs(x.Start - dp.End) < 1e-6)?.Clip ?? dp.Clip;
            // The window is chosen in order, and later cases overwrite earlier ones: a reach looks
            // at its final 0.5 s, a plain pass runs from Start to ReleaseS (one
            // sample at Start if ReleaseS is null), Closes runs from grip to release or to
            // LengthS, and IsFlow runs from grip to release, clamped to End.
            var tA = dp.Clip.Kind == "reach" ? dp.End - 0.5 : dp.Start;
            var tB = dp.Clip.Kind == "reach" ? dp.End : dp.Start + (dp.Clip.ReleaseS ?? 0);
            if (dp.Clip.Closes) { tA = dp.Start + (dp.Clip.GripS ?? 0); tB = dp.Start + (dp.Clip.ReleaseS ?? dp.Clip.LengthS); }
            if (dp.Clip.IsFlow) { tA = dp.Start + (dp.Clip.GripS ?? 0); tB = Math.Min(dp.End, dp.Start + (dp.Clip.ReleaseS ?? 0)); }
            double worst = 0, sum = 0, worstAt = 0, worstDY = 0;
            int n = 0;
            // The 1e-6 tolerance keeps tB as a sample despite floating-point drift in s.
            for (var s = tA; s <= tB + 1e-6; s += step)
            {
                _animator!.Apply(_player!.Evaluate(s));
                ApplyScenePlace(_scene!, _player!, s);
                _scene.ApplyBodyPoseNow();
                // A sample is skipped, and left out of n, when the body position can't be read.
                if (RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out var o) != 0) continue;
                var liftM = (o.Y - (float)_scene.ActorLiftCm) / Cm;
                var pts = new List<Vector3>();
                foreach (var fg in new[] { "Index", "Middle", "Ring", "Little" })
                    foreach (var j in new[] { 2, 4 })
                        if (_scene.BoneNodes.TryGetValue(fg + "_bone" + j + g, out var h) &&
                            RbfxBridge.NodeGetWorldPosition(h, out var p) == 0)
                            pts.Add(new Vector3(p.X, p.Y, p.Z) / Cm);
                // One missing bone stops the whole method, so later door passes go unmeasured.
                if (pts.Count != 8) { Log($"[Door] 手の骨が読めない（{pts.Count}/8）"); return; }
                var hand = pts.Aggregate(Vector3.Zero, (a, b) => a + b) / 8;
                // 取っ手の高さは床からの値なので、いまの体の浮き（liftM）を足して置く。
                var ang = tl.DoorAngle(dp.Door, s);
                var fl = info.ToFloor(holdClip.HandleA, holdClip.HandleN, ang);
                var handle = new Vector3(fl.X, liftM + (float)holdClip.HandleY, fl.Y);
                var dist = Vector3.Distance(hand, handle);
                sum += dist; n++;
                // worstDY is hand minus handle in Y, so a positive value means the hand is above
                // the handle.
                if (dist > worst) { worst = dist; worstAt = s; worstDY = (hand - handle).Y; }
            }
            // Distances are kept in the same units as the positions and shown multiplied by 100 as
            // cm; the +0.00;-0.00 format always prints a sign.
            if (n > 0) Log(string.Create(c, $"[Door] 手と取っ手のレバーの真ん中 {dp.Clip.Motion}（{tA:0.00}〜{tB:0.00} 秒・{n} 点）：最大 {worst * 100:0.00}cm（{worstAt:0.00} 秒・高さの差 {worstDY * 100:+0.00;-0.00}cm）・平均 {sum / n * 100:0.00}cm"));
        }
    }

    // 物を起こす間、手（Index〜Little の bone2・bone4 の平均）と物の握る点の隙間を測り、
    // 起こす間に物の箱の角がどこまで低くなるかと、起き切った後の角度をログに出す。
    private void MeasureUprightHands(Timeline tl)
    {
        var c = CultureInfo.InvariantCulture;
        const double step = 0.1 / 3.0;
        foreach (var us in tl.Segs.OfType<Upright>())
        {
            // Only the first fall entry for this prop is used; a segment with no matching fall is
            // skipped.
            var fa = tl.Falls.FirstOrDefault(f => f.PropKey == us.PropKey);
            if (fa == null) continue;
            var g = us.Clip.Hand == "r" ? "_L" : "_R";
            var tA = us.Start + us.Clip.GripS;
            var tB = us.Start + us.Clip.ReleaseS;
            double worst = 0, sum = 0, worstAt = 0;
            int n = 0;
            for (var s = tA; s <= tB + 1e-6; s += step)
            {
                _animator!.Apply(_player!.Evaluate(s));
                ApplyScenePlace(_scene!, _player!, s);
                _scene.ApplyBodyPoseNow();
                if (RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out var o) != 0) continue;
                // いまの体の浮き（握る点は床からの値なので浮きを足す）。
                var liftM = (o.Y - (float)_scene.ActorLiftCm) / Cm;
                var pts = new List<Vector3>();
                foreach (var fg in new[] { "Index", "Middle", "Ring", "Little" })
                    foreach (var j in new[] { 2, 4 })
                        if (_scene.BoneNodes.TryGetValue(fg + "_bone" + j + g, out var h) &&
                            RbfxBridge.NodeGetWorldPosition(h, out var p) == 0)
                            pts.Add(new Vector3(p.X, p.Y, p.Z) / Cm);
                if (pts.Count != 8) { Log($"[Upright] 手の骨が読めない（{pts.Count}/8）"); return; }
                var hand = pts.Aggregate(Vector3.Zero, (a, b) => a + b) / 8;
                // The grip point is moved by the fall transform at time s, so it follows the prop
                // as it rises.
                var p0 = fa.Move(us.GripUp, s);
                var grip = new Vector3(p0.X, liftM + p0.Y, p0.Z);
                var dist = Vector3.Distance(hand, grip);
                sum += dist; n++;
                if (dist > worst) { worst = dist; worstAt = s; }
            }
            if (n > 0) Log(string.Create(c, $"[Upright] 手と握る点 {us.Clip.Motion}（{tA:0.00}〜{tB:0.00} 秒・{n} 点）：最大 {worst * 100:0.00}cm（{worstAt:0.00} 秒）・平均 {sum / n * 100:0.00}cm"));
            // The corner sweep runs only when the prop has boxes and both rise times are set.
            var shape = _blockingShapes!.FirstOrDefault(s => s.Key == us.PropKey);
            if (shape != null && shape.Boxes.Count > 0 && fa.RiseStart.HasValue && fa.RiseEnd.HasValue)
            {
                var yaw = shape.BoxYawDeg * MathF.PI / 180;
                var cy = MathF.Cos(yaw); var sy = MathF.Sin(yaw);
                var low = double.MaxValue; var lowAt = 0.0;
                // The sweep runs at 1/60 s from 0.5 s before the rise to 0.5 s
                // after it, so it also covers the moments just before and after.
                for (var s = fa.RiseStart.Value - 0.5; s <= fa.RiseEnd.Value + 0.5; s += 0.1 / 6.0)
                    foreach (var box in shape.Boxes)
                    {
                        var c0 = box.Item2;
                        var s0 = box.Item3;
                        // Bits 0, 1 and 2 of k pick the minus or plus half of the X, Y and Z size;
                        // for example, k = 5 gives +x, -y, +z.
                        for (var k = 0; k < 8; k++)
                        {
                            var dx = ((k & 1) != 0 ? .5f : -.5f) * s0.X;
                            var dy = ((k & 2) != 0 ? .5f : -.5f) * s0.Y;
                            var dz = ((k & 4) != 0 ? .5f : -.5f) * s0.Z;
                            // Each offset is rotated about Y by the box yaw into the prop's rest
                            // frame, and the corner is then moved by the fall transform at time s.
                            var rx = dx * cy + dz * sy; var rz = -dx * sy + dz * cy;
                            var q = fa.Move(new Vector3(c0.X + rx, c0.Y + dy, c0.Z + rz), s);
                            if (q.Y < low) { low = q.Y; lowAt = s; }
                        }
                    }
                // The settled angle is read 0.5 s after the rise ends.
                Log(string.Create(c, $"[Upright] 起こす間（{fa.RiseStart.Value:0.00}〜{fa.RiseEnd.Value:0.00} 秒）の {us.PropKey} の最も低い角 {low * 100:+0.00;-0.00}cm（{lowAt:0.00} 秒）・起き切った後の角度 {fa.AngleAt(fa.RiseEnd.Value + 0.5):0.0000}°"));
            }
        }
    }
}
