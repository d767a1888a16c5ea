/*
 * Defines pose-testing helpers on the page. They build synthetic landmark frames from direction
 * vectors, step through and apply pose presets, and turn target bone directions into local bone
 * rotations. Every rotation is measured from the T-pose world positions and rotations held in
 * _tPoseWorldPositions and _tPoseWorldRotations, so applying a preset fails with a status message
 * until those have been captured. The arm path adds a roll about the bone so the palm faces a
 * requested normal. The leg path splits into a thigh swing plus hinge roll, and a shin bend about
 * the knee hinge that is limited by a soft clamp.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using NorroRia.Pose;

namespace NorroRia.Pages
{
    public partial class RbfxTestPage : ContentPage
    {
        /// <summary>
        /// Warns only when a thigh direction is given and the shin direction is not. The dot
        /// product is clamped to [-1, 1] before Acos so rounding cannot produce NaN, and the result
        /// is turned into degrees. Swings of more than 25° from the standing direction trigger the
        /// log.
        /// </summary>
        static void WarnIfShinDirMissingForLargeThighSwing(string side, RbfxVector3? thighDir, RbfxVector3? shinDir, RbfxVector3 straightThighDir)
        {
            if (thighDir == null || shinDir != null) return;
            float dGapDeg = MathF.Acos(MathF.Max(-1f, MathF.Min(1f, PoseDot(PoseNormalize(thighDir.Value), straightThighDir)))) * 57.295776f;
            if (dGapDeg > 25f)
                LogManaged($"[MakeSyntheticLandmarkFrame] WARNING: {side}ThighDir specified " +
                    $"({dGapDeg:F1}° from natural standing direction) but {side}ShinDir omitted — " +
                    "shin will stay at the near-vertical default, likely producing an unnatural " +
                    "knee bend (see AI相談用_脚ポーズロール問題_20260703.md セクション15).");
        }
        /// <summary>
        /// Builds one PoseFrameEntry from direction vectors in a body-local frame with the hips at
        /// the origin. Null optional legs fall back to the rest directions, a null forearm keeps
        /// the elbow straight, and a null knee hint points along -Z. Every direction is normalized
        /// here, so callers may pass vectors of any nonzero length.
        /// </summary>
        static PoseFrameEntry MakeSyntheticLandmarkFrame(RbfxVector3 leftArmDir, RbfxVector3 leftPalmNormal, RbfxVector3 rightArmDir, RbfxVector3 rightPalmNormal,
            RbfxVector3? leftForearmDir = null, RbfxVector3? rightForearmDir = null,
            RbfxVector3? leftThighDir = null, RbfxVector3? leftKneeHint = null, RbfxVector3? leftShinDir = null,
            RbfxVector3? rightThighDir = null, RbfxVector3? rightKneeHint = null, RbfxVector3? rightShinDir = null)
        {
            // Maps a body-local point to a landmark: X is shifted to 0.5-centred, Y is flipped so
            // up becomes smaller, Z is divided by the depth-scaled factor, and visibility is
            // always 0.99.
            PoseLandmarkEntry W(string type, int idx, RbfxVector3 bl) => new PoseLandmarkEntry(type, idx,
                bl.X / PoseScaleMeters + 0.5f, 0.5f - bl.Y / PoseScaleMeters, bl.Z / (PoseScaleMeters * _poseDepthScale), 0.99f);
            // These rest directions are the leg defaults, the reference the foot rotation is
            // measured from, and the baseline for the warning. The right leg reuses the same
            // vectors.
            var restLeftThighDir = PoseNormalize(new RbfxVector3(0f, -0.961f, -0.202f));
            var restLeftShinDir = PoseNormalize(new RbfxVector3(0f, -0.954f, 0.286f));
            var lArm = PoseNormalize(leftArmDir);
            var lPal = PoseNormalize(leftPalmNormal);
            var rArm = PoseNormalize(rightArmDir);
            var rPal = PoseNormalize(rightPalmNormal);
            // Fixed joint anchors: left-side points sit at +X and right-side points at -X, with
            // the shoulders 0.298 above the hips.
            var lHip = new RbfxVector3(+0.095f, 0f, 0f);
            var rHip = new RbfxVector3(-0.095f, 0f, 0f);
            var lShould = new RbfxVector3(+0.151f, 0.298f, 0f);
            var rShould = new RbfxVector3(-0.151f, 0.298f, 0f);
            var lElbow = PoseAdd(lShould, PoseScale(lArm, 0.195f));
            // When no forearm direction is given the forearm continues along the upper arm, giving
            // a straight elbow.
            var lFore = PoseNormalize(leftForearmDir ?? leftArmDir);
            var lWrist = PoseAdd(lElbow, PoseScale(lFore, 0.194f));
            // The cross of the forearm and the palm normal gives a sideways hand axis. Pinky and
            // index are offset 0.04 to either side of it and 0.06 down the forearm.
            var lNrm = PoseNormalize(PoseCross(lFore, lPal));
            var lInv = new RbfxVector3(-lNrm.X, -lNrm.Y, -lNrm.Z);
            var lPinky = PoseAdd(PoseAdd(lWrist, PoseScale(lFore, 0.06f)), PoseScale(lInv, 0.04f));
            var lIndex = PoseAdd(PoseAdd(lWrist, PoseScale(lFore, 0.06f)), PoseScale(lNrm, 0.04f));
            var lThumbDir = PoseNormalize(PoseAdd(PoseScale(lFore, 0.06f), PoseScale(lNrm, 0.04f)));
            // The thumb points along the normalized sum of the side axis and the forward hand
            // offset, 0.07 from the wrist.
            var lThumb = PoseAdd(lWrist, PoseScale(PoseNormalize(PoseAdd(lNrm, lThumbDir)), 0.07f));
            var rElbow = PoseAdd(rShould, PoseScale(rArm, 0.195f));
            var rFore = PoseNormalize(rightForearmDir ?? rightArmDir);
            var rWrist = PoseAdd(rElbow, PoseScale(rFore, 0.194f));
            // The operands are reversed relative to the left hand, and the pinky/index signs below
            // match the left hand, so the right hand is a mirror of the left for the same palm normal.
            var rNrm = PoseNormalize(PoseCross(rPal, rFore));
            var rInv = new RbfxVector3(-rNrm.X, -rNrm.Y, -rNrm.Z);
            var rPinky = PoseAdd(PoseAdd(rWrist, PoseScale(rFore, 0.06f)), PoseScale(rInv, 0.04f));
            var rIndex = PoseAdd(PoseAdd(rWrist, PoseScale(rFore, 0.06f)), PoseScale(rNrm, 0.04f));
            var rThumbDir = PoseNormalize(PoseAdd(PoseScale(rFore, 0.06f), PoseScale(rNrm, 0.04f)));
            var rThumb = PoseAdd(rWrist, PoseScale(PoseNormalize(PoseAdd(rNrm, rThumbDir)), 0.07f));
            var lThigh = PoseNormalize(leftThighDir ?? restLeftThighDir);
            var lShin = PoseNormalize(leftShinDir ?? restLeftShinDir);
            var lKneeHint = PoseNormalize(leftKneeHint ?? new RbfxVector3(0f, 0f, -1f));
            WarnIfShinDirMissingForLargeThighSwing("left", leftThighDir, leftShinDir, restLeftThighDir);
            // The knee is the thigh end nudged 0.02 along the knee hint, which bends the landmark
            // chain out of a straight line. The ankle is then measured from the nudged knee.
            var lKnee = PoseAdd(lHip, PoseScale(lThigh, 0.295f));
            lKnee = PoseAdd(lKnee, PoseScale(lKneeHint, 0.02f));
            var lAnkle = PoseAdd(lKnee, PoseScale(lShin, 0.285f));
            // The heel and foot-index offsets are defined for the rest shin and rotated by the
            // rest-to-current shin rotation, so the foot follows the shin swing.
            var shinRoll = RotationFromTo(restLeftShinDir, lShin);
            var lHeel = PoseAdd(lAnkle, RotateVectorByQuaternion(new RbfxVector3(0f, -0.02f, 0.06f), shinRoll));
            var lFootIdx = PoseAdd(lAnkle, RotateVectorByQuaternion(new RbfxVector3(0f, -0.02f, -0.12f), shinRoll));
            var rThigh = PoseNormalize(rightThighDir ?? restLeftThighDir);
            var rShin = PoseNormalize(rightShinDir ?? restLeftShinDir);
            var rKneeHint = PoseNormalize(rightKneeHint ?? new RbfxVector3(0f, 0f, -1f));
            WarnIfShinDirMissingForLargeThighSwing("right", rightThighDir, rightShinDir, restLeftThighDir);
            var rKnee = PoseAdd(rHip, PoseScale(rThigh, 0.295f));
            rKnee = PoseAdd(rKnee, PoseScale(rKneeHint, 0.02f));
            var rAnkle = PoseAdd(rKnee, PoseScale(rShin, 0.285f));
            var rShinRoll = RotationFromTo(restLeftShinDir, rShin);
            var rHeel = PoseAdd(rAnkle, RotateVectorByQuaternion(new RbfxVector3(0f, -0.02f, 0.06f), rShinRoll));
            var rFootIdx = PoseAdd(rAnkle, RotateVectorByQuaternion(new RbfxVector3(0f, -0.02f, -0.12f), rShinRoll));
            var nose = new RbfxVector3(0f, 0.518f, -0.1f);
            // Only the landmarks listed here are emitted, each with its index given explicitly and
            // positioned through W.
            return new PoseFrameEntry(1, 0, 0L, 0.0, 496, 864,
            [
                W("Nose", 0, nose),
                W("LeftShoulder", 11, lShould), W("RightShoulder", 12, rShould),
                W("LeftElbow", 13, lElbow), W("RightElbow", 14, rElbow),
                W("LeftWrist", 15, lWrist), W("RightWrist", 16, rWrist),
                W("LeftPinky", 17, lPinky), W("RightPinky", 18, rPinky),
                W("LeftIndex", 19, lIndex), W("RightIndex", 20, rIndex),
                W("LeftThumb", 21, lThumb), W("RightThumb", 22, rThumb),
                W("LeftHip", 23, lHip), W("RightHip", 24, rHip),
                W("LeftKnee", 25, lKnee), W("RightKnee", 26, rKnee),
                W("LeftAnkle", 27, lAnkle), W("RightAnkle", 28, rAnkle),
                W("LeftHeel", 29, lHeel), W("RightHeel", 30, rHeel),
                W("LeftFootIndex", 31, lFootIdx), W("RightFootIndex", 32, rFootIdx)
            ]);
        }

        void PoseTestPrevButton_Clicked(object? sender, EventArgs e)
        {
            // Adding Length before the modulo keeps the index non-negative: with 5 presets, index
            // 0 steps back to (0 - 1 + 5) % 5 = 4.
            _poseTestIndex = (_poseTestIndex - 1 + PosePresets.Length) % PosePresets.Length;
            PoseTestNameLabel.Text = PosePresets[_poseTestIndex].Name;
        }

        void PoseTestNextButton_Clicked(object? sender, EventArgs e)
        {
            // Wraps from the last preset back to 0.
            _poseTestIndex = (_poseTestIndex + 1) % PosePresets.Length;
            PoseTestNameLabel.Text = PosePresets[_poseTestIndex].Name;
        }

        void PoseApplyButton_Clicked(object? sender, EventArgs e)
        {
            // Every rotation below is computed relative to the captured T-pose, so nothing is
            // applied while that capture is empty.
            if (_tPoseWorldPositions.Count == 0)
            {
                SetJawStatus("PoseTest: T-pose 未キャプチャ — Step4 Load 後に実行", pass: false);
                return;
            }
            // Cancels any running preset animation first, so it cannot overwrite the pose applied
            // next.
            _poseAnimCts?.Cancel();
            var presetName = PosePresets[_poseTestIndex].Name;
            // Landmark-based presets are applied at once as a single frame. The overlay, if
            // enabled, is aligned to the model and redrawn with the same frame.
            if (LandmarkPosePresets.TryGetValue(presetName, out var lmFactory))
            {
                var lmFrame = lmFactory();
                ApplyPoseFrame(lmFrame);
                if (_skelOverlayEnabled) { _skelAlignToModel = true; UpdateSkeletonOverlayFrame(lmFrame); }
                SetJawStatus("[LMTest] " + presetName, pass: false);
                return;
            }
            // Other presets get a fresh token source and run asynchronously without being awaited.
            // The next press cancels them through the field above.
            _poseAnimCts = new CancellationTokenSource();
            _ = ApplyPoseAndLogAsync(PosePresets[_poseTestIndex], _poseAnimCts.Token);
        }

        /// <summary>
        /// Swing-only bone rotation with no control of roll about the bone. Returns null, and notes
        /// it in sb when given, if the bone or its end bone is missing from the T-pose.
        /// </summary>
        RbfxQuaternion? ComputeBoneTargetLocalRot(string boneName, string endBoneName, RbfxVector3 targetDir, StringBuilder? sb)
        {
            if (!_tPoseWorldPositions.TryGetValue(boneName, out var tPoseBoneWorldPos) ||
                !_tPoseWorldPositions.TryGetValue(endBoneName, out var tPoseEndWorldPos) ||
                !_tPoseWorldRotations.TryGetValue(boneName, out var tPoseWorldRot))
            {
                sb?.AppendLine($"  {boneName}: T-pose missing");
                return null;
            }
            // The rest direction runs from the bone's T-pose position to its end bone's T-pose
            // position.
            var restDir = PoseNormalize(PoseSubtract(tPoseEndWorldPos, tPoseBoneWorldPos));
            // Pre-multiplying applies the swing in world space on top of the T-pose rotation, and
            // the result is then converted with ToLocalRotation.
            var worldRot = QuaternionMultiply(RotationFromTo(restDir, targetDir), tPoseWorldRot);
            return ToLocalRotation(boneName, worldRot);
        }

        /// <summary>
        /// Swings the bone like ComputeBoneTargetLocalRot, then rolls it about targetDir so a
        /// chosen local axis lines up with palmNormal around the bone. targetDir is used
        /// unnormalized as the roll axis, so the roll quaternion is unit only when targetDir has
        /// unit length. rollFraction below 0.999 applies only part of the roll.
        /// </summary>
        RbfxQuaternion? ComputeBoneLocalRotWithPalm(string boneName, string endBoneName, RbfxVector3 targetDir, RbfxVector3 palmNormal, StringBuilder? sb, float rollFraction = 1f)
        {
            if (!_tPoseWorldPositions.TryGetValue(boneName, out var tPoseBoneWorldPos) ||
                !_tPoseWorldPositions.TryGetValue(endBoneName, out var tPoseEndWorldPos) ||
                !_tPoseWorldRotations.TryGetValue(boneName, out var tPoseWorldRot))
            {
                sb?.AppendLine($"  {boneName}: T-pose missing");
                return null;
            }
            var restDir = PoseNormalize(PoseSubtract(tPoseEndWorldPos, tPoseBoneWorldPos));
            var swungRot = QuaternionMultiply(RotationFromTo(restDir, targetDir), tPoseWorldRot);
            // These are the bone's local axes in world space at T-pose, used to find which one
            // lies most across the bone.
            var localX = RotateVectorByQuaternion(new RbfxVector3(1f, 0f, 0f), tPoseWorldRot);
            var localY = RotateVectorByQuaternion(new RbfxVector3(0f, 1f, 0f), tPoseWorldRot);
            var localZ = RotateVectorByQuaternion(new RbfxVector3(0f, 0f, 1f), tPoseWorldRot);
            float alignX = MathF.Abs(PoseDot(localX, restDir));
            float alignY = MathF.Abs(PoseDot(localY, restDir));
            float alignZ = MathF.Abs(PoseDot(localZ, restDir));
            // Picks the local axis least aligned with the rest bone direction. This axis has the
            // largest component perpendicular to the bone, so its roll can be measured reliably.
            var rollAxisLocal = alignX <= alignY && alignX <= alignZ ? new RbfxVector3(1f, 0f, 0f)
                : alignY <= alignZ ? new RbfxVector3(0f, 1f, 0f)
                : new RbfxVector3(0f, 0f, 1f);
            string axisName = rollAxisLocal.X != 0f ? "X" : rollAxisLocal.Y != 0f ? "Y" : "Z";
            sb?.AppendLine($"  {boneName}: restDir=({restDir.X:F3},{restDir.Y:F3},{restDir.Z:F3}) lx=({localX.X:F3},{localX.Y:F3},{localX.Z:F3}) ly=({localY.X:F3},{localY.Y:F3},{localY.Z:F3}) lz=({localZ.X:F3},{localZ.Y:F3},{localZ.Z:F3}) ax={alignX:E3} ay={alignY:E3} az={alignZ:E3} chosenAxis={axisName}");
            // Both the swung axis and the palm normal are projected onto the plane perpendicular
            // to targetDir. The roll is the signed angle between those projections.
            var curAxis = RotateVectorByQuaternion(rollAxisLocal, swungRot);
            float curAlong = PoseDot(curAxis, targetDir);
            var curPerpRaw = new RbfxVector3(curAxis.X - targetDir.X * curAlong, curAxis.Y - targetDir.Y * curAlong, curAxis.Z - targetDir.Z * curAlong);
            float palmAlong = PoseDot(palmNormal, targetDir);
            var desPerpRaw = new RbfxVector3(palmNormal.X - targetDir.X * palmAlong, palmNormal.Y - targetDir.Y * palmAlong, palmNormal.Z - targetDir.Z * palmAlong);
            // If either projection almost vanishes, the roll is undefined and the swing-only
            // rotation is returned.
            if (PoseLength(curPerpRaw) < 0.01f || PoseLength(desPerpRaw) < 0.01f)
                return ToLocalRotation(boneName, swungRot);
            var curPerp = PoseNormalize(curPerpRaw);
            var desPerp = PoseNormalize(desPerpRaw);
            float cosRoll = PoseDot(curPerp, desPerp);
            var crossRoll = PoseCross(curPerp, desPerp);
            // Atan2 of the sine, taken along targetDir, and the cosine gives a signed angle in
            // (-π, π].
            float rollAngle = MathF.Atan2(PoseDot(targetDir, crossRoll), cosRoll);
            // Only a full roll is unwrapped against the previous value for this bone. The stored
            // angle can drift past ±180° so consecutive frames do not jump by a full turn.
            if (rollFraction >= 0.999f)
            {
                float rollDeg = rollAngle * 57.295776f;
                if (_lastUnwrappedRollAngleDeg.TryGetValue(boneName, out var prevRollDeg))
                {
                    // The shortest step is used: for a previous angle of 170° and a new one of
                    // -175°, delta is -345 + 360 = 15, so the stored roll becomes 185°.
                    float delta = rollDeg - prevRollDeg;
                    while (delta > 180f) delta -= 360f;
                    while (delta < -180f) delta += 360f;
                    rollDeg = prevRollDeg + delta;
                }
                _lastUnwrappedRollAngleDeg[boneName] = rollDeg;
                rollAngle = rollDeg * 0.017453292f;
            }
            sb?.AppendLine($"  {boneName}: rollAxis=local{axisName} rollAngle={rollAngle:F4} curPerp=({curPerp.X:F3},{curPerp.Y:F3},{curPerp.Z:F3}) desPerp=({desPerp.X:F3},{desPerp.Y:F3},{desPerp.Z:F3})");
            float halfRoll = rollAngle * 0.5f;
            float sinHalf = MathF.Sin(halfRoll);
            float cosHalf = MathF.Cos(halfRoll);
            // Axis-angle quaternion (W first) about the target direction. Because the axis is the
            // bone direction itself, the roll does not move where the bone points.
            var rollRot = new RbfxQuaternion(cosHalf, targetDir.X * sinHalf, targetDir.Y * sinHalf, targetDir.Z * sinHalf);
            // A partial roll is reached by slerping from identity, for example a fraction of 0.5
            // gives half the angle. Partial rolls bypass the unwrapping history.
            if (rollFraction < 0.999f)
                rollRot = QuaternionSlerp(new RbfxQuaternion(1f, 0f, 0f, 0f), rollRot, rollFraction);
            var finalRot = QuaternionMultiply(rollRot, swungRot);
            var finalX = RotateVectorByQuaternion(new RbfxVector3(1f, 0f, 0f), finalRot);
            var finalY = RotateVectorByQuaternion(new RbfxVector3(0f, 1f, 0f), finalRot);
            var finalZ = RotateVectorByQuaternion(new RbfxVector3(0f, 0f, 1f), finalRot);
            sb?.AppendLine($"  {boneName}: finalRot lx=({finalX.X:F3},{finalX.Y:F3},{finalX.Z:F3}) ly=({finalY.X:F3},{finalY.Y:F3},{finalY.Z:F3}) lz=({finalZ.X:F3},{finalZ.Y:F3},{finalZ.Z:F3})");
            // The conjugate of the unit T-pose rotation is its inverse. The [Check] log applies
            // finalRot times this inverse to the rest direction and compares it with targetDir.
            var tPoseInv = new RbfxQuaternion(tPoseWorldRot.W, -tPoseWorldRot.X, -tPoseWorldRot.Y, -tPoseWorldRot.Z);
            var visualDir = RotateVectorByQuaternion(restDir, QuaternionMultiply(finalRot, tPoseInv));
            sb?.AppendLine($"  [Check] {boneName}: targetDir=({targetDir.X:F3},{targetDir.Y:F3},{targetDir.Z:F3}) visualDir=({visualDir.X:F3},{visualDir.Y:F3},{visualDir.Z:F3}) palmDir=({finalZ.X:F3},{finalZ.Y:F3},{finalZ.Z:F3})");
            return ToLocalRotation(boneName, finalRot);
        }

        /// <summary>
        /// Thigh rotation made of a swing from the rest thigh to the target thigh plus a roll about
        /// the thigh. The roll turns the knee hinge axis, thigh × shin, toward the target plane.
        /// Returns null only if the bone has no T-pose rotation.
        /// </summary>
        RbfxQuaternion? ComputeThighLocalRotWithHingeAxis(string boneName, RbfxVector3 restThighDir, RbfxVector3 restShinDir, RbfxVector3 targetThighDir, RbfxVector3 targetShinDir, StringBuilder? sb)
        {
            if (!_tPoseWorldRotations.TryGetValue(boneName, out var tPoseWorldRot))
                return null;
            var restThigh = PoseNormalize(restThighDir);
            var targetThigh = PoseNormalize(targetThighDir);
            var swing = RotationFromTo(restThigh, targetThigh);
            var swungRot = QuaternionMultiply(swing, tPoseWorldRot);
            // The hinge axes are the cross products of thigh and shin. They are too short to use
            // when the leg is nearly straight.
            var restHingeRaw = PoseCross(restThigh, PoseNormalize(restShinDir));
            var desiredHingeRaw = PoseCross(targetThigh, PoseNormalize(targetShinDir));
            float restHingeLen = PoseLength(restHingeRaw);
            float desiredHingeLen = PoseLength(desiredHingeRaw);
            float bendCos = PoseDot(targetThigh, PoseNormalize(targetShinDir));
            float bendDeg = MathF.Acos(MathF.Max(-1f, MathF.Min(1f, bendCos))) * 57.295776f;
            // Below 5° of bend the hinge direction is not meaningful, so only the swing is
            // applied.
            if (restHingeLen < 0.01f || desiredHingeLen < 0.01f || bendDeg < 5f)
            {
                sb?.AppendLine($"  {boneName}: hinge degenerate or bendDeg={bendDeg:F1}<5, roll=0");
                return ToLocalRotation(boneName, swungRot);
            }
            var restHingeAxis = PoseNormalize(restHingeRaw);
            var desiredHingeAxis = PoseNormalize(desiredHingeRaw);
            var swungHingeAxis = RotateVectorByQuaternion(restHingeAxis, swing);
            // The desired hinge is flipped into the same hemisphere as the swung rest hinge, so
            // the roll takes the short way instead of a half turn.
            if (PoseDot(swungHingeAxis, desiredHingeAxis) < 0f)
                desiredHingeAxis = new RbfxVector3(-desiredHingeAxis.X, -desiredHingeAxis.Y, -desiredHingeAxis.Z);
            // Both hinges are projected perpendicular to the thigh before the signed roll angle is
            // measured, as in the palm roll.
            float curAlong = PoseDot(swungHingeAxis, targetThigh);
            var curPerpRaw = new RbfxVector3(swungHingeAxis.X - targetThigh.X * curAlong, swungHingeAxis.Y - targetThigh.Y * curAlong, swungHingeAxis.Z - targetThigh.Z * curAlong);
            float desAlong = PoseDot(desiredHingeAxis, targetThigh);
            var desPerpRaw = new RbfxVector3(desiredHingeAxis.X - targetThigh.X * desAlong, desiredHingeAxis.Y - targetThigh.Y * desAlong, desiredHingeAxis.Z - targetThigh.Z * desAlong);
            if (PoseLength(curPerpRaw) < 0.01f || PoseLength(desPerpRaw) < 0.01f)
                return ToLocalRotation(boneName, swungRot);
            var curPerp = PoseNormalize(curPerpRaw);
            var desPerp = PoseNormalize(desPerpRaw);
            float cosRoll = PoseDot(curPerp, desPerp);
            var crossRoll = PoseCross(curPerp, desPerp);
            float rawRoll = MathF.Atan2(PoseDot(targetThigh, crossRoll), cosRoll);
            // Smoothstep weight from 5° to 30° of bend: 15° gives ramp 0.4 and weight 0.16 × 2.2 =
            // 0.352. Nearly straight legs get little roll, and 30° or more gets the full roll.
            float ramp = MathF.Max(0f, MathF.Min(1f, (bendDeg - 5f) / 25f));
            float weight = ramp * ramp * (3f - 2f * ramp);
            float appliedRoll = rawRoll * weight;
            sb?.AppendLine($"  {boneName}: hinge restHingeAxis=({restHingeAxis.X:F3},{restHingeAxis.Y:F3},{restHingeAxis.Z:F3}) desiredHingeAxis=({desiredHingeAxis.X:F3},{desiredHingeAxis.Y:F3},{desiredHingeAxis.Z:F3}) bendDeg={bendDeg:F1} rawRollDeg={rawRoll * 57.295776f:F1} weight={weight:F2} appliedRollDeg={appliedRoll * 57.295776f:F1}");
            float halfRoll = appliedRoll * 0.5f;
            float sinHalf = MathF.Sin(halfRoll);
            float cosHalf = MathF.Cos(halfRoll);
            // The roll is about the target thigh direction and pre-multiplied onto the swung
            // rotation, so the thigh still points at the target.
            var finalRot = QuaternionMultiply(new RbfxQuaternion(cosHalf, targetThigh.X * sinHalf, targetThigh.Y * sinHalf, targetThigh.Z * sinHalf), swungRot);
            return ToLocalRotation(boneName, finalRot);
        }

        /// <summary>
        /// Limits an angle to [minDeg, maxDeg]. Inside a margin of softMarginDeg from each limit,
        /// values are eased with smoothstep instead of cut off.
        /// </summary>
        static float SoftClampDeg(float valueDeg, float minDeg, float maxDeg, float softMarginDeg)
        {
            // A zero or negative margin falls back to a hard clamp.
            if (softMarginDeg <= 0f)
                return MathF.Max(minDeg, MathF.Min(maxDeg, valueDeg));
            float softMin = minDeg + softMarginDeg;
            float softMax = maxDeg - softMarginDeg;
            // For a range of -10..150 with a margin of 20, softMax is 130. An input of 135 gives
            // over 0.25 and eased 0.156, returning 133.1. Any input of 150 or more returns 150.
            if (valueDeg > softMax)
            {
                float over = MathF.Max(0f, MathF.Min(1f, (valueDeg - softMax) / softMarginDeg));
                float eased = over * over * (3f - 2f * over);
                return softMax + eased * (maxDeg - softMax);
            }
            // The lower side mirrors this: values below softMin ease down toward minDeg and never
            // go past it.
            if (valueDeg < softMin)
            {
                float under = MathF.Max(0f, MathF.Min(1f, (softMin - valueDeg) / softMarginDeg));
                float eased = under * under * (3f - 2f * under);
                return softMin - eased * (softMin - minDeg);
            }
            return valueDeg;
        }

        /// <summary>
        /// Shin rotation expressed relative to the thigh rather than in world space. Whatever roll
        /// the thigh receives carries the shin's hinge along with it. Only the bend about the knee
        /// hinge is set, and it is clamped to the given range in degrees. Returns null if the
        /// T-pose rotations are missing or the geometry is degenerate.
        /// </summary>
        RbfxQuaternion? ComputeShinLocalRotInheritingThighRoll(string shinBoneName, string thighBoneName, RbfxVector3 restThighDir, RbfxVector3 restShinDir, RbfxVector3 targetThighDir, RbfxVector3 targetShinDir, StringBuilder? sb, float minAdditionalDeg = -180f, float maxAdditionalDeg = 180f, float softMarginDeg = 0f)
        {
            if (!_tPoseWorldRotations.TryGetValue(thighBoneName, out var tPoseThighRot) ||
                !_tPoseWorldRotations.TryGetValue(shinBoneName, out var tPoseShinRot))
                return null;
            var restThigh = PoseNormalize(restThighDir);
            var restShin = PoseNormalize(restShinDir);
            var targetThigh = PoseNormalize(targetThighDir);
            var targetShin = PoseNormalize(targetShinDir);
            var restHingeRaw = PoseCross(restThigh, restShin);
            float restHingeLen = PoseLength(restHingeRaw);
            if (restHingeLen < 0.01f)
            {
                sb?.AppendLine($"  {shinBoneName}: rest hinge degenerate (thigh/shin collinear), fallback");
                return null;
            }
            // The rest hinge is rotated into the thigh's T-pose frame, because the bend quaternion
            // is built in that frame.
            var restHinge = PoseScale(restHingeRaw, 1f / restHingeLen);
            var thighInv = new RbfxQuaternion(tPoseThighRot.W, -tPoseThighRot.X, -tPoseThighRot.Y, -tPoseThighRot.Z);
            var hingeInThigh = RotateVectorByQuaternion(restHinge, thighInv);
            // This is the shin's rest rotation relative to the thigh: the inverse T-pose thigh
            // rotation times the T-pose shin rotation.
            var restShinLocal = QuaternionMultiply(thighInv, tPoseShinRot);
            var thighSwing = RotationFromTo(restThigh, targetThigh);
            var targetHinge = PoseNormalize(RotateVectorByQuaternion(restHinge, thighSwing));
            float restCos = PoseDot(restThigh, restShin);
            var restCross = PoseCross(restThigh, restShin);
            // The signed rest angle from thigh to shin about the rest hinge. The target angle
            // below is measured the same way, so only their difference is applied.
            float restAngle = MathF.Atan2(PoseDot(restHinge, restCross), restCos);
            float shinAlong = PoseDot(targetShin, targetHinge);
            // The target shin is projected into the plane perpendicular to the swung hinge. Any
            // sideways component is dropped, because the knee bends only about the hinge.
            var shinInPlaneRaw = new RbfxVector3(targetShin.X - targetHinge.X * shinAlong, targetShin.Y - targetHinge.Y * shinAlong, targetShin.Z - targetHinge.Z * shinAlong);
            float shinInPlaneLen = PoseLength(shinInPlaneRaw);
            if (shinInPlaneLen < 0.01f)
            {
                sb?.AppendLine($"  {shinBoneName}: target hinge-plane projection degenerate, bend=rest (fallback)");
                return null;
            }
            var shinInPlane = PoseScale(shinInPlaneRaw, 1f / shinInPlaneLen);
            float targetCos = PoseDot(targetThigh, shinInPlane);
            var targetCross = PoseCross(targetThigh, shinInPlane);
            float targetAngle = MathF.Atan2(PoseDot(targetHinge, targetCross), targetCos);
            float signedBendDeg = (targetAngle - restAngle) * 57.295776f;
            // The extra bend beyond rest is clamped. For example, a rest angle of 20° and a target
            // of 110° give 90° before clamping.
            float clampedBendDeg = SoftClampDeg(signedBendDeg, minAdditionalDeg, maxAdditionalDeg, softMarginDeg);
            float halfBend = clampedBendDeg * 0.017453292f * 0.5f;
            float sinHalf = MathF.Sin(halfBend);
            float cosHalf = MathF.Cos(halfBend);
            // The bend rotation about the thigh-local hinge is pre-multiplied onto the rest
            // shin-local rotation and returned without ToLocalRotation.
            var shinLocal = QuaternionMultiply(new RbfxQuaternion(cosHalf, hingeInThigh.X * sinHalf, hingeInThigh.Y * sinHalf, hingeInThigh.Z * sinHalf), restShinLocal);
            bool clamped = MathF.Abs(clampedBendDeg - signedBendDeg) > 0.05f;
            sb?.AppendLine($"  {shinBoneName}: hinge restAngleDeg={restAngle * 57.295776f:F1} targetAngleDeg={targetAngle * 57.295776f:F1} signedBendDeg={signedBendDeg:F1} clampedBendDeg={clampedBendDeg:F1}{(clamped ? " [CLAMPED]" : "")}");
            return shinLocal;
        }

        /// <summary>
        /// Converts a rotation matrix given as three column vectors into a quaternion with W first.
        /// Each element name pairs a column with a component, and the matrix is assumed to be
        /// orthonormal.
        /// </summary>
        static RbfxQuaternion MatrixColumnsToQuaternion(RbfxVector3 col0, RbfxVector3 col1, RbfxVector3 col2)
        {
            var m00 = col0.X; var m01 = col0.Y; var m02 = col0.Z;
            var m10 = col1.X; var m11 = col1.Y; var m12 = col1.Z;
            var m20 = col2.X; var m21 = col2.Y; var m22 = col2.Z;
            var trace = m00 + m11 + m22;
            // When the trace is positive, W is the largest component and is derived directly from
            // it.
            if (trace > 0f)
            {
                float s = 0.5f / MathF.Sqrt(trace + 1f);
                return new RbfxQuaternion(0.25f / s, (m12 - m21) * s, (m20 - m02) * s, (m01 - m10) * s);
            }
            // Otherwise the branch uses the largest diagonal element, so the square root and the
            // divisor stay well away from zero.
            if (m00 > m11 && m00 > m22)
            {
                float s = 2f * MathF.Sqrt(1f + m00 - m11 - m22);
                return new RbfxQuaternion((m12 - m21) / s, 0.25f * s, (m10 + m01) / s, (m20 + m02) / s);
            }
            if (m11 > m22)
            {
                float s = 2f * MathF.Sqrt(1f + m11 - m00 - m22);
                return new RbfxQuaternion((m20 - m02) / s, (m10 + m01) / s, 0.25f * s, (m21 + m12) / s);
            }
            float s2 = 2f * MathF.Sqrt(1f + m22 - m00 - m11);
            return new RbfxQuaternion((m01 - m10) / s2, (m20 + m02) / s2, (m21 + m12) / s2, 0.25f * s2);
        }
    }
}
