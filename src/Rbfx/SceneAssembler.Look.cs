/*
 * Turns the neck and head toward a gaze target each frame. GazeRig builds the eye offset and front
 * directions in bone frames once. ApplyGaze blends the From and To targets and iterates a head
 * turn that allows for the eye moving. It fades and cones that turn against the spine front and
 * splits it between neck and head. WriteLocal records each write so ReadLocal can recover the
 * pre-gaze Base next frame and ReleaseGaze can undo it.
 */
using System.Diagnostics;
using System.Numerics;
using NorroRia.Morph;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>書く前の向き（肩から下と、頭から下）。骨が無いか静止の変換が取れないと null で、目線は入らない。</summary>
    private GazeRigData? GazeRig()
    {
        // Multiplies by the transpose of the matrix's upper 3x3, which for a pure rotation is its
        // inverse, so a model-space direction comes out in the bone's rest frame.
        static D3 ToLocal(Matrix4x4 r, D3 a) => new(
            a.X * r.M11 + a.Y * r.M12 + a.Z * r.M13,
            a.X * r.M21 + a.Y * r.M22 + a.Z * r.M23,
            a.X * r.M31 + a.Y * r.M32 + a.Z * r.M33);
        // Built once: after a failed attempt _gazeRigTried keeps returning null, but a missing
        // BodyPose leaves the flag unset, so a later call tries again.
        if (_gazeRig != null || _gazeRigTried) return _gazeRig;
        if (BodyPose == null) return null;

        _gazeRigTried = true;
        if (!BoneNodes.TryGetValue("Spine", out var spine)
            || !BoneNodes.TryGetValue("Head1", out var neck)
            || !BoneNodes.TryGetValue("Head", out var head)
            || !Rest.TryGetValue("Head1", out var nk)
            || !Rest.TryGetValue("Head", out var hd))
        {
            _log($"[{_name}] 視線：骨 Spine・Head1・Head が無い（視線を合わせない）");
            return null;
        }

        var face = FaceSource;
        if (face == null || face.LandmarkPosition(33) is not { } le
            || face.LandmarkPosition(263) is not { } ry)
        { _log($"[{_name}] 視線：顔の目印 33・263 が無い（視線を合わせない）"); return null; }
        if (!BodyPose.TryRestMatrix("Head", out var headRest)
            || !BodyPose.TryRestMatrix("Spine", out var spineRest))
        { _log($"[{_name}] 視線：Head・Spine の静止の変換が無い（視線を合わせない）"); return null; }

        // 目の中ほど（左右の目尻のおおよそ中。眉間ではない）。距離計測と同じ百分率の面座（あなたに向けた x を戻してある）で、骨に向かって集める。
        var eyeCenter = new D3((-le.X - ry.X) / 2f, (le.Y + ry.Y) / 2f, (le.Z + ry.Z) / 2f);
        // The translation row of the head's rest matrix, the head bone's rest position, from which
        // the eyes are measured.
        var pivot = new D3(headRest.M41, headRest.M42, headRest.M43);
        // 足し込まない素の向き（頭の親は首、首の親は背骨）
        var neckRest = Q4.From(new RbfxQuaternion { X = nk.Local.X, Y = nk.Local.Y, Z = nk.Local.Z, W = nk.Local.W });
        var headRestQ = Q4.From(new RbfxQuaternion { X = hd.Local.X, Y = hd.Local.Y, Z = hd.Local.Z, W = hd.Local.W });
        var headOffset = new D3(hd.LocalPosition.X, hd.LocalPosition.Y, hd.LocalPosition.Z);
        var toEyes = eyeCenter - pivot;
        // 静止の正面（頭の骨から目の中ほどへ、そのままの向き＝あなたの向きで、横を向けた分も入っている）
        var forward = new D3(toEyes.X, 0, toEyes.Z).Normalized();
        var rig = new GazeRigData(spine, neck, head, neckRest, headRestQ, headOffset, ToLocal(headRest, toEyes), ToLocal(headRest, forward).Normalized(), ToLocal(spineRest, forward).Normalized());
        _log($"[{_name}] 視線：目の中ほどは頭の骨から {toEyes.Length:0.0}cm（前 {toEyes.Dot(forward):0.0}・上 {toEyes.Y:0.0}）、静止の正面 ({forward.X:0.000}, {forward.Z:0.000})");
        return _gazeRig = rig;
    }

    /// <summary>親の付け足す向きを抜いた、首か頭の向き（Base）。首などを書いたあとは、読んだ向きもはっきり分かる（同じ向きが読めたらそのまま使う）。</summary>
    private bool ReadLocal(ulong node, out Q4 q)
    {
        q = Q4.Identity;
        if (RbfxBridge.NodeGetRotation(node, out var now) != 0) return false;
        var read = Q4.From(now);
        // If the node still holds what gaze wrote last frame, the stored Base is returned so the
        // turn doesn't stack on its own output; any other value means something else wrote the
        // bone, and it becomes the new Base.
        q = _gazeWritten.TryGetValue(node, out var p) && SameQ4(read, p.Set) ? p.Base : read;
        return true;
    }

    private static bool SameQ4(Q4 a, Q4 b) =>
        Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6 && Math.Abs(a.Z - b.Z) < 1e-6 && Math.Abs(a.W - b.W) < 1e-6;

    private void WriteLocal(ulong node, Q4 baseQ, Q4 q)
    {
        // Set is stored after the round trip through the native quaternion, so a later read of the
        // same value passes SameQ4's 1e-6 test.
        var r = q.ToRbfx();
        RbfxBridge.NodeSetRotation(node, r);
        _gazeWritten[node] = (baseQ, Q4.From(r));
    }

    /// <summary>目の中ほどの世界の位置（頭の骨の位置と向きから）。骨が無いと null。</summary>
    public D3? GazeEyeWorld()
    {
        var rig = GazeRig();
        if (rig == null || RbfxBridge.NodeGetWorldPosition(rig.Head, out var pos) != 0
            || RbfxBridge.NodeGetWorldRotation(rig.Head, out var rot) != 0) return null;
        return new D3(pos.X, pos.Y, pos.Z) + Q4.From(rot).Rotate(rig.EyeLocal);
    }

    /// <summary>首と頭の書く前の向き（Base）を土台にして、頭を目標に向ける。首は GazeNeckShare の分だけ回し、背骨の正面から離れるほど弱める。</summary>
    private void ApplyGaze()
    {
        if (!GazeOn) return;
        var state = GazeNow;
        if (state == null)
        {
            if (_gazeWritten.Count > 0) ReleaseGaze();
            GazeLast = null;
            return;
        }
        var rig = GazeRig();
        if (rig == null) return;

        long t0 = Stopwatch.GetTimestamp();
        // Any failed read skips this frame and leaves the previous frame's writes in place.
        if (RbfxBridge.NodeGetWorldRotation(rig.Spine, out var spineRot) != 0
            || RbfxBridge.NodeGetWorldPosition(rig.Neck, out var neckPos) != 0
            || !ReadLocal(rig.Neck, out var neckBase) || !ReadLocal(rig.Head, out var headBase)) return;

        var spineQ = Q4.From(spineRot);
        var neckOrigin = new D3(neckPos.X, neckPos.Y, neckPos.Z);
        // The aim is worked out from the rest pose under the spine's current world rotation, not
        // from the animated neck and head.
        var neckRestWorld = spineQ * rig.NeckRest;
        var headRestWorld = neckRestWorld * rig.HeadRest;
        // Predicts the eye after a world turn delta: the neck takes delta.Pow(GazeNeckShare) and
        // carries the head offset, while the head takes the full delta and carries the eye offset.
        D3 EyeAfter(Q4 delta) =>
            neckOrigin + (delta.Pow(GazeNeckShare) * neckRestWorld).Rotate(rig.HeadOffset) + (delta * headRestWorld).Rotate(rig.EyeLocal);
        var headFront = headRestWorld.Rotate(rig.FrontHead);
        var spineFront = spineQ.Rotate(rig.FrontSpine);
        var eye0 = EyeAfter(Q4.Identity);

        var fromPos = ResolveGazeTarget(state.From);
        var toPos = ResolveGazeTarget(state.To);
        D3 target;
        double strength;
        // With both targets, direction is slerped as seen from the eye and distance is blended
        // linearly: from 100cm and to 200cm at Mix 0.25 gives 125cm along the blended direction.
        if (fromPos is { } fromPoint && toPos is { } toPoint)
        {
            var toFrom = fromPoint - eye0;
            var toTo = toPoint - eye0;
            var dir = Slerp(toFrom.Normalized(), toTo.Normalized(), state.Mix);
            target = eye0 + dir * (toFrom.Length + (toTo.Length - toFrom.Length) * state.Mix);
            strength = state.FromStrength + (state.ToStrength - state.FromStrength) * state.Mix;
        }
        else if (toPos is { } onlyTo)
        {
            target = onlyTo;
            // Strength fades in with Mix only when From is none; a From that failed to resolve
            // leaves full To strength. ToStrength 0.8 at Mix 0.5 after none gives 0.4.
            strength = state.ToStrength * (state.From.IsNone ? state.Mix : 1.0);
        }
        else if (fromPos is { } onlyFrom)
        {
            target = onlyFrom;
            strength = state.FromStrength * (state.To.IsNone ? 1.0 - state.Mix : 1.0);
        }
        else
        {
            if (_gazeWritten.Count > 0) ReleaseGaze();
            GazeLast = null;
            return;
        }
        strength *= Math.Clamp(GazeMotionFactor, 0.0, 1.0);

        var turn = Q4.Identity;
        var eye = eye0;
        double angle = 0, weight = 0;
        // Turning the head moves the eye, which changes the direction to the target, so each of
        // the three passes re-aims from the eye predicted by the previous turn.
        for (int iter = 0; iter < 3; iter++)
        {
            var dir = (target - eye).Normalized();
            angle = Math.Acos(Math.Clamp(dir.Dot(spineFront), -1.0, 1.0)) * 180.0 / Math.PI;
            // Between the start angle and a 30° span after it, the fade follows a smoothstep: with
            // start 60° and angle 75°, x is 0.5 and the fade is 0.5.
            double fade = angle <= GazeFadeStartDeg ? 1.0 : angle >= GazeFadeEndDeg ? 0.0 : 1.0 - SmoothStep((angle - GazeFadeStartDeg) / 30.0);
            weight = strength * fade;
            if (weight <= 0) break;
            // Pulls an off-cone direction back onto the cone edge: cone 60° and angle 90° slerp
            // two thirds of the way from the spine front, landing at 60°.
            if (angle > GazeConeDeg) dir = Slerp(spineFront, dir, GazeConeDeg / angle);
            turn = Q4.FromTo(headFront, dir).Pow(weight);
            eye = EyeAfter(turn);
        }
        if (weight <= 0)
        {
            if (_gazeWritten.Count > 0) ReleaseGaze();
            GazeLast = (target, 0.0, angle, 0.0, 0.0);
            return;
        }

        // The turn is applied on top of the current Base pose in world space and converted back to
        // locals, the neck relative to the spine and the head relative to the turned neck, so the
        // head ends with the full turn.
        var neckWorld = spineQ * neckBase;
        var headWorld = neckWorld * headBase;
        var neckSet = turn.Pow(GazeNeckShare) * neckWorld;
        var headSet = turn * headWorld;
        WriteLocal(rig.Neck, neckBase, spineQ.Conj * neckSet);
        WriteLocal(rig.Head, headBase, neckSet.Conj * headSet);
        GazeLast = (target, weight, angle, turn.AngleDeg, Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
    }

    private static double SmoothStep(double x)
    {
        x = Math.Clamp(x, 0.0, 1.0);
        return x * x * (3.0 - 2.0 * x);
    }

    private static D3 Slerp(D3 a, D3 b, double t)
    {
        double angle = Math.Acos(Math.Clamp(a.Dot(b), -1.0, 1.0));
        if (angle < 1e-6) return a;
        // For opposite vectors sin is near zero, so a normalized linear blend is used instead of
        // dividing by it.
        if (Math.PI - angle < 1e-6) return (a * (1.0 - t) + b * t).Normalized();
        double sin = Math.Sin(angle);
        return (a * (Math.Sin((1.0 - t) * angle) / sin) + b * (Math.Sin(t * angle) / sin)).Normalized();
    }
}
