/*
 * Loads a model file into the native scene and lays out the camera around it, with
 * TryReplaceDisplayedModel as the hub that both the auto-load path and the selected-file button go
 * through. That method builds a new node, animated first with a static fallback, swaps it in for
 * the old one and refreshes the shared handle fields. It then drives diagnostics, height metadata,
 * the view preset and the readback checks from those fields. The camera entries and slider only
 * update stored values and re-run the orbit preset. Static helpers copy .mdl files into app data
 * or preferred folders, save through the system dialog, append to a library manifest and read seed
 * JSON metadata.
 */
using System.Text;
using RbfxMauiHost.Native;
using NorroRia.Services;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    /// <summary>
    /// Returns false, leaving the currently shown model in place, when the path is blank, the file
    /// is missing or neither node kind can be created. On success it updates demoNodeHandle_ and
    /// the two model handles, of which exactly one is non-zero.
    /// </summary>
    bool TryReplaceDisplayedModel(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return false;
        }

        if (!File.Exists(modelPath))
        {
            return false;
        }

        RbfxSceneUtilities.HideNativeDemoBoxIfNeeded(null);

        var position = new RbfxVector3(0.0f, 0.0f, 0.0f);
        // The jaw state is reset before the new node is attempted, so it is cleared even if the
        // load then fails and returns false.
        ResetJawRuntimeState();

        var oldNodeHandle = demoNodeHandle_;
        // Tries an AnimatedModel first; the same out variables are reused by the StaticModel
        // fallback, so nodeHandle and modelObjectHandle always describe whichever kind succeeded.
        var isAnimatedModel = TryCreateAnimatedModelNode("ImportedModelNode", modelPath, position, out var nodeHandle, out var modelObjectHandle);

        if (!isAnimatedModel)
        {
            if (!RbfxSceneUtilities.TryCreateStaticModelNode("ImportedModelNode", modelPath, position, out nodeHandle, out modelObjectHandle, msg => { }))
            {
                return false;
            }
        }

        // The old node is destroyed only after the replacement exists, and never when creation
        // returned the same handle, so a failed load never leaves the scene empty.
        if (RbfxSceneUtilities.IsHandleValid(oldNodeHandle) && oldNodeHandle != nodeHandle)
        {
            _ = RbfxBridge.DestroyNode(oldNodeHandle);
        }

        demoNodeHandle_ = nodeHandle;
        // Only one of these two handles is non-zero; every later branch in this method and in the
        // diagnostics tests them to decide animated versus static handling.
        demoAnimatedModelHandle_ = isAnimatedModel ? modelObjectHandle : 0;
        demoStaticModelHandle_ = isAnimatedModel ? 0 : modelObjectHandle;
        sceneBuilt_ = true;
        meshReadbackTestDone_ = true;

        if (RbfxSceneUtilities.IsHandleValid(demoStaticModelHandle_))
        {
            RbfxSceneUtilities.LogStaticModelDiagnostics("post-replace", demoNodeHandle_, demoStaticModelHandle_, null);
        }

        if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            // Cleared for each newly loaded animated model, so a fresh model starts with the flag
            // unset.
            debugDoubleSidedApplied_ = false;
            LogAnimatedModelDisplayDiagnostics("post-replace", demoAnimatedModelHandle_);
            LogAllBoneNames(demoAnimatedModelHandle_);
            _ = TryCaptureJawHeadBoneNames(demoAnimatedModelHandle_);
            _ = TryResolveJawMorphIndex(demoAnimatedModelHandle_);
            // The counts shown come from the last* fields; the status is marked successful only
            // when at least one geometry was found.
            SetJawStatus($"loaded animated: geometry={lastAnimatedGeometryCount_}, bones={lastAnimatedBoneCount_}, morphs={lastAnimatedMorphCount_}", lastAnimatedGeometryCount_ > 0);
        }
        else
        {
            SetJawStatus("loaded as StaticModel (AnimatedModel fallback)", true);
        }

        RefreshMeshPickerItems();
        // The seed metadata sits beside the model with the same base name, e.g. "C:/m/Body.mdl"
        // gives "C:/m/Body.json". If no target height is stored, the applied height falls back to
        // the native height, which may itself be null.
        var seedJson = Path.ChangeExtension(modelPath, ".json");
        _nativeHeightCm = TryGetHeightCmFromSeedMetadata(seedJson);
        _appliedHeightCm = TryGetTargetHeightCmFromSeedMetadata(seedJson) ?? _nativeHeightCm;
        ApplyHumanoidMeshViewPreset("post-replace");
        // Bone positions are captured only for animated models, after the view preset has been
        // applied.
        if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            CaptureTPoseBonePositions();
        }

        LogManaged("[MeshReadbackTest] start post-replace");
        // The readback self-check uses the animated or the static path, chosen by the same handle
        // test as above.
        if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_))
        {
            RunAnimatedMeshReadbackSelfCheck("post-replace");
        }
        else
        {
            RunMeshReadbackSelfCheck("post-replace");
        }
        return true;
    }

    /// <summary>
    /// Logs the state snapshot first, even when its result code is not Ok. It then walks every
    /// geometry index and logs its material path and the bounds of its read-back vertices. It stops
    /// early only if the geometry count itself cannot be read.
    /// </summary>
    void LogAnimatedModelDisplayDiagnostics(string reasonTag, ulong animatedModelHandle)
    {
        if (!RbfxSceneUtilities.IsHandleValid(animatedModelHandle))
        {
            return;
        }

        var snapshotResult = RbfxBridge.AnimatedModelGetStateSnapshot(animatedModelHandle, out var modelPath, out var snapshot);
        LogManaged($"[AnimatedModelDiag:{reasonTag}] snapshot rc={snapshotResult}, modelPath='{modelPath}', geometry={snapshot.GeometryCount}, bones={snapshot.BoneCount}, morphs={snapshot.MorphCount}, viewMask={snapshot.ViewMask}");

        var countResult = RbfxBridge.AnimatedModelGetGeometryCount(animatedModelHandle, out var geometryCount);
        if (countResult != RbfxApiResult.Ok)
        {
            LogManaged($"[AnimatedModelDiag:{reasonTag}] geometry count failed rc={countResult}, err={RbfxBridge.GetLastError()}");
            return;
        }

        for (uint gi = 0; gi < geometryCount; ++gi)
        {
            var materialResult = RbfxBridge.AnimatedModelGetMaterialPath(animatedModelHandle, gi, out var materialPath);
            // A failed lookup or a blank path is shown inline as "<unavailable rc=...>", so one
            // bad geometry does not stop the loop.
            var materialText = materialResult == RbfxApiResult.Ok && !string.IsNullOrWhiteSpace(materialPath)
                ? materialPath
                : $"<unavailable rc={materialResult}>";

            var readbackResult = RbfxSceneUtilities.TryGetMeshDataFromAnimatedModel(
                animatedModelHandle,
                gi,
                out var vertices,
                out var uvs,
                out var indices,
                msg => { });

            // Bounds are computed only when readback succeeded and returned at least one vertex.
            // An empty mesh is logged as a readback failure together with the bridge's last error.
            if (readbackResult == RbfxApiResult.Ok && vertices.Count > 0)
            {
                ComputeBounds(vertices, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);

                LogManaged($"[AnimatedModelDiag:{reasonTag}] geom={gi} material={materialText} vertices={vertices.Count} uvs={uvs.Count} indices={indices.Count} boundsMin=({minX:F3},{minY:F3},{minZ:F3}) boundsMax=({maxX:F3},{maxY:F3},{maxZ:F3})");
            }
            else
            {
                LogManaged($"[AnimatedModelDiag:{reasonTag}] geom={gi} material={materialText} readbackFailed rc={readbackResult}, err={RbfxBridge.GetLastError()}");
            }
        }
    }

    /// <summary>
    /// Does nothing until the page is initialized and free of fatal errors. Preparation failure and
    /// replacement failure each report their own status and stop.
    /// </summary>
    async Task AutoLoadStep4OnceAsync()
    {
        if (!initialized_ || fatalError_) return;

        var (ok, path, reason) = await TryPrepareStep4MdlForThisAppAsync();
        if (!ok)
        {
            SetJawStatus($"自動ロード失敗: {reason}", false);
            return;
        }
        if (!TryReplaceDisplayedModel(path))
        {
            SetJawStatus($"自動ロード: replace failed: {path}", false);
            return;
        }

        {
            // After a successful load the jaw slider is reset to zero. The weight is applied only
            // when an AnimatedModel is present; for a static model only a status line is written.
            JawMorphSlider.Value = 0.0;
            if (RbfxSceneUtilities.IsHandleValid(demoAnimatedModelHandle_)) TryApplyJawMorphWeight(JawMorphSlider.Value);
            else SetJawStatus("Step4.mdl auto-loaded (StaticModel)", true);
        }
    }

    /// <summary>
    /// Validates the selection and copies it into app data. It then displays the copy, aims the
    /// camera and builds a structure dump from the copy. The dump is offered through the system
    /// save dialog, which names it after the originally picked file. Any exception is caught here,
    /// because an async void handler would otherwise let it escape.
    /// </summary>
    private async void Step4MdlLoadButton_Clicked(object? sender, EventArgs e)
    {
        if (!initialized_ || fatalError_)
        {
            SetJawStatus("初期化未完了またはfatal errorのためダンプ出力できません", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedMdlPath_))
        {
            SetJawStatus(".mdl が未選択です", false);
            return;
        }

        if (!File.Exists(selectedMdlPath_))
        {
            SetJawStatus($"選択された .mdl が見つかりません: {selectedMdlPath_}", false);
            return;
        }

        try
        {
            if (!TryPrepareSelectedMdlForThisApp(selectedMdlPath_, out var preparedMdlPath, out var prepareReason))
            {
                SetJawStatus($".mdl 表示準備失敗: {prepareReason}", false);
                return;
            }

            if (!TryReplaceDisplayedModel(preparedMdlPath))
            {
                SetJawStatus($".mdl 表示失敗: モデル置換不可 ({Path.GetFileName(preparedMdlPath)})", false);
                return;
            }

            // The camera preset runs only after TryReplaceDisplayedModel has set demoNodeHandle_
            // to the new node, so it orbits the model just loaded.
            ApplySelectedMdlDisplayCameraPreset(
                demoNodeHandle_,
                "step4-selected-mesh",
                selectedMdlCameraTargetGeometryIndex_,
                selectedMdlCameraDistanceMeters_,
                SelectedMdlDefaultCameraHeightOffsetMeters);

            var dumpText = BuildSelectedMdlDumpText(preparedMdlPath);
            var suggestedFileName = GetSelectedMdlDumpFileName(selectedMdlPath_);

            // The dump is encoded as UTF-8 bytes into a memory stream, because FileSaver takes a
            // stream rather than text.
            await using var dumpStream = new MemoryStream(Encoding.UTF8.GetBytes(dumpText));
            var saveResult = await FileSaver.Default.SaveAsync(suggestedFileName, dumpStream);

            // A cancelled dialog usually carries no exception, so a fixed message is used in that
            // case.
            if (!saveResult.IsSuccessful)
            {
                var saveError = saveResult.Exception?.Message ?? "保存ダイアログが完了しませんでした";
                SetJawStatus($".mdl ダンプ保存失敗: {saveError}", false);
                return;
            }

            SetJawStatus($".mdl 表示+ダンプ保存完了: {suggestedFileName}", true);
        }
        catch (Exception ex)
        {
            SetJawStatus($".mdl ダンプ出力失敗: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Copies the source into AppData/imports/selected-mdl under the same file name, overwriting an
    /// earlier copy with that name. On failure, preparedMdlPath holds whatever had been assigned
    /// before the error, and reason carries the message.
    /// </summary>
    bool TryPrepareSelectedMdlForThisApp(string sourceMdlPath, out string preparedMdlPath, out string reason)
    {
        preparedMdlPath = string.Empty;
        reason = string.Empty;

        try
        {
            var sourceName = Path.GetFileName(sourceMdlPath);
            // A path with no file-name part, such as one ending in a separator, gets a timestamped
            // name in the pattern selected_yyyyMMdd_HHmmss.mdl.
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                sourceName = $"selected_{DateTime.Now:yyyyMMdd_HHmmss}.mdl";
            }

            preparedMdlPath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "imports", "selected-mdl", sourceName);

            // 固定ランタイムパスに今回選択した .mdl を直書きコピー
            Directory.CreateDirectory(Path.GetDirectoryName(preparedMdlPath)!);
            File.Copy(sourceMdlPath, preparedMdlPath, overwrite: true);

            // Existence is checked again after the copy so that a copy which reported no error but
            // produced no file is still reported as a failure.
            if (!File.Exists(preparedMdlPath))
            {
                reason = $"コピー後の確認失敗: {preparedMdlPath}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    private void CameraAzimuthSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Only the stored angle changes here; the camera is moved by reapplying the preset with
        // the current distance and target geometry.
        cameraAzimuthDeg_ = (float)e.NewValue;
        TryReapplySelectedMdlCamera("azimuth-changed");
    }

    private void CameraTargetGeometryEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Text that cannot be parsed, such as an empty box while the user is typing, is ignored,
        // so the previous index stays in effect.
        if (!TryParseCameraTargetGeometryIndex(e.NewTextValue, out var geometryIndex))
        {
            return;
        }

        selectedMdlCameraTargetGeometryIndex_ = geometryIndex;
        TryReapplySelectedMdlCamera("target-geometry-changed");
    }

    private void CameraDistanceEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Invalid text leaves the last good distance unchanged; valid text is clamped inside the
        // parser before it is stored.
        if (!TryParseCameraDistanceMeters(e.NewTextValue, out var distanceMeters))
        {
            return;
        }

        selectedMdlCameraDistanceMeters_ = distanceMeters;
        TryReapplySelectedMdlCamera("distance-changed");
    }

    /// <summary>
    /// On any failure the out value is the current stored index, so callers can use it without
    /// checking. Negative numbers are rejected, e.g. "-1" fails and "3" yields 3.
    /// </summary>
    bool TryParseCameraTargetGeometryIndex(string? text, out uint geometryIndex)
    {
        geometryIndex = selectedMdlCameraTargetGeometryIndex_;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The invariant culture is tried first, then the current culture, so that culture-specific
        // sign symbols can still parse.
        if (!int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && !int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out parsed))
        {
            return false;
        }

        if (parsed < 0)
        {
            return false;
        }

        geometryIndex = (uint)parsed;
        return true;
    }

    /// <summary>
    /// Parses a distance in meters and clamps it to 0.2–20, e.g. "50" becomes 20 and "0.05" becomes
    /// 0.2. NaN and infinity are rejected before clamping.
    /// </summary>
    bool TryParseCameraDistanceMeters(string? text, out float distanceMeters)
    {
        distanceMeters = selectedMdlCameraDistanceMeters_;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Invariant parsing without thousands separators rejects "1,5", so the current-culture
        // retry reads it as 1.5 where the comma is the decimal separator.
        if (!float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && !float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed))
        {
            return false;
        }

        if (!float.IsFinite(parsed))
        {
            return false;
        }

        distanceMeters = Math.Clamp(parsed, 0.2f, 20.0f);
        return true;
    }

    /// <summary>
    /// Skips the update silently until the engine is ready and a model node exists, so the controls
    /// can be changed before anything is loaded.
    /// </summary>
    void TryReapplySelectedMdlCamera(string reasonTag)
    {
        if (!initialized_ || fatalError_)
        {
            return;
        }

        if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
        {
            return;
        }

        ApplySelectedMdlDisplayCameraPreset(
            demoNodeHandle_,
            reasonTag,
            selectedMdlCameraTargetGeometryIndex_,
            selectedMdlCameraDistanceMeters_,
            SelectedMdlDefaultCameraHeightOffsetMeters);
        ScheduleNextFrame();
    }

    /// <summary>
    /// Places the main camera on a horizontal circle around the focus point and points it there. It
    /// returns without changes if the node is invalid, the camera cannot be prepared or its node
    /// cannot be read.
    /// </summary>
    void ApplySelectedMdlDisplayCameraPreset(ulong targetNodeHandle, string reasonTag, uint? targetGeometryIndex, float cameraDistanceMeters, float cameraHeightOffsetMeters)
    {
        if (!RbfxSceneUtilities.IsHandleValid(targetNodeHandle))
        {
            return;
        }

        var cameraReady = EnsureMainCameraReady();
        if (cameraReady != RbfxApiResult.Ok)
        {
            return;
        }

        var mainCameraNodeResult = RbfxBridge.CameraGetMainNode(out var mainCameraNode);
        if (mainCameraNodeResult != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(mainCameraNode))
        {
            return;
        }

        // The focus point comes from the requested geometry when it can be computed. Otherwise the
        // node's world position is used, and if that read also fails the camera is left as it was.
        if (!TryComputeFocusTargetAndRadius(targetNodeHandle, out var targetPos, out _, targetGeometryIndex))
        {
            var posResult = RbfxBridge.NodeGetWorldPosition(targetNodeHandle, out targetPos);
            if (posResult != RbfxApiResult.Ok)
            {
                return;
            }
        }

        // With distance d, azimuth 0 puts the camera at target.Z − d. For example, azimuth 90 with
        // d = 2 puts it at target.X + 2 with Z unchanged. The height offset is added to Y in every
        // case.
        var azimuthRad = (float)(cameraAzimuthDeg_ * Math.PI / 180.0);
        var cameraPos = new RbfxVector3(
            targetPos.X + (float)Math.Sin(azimuthRad) * cameraDistanceMeters,
            targetPos.Y + cameraHeightOffsetMeters,
            targetPos.Z - (float)Math.Cos(azimuthRad) * cameraDistanceMeters);
        // The position is set before LookAt so that the orientation is computed from the new
        // position, with Y as the up axis.
        RbfxBridge.NodeSetPosition(mainCameraNode, cameraPos);
        RbfxBridge.NodeLookAt(mainCameraNode, targetPos, new RbfxVector3(0.0f, 1.0f, 0.0f));
        _ = RbfxBridge.CameraSetPerspective(mainCameraNode, 40.0f, 0.01f, 200.0f);
        _ = RbfxBridge.CameraClearFollowTarget(mainCameraNode);
        SyncCameraFollowLight(cameraPos, targetPos, reasonTag);
    }

    /// <summary>
    /// Only WinUI filters by extension; the other platforms accept any item. The extension check
    /// below is therefore what actually enforces .mdl. Picking a file only records the path and
    /// does not load it.
    /// </summary>
    private async void PickMdlFileButton_Clicked(object? sender, EventArgs e)
    {
        // 固定ルール: macOSは「ファイル選択」から .mdl を確実に拾う
        var pickResult = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = ".mdl を選択",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".mdl" } },
                { DevicePlatform.MacCatalyst, new[] { "public.item" } },
                { DevicePlatform.iOS, new[] { "public.item" } },
                { DevicePlatform.Android, new[] { "application/octet-stream" } }
            })
        });

        // A cancelled picker returns null, which ends up here as a blank path and is reported as a
        // cancellation.
        var picked = pickResult?.FullPath;

        if (string.IsNullOrWhiteSpace(picked))
        {
            SetJawStatus(".mdl 選択がキャンセルされました", false);
            return;
        }

        // The comparison ignores case, so ".MDL" is accepted.
        if (!string.Equals(Path.GetExtension(picked), ".mdl", StringComparison.OrdinalIgnoreCase))
        {
            SetJawStatus($".mdl 以外は選択できません: {picked}", false);
            return;
        }

        selectedMdlPath_ = picked;
        selectedMdlDisplayPath_ = picked;
        UpdateSelectedMdlPathLabel();
        SetJawStatus($".mdl 選択完了: {Path.GetFileName(picked)}", true);
    }

    void UpdateSelectedMdlPathLabel()
    {
        // The display path is preferred when set; the picker currently sets both fields to the
        // same value.
        var text = string.IsNullOrWhiteSpace(selectedMdlDisplayPath_) ? selectedMdlPath_ : selectedMdlDisplayPath_;
        SelectedMdlPathLabel.Text = string.IsNullOrWhiteSpace(text)
            ? "Selected .mdl: none"
            : $"Selected .mdl: {text}";
    }

    /// <summary>
    /// Turns a path into a dump name, e.g. "/x/Body.mdl" gives "Body.structure.txt"; a path without
    /// a base name uses "selected-mdl".
    /// </summary>
    static string GetSelectedMdlDumpFileName(string mdlPath)
    {
        var baseName = Path.GetFileNameWithoutExtension(mdlPath);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "selected-mdl";
        }

        return $"{baseName}.structure.txt";
    }

    /// <summary>
    /// The folder comes from metadata.source_blend in the original JSON, then in the local JSON,
    /// then the fallback name. The file name is the local JSON's name with a .mdl extension. For
    /// example, source_blend "scenes/Hero.blend" and local "hero_seed.json" give
    /// &lt;root&gt;/Hero/hero_seed.mdl.
    /// </summary>
    static string BuildBlendDerivedOutputMdlPath(string originalJsonPath, string localJsonPath)
    {
        var blendBaseName = TryGetBlendBaseNameFromSeedMetadata(originalJsonPath)
            ?? TryGetBlendBaseNameFromSeedMetadata(localJsonPath)
            ?? BlendDerivedMdlFallbackFolderName;

        var folderName = SanitizePathSegment(blendBaseName, BlendDerivedMdlFallbackFolderName);
        var outputDir = Path.Combine(BlendDerivedMdlRootPath, folderName);

        var outputFileName = Path.ChangeExtension(Path.GetFileName(localJsonPath), ".mdl");
        if (string.IsNullOrWhiteSpace(outputFileName))
        {
            outputFileName = $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.mdl";
        }

        return Path.Combine(outputDir, outputFileName);
    }

    /// <summary>
    /// On any failure resolvedMdlPath stays equal to the source path, so a caller can keep using
    /// the original file. It becomes the preferred path only after the copy has been verified to
    /// exist.
    /// </summary>
    static bool TryCopyMdlToPreferredPath(string sourceMdlPath, string preferredMdlPath, out string resolvedMdlPath, out string reason)
    {
        resolvedMdlPath = sourceMdlPath;
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(sourceMdlPath) || string.IsNullOrWhiteSpace(preferredMdlPath))
        {
            reason = "invalid source/preferred path";
            return false;
        }

        try
        {
            var preferredDir = Path.GetDirectoryName(preferredMdlPath);
            if (string.IsNullOrWhiteSpace(preferredDir))
            {
                reason = $"invalid preferred dir: {preferredMdlPath}";
                return false;
            }

            Directory.CreateDirectory(preferredDir);
            File.Copy(sourceMdlPath, preferredMdlPath, true);

            if (!File.Exists(preferredMdlPath))
            {
                reason = $"copy verify failed: {preferredMdlPath}";
                return false;
            }

            resolvedMdlPath = preferredMdlPath;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies the model under a timestamped name, such as Body_yyyyMMdd_HHmmss.mdl, and appends an
    /// entry to manifest.json. Every exception is swallowed. If the manifest is not a JSON array,
    /// enumeration throws after the model copy has already been written, and the manifest is left
    /// unchanged.
    /// </summary>
    static void TrySaveToUserLibrary(string sourceMdlPath, string sourceName)
    {
        try
        {
            var libraryDir = Path.Combine(FileSystem.AppDataDirectory, UserLibraryFolder);
            Directory.CreateDirectory(libraryDir);
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var libraryFileName = $"{Path.GetFileNameWithoutExtension(sourceName)}_{ts}.mdl";
            var libraryPath = Path.Combine(libraryDir, libraryFileName);
            File.Copy(sourceMdlPath, libraryPath, true);

            var manifestPath = Path.Combine(libraryDir, "manifest.json");
            var existing = File.Exists(manifestPath) ? File.ReadAllText(manifestPath) : "[]";
            using var doc = System.Text.Json.JsonDocument.Parse(existing);
            // Existing entries are kept as raw JSON text and joined back into an array, so fields
            // the new entry lacks survive the rewrite unchanged.
            var entries = doc.RootElement.EnumerateArray().Select(e => e.GetRawText()).ToList();
            var entryJson = System.Text.Json.JsonSerializer.Serialize(new { name = libraryFileName, source = sourceName, savedAt = DateTime.Now.ToString("o") });
            entries.Add(entryJson);
            File.WriteAllText(manifestPath, "[" + string.Join(",", entries) + "]");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The suggested name falls back from the preferred path to the source path and then to a
    /// timestamped name. savedPath can be empty even on success when the dialog reports no path.
    /// </summary>
    static async Task<(bool ok, string message, string savedPath)> TrySaveMdlViaDialogAsync(string sourceMdlPath, string preferredMdlPath)
    {
        try
        {
            await using var mdlStream = File.OpenRead(sourceMdlPath);

            var suggestedName = Path.GetFileName(preferredMdlPath);
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = Path.GetFileName(sourceMdlPath);
            }

            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.mdl";
            }

            var saveResult = await FileSaver.Default.SaveAsync(suggestedName, mdlStream);

            if (!saveResult.IsSuccessful)
            {
                var saveError = saveResult.Exception?.Message ?? "保存ダイアログが完了しませんでした";
                return (false, saveError, string.Empty);
            }

            var savedPath = saveResult.FilePath ?? string.Empty;
            return (true, "保存ダイアログで保存完了", savedPath);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Returns null for a missing file, malformed JSON, a missing or non-object metadata, a
    /// non-string or blank source_blend, or a value with no base name.
    /// </summary>
    static string? TryGetBlendBaseNameFromSeedMetadata(string jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(jsonPath);
            using var doc = System.Text.Json.JsonDocument.Parse(stream);
            if (!doc.RootElement.TryGetProperty("metadata", out var meta)
                || meta.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            if (!meta.TryGetProperty("source_blend", out var sourceBlend)
                || sourceBlend.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return null;
            }

            var blendFile = sourceBlend.GetString();
            if (string.IsNullOrWhiteSpace(blendFile))
            {
                return null;
            }

            var baseName = Path.GetFileNameWithoutExtension(blendFile);
            return string.IsNullOrWhiteSpace(baseName) ? null : baseName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Seed JSON の "metadata.height_cm" を読む。
    /// </summary>
    static float? TryGetHeightCmFromSeedMetadata(string jsonPath)
    {
        return Rbfx.BodyMeshLoader.TryGetNativeHeightCm(jsonPath);
    }

    static float? TryGetTargetHeightCmFromSeedMetadata(string jsonPath)
    {
        return Rbfx.BodyMeshLoader.TryGetTargetHeightCm(jsonPath);
    }

    static bool TryWriteTargetHeightCmToJson(string jsonPath, float targetHeightCm, bool headFollowsTorsoRatio = false, bool armsFollowTorsoRatio = false)
    {
        // Both ratio flags default to false and are passed through unchanged.
        return Rbfx.BodyMeshLoader.TryWriteTargetHeightCm(jsonPath, targetHeightCm, headFollowsTorsoRatio, armsFollowTorsoRatio);
    }

    /// <summary>
    /// Replaces each character that is invalid in file names on the current platform with '_', e.g.
    /// "a/b" becomes "a_b". A result that is blank after trimming yields the fallback.
    /// </summary>
    static string SanitizePathSegment(string value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }
}
