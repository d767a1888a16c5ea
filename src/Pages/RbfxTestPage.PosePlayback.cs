/*
 * Plays a recorded pose sequence. AdvancePoseFrame stores the frame at the wrapped index as
 * current and reschedules itself on the dispatcher, using the gap between the recorded elapsed
 * times. It keeps running until a playback, sequence or init check fails. A one-frame sequence
 * instead schedules StopPosePlayback. The helpers blend rotations and write a computed local
 * rotation onto a named bone under demoNodeHandle_.
 */
using RbfxMauiHost.Native;
using System.Text;

namespace NorroRia.Pages;

public partial class RbfxTestPage
{
	// 四元数球面线性插值(两者夹角很小时退化为归一化线性插值)。
	private static RbfxQuaternion QuaternionSlerp(RbfxQuaternion a, RbfxQuaternion b, float t)
	{
		var dot = a.W * b.W + a.X * b.X + a.Y * b.Y + a.Z * b.Z;
		// q and -q are the same rotation, so flipping b takes the shorter arc.
		if (dot < 0f) { b = new RbfxQuaternion(-b.W, -b.X, -b.Y, -b.Z); dot = -dot; }

		// Near 1, sinTheta0 approaches zero and the division below would blow up, so this case
		// uses a linear blend and then renormalizes.
		if (dot > 0.9995f)
		{
			// nlerp for nearly parallel quaternions
			float iw = a.W + t * (b.W - a.W), ix = a.X + t * (b.X - a.X), iy = a.Y + t * (b.Y - a.Y), iz = a.Z + t * (b.Z - a.Z);
			var il = 1f / MathF.Sqrt(iw * iw + ix * ix + iy * iy + iz * iz);
			return new RbfxQuaternion(iw * il, ix * il, iy * il, iz * il);
		}

		var theta0 = MathF.Acos(dot); var sinTheta0 = MathF.Sin(theta0);
		// For example, t=0 gives s0=1 and s1=0, which returns a unchanged.
		var s0 = MathF.Sin((1f - t) * theta0) / sinTheta0; var s1 = MathF.Sin(t * theta0) / sinTheta0;
		return new RbfxQuaternion(s0 * a.W + s1 * b.W, s0 * a.X + s1 * b.X, s0 * a.Y + s1 * b.Y, s0 * a.Z + s1 * b.Z);
	}

	// 让骨骼boneName朝向targetDir(由ComputeBoneTargetLocalRot求出局部旋转,
	// 求不出时不写回)。sb非null时把找不到节点的信息写进sb,传null则静默。
	private void ApplyBoneTargetDir(string boneName, string endBoneName, RbfxVector3 targetDir, StringBuilder? sb)
	{
		var localRot = ComputeBoneTargetLocalRot(boneName, endBoneName, targetDir, sb);
		// When there is no result, the bone is left untouched.
		if (localRot is not { } lr) return;
		if (!RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, boneName, true, out var node))
		{
			sb?.AppendLine($"  {boneName}: node NOT FOUND");
			return;
		}
		RbfxBridge.NodeSetRotation(node, lr);
	}

	// 逐帧推进一个Pose的所有capture帧:记录当前帧,并按帧间的时间差安排下一帧。
	private void AdvancePoseFrame()
	{
		if (!_posePlaybackActive) return;
		if (_poseSequence is null) return;
		if (!initialized_ || fatalError_) return;

		var frames = _poseSequence.Frames;
		var frame = frames[_poseFrameIndex % frames.Length];

		// 记录当前帧的Frame Entry。
		_currentPoseFrame = frame;
		LogManaged($"[Pose] AdvancePoseFrame: frameIndex={_poseFrameIndex} (frameId={frame.Index})");

		// 单帧无需推进计时器,稍后停止播放。
		if (frames.Length == 1)
		{
			base.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), new Action(StopPosePlayback));
			return;
		}

		var nextIndex = (_poseFrameIndex + 1) % frames.Length;
		var nextFrame = frames[nextIndex];
		var delayMs = frame.ElapsedMilliseconds;
		var nextDelayMs = nextFrame.ElapsedMilliseconds;
		// For example, elapsed times of 100 and 150 give 50 ms, and any gap under 16 is raised to
		// 16. Wrapping back to index 0 waits a fixed 200 ms instead.
		var nextInterval = nextIndex > _poseFrameIndex ? Math.Max(16, (int)(nextDelayMs - delayMs)) : 200;

		// The index advances before scheduling, so the next call reads nextFrame.
		_poseFrameIndex = nextIndex;
		base.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds((long)(nextInterval)), new Action(AdvancePoseFrame));
	}
}
