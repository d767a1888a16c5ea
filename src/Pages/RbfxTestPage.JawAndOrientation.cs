/*
 * Holds the test page's handlers and helpers for cloth teardown, dynamic-mesh updates,
 * animated-model loading, the jaw, camera framing and model orientation. Jaw control first looks
 * for a morph and falls back to rotating a jaw bone. The morph index, the jaw bone node handle and
 * its base rotation are cached in fields after the first lookup, so later slider values reuse
 * them. Orientation helpers compare the model's vertex extents under a few candidate quaternions
 * and pick the one that makes the model tallest. Camera framing turns a bounding center and radius
 * into a camera position, look-at and clip range.
 */
using System.Runtime.InteropServices;
using NorroRia.Pose;
using RbfxMauiHost;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    /// <summary>
    /// Releases the cloth test objects in the order node, mesh, then simulation. Each handle is
    /// zeroed once released, so a second click finds nothing to free and only resets the cached
    /// fields and status.
    /// </summary>
    private void ClothStopTestButton_Clicked(object? sender, EventArgs e)
    {
        // Stepping is turned off before any of the handles below are released and zeroed.
        clothStepping_ = false;

        // Zero means no node exists. The component handle is cleared together with its node and
        // has no release call of its own.
        if (clothNodeHandle_ != 0)
        {
            RbfxBridge.DestroyNode(clothNodeHandle_);
            clothNodeHandle_ = 0;
            clothComponentHandle_ = 0;
        }
        if (clothMeshHandle_ != 0)
        {
            RbfxBridge.DynamicMeshRelease(clothMeshHandle_);
            clothMeshHandle_ = 0;
        }
        if (clothSimHandle_ != 0)
        {
            RbfxBridge.ClothRelease(clothSimHandle_);
            clothSimHandle_ = 0;
        }

        // Clears the tether and capsule data as well, so the next cloth test starts from empty
        // state rather than the previous bone bindings.
        clothParticleBuffer_ = null;
        clothTetherBoneNodeHandle_ = 0;
        clothCapsuleBoneNodeHandle_ = 0;
        clothTetherLocalOffsets_ = null;
        clothCapsuleHalfLength_ = 0f;
        ClothStopTestButton.IsEnabled = false;
        SetJawStatus("布シミュレーション停止・破棄OK", pass: true);
    }

    /// <summary>
    /// Reads the dynamic mesh's node position, enabled state and static-model snapshot, then reads
    /// geometry 0 back and logs its vertex bounds. It then looks up the main camera to measure the
    /// node-to-camera distance.
    /// </summary>
    private void LogDynamicMeshVisibilityDiagnostics(ulong nodeHandle, ulong componentHandle)
    {
        var worldApi = RbfxBridge.NodeGetWorldPosition(nodeHandle, out var nodeWorld);
        RbfxBridge.NodeGetEnabledEffective(nodeHandle, out _);

        var staticModelSnapshotApi = RbfxBridge.StaticModelGetStateSnapshot(componentHandle, out _, out _);

        // Geometry index 0 is read back, and the empty lambda ignores any log messages from the
        // helper.
        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(
                componentHandle,
                0,
                out var readConvertedVertices,
                out _,
                out _,
                _ => { }) == RbfxApiResult.Ok)
        {
            LogVertexBounds("[DynamicMeshDiag] readback", readConvertedVertices);
            for (var i = 0; i < readConvertedVertices.Count; i++)
            {
                _ = readConvertedVertices[i];
            }
        }

        // Without a main camera, or with a zero handle, nothing camera-related is queried.
        if (RbfxBridge.CameraGetMainNode(out var camHandle) != RbfxApiResult.Ok || camHandle == 0)
        {
            return;
        }

        var camWorldApi = RbfxBridge.NodeGetWorldPosition(camHandle, out var camWorld);
        RbfxBridge.NodeGetWorldRotation(camHandle, out _);
        var camSnapshotApi = RbfxBridge.CameraGetStateSnapshot(camHandle, out _);
        // The distance is formed only when both world positions were read successfully.
        if (worldApi == RbfxApiResult.Ok && camWorldApi == RbfxApiResult.Ok)
        {
            var dx = nodeWorld.X - camWorld.X;
            var dy = nodeWorld.Y - camWorld.Y;
            var dz = nodeWorld.Z - camWorld.Z;
            _ = MathF.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }

    /// <summary>
    /// Needs the mesh from the create test. Each click rewrites the four quad corners one band
    /// higher than the last.
    /// </summary>
    private void DynamicMeshUpdateTestButton_Clicked(object? sender, EventArgs e)
    {
        if (dynamicMeshTestHandle_ == 0)
        {
            SetJawStatus("動的メッシュ未作成です（先に作成テストを実行してください）", pass: false);
            return;
        }

        // The count is incremented first, so the first update already moves the quad by one band.
        // For example, on the third click yOffset is 3 × HeightRulerBandMeters.
        dynamicMeshTestUpdateCount_++;
        var yOffset = HeightRulerBandMeters * dynamicMeshTestUpdateCount_;
        // A 0.6 × 0.6 quad in the Z=0 plane centered at (0, yOffset), listed bottom-left,
        // bottom-right, top-right, top-left.
        var updatedPositions = new RbfxVector3[]
        {
            new() { X = -0.3f, Y = -0.3f + yOffset, Z = 0f },
            new() { X = 0.3f, Y = -0.3f + yOffset, Z = 0f },
            new() { X = 0.3f, Y = 0.3f + yOffset, Z = 0f },
            new() { X = -0.3f, Y = 0.3f + yOffset, Z = 0f }
        };

        var updateApi = RbfxBridge.DynamicMeshSetPositions(dynamicMeshTestHandle_, updatedPositions);
        if (updateApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshSetPositions失敗: {updateApi}, err={RbfxBridge.GetLastError()}", pass: false);
            return;
        }

        SetJawStatus($"動的メッシュ更新OK: 更新回数={dynamicMeshTestUpdateCount_}, yOffset={yOffset:F2}", pass: true);
    }

    /// <summary>
    /// Creates a node, attaches an AnimatedModel and loads the model path, then places and shows
    /// the node. On any failing step the node is destroyed and both out handles are reset to 0, so
    /// a false result never leaves the caller holding a handle.
    /// </summary>
    private bool TryCreateAnimatedModelNode(
        string nodeName,
        string modelPath,
        RbfxVector3 position,
        out ulong nodeHandle,
        out ulong animatedModelHandle)
    {
        nodeHandle = 0;
        animatedModelHandle = 0;

        if (RbfxBridge.CreateNode(nodeName, out nodeHandle) != RbfxApiResult.Ok)
        {
            return false;
        }

        if (RbfxBridge.NodeAttachAnimatedModel(nodeHandle, out animatedModelHandle) != RbfxApiResult.Ok)
        {
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            return false;
        }

        if (RbfxBridge.AnimatedModelSetModelPath(animatedModelHandle, modelPath) != RbfxApiResult.Ok)
        {
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            animatedModelHandle = 0;
            return false;
        }

        // Every view-mask bit is set on the model.
        RbfxBridge.AnimatedModelSetViewMask(animatedModelHandle, uint.MaxValue);

        if (RbfxBridge.NodeSetPosition(nodeHandle, position) != RbfxApiResult.Ok)
        {
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            animatedModelHandle = 0;
            return false;
        }

        // The node is forced to unit scale and made enabled and visible after positioning.
        RbfxBridge.NodeSetScale(nodeHandle, new RbfxVector3 { X = 1f, Y = 1f, Z = 1f });
        RbfxBridge.NodeSetEnabled(nodeHandle, 1);
        RbfxBridge.NodeSetVisible(nodeHandle, true);

        // The snapshot fills all three cached counts first. A successful dedicated geometry-count
        // read below then overrides the geometry count.
        var snapshotApi = RbfxBridge.AnimatedModelGetStateSnapshot(animatedModelHandle, out _, out var animatedModelState);
        if (snapshotApi == RbfxApiResult.Ok)
        {
            lastAnimatedGeometryCount_ = animatedModelState.GeometryCount;
            lastAnimatedBoneCount_ = animatedModelState.BoneCount;
            lastAnimatedMorphCount_ = animatedModelState.MorphCount;
        }

        var geometryCountApi = RbfxBridge.AnimatedModelGetGeometryCount(animatedModelHandle, out var geometryCount);
        if (geometryCountApi == RbfxApiResult.Ok)
        {
            lastAnimatedGeometryCount_ = geometryCount;
        }

        // If either source reports zero geometries, the model is rejected and the node is torn
        // down like the other failures.
        if ((geometryCountApi == RbfxApiResult.Ok && geometryCount == 0)
            || (snapshotApi == RbfxApiResult.Ok && animatedModelState.GeometryCount == 0))
        {
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            animatedModelHandle = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds one text block with a line per bone, the index padded to three digits (e.g. "[007]").
    /// Bones whose name read fails are skipped, and the text is logged in a single LogManaged call.
    /// </summary>
    private void LogAllBoneNames(ulong animatedModelHandle)
    {
        if (RbfxBridge.AnimatedModelGetBoneCount(animatedModelHandle, out var boneCount) != RbfxApiResult.Ok)
        {
            return;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[BoneList] boneCount={boneCount}");
        for (uint i = 0; i < boneCount; i++)
        {
            if (RbfxBridge.AnimatedModelGetBoneNameByIndex(animatedModelHandle, i, out var boneName) == RbfxApiResult.Ok)
            {
                sb.AppendLine($"  [{i:D3}] {boneName}");
            }
        }

        LogManaged(sb.ToString());
    }

    /// <summary>
    /// Maps a landmark with coordinates centered on 0.5 to world space. X and Y are offset by 0.5
    /// and scaled by PoseScaleMeters, with Y inverted so that smaller landmark Y means higher world
    /// Y. Z also gets the extra _poseDepthScale. For example, X=0.75 and Y=0.25 give (0.25·S,
    /// 0.25·S).
    /// </summary>
    private static RbfxVector3 LandmarkToWorld(NorroRia.Pose.PoseLandmarkEntry lm)
    {
        return new RbfxVector3(
            (lm.X - 0.5f) * PoseScaleMeters,
            (0.5f - lm.Y) * PoseScaleMeters,
            lm.Z * PoseScaleMeters * _poseDepthScale);
    }

    private static float PoseDot(RbfxVector3 a, RbfxVector3 b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed cross product. For example, X × Y = (1,0,0) × (0,1,0) = (0,0,1).
    /// </summary>
    private static RbfxVector3 PoseCross(RbfxVector3 a, RbfxVector3 b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// Returns a unit vector: (3,4,0) becomes (0.6,0.8,0). Lengths below 1e-6 return +Y instead of
    /// dividing by near zero.
    /// </summary>
    private static RbfxVector3 PoseNormalize(RbfxVector3 v)
    {
        var len = (float)Math.Sqrt(PoseDot(v, v));
        return len < 1e-6f ? new RbfxVector3(0f, 1f, 0f) : new RbfxVector3(v.X / len, v.Y / len, v.Z / len);
    }

    private static RbfxVector3 PoseSubtract(RbfxVector3 a, RbfxVector3 b)
        => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static float PoseLength(RbfxVector3 v) => (float)Math.Sqrt(PoseDot(v, v));

    private static RbfxVector3 PoseAdd(RbfxVector3 a, RbfxVector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    private static RbfxVector3 PoseScale(RbfxVector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);

    /// <summary>
    /// Scans bones in index order and keeps the first name containing "jaw" and the first
    /// containing "head", ignoring case. The scan stops as soon as both are known.
    /// </summary>
    private bool TryCaptureJawHeadBoneNames(ulong animatedModelHandle)
    {
        // Both names are cleared first, so a name from an earlier model cannot survive a failed or
        // partial scan.
        jawBoneName_ = string.Empty;
        headBoneName_ = string.Empty;

        var countApi = RbfxBridge.AnimatedModelGetBoneCount(animatedModelHandle, out var boneCount);
        if (countApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"bone count read failed: rc={countApi}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        for (uint i = 0; i < boneCount; i++)
        {
            var nameApi = RbfxBridge.AnimatedModelGetBoneNameByIndex(animatedModelHandle, i, out var boneName);
            // Unreadable or blank names are skipped rather than ending the scan.
            if (nameApi != RbfxApiResult.Ok || string.IsNullOrWhiteSpace(boneName))
            {
                continue;
            }

            var normalized = boneName.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(jawBoneName_) && normalized.Contains("jaw", StringComparison.Ordinal))
            {
                jawBoneName_ = boneName;
            }

            if (string.IsNullOrWhiteSpace(headBoneName_) && normalized.Contains("head", StringComparison.Ordinal))
            {
                headBoneName_ = boneName;
            }

            if (!string.IsNullOrWhiteSpace(jawBoneName_) && !string.IsNullOrWhiteSpace(headBoneName_))
            {
                break;
            }
        }

        // Returns true when at least one of the two bones was found. Callers check each name
        // themselves.
        return !(string.IsNullOrWhiteSpace(jawBoneName_) && string.IsNullOrWhiteSpace(headBoneName_));
    }

    /// <summary>
    /// Picks the jaw morph in three tiers: an exact normalized name, then a name containing a jaw
    /// keyword, then the first morph whose name could be read. The first match in index order wins
    /// within each tier, and the result is cached in jawMorphIndex_ and jawMorphName_.
    /// </summary>
    private bool TryResolveJawMorphIndex(ulong animatedModelHandle)
    {
        jawMorphIndex_ = -1;
        jawMorphName_ = string.Empty;

        var countApi = RbfxBridge.AnimatedModelGetMorphCount(animatedModelHandle, out var morphCount);
        if (countApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"morph count read failed: rc={countApi}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        if (morphCount == 0)
        {
            SetJawStatus("morphが見つかりません (count=0)");
            return false;
        }

        // uint.MaxValue marks that no morph name has been read yet. A readable name always
        // replaces it with a real index.
        var firstMorphIndex = uint.MaxValue;
        var firstMorphName = string.Empty;
        var exactJawMorph = -1;
        var exactJawMorphName = string.Empty;
        var containsJawMorph = -1;
        var containsJawMorphName = string.Empty;

        for (uint i = 0; i < morphCount; i++)
        {
            var nameApi = RbfxBridge.AnimatedModelGetMorphNameByIndex(animatedModelHandle, i, out var morphName);
            if (nameApi != RbfxApiResult.Ok)
            {
                continue;
            }

            // A null name is treated as empty, and even an empty name can become the first-morph
            // fallback.
            var candidateName = morphName ?? string.Empty;
            // Underscores are removed and case is lowered. "Jaw_Open" becomes "jawopen" and
            // matches exactly, while "MTH_JawOpen_L" becomes "mthjawopenl" and matches only the
            // contains tier.
            var normalized = candidateName.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
            if (firstMorphIndex == uint.MaxValue)
            {
                firstMorphIndex = i;
                firstMorphName = candidateName;
            }

            var exact = normalized == "jawopen" || normalized == "mouthopen" || normalized == "jaw";
            var contains = normalized.Contains("jawopen", StringComparison.Ordinal)
                || normalized.Contains("mouthopen", StringComparison.Ordinal)
                || normalized.Contains("jaw", StringComparison.Ordinal);

            if (exact && exactJawMorph < 0)
            {
                exactJawMorph = (int)i;
                exactJawMorphName = candidateName;
            }

            if (contains && containsJawMorph < 0)
            {
                containsJawMorph = (int)i;
                containsJawMorphName = candidateName;
            }
        }

        if (exactJawMorph >= 0)
        {
            jawMorphIndex_ = exactJawMorph;
            jawMorphName_ = exactJawMorphName;
        }
        else if (containsJawMorph >= 0)
        {
            jawMorphIndex_ = containsJawMorph;
            jawMorphName_ = containsJawMorphName;
        }
        else if (firstMorphIndex != uint.MaxValue)
        {
            jawMorphIndex_ = (int)firstMorphIndex;
            jawMorphName_ = firstMorphName;
        }

        // Reached only when no morph name could be read at all, because the first-morph tier
        // otherwise always supplies an index.
        if (jawMorphIndex_ < 0)
        {
            SetJawStatus("jawOpen候補のmorphを特定できません");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drives the jaw from a slider value. The morph index is resolved only once and then reused
    /// from jawMorphIndex_. If resolution fails, the same value goes to the jaw bone rotation
    /// instead.
    /// </summary>
    private bool TryApplyJawMorphWeight(double value)
    {
        if (!RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            SetJawStatus("AnimatedModelハンドルが無効です（モデル再ロード後に再試行してください）");
            return false;
        }

        // Short-circuit: resolution runs only while the index is still unknown. A resolved index
        // is never re-checked against a reloaded model here.
        if (jawMorphIndex_ < 0 && !TryResolveJawMorphIndex(demoAnimatedModelHandle_))
        {
            return TryApplyJawBoneRotation(value);
        }

        // Values are clamped to 0..1, so 1.7 is applied as 1.00 and -0.2 as 0.00.
        var clamped = (float)Math.Clamp(value, 0.0, 1.0);
        var setApi = RbfxBridge.AnimatedModelSetMorphWeight(demoAnimatedModelHandle_, (uint)jawMorphIndex_, clamped);
        if (setApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"morph適用失敗 rc={setApi}, morph='{jawMorphName_}', err={RbfxBridge.GetLastError()}");
            return false;
        }

        // The weight is read back after setting it, and the status shows the requested and stored
        // values side by side.
        var getApi = RbfxBridge.AnimatedModelGetMorphWeight(demoAnimatedModelHandle_, (uint)jawMorphIndex_, out var readback);
        if (getApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"morph readback失敗 rc={getApi}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        var jawBoneLabel = string.IsNullOrWhiteSpace(jawBoneName_) ? "n/a" : jawBoneName_;
        var headBoneLabel = string.IsNullOrWhiteSpace(headBoneName_) ? "n/a" : headBoneName_;
        SetJawStatus($"value={clamped:F2}, readback={readback:F2}, morph='{jawMorphName_}', jawBone='{jawBoneLabel}', headBone='{headBoneLabel}'", pass: true);

        return true;
    }

    /// <summary>
    /// Finds and caches the jaw bone's scene node. It is searched first under demoNodeHandle_, then
    /// across the whole scene by name. Once cached, the handle is returned at once and the base
    /// rotation is not captured again.
    /// </summary>
    private bool TryResolveJawBoneNodeHandle()
    {
        if (RbfxSceneUtilities.IsHandleValid(jawBoneNodeHandle_))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(jawBoneName_))
        {
            // Bone names are captured lazily when the morph path never ran or found no jaw name.
            TryCaptureJawHeadBoneNames(demoAnimatedModelHandle_);
        }

        if (string.IsNullOrWhiteSpace(jawBoneName_))
        {
            SetJawStatus($"jawBone未検出 (bones={lastAnimatedBoneCount_}, morphs={lastAnimatedMorphCount_})");
            return false;
        }

        ulong resolved;
        if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, jawBoneName_, true, out resolved))
        {
            jawBoneNodeHandle_ = resolved;
        }
        else
        {
            var api = RbfxBridge.SceneFindNodeByName(jawBoneName_, out var found);
            if (api == RbfxApiResult.Ok && RbfxSceneUtilities.IsHandleValid(found))
            {
                jawBoneNodeHandle_ = found;
            }
        }

        if (!RbfxSceneUtilities.IsHandleValid(jawBoneNodeHandle_))
        {
            SetJawStatus($"jawBoneノード解決失敗: '{jawBoneName_}'");
            return false;
        }

        // The bone's rotation at resolve time becomes the base that TryApplyJawBoneRotation
        // multiplies onto. This keeps repeated slider moves from accumulating.
        var rotationApi = RbfxBridge.NodeGetRotation(jawBoneNodeHandle_, out var baseRotation);
        if (rotationApi == RbfxApiResult.Ok)
        {
            jawBoneBaseRotation_ = baseRotation;
            jawBoneBaseRotationCaptured_ = true;
        }
        else
        {
            // Identity in W, X, Y, Z order. The flag records that the base was not read from the
            // node.
            jawBoneBaseRotation_ = new RbfxQuaternion(1f, 0f, 0f, 0f);
            jawBoneBaseRotationCaptured_ = false;
        }

        return true;
    }

    /// <summary>
    /// Looks up the head bone's node under targetNodeHandle, then across the scene. Unlike the jaw
    /// bone, the result is not cached. The head bone name always comes from
    /// demoAnimatedModelHandle_, even when the target node is a different one.
    /// </summary>
    private bool TryResolveHeadBoneNodeHandle(ulong targetNodeHandle, out ulong headBoneNodeHandle)
    {
        headBoneNodeHandle = 0;
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return false;
        }

        if (!RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(headBoneName_))
        {
            TryCaptureJawHeadBoneNames(demoAnimatedModelHandle_);
        }

        if (string.IsNullOrWhiteSpace(headBoneName_))
        {
            return false;
        }

        if (RbfxSceneUtilities.TryFindChildNodeByName(targetNodeHandle, headBoneName_, true, out var localHeadNode))
        {
            headBoneNodeHandle = localHeadNode;
            return true;
        }

        var api = RbfxBridge.SceneFindNodeByName(headBoneName_, out var found);
        if (api == RbfxApiResult.Ok && RbfxSceneUtilities.IsHandleValid(found))
        {
            headBoneNodeHandle = found;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Constructor order is W, X, Y, Z and uses the half angle. For example, 90° gives (cos 45°,
    /// sin 45°, 0, 0) ≈ (0.7071, 0.7071, 0, 0).
    /// </summary>
    private static RbfxQuaternion QuaternionFromAxisAngleX(float degrees)
    {
        var radians = degrees * (float)Math.PI / 180f;
        var half = radians * 0.5f;
        var s = (float)Math.Sin(half);
        return new RbfxQuaternion((float)Math.Cos(half), s, 0f, 0f);
    }

    /// <summary>
    /// Hamilton product a·b: applied to a vector, b rotates first, then a. The order is not
    /// interchangeable, so base·delta applies delta in the node's local frame.
    /// </summary>
    private static RbfxQuaternion QuaternionMultiply(RbfxQuaternion a, RbfxQuaternion b)
    {
        return new RbfxQuaternion(
            w: (a.W * b.W) - (a.X * b.X) - (a.Y * b.Y) - (a.Z * b.Z),
            x: (a.W * b.X) + (a.X * b.W) + (a.Y * b.Z) - (a.Z * b.Y),
            y: (a.W * b.Y) - (a.X * b.Z) + (a.Y * b.W) + (a.Z * b.X),
            z: (a.W * b.Z) + (a.X * b.Y) - (a.Y * b.X) + (a.Z * b.W));
    }

    private static RbfxQuaternion QuaternionFromAxisAngleY(float degrees)
    {
        var radians = degrees * (float)Math.PI / 180f;
        var half = radians * 0.5f;
        var s = (float)Math.Sin(half);
        return new RbfxQuaternion((float)Math.Cos(half), 0f, s, 0f);
    }

    /// <summary>
    /// Turns the node 180° about its own local Z by post-multiplying its current rotation. Calling
    /// it twice gives back the original orientation (as −q, which is the same rotation). reasonTag
    /// has no effect.
    /// </summary>
    private void TryApplyUprightOnlyFlip180(ulong targetNodeHandle, string reasonTag)
    {
        _ = reasonTag;
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        var getApi = RbfxBridge.NodeGetRotation(targetNodeHandle, out var baseRotation);
        if (getApi != RbfxApiResult.Ok)
        {
            return;
        }

        // 180° yields approximately (0, 0, 0, 1), because the cosine of 90° is only near zero in
        // float.
        var flipZ = QuaternionFromAxisAngleZ(180f);
        var flipped = QuaternionMultiply(baseRotation, flipZ);
        _ = RbfxBridge.NodeSetRotation(targetNodeHandle, flipped);
    }

    private static RbfxQuaternion QuaternionFromAxisAngleZ(float degrees)
    {
        var radians = degrees * (float)Math.PI / 180f;
        var half = radians * 0.5f;
        var s = (float)Math.Sin(half);
        return new RbfxQuaternion((float)Math.Cos(half), 0f, 0f, s);
    }

    /// <summary>
    /// Computes q·v·q*, which rotates v correctly only for a unit quaternion. The W part of the
    /// result is dropped.
    /// </summary>
    private static RbfxVector3 RotateVectorByQuaternion(RbfxVector3 v, RbfxQuaternion q)
    {
        var vq = new RbfxQuaternion(0f, v.X, v.Y, v.Z);
        var qConj = new RbfxQuaternion(q.W, -q.X, -q.Y, -q.Z);
        var rotated = QuaternionMultiply(QuaternionMultiply(q, vq), qConj);
        return new RbfxVector3(rotated.X, rotated.Y, rotated.Z);
    }

    /// <summary>
    /// Measures the axis-aligned width, height and depth of the vertices after rotation. It reads
    /// vertices[0] unconditionally, so callers must pass at least one vertex.
    /// </summary>
    private static void ComputeExtentsForRotation(IReadOnlyList<RbfxVector3> vertices, RbfxQuaternion rotation, out float ex, out float ey, out float ez)
    {
        var first = RotateVectorByQuaternion(vertices[0], rotation);
        var minX = first.X;
        var minY = first.Y;
        var minZ = first.Z;
        var maxX = first.X;
        var maxY = first.Y;
        var maxZ = first.Z;

        for (var i = 1; i < vertices.Count; i++)
        {
            var v = RotateVectorByQuaternion(vertices[i], rotation);
            minX = Math.Min(minX, v.X);
            minY = Math.Min(minY, v.Y);
            minZ = Math.Min(minZ, v.Z);
            maxX = Math.Max(maxX, v.X);
            maxY = Math.Max(maxY, v.Y);
            maxZ = Math.Max(maxZ, v.Z);
        }

        ex = maxX - minX;
        ey = maxY - minY;
        ez = maxZ - minZ;
    }

    /// <summary>
    /// Stands up a model that is lying down by trying identity and ±90° about X, Z and Y, then
    /// choosing the candidate with the greatest Y extent. The result replaces the node rotation
    /// instead of being multiplied onto it.
    /// </summary>
    private void TryAutoAlignHumanoidUpright(ulong targetNodeHandle, string reasonTag)
    {
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        // With fewer than three vertices the orientation is left unchanged.
        if (!TryCollectModelVertices(null, out var sourceVertices) || sourceVertices.Count < 3)
        {
            return;
        }

        var candidates = new (string Name, RbfxQuaternion Quaternion)[]
        {
            ("I", new RbfxQuaternion(1f, 0f, 0f, 0f)),
            ("Rx+90", QuaternionFromAxisAngleX(90f)),
            ("Rx-90", QuaternionFromAxisAngleX(-90f)),
            ("Rz+90", QuaternionFromAxisAngleZ(90f)),
            ("Rz-90", QuaternionFromAxisAngleZ(-90f)),
            ("Ry+90", QuaternionFromAxisAngleY(90f)),
            ("Ry-90", QuaternionFromAxisAngleY(-90f))
        };

        var bestIndex = 0;
        var bestHeight = float.MinValue;
        var identityHeight = 0f;
        var identityFootDepth = 0f;
        var identityFootWidth = 0f;

        for (var i = 0; i < candidates.Length; i++)
        {
            ComputeExtentsForRotation(sourceVertices, candidates[i].Quaternion, out var ex, out var ey, out var ez);
            if (i == 0)
            {
                identityHeight = ey;
                identityFootDepth = ez;
                identityFootWidth = ex;
            }

            // The comparison is strict, so ties keep the earlier candidate and identity wins any
            // tie.
            if (ey > bestHeight)
            {
                bestHeight = ey;
                bestIndex = i;
            }
        }

        // The model counts as lying down when its identity height is under 0.85 × its larger
        // horizontal extent. For example, with extents x=0.5, y=0.3 and z=1.8, 0.3 < 1.53, and an
        // X rotation that puts the 1.8 depth upright is chosen.
        var identityFootprint = Math.Max(identityFootDepth, identityFootWidth);
        var likelyLowProfileIdentity =
            identityHeight < identityFootprint * 0.85f;

        // A model that already stands, or one that no candidate makes taller, keeps its rotation.
        if (!likelyLowProfileIdentity || bestIndex == 0)
        {
            return;
        }

        var applyApi = RbfxBridge.NodeSetRotation(targetNodeHandle, candidates[bestIndex].Quaternion);
        _ = applyApi;
        _ = reasonTag;
    }

    /// <summary>
    /// Opens the jaw bone by rotating it about local X by −25° × value on top of the captured base.
    /// For example, 0.4 gives −10°, and 0 restores the base. Each call starts from the base, so the
    /// same value always gives the same pose.
    /// </summary>
    private bool TryApplyJawBoneRotation(double value)
    {
        if (!TryResolveJawBoneNodeHandle())
        {
            return false;
        }

        var clamped = (float)Math.Clamp(value, 0.0, 1.0);
        var angle = -25f * clamped;
        var delta = QuaternionFromAxisAngleX(angle);
        var baseRotation = jawBoneBaseRotationCaptured_ ? jawBoneBaseRotation_ : new RbfxQuaternion(1f, 0f, 0f, 0f);
        var combined = QuaternionMultiply(baseRotation, delta);
        var setApi = RbfxBridge.NodeSetRotation(jawBoneNodeHandle_, combined);
        if (setApi != RbfxApiResult.Ok)
        {
            SetJawStatus($"jawBone回転適用失敗 rc={setApi}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        SetJawStatus($"morph未使用: jawBone='{jawBoneName_}', value={clamped:F2}, angle={angle:F1}deg (bones={lastAnimatedBoneCount_}, morphs={lastAnimatedMorphCount_})", pass: true);
        return true;
    }

    /// <summary>
    /// Frames the node from the −Z side, looking toward +Z. The bounding center and radius are
    /// used, or the node's world position with radius 1 when no bounds are available. With radius 1
    /// in normal mode the distance is max(1.4, 2.1) = 2.1 and the lift is max(0.8, 0.45) = 0.8, so
    /// the camera sits at (cx, cy+0.8, cz−2.1) with a 42° FOV.
    /// </summary>
    private void TryFocusMainCameraOnNode(ulong targetNodeHandle, string reasonTag, bool closeUp = false, uint? preferredGeometryIndex = null)
    {
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        if (EnsureMainCameraReady() != RbfxApiResult.Ok)
        {
            // メインカメラが用意できなかった場合はスキップ
            return;
        }

        if (RbfxBridge.CameraGetMainNode(out var cameraNodeHandle) != RbfxApiResult.Ok
            || !RbfxSceneUtilities.IsHandleValid(cameraNodeHandle))
        {
            return;
        }

        if (!TryComputeFocusTargetAndRadius(targetNodeHandle, out var center, out var radius, preferredGeometryIndex))
        {
            if (RbfxBridge.NodeGetWorldPosition(targetNodeHandle, out center) != RbfxApiResult.Ok)
            {
                return;
            }

            radius = 1.0f;
        }

        // Radii below 0.5 are raised to 0.5, so small models are not framed so closely that the
        // floors below stop mattering.
        var safeRadius = Math.Max(0.5f, radius);
        var focusCenter = center;
        float distance;
        float offsetY;
        float fovDegrees;

        if (closeUp)
        {
            // Close-up aims 0.8 radius above the center, at a narrower 35° FOV and a distance of
            // at least 1.95.
            focusCenter = new RbfxVector3(center.X, center.Y + (safeRadius * 0.8f), center.Z);
            distance = Math.Max(1.95f, safeRadius * 2.25f);
            offsetY = Math.Max(0.55f, safeRadius * 0.46f);
            fovDegrees = 35f;
        }
        else
        {
            distance = Math.Max(1.4f, safeRadius * 2.1f);
            offsetY = Math.Max(0.8f, safeRadius * 0.45f);
            fovDegrees = 42f;
        }

        var cameraPosition = new RbfxVector3(focusCenter.X, focusCenter.Y + offsetY, focusCenter.Z - distance);

        _ = RbfxBridge.NodeSetPosition(cameraNodeHandle, cameraPosition);
        _ = RbfxBridge.NodeLookAt(cameraNodeHandle, focusCenter, new RbfxVector3 { X = 0f, Y = 1f, Z = 0f });

        // Near and far planes scale with the radius, e.g. a radius of 10 gives near 0.2 and far
        // 600. Small models fall back to the floors of 0.02 (close-up) or 0.01, and 100.
        var nearClip = closeUp ? Math.Max(0.02f, safeRadius * 0.02f) : Math.Max(0.01f, safeRadius * 0.02f);
        var farClip = Math.Max(100f, safeRadius * 60f);
        _ = RbfxBridge.CameraSetPerspective(cameraNodeHandle, fovDegrees, nearClip, farClip);
        // Any follow target is cleared so the camera stays where it was placed, and the follow
        // light is then synced to the new position.
        _ = RbfxBridge.CameraClearFollowTarget(cameraNodeHandle);
        SyncCameraFollowLight(cameraPosition, focusCenter, reasonTag);
    }
}
