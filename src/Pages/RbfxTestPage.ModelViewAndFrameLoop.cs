/*
 * Hosts a native 3D preview and gets a character model ready to view. The model comes from a
 * cached or copied .mdl file, or from a converted import. Import requests wait in pending fields
 * until the engine is initialized, and the frame loop triggers them. After a model is replaced,
 * the view preset runs upright alignment, then centring and scaling, then ruler calibration, then
 * camera focus. Both the focus and the ruler read mesh vertices through TryCollectModelVertices,
 * which uses the animated model when present and falls back to the static one. A single
 * self-rescheduling dispatcher callback drives each frame: resize, engine tick, cloth, pose
 * playback, scene build and deferred import.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    /// <summary>
    /// Merges vertex positions from one geometry, or from all geometries when
    /// preferredGeometryIndex is null, into one list. A valid animated model takes priority: when
    /// its handle is valid, the static model is never consulted, even if the animated read fails.
    /// Returns false when neither handle is valid, the count read fails, there are no geometries,
    /// the index is out of range, or every geometry yields no vertices. The list itself is always
    /// non-null.
    /// </summary>
    private bool TryCollectModelVertices(uint? preferredGeometryIndex, out List<RbfxVector3> mergedVertices)
    {
        mergedVertices = new List<RbfxVector3>();

        if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            var geomResult = RbfxBridge.AnimatedModelGetGeometryCount(demoAnimatedModelHandle_, out var geomCount);
            // The zero check must come first, because endIndex is computed as geomCount - 1 on an
            // unsigned value and would wrap around for an empty model.
            if (geomResult != RbfxApiResult.Ok || geomCount == 0)
            {
                return false;
            }

            uint startIndex = 0;
            uint endIndex = geomCount - 1;
            // A preferred index collapses the loop to that one geometry. For example, index 2 on a
            // 5-geometry model reads only geometry 2.
            if (preferredGeometryIndex.HasValue)
            {
                if (preferredGeometryIndex.Value >= geomCount)
                {
                    return false;
                }

                startIndex = preferredGeometryIndex.Value;
                endIndex = preferredGeometryIndex.Value;
            }

            for (var i = startIndex; i <= endIndex; i++)
            {
                // Geometries that fail to read or are empty are skipped rather than failing the
                // whole merge. The log callback is a no-op, so per-geometry read errors are silent
                // here.
                var meshResult = RbfxSceneUtilities.TryGetMeshDataFromAnimatedModel(demoAnimatedModelHandle_, i, out var vertices, out _, out _, msg => { });
                if (meshResult != RbfxApiResult.Ok || vertices.Count == 0)
                {
                    continue;
                }

                mergedVertices.AddRange(vertices);
            }

            return mergedVertices.Count > 0;
        }

        if (RbfxSceneUtilities.IsHandleValid(demoStaticModelHandle_))
        {
            // The static branch mirrors the animated branch above. Any change to the index range
            // rules should be made in both.
            var geomResult = RbfxBridge.StaticModelGetGeometryCount(demoStaticModelHandle_, out var geomCount);
            if (geomResult != RbfxApiResult.Ok || geomCount == 0)
            {
                return false;
            }

            uint startIndex = 0;
            uint endIndex = geomCount - 1;
            if (preferredGeometryIndex.HasValue)
            {
                if (preferredGeometryIndex.Value >= geomCount)
                {
                    return false;
                }

                startIndex = preferredGeometryIndex.Value;
                endIndex = preferredGeometryIndex.Value;
            }

            for (var i = startIndex; i <= endIndex; i++)
            {
                var meshResult = RbfxSceneUtilities.TryGetMeshDataFromStaticModel(demoStaticModelHandle_, i, out var vertices, out _, out _, msg => { });
                if (meshResult != RbfxApiResult.Ok || vertices.Count == 0)
                {
                    continue;
                }

                mergedVertices.AddRange(vertices);
            }

            return mergedVertices.Count > 0;
        }

        return false;
    }

    /// <summary>
    /// Builds the axis-aligned bounds of the collected vertices and turns them into a world-space
    /// centre and a bounding-sphere radius for camera framing. The vertices are treated as relative
    /// to the node's world position, scaled by the node's largest absolute world-scale axis;
    /// rotation does not enter the calculation. Returns false only when the node's world position
    /// cannot be read.
    /// </summary>
    private bool TryComputeFocusTargetAndRadius(ulong targetNodeHandle, out RbfxVector3 focusTarget, out float radius, uint? preferredGeometryIndex = null)
    {
        focusTarget = new RbfxVector3 { X = 0, Y = 0, Z = 0 };
        radius = 1.0f;

        var worldPosResult = RbfxBridge.NodeGetWorldPosition(targetNodeHandle, out var nodeWorldPos);
        if (worldPosResult != RbfxApiResult.Ok)
        {
            return false;
        }

        var worldScaleResult = RbfxBridge.NodeGetWorldScale(targetNodeHandle, out var nodeWorldScale);
        var nodeScaleFactor = 1.0f;
        if (worldScaleResult == RbfxApiResult.Ok)
        {
            // A uniform factor is taken from the largest axis, with a floor of 0.001 so a zero
            // scale cannot collapse the radius to nothing. For example, scale (1, 2, -3) gives 3.
            nodeScaleFactor = Math.Max(0.001f, Math.Max(Math.Abs(nodeWorldScale.X), Math.Max(Math.Abs(nodeWorldScale.Y), Math.Abs(nodeWorldScale.Z))));
        }

        // When no vertices are available, the method still succeeds, using the node position as
        // the centre and a radius of 1.
        if (!TryCollectModelVertices(preferredGeometryIndex, out var mergedVertices) || mergedVertices.Count == 0)
        {
            focusTarget = nodeWorldPos;
            radius = 1.0f;
            return true;
        }

        var minX = mergedVertices[0].X;
        var minY = mergedVertices[0].Y;
        var minZ = mergedVertices[0].Z;
        var maxX = mergedVertices[0].X;
        var maxY = mergedVertices[0].Y;
        var maxZ = mergedVertices[0].Z;

        for (var i = 1; i < mergedVertices.Count; i++)
        {
            var v = mergedVertices[i];
            if (v.X < minX) minX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.Z < minZ) minZ = v.Z;
            if (v.X > maxX) maxX = v.X;
            if (v.Y > maxY) maxY = v.Y;
            if (v.Z > maxZ) maxZ = v.Z;
        }

        var localCenter = new RbfxVector3
        {
            X = (minX + maxX) * 0.5f,
            Y = (minY + maxY) * 0.5f,
            Z = (minZ + maxZ) * 0.5f,
        };

        var extentX = maxX - minX;
        var extentY = maxY - minY;
        var extentZ = maxZ - minZ;
        // The radius is half the box diagonal. For bounds (-0.5, 0, -0.2) to (0.5, 1.8, 0.2), the
        // extents are 1, 1.8 and 0.4, the diagonal is sqrt(4.4) ≈ 2.098, and the local radius is ≈
        // 1.049.
        var localRadius = 0.5f * (float)Math.Sqrt((extentX * extentX) + (extentY * extentY) + (extentZ * extentZ));

        focusTarget = new RbfxVector3
        {
            X = nodeWorldPos.X + localCenter.X * nodeScaleFactor,
            Y = nodeWorldPos.Y + localCenter.Y * nodeScaleFactor,
            Z = nodeWorldPos.Z + localCenter.Z * nodeScaleFactor,
        };
        // Continuing the example with a scale factor of 2, the centre becomes nodeWorldPos + (0,
        // 1.8, 0) and the radius becomes ≈ 2.098. The 0.5 floor keeps the camera from zooming in
        // absurdly close on tiny meshes.
        radius = Math.Max(0.5f, localRadius * nodeScaleFactor);
        return true;
    }

    /// <summary>
    /// Moves the node so its mesh bounds sit around the reference point, then rescales it so the
    /// bounding radius approaches 1.6. It always measures all geometries, not the picker selection.
    /// Every read failure simply leaves the transform as it is.
    /// </summary>
    private void TryNormalizeModelTransformForVisibility(ulong targetNodeHandle, string reasonTag)
    {
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        if (!TryComputeFocusTargetAndRadius(targetNodeHandle, out var targetCenter, out var radius))
        {
            return;
        }

        var posResult = RbfxBridge.NodeGetPosition(targetNodeHandle, out var nodePos);
        if (posResult == RbfxApiResult.Ok)
        {
            // The offset compares the world-space bounds centre with the node's own position. With
            // the node at the origin and the centre at (0, 0.9, 0), the node moves to (0, -0.9,
            // 0), which brings the centre to the origin.
            var offsetX = targetCenter.X - nodePos.X;
            var offsetY = targetCenter.Y - nodePos.Y;
            var offsetZ = targetCenter.Z - nodePos.Z;
            var offsetMagnitude = Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY) + (offsetZ * offsetZ));
            // Offsets of 0.001 or less are ignored, so an already centred model is not rewritten
            // with jitter.
            if (offsetMagnitude > 0.001)
            {
                var adjustedPos = new RbfxVector3
                {
                    X = nodePos.X - offsetX,
                    Y = nodePos.Y - offsetY,
                    Z = nodePos.Z - offsetZ,
                };
                RbfxBridge.NodeSetPosition(targetNodeHandle, adjustedPos);
            }
        }

        // The radius is measured again after the move rather than reusing the earlier value, so
        // the scale is based on the state just set.
        if (!TryComputeFocusTargetAndRadius(targetNodeHandle, out _, out var radiusAfterTranslate))
        {
            return;
        }

        var scaleResult = RbfxBridge.NodeGetScale(targetNodeHandle, out var nodeScale);
        if (scaleResult != RbfxApiResult.Ok)
        {
            return;
        }

        var safeRadius = Math.Max(0.001f, radiusAfterTranslate);
        var desiredRadius = 1.6f;
        // Because TryComputeFocusTargetAndRadius floors the radius at 0.5, the suggested scale
        // never exceeds 3.2 here. For example, a radius of 1.049 gives ≈ 1.525. A vertex-less
        // model reports a radius of 1, so it is scaled by 1.6.
        var suggestedScale = desiredRadius / safeRadius;
        var appliedScale = Math.Clamp(suggestedScale, 0.05f, 200.0f);

        // Factors within 0.05 of 1, which means radii between about 1.524 and 1.684, are skipped.
        // Repeated runs therefore do not keep nudging the scale.
        if (Math.Abs(appliedScale - 1.0f) < 0.05f)
        {
            return;
        }

        // The factor multiplies the existing local scale on every axis, so non-uniform proportions
        // are kept.
        var normalizedScale = new RbfxVector3
        {
            X = nodeScale.X * appliedScale,
            Y = nodeScale.Y * appliedScale,
            Z = nodeScale.Z * appliedScale,
        };
        RbfxBridge.NodeSetScale(targetNodeHandle, normalizedScale);
    }

    /// <summary>
    /// Overwrites the ruler factor every time it runs. When the height is unknown or the mesh can't
    /// be measured, the previous calibration is cleared to null rather than kept. It has to run
    /// after the node's final scale is set, because it reads world scale.
    /// </summary>
    private void CalibrateHeightRulerUnits(ulong targetNodeHandle)
    {
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        _heightRulerWorldUnitsPerCm = TryComputeWorldUnitsPerCm(targetNodeHandle);
    }

    /// <summary>
    /// Compute world units per cm for height ruler scaling.
    /// Requires height binding: _appliedHeightCm must be set before calling.
    /// </summary>
    private float? TryComputeWorldUnitsPerCm(ulong targetNodeHandle)
    {
        // Height binding is mandatory for deterministic ruler scaling
        if (!_appliedHeightCm.HasValue || _appliedHeightCm.Value <= 0.0f)
        {
            return null;
        }

        // Unlike the focus calculation, a failed world-scale read aborts the calculation here
        // instead of falling back to 1.
        var worldScaleResult = RbfxBridge.NodeGetWorldScale(targetNodeHandle, out var nodeWorldScale);
        if (worldScaleResult != RbfxApiResult.Ok)
        {
            return null;
        }

        if (!TryCollectModelVertices(null, out var mergedVertices))
        {
            return null;
        }

        if (mergedVertices.Count == 0)
        {
            return null;
        }
        
        // Uses the same largest-axis uniform scale rule as TryComputeFocusTargetAndRadius, so the
        // ruler and the camera agree on size.
        var nodeScaleFactor = Math.Max(0.001f, Math.Max(Math.Abs(nodeWorldScale.X), Math.Max(Math.Abs(nodeWorldScale.Y), Math.Abs(nodeWorldScale.Z))));

        var minY = mergedVertices[0].Y;
        var maxY = mergedVertices[0].Y;
        for (var i = 1; i < mergedVertices.Count; i++)
        {
            var v = mergedVertices[i];
            if (v.Y < minY) minY = v.Y;
            if (v.Y > maxY) maxY = v.Y;
        }

        var localHeight = maxY - minY;
        // Only the vertical extent matters. For example, a local height of 1.8 at scale 1.5 gives
        // 2.7 world units; with 160 cm applied, the result is 2.7 / 160 = 0.016875 units per cm.
        var worldHeight = localHeight * nodeScaleFactor;
        // Near-flat meshes return null instead of producing a factor close to zero.
        if (worldHeight < 0.0001f)
        {
            return null;
        }

        return worldHeight / _appliedHeightCm.Value;
    }

    /// <summary>
    /// Matches by lowercase substring, not by whole word, so any label containing one of these
    /// fragments counts. For example, "Mesh[3] Skin_A" and "Node Geometry" both match. Since "man"
    /// is a substring, "human" and "woman" would match through it anyway.
    /// </summary>
    private static bool IsHumanoidMeshLabel(string label)
    {
        var name = label.ToLowerInvariant();

        if (name.Contains("body", StringComparison.Ordinal) ||
            name.Contains("human", StringComparison.Ordinal) ||
            name.Contains("man", StringComparison.Ordinal) ||
            name.Contains("woman", StringComparison.Ordinal) ||
            name.Contains("geo", StringComparison.Ordinal) ||
            name.Contains("skin", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Names an entry by geometry index plus the material's file name without folder or extension.
    /// For example, index 2 with "Materials/Body.xml" becomes "Mesh[2] Body". A missing or blank
    /// material path falls back to "Mesh[2]".
    /// </summary>
    private static string BuildMeshDisplayName(uint geometryIndex, string? materialPath)
    {
        if (!string.IsNullOrWhiteSpace(materialPath))
        {
            var fileName = Path.GetFileNameWithoutExtension(materialPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return $"Mesh[{geometryIndex}] {fileName}";
            }
        }

        return $"Mesh[{geometryIndex}]";
    }

    /// <summary>
    /// Walks the node hierarchy depth-first and adds each non-blank name to the set, which removes
    /// duplicates. A child list that fails to load ends that branch without affecting siblings.
    /// Recursion depth equals the hierarchy depth.
    /// </summary>
    private static void CollectNodeNamesRecursive(ulong nodeHandle, ISet<string> names)
    {
        if (!RbfxSceneUtilities.IsHandleValid(nodeHandle))
        {
            return;
        }

        var nameResult = RbfxBridge.NodeGetName(nodeHandle, out var nodeName);
        if (nameResult == RbfxApiResult.Ok && !string.IsNullOrWhiteSpace(nodeName))
        {
            names.Add(nodeName);
        }

        var childrenResult = RbfxBridge.NodeGetChildrenList(nodeHandle, out var children);
        if (childrenResult != RbfxApiResult.Ok)
        {
            return;
        }

        foreach (var childHandle in children)
        {
            CollectNodeNamesRecursive(childHandle, names);
        }
    }

    /// <summary>
    /// Rebuilds the picker entries and chooses the auto selection. Entry 0 is always the "All
    /// Meshes" entry with a null geometry index, so after this runs autoSelectedMeshIndex_ is never
    /// -1. As in vertex collection, the animated model is listed in preference to the static one.
    /// </summary>
    private void RefreshMeshPickerItems()
    {
        meshPickerItems_.Clear();
        autoSelectedMeshIndex_ = -1;

        meshPickerItems_.Add(new MeshPickerItem
        {
            GeometryIndex = null,
            DisplayName = "All Meshes (Auto)",
        });

        if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            var geomCountResult = RbfxBridge.AnimatedModelGetGeometryCount(demoAnimatedModelHandle_, out var geomCount);
            if (geomCountResult == RbfxApiResult.Ok)
            {
                for (uint i = 0; i < geomCount; i++)
                {
                    // Material lookup failures are not checked here. A missing path just produces
                    // the bare "Mesh[i]" label through BuildMeshDisplayName.
                    var matResult = RbfxBridge.AnimatedModelGetMaterialPath(demoAnimatedModelHandle_, i, out var matPath);
                    meshPickerItems_.Add(new MeshPickerItem
                    {
                        GeometryIndex = i,
                        DisplayName = BuildMeshDisplayName(i, matPath),
                    });
                }
            }
        }
        else if (RbfxSceneUtilities.IsHandleValid(demoStaticModelHandle_))
        {
            var geomCountResult = RbfxBridge.StaticModelGetGeometryCount(demoStaticModelHandle_, out var geomCount);
            if (geomCountResult == RbfxApiResult.Ok)
            {
                for (uint i = 0; i < geomCount; i++)
                {
                    var matResult = RbfxBridge.StaticModelGetMaterialPath(demoStaticModelHandle_, i, out var matPath);
                    meshPickerItems_.Add(new MeshPickerItem
                    {
                        GeometryIndex = i,
                        DisplayName = BuildMeshDisplayName(i, matPath),
                    });
                }
            }
        }

        // Node-name entries appear only when no geometry entries were added. They carry a null
        // geometry index, so selecting one measures all meshes, the same as entry 0.
        if (meshPickerItems_.Count == 1 && RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
        {
            var nodeNames = new HashSet<string>(StringComparer.Ordinal);
            CollectNodeNamesRecursive(demoNodeHandle_, nodeNames);
            foreach (var nodeName in nodeNames)
            {
                meshPickerItems_.Add(new MeshPickerItem
                {
                    GeometryIndex = null,
                    DisplayName = "Node " + nodeName,
                });
            }
        }

        // The scan starts at 1 so the auto entry is never matched by label. The first
        // humanoid-looking label wins; if none matches, the selection stays at 0, meaning all
        // meshes.
        var humanoidIndex = 0;
        for (var i = 1; i < meshPickerItems_.Count; i++)
        {
            if (IsHumanoidMeshLabel(meshPickerItems_[i].DisplayName))
            {
                humanoidIndex = i;
                break;
            }
        }

        autoSelectedMeshIndex_ = meshPickerItems_.Count > 0 ? humanoidIndex : -1;
    }

    /// <summary>
    /// Returns the geometry index of the current auto selection. It returns null both for the
    /// all-meshes and node entries and for an index out of range, so callers always treat null as
    /// "measure everything".
    /// </summary>
    private uint? GetSelectedGeometryIndex()
    {
        var selectedIndex = autoSelectedMeshIndex_;

        if (selectedIndex < 0 || selectedIndex >= meshPickerItems_.Count)
        {
            return null;
        }

        return meshPickerItems_[selectedIndex].GeometryIndex;
    }

    private MeshPickerItem? GetSelectedMeshItem()
    {
        var selectedIndex = autoSelectedMeshIndex_;

        if (selectedIndex < 0 || selectedIndex >= meshPickerItems_.Count)
        {
            return null;
        }

        return meshPickerItems_[selectedIndex];
    }

    /// <summary>
    /// A specific geometry uses the close-up camera when its own label looks humanoid. A null-index
    /// selection uses it only when some real geometry entry looks humanoid.
    /// </summary>
    private bool ShouldUseCloseUpCamera()
    {
        var selectedItem = GetSelectedMeshItem();
        if (selectedItem is null)
        {
            return false;
        }

        if (!selectedItem.GeometryIndex.HasValue)
        {
            return meshPickerItems_.Any(x => x.GeometryIndex.HasValue && IsHumanoidMeshLabel(x.DisplayName));
        }

        return IsHumanoidMeshLabel(selectedItem.DisplayName);
    }

    private void ApplyHumanoidMeshViewPreset(string reasonTag)
    {
        if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
        {
            return;
        }

        // This is decided before the transforms change, because it depends only on picker labels.
        var useCloseUp = ShouldUseCloseUpCamera();
        
        // Reset model rotation and position before framing
        TryAutoAlignHumanoidUpright(demoNodeHandle_, reasonTag + "-all-mesh-align");
        TryNormalizeModelTransformForVisibility(demoNodeHandle_, reasonTag + "-all-mesh-normalize");
        
        // Calibration comes after normalization, since normalization changes the scale that the
        // ruler factor is derived from. The ruler is rebuilt only afterwards, so it uses the new
        // factor.
        CalibrateHeightRulerUnits(demoNodeHandle_);
        TryFocusMainCameraOnNode(demoNodeHandle_, reasonTag + "-focus", useCloseUp, GetSelectedGeometryIndex());
        if (_heightRulerEnabled)
        {
            BuildHeightRuler();
        }
    }

    /// <summary>
    /// Returns a local copy of the Step4 model, checking three sources in order: an existing copy
    /// under app data, a copy of Step4MdlSourcePath, and finally a user-picked file. It never
    /// throws. Any unexpected exception becomes a false result with a message, and the path is
    /// empty whenever the result is false.
    /// </summary>
    private async Task<(bool ok, string preparedPath, string error)> TryPrepareStep4MdlForThisAppAsync()
    {
        var preparedPath = string.Empty;
        var error = string.Empty;

        try
        {
            var step4Dir = Path.Combine(FileSystem.AppDataDirectory, "step4", "phase141");
            Directory.CreateDirectory(step4Dir);
            var localPath = Path.Combine(step4Dir, Step4MdlFileName);

            // A file already present at the target path is reused as is, even if the source has
            // changed since it was copied.
            if (File.Exists(localPath))
            {
                preparedPath = localPath;
                return (true, preparedPath, string.Empty);
            }

            if (File.Exists(Step4MdlSourcePath))
            {
                try
                {
                    // Permission and I/O failures during this copy are swallowed on purpose, so
                    // the method falls through to the file picker instead of failing.
                    File.Copy(Step4MdlSourcePath, localPath, overwrite: true);
                    if (File.Exists(localPath))
                    {
                        preparedPath = localPath;
                        return (true, preparedPath, string.Empty);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }

            // Mac Catalyst and iOS are given the generic "public.item" type, so the picker accepts
            // any file. The extension check after picking is what actually enforces .mdl there.
            var pickOpt = new PickOptions
            {
                PickerTitle = "Step4 .mdl を選択",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".mdl" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.item" } },
                    { DevicePlatform.iOS, new[] { "public.item" } },
                    { DevicePlatform.Android, new[] { "application/octet-stream" } },
                })
            };

            var picked = await FilePicker.Default.PickAsync(pickOpt);
            var pickedPath = picked?.FullPath;
            if (string.IsNullOrWhiteSpace(pickedPath))
            {
                error = "Step4 .mdl の選択がキャンセルされました";
                return (false, string.Empty, error);
            }

            if (!string.Equals(Path.GetExtension(pickedPath), ".mdl", StringComparison.OrdinalIgnoreCase))
            {
                error = ".mdl 以外は選択できません: " + pickedPath;
                return (false, string.Empty, error);
            }

            // Overwrites any existing local copy. Exceptions from this copy reach the outer catch
            // and are reported as a preparation failure.
            File.Copy(pickedPath, localPath, overwrite: true);
            if (!File.Exists(localPath))
            {
                error = "Step4ファイルのコピー後確認に失敗: " + localPath;
                return (false, string.Empty, error);
            }

            preparedPath = localPath;
            return (true, preparedPath, string.Empty);
        }
        catch (Exception ex)
        {
            error = "Step4ファイル準備失敗: " + ex.Message;
            return (false, string.Empty, error);
        }
    }

    /// <summary>
    /// Stores one import request for the frame loop to carry out once initialization completes. A
    /// newer request replaces an older unconsumed one. Marking the Step4 auto-load as done stops
    /// OnFrame from starting its own load, which would replace this model.
    /// </summary>
    private void QueuePendingImport(string preparedPath, bool isRbfxCharJson)
    {
        pendingImportPath_ = preparedPath;
        pendingImportIsRbfxCharJson_ = isRbfxCharJson;
        pendingImportArmed_ = true;
        autoLoadStep4Done_ = true;
        SetJawStatus("Model import: 初期化待ち。完了後に自動で読み込みます", true);
        ScheduleInitRetry();
    }

    /// <summary>
    /// Runs at most once per arming. The request fields are cleared before the import runs, so a
    /// failing import is not retried every frame. A blank path just disarms the request.
    /// </summary>
    private void TryImportPendingIfReady()
    {
        if (!pendingImportArmed_)
        {
            return;
        }

        if (!initialized_ || fatalError_)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(pendingImportPath_))
        {
            pendingImportArmed_ = false;
            return;
        }

        var preparedPath = pendingImportPath_;
        var isRbfxCharJson = pendingImportIsRbfxCharJson_;
        pendingImportPath_ = string.Empty;
        pendingImportArmed_ = false;
        pendingImportIsRbfxCharJson_ = false;

        ExecutePreparedImport(preparedPath, isRbfxCharJson);
    }

    /// <summary>
    /// Carries out a prepared import through one of two paths. A rbfxchar JSON file replaces the
    /// displayed model directly. Any other file is first converted to .mdl by the native bridge,
    /// next to the source file, and the result is checked for existence. Both paths apply the
    /// humanoid view preset only after a successful replacement.
    /// </summary>
    private void ExecutePreparedImport(string preparedPath, bool isRbfxCharJson)
    {
        if (isRbfxCharJson)
        {
            SetJawStatus("rbfxchar: 読み込み中", true);
            var okReplace = TryReplaceDisplayedModel(preparedPath);
            if (!okReplace)
            {
                SetJawStatus("rbfxchar import失敗: モデル置換不可 (" + Path.GetFileName(preparedPath) + ")", false);
                return;
            }

            ApplyHumanoidMeshViewPreset("rbfxchar-post-replace");
            SetJawStatus("rbfxchar import成功: " + Path.GetFileName(preparedPath), true);
            return;
        }

        SetJawStatus("Glb→Model: 変換中", true);
        var convert = RbfxBridge.ConvertGlbToMdlNextToSource(preparedPath, out var mdlPath);
        if (convert != RbfxApiResult.Ok)
        {
            SetJawStatus($"Glb→Model変換失敗 rc={convert}, err={RbfxBridge.GetLastError()}", false);
            return;
        }

        // A successful return code alone is not trusted: both an empty output path and a missing
        // file are treated as failures.
        if (string.IsNullOrWhiteSpace(mdlPath))
        {
            SetJawStatus("Glb→Model失敗: mdlPathが空です", false);
            return;
        }

        if (!File.Exists(mdlPath))
        {
            SetJawStatus("Glb→Model失敗: MDL未生成 (" + mdlPath + ")", false);
            return;
        }

        var ok = TryReplaceDisplayedModel(mdlPath);
        if (!ok)
        {
            SetJawStatus("Glb→Model失敗: モデル置換不可 (" + Path.GetFileName(mdlPath) + ")", false);
            return;
        }

        ApplyHumanoidMeshViewPreset("glb-post-replace");
        SetJawStatus("Glb→Model成功: " + Path.GetFileName(mdlPath), true);
    }

    /// <summary>
    /// Before initialization, every size change is used as a chance to initialize. Success starts
    /// the frame loop and failure schedules a retry. Afterwards, it only records the new size;
    /// OnFrame applies the resize, so the engine is never resized outside a frame.
    /// </summary>
    private void OnHostSurfaceSizeChanged(object? sender, EventArgs e)
    {
        if (!initialized_)
        {
            if (TryInitialize())
            {
                ScheduleNextFrame();
            }
            else
            {
                ScheduleInitRetry();
            }

            return;
        }

#pragma warning disable CA1416
        // The native view only exists once the MAUI handler is attached. Until then, the event is
        // ignored.
        if (HostSurface.Handler?.PlatformView is not UIKit.UIView uiView)
        {
            return;
        }

        var bounds = uiView.Bounds;
#pragma warning restore CA1416

        // Bounds are rounded to whole logical points and kept at a minimum of 1. For example,
        // 812.4 × 0 becomes 812 × 1, so the engine never receives a zero dimension.
        var logicalWidth = Math.Max(1.0, Math.Round((double)bounds.Width));
        var logicalHeight = Math.Max(1.0, Math.Round((double)bounds.Height));

        pendingWidth_ = (uint)logicalWidth;
        pendingHeight_ = (uint)logicalHeight;
        resizePending_ = true;

        SyncAppleExternalViewRect("size-changed");
    }

    /// <summary>
    /// The flag ensures only one delayed callback is pending at a time, so repeated calls cannot
    /// start parallel frame chains. After a fatal error or before initialization, the loop stops
    /// until something calls this again.
    /// </summary>
    private void ScheduleNextFrame()
    {
        if (frameTickScheduled_ || fatalError_ || !initialized_)
        {
            return;
        }

        frameTickScheduled_ = true;
        Dispatcher.DispatchDelayed(FrameInterval, OnFrame);
    }

    /// <summary>
    /// Runs one frame step. Each step that returns early either reschedules or stops on a fatal
    /// error.
    /// </summary>
    private void OnFrame()
    {
        // The flag is cleared first so the ScheduleNextFrame calls inside this method can rearm
        // the loop.
        frameTickScheduled_ = false;
        if (fatalError_ || !initialized_)
        {
            return;
        }

        SyncAppleExternalViewRect("frame");

        if (resizePending_)
        {
            var resizeResult = RbfxBridge.Resize(pendingWidth_, pendingHeight_);
            if (resizeResult != RbfxApiResult.Ok)
            {
                // Transient failures leave resizePending_ set, so the same size is tried again
                // next frame. Logging happens on the 1st failure and then every 60th, to limit log
                // volume.
                if (IsTransientFrameResult(resizeResult))
                {
                    transientFrameErrorCount_++;
                    if (transientFrameErrorCount_ == 1 || (transientFrameErrorCount_ % 60) == 0)
                    {
                        var details =
                            $"initialized={initialized_}; sceneBuilt={sceneBuilt_}; resizePending={resizePending_}; " +
                            $"sizePx={pendingWidth_}x{pendingHeight_}; err={RbfxBridge.GetLastError()}";
                        System.Diagnostics.Debug.WriteLine($"[RbfxTest] transient Resize count={transientFrameErrorCount_}, rc={resizeResult}, {details}");
                    }

                    // An initialization retry is requested together with the next frame, so
                    // recovery can come from either path.
                    ScheduleInitRetry();
                    ScheduleNextFrame();
                    return;
                }

                SetFatalFrameError("Resize", resizeResult);
                return;
            }

            resizePending_ = false;
        }

        // The resize is applied before the tick, so the frame renders at the new size.
        var frameDelta = GetFrameDeltaSeconds();
        var tickResult = RbfxBridge.Tick(frameDelta);
        if (tickResult != RbfxApiResult.Ok)
        {
            if (IsTransientFrameResult(tickResult))
            {
                transientFrameErrorCount_++;
                if (transientFrameErrorCount_ == 1 || (transientFrameErrorCount_ % 60) == 0)
                {
                    var details =
                        $"initialized={initialized_}; sceneBuilt={sceneBuilt_}; resizePending={resizePending_}; " +
                        $"sizePx={pendingWidth_}x{pendingHeight_}; err={RbfxBridge.GetLastError()}";
                    System.Diagnostics.Debug.WriteLine($"[RbfxTest] transient Tick count={transientFrameErrorCount_}, rc={tickResult}, {details}");
                }

                ScheduleInitRetry();
                ScheduleNextFrame();
                return;
            }

            SetFatalFrameError("Tick", tickResult);
            return;
        }

        // The transient counter is shared by Resize and Tick and is reset only after a successful
        // tick. A run of alternating failures therefore keeps counting up.
        transientFrameErrorCount_ = 0;

        // Cloth runs only when a simulation handle and a particle buffer both exist. The colliders
        // are moved to follow bones before the step, so the step sees this frame's body pose.
        if (clothStepping_ && clothSimHandle_ != 0 && clothParticleBuffer_ != null)
        {
            if (clothTetherBoneNodeHandle_ != 0 && clothTetherLocalOffsets_ != null)
            {
                var boneResult = RbfxBridge.NodeGetWorldPosition(clothTetherBoneNodeHandle_, out var boneWorldPos);
                if (boneResult == RbfxApiResult.Ok)
                {
                    for (uint i = 0; i < clothTetherLocalOffsets_.Length; i++)
                    {
                        var offset = clothTetherLocalOffsets_[i];
                        // Each tether target is the bone's world position plus a stored offset.
                        // The bone's rotation is not applied to the offsets.
                        var w = new RbfxVector3 { X = boneWorldPos.X + offset.X, Y = boneWorldPos.Y + offset.Y, Z = boneWorldPos.Z + offset.Z };
                        RbfxBridge.ClothSetTetherTarget(clothSimHandle_, i, w);
                    }
                }
            }

            if (clothCapsuleBoneNodeHandle_ != 0)
            {
                var chestResult = RbfxBridge.NodeGetWorldPosition(clothCapsuleBoneNodeHandle_, out var chestWorldPos);
                if (chestResult == RbfxApiResult.Ok)
                {
                    // The capsule collider spans clothCapsuleHalfLength_ on each side of the bone
                    // along the world X axis, so its total length is twice the half-length.
                    var a = new RbfxVector3 { X = chestWorldPos.X - clothCapsuleHalfLength_, Y = chestWorldPos.Y, Z = chestWorldPos.Z };
                    var b = new RbfxVector3 { X = chestWorldPos.X + clothCapsuleHalfLength_, Y = chestWorldPos.Y, Z = chestWorldPos.Z };
                    RbfxBridge.ClothSetCapsuleTransform(clothSimHandle_, 0, a, b);
                }
            }

            var gravity = new RbfxVector3 { X = 0, Y = -9.8f, Z = 0 };
            // Steps the cloth with the same frame delta as the engine tick and a fixed downward
            // gravity of 9.8.
            var stepResult = RbfxBridge.ClothStep(clothSimHandle_, (float)frameDelta, gravity, 4, 8);
            if (stepResult == RbfxApiResult.Ok)
            {
                // Particle positions are copied into the shared buffer and pushed to the dynamic
                // mesh only when both the step and the read succeed. On failure, the mesh keeps
                // last frame's shape.
                var readResult = RbfxBridge.ClothGetParticlePositions(clothSimHandle_, clothParticleBuffer_, out _);
                if (readResult == RbfxApiResult.Ok && clothMeshHandle_ != 0)
                {
                    RbfxBridge.DynamicMeshSetPositions(clothMeshHandle_, clothParticleBuffer_);
                }
            }
        }

        // Applies once, but is retried every frame until every geometry of the animated model had
        // a valid material when this ran.
        if (DebugDoubleSidedRendering && !debugDoubleSidedApplied_ && RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            var geomCountResult = RbfxBridge.AnimatedModelGetGeometryCount(demoAnimatedModelHandle_, out var geomCount);
            if (geomCountResult == RbfxApiResult.Ok && geomCount > 0)
            {
                var applied = true;
                for (uint gi = 0; gi < geomCount; gi++)
                {
                    var matResult = RbfxBridge.AnimatedModelGetMaterialHandle(demoAnimatedModelHandle_, gi, out var matHandle);
                    if (matResult == RbfxApiResult.Ok && RbfxSceneUtilities.IsHandleValid(matHandle))
                    {
                        const int AnyCullMode = 0;
                        var cullResult = RbfxBridge.MaterialSetCullMode(matHandle, AnyCullMode);
                        LogManaged($"[DebugDoubleSided] geom={gi} material={matHandle} setCullMode(NONE) rc={cullResult}");
                    }
                    else
                    {
                        applied = false;
                    }
                }
                if (applied) debugDoubleSidedApplied_ = true;
            }
        }

        // The current pose frame is reapplied after the tick on every frame while playback is
        // active.
        if (_posePlaybackActive && _currentPoseFrame is not null)
        {
            ApplyPoseFrame(_currentPoseFrame);
        }

        if (!sceneBuilt_)
        {
            var buildResult = BuildSceneOnce();
            // InvalidState means the engine is not ready for the scene yet. The loop simply waits
            // and tries the build again next frame.
            if (buildResult == RbfxApiResult.InvalidState)
            {
                if (!sceneBuildWaitingLogged_)
                {
                    sceneBuildWaitingLogged_ = true;
                }

                ScheduleNextFrame();
                return;
            }

            if (buildResult != RbfxApiResult.Ok)
            {
                if (IsTransientFrameResult(buildResult))
                {
                    ScheduleInitRetry();
                    ScheduleNextFrame();
                    return;
                }

                SetFatalFrameError("BuildSceneOnce", buildResult);
                return;
            }
        }

        // The readback check runs once, on the first frame after the scene exists, and picks the
        // animated or static variant from the current handles.
        if (sceneBuilt_ && !meshReadbackTestDone_)
        {
            meshReadbackTestDone_ = true;
            LogManaged("[MeshReadbackTest] start initial-scene");
            if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
            {
                RunAnimatedMeshReadbackSelfCheck("initial-scene");
            }
            else
            {
                RunMeshReadbackSelfCheck("initial-scene");
            }
        }

        if (sceneBuilt_ && !autoLoadStep4Done_)
        {
            autoLoadStep4Done_ = true;
            // Starts the Step4 load once, without awaiting it, so the frame loop continues while
            // it runs. QueuePendingImport sets the same flag, so a queued import prevents this
            // load.
            AutoLoadStep4OnceAsync();
        }

        // Checked every frame, so a queued import starts on the first frame after initialization
        // succeeds.
        TryImportPendingIfReady();

        ScheduleNextFrame();
    }

}
