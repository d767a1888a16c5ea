/*
 * Drives a 3D character from recorded pose frames and hosts the page's pose controls.
 * ApplyPoseFrame maps one frame's landmarks into world space and moves the root so the hip
 * midpoint follows the recording. It then turns the spine by the smallest rotation away from the
 * T-pose torso direction, walks PoseLimbSegments to set each limb bone and spread roll onto twist
 * bones, and refreshes the overlays. Everything depends on state captured from the model's T-pose
 * (_tPoseWorldPositions, _tPoseWorldRotations, the hip and shoulder midpoints,
 * _normalizedRootPosition), so frames only change bones once a model is loaded and that capture
 * exists. The handlers load a sequence from JSON, start or stop playback, store slider and switch
 * values, and toggle the overlays.
 */
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class RbfxTestPage
{
    /// <summary>
    /// Applies one frame in a fixed order: root position, then spine, then limbs, then overlays. A
    /// landmark is used only when its InFrameLikelihood is at least 0.5; a part whose landmarks or
    /// T-pose data are missing is left at its previous rotation rather than reset.
    /// </summary>
    private void ApplyPoseFrame(Pose.PoseFrameEntry frame)
    {
        // Keys landmarks by Type for lookup by name; ToDictionary throws if a frame holds two
        // landmarks of the same Type.
        var landmarks = frame.Landmarks.ToDictionary(lm => lm.Type);
        // Detailed logging happens once per frame index: replaying the same index back to back
        // logs nothing new, but a different index (including a loop back to frame 0) logs again.
        bool logThisFrame = frame.Index != _poseLastLoggedFrameIdx;
        if (logThisFrame) _poseLastLoggedFrameIdx = frame.Index;

        // ── ルート位置（X/Y）調整: LeftHip + RightHip 中点 ────────────────────
        // Z は正規化後のルート位置を保持し、X/Y のみ ML Kit の腰中点に合わせて移動する。
        if (_tPoseWorldPositions.Count > 0 &&
            landmarks.TryGetValue("LeftHip", out var mlLH) &&
            landmarks.TryGetValue("RightHip", out var mlRH) &&
            mlLH.InFrameLikelihood >= 0.5f && mlRH.InFrameLikelihood >= 0.5f)
        {
            // Landmarks go through LandmarkToWorld and then through this per-frame scale and
            // offset, the same mapping the torso block uses. For example, hips at (0.2,1.0) and
            // (-0.2,1.0) average to (0,1); with scale 2 and offset (0.5,0,3) the hip midpoint
            // becomes (0.5,2,3).
            var (scale, offset) = ComputeSkeletonScaleOffset(landmarks);
            var mlLHWorld = LandmarkToWorld(mlLH);
            var mlRHWorld = LandmarkToWorld(mlRH);
            var mlHipMidWorld = new RbfxVector3((mlLHWorld.X + mlRHWorld.X) * 0.5f,
                                                (mlLHWorld.Y + mlRHWorld.Y) * 0.5f, 0f);
            // ML Kit hip中点をスケルトン空間→ワールドへ変換
            var mlkitHipWorld = new RbfxVector3(offset.X + mlHipMidWorld.X * scale,
                                                 offset.Y + mlHipMidWorld.Y * scale, offset.Z);

            // delta = ML Kit hip - Tポーズ hip（X/Y のみ使用）
            var rawDelta = PoseSubtract(mlkitHipWorld, _tPoseHipMidWorld);
            // Only X and Y of the difference are used, so the root never moves in depth and keeps
            // the Z of the normalized root position.
            float deltaX = rawDelta.X;
            float deltaY = rawDelta.Y;
            var delta = new RbfxVector3(deltaX, deltaY, 0f);
            var newRoot = new RbfxVector3(
                _normalizedRootPosition.X + delta.X,
                _normalizedRootPosition.Y + delta.Y,
                _normalizedRootPosition.Z);

            // Sets the character root, not the hip bone, so the whole body shifts by the hip
            // offset while the bone rotations below are applied relative to it.
            RbfxBridge.NodeSetPosition(demoNodeHandle_, newRoot);

            if (logThisFrame)
            {
                LogManaged($"[Pose] HipAlign: mlKitHipWorld=({mlkitHipWorld.X:F3},{mlkitHipWorld.Y:F3}) " +
                           $"modelHipMid=({_tPoseHipMidWorld.X:F3},{_tPoseHipMidWorld.Y:F3}) " +
                           $"rawDelta=({rawDelta.X:F3},{rawDelta.Y:F3}) " +
                           $"delta=({delta.X:F3},{delta.Y:F3}) " +
                           $"newRoot=({newRoot.X:F3},{newRoot.Y:F3})");
            }
        }

        // ── 体幹（Spine）回転: T-pose体幹方向 → ML Kit 体幹方向 ────────────
        if (_tPoseWorldRotations.TryGetValue("Spine", out var tSpineRotInitWorld) &&
            landmarks.TryGetValue("LeftShoulder", out var mlLS2) &&
            landmarks.TryGetValue("RightShoulder", out var mlRS2) &&
            landmarks.TryGetValue("LeftHip", out var mlLH2) &&
            landmarks.TryGetValue("RightHip", out var mlRH2) &&
            mlLS2.InFrameLikelihood >= 0.5f && mlRS2.InFrameLikelihood >= 0.5f &&
            mlLH2.InFrameLikelihood >= 0.5f && mlRH2.InFrameLikelihood >= 0.5f)
        {
            // The recomputed scale and offset equal those from the root block because they come
            // from the same landmarks.
            var (torsoScale, torsoOffset) = ComputeSkeletonScaleOffset(landmarks);
            var mlkitShoulderMidScaled = new RbfxVector3(
                (LandmarkToWorld(mlLS2).X + LandmarkToWorld(mlRS2).X) * 0.5f,
                (LandmarkToWorld(mlLS2).Y + LandmarkToWorld(mlRS2).Y) * 0.5f, 0f);
            // Both midpoints receive torsoOffset.Z, so the recorded torso direction always has
            // zero Z. The spine therefore only follows lean in the image plane, whereas the T-pose
            // direction may keep some depth.
            var mlkitShoulderMid = new RbfxVector3(
                torsoOffset.X + mlkitShoulderMidScaled.X * torsoScale,
                torsoOffset.Y + mlkitShoulderMidScaled.Y * torsoScale, torsoOffset.Z);
            var mlkitHipMidScaled = new RbfxVector3(
                (LandmarkToWorld(mlLH2).X + LandmarkToWorld(mlRH2).X) * 0.5f,
                (LandmarkToWorld(mlLH2).Y + LandmarkToWorld(mlRH2).Y) * 0.5f, 0f);
            var mlkitHipMid = new RbfxVector3(
                torsoOffset.X + mlkitHipMidScaled.X * torsoScale,
                torsoOffset.Y + mlkitHipMidScaled.Y * torsoScale, torsoOffset.Z);
            var mlTorsoDir = PoseSubtract(mlkitShoulderMid, mlkitHipMid);
            // 0.1 m serves as the minimum torso length; a shorter vector is
            // ignored, which avoids normalizing a near-zero direction that would give an unstable
            // rotation.
            if (PoseLength(mlTorsoDir) > 0.1f)
            {
                // ── 最小回転計算 ──
                // Tポーズ時の Spine ワールド回転に対して、ML Kit 体幹方向への最小回転を求める。
                var torsoMidDir = PoseNormalize(mlTorsoDir);
                var tDir = PoseNormalize(PoseSubtract(_tPoseShoulderMidWorld, _tPoseHipMidWorld));
                // RotationFromTo gives the smallest rotation between the two unit directions.
                // Applied as the left operand to the T-pose world rotation, it yields the spine's
                // new world rotation, which ToLocalRotation turns into a parent-relative one for
                // NodeSetRotation.
                var spineDeltaWorld = RotationFromTo(tDir, torsoMidDir);
                var updatedSpineWorld = QuaternionMultiply(spineDeltaWorld, tSpineRotInitWorld);
                var localRot = ToLocalRotation("Spine", updatedSpineWorld);

                // The bone is searched recursively under the character node by name on every
                // frame; if it is missing, the rotation is computed but not applied.
                if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, "Spine", true, out var spineHandle))
                {
                    RbfxBridge.NodeSetRotation(spineHandle, localRot);
                    if (logThisFrame)
                    {
                        LogManaged($"[Pose] TorsoAlign: tPoseDir=({tDir.X:F3},{tDir.Y:F3},{tDir.Z:F3}) " +
                                   $"mlKitDir=({torsoMidDir.X:F3},{torsoMidDir.Y:F3},{torsoMidDir.Z:F3})");
                    }
                }
            }
        }

        // ── 四肢回転計算とT-pose回転の修正 ─────────────────────────────────────
        int applied = 0, skipLH = 0, skipTP = 0, skipTN = 0;
        foreach (var seg in PoseLimbSegments)
        {
            if (!landmarks.TryGetValue(seg.StartLandmark, out var lmStart) ||
                !landmarks.TryGetValue(seg.EndLandmark, out var lmEnd))
            { continue; }
            if (lmStart.InFrameLikelihood < 0.5f || lmEnd.InFrameLikelihood < 0.5f)
            { skipLH++; continue; }
            if (!_tPoseWorldPositions.TryGetValue(seg.BoneName, out var tWorldStart) ||
                !_tPoseWorldPositions.TryGetValue(seg.EndBoneName, out var tWorldEnd) ||
                !_tPoseWorldRotations.TryGetValue(seg.BoneName, out var tSegRotWorld))
            { skipTP++; continue; }

            // ML Kit の方向ベクトル（ワールドスケール）
            var mlDir = PoseNormalize(PoseSubtract(LandmarkToWorld(lmEnd), LandmarkToWorld(lmStart)));
            // Tポーズの方向ベクトル
            var tDir = PoseNormalize(PoseSubtract(tWorldEnd, tWorldStart));

            // ── 足 (Foot1) は水平面に投影した方向で回転を求める ──
            if (seg.BoneName == "Foot1_L" || seg.BoneName == "Foot1_R")
            {
                // Dropping Y leaves only the horizontal heading, so foot pitch is ignored. If
                // either flattened vector is shorter than 0.01 (the foot points almost straight up
                // or down), the full 3D directions are kept.
                var tDirFlat = new RbfxVector3(tDir.X, 0f, tDir.Z);
                var mlDirFlat = new RbfxVector3(mlDir.X, 0f, mlDir.Z);
                if (PoseLength(tDirFlat) > 0.01f && PoseLength(mlDirFlat) > 0.01f)
                {
                    tDir = PoseNormalize(tDirFlat);
                    mlDir = PoseNormalize(mlDirFlat);
                }
            }

            if (logThisFrame)
            {
                // Logs how closely the rest direction matches the bone's local Y axis in the
                // T-pose; a dot near 1 means the bone points along +Y.
                var localY = RotateVectorByQuaternion(new RbfxVector3(0f, 1f, 0f), tSegRotWorld);
                LogManaged($"[BoneAxis] {seg.BoneName}: restDir=({tDir.X:F3},{tDir.Y:F3},{tDir.Z:F3}) " +
                           $"localY=({localY.X:F3},{localY.Y:F3},{localY.Z:F3}) dot={PoseDot(tDir, localY):F3}");
            }

            // ── 主軸ロール用ヒント方向（ヒントランドマークから求める）──
            RbfxVector3? hintWorld = null;
            // The hint gives a roll reference around the limb axis. It stays null when the segment
            // has no hint landmark or that landmark's likelihood is under 0.5, and then the palm
            // and twist steps below are skipped.
            if (!string.IsNullOrEmpty(seg.HintLandmark) &&
                landmarks.TryGetValue(seg.HintLandmark, out var hintLm) &&
                hintLm.InFrameLikelihood >= 0.5f)
            {
                RbfxVector3 hint;
                if (seg.UseEndRelativeHint)
                {
                    var o = LandmarkToWorld(lmEnd);
                    var b = PoseSubtract(LandmarkToWorld(hintLm), o);
                    // The end-relative hint is the limb direction crossed with the vector from the
                    // end landmark to the hint landmark, which is perpendicular to both.
                    hint = PoseCross(mlDir, b);
                }
                else
                {
                    var o = LandmarkToWorld(lmStart);
                    var b = PoseSubtract(LandmarkToWorld(lmEnd), o);
                    var c = PoseSubtract(LandmarkToWorld(hintLm), o);
                    // Otherwise the hint is the normal of the plane through the start, end and
                    // hint landmarks.
                    hint = PoseCross(b, c);
                }
                if (seg.NegateMainRollHint)
                {
                    // NegateMainRollHint flips the cross-product result before its length check,
                    // so it also affects the fallback below only through that check.
                    hint = new RbfxVector3(-hint.X, -hint.Y, -hint.Z);
                }
                if (PoseLength(hint) > 0.01f)
                {
                    hintWorld = PoseNormalize(hint);
                }
                else
                {
                    // Fallback when the three points are nearly collinear: the end-to-hint vector
                    // minus its component along mlDir, which leaves the part perpendicular to the
                    // limb. NegateRollHint is applied only on this path.
                    RbfxVector3 side = PoseSubtract(LandmarkToWorld(lmEnd), LandmarkToWorld(hintLm));
                    float dot = PoseDot(side, mlDir);
                    var partial = new RbfxVector3(side.X - mlDir.X * dot, side.Y - mlDir.Y * dot, side.Z - mlDir.Z * dot);
                    if (PoseLength(partial) > 0.01f)
                    {
                        hintWorld = PoseNormalize(partial);
                        if (seg.NegateRollHint)
                            hintWorld = new RbfxVector3(-hintWorld.Value.X, -hintWorld.Value.Y, -hintWorld.Value.Z);
                    }
                }
            }

            // ── 親子関係の参照データ（Thigh / Shin / Foot）──
            (string, string, string)? highParentData = seg.BoneName switch
            {
                "Thigh_L" => ("LeftAnkle", "Shin_L", "Foot1_L"),
                "Thigh_R" => ("RightAnkle", "Shin_R", "Foot1_R"),
                _ => null
            };
            (string, string)? childParentData = seg.BoneName switch
            {
                "Shin_L" => ("LeftHip", "Thigh_L"),
                "Shin_R" => ("RightHip", "Thigh_R"),
                _ => null
            };
            (string, string)? limbParentData = seg.BoneName switch
            {
                "Foot1_L" => ("LeftKnee", "Shin_L"),
                "Foot1_R" => ("RightKnee", "Shin_R"),
                _ => null
            };

            // ローカル回転の算出
            RbfxQuaternion finalWorld;
            // Leg bones are tried first, in the order thigh, shin, foot; each branch needs its
            // extra landmark at likelihood 0.5 or more and the listed T-pose positions, otherwise
            // the next branch is tried. The thigh compares the T-pose shin-to-foot vector with the
            // recorded ankle-to-knee vector.
            if (highParentData is { } hpd &&
                landmarks.TryGetValue(hpd.Item1, out var hipLm) &&
                hipLm.InFrameLikelihood >= 0.5f &&
                _tPoseWorldPositions.TryGetValue(hpd.Item2, out var childWorld) &&
                _tPoseWorldPositions.TryGetValue(hpd.Item3, out var mainWorld))
            {
                var refDir = PoseSubtract(mainWorld, childWorld);
                var currDir = PoseSubtract(LandmarkToWorld(hipLm), LandmarkToWorld(lmEnd));
                var sb = new System.Text.StringBuilder();
                var result = ComputeThighLocalRotWithHingeAxis(
                    seg.BoneName, tDir, refDir, mlDir, currDir, sb);
                // Every helper returns null when it cannot produce a rotation; each branch then
                // falls back to the plain swing: minimal rotation onto mlDir, applied to the
                // T-pose world rotation, then made local.
                finalWorld = result.HasValue ? result.Value : ToLocalRotation(seg.BoneName,
                    QuaternionMultiply(RotationFromTo(tDir, mlDir), tSegRotWorld));
            }
            else if (childParentData is { } cpd &&
                landmarks.TryGetValue(cpd.Item1, out var childSCLm) &&
                childSCLm.InFrameLikelihood >= 0.5f &&
                _tPoseWorldPositions.TryGetValue(cpd.Item2, out var shinMainWorld))
            {
                // The shin compares the T-pose thigh-to-shin vector with the recorded hip-to-knee
                // vector, and is given its parent thigh's name.
                var refDir2 = PoseSubtract(tWorldStart, shinMainWorld);
                var currDir2 = PoseSubtract(LandmarkToWorld(lmStart), LandmarkToWorld(childSCLm));
                var sb = new System.Text.StringBuilder();
                var result = ComputeShinLocalRotInheritingThighRoll(
                    seg.BoneName, cpd.Item2, refDir2, tDir, currDir2, mlDir, sb,
                    -180f, 180f, 0f);
                finalWorld = result.HasValue ? result.Value :
                    ToLocalRotation(seg.BoneName, QuaternionMultiply(RotationFromTo(tDir, mlDir), tSegRotWorld));
            }
            else if (limbParentData is { } lpd &&
                landmarks.TryGetValue(lpd.Item1, out var kneeLm) &&
                kneeLm.InFrameLikelihood >= 0.5f &&
                _tPoseWorldPositions.TryGetValue(lpd.Item2, out var footShinWorld))
            {
                var refDir3 = PoseSubtract(tWorldStart, footShinWorld);
                var currDir3 = PoseSubtract(LandmarkToWorld(lmStart), LandmarkToWorld(kneeLm));
                var sb = new System.Text.StringBuilder();
                // The foot uses the same helper as the shin, with the knee-to-ankle vectors and
                // the shin as parent, but with different trailing arguments.
                var result = ComputeShinLocalRotInheritingThighRoll(
                    seg.BoneName, lpd.Item2, refDir3, tDir, currDir3, mlDir, sb,
                    -55f, 25f, 10f);
                finalWorld = result.HasValue ? result.Value :
                    ToLocalRotation(seg.BoneName, QuaternionMultiply(RotationFromTo(tDir, mlDir), tSegRotWorld));
            }
            else if (hintWorld is { } hw)
            {
                var sb = new System.Text.StringBuilder();
                // Non-leg segments that have a roll hint use the palm helper with the end bone
                // name and the hint direction.
                var result = ComputeBoneLocalRotWithPalm(
                    seg.BoneName, seg.EndBoneName, mlDir, hw, sb, 1f);
                finalWorld = result.HasValue ? result.Value :
                    ToLocalRotation(seg.BoneName, QuaternionMultiply(RotationFromTo(tDir, mlDir), tSegRotWorld));
            }
            else
            {
                // With no hint and no leg data, the bone only swings onto the recorded direction
                // and its roll stays as in the T-pose.
                var deltaRot = RotationFromTo(tDir, mlDir);
                var newWorldRot = QuaternionMultiply(deltaRot, tSegRotWorld);
                finalWorld = ToLocalRotation(seg.BoneName, newWorldRot);
            }

            if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, seg.BoneName, true, out var boneHandle))
            {
                var setRc = RbfxBridge.NodeSetRotation(boneHandle, finalWorld);
                // A missing bone node and a failed NodeSetRotation both count toward skipTN.
                if (setRc == RbfxApiResult.Ok) applied++; else skipTN++;

                if (logThisFrame)
                {
                    // Reads the rotation back, along with the parent's name, so the log can show
                    // whether the engine kept the value that was set.
                    RbfxBridge.NodeGetRotation(boneHandle, out var readback);
                    RbfxBridge.NodeGetParent(boneHandle, out var parentH);
                    RbfxBridge.NodeGetName(parentH, out var parentName);
                    var tRot = _tPoseWorldRotations.TryGetValue(seg.BoneName, out var tr) ? tr : default;
                    LogManaged($"[Pose] {seg.BoneName}: restDir=({tDir.X:F2},{tDir.Y:F2},{tDir.Z:F2}) targetDir=({mlDir.X:F2},{mlDir.Y:F2},{mlDir.Z:F2}) " +
                               $"tRot=({tRot.W:F3},{tRot.X:F3},{tRot.Y:F3},{tRot.Z:F3}) " +
                               $"localRot=({finalWorld.W:F3},{finalWorld.X:F3},{finalWorld.Y:F3},{finalWorld.Z:F3}) " +
                               $"readback=({readback.W:F3},{readback.X:F3},{readback.Y:F3},{readback.Z:F3}) " +
                               $"parent={parentName} rc={setRc}");
                }

                // twist 骨: 主軸の最小回転に、アンラップ済みロール角の一部
                // （1本なら 1/2、2本なら 1/3・2/3）を ML Kit 方向軸回りに加える
                if (!string.IsNullOrEmpty(seg.TwistBoneName) && hintWorld != null)
                {
                    {
                        // completeRot is the plain swing in world space whatever branch set the
                        // main bone; each twist bone starts from it and adds its share of roll.
                        var completeRot = QuaternionMultiply(RotationFromTo(tDir, mlDir), tSegRotWorld);
                        // The unwrapped roll angle is read per main bone from
                        // _lastUnwrappedRollAngleDeg; when no entry exists, the twist bones take
                        // the swing with no extra roll.
                        bool hasAngle = _lastUnwrappedRollAngleDeg.TryGetValue(seg.BoneName, out var rawAngleDeg);
                        foreach (var (tn, frac) in string.IsNullOrEmpty(seg.TwistBoneName2)
                            ? new[] { (seg.TwistBoneName, 0.5f) }
                            : new[] { (seg.TwistBoneName, 0.33333334f), (seg.TwistBoneName2, 0.6666667f) })
                        {
                            RbfxQuaternion twistLocal;

                            // map rotation value: angleDeg * fraction （生の値）
                            if (hasAngle)
                            {
                                // Each twist bone turns by angle times fraction around mlDir,
                                // built as the quaternion (cos h, axis·sin h) with h half the
                                // angle. Example: a 90° roll gives 45° on a single twist bone, or
                                // 30° and 60° on two; for 45°, h ≈ 0.3927 rad.
                                float halfRad = rawAngleDeg * frac * (MathF.PI / 180f) * 0.5f;
                                float s = MathF.Sin(halfRad);
                                float c = MathF.Cos(halfRad);
                                var twistWorldQuat = new RbfxQuaternion(
                                    c, mlDir.X * s, mlDir.Y * s, mlDir.Z * s);

                                // The roll is applied as the left operand, so it turns around the
                                // world-space limb axis after the swing.
                                var twistWorld = QuaternionMultiply(twistWorldQuat, completeRot);
                                twistLocal = ToLocalRotation(tn, twistWorld);
                            }
                            else
                            {
                                twistLocal = ToLocalRotation(tn, completeRot);
                            }

                            // Debug: 固定角でひねりを上書き
                            if (DebugForceTwistOverrideDeg.HasValue)
                            {
                                // When DebugForceTwistOverrideDeg has a value, it replaces the
                                // computed twist with the full fixed angle, not scaled by the
                                // fraction, so both twist bones get the same roll.
                                float halfRad = DebugForceTwistOverrideDeg.Value * (MathF.PI / 180f) * 0.5f;
                                float s = MathF.Sin(halfRad);
                                float c = MathF.Cos(halfRad);
                                var twistWorldQuat = new RbfxQuaternion(
                                    c, mlDir.X * s, mlDir.Y * s, mlDir.Z * s);
                                var twistWorld = QuaternionMultiply(twistWorldQuat, completeRot);
                                twistLocal = ToLocalRotation(tn, twistWorld);
                            }

                            if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, tn, true, out var twistHandle))
                            {
                                RbfxBridge.NodeSetRotation(twistHandle, twistLocal);

                                // Twist Bone law consistency logging (Yaw-pitch factorization vs twist)
                                if (_tPoseWorldRotations.TryGetValue(seg.BoneName, out var tRotParent) &&
                                    _tPoseWorldRotations.TryGetValue(tn, out var tRotChild) &&
                                    RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, seg.BoneName, true, out var parentHandle) &&
                                    RbfxBridge.NodeGetWorldRotation(parentHandle, out var wParentNow) == RbfxApiResult.Ok &&
                                    RbfxBridge.NodeGetWorldRotation(twistHandle, out var wTwistNow) == RbfxApiResult.Ok)
                                {
                                    // Conjugates are used as inverses, which holds only for unit
                                    // quaternions.
                                    var invParent = new RbfxQuaternion(tRotParent.W, -tRotParent.X, -tRotParent.Y, -tRotParent.Z);
                                    var invChild = new RbfxQuaternion(tRotChild.W, -tRotChild.X, -tRotChild.Y, -tRotChild.Z);

                                    // Compares how far the main bone and the twist bone have each
                                    // turned from their T-pose world rotations; relAngle is the
                                    // size of the difference between those two changes.
                                    var qRel_t = QuaternionMultiply(wParentNow, invParent);
                                    var qBase_t = QuaternionMultiply(wTwistNow, invChild);
                                    var invQBaseT = new RbfxQuaternion(qBase_t.W, -qBase_t.X, -qBase_t.Y, -qBase_t.Z);
                                    var qDelta_t = QuaternionMultiply(qRel_t, invQBaseT);
                                    // Abs(W) treats q and -q as the same rotation, and Min(1, …)
                                    // keeps rounding above 1 from making Acos return NaN.
                                    float relAngle = 2f * MathF.Acos(MathF.Min(1f, MathF.Abs(qDelta_t.W))) * (180f / MathF.PI);
                                    float mainTestAngle = hasAngle ? rawAngleDeg : float.NaN;

                                    // Written every frame for every twist bone that passes the
                                    // checks, regardless of logThisFrame; when no roll angle
                                    // exists, both angles show as NaN.
                                    LogManaged($"[TwistDbg] {seg.BoneName} vs {tn}: unwrappedMain={mainTestAngle:F2}deg " +
                                               $"derivedTwist={(mainTestAngle * frac):F2}deg relAngle={relAngle:F2}deg");
                                }
                            }
                        }
                    }
                }
            }
            else { skipTN++; }
        }

        if (logThisFrame)
            LogManaged($"[Pose] frame={frame.Index} applied={applied} skipLikelihood={skipLH} skipTPose={skipTP} skipBone={skipTN}");

        // Overlays are refreshed after all bones are set, so they reflect this frame's pose.
        UpdateSkeletonOverlayFrame(frame);
        UpdateBoneOverlay();
    }

    // ── Pose UI イベントハンドラー ─────────────────────────────────────────────

    private async void LoadPoseJsonButton_Clicked(object? sender, EventArgs e)
    {
        // The picker title shows the pose capture folder as a hint; the file filter is set per
        // platform as a type identifier, an extension or a MIME type.
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = $"pose_*.json を選択  [{Storage.AppStoragePaths.PoseCaptures}]",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.MacCatalyst, new[] { "public.json" } },
                { DevicePlatform.iOS, new[] { "public.json" } },
                { DevicePlatform.WinUI, new[] { ".json" } },
                { DevicePlatform.Android, new[] { "application/json" } },
            })
        });

        // A null result means the picker was dismissed, and the current sequence is kept.
        if (result is null) return;
        try
        {
            var json = await File.ReadAllTextAsync(result.FullPath);
            // Names are matched case-insensitively. The field is assigned only after validation, so
            // a file that parses to null or to zero frames keeps the previously loaded sequence.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Pose.PoseSequenceData>(json, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Both null and an empty sequence show the same alert and stop before any status is
            // updated.
            if (loaded is null || loaded.FrameCount == 0)
            {
                await Ui.Dialogs.AlertAsync(this, "Pose JSON", "データが空またはフォーマットが不正です。", "OK");
                return;
            }
            _poseSequence = loaded;
            var msg = $"Pose読込完了: {_poseSequence.FrameCount}フレーム ({_poseSequence.PoseModel})";
            SetJawStatus(msg, pass: true);
            if (LmMorphStatusLabel is { } lbl) lbl.Text = msg;
        }
        catch (Exception ex)
        {
            // Read and parse errors are logged in full and shown as a dialog; since the assignment
            // did not finish, _poseSequence keeps its prior value.
            LogManaged($"[LoadPoseJson] error: {ex}");
            await Ui.Dialogs.AlertAsync(this, "Pose JSON 読込エラー", ex.Message, "OK");
        }
    }

    private void StartPosePlaybackButton_Clicked(object? sender, EventArgs e)
    {
        StartPosePlayback();
    }

    private void StopPosePlaybackButton_Clicked(object? sender, EventArgs e)
    {
        StopPosePlayback();
    }

    private void PoseDepthScaleSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // The slider's double is narrowed to float and the label shows it to two decimals; the
        // stored value is read elsewhere, not applied here.
        _poseDepthScale = (float)e.NewValue;
        if (PoseDepthScaleLabel is { } lbl) lbl.Text = _poseDepthScale.ToString("F2");
    }

    private void PoseYScaleSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        _poseYScale = (float)e.NewValue;
        if (PoseYScaleLabel is { } lbl) lbl.Text = _poseYScale.ToString("F2");
    }

    private void HeightScaleSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Only stores the scale; the label text itself says it takes effect at the next load. With
        // a native height of 160 cm and scale 1.10, the label reads "1.10 (160→176cm…)"; without a
        // native height, just the scale.
        _characterHeightScale = (float)e.NewValue;
        if (HeightScaleLabel is { } lbl)
            lbl.Text = _nativeHeightCm is { } hcm
                ? $"{_characterHeightScale:F2} ({hcm:F0}→{hcm * _characterHeightScale:F0}cm、次回読込時に適用)"
                : _characterHeightScale.ToString("F2");
    }

    private void HeadFollowsTorsoRatioSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        _headFollowsTorsoRatio = e.Value;
    }

    private void ArmsFollowTorsoRatioSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        _armsFollowTorsoRatio = e.Value;
    }

    private void ToggleSkeletonOverlayButton_Clicked(object? sender, EventArgs e)
    {
        // The bone overlay always follows the skeleton overlay's state.
        _skelOverlayEnabled = !_skelOverlayEnabled;
        _boneOverlayEnabled = _skelOverlayEnabled; // スケルトントグル = ボーンオーバーレイも表示
        if (_skelOverlayEnabled)
        {
            // The skeleton overlay is built from the captured T-pose positions, so with none the
            // toggle is undone and the method returns before visibility, camera or button text
            // change.
            if (_tPoseWorldPositions.Count == 0)
            {
                LogManaged("[SkelOverlay] T-pose not captured. Load a model first.");
                _skelOverlayEnabled = false;
                _boneOverlayEnabled = false;
                return;
            }
            // Overlays are rebuilt on every switch-on. The bone overlay is built only for a valid
            // character node; building shows just the cylinders it could place.
            BuildSkeletonOverlay();
            // ボーンオーバーレイはキャラクターノードが有効な場合のみ構築
            if (RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                BuildBoneOverlay();
        }
        // Visibility is set after building, so a freshly built overlay appears at once; when
        // switching off, the overlays are hidden but not rebuilt.
        SetSkeletonOverlayVisible(_skelOverlayEnabled);
        if (!_boneOverlayEnabled) SetBoneOverlayVisible(false);
        // オーバーレイ表示中はキャラクターのメッシュを非表示
        if (RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
            RbfxBridge.NodeSetVisible(demoNodeHandle_, !_skelOverlayEnabled);
        // カメラ再調整（オーバーレイへ注視 or 元のカメラへ復帰）
        if (_skelOverlayEnabled)
            FocusCameraOnSkeletonOverlay("skel-overlay-toggle");
        else
            TryReapplySelectedMdlCamera("skel-overlay-toggle");
        // The button text names the action the next press will take.
        if (sender is Button btn)
            btn.Text = _skelOverlayEnabled ? "MLPose+ボーン表示 OFF" : "MLPose+ボーン表示 ON";
        SetJawStatus(_skelOverlayEnabled ? "MLPose+ボーン表示: ON (メッシュ非表示)" : "MLPose+ボーン表示: OFF", pass: true);
    }
}
