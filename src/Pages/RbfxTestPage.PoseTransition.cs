/*
 * Moves a model's bones smoothly into a preset pose in four phases. First it records each target
 * bone's current rotation. Then it computes every bone's end rotation and applies it at once, so
 * later bones build on their parents' new state. Next it restores the start rotations and eases
 * toward the end rotations over 400 ms. Finally it logs the result and refreshes the bone and
 * skeleton overlays.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Audio;
using NorroRia.Pose;
using CommunityToolkit.Maui.Core.Primitives;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    private sealed class MeshPickerItem
    {
        public uint? GeometryIndex { get; init; }
        public string DisplayName { get; init; } = string.Empty;
    }

    private sealed record PoseLimbSegment(
        string StartLandmark,
        string EndLandmark,
        string BoneName,
        string EndBoneName,
        string HintLandmark = "",
        bool NegateRollHint = false,
        bool UseEndRelativeHint = false,
        string TwistBoneName = "",
        string TwistBoneName2 = "",
        bool NegateMainRollHint = false);

    /// <summary>
    /// The first matching flag decides how a bone is posed: MirrorL, then UseTPose, then otherwise
    /// the DX/DY/DZ direction. That direction gets the Hint palm vector when the hint is not all
    /// zeros.
    /// </summary>
    private record PoseBoneTarget(
        string Bone,
        string EndBone,
        float DX, float DY, float DZ,
        float HintX = 0f, float HintY = 0f, float HintZ = 0f,
        bool MirrorL = false,
        bool UseTPose = false);

    #region アニメーション回転プレビュー

    /// <summary>
    /// Targets are handled in array order, so a mirrored _R bone needs its _L counterpart listed
    /// earlier, and parents should come before children. The token stops the animation early; if it
    /// is already cancelled, the loop is skipped and only the log runs.
    /// </summary>
    private async Task ApplyPoseAndLogAsync((string Name, PoseBoneTarget[] Targets) pose, CancellationToken token)
    {
        const int AnimDurationMs = 400;

        // ① 各ボーンの現在の回転をアニメーション開始前にキャプチャ
        var startWorldRots = new Dictionary<string, RbfxQuaternion>();
        // Bones the node search cannot find get no start rotation and are never animated, though
        // phase two may still rotate them.
        foreach (var target in pose.Targets)
        {
            if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, target.Bone, true, out ulong boneH))
            {
                RbfxBridge.NodeGetRotation(boneH, out RbfxQuaternion wr);
                startWorldRots[target.Bone] = wr;
            }
        }

        // ② ミラー / ターゲット回転を事前計算しつつ、各ボーンを当フレームの FK 結果に即座にセットして終点ワールド回転を取得
        var targetLocalRots = new Dictionary<string, RbfxQuaternion>();
        var targetWorldRots = new Dictionary<string, RbfxQuaternion>();

        var logSb = new StringBuilder();
        logSb.AppendLine($"[PoseTest] '{pose.Name}'");
        foreach (var target in pose.Targets)
        {
            RbfxQuaternion? localRot = null;

            if (target.MirrorL)
            {
                // For example "Upper_arm_R" becomes "Upper_arm_L"; Replace swaps every "_R" in the
                // name.
                string lKey = target.Bone.Replace("_R", "_L");
                if (targetWorldRots.TryGetValue(lKey, out RbfxQuaternion lW))
                {
                    // Keeping W and X but negating Y and Z mirrors a rotation across the plane
                    // perpendicular to X.
                    var mirrW = new RbfxQuaternion(lW.W, lW.X, -lW.Y, -lW.Z);
                    localRot   = ToLocalRotation(target.Bone, mirrW);
                }
                else
                {
                    logSb.AppendLine($"  {target.Bone}: MirrorL — L counterpart {lKey} not found, skipping");
                    localRot   = null;
                }
            }
            else if (target.UseTPose)
            {
                if (_tPoseWorldRotations.TryGetValue(target.Bone, out RbfxQuaternion tWorld))
                    localRot = ToLocalRotation(target.Bone, tWorld);
                else
                    logSb.AppendLine($"  {target.Bone}: UseTPose — Tポーズ回転未キャプチャ, スキップ");
            }
            else
            {
                var dir  = PoseNormalize(new RbfxVector3(target.DX, target.DY, target.DZ));
                // An all-zero hint counts as no hint, so the plain direction solver is used.
                bool hasHint = target.HintX != 0f || target.HintY != 0f || target.HintZ != 0f;
                // Lower-arm bones blend the palm hint at half weight; all other bones use full
                // weight.
                float palmWeight = target.Bone.Contains("Lower_arm") ? 0.5f : 1f;
                localRot = hasHint
                    ? ComputeBoneLocalRotWithPalm(target.Bone, target.EndBone, dir,
                        PoseNormalize(new RbfxVector3(target.HintX, target.HintY, target.HintZ)), logSb, palmWeight)
                    : ComputeBoneTargetLocalRot(target.Bone, target.EndBone, dir, logSb);
            }

            if (localRot.HasValue)
            {
                targetLocalRots[target.Bone] = localRot.Value;
                // 当フレームの FK 計算用にボーンへ即座に適用
                if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, target.Bone, true, out ulong tHandle))
                {
                    // Setting the rotation now lets later children and mirrors read an up-to-date
                    // world rotation from this bone.
                    RbfxBridge.NodeSetRotation(tHandle, localRot.Value);
                    RbfxBridge.NodeGetWorldRotation(tHandle, out RbfxQuaternion tWorld);
                    targetWorldRots[target.Bone] = tWorld;
                }
            }
        }

        // ③ 全ボーンを開始回転に戻し、アニメーション開始状態にする
        foreach (var kv in startWorldRots)
        {
            if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, kv.Key, true, out ulong h))
                RbfxBridge.NodeSetRotation(h, kv.Value);
        }

        // ④ アニメーションループ（smoothStep イージング）
        var sw = Stopwatch.StartNew();
        while (!token.IsCancellationRequested)
        {
            // Time is clamped to 1. At 100 ms rawT is 0.25, so eased is 0.0625 × 2.5 = 0.15625; at
            // 200 ms both are 0.5.
            float rawT  = Math.Min(sw.ElapsedMilliseconds / (float)AnimDurationMs, 1f);
            float eased = rawT * rawT * (3f - 2f * rawT); // smoothStep

            foreach (var kv in targetLocalRots)
            {
                if (startWorldRots.TryGetValue(kv.Key, out var startW))
                {
                    // Slerps from the rotation captured in phase one to the target local rotation,
                    // applied through NodeSetRotation.
                    var rot = QuaternionSlerp(startW, kv.Value, eased);
                    if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, kv.Key, true, out ulong h))
                        RbfxBridge.NodeSetRotation(h, rot);
                }
            }

            // ボーンオーバーレイ更新
            if (_boneOverlayEnabled) UpdateBoneOverlay();

            // The break comes after the eased = 1 frame is applied, so bones always finish exactly
            // on target.
            if (rawT >= 1f) break;

            // Waiting 16 ms gives about 60 updates per second. Cancelling returns at once, without
            // logging or refreshing the skeleton.
            try { await Task.Delay(16, token); }
            catch (OperationCanceledException) { return; }
        }

        LogManaged(logSb.ToString());
        SetJawStatus($"PoseTest: {pose.Name}", true);

        // スケルトンオーバーレイ再有効化
        if (_skelOverlayEnabled)
        {
            _skelAlignToModel = true;
            // Uses the current pose frame, or else the first frame of the loaded sequence.
            var frame = _currentPoseFrame ?? _poseSequence?.Frames?.FirstOrDefault();
            if (frame != null) UpdateSkeletonOverlayFrame(frame);
            ScheduleNextFrame();
        }
    }

    #endregion
}
