/*
 * Runs developer checks against the native engine bridge and reports the results through log lines
 * and the shared status label. The readback checks go through every geometry of the demo static or
 * animated model and log each one's vertex bounds. A check passes when any geometry returns both
 * vertices and indices. The two button handlers each build a node, a static model component and a
 * dynamic mesh in a fixed order, undo what they created in reverse on the first checked failure,
 * and store the new handles in fields only once every checked step has succeeded. Both handlers
 * place their object relative to the main camera, using its follow target when there is one and
 * otherwise a point ahead of it; the cloth handler also pins the cloth to bones found by name.
 */
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class RbfxTestPage
{
    /// <summary>
    /// Keeps the follow light above the camera and aimed at the focus point. It does nothing if the
    /// light can't be made ready or its node handle is invalid, so calling it before the light
    /// exists has no effect.
    /// </summary>
    private void SyncCameraFollowLight(RbfxVector3 cameraPos, RbfxVector3 focusTarget, string reasonTag)
    {
        if (EnsureCameraFollowLightReady() != RbfxApiResult.Ok)
        {
            return;
        }

        if (!RbfxSceneUtilities.IsHandleValid(mainCameraLightNodeHandle_))
        {
            return;
        }

        // The light sits straight above the camera, raised by the height offset. For example, a
        // camera at (0,1.5,-3) with an offset of 0.5 puts the light at (0,2.0,-3).
        var lightWorld = new RbfxVector3(
            cameraPos.X,
            cameraPos.Y + CameraFollowLightHeightOffsetMeters,
            cameraPos.Z);

        // The position is set before LookAt so that the aim is computed from the light's new
        // position, not its previous one.
        RbfxBridge.NodeSetPosition(mainCameraLightNodeHandle_, lightWorld);
        RbfxBridge.NodeLookAt(mainCameraLightNodeHandle_, focusTarget, new RbfxVector3(0f, 1f, 0f));
    }

    /// <summary>
    /// Reads back every geometry of the demo static model and returns true when at least one has
    /// both vertices and indices. An invalid handle, a failed count query or zero geometries all
    /// give false. The source string only tags the log lines.
    /// </summary>
    private bool RunMeshReadbackSelfCheck(string source)
    {
        if (!RbfxSceneUtilities.IsHandleValid(demoStaticModelHandle_))
        {
            LogManaged($"[MeshReadbackTest:{source}] skipped: invalid static model handle");
            return false;
        }

        // A failed count query ends the whole check, unlike a failed geometry read, which is
        // skipped below.
        var geoCountResult = RbfxBridge.StaticModelGetGeometryCount(demoStaticModelHandle_, out var geometryCount);
        if (geoCountResult != RbfxApiResult.Ok)
        {
            LogManaged($"[MeshReadbackTest:{source}] StaticModelGetGeometryCount failed: rc={geoCountResult}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        // A failing geometry is logged and skipped instead of ending the loop, so one good
        // geometry out of three is enough for the method to return true.
        bool anyPass = false;
        for (uint geoIndex = 0; geoIndex < geometryCount; geoIndex++)
        {
            var readResult = RbfxSceneUtilities.TryGetMeshDataFromStaticModel(
                demoStaticModelHandle_,
                geoIndex,
                out var vertices,
                out var uvs,
                out var indices,
                msg => LogManaged(msg));
            if (readResult != RbfxApiResult.Ok)
            {
                LogManaged($"[MeshReadbackTest:{source}] geometry={geoIndex} failed: rc={readResult}, err={RbfxBridge.GetLastError()}");
                continue;
            }

            // UVs are logged but are not part of the pass rule, so a mesh without texture
            // coordinates still passes.
            var geomPass = vertices.Count > 0 && indices.Count > 0;
            anyPass |= geomPass;
            LogVertexBounds($"MeshReadbackTest:{source}:static:geom={geoIndex}", vertices);
            LogManaged($"[MeshReadbackTest:{source}] static geom={geoIndex} {(geomPass ? "PASS" : "FAIL")} " +
                       $"vertices={vertices.Count}, uvs={uvs.Count}, indices={indices.Count}");
        }

        return anyPass;
    }

    /// <summary>
    /// Runs the same check as the static version against the demo animated model. Its log lines
    /// include the word animated so that both runs can be told apart in a shared log.
    /// </summary>
    private bool RunAnimatedMeshReadbackSelfCheck(string source)
    {
        if (!RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            LogManaged($"[MeshReadbackTest:{source}] skipped: invalid animated model handle");
            return false;
        }

        var geoCountResult = RbfxBridge.AnimatedModelGetGeometryCount(demoAnimatedModelHandle_, out var geometryCount);
        if (geoCountResult != RbfxApiResult.Ok)
        {
            LogManaged($"[MeshReadbackTest:{source}] AnimatedModelGetGeometryCount failed: rc={geoCountResult}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        bool anyPass = false;
        for (uint geoIndex = 0; geoIndex < geometryCount; geoIndex++)
        {
            var readResult = RbfxSceneUtilities.TryGetMeshDataFromAnimatedModel(
                demoAnimatedModelHandle_,
                geoIndex,
                out var vertices,
                out var uvs,
                out var indices,
                msg => LogManaged(msg));
            if (readResult != RbfxApiResult.Ok)
            {
                LogManaged($"[MeshReadbackTest:{source}] animated geometry={geoIndex} failed: rc={readResult}, err={RbfxBridge.GetLastError()}");
                continue;
            }

            var geomPass = vertices.Count > 0 && indices.Count > 0;
            anyPass |= geomPass;
            LogVertexBounds($"MeshReadbackTest:{source}:animated:geom={geoIndex}", vertices);
            LogManaged($"[MeshReadbackTest:{source}] animated geom={geoIndex} {(geomPass ? "PASS" : "FAIL")} " +
                       $"vertices={vertices.Count}, uvs={uvs.Count}, indices={indices.Count}");
        }

        return anyPass;
    }

    /// <summary>
    /// Logs the axis-aligned bounding box of the vertices to three decimals. For the vertices
    /// (0,0,0) and (1,2,-1) it logs min (0,0,-1), max (1,2,0) and size (1,2,1).
    /// </summary>
    private static void LogVertexBounds(string tag, IReadOnlyList<RbfxVector3> vertices)
    {
        if (vertices.Count == 0)
        {
            LogManaged($"[{tag}] bounds: empty vertices");
            return;
        }

        // Min and max both start at the first vertex, which is why the scan starts at index 1 and
        // why the empty case has to return first.
        var minX = vertices[0].X;
        var minY = vertices[0].Y;
        var minZ = vertices[0].Z;
        var maxX = vertices[0].X;
        var maxY = vertices[0].Y;
        var maxZ = vertices[0].Z;

        // Each axis is compared on its own, so the min and max values can come from different
        // vertices.
        for (var i = 1; i < vertices.Count; i++)
        {
            var v = vertices[i];
            if (v.X < minX)
            {
                minX = v.X;
            }

            if (v.Y < minY)
            {
                minY = v.Y;
            }

            if (v.Z < minZ)
            {
                minZ = v.Z;
            }

            if (v.X > maxX)
            {
                maxX = v.X;
            }

            if (v.Y > maxY)
            {
                maxY = v.Y;
            }

            if (v.Z > maxZ)
            {
                maxZ = v.Z;
            }
        }

        var sizeX = maxX - minX;
        var sizeY = maxY - minY;
        var sizeZ = maxZ - minZ;

        LogManaged($"[{tag}] bounds min=({minX:F3},{minY:F3},{minZ:F3}) max=({maxX:F3},{maxY:F3},{maxZ:F3}) size=({sizeX:F3},{sizeY:F3},{sizeZ:F3})");
    }

    /// <summary>
    /// Destroys the demo node if one exists and sets every handle tied to the demo scene back to 0,
    /// even if the destroy call throws. Only the demo node is destroyed here; the camera and light
    /// handles are only cleared.
    /// </summary>
    private void DestroySceneIfNeeded()
    {
        if (demoNodeHandle_ != 0)
        {
            // Any exception from the bridge is swallowed so that the field reset below still runs.
            try
            {
                RbfxBridge.DestroyNode(demoNodeHandle_);
            }
            catch (Exception)
            {
                // Ignore on shutdown.
            }
        }

        demoNodeHandle_ = 0;
        demoStaticModelHandle_ = 0;
        demoAnimatedModelHandle_ = 0;
        // The engine shuts down after this, so a later create must not release these old handles.
        dynamicMeshTestHandle_ = 0;
        dynamicMeshTestNodeHandle_ = 0;
        mainCameraNodeHandle_ = 0;
        mainCameraLightNodeHandle_ = 0;
        mainCameraLightHandle_ = 0;
        sceneBuilt_ = false;
        // The mesh picker list and its auto-selected index are reset together, with -1 meaning
        // nothing is selected.
        meshPickerItems_.Clear();
        autoSelectedMeshIndex_ = -1;
        // The jaw fields hold handles and counts read from the scene, so they are cleared along
        // with it.
        ResetJawRuntimeState();
    }

    /// <summary>
    /// Returns jaw tracking to the nothing-found state: -1 for the morph index, empty names, a 0
    /// node handle and zero counts.
    /// </summary>
    private void ResetJawRuntimeState()
    {
        jawMorphIndex_ = -1;
        jawMorphName_ = string.Empty;
        jawBoneName_ = string.Empty;
        headBoneName_ = string.Empty;
        jawBoneNodeHandle_ = 0;
        jawBoneBaseRotationCaptured_ = false;
        // The base rotation goes back to (1,0,0,0) and the captured flag to false, so no base
        // rotation from the old scene stays marked as captured.
        jawBoneBaseRotation_ = new RbfxQuaternion(1f, 0f, 0f, 0f);
        lastAnimatedGeometryCount_ = 0;
        lastAnimatedBoneCount_ = 0;
        lastAnimatedMorphCount_ = 0;
    }

    /// <summary>メッセージだけなら失敗として書く。</summary>
    private void SetJawStatus(string message) => SetJawStatus(message, false);

    /// <summary>
    /// Writes a PASS or FAIL line to the status label, which all the tests here share. Off the UI
    /// thread the write is dispatched and the method returns at once, so the label may update after
    /// the caller has moved on.
    /// </summary>
    private void SetJawStatus(string message, bool pass)
    {
        var status = $"Jaw: {(pass ? "PASS" : "FAIL")} | {message}";
        if (Dispatcher.IsDispatchRequired)
        {
            Dispatcher.Dispatch(() =>
            {
                JawStatusLabel.Text = status;
            });
            return;
        }

        JawStatusLabel.Text = status;
    }

    /// <summary>
    /// Builds a 0.6 by 0.6 quad as a dynamic mesh, shows it on a new node near the camera, then
    /// adds a reference box beside it.
    /// </summary>
    private void DynamicMeshCreateTestButton_Clicked(object sender, EventArgs e)
    {
        // Until the engine is initialized and no fatal error has been recorded, the handler only
        // reports a failure.
        if (!initialized_ || fatalError_)
        {
            SetJawStatus("初期化未完了またはfatal errorのため動的メッシュを作成できません", false);
            return;
        }

        // ========================================
        // 動的メッシュ生成テスト: 四角形を作成してオブジェクトに配置
        // ========================================
        var vertices = new RbfxVector3[] {
            new RbfxVector3 { X = -0.3f, Y = -0.3f, Z = 0.0f },  // 左下
            new RbfxVector3 { X =  0.3f, Y = -0.3f, Z = 0.0f },  // 右下
            new RbfxVector3 { X =  0.3f, Y =  0.3f, Z = 0.0f },  // 右上
            new RbfxVector3 { X = -0.3f, Y =  0.3f, Z = 0.0f },  // 左上
        };
        // The index order 0,1,2 then 0,2,3 splits the square along its bottom-left to top-right
        // diagonal. Both triangles wind the same way, counterclockwise as seen from +Z.
        var indices = new uint[] { 0, 1, 2, 0, 2, 3 };  // 2つの三角形で四角形を構成

        // DynamicMeshCreate
        var createResult = RbfxBridge.DynamicMeshCreate(
            (uint)vertices.Length,
            indices,
            out var meshHandle,
            null,
            withNormals: false);

        // The mesh is created with only its vertex count; positions are uploaded after the mesh is
        // attached to a component.
        if (createResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshCreate失敗: {createResult}, err={RbfxBridge.GetLastError()}", false);
            return;
        }

        // ノードを作成して静的モデルをアタッチ
        var nodeResult = RbfxBridge.CreateNode("DynamicMeshTest", out var testNodeHandle);
        if (nodeResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"CreateNode失敗: {nodeResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            return;
        }

        var attachResult = RbfxBridge.NodeAttachStaticModel(testNodeHandle, out var componentHandle);
        if (attachResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"NodeAttachStaticModel失敗: {attachResult}, err={RbfxBridge.GetLastError()}", false);
            // From here on, a failure destroys the node before releasing the mesh, undoing the
            // steps in reverse order of creation.
            RbfxBridge.DestroyNode(testNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            return;
        }

        // DynamicMeshをアタッチ
        var dynAttachResult = RbfxBridge.DynamicMeshAttachToStaticModel(meshHandle, componentHandle);
        if (dynAttachResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshAttachToStaticModel失敗: {dynAttachResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DestroyNode(testNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            return;
        }

        // 頂点を設定
        var setResult = RbfxBridge.DynamicMeshSetPositions(meshHandle, vertices);
        if (setResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshSetPositions失敗: {setResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DestroyNode(testNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            return;
        }

        // 配置とマテリアル設定
        var demoPos = new RbfxVector3 { X = 0.3f, Y = 1.0f, Z = 0.0f };
        // The position defaults to (0.3,1,0) and is replaced only when the camera queries succeed.
        var cameraResult = RbfxBridge.CameraGetMainNode(out var cameraNodeHandle);
        if (cameraResult == RbfxApiResult.Ok && cameraNodeHandle != 0)
        {
            // If there is an active follow target whose world position can be read, the quad goes
            // 0.8 along +X from it. For example, a target at (0,1,2) gives (0.8,1,2).
            if (RbfxBridge.CameraGetFollowTarget(cameraNodeHandle, out var followTargetNode, out var followMode, out _ ) == RbfxApiResult.Ok
                && followMode != RbfxCameraFollowMode.None
                && followTargetNode != 0
                && RbfxBridge.NodeGetWorldPosition(followTargetNode, out var followWorldPos) == RbfxApiResult.Ok)
            {
                demoPos = new RbfxVector3
                {
                    X = followWorldPos.X + 0.8f,
                    Y = followWorldPos.Y,
                    Z = followWorldPos.Z
                };
            }
            else if (
                RbfxBridge.NodeGetWorldPosition(cameraNodeHandle, out var cameraWorldPos) == RbfxApiResult.Ok
                && RbfxBridge.NodeGetWorldRotation(cameraNodeHandle, out var cameraWorldRot) == RbfxApiResult.Ok)
            {
                // Otherwise the camera's local +Z is rotated into world space as its forward
                // direction, and the quad goes 3 units along it. A camera at (0,1,-5) with no
                // rotation gives (0,1,-2).
                var forward = RotateVectorByQuaternion(
                    new RbfxVector3 { X = 0f, Y = 0f, Z = 1f },
                    cameraWorldRot);

                demoPos = new RbfxVector3
                {
                    X = cameraWorldPos.X + forward.X * 3.0f,
                    Y = cameraWorldPos.Y + forward.Y * 3.0f,
                    Z = cameraWorldPos.Z + forward.Z * 3.0f
                };
            }
        }

        RbfxBridge.NodeSetPosition(testNodeHandle, demoPos);
        RbfxBridge.NodeSetEnabled(testNodeHandle, 1);

        // StaticModelにマテリアルを設定: Xmlベースのマテリアル
        var materialResult = RbfxBridge.StaticModelSetMaterialPath(
            componentHandle,
            "Materials/DynamicMeshTest.xml");

        // 成功：ハンドルを保存して更新ボタンを有効化
        if (dynamicMeshTestNodeHandle_ != 0)
        {
            RbfxBridge.DestroyNode(dynamicMeshTestNodeHandle_);
        }

        if (dynamicMeshTestHandle_ != 0)
        {
            RbfxBridge.DynamicMeshRelease(dynamicMeshTestHandle_);
        }

        dynamicMeshTestHandle_ = meshHandle;
        // The handles are stored only at this point, so any earlier return leaves the previous
        // test's fields and the update button as they were.
        dynamicMeshTestNodeHandle_ = testNodeHandle;
        dynamicMeshTestComponentHandle_ = componentHandle;
        // The update count starts again at 0 for each new quad.
        dynamicMeshTestUpdateCount_ = 0;
        DynamicMeshUpdateTestButton.IsEnabled = true;
        // The material result is only shown in the status and not checked, so a missing material
        // still reports PASS.
        SetJawStatus(
            $"動的メッシュ作成OK: meshHandle={meshHandle}, node={testNodeHandle}, component={componentHandle}, " +
            $"matRc={materialResult}",
            true);
        LogDynamicMeshVisibilityDiagnostics(testNodeHandle, componentHandle);

        // 実験: StaticModelを直接生成して表示可否を分解する。
        RunStaticModelBisectionTest(demoPos);
    }

    /// <summary>
    /// Places a stock box with a stock material 0.9 along -X from the given position at 0.6 scale,
    /// so that its visibility can be compared with the quad's. Failures return without setting any
    /// status.
    /// </summary>
    private void RunStaticModelBisectionTest(RbfxVector3 position)
    {
        if (RbfxBridge.CreateNode("StaticModelBisectionTest", out var staticNode) != RbfxApiResult.Ok)
        {
            return;
        }

        if (RbfxBridge.NodeAttachStaticModel(staticNode, out var staticComp) != RbfxApiResult.Ok)
        {
            RbfxBridge.DestroyNode(staticNode);
            return;
        }

        // StaticModel本体の有無を除外できるよう、標準モデル+Stone.xmlで固定する。
        RbfxBridge.StaticModelSetModelPath(staticComp, "Models/Box.mdl");
        RbfxBridge.StaticModelSetMaterialPath(staticComp, "Materials/Stone.xml");

        var p = new RbfxVector3
        {
            X = position.X - 0.9f,
            Y = position.Y,
            Z = position.Z
        };

        RbfxBridge.NodeSetPosition(staticNode, p);
        RbfxBridge.NodeSetScale(staticNode, new RbfxVector3 { X = 0.6f, Y = 0.6f, Z = 0.6f });
        RbfxBridge.NodeSetEnabled(staticNode, 1);
    }

    /// <summary>
    /// Returns a world point for placing test objects. It uses the camera's follow target when one
    /// is active, otherwise a point fallbackDistance ahead of the camera, and (0.3,1,0) when there
    /// is no main camera or a query fails. Unlike the quad placement, it adds no 0.8 offset to the
    /// follow target.
    /// </summary>
    private RbfxVector3 ComputeNearCameraAnchor(float fallbackDistance)
    {
        var anchor = new RbfxVector3 { X = 0.3f, Y = 1.0f, Z = 0.0f };
        var cameraResult = RbfxBridge.CameraGetMainNode(out var cameraNodeHandle);
        if (cameraResult != RbfxApiResult.Ok || cameraNodeHandle == 0)
        {
            return anchor;
        }

        if (RbfxBridge.CameraGetFollowTarget(cameraNodeHandle, out var followTargetNode, out var followMode, out _) == RbfxApiResult.Ok
            && followMode != RbfxCameraFollowMode.None
            && followTargetNode != 0
            && RbfxBridge.NodeGetWorldPosition(followTargetNode, out var followPos) == RbfxApiResult.Ok)
        {
            return followPos;
        }

        if (RbfxBridge.NodeGetWorldPosition(cameraNodeHandle, out var cameraWorldPos) == RbfxApiResult.Ok
            && RbfxBridge.NodeGetWorldRotation(cameraNodeHandle, out var cameraWorldRot) == RbfxApiResult.Ok)
        {
            var forward = RotateVectorByQuaternion(
                new RbfxVector3 { X = 0f, Y = 0f, Z = 1f },
                cameraWorldRot);

            return new RbfxVector3
            {
                X = cameraWorldPos.X + forward.X * fallbackDistance,
                Y = cameraWorldPos.Y + forward.Y * fallbackDistance,
                Z = cameraWorldPos.Z + forward.Z * fallbackDistance
            };
        }

        return anchor;
    }

    /// <summary>
    /// Finds a bone node by name, searching the demo node's subtree first and the whole scene
    /// second, so a node with the same name elsewhere is used only when the demo model has none.
    /// Returns false with handle 0 for a blank name or when nothing matches.
    /// </summary>
    private bool TryResolveBoneNodeHandle(string boneName, out ulong nodeHandle)
    {
        nodeHandle = 0;
        if (string.IsNullOrWhiteSpace(boneName))
        {
            return false;
        }

        if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, boneName, recursive: true, out var localNode))
        {
            nodeHandle = localNode;
            return true;
        }

        // The scene-wide result must also pass the handle validity check; an Ok return code alone
        // is not enough.
        if (RbfxBridge.SceneFindNodeByName(boneName, out var globalNode) == RbfxApiResult.Ok
            && RbfxSceneUtilities.IsHandleValid(globalNode))
        {
            nodeHandle = globalNode;
            return true;
        }

        return false;
    }

    // ============================================================
    // 布シミュレーション（矩形固定端、骨アタッチ＋カプセル衝突回避）
    // ============================================================
    private void ClothTestButton_Clicked(object sender, EventArgs e)
    {
        if (!initialized_ || fatalError_)
        {
            SetJawStatus("初期化未完了またはfatal errorのため布シミュレーションを開始できません", false);
            return;
        }

        // Each click rebuilds the cloth test from scratch. Stepping is switched off first and
        // turned back on only at the very end, so any failed step leaves it off.
        clothStepping_ = false;

        // The previous cloth is torn down first, in the order node, mesh, simulation. Each handle
        // is zeroed after release so a second click never releases it twice.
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

        // Tether および衝突用ボーンの再捕捉状態をリセットする
        clothTetherBoneNodeHandle_ = 0;
        // Bone and capsule state from the previous run is cleared, and the branches below set it
        // again only when they succeed.
        clothCapsuleBoneNodeHandle_ = 0;
        clothTetherLocalOffsets_ = null;
        clothCapsuleHalfLength_ = 0f;

        // 8 行の短冊状ケープ:
        // 上端を Spine ボーン付近に Tether で固定する。
        // 衝突用カプセルは Spine1 付近に配置する。
        var isHorizontalStart = ClothHorizontalStartSwitch.IsToggled;

        // 上端を水平方向に置くトグルで、重力方向に垂らす通常モードとの比較を
        // 視覚的に行う（Tether／カプセルの物理挙動自体は同じ）。
        var clothV = new RbfxVector3 { X = 1f, Y = 0f, Z = 0f };

        // clothV is world +X, the axis along which the tether points are spread. clothU is -Y
        // normally, or +Z when the horizontal-start switch is on.
        var clothU = isHorizontalStart
            ? new RbfxVector3 { X = 0f, Y = 0f, Z = 1f }    // +Z 側方（背面）
            : new RbfxVector3 { X = 0f, Y = -1f, Z = 0f };  // -Y（懸垂）
        var clothRows = 8;
        var rowStep = 0.06f;
        // With 8 rows spaced 0.06 apart, halfSpan is 0.06*7*0.5 = 0.21 and bottomLift is 0.21+0.06
        // = 0.27.
        var halfSpan = rowStep * (clothRows - 1) * 0.5f;
        var bottomLift = halfSpan + rowStep;

        // Tether 固定ボーンは Spine、カプセル中心は Spine1 に置く。
        var useTether = ClothTetherSwitch.IsToggled;
        ulong tetherBoneNode = 0;
        RbfxVector3 tetherAnchorWorld = default;
        // Tethering needs three things: the switch on, a Spine bone found, and its world position
        // read. If any of them fails, the cloth falls back to a fixed row near the camera.
        var hasTether = useTether
            && TryResolveBoneNodeHandle("Spine", out tetherBoneNode)
            && RbfxBridge.NodeGetWorldPosition(tetherBoneNode, out tetherAnchorWorld) == RbfxApiResult.Ok;

        RbfxVector3 origin;
        RbfxVector3 topAnchor;
        if (hasTether)
        {
            // With tethers, origin sits 0.21 back along clothV from the Spine position, so the
            // tether points spread evenly on both sides of the bone.
            topAnchor = tetherAnchorWorld;
            origin = new RbfxVector3
            {
                X = topAnchor.X - clothV.X * halfSpan,
                Y = topAnchor.Y - clothV.Y * halfSpan,
                Z = topAnchor.Z - clothV.Z * halfSpan,
            };
        }
        else
        {
            // Without tethers, the near-camera anchor is shifted by -0.21 along clothV and -0.27
            // along clothU. For hanging cloth, an anchor at (0,1,0) gives origin (-0.21,1.27,0)
            // and topAnchor (0,1.27,0).
            var nearCameraAnchor = ComputeNearCameraAnchor(3.0f);
            origin = new RbfxVector3
            {
                X = nearCameraAnchor.X - clothV.X * halfSpan - clothU.X * bottomLift,
                Y = nearCameraAnchor.Y - clothV.Y * halfSpan - clothU.Y * bottomLift,
                Z = nearCameraAnchor.Z - clothV.Z * halfSpan - clothU.Z * bottomLift,
            };
            topAnchor = new RbfxVector3
            {
                X = origin.X + clothV.X * halfSpan,
                Y = origin.Y + clothV.Y * halfSpan,
                Z = origin.Z + clothV.Z * halfSpan,
            };
        }

        // If creation fails, nothing else has been created yet, so the handler just reports the
        // failure and returns.
        var createResult = RbfxBridge.ClothCreateRect((uint)clothRows, 10, rowStep, origin, clothV, clothU, out var simHandle);
        if (createResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"ClothCreateRect失敗: {createResult}, err={RbfxBridge.GetLastError()}", false);
            return;
        }

        // カメラを布の原点に向ける。
        if (RbfxBridge.CameraGetMainNode(out var camHandle) == RbfxApiResult.Ok && camHandle != 0)
        {
            // The camera is turned toward origin here, so it stays turned even if a later step
            // fails.
            RbfxBridge.NodeLookAt(camHandle, origin, new RbfxVector3 { X = 0f, Y = 1f, Z = 0f });
        }

        if (hasTether)
        {
            // Adds one tether per index 0..7 at offsets -0.21, -0.15, -0.09, -0.03, 0.03, 0.09,
            // 0.15 and 0.21 along clothV around the Spine position. The offsets are stored with
            // the bone handle in fields.
            var localOffsets = new RbfxVector3[clothRows];
            for (uint rowIndex = 0; rowIndex < (uint)clothRows; rowIndex++)
            {
                localOffsets[rowIndex] = new RbfxVector3
                {
                    X = clothV.X * ((float)rowIndex * rowStep - halfSpan),
                    Y = clothV.Y * ((float)rowIndex * rowStep - halfSpan),
                    Z = clothV.Z * ((float)rowIndex * rowStep - halfSpan),
                };

                var tetherWorld = new RbfxVector3
                {
                    X = tetherAnchorWorld.X + localOffsets[rowIndex].X,
                    Y = tetherAnchorWorld.Y + localOffsets[rowIndex].Y,
                    Z = tetherAnchorWorld.Z + localOffsets[rowIndex].Z,
                };
                RbfxBridge.ClothAddTether(simHandle, rowIndex, tetherWorld, 0.03f, out _);
            }

            clothTetherBoneNodeHandle_ = tetherBoneNode;
            clothTetherLocalOffsets_ = localOffsets;
        }
        else
        {
            // Without tethers, row 0 is pinned in place instead.
            RbfxBridge.ClothSetRowFixed(simHandle, 0, true);
        }

        if (ClothCapsuleSwitch.IsToggled)
        {
            // The capsule's half length is 0.21*0.6 = 0.126. Its segment always lies along world
            // X, whatever clothU is, and its radius is 0.12.
            var halfLength = halfSpan * 0.6f;
            clothCapsuleHalfLength_ = halfLength;

            RbfxVector3 capsuleWorld;
            var capsuleNode = 0UL;
            // The Spine1 lookup depends only on the tether switch, not on whether the Spine tether
            // succeeded. If it fails, the capsule goes 0.27 below topAnchor, which for hanging
            // cloth without tethers is the near-camera anchor itself.
            if (useTether
                && TryResolveBoneNodeHandle("Spine1", out capsuleNode)
                && RbfxBridge.NodeGetWorldPosition(capsuleNode, out capsuleWorld) == RbfxApiResult.Ok)
            {
                clothCapsuleBoneNodeHandle_ = capsuleNode;
            }
            else
            {
                capsuleWorld = new RbfxVector3
                {
                    X = topAnchor.X,
                    Y = topAnchor.Y - bottomLift,
                    Z = topAnchor.Z,
                };
            }

            var capA = new RbfxVector3
            {
                X = capsuleWorld.X - halfLength,
                Y = capsuleWorld.Y,
                Z = capsuleWorld.Z,
            };
            var capB = new RbfxVector3
            {
                X = capsuleWorld.X + halfLength,
                Y = capsuleWorld.Y,
                Z = capsuleWorld.Z,
            };
            RbfxBridge.ClothAddCapsuleCollider(simHandle, capA, capB, 0.12f, out _);
        }

        // ClothGetCounts
        var countsResult = RbfxBridge.ClothGetCounts(simHandle, out var particleCount, out var triangleCount);
        // Failures from here release the simulation, and once the node exists also the node and
        // the mesh, in reverse order of creation.
        if (countsResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"ClothGetCounts失敗: {countsResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        // ClothGetTriangleIndices
        var indices = new uint[triangleCount];
        // The index buffer is sized from the second count returned above and filled by the
        // simulation.
        var idxResult = RbfxBridge.ClothGetTriangleIndices(simHandle, indices, out _);
        if (idxResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"ClothGetTriangleIndices失敗: {idxResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        // DynamicMeshCreate(布)
        var createMeshResult = RbfxBridge.DynamicMeshCreate(particleCount, indices, out var meshHandle, null, withNormals: false);
        // The cloth mesh gets one vertex per particle and uses the simulation's triangle indices.
        if (createMeshResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshCreate(布)失敗: {createMeshResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        // オブジェクトノードを作り、静的モデルをアタッチ
        var nodeResult = RbfxBridge.CreateNode("ClothTest", out var clothNodeHandle);
        if (nodeResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"CreateNode(布)失敗: {nodeResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        var attachModelResult = RbfxBridge.NodeAttachStaticModel(clothNodeHandle, out var clothComponentHandle);
        if (attachModelResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"NodeAttachStaticModel(布)失敗: {attachModelResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DestroyNode(clothNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        var dynAttachResult = RbfxBridge.DynamicMeshAttachToStaticModel(meshHandle, clothComponentHandle);
        if (dynAttachResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"DynamicMeshAttachToStaticModel(布)失敗: {dynAttachResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DestroyNode(clothNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        // 初期粒子位置で一度 Modify する
        var particleBuffer = new RbfxVector3[particleCount];
        // The current particle positions are read into a buffer, which is later kept in a field,
        // and written to the mesh once so the cloth shows its starting shape before any stepping.
        var readResult = RbfxBridge.ClothGetParticlePositions(simHandle, particleBuffer, out _);
        if (readResult != RbfxApiResult.Ok)
        {
            SetJawStatus($"ClothGetParticlePositions失敗: {readResult}, err={RbfxBridge.GetLastError()}", false);
            RbfxBridge.DestroyNode(clothNodeHandle);
            RbfxBridge.DynamicMeshRelease(meshHandle);
            RbfxBridge.ClothRelease(simHandle);
            return;
        }

        RbfxBridge.DynamicMeshSetPositions(meshHandle, particleBuffer);
        RbfxBridge.NodeSetEnabled(clothNodeHandle, 1);

        // 静的モデルにマテリアルを割り当て
        var materialResult = RbfxBridge.StaticModelSetMaterialPath(
            clothComponentHandle,
            "Materials/DynamicMeshTest.xml");

        // All the cloth handles are stored together only after every checked step has passed;
        // until then the fields stay at the 0 set during the teardown above.
        clothSimHandle_ = simHandle;
        clothMeshHandle_ = meshHandle;
        clothNodeHandle_ = clothNodeHandle;
        clothComponentHandle_ = clothComponentHandle;
        clothParticleBuffer_ = particleBuffer;
        clothStepping_ = true;

        // The stop button is enabled only on success. The status shows the counts and the material
        // result, which is not checked.
        ClothStopTestButton.IsEnabled = true;
        SetJawStatus(
            $"布シミュレーション開始OK: sim={simHandle}, mesh={meshHandle}, node={clothNodeHandle}, " +
            $"particles={particleCount}, indices={triangleCount}, matRc={materialResult}",
            true);
    }
}
