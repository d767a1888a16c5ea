/*
 * Wraps native bridge calls for common scene tasks: checking results, finding nodes by name,
 * hiding a demo node, building a static model node, and reading mesh data. Every native call
 * returns an RbfxApiResult. Failures are reported through an optional logger delegate, and where
 * the code reads it, the bridge's last error text is added. Node creation runs in a fixed order:
 * create, attach the static model, set the model path, set the position. A failure in any of these
 * steps destroys the node. Mesh readers take a geometry data handle and release it on every path
 * after they get it.
 */
namespace RbfxMauiHost.Native
{
    internal static class RbfxSceneUtilities
    {
        /// <summary>
        /// A null logger makes every call a no-op, so all helpers run silently when no delegate is
        /// supplied.
        /// </summary>
        private static void Log(string message, Action<string>? logger)
        {
            logger?.Invoke(message);
        }

        /// <summary>
        /// Only Ok counts as success. Any other code is logged as "&lt;op&gt; failed: &lt;rc&gt;,
        /// err=&lt;last error&gt;" and the method returns false, so callers need only branch on the
        /// bool.
        /// </summary>
        internal static bool IsApiOk(RbfxApiResult rc, string op, Action<string>? logger = null)
        {
            if (rc == RbfxApiResult.Ok)
            {
                return true;
            }

            Log($"{op} failed: {rc}, err={RbfxBridge.GetLastError()}", logger);
            return false;
        }

        /// <summary>
        /// Zero is the null handle everywhere in this class; any nonzero value passes, and the
        /// engine is not asked whether the node still exists.
        /// </summary>
        internal static bool IsHandleValid(ulong handle)
        {
            return handle != 0UL;
        }

        /// <summary>
        /// Depth-first pre-order search: each child's name is checked before its own subtree, and
        /// the first match wins. For example, if the parent has children A and B, A has a child X
        /// named "T", and B is also named "T", recursion into A returns X before B is ever
        /// compared. Names are compared ordinally, so case matters.
        /// </summary>
        internal static bool TryFindChildNodeByName(ulong parentNodeHandle, string targetName, bool recursive, out ulong foundNodeHandle)
        {
            foundNodeHandle = 0;
            // A zero parent or a blank name returns false without calling the engine, and
            // foundNodeHandle is already 0.
            if (!IsHandleValid(parentNodeHandle) || string.IsNullOrWhiteSpace(targetName))
            {
                return false;
            }

            RbfxApiResult childrenRc = RbfxBridge.NodeGetChildrenList(parentNodeHandle, out List<ulong> children);
            // A failure to list the children is reported the same way as "not found"; the caller
            // cannot tell the two apart.
            if (childrenRc != RbfxApiResult.Ok)
            {
                return false;
            }

            foreach (ulong childHandle in children)
            {
                // Zero handles in the child list are skipped, and their subtrees are not searched
                // either.
                if (!IsHandleValid(childHandle))
                {
                    continue;
                }

                // If reading the name fails, the child cannot match, but its subtree is still
                // searched when recursive.
                RbfxApiResult nameRc = RbfxBridge.NodeGetName(childHandle, out string childName);
                if (nameRc == RbfxApiResult.Ok && string.Equals(childName, targetName, StringComparison.Ordinal))
                {
                    foundNodeHandle = childHandle;
                    return true;
                }

                if (!recursive)
                {
                    continue;
                }

                // The recursive call writes straight into foundNodeHandle and resets it to 0 when
                // it fails, so a subtree without a match leaves no stale handle.
                if (TryFindChildNodeByName(childHandle, targetName, recursive: true, out foundNodeHandle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Acts only if a node named "DemoBox" is found in the active scene. It both hides and
        /// disables that node; the two results are only logged, and nothing is returned to the
        /// caller.
        /// </summary>
        internal static void HideNativeDemoBoxIfNeeded(Action<string>? logger = null)
        {
            Log("[HideNativeDemoBoxIfNeeded] Searching for DemoBox in active scene", logger);
            RbfxApiResult findRc = RbfxBridge.SceneFindNodeByName("DemoBox", out ulong demoBoxHandle);
            if (findRc == RbfxApiResult.Ok && IsHandleValid(demoBoxHandle))
            {
                RbfxApiResult visibleRc = RbfxBridge.NodeSetVisible(demoBoxHandle, false);
                Log($"[HideNativeDemoBoxIfNeeded] DemoBox handle={demoBoxHandle}, NodeSetVisible rc={visibleRc}", logger);

                // NodeSetEnabled takes an int flag: 0 here to disable, 1 in
                // TryCreateStaticModelNode to enable.
                RbfxApiResult enabledRc = RbfxBridge.NodeSetEnabled(demoBoxHandle, 0);
                Log($"[HideNativeDemoBoxIfNeeded] DemoBox handle={demoBoxHandle}, NodeSetEnabled rc={enabledRc}", logger);
            }
            else
            {
                // The not-found path changes nothing and only records the find result, the handle
                // and the last error.
                Log($"[HideNativeDemoBoxIfNeeded] DemoBox not found: rc={findRc}, handle={demoBoxHandle}, err={RbfxBridge.GetLastError()}", logger);
            }
        }

        /// <summary>
        /// Read-only diagnostics. Every query after the handle check runs and logs its result code.
        /// The out values are printed even when the code is not Ok, except for the snapshot fields.
        /// </summary>
        internal static void LogStaticModelDiagnostics(string tag, ulong nodeHandle, ulong staticModelHandle, Action<string>? logger = null)
        {
            // Both handles must be nonzero; otherwise one line is logged and no native query is
            // made.
            if (!IsHandleValid(nodeHandle) || !IsHandleValid(staticModelHandle))
            {
                Log($"[LogStaticModelDiagnostics:{tag}] Invalid handle(s): node={nodeHandle}, staticModel={staticModelHandle}", logger);
                return;
            }

            RbfxApiResult modelPathRc = RbfxBridge.StaticModelGetModelPath(staticModelHandle, out string modelPath);
            Log($"[LogStaticModelDiagnostics:{tag}] StaticModelGetModelPath rc={modelPathRc}, modelPath='{modelPath}'", logger);

            RbfxApiResult snapshotRc = RbfxBridge.StaticModelGetStateSnapshot(
                staticModelHandle,
                out string snapshotModelPath,
                out RbfxStaticModelStateSnapshot snapshot);
            // Snapshot fields are printed only on Ok, because on failure only the error text is
            // useful.
            if (snapshotRc == RbfxApiResult.Ok)
            {
                Log($"[LogStaticModelDiagnostics:{tag}] Snapshot OK modelPath='{snapshotModelPath}', geometryCount={snapshot.GeometryCount}, viewMask={snapshot.ViewMask}, castShadows={snapshot.CastShadows}, lodBias={snapshot.LodBias}, occluder={snapshot.Occluder}, occludee={snapshot.Occludee}", logger);
            }
            else
            {
                Log($"[LogStaticModelDiagnostics:{tag}] StaticModelGetStateSnapshot rc={snapshotRc}, err={RbfxBridge.GetLastError()}", logger);
            }

            RbfxApiResult geometryRc = RbfxBridge.StaticModelGetGeometryCount(staticModelHandle, out uint geometryCount);
            Log($"[LogStaticModelDiagnostics:{tag}] StaticModelGetGeometryCount rc={geometryRc}, geometryCount={geometryCount}", logger);

            RbfxApiResult enabledRc = RbfxBridge.NodeGetEnabledEffective(nodeHandle, out int enabledEffective);
            Log($"[LogStaticModelDiagnostics:{tag}] NodeGetEnabledEffective rc={enabledRc}, enabledEffective={enabledEffective}", logger);

            RbfxApiResult parentRc = RbfxBridge.NodeGetParent(nodeHandle, out ulong parentHandle);
            Log($"[LogStaticModelDiagnostics:{tag}] NodeGetParent rc={parentRc}, parent={parentHandle}", logger);

            RbfxApiResult worldPosRc = RbfxBridge.NodeGetWorldPosition(nodeHandle, out RbfxVector3 worldPosition);
            Log($"[LogStaticModelDiagnostics:{tag}] NodeGetWorldPosition rc={worldPosRc}, pos=({worldPosition.X}, {worldPosition.Y}, {worldPosition.Z})", logger);

            RbfxApiResult worldScaleRc = RbfxBridge.NodeGetWorldScale(nodeHandle, out RbfxVector3 worldScale);
            Log($"[LogStaticModelDiagnostics:{tag}] NodeGetWorldScale rc={worldScaleRc}, scale=({worldScale.X}, {worldScale.Y}, {worldScale.Z})", logger);
        }

        /// <summary>
        /// Returns true with both handles set once the node, component, model path and position
        /// succeed. Enabling the node and setting its material come afterward and only produce
        /// warnings, so a true result does not guarantee the node is enabled or textured.
        /// </summary>
        internal static bool TryCreateStaticModelNode(
            string nodeName,
            string modelPath,
            RbfxVector3 position,
            out ulong nodeHandle,
            out ulong staticModelHandle,
            Action<string>? logger = null)
        {
            nodeHandle = 0;
            staticModelHandle = 0;

            Log($"[TryCreateStaticModelNode] Creating node '{nodeName}' with model '{modelPath}'", logger);

            // IsApiOk already logs the code and error text; this adds a line tagged with this
            // method's name.
            if (!IsApiOk(RbfxBridge.CreateNode(nodeName, out nodeHandle), "CreateNode", logger))
            {
                Log($"[TryCreateStaticModelNode] CreateNode failed", logger);
                return false;
            }
            Log($"[TryCreateStaticModelNode] CreateNode OK, nodeHandle={nodeHandle}", logger);

            if (!IsApiOk(RbfxBridge.NodeAttachStaticModel(nodeHandle, out staticModelHandle), "NodeAttachStaticModel", logger))
            {
                Log($"[TryCreateStaticModelNode] NodeAttachStaticModel failed", logger);
                // The half-built node is destroyed so it does not stay in the scene. The destroy
                // result is ignored, and nodeHandle is reset to 0 for the caller.
                _ = RbfxBridge.DestroyNode(nodeHandle);
                nodeHandle = 0;
                return false;
            }
            Log($"[TryCreateStaticModelNode] NodeAttachStaticModel OK, componentHandle={staticModelHandle}", logger);

            Log($"[TryCreateStaticModelNode] Setting model path: {modelPath}", logger);
            if (!IsApiOk(RbfxBridge.StaticModelSetModelPath(staticModelHandle, modelPath), "StaticModelSetModelPath", logger))
            {
                Log($"[TryCreateStaticModelNode] StaticModelSetModelPath failed for '{modelPath}'", logger);
                // Both handles are reset here because the component goes away with its node.
                _ = RbfxBridge.DestroyNode(nodeHandle);
                nodeHandle = 0;
                staticModelHandle = 0;
                return false;
            }
            Log($"[TryCreateStaticModelNode] StaticModelSetModelPath OK", logger);

            if (!IsApiOk(RbfxBridge.NodeSetPosition(nodeHandle, position), "NodeSetPosition", logger))
            {
                Log($"[TryCreateStaticModelNode] NodeSetPosition failed", logger);
                _ = RbfxBridge.DestroyNode(nodeHandle);
                nodeHandle = 0;
                staticModelHandle = 0;
                return false;
            }
            Log($"[TryCreateStaticModelNode] NodeSetPosition OK at {position}", logger);

            // From this point on, failures do not undo the creation; the method still returns
            // true.
            RbfxApiResult enableRc = RbfxBridge.NodeSetEnabled(nodeHandle, 1);
            if (enableRc != RbfxApiResult.Ok)
            {
                Log($"[TryCreateStaticModelNode] NodeSetEnabled warning: {enableRc}, err={RbfxBridge.GetLastError()}", logger);
            }
            else
            {
                Log($"[TryCreateStaticModelNode] NodeSetEnabled OK", logger);
            }

            // Every node built here gets this fixed material path in place of any material that
            // comes from the model.
            RbfxApiResult matRc = RbfxBridge.StaticModelSetMaterialPath(staticModelHandle, "Materials/Stone.xml");
            Log($"[TryCreateStaticModelNode] StaticModelSetMaterialPath rc={matRc}", logger);
            if (matRc != RbfxApiResult.Ok)
            {
                Log($"[TryCreateStaticModelNode] StaticModelSetMaterialPath warning: {matRc}, err={RbfxBridge.GetLastError()}", logger);
            }

            // Reads back material slot 0 so the log shows what the component actually holds after
            // the set call.
            RbfxApiResult matCheckRc = RbfxBridge.StaticModelGetMaterialPath(staticModelHandle, 0, out string matPath);
            Log($"[TryCreateStaticModelNode] StaticModelGetMaterialPath[0] rc={matCheckRc}, material='{matPath}'", logger);

            // Diagnostics are tagged "post-create" so they can be told apart from other calls to
            // LogStaticModelDiagnostics.
            LogStaticModelDiagnostics("post-create", nodeHandle, staticModelHandle, logger);

            Log($"[TryCreateStaticModelNode] SUCCESS", logger);
            return true;
        }

        /// <summary>
        /// Returns the first failing result code, or Ok. The out lists start empty, so a failure to
        /// get the geometry handle leaves all three empty. Later steps replace the lists with
        /// whatever the bridge returns.
        /// </summary>
        public static RbfxApiResult TryGetMeshDataFromStaticModel(
            ulong modelComponentHandle,
            uint geometryIndex,
            out List<RbfxVector3> vertices,
            out List<RbfxVector2> uvs,
            out List<uint> indices,
            Action<string>? logger = null)
        {
            vertices = new List<RbfxVector3>();
            uvs = new List<RbfxVector2>();
            indices = new List<uint>();

            // After this succeeds, the handle must be released. Each later return calls
            // GeometryDataRelease first and ignores its result.
            RbfxApiResult geoRc = RbfxBridge.StaticModelGetGeometryDataHandle(modelComponentHandle, geometryIndex, out ulong geometryDataHandle);
            if (geoRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromStaticModel] GetGeometryDataHandle failed: {geoRc}", logger);
                return geoRc;
            }

            // The info is used only for logging and for the UV-channel check; its counts are never
            // compared with the sizes of the returned lists.
            RbfxApiResult infoRc = RbfxBridge.GeometryDataGetInfo(geometryDataHandle, out RbfxBridge.RbfxMeshDataInfo meshInfo);
            if (infoRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromStaticModel] GetInfo failed: {infoRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return infoRc;
            }

            // IndexFormat is cast to RbfxIndexFormat only for display; a value other than 0 or 1
            // prints as its number.
            Log($"[TryGetMeshDataFromStaticModel] Geometry info: {meshInfo.VertexCount} vertices, {meshInfo.IndexCount} indices, {meshInfo.UvChannelCount} UV channels, " +
                $"indexFormat={((RbfxBridge.RbfxIndexFormat)meshInfo.IndexFormat)}", logger);

            RbfxApiResult vertRc = RbfxBridge.GeometryDataGetVertexPositions(geometryDataHandle, out vertices);
            // InsufficientBuffer is treated as readable: the returned list is kept and reading
            // continues.
            if (vertRc == RbfxApiResult.Ok || vertRc == RbfxApiResult.InsufficientBuffer)
            {
                Log($"[TryGetMeshDataFromStaticModel] Read {vertices.Count} vertex positions", logger);
            }
            else
            {
                Log($"[TryGetMeshDataFromStaticModel] GetVertexPositions failed: {vertRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return vertRc;
            }

            // Only UV channel 0 is read, and only when the mesh reports at least one channel. With
            // UvChannelCount 0, uvs stays empty while vertices and indices are still filled.
            if (meshInfo.UvChannelCount > 0)
            {
                RbfxApiResult uvRc = RbfxBridge.GeometryDataGetUVs(geometryDataHandle, 0, out uvs);
                // OutOfRange is tolerated the same way, keeping whatever UV list came back.
                if (uvRc == RbfxApiResult.Ok || uvRc == RbfxApiResult.OutOfRange)
                {
                    Log($"[TryGetMeshDataFromStaticModel] Read {uvs.Count} UV coordinates", logger);
                }
                else
                {
                    Log($"[TryGetMeshDataFromStaticModel] GetUVs failed: {uvRc}", logger);
                    _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                    return uvRc;
                }
            }

            // Indices get no tolerated code; anything but Ok ends the read.
            RbfxApiResult indexRc = RbfxBridge.GeometryDataGetIndices(geometryDataHandle, out indices);
            if (indexRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromStaticModel] GetIndices failed: {indexRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return indexRc;
            }
            Log($"[TryGetMeshDataFromStaticModel] Read {indices.Count} indices", logger);

            // Success path: the handle is released here as well before returning Ok.
            _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
            Log($"[TryGetMeshDataFromStaticModel] SUCCESS", logger);
            return RbfxApiResult.Ok;
        }

        /// <summary>
        /// Same sequence and tolerances as TryGetMeshDataFromStaticModel; only the way the geometry
        /// data handle is obtained differs, so a change to one method usually belongs in both.
        /// </summary>
        public static RbfxApiResult TryGetMeshDataFromAnimatedModel(
            ulong modelComponentHandle,
            uint geometryIndex,
            out List<RbfxVector3> vertices,
            out List<RbfxVector2> uvs,
            out List<uint> indices,
            Action<string>? logger = null)
        {
            vertices = new List<RbfxVector3>();
            uvs = new List<RbfxVector2>();
            indices = new List<uint>();

            // The only step that differs from the static version: the handle comes from the
            // animated model component.
            RbfxApiResult geoRc = RbfxBridge.AnimatedModelGetGeometryDataHandle(modelComponentHandle, geometryIndex, out ulong geometryDataHandle);
            if (geoRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromAnimatedModel] GetGeometryDataHandle failed: {geoRc}", logger);
                return geoRc;
            }

            RbfxApiResult infoRc = RbfxBridge.GeometryDataGetInfo(geometryDataHandle, out RbfxBridge.RbfxMeshDataInfo meshInfo);
            if (infoRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromAnimatedModel] GetInfo failed: {infoRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return infoRc;
            }

            Log($"[TryGetMeshDataFromAnimatedModel] Geometry info: {meshInfo.VertexCount} vertices, {meshInfo.IndexCount} indices, {meshInfo.UvChannelCount} UV channels, " +
                $"indexFormat={((RbfxBridge.RbfxIndexFormat)meshInfo.IndexFormat)}", logger);

            // InsufficientBuffer is accepted here too, just as in the static reader.
            RbfxApiResult vertRc = RbfxBridge.GeometryDataGetVertexPositions(geometryDataHandle, out vertices);
            if (vertRc == RbfxApiResult.Ok || vertRc == RbfxApiResult.InsufficientBuffer)
            {
                Log($"[TryGetMeshDataFromAnimatedModel] Read {vertices.Count} vertex positions", logger);
            }
            else
            {
                Log($"[TryGetMeshDataFromAnimatedModel] GetVertexPositions failed: {vertRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return vertRc;
            }

            // Again only channel 0, and only when at least one UV channel exists.
            if (meshInfo.UvChannelCount > 0)
            {
                RbfxApiResult uvRc = RbfxBridge.GeometryDataGetUVs(geometryDataHandle, 0, out uvs);
                if (uvRc == RbfxApiResult.Ok || uvRc == RbfxApiResult.OutOfRange)
                {
                    Log($"[TryGetMeshDataFromAnimatedModel] Read {uvs.Count} UV coordinates", logger);
                }
                else
                {
                    Log($"[TryGetMeshDataFromAnimatedModel] GetUVs failed: {uvRc}", logger);
                    _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                    return uvRc;
                }
            }

            RbfxApiResult indexRc = RbfxBridge.GeometryDataGetIndices(geometryDataHandle, out indices);
            if (indexRc != RbfxApiResult.Ok)
            {
                Log($"[TryGetMeshDataFromAnimatedModel] GetIndices failed: {indexRc}", logger);
                _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
                return indexRc;
            }
            Log($"[TryGetMeshDataFromAnimatedModel] Read {indices.Count} indices", logger);

            // The release runs on success too, so the handle is never left open once acquired.
            _ = RbfxBridge.GeometryDataRelease(geometryDataHandle);
            Log($"[TryGetMeshDataFromAnimatedModel] SUCCESS", logger);
            return RbfxApiResult.Ok;
        }
    }
}
