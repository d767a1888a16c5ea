/*
 * Builds a facial-expression morph and records the avatar's rest pose for a test page. The morph
 * button resolves a neutral landmark file, cached after the first pick, and asks the user for an
 * expression landmark file. It finds the newest seed JSON, builds the morph against that file's
 * face mesh and appends it. It then converts and reloads the model, showing each step through
 * SetLmMorphStatus. The capture method fills shared per-bone dictionaries, midpoint fields and the
 * parent-child segment list that the pose code reads. The quaternion helpers take and return (W,
 * X, Y, Z) values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Morph;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class RbfxTestPage
{
    /// <summary>
    /// async void so the UI event can await file pickers. Every failure path sets a status message
    /// and returns, so later steps run only with valid inputs.
    /// </summary>
    private async void LmMorphBuildButton_Clicked(object? sender, EventArgs e)
    {
        SetLmMorphStatus("起動中...");

        // 1) neutral の確定
        //    共有キャッシュがあればそれを使う。無ければ初回だけ選択し、以降は変わらないので保存する。
        var neutralCachePath = AppStoragePaths.NeutralFaceJson;
        string neutralPath;
        // With a cached neutral file present, the picker is skipped, so picking a different
        // neutral file means deleting the cache first.
        if (File.Exists(neutralCachePath))
        {
            neutralPath = neutralCachePath;
            SetLmMorphStatus($"neutral キャッシュ使用: Front.json");
        }
        else
        {
            FileResult? neutralFileResult;
            try
            {
                neutralFileResult = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "ニュートラル JSON (Front.json) を選択 ※初回のみ"
                });
            }
            catch (Exception ex)
            {
                SetLmMorphStatus($"ファイル選択失敗: {ex.Message}");
                return;
            }
            if (neutralFileResult is null)
            {
                SetLmMorphStatus("キャンセルされました");
                return;
            }
            neutralPath = neutralFileResult.FullPath;
            // 次回以降用にキャッシュ
            try
            {
                Directory.CreateDirectory(AppStoragePaths.FaceMesh);
                // A failed copy only logs and continues with the picked path, so the next run will
                // prompt again.
                File.Copy(neutralPath, neutralCachePath, overwrite: true);
                SetLmMorphStatus($"neutral キャッシュ保存: {Path.GetFileName(neutralPath)}");
            }
            catch (Exception ex)
            {
                SetLmMorphStatus($"neutral キャッシュ保存失敗 (続行): {ex.Message}");
            }
        }

        Vector3[] neutral;
        try { neutral = FaceShapeReplacer.LoadLandmarks(neutralPath); }
        catch (Exception ex) { SetLmMorphStatus($"ランドマーク読み込み失敗: {ex.Message}"); return; }
        SetLmMorphStatus($"neutral loaded: {neutral.Length} landmarks");

        // 2) 表情JSONのピック
        FileResult? exprFileResult;
        try
        {
            exprFileResult = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "表情 JSON (expression_*.json) を選択"
            });
        }
        catch (Exception ex)
        {
            SetLmMorphStatus($"表情ファイル選択失敗: {ex.Message}");
            return;
        }
        if (exprFileResult is null)
        {
            SetLmMorphStatus("キャンセルされました");
            return;
        }

        var exprPath = exprFileResult.FullPath;
        Vector3[] expression;
        try { expression = FaceShapeReplacer.LoadLandmarks(exprPath); }
        catch (Exception ex) { SetLmMorphStatus($"表情ランドマーク読み込み失敗: {ex.Message}"); return; }
        SetLmMorphStatus($"expression loaded: {expression.Length} landmarks");

        // 表情JSONのexpressionNameフィールドからモーフ名を取得
        string morphName = "expression";
        // If the expressionName field is missing, the name falls back to the file name before the
        // first underscore, so "smile_01.json" gives "smile". If parsing or GetValue throws,
        // morphName stays "expression" instead.
        try
        {
            using var fs = File.OpenRead(exprPath);
            var doc = JsonNode.Parse(fs);
            morphName = doc?["expressionName"]?.GetValue<string>()
                     ?? Path.GetFileNameWithoutExtension(exprPath).Split('_').FirstOrDefault()
                     ?? "expression";
        }
        catch { /* 既定名のまま続行 */ }

        // 3) 最新の rbfxseed JSONを自動取得
        var mdlDir = Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed");
        // Picks the seed file with the latest write time, not the latest creation time. Appending
        // a morph rewrites that file, so it stays the newest on later runs.
        var rbfxseedPath = Directory.Exists(mdlDir)
            ? Directory.GetFiles(mdlDir, "*.rbfxseed.json")
                       .OrderByDescending(File.GetLastWriteTime)
                       .FirstOrDefault()
            : null;
        // rbfxseedPath is null when the folder is missing or holds no matching file.
        if (rbfxseedPath is null || !File.Exists(rbfxseedPath))
        {
            SetLmMorphStatus("rbfxseed JSON 不在 (先にrbfxseed→mdl Testを実行してください)");
            return;
        }
        var rbfxseedName = Path.GetFileName(rbfxseedPath);
        SetLmMorphStatus($"rbfxseed: {rbfxseedName}");

        // 4) rbfxseed JSON から face_mesh.positions / face_mesh.indices を取得
        FaceMorphBuilder.FaceMorphResult result;
        try
        {
            var rbfxseedJson = await File.ReadAllTextAsync(rbfxseedPath);
            var rbfxseedDoc = JsonNode.Parse(rbfxseedJson)!;
            // positions is read as a flat float array and indices as ints. A missing face_mesh key
            // makes the ! operators throw inside the try, which is reported as a morph failure.
            var meshPos = rbfxseedDoc["face_mesh"]!["positions"]!.AsArray()
                .Select(n => n!.GetValue<float>()).ToArray();
            var meshIdx = rbfxseedDoc["face_mesh"]!["indices"]!.AsArray()
                .Select(n => n!.GetValue<int>()).ToArray();

            // 5) RBFモーフ構築 (アバター実顔位置 + デルタ転送)
            var opts = new FaceMorphBuilder.FaceMorphOptions();
            result = FaceMorphBuilder.BuildOnFace(morphName, neutral, expression,
                meshPos, meshIdx, opts);
        }
        catch (Exception ex)
        {
            SetLmMorphStatus($"モーフ計算失敗: {ex.Message}");
            return;
        }

        SetLmMorphStatus(result.Summary);

        // 6) rbfxseed JSON の face_morphs に追記 → MDL変換
        var (writeOk, writeMsg, sumSq2) = await FaceMorphBuilder.AppendMorphAsync(
            rbfxseedPath, result.MorphName, result.FaceMeshDeltas);
        // The append must succeed before conversion, because conversion reads the same seed file.
        if (!writeOk)
        {
            SetLmMorphStatus($"JSON保存失敗: {writeMsg}");
            return;
        }

        // The completion message is set only when ConvertRbfxSeedAndReload returns true.
        SetLmMorphStatus($"JSON保存完了: {result.Summary} → MDL変換中...");

        // 7) rbfxseed→mdl を自動実行して MDL にモーフを書き込み・リロード
        if (ConvertRbfxSeedAndReload(rbfxseedPath))
            SetLmMorphStatus($"完了（MDL自動更新済み）: {result.Summary}");
    }

    private void CaptureTPoseBonePositions()
    {
        // Clearing first keeps bones that are not found this time from holding stale values. The
        // midpoint fields are not cleared, so they keep old values when a bone pair is missing.
        _tPoseWorldPositions.Clear();
        _tPoseWorldRotations.Clear();
        var captureLog = new StringBuilder();
        captureLog.AppendLine($"[TPose] capture start: node={demoNodeHandle_}");
        RbfxBridge.NodeGetWorldPosition(demoNodeHandle_, out _normalizedRootPosition);
        captureLog.AppendLine($"[TPose] normalizedRoot=({_normalizedRootPosition.X:F3},{_normalizedRootPosition.Y:F3},{_normalizedRootPosition.Z:F3})");

        // Only bones listed in PoseBoneNames are stored. Local position and rotation are read only
        // for the log.
        foreach (var name in PoseBoneNames)
        {
            if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, name, true, out var bone))
            {
                RbfxBridge.NodeGetWorldPosition(bone, out var wp);
                RbfxBridge.NodeGetPosition(bone, out var lp);
                RbfxBridge.NodeGetWorldRotation(bone, out var wr);
                RbfxBridge.NodeGetRotation(bone, out var lr);
                _tPoseWorldPositions[name] = wp;
                _tPoseWorldRotations[name] = wr;
                captureLog.AppendLine($"  {name}: wpos=({wp.X:F3},{wp.Y:F3},{wp.Z:F3}) lpos=({lp.X:F3},{lp.Y:F3},{lp.Z:F3}) wrot=({wr.W:F3},{wr.X:F3},{wr.Y:F3},{wr.Z:F3}) lrot=({lr.W:F3},{lr.X:F3},{lr.Y:F3},{lr.Z:F3})");
            }
            else
            {
                captureLog.AppendLine($"  {name}: NOT FOUND");
            }
        }

        if (_tPoseWorldPositions.TryGetValue("Thigh_L", out var tPosBaL) && _tPoseWorldPositions.TryGetValue("Thigh_R", out var tPosBaR))
        {
            // Takes the average of the two thigh positions. For example, (0.1, 0.9, 0) and (-0.1,
            // 0.9, 0) give (0, 0.9, 0).
            _tPoseHipMidWorld = new RbfxVector3(
                (tPosBaL.X + tPosBaR.X) * 0.5f,
                (tPosBaL.Y + tPosBaR.Y) * 0.5f,
                (tPosBaL.Z + tPosBaR.Z) * 0.5f);
            captureLog.AppendLine($"[TPose] hipMid=({_tPoseHipMidWorld.X:F3},{_tPoseHipMidWorld.Y:F3},{_tPoseHipMidWorld.Z:F3})");
        }

        if (_tPoseWorldPositions.TryGetValue("Upper_arm_L", out var tPosLL) && _tPoseWorldPositions.TryGetValue("Upper_arm_R", out var tPosLR))
        {
            _tPoseShoulderMidWorld = new RbfxVector3(
                (tPosLL.X + tPosLR.X) * 0.5f,
                (tPosLL.Y + tPosLR.Y) * 0.5f,
                (tPosLL.Z + tPosLR.Z) * 0.5f);
            captureLog.AppendLine($"[TPose] shoulderMid=({_tPoseShoulderMidWorld.X:F3},{_tPoseShoulderMidWorld.Y:F3},{_tPoseShoulderMidWorld.Z:F3})");
        }

        captureLog.AppendLine($"[TPose] pos={_tPoseWorldPositions.Count}/{PoseBoneNames.Length} rot={_tPoseWorldRotations.Count}/{PoseBoneNames.Length}");

        // 骨格線を全骨で構築 (親→子のすべてのペア)
        _allBoneSegments.Clear();
        _boneNodeHandles.Clear();
        // Each bridge call returns 0 on success, and the chain stops at the first non-zero code.
        // Only the first animated model of the prefab instance is used.
        if (RbfxBridge.PrefabInstanceGetAnimatedModelCount(demoNodeHandle_, out uint amc) == 0 && amc > 0 &&
            RbfxBridge.PrefabInstanceGetAnimatedModelHandleByIndex(demoNodeHandle_, 0, out var am) == 0 &&
            RbfxBridge.AnimatedModelGetBoneCount(am, out uint boneCount) == 0)
        {
            // Keyed by bone index so the second loop can resolve parent indices to names. Bones
            // with empty names are left out, and any segment touching them is dropped.
            var boneNames = new Dictionary<int, string>();
            for (uint bi = 0; bi < boneCount; bi++)
            {
                if (RbfxBridge.AnimatedModelGetBoneNameByIndex(am, bi, out var n) == 0 && !string.IsNullOrEmpty(n))
                {
                    boneNames[(int)bi] = n;
                    // _boneNodeHandles is keyed by name, so a later bone with a duplicate name
                    // overwrites the earlier handle.
                    if (RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, n, true, out var bh))
                        _boneNodeHandles[n] = bh;
                }
            }
            for (uint bi = 0; bi < boneCount; bi++)
            {
                if (!boneNames.TryGetValue((int)bi, out var childName)) continue;
                // A negative parent index or a bone that is its own parent marks a root, so no
                // segment is added for it.
                if (RbfxBridge.AnimatedModelGetBoneParentIndexByIndex(am, bi, out var pi) == 0 && pi >= 0 && pi != (int)bi
                    && boneNames.TryGetValue(pi, out var parentName))
                {
                    _allBoneSegments.Add((parentName, childName));
                }
            }
            captureLog.AppendLine($"[TPose] skeleton: {_boneNodeHandles.Count} bones, {_allBoneSegments.Count} segments");
        }

        LogManaged(captureLog.ToString());
        // The label and button are updated through BeginInvokeOnMainThread, so this capture can be
        // called from a non-UI thread. The apply button is enabled only after capture has filled
        // the dictionaries.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var idx = _poseTestIndex;
            PoseTestNameLabel.Text = PosePresets[idx].Name;
            PoseApplyButton.IsEnabled = true;
        });
    }

    /// <summary>
    /// Gives the shortest-arc rotation from one direction to another. The cross product's length is
    /// the sine term and the dot product the cosine term, so atan2 gives the angle. For example,
    /// from (1,0,0) to (0,1,0): d=0, axis=(0,0,1), angle=π/2, result ≈ (0.707, 0, 0, 0.707). Inputs
    /// need not be unit length, since only their direction enters the angle.
    /// </summary>
    private static RbfxQuaternion RotationFromTo(RbfxVector3 from, RbfxVector3 to)
    {
        float d = PoseDot(from, to);
        var axis = PoseCross(from, to);
        float len = (float)Math.Sqrt(PoseDot(axis, axis));
        // Parallel vectors give the identity. Opposite vectors have no defined axis, so the code
        // uses a 180° turn about an axis perpendicular to from.
        if (len < 1e-6f)
        {
            if (d > 0f) return new RbfxQuaternion(1f, 0f, 0f, 0f);
            var perp = PoseCross(from, Math.Abs(from.X) > Math.Abs(from.Y) ? new RbfxVector3(0f, 1f, 0f) : new RbfxVector3(1f, 0f, 0f));
            float pl = (float)Math.Sqrt(PoseDot(perp, perp));
            return pl < 1e-6f ? new RbfxQuaternion(0f, 0f, 1f, 0f) : new RbfxQuaternion(0f, perp.X / pl, perp.Y / pl, perp.Z / pl);
        }
        float angle = (float)Math.Atan2(len, d);
        var an = new RbfxVector3(axis.X / len, axis.Y / len, axis.Z / len);
        float hs = angle * 0.5f;
        float s = (float)Math.Sin(hs);
        return new RbfxQuaternion((float)Math.Cos(hs), an.X * s, an.Y * s, an.Z * s);
    }

    // ワールド回転を親ボーン基準のローカル回転に変換 (親が取れなければそのまま返す)
    private RbfxQuaternion ToLocalRotation(string boneName, RbfxQuaternion worldRot)
    {
        if (!RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, boneName, true, out var bone))
            return worldRot;
        // Any failure, such as a missing node, parent or rotation, returns the world rotation
        // unchanged, which is correct only when the parent has identity world rotation.
        if (RbfxBridge.NodeGetParent(bone, out var parent) != 0)
            return worldRot;
        if (RbfxBridge.NodeGetWorldRotation(parent, out var parentWorldRot) != 0)
            return worldRot;
        // Uses the conjugate as the inverse, which holds only for unit quaternions.
        var invParent = new RbfxQuaternion(parentWorldRot.W, -parentWorldRot.X, -parentWorldRot.Y, -parentWorldRot.Z);
        // Applies the inverse parent rotation ahead of the world rotation, giving the rotation
        // relative to the parent's frame.
        return QuaternionMultiply(invParent, worldRot);
    }
}
