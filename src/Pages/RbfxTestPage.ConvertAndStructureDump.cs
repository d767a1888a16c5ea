/*
 * Turns character or seed description JSON into model files, loads them into the live preview and
 * can dump a loaded model's structure as text. The main convert path copies the chosen JSON into
 * app storage, may write a requested height into a seed copy, converts it through RbfxBridge, then
 * tries to copy the result to a preferred location or save it through a dialog before swapping the
 * displayed model. The structure dump loads the model onto a temporary node and walks its
 * geometries, bones and morphs into plain-text lines. Most steps need the engine to be initialized
 * and not in a fatal state, and status labels report each outcome.
 */
using CommunityToolkit.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    /// <summary>
    /// Builds the dump by loading mdlPath onto a throwaway node with an animated model, reading
    /// geometry, bone and morph counts, then appending per-geometry details, an indented bone tree
    /// and a morph list. Count, bone or morph query failures throw InvalidOperationException, while
    /// per-geometry failures only add lines. The result ends with a trailing newline.
    /// </summary>
    private string BuildSelectedMdlDumpText(string mdlPath)
    {
        // This call sits before the try block, so a failed create throws without a matching
        // DestroyNode.
        var rc = RbfxBridge.CreateNode("SelectedMdlDumpNode", out var tempNode);
        if (rc != RbfxApiResult.Ok)
        {
            throw new InvalidOperationException($"一時ノード作成失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
        }

        // The finally destroys the temporary node on success and on every throw below, so nothing
        // loaded for the dump remains in the scene.
        try
        {
            rc = RbfxBridge.NodeAttachAnimatedModel(tempNode, out var animatedModel);
            if (rc != RbfxApiResult.Ok)
            {
                throw new InvalidOperationException($"AnimatedModel attach失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            }

            rc = RbfxBridge.AnimatedModelSetModelPath(animatedModel, mdlPath);
            if (rc != RbfxApiResult.Ok)
            {
                throw new InvalidOperationException($".mdl 読み込み失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            }

            rc = RbfxBridge.AnimatedModelGetGeometryCount(animatedModel, out var geometryCount);
            if (rc != RbfxApiResult.Ok)
            {
                throw new InvalidOperationException($"geometry count取得失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            }

            rc = RbfxBridge.AnimatedModelGetBoneCount(animatedModel, out var boneCount);
            if (rc != RbfxApiResult.Ok)
            {
                throw new InvalidOperationException($"bone count取得失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            }

            rc = RbfxBridge.AnimatedModelGetMorphCount(animatedModel, out var morphCount);
            if (rc != RbfxApiResult.Ok)
            {
                throw new InvalidOperationException($"morph count取得失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            }

            var lines = new List<string>
            {
                "Selected MDL Structure Dump",
                "Source: " + mdlPath,
                $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                string.Empty,
                "Summary",
                $"- GeometryCount: {geometryCount}",
                $"- BoneCount: {boneCount}",
                $"- MorphCount: {morphCount}",
                string.Empty,
                "Geometry Details",
            };

            if (geometryCount == 0)
            {
                lines.Add("- geometry: none");
            }
            else
            {
                for (uint geomIndex = 0; geomIndex < geometryCount; geomIndex++)
                {
                    AppendAnimatedGeometryDumpLines(animatedModel, geomIndex, lines);
                }
            }

            lines.AddRange([string.Empty, "Bone Tree"]);

            if (boneCount == 0)
            {
                lines.Add("- bones: none");
            }
            else
            {
                // Bones are read in full first so parent links can be resolved by index before
                // anything is printed.
                var bones = new List<(string Name, int ParentIndex)>((int)boneCount);
                var childMap = new Dictionary<int, List<int>>();
                var roots = new List<int>();

                for (uint boneIndex = 0; boneIndex < boneCount; boneIndex++)
                {
                    rc = RbfxBridge.AnimatedModelGetBoneNameByIndex(animatedModel, boneIndex, out var boneName);
                    if (rc != RbfxApiResult.Ok)
                    {
                        throw new InvalidOperationException($"bone name取得失敗 index={boneIndex} rc={rc}, err={RbfxBridge.GetLastError()}");
                    }

                    rc = RbfxBridge.AnimatedModelGetBoneParentIndexByIndex(animatedModel, boneIndex, out var parentIndex);
                    if (rc != RbfxApiResult.Ok)
                    {
                        throw new InvalidOperationException($"bone parent取得失敗 index={boneIndex} rc={rc}, err={RbfxBridge.GetLastError()}");
                    }

                    // Blank bone names are replaced by their index, e.g. an unnamed bone 7 prints
                    // as Bone7.
                    bones.Add((string.IsNullOrWhiteSpace(boneName) ? $"Bone{boneIndex}" : boneName, parentIndex));
                }

                for (int boneIndex = 0; boneIndex < bones.Count; boneIndex++)
                {
                    var parentIndex = bones[boneIndex].ParentIndex;
                    // Any parent index outside 0..Count-1, such as -1, marks the bone as a root
                    // rather than a child.
                    if (parentIndex < 0 || parentIndex >= bones.Count)
                    {
                        roots.Add(boneIndex);
                        continue;
                    }

                    if (!childMap.TryGetValue(parentIndex, out var children))
                    {
                        children = [];
                        childMap[parentIndex] = children;
                    }

                    children.Add(boneIndex);
                }

                // No roots means every bone has an in-range parent, which can only happen with a
                // cycle; printing every bone as a root keeps the cycle visible. For bones 0→1 and
                // 1→0 this prints 0, then 1 under it, then a loop marker for 0.
                if (roots.Count == 0)
                {
                    roots.AddRange(Enumerable.Range(0, bones.Count));
                }

                foreach (var rootIndex in roots.Distinct())
                {
                    // Each root walk gets a fresh empty path set, so loop detection is limited to
                    // ancestors of the current line. For parents [-1, 0, 1] the output is bone 0,
                    // bone 1 indented two spaces, bone 2 indented four.
                    AppendBoneTreeLines(rootIndex, 0, bones, childMap, lines, []);
                }
            }

            // The Morphs heading is written only when there is at least one morph, unlike the
            // geometry and bone sections, which print a none line.
            if (morphCount > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Morphs");
                for (uint morphIndex = 0; morphIndex < morphCount; morphIndex++)
                {
                    rc = RbfxBridge.AnimatedModelGetMorphNameByIndex(animatedModel, morphIndex, out var morphName);
                    if (rc != RbfxApiResult.Ok)
                    {
                        throw new InvalidOperationException($"morph name取得失敗 index={morphIndex} rc={rc}, err={RbfxBridge.GetLastError()}");
                    }

                    lines.Add($"- [{morphIndex}] {morphName}");
                }
            }

            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }
        finally
        {
            RbfxBridge.DestroyNode(tempNode);
        }
    }

    /// <summary>
    /// Recursive depth-first printer: each line is indented two spaces per depth and shows the bone
    /// name and its index. activePath holds the bones on the current root-to-here chain, so meeting
    /// one again writes a loop marker and stops instead of recursing forever.
    /// </summary>
    private static void AppendBoneTreeLines(
        int boneIndex,
        int depth,
        IReadOnlyList<(string Name, int ParentIndex)> bones,
        IReadOnlyDictionary<int, List<int>> childMap,
        ICollection<string> lines,
        HashSet<int> activePath)
    {
        var indent = new string(' ', depth * 2);
        if (!activePath.Add(boneIndex))
        {
            lines.Add($"{indent}- [loop] {bones[boneIndex].Name} [{boneIndex}]");
            return;
        }

        lines.Add($"{indent}- {bones[boneIndex].Name} [{boneIndex}]");
        if (childMap.TryGetValue(boneIndex, out var children))
        {
            foreach (var childIndex in children)
            {
                AppendBoneTreeLines(childIndex, depth + 1, bones, childMap, lines, activePath);
            }
        }

        // Removing the bone on the way out limits detection to true ancestor cycles, not bones
        // seen earlier in other branches.
        activePath.Remove(boneIndex);
    }

    /// <summary>
    /// Writes one geometry's details into lines. Handle and info failures are recorded as text and
    /// the method returns, so a single bad geometry never aborts the whole dump.
    /// </summary>
    private static void AppendAnimatedGeometryDumpLines(ulong animatedModelHandle, uint geometryIndex, ICollection<string> lines)
    {
        var rc = RbfxBridge.AnimatedModelGetGeometryDataHandle(animatedModelHandle, geometryIndex, out var geometryData);
        if (rc != RbfxApiResult.Ok)
        {
            lines.Add($"- Geometry[{geometryIndex}]: handle取得失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            return;
        }

        // Once the geometry data handle has been obtained, the finally releases it on every exit,
        // including the early return when info lookup fails.
        try
        {
            rc = RbfxBridge.GeometryDataGetInfo(geometryData, out var geometryInfo);
            if (rc != RbfxApiResult.Ok)
            {
                lines.Add($"- Geometry[{geometryIndex}]: info取得失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
                return;
            }

            rc = RbfxBridge.AnimatedModelGetMaterialPath(animatedModelHandle, geometryIndex, out var materialPath);
            // Falls back to a placeholder when the lookup fails or yields a blank path; a blank
            // path with a successful call shows the Ok result code.
            var materialText = rc == RbfxApiResult.Ok && !string.IsNullOrWhiteSpace(materialPath)
                ? materialPath
                : $"<unavailable rc={rc}>";
            lines.Add($"- Geometry[{geometryIndex}]");
            lines.Add("  Material: " + materialText);
            lines.Add($"  VertexCount: {geometryInfo.VertexCount}");
            lines.Add($"  IndexCount: {geometryInfo.IndexCount}");
            // Integer division, so 3600 indices and 3601 indices both report 1200 triangles.
            lines.Add($"  TriangleCount: {geometryInfo.IndexCount / 3}");
            lines.Add($"  UVChannels: {geometryInfo.UvChannelCount}");
            lines.Add("  IndexFormat: " + FormatIndexFormat(geometryInfo.IndexFormat));

            rc = RbfxBridge.GeometryDataGetVertexPositions(geometryData, out var positions);
            // The non-empty check is required because ComputeBounds reads the first position
            // unconditionally. An empty list with a successful call still lands in the unavailable
            // branch.
            if (rc == RbfxApiResult.Ok && positions.Count > 0)
            {
                ComputeBounds(positions, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
                lines.Add($"  BoundsMin: ({minX:F4}, {minY:F4}, {minZ:F4})");
                lines.Add($"  BoundsMax: ({maxX:F4}, {maxY:F4}, {maxZ:F4})");
            }
            else
            {
                lines.Add($"  Bounds: <unavailable rc={rc}>");
            }

            // Queries each UV channel the info reports; a failing channel prints its result code
            // and the loop moves on to the next one.
            for (uint uvChannel = 0; uvChannel < geometryInfo.UvChannelCount; uvChannel++)
            {
                rc = RbfxBridge.GeometryDataGetUVs(geometryData, uvChannel, out var uvs);
                if (rc == RbfxApiResult.Ok)
                {
                    lines.Add($"  UV[{uvChannel}] Count: {uvs.Count}");
                }
                else
                {
                    lines.Add($"  UV[{uvChannel}] Count: <unavailable rc={rc}>");
                }
            }
        }
        finally
        {
            RbfxBridge.GeometryDataRelease(geometryData);
        }
    }

    /// <summary>
    /// Maps the native index format value to a label; any value other than the two known formats is
    /// shown raw as Unknown(n).
    /// </summary>
    private static string FormatIndexFormat(int indexFormat)
    {
        return indexFormat switch
        {
            (int)RbfxBridge.RbfxIndexFormat.Uint16 => "UInt16",
            (int)RbfxBridge.RbfxIndexFormat.Uint32 => "UInt32",
            _ => $"Unknown({indexFormat})",
        };
    }

    /// <summary>
    /// Computes an axis-aligned box in one pass, seeded with the first position, so positions must
    /// be non-empty. For (1,2,3) and (-1,5,0) the min is (-1,2,0) and the max is (1,5,3).
    /// </summary>
    private static void ComputeBounds(
        IReadOnlyList<RbfxVector3> positions,
        out float minX,
        out float minY,
        out float minZ,
        out float maxX,
        out float maxY,
        out float maxZ)
    {
        minX = maxX = positions[0].X;
        minY = maxY = positions[0].Y;
        minZ = maxZ = positions[0].Z;

        for (int i = 1; i < positions.Count; i++)
        {
            var position = positions[i];
            if (position.X < minX)
            {
                minX = position.X;
            }

            if (position.Y < minY)
            {
                minY = position.Y;
            }

            if (position.Z < minZ)
            {
                minZ = position.Z;
            }

            if (position.X > maxX)
            {
                maxX = position.X;
            }

            if (position.Y > maxY)
            {
                maxY = position.Y;
            }

            if (position.Z > maxZ)
            {
                maxZ = position.Z;
            }
        }
    }

    private void JawSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Slider changes are ignored until the engine is ready and not in a fatal state, so no
        // morph weight is pushed too early.
        if (!initialized_ || fatalError_)
        {
            return;
        }

        TryApplyJawMorphWeight(e.NewValue);
    }

    private void BodyMeshPrevButton_Clicked(object? sender, EventArgs e)
    {
        // Adding Length before the modulo keeps the index non-negative: with 4 choices, index 0
        // steps back to (0-1+4)%4 = 3.
        _selectedBodyMeshIndex = (_selectedBodyMeshIndex - 1 + BodyMeshConfigChoices.Length) % BodyMeshConfigChoices.Length;
        BodyMeshNameLabel.Text = BodyMeshConfigChoices[_selectedBodyMeshIndex].Item1;
        // Choosing another body resets the height scale, so a scale set for one body never carries
        // over to the next.
        ResetHeightScaleSliderToDefault();
    }

    private void BodyMeshNextButton_Clicked(object? sender, EventArgs e)
    {
        // Wraps past the end, so with 4 choices index 3 advances to 0.
        _selectedBodyMeshIndex = (_selectedBodyMeshIndex + 1) % BodyMeshConfigChoices.Length;
        BodyMeshNameLabel.Text = BodyMeshConfigChoices[_selectedBodyMeshIndex].Item1;
        ResetHeightScaleSliderToDefault();
    }

    private void ResetHeightScaleSliderToDefault()
    {
        if (HeightScaleSlider is not null)
        {
            // Skipped when the slider reference is null, so it can be called before the control
            // exists.
            HeightScaleSlider.Value = 1.0;
        }
    }

    /// <summary>
    /// Runs the whole convert, save and display sequence for the currently selected body choice.
    /// Each failure sets the status label and returns, leaving the displayed model untouched.
    /// </summary>
    private async void Rbfxchar2MdlTestButton_Clicked(object? sender, EventArgs e)
    {
        var (label, selectedJsonPath) = BodyMeshConfigChoices[_selectedBodyMeshIndex];

        SetJawStatus($"rbfxchar/rbfxseed→mdl Test: {label} 読み込み中", true);

        // A missing or blank path stops here, before any copy, and the status names the expected
        // path.
        if (string.IsNullOrWhiteSpace(selectedJsonPath) || !File.Exists(selectedJsonPath))
        {
            SetJawStatus(
                $"rbfxchar→mdl Test失敗: {label} の出力json未検出。先にexport_rbfx_seed_bundle.py（batch_build_all_patterns.py、app_copy_dir経由でアプリのコンテナへコピー）を実行してください ({selectedJsonPath})",
                false);
            return;
        }

        // The type is decided only by the file-name suffix, and that choice selects the import
        // folder, the height adjustment and the converter.
        var isSeedJson = selectedJsonPath.EndsWith(".rbfxseed.json", StringComparison.OrdinalIgnoreCase);
        var isCharJson = selectedJsonPath.EndsWith(".rbfxchar.json", StringComparison.OrdinalIgnoreCase);
        if (!isSeedJson && !isCharJson)
        {
            SetJawStatus(
                "rbfxchar/rbfxseed→mdl Test失敗: .rbfxchar.json / .rbfxseed.json 以外は不可 (" + Path.GetFileName(selectedJsonPath) + ")",
                false);
            return;
        }

        string localJsonPath;
        try
        {
            // Copies go under the app data imports folder in a per-type subfolder, and a file with
            // the same name is overwritten.
            var importDir = Path.Combine(FileSystem.AppDataDirectory, "imports", isSeedJson ? "rbfxseed" : "rbfxchar");
            Directory.CreateDirectory(importDir);

            var fileName = Path.GetFileName(selectedJsonPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = isSeedJson
                    ? $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.rbfxseed.json"
                    : $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.rbfxchar.json";
            }

            localJsonPath = Path.Combine(importDir, fileName);
            File.Copy(selectedJsonPath, localJsonPath, overwrite: true);
        }
        catch (Exception ex)
        {
            SetJawStatus("rbfxchar→mdl Test失敗: JSONコピー不可 (" + ex.Message + ")", false);
            return;
        }

        if (isSeedJson)
        {
            // Height is adjusted only for seed files, and only when the scale differs from 1 by
            // more than 0.001. Example: a metadata height of 160 cm at scale 1.05 writes 168 cm
            // into the local copy, never into the selected source file.
            if (Math.Abs(_characterHeightScale - 1.0f) > 0.001f)
            {
                var baseHeightCm = TryGetHeightCmFromSeedMetadata(localJsonPath);
                if (baseHeightCm.HasValue && baseHeightCm.Value > 0f)
                {
                    var requestedHeightCm = baseHeightCm.Value * _characterHeightScale;
                    TryWriteTargetHeightCmToJson(localJsonPath, requestedHeightCm, _headFollowsTorsoRatio, _armsFollowTorsoRatio);
                }
            }
        }

        // This check comes after the copy and height write, so those file changes happen even when
        // conversion cannot run yet.
        if (!initialized_ || fatalError_)
        {
            SetJawStatus("rbfxchar→mdl Test失敗: rbfx初期化完了後に再実行してください", false);
            return;
        }

        var importKindLabel = isSeedJson ? "rbfxseed" : "rbfxchar";

        string preferredMdlDir;
        try
        {
            preferredMdlDir = BuildBlendDerivedOutputMdlPath(selectedJsonPath, localJsonPath);
        }
        catch (Exception ex)
        {
            SetJawStatus(importKindLabel + "→mdl Test失敗: 出力先作成不可 (" + ex.Message + ")", false);
            return;
        }

        // ChangeExtension replaces only the last extension, so hero.rbfxseed.json becomes
        // hero.rbfxseed.mdl beside the local JSON copy.
        var localMdlPath = Path.ChangeExtension(localJsonPath, ".mdl") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(localMdlPath))
        {
            SetJawStatus(importKindLabel + "→mdl Test失敗: ローカル出力パス作成不可", false);
            return;
        }

        SetJawStatus(importKindLabel + "→mdl Test: 独自インポータ変換中 (" + localMdlPath + ")", true);
        var rc = isSeedJson
            ? RbfxBridge.ConvertRbfxSeedToMdl(localJsonPath, localMdlPath)
            : RbfxBridge.ConvertRbfxCharToMdl(localJsonPath, localMdlPath);
        if (rc != RbfxApiResult.Ok)
        {
            SetJawStatus(
                $"{importKindLabel}→mdl Test変換失敗 rc={rc}, err={RbfxBridge.GetLastError()}",
                false);
            return;
        }

        if (string.IsNullOrWhiteSpace(localMdlPath) || !File.Exists(localMdlPath))
        {
            SetJawStatus("rbfxchar→mdl Test失敗: 変換後 .mdl を確認できません", false);
            return;
        }

        // Its return value is ignored, so the flow continues whether or not the library save
        // works.
        TrySaveToUserLibrary(localMdlPath, Path.GetFileName(localJsonPath));

        var savedToPreferredPath = localMdlPath;
        var selectedMdlDisplayPath = savedToPreferredPath;
        var fallbackMessageSuffix = string.Empty;

        // Copying or the save dialog is attempted only when the preferred path differs from the
        // local output path, compared case-sensitively.
        if (!string.Equals(localMdlPath, preferredMdlDir, StringComparison.Ordinal))
        {
            if (!TryCopyMdlToPreferredPath(localMdlPath, preferredMdlDir, out savedToPreferredPath, out var moveReason))
            {
                var (dialogSaved, dialogMessage, dialogChosenPath) = await TrySaveMdlViaDialogAsync(localMdlPath, preferredMdlDir);
                // After a failed direct copy, the preview loads the local file while the label may
                // show the path picked in the dialog.
                savedToPreferredPath = localMdlPath;

                if (dialogSaved && !string.IsNullOrWhiteSpace(dialogChosenPath))
                {
                    selectedMdlDisplayPath = dialogChosenPath;
                }

                fallbackMessageSuffix = dialogSaved
                    ? $" (希望先へ直接保存不可のため、{dialogMessage})"
                    : $" (希望先へ保存不可のためローカル保持: {moveReason}; ダイアログ保存失敗: {dialogMessage})";
            }
            else
            {
                selectedMdlDisplayPath = savedToPreferredPath;
            }
        }

        if (!TryReplaceDisplayedModel(savedToPreferredPath))
        {
            SetJawStatus("rbfxchar→mdl Test失敗: モデル置換不可 (" + Path.GetFileName(savedToPreferredPath) + ")", false);
            return;
        }

        // The selection fields are updated only after the model swap succeeds, so a failed swap
        // keeps the previous selection.
        selectedMdlPath_ = savedToPreferredPath;
        selectedMdlDisplayPath_ = selectedMdlDisplayPath;
        UpdateSelectedMdlPathLabel();
        ApplySelectedMdlDisplayCameraPreset(
            demoNodeHandle_,
            "rbfxchar2mdl-test",
            selectedMdlCameraTargetGeometryIndex_,
            selectedMdlCameraDistanceMeters_,
            SelectedMdlDefaultCameraHeightOffsetMeters);
        // A frame is scheduled after the camera preset so the new model and camera show without
        // waiting for other input.
        ScheduleNextFrame();
        SetJawStatus(
            importKindLabel + "→mdl Test成功: " + Path.GetFileName(savedToPreferredPath) + " を表示中" + fallbackMessageSuffix,
            true);
    }

    /// <summary>
    /// Picks a character JSON with the system picker, copies it into app storage, converts it to a
    /// model placed next to the copy, then offers the result through the save dialog. It handles
    /// character files only, not seeds, and never changes the displayed model.
    /// </summary>
    private async Task Rbfxchar2MdlTestButton_Clicked_Legacy_SaveFlowAsync()
    {
        SetJawStatus("rbfxchar→mdl Test(Legacy): .rbfxchar.json 選択待ち", true);

        // Mac and iOS accept any item, so the suffix check after picking is what actually
        // restricts the file type.
        var pickOptions = new PickOptions
        {
            PickerTitle = "入力 .rbfxchar.json を選択",
            FileTypes = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".json" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.item" } },
                    { DevicePlatform.Android, new[] { "application/json", "application/octet-stream" } },
                    { DevicePlatform.iOS, new[] { "public.item" } },
                })
        };

        var picked = await FilePicker.Default.PickAsync(pickOptions);
        var pickedPath = picked?.FullPath;
        if (string.IsNullOrWhiteSpace(pickedPath))
        {
            SetJawStatus("rbfxchar→mdl Test(Legacy): キャンセルされました", false);
            return;
        }

        if (!pickedPath.EndsWith(".rbfxchar.json", StringComparison.OrdinalIgnoreCase))
        {
            SetJawStatus(
                "rbfxchar→mdl Test(Legacy)失敗: .rbfxchar.json 以外は不可 (" + Path.GetFileName(pickedPath) + ")",
                false);
            return;
        }

        string localJsonPath;
        try
        {
            var importDir = Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxchar");
            Directory.CreateDirectory(importDir);

            var fileName = Path.GetFileName(pickedPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.rbfxchar.json";
            }

            localJsonPath = Path.Combine(importDir, fileName);
            File.Copy(pickedPath, localJsonPath, overwrite: true);

            // Confirms the copy exists before conversion, so a silent copy problem is reported as
            // its own failure.
            if (!File.Exists(localJsonPath))
            {
                SetJawStatus("rbfxchar→mdl Test(Legacy)失敗: ローカルコピー確認失敗 (" + localJsonPath + ")", false);
                return;
            }
        }
        catch (Exception ex)
        {
            SetJawStatus("rbfxchar→mdl Test(Legacy)失敗: JSONコピー不可 (" + ex.Message + ")", false);
            return;
        }

        if (!initialized_ || fatalError_)
        {
            SetJawStatus("rbfxchar→mdl Test(Legacy)失敗: rbfx初期化完了後に再実行してください", false);
            return;
        }

        // This converter picks the output path itself and returns it, unlike the two-path
        // converters above.
        var rc = RbfxBridge.ConvertRbfxCharToMdlNextToSource(localJsonPath, out var localMdlPath);
        if (rc != RbfxApiResult.Ok)
        {
            SetJawStatus(
                $"rbfxchar→mdl Test(Legacy)変換失敗 rc={rc}, err={RbfxBridge.GetLastError()}",
                false);
            return;
        }

        if (string.IsNullOrWhiteSpace(localMdlPath) || !File.Exists(localMdlPath))
        {
            SetJawStatus("rbfxchar→mdl Test(Legacy)失敗: 変換後 .mdl を確認できません", false);
            return;
        }

        try
        {
            // await using keeps the stream open until the save dialog finishes writing, then
            // disposes it.
            await using var mdlStream = File.OpenRead(localMdlPath);
            var suggestedMdlName = Path.GetFileName(localMdlPath);
            var saveResult = await FileSaver.Default.SaveAsync(suggestedMdlName, mdlStream, CancellationToken.None);
            if (!saveResult.IsSuccessful)
            {
                // A failed save result without an exception means the dialog did not complete, and
                // that is reported with a fixed message.
                var reason = saveResult.Exception?.Message ?? "保存ダイアログが完了しませんでした";
                SetJawStatus("rbfxchar→mdl Test(Legacy)保存失敗: " + reason, false);
                return;
            }

            SetJawStatus("rbfxchar→mdl Test(Legacy)成功: " + Path.GetFileName(localMdlPath) + " を保存", true);
        }
        catch (Exception ex)
        {
            SetJawStatus("rbfxchar→mdl Test(Legacy)保存失敗: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Converts a seed copy to a model beside it and loads it into the preview, returning true only
    /// when conversion, the file check and the model swap all succeed. Progress and failures go to
    /// the LM Morph status label. It does not update the selected model fields or the path label.
    /// </summary>
    private bool ConvertRbfxSeedAndReload(string localJsonPath)
    {
        var localMdlPath = Path.ChangeExtension(localJsonPath, ".mdl");
        if (string.IsNullOrWhiteSpace(localMdlPath))
        {
            SetLmMorphStatus("MDL変換失敗: パス作成不可");
            return false;
        }

        SetLmMorphStatus("MDL変換中...");
        var rc = RbfxBridge.ConvertRbfxSeedToMdl(localJsonPath, localMdlPath);
        if (rc != RbfxApiResult.Ok)
        {
            SetLmMorphStatus($"MDL変換失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            return false;
        }
        // A successful result code alone is not trusted; the output file must exist before the
        // model is swapped.
        if (!File.Exists(localMdlPath))
        {
            SetLmMorphStatus("MDL変換失敗: .mdlファイル未生成");
            return false;
        }
        if (!TryReplaceDisplayedModel(localMdlPath))
        {
            SetLmMorphStatus("MDL表示失敗: " + Path.GetFileName(localMdlPath));
            return false;
        }
        ApplySelectedMdlDisplayCameraPreset(
            demoNodeHandle_,
            "lm-morph-build",
            selectedMdlCameraTargetGeometryIndex_,
            selectedMdlCameraDistanceMeters_,
            SelectedMdlDefaultCameraHeightOffsetMeters);
        ScheduleNextFrame();
        return true;
    }

    private void SetLmMorphStatus(string msg)
    {
        // The label update is queued on the main thread, so this can be called from any thread,
        // and it returns before the text changes.
        MainThread.BeginInvokeOnMainThread(() =>
            LmMorphStatusLabel.Text = "LM Morph: " + msg);
    }
}
