/*
 * Swaps the body model and face materials of a built avatar in place, and places and adjusts the
 * wig on its head. A body swap runs in two steps: PrepareBodySwapCoreAsync does the slow work
 * (face seed, mdl conversion, ear inputs, materials, wig push) and returns a BodySwapPrep.
 * CommitBodySwap then runs on the main thread and uses that prep to replace the model while
 * keeping the bones. Every await in the prepare step is followed by an Abandoned/HasBody check,
 * because the scene may be reset meanwhile. The wig methods share WigUpCm, WigFwdCm, WigScale and
 * WigPitchDeg, which are applied relative to the Head bone's rest matrix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>
    /// A swap is refused when no body is loaded or when the pattern's BodyId differs from the
    /// loaded one, because only the mesh is replaced and the skeleton must match. On success the
    /// message is empty and the prep carries every path, material handle and timing that
    /// CommitBodySwap needs.
    /// </summary>
    private async Task<(BodySwapPrep? Prep, string Message)> PrepareBodySwapCoreAsync(
        BodyMeshLoader.BodyPattern pattern,
        FaceDataStore.FaceData? face, MakeupSettingStore.SettingEntry? makeup,
        string? wigGlb,
        Action<string> progress)
    {
        if (!HasBody || Pattern is not { } have)
            return (null, "体が無い");
        if (have.BodyId != pattern.BodyId)
            return (null, $"体型が違う（{have.BodyId}→{pattern.BodyId}）");

        var sw = Stopwatch.StartNew();
        // Materials and preconverted models left over from an earlier, unfinished prepare are
        // discarded first, so the handles in this prep are the only pending ones.
        DropPreparedMaterials();    // 置き去りのものは消してから作る
        _preconvertedMdl.Clear();
        var workDir = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_body");
        Directory.CreateDirectory(workDir);

        var (seedPath, faceTexture, faceNote, _, _) =
            await PrepareFaceSeedAsync(pattern, face, makeup, workDir, progress);
        if (Abandoned || !HasBody)
            return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        // The copy's name carries the current tick, so each swap writes a new file instead of
        // overwriting the texture the scene may still be using.
        var textureCopy = faceTexture is null
            ? null
            : Path.Combine(workDir, $"face_{DateTime.UtcNow.Ticks}.png");
        // HeadWidthScale is read here on the calling thread; the background task below only sees
        // this captured copy.
        var headWidthScale = HeadWidthScale;
        // Runs on a worker thread alongside the mdl conversion below. It reads the ear inputs,
        // copies the face texture with its gloss sidecar, builds the face material XML, and loads
        // the face mesh source. If that load throws, FaceSource is null rather than failing the
        // swap.
        var seedPrep = Task.Run(() =>
        {
            using var s = OpSpans.Measure("耳の入力と顔の絵の用意（裏）");
            var inputs = EarAttacher.ReadInputs(seedPath, headWidthScale, _log);
            string? faceXml = null;
            if (textureCopy is not null)
            {
                GlossSidecar.CopyWith(faceTexture!, textureCopy);
                faceXml = FaceOnBody.PrepareFaceMaterial(textureCopy, false);
            }
            FaceMeshSource? src = null;
            try { src = FaceMeshSource.Load(seedPath); } catch { }
            return (Inputs: inputs, FaceXml: faceXml, FaceSource: src);
        });

        var mdlSw = Stopwatch.StartNew();
        string mdlPath;
        using (OpSpans.Measure("体の変換（シード→mdl）"))
        {
            // The conversion runs on the current thread while seedPrep works in the background; a
            // failed conversion ends the prepare with the converter's message.
            if (!BodyMeshLoader.TryPrepareMdl(
                    seedPath, null,
                    Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed"),
                    out mdlPath, out var prepMsg))
                return (null, "人体読込失敗: " + prepMsg);
        }
        var mdlMs = mdlSw.ElapsedMilliseconds;

        var (earInputs, faceXml, faceSource) = await seedPrep;
        // Yields once before touching the scene, and the abandonment check runs again after the
        // await.
        await Task.Delay(1);
        if (Abandoned || !HasBody)
            return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        var faceMat = 0UL;
        var bodyMat = 0UL;
        long matMs = -1;
        if (faceXml is not null)
        {
            await Task.Delay(1);
            if (Abandoned || !HasBody)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
            var sm = Stopwatch.StartNew();
            using (OpSpans.Measure("顔と体のマテリアルを先に作る"))
            {
                // Materials are created ahead of time only when face XML exists. If face creation
                // fails, the body material is skipped and CommitBodySwap creates both later.
                if (FaceOnBody.CreateMaterial(faceXml, "顔", out faceMat, out var cmsg))
                    _preparedMaterials.Add(faceMat);
                else
                    _log($"[{_name}] {cmsg}（差し替えの回で作る）");
                if (faceMat != 0)
                {
                    if (FaceOnBody.CreateMaterial(
                            FaceOnBody.PrepareBodyVertexColorXml(workDir, null), "体", out bodyMat, out var bmsg))
                    { _preparedMaterials.Add(bodyMat); }
                    else
                        _log($"[{_name}] {bmsg}（差し替えの回で作る）");
                }
            }
            matMs = sm.ElapsedMilliseconds;
            await Task.Delay(1);
            if (Abandoned || !HasBody)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        }

        EnsureBodyPose();
        Dictionary<string, (Vector3 Worldcm, string How)>? earPlan = null;
        // The ear placement is computed from the Head rest matrix before the swap. If the pose has
        // no Head rest, earPlan stays null and the ears are measured at commit time.
        if (BodyPose is { } pose && pose.TryRestMatrix("Head", out var headRest))
        {
            float upm = UnitsPerMeter, hws = HeadWidthScale;
            using (OpSpans.Measure("耳の置き場所（裏、差し替えの前）"))
                earPlan = await Task.Run(() => EarAttacher.PlanAtRest(
                    headRest, upm, hws, earInputs.ShiftCm, earInputs.Fit));
            if (Abandoned || !HasBody)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        }

        // With no face the head shape key is null, so moving between two faceless states counts as
        // no change.
        var newHeadKey = face is not null ? earInputs.HeadShapeKey : null;
        var headChanges = !string.Equals(newHeadKey, _headShapeKey,
            StringComparison.Ordinal);
        (string Src, string Dst, string Note)? push = null;
        // The wig is pushed out of the head only when the head shape changes; otherwise it keeps
        // its current fit.
        if (wigGlb is not null && headChanges)
        {
            EnsureBodyPose();
            using (OpSpans.Measure("カツラの押し出し（裏、差し替えの前）"))
                push = await Task.Run(() => PushWigOutOfHead(wigGlb, seedPath));
            if (Abandoned || !HasBody)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        }

        long wigPreMs = -1;
        if (wigGlb is not null && push is { } pushed)
        {
            // A negative time from the preconversion is treated as abandonment.
            wigPreMs = await PreconvertWigAsync(wigGlb, pushed);
            if (wigPreMs < 0)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
        }

        // The face material is passed on only when the body material was also created (bodyMat !=
        // 0 ? faceMat : 0). CommitBodySwap uses the prepared pair only when both handles are
        // nonzero; otherwise it builds both materials itself.
        return (new BodySwapPrep(
            pattern, face, seedPath, mdlPath, faceXml,
            earInputs, faceNote, workDir, wigGlb, push, headChanges,
            sw.ElapsedMilliseconds, faceSource,
            mdlMs, bodyMat != 0 ? faceMat : 0, bodyMat, matMs,
            wigPreMs, earPlan), "");
    }

    /// <summary>差し替えの手順 2（メインスレッドで呼ぶ）。モデルだけ差し替えて、
    /// 装飾類は付け替える。</summary>
    public (bool Ok, string Message, bool HeadChanged) CommitBodySwap(BodySwapPrep p)
    {
        // Checked again because the loaded body may have changed between prepare and commit.
        if (!HasBody || Pattern is not { } have)
            return (false, "体が無い", false);
        if (have.BodyId != p.Pattern.BodyId)
            return (false, $"体型が違う（{have.BodyId}→{p.Pattern.BodyId}）", false);

        var tsw = Stopwatch.StartNew();
        var parts = new List<string>();
        var alloc = GC.GetAllocatedBytesForCurrentThread();
        // Records the milliseconds since the previous lap, and the bytes allocated on this thread
        // when they reach 64 KiB. For example, 2,097,152 bytes shows as "2.0MB". It then restarts
        // both counters for the next lap.
        void Lap(string what)
        {
            var a = GC.GetAllocatedBytesForCurrentThread();
            parts.Add($"{what} {tsw.Elapsed.TotalMilliseconds:0}" +
                      (a - alloc < 65536 ? "" : $"（確保 {(a - alloc) / 1048576.0:0.0}MB）"));
            alloc = a;
            tsw.Restart();
        }
        // The Head node handle is taken before the model swap. A different or invalid handle
        // afterwards means the bone nodes were rebuilt, and the caller must rebuild everything.
        var headProbe = HeadNode;
        using (OpSpans.Measure("体のモデルを差し替える（骨はそのまま）"))
        {
            var prep = RbfxBridge.AnimatedModelSetModelPath(BodyModel, p.MdlPath);
            if (prep != RbfxApiResult.Ok)
                return (false, $"体のモデルを差し替えられない rc={prep} " +
                               $"err={RbfxBridge.GetLastError()}", false);
            WigAttacher.TryFindNodeByName(BodyNode, "Head", out var headNow);
            if (headNow != headProbe || !RbfxSceneUtilities.IsHandleValid(headNow))
            {
                _log($"[{_name}] 体のモデルを差し替えたら骨のノードが作り直された" +
                     $"（Head {headProbe}→{headNow}）。全部組み直す");
                return (false, "骨のノードが作り直された（骨格が互換でない）", false);
            }
            RbfxBridge.AnimatedModelSetUpdateInvisible(BodyModel, 1);
            // When the ATOI_VIDEO_NOBODY environment variable is "1", the body gets view mask 0,
            // so it is not drawn.
            if (Environment.GetEnvironmentVariable("ATOI_VIDEO_NOBODY") == "1")
                RbfxBridge.AnimatedModelSetViewMask(BodyModel, 0x0);
            // During a hidden build, a model already in _hiddenMasks only has its mask zeroed
            // again; otherwise HideDrawn registers it.
            if (_buildHidden)
            {
                if (_hiddenMasks.ContainsKey(BodyModel))
                    RbfxBridge.AnimatedModelSetViewMask(BodyModel, 0x0);
                else
                    HideDrawn(BodyModel, true);
            }
        }
        Lap("モデル");

        // 差し替えた複製（古い色・長い名前）は、使い終わり次第消す。
        var dropped = BodyMeshLoader.DeleteOlderConversions(p.MdlPath, "_" + _name.ToLowerInvariant() + "_");
        if (dropped > 0) _log($"[{_name}] 変換フォルダの古い複製を消した: {dropped} ファイル");
        Lap("古い複製を消す");

        // 顔立ち・顔の絵が変わったらマウス、視線の向き・識別、肘の押し引きの向きもやり直す
        DestroyMouth();
        LoadedSeedPath = p.SeedPath;
        _faceSource = p.FaceSource;
        ResetGaze();
        PrepareElbowMorphs(p.SeedPath);
        _bodyMdlIndices = null;

        // 服の下・絵の描き方は付け直す
        _bodyGeometryIndex = -1;
        if (HiddenBodyTriangles is { } keep)
        {
            HiddenBodyTriangles = null;
            var (hiddenOk, hiddenMsg) = SetHiddenBodyTriangles(keep);
            if (!hiddenOk) _log($"[{_name}] {hiddenMsg}");
        }
        Lap("服の下の肌");

        // 顔の絵は体への割り当てが入る
        if (p.FaceXml is not null)
        {
            using (OpSpans.Measure("顔の絵を貼る"))
            {
                var bodyNow = FaceOnBody.FindFaceGeometry(BodyModel);
                string msgNow = "";
                bool painted;
                // The prepared pair is used only if both handles are nonzero and still in
                // _preparedMaterials, meaning no later prepare has dropped them.
                var preparedAhead = p.FaceMaterial != 0 && p.BodyMaterial != 0
                    && _preparedMaterials.Contains(p.FaceMaterial)
                    && _preparedMaterials.Contains(p.BodyMaterial);
                if (preparedAhead)
                {
                    // 手順 1 で作ったものを付ける（この回は新規作成ゼロ。
                    // モデルの差し替えでジオメトリは増えていないので先頭 2 つ）
                    _preparedMaterials.Remove(p.FaceMaterial);
                    _preparedMaterials.Remove(p.BodyMaterial);
                    // A negative index means the new model has no face geometry. The prepared
                    // materials are destroyed, because they were already removed from the tracking
                    // list.
                    if (bodyNow < 0)
                    {
                        // 顔のジオメトリが無い体型へ差し替えた。要らなくなった物は捨てる
                        RbfxBridge.MaterialDestroy(p.FaceMaterial);
                        RbfxBridge.MaterialDestroy(p.BodyMaterial);
                        _log($"[{_name}] 顔テクスチャーを貼れなかった: 顔のジオメトリが無い");
                    }
                    else
                    {
                        // The body material goes on whichever of the first two geometries is not
                        // the face: face at 0 gives body at 1, and any other face index gives body
                        // at 0.
                        var bodyOk = FaceOnBody.SetMaterialHandle(
                            BodyModel, bodyNow == 0 ? 1 : 0, p.BodyMaterial, "体", out msgNow);
                        painted = FaceOnBody.SetMaterialHandle(
                            BodyModel, bodyNow, p.FaceMaterial, "顔", out var faceMat);
                        if (!bodyOk || !painted)
                            _log($"[{_name}] 顔テクスチャーを貼れなかった: {msgNow}{faceMat}");
                    }
                }
                else if (bodyNow < 0
                    || !FaceOnBody.ApplyBodyVertexColor(BodyModel, bodyNow, p.WorkDir, null, out msgNow)
                    || !FaceOnBody.ApplyFaceMaterial(BodyModel, bodyNow, p.FaceXml, out msgNow))
                {
                    _log($"[{_name}] 顔テクスチャーを貼れなかった: {msgNow}");
                }
                if (!preparedAhead) parts.Add("（マテリアルは差し替えの回で作った）");
            }
        }
        Lap("顔の絵");

        // Morph names are read again from the new model, because the swapped mesh may expose
        // different morphs.
        MorphNames = FaceMorphWeights.Names(BodyModel);
        EnsureBodyPose();
        using (OpSpans.Measure("耳を付ける"))
        {
            // The ears are always detached and reattached to the new mesh. A null EarPlan makes
            // TryAttach measure the placement itself, as the lap label records.
            EarAttacher.Detach(EarNodes);
            EarModels.Clear();
            EarAttacher.TryAttach(
                BodyNode, UnitsPerMeter, HeadWidthScale, p.EarInputs.SkinLinear, p.WorkDir,
                EarNodes, _log, p.EarInputs.ShiftCm, EarModels,
                p.EarInputs.Fit, BodyPose, p.EarPlan);
            foreach (var ear in EarModels) TrackDrawn(ear);
        }
        Lap(p.EarPlan is null ? "耳（置き場所を測った）" : "耳");

        // 頭の形が変わったら、押し出したカツラを付け直す
        var newHeadKey = p.Face is not null ? p.EarInputs.HeadShapeKey : null;
        var headChanged = !string.Equals(newHeadKey, _headShapeKey, StringComparison.Ordinal);
        _headShapeKey = newHeadKey;
        FaceNote = p.FaceNote;
        // The wig is reattached only when the head changed and the prepare step produced a pushed
        // wig.
        if (headChanged && p.WigGlb is { } wigGlb && p.WigPush is { } wigPush)
        {
            using (OpSpans.Measure("押したカツラを付ける（差し替えと同じ回）"))
            {
                var (wigOk, wigMsg) = AttachWigCore(wigGlb, wigPush);
                if (!wigOk) _log($"[{_name}] 押したカツラを付けられない：{wigMsg}");
                Lap("カツラ");
            }
        }

        // 使っていない資源を、一度にまとめて手放す
        if (RbfxBridge.ResourceCacheReleaseUnused(out var un, out var before, out var after) == RbfxApiResult.Ok)
            _log($"[{_name}] 使っていない資源を解放: {un} 個（置き場 {before/1048576.0:0.0}→{after/1048576.0:0.0}MB）");
        Lap("資源を放す");

        // Preconverted models belong to this swap only; they are cleared so the next prepare
        // starts empty.
        _preconvertedMdl.Clear();

        LastCommitBreakdown = string.Join("・", parts) + " ms";
        return (true, p.FaceNote, headChanged);
    }

    /// <summary>置いている顔にメイクを載せ直す（体の差し替えは行わない）</summary>
    public async Task<(bool Ok, string Message)> ReplaceFaceMakeupAsync(
        FaceDataStore.FaceData? face, MakeupSettingStore.SettingEntry? makeup)
    {
        // WorkDirGate serializes work in the shared "_body" cache directory. Abandonment is
        // checked after waiting for the gate.
        using var gate = await WorkDirGate.EnterAsync(_name, "顔の絵の貼り替え", _log);
        if (Abandoned) return (false, "貼り替えの途中で 3D を初期化し直したのでやめた");
        return await ReplaceFaceMakeupCoreAsync(face, makeup);
    }

    /// <summary>
    /// Builds a new face texture and applies only the face material; the body's vertex-color
    /// material is left as it is.
    /// </summary>
    private async Task<(bool Ok, string Message)> ReplaceFaceMakeupCoreAsync(
        FaceDataStore.FaceData? face, MakeupSettingStore.SettingEntry? makeup)
    {
        if (!HasBody) return (false, "体が無い");
        if (face is null) return (false, "顔が無い");
        var workDir = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_body");
        Directory.CreateDirectory(workDir);
        string texture;
        // Without makeup, a plain face texture is used. With makeup, a composite is built over the
        // flattened-shading albedo, or over the base texture if flattening throws.
        if (makeup is null)
            texture = await PlainFaceTextureAsync(face);
        else
        {
            var mTable = await MakeupTextures.LoadRegionTableAsync();
            // 陰影を平坦にした絵を合成の素に使う。できなければ元のものを使う
            string facePath;
            try { (facePath, _) = await MakeupTextures.EnsureAlbedoAsync(face!, mTable); }
            catch (Exception ex)
            {
                _log($"[{_name}] 陰影の平坦化に失敗したので元のテクスチャーを使う: {ex.Message}");
                facePath = face!.BaseTexturePath;
            }
            var setting = MakeupSettingStore.Load(makeup);
            var strokes = MakeupSettingStore.LoadStrokes(makeup, setting);
            ProcessMemoryActivity("組み立て：メイクの合成");
            (texture, _) = await MakeupTextures.EnsureFullCompositeAsync(
                face!, facePath, setting, strokes, mTable, default);
        }
        // The face geometry index is read before the background copy. After the await, the body is
        // checked again before that index is used.
        var bodyNow = FaceOnBody.FindFaceGeometry(BodyModel);
        var copy = Path.Combine(workDir, $"face_{DateTime.UtcNow.Ticks}.png");
        // The texture copy and the XML preparation run off the calling thread.
        var prepared = await Task.Run(() =>
        {
            GlossSidecar.CopyWith(texture, copy);   // 光の当たり方の担架も一緒に
            return FaceOnBody.PrepareFaceMaterial(copy, false);
        });
        if (!HasBody) return (false, "体が無くなった");
        if (bodyNow < 0) return (false, "顔テクスチャーを貼れなかった: 顔の部分が無い");
        if (!FaceOnBody.ApplyFaceMaterial(BodyModel, bodyNow, prepared, out var fmsg))
            return (false, "顔テクスチャーを貼れなかった: " + fmsg);
        FaceNote = "顔 " + face!.DisplayName +
                   (makeup is null ? "" : $"／メイク {makeup.Name}（顔だけ貼り替え、体の色合いは前のまま）");
        return (true, FaceNote);
    }

    /// <summary>組み立て中の工程名を ProcessMemory.Activity へ</summary>
    private static void ProcessMemoryActivity(string? value)
        => NorroRia.Utilities.ProcessMemory.Activity = value;

    /// <summary>保存済みのカツラ glb（名前順）。*_bangs_headlocal.glb は除く</summary>
    public static string[] ScanWigs() => Enumerable.ToArray(
        from dir in new[] { AppStoragePaths.DataRoot, AppStoragePaths.Wigs }
        where Directory.Exists(dir)
        from f in Directory.GetFiles(dir, "*.glb")
        where !f.EndsWith("_bangs_headlocal.glb", StringComparison.Ordinal)
        orderby f
        select f);

    /// <summary>今つけているカツラの glb パス（無し＝null）</summary>
    public string? WigGlbPath { get; private set; }

    /// <summary>
    /// HairHide has a private setter, and HairColor can be set from outside.
    /// </summary>
    public HairHideVolume? HairHide { get; private set; }
    public (float R, float G, float B)? HairColor { get; set; }

    /// <summary>調整：カツラの向き・大きさ・平行移動</summary>
    public float WigPitchDeg { get; set; }
    public float WigUpCm { get; set; }
    public float WigFwdCm { get; set; }
    /// <summary>
    /// Pitch is left out here; WigAdjustOn adds it.
    /// </summary>
    public bool WigOffsetOn => WigUpCm != 0 || WigFwdCm != 0 || WigScale != 1f;

    /// <summary>調整（向き・大きさ・平行移動）のどれかが有効か</summary>
    public bool WigAdjustOn => WigOffsetOn || WigPitchDeg != 0f;

    /// <summary>調整の合成変換（0,0,0・回転なし・大きさ 1 の時は恒等行列）</summary>
    private bool TryWigLocal(out Matrix4x4 local, out Vector3 position, out Quaternion rotation)
    {
        // The outputs are identity values on failure, which happens when there is no body pose, no
        // Head rest, or the rest matrix cannot be inverted.
        local = Matrix4x4.Identity;
        position = Vector3.Zero;
        rotation = Quaternion.Identity;
        EnsureBodyPose();
        Matrix4x4 inv;
        // The local function captures inv and turns world directions into Head-local unit vectors.
        // It is called only after Invert has assigned inv, and vectors of near-zero length are
        // returned unnormalized.
        Vector3 Local(Vector3 worldUnit)
        {
            var l = Vector3.TransformNormal(worldUnit, inv);
            return l.LengthSquared() > 1e-12f ? Vector3.Normalize(l) : l;
        }
        if (BodyPose is null || !BodyPose.TryRestMatrix("Head", out var headRest)
            || !Matrix4x4.Invert(headRest, out inv))
            return false;
        var up = Local(Vector3.UnitY);          // Head ローカルな世界の上
        var fwd = Local(-Vector3.UnitZ);        // Head ローカルな世界の前（顔の向き）
        var right = Local(Vector3.UnitX);
        rotation = WigPitchDeg != 0
            ? Quaternion.CreateFromAxisAngle(right, WigPitchDeg * MathF.PI / 180f)
            : Quaternion.Identity;
        position = up * WigUpCm + fwd * WigFwdCm;   // cm（世界単位。大きさ前）
        // With System.Numerics row vectors, points are scaled first, then rotated about the
        // Head-local right axis, then translated. For example, a scale of 1, pitch 0 and WigUpCm 2
        // give a pure translation of 2 along the local up vector.
        local = Matrix4x4.CreateScale(WigScale) * Matrix4x4.CreateFromQuaternion(rotation)
              * Matrix4x4.CreateTranslation(position);
        return true;
    }

    /// <summary>
    /// Gives the wig's rest matrix. When an adjustment is active and computable, the adjustment is
    /// multiplied before headRest so it applies in Head space; otherwise it is headRest alone.
    /// </summary>
    private bool TryWigRest(out Matrix4x4 rest)
    {
        rest = Matrix4x4.Identity;
        EnsureBodyPose();
        if (BodyPose is null || !BodyPose.TryRestMatrix("Head", out var headRest)) return false;
        rest = WigAdjustOn && TryWigLocal(out var local, out _, out _)
            ? local * headRest : headRest;
        return true;
    }

    /// <summary>調整を実ノードへ反映する（向き・置き位置・大きさ）</summary>
    private void ApplyWigAdjustToNodes()
    {
        // Applies the adjustment to the wig and bangs nodes, skipping invalid handles.
        foreach (var node in new[] { WigNode, BangsNode })
        {
            if (!RbfxSceneUtilities.IsHandleValid(node)) continue;
            if (WigAdjustOn && TryWigLocal(out _, out var position, out var rotation))
            {
                // The node scale folds in the base scale UnitsPerMeter × HeadWidthScale; the
                // position is not multiplied by WigScale.
                var adjWId = UnitsPerMeter * HeadWidthScale * WigScale;
                RbfxBridge.NodeSetPosition(node, new RbfxVector3(position.X, position.Y, position.Z));
                RbfxBridge.NodeSetRotation(node, new RbfxQuaternion(rotation.W, rotation.X, rotation.Y, rotation.Z));
                RbfxBridge.NodeSetScale(node, new RbfxVector3(adjWId, adjWId, adjWId));
            }
            else if (WigPitchDeg != 0)
            {
                WigAttacher.ApplyPitch(node, BodyNode, WigPitchDeg, _log);
            }
        }
    }

    /// <summary>調整のつまみが回った時に呼ぶ。ノードを初期配置へ戻してから調整を当て直す</summary>
    public void SetWigAdjustLive(float upCm, float fwdCm, float scale, float pitchDeg)
    {
        WigUpCm = upCm;
        WigFwdCm = fwdCm;
        WigScale = scale;
        WigPitchDeg = pitchDeg;
        // Each node is first returned to its base placement: zero position, identity rotation (W
        // first) and base scale. This way the adjustment replaces the previous one instead of
        // adding to it.
        foreach (var node in new[] { WigNode, BangsNode })
        {
            if (!RbfxSceneUtilities.IsHandleValid(node)) continue;
            {
                var baseWigScale = UnitsPerMeter * HeadWidthScale;
                RbfxBridge.NodeSetPosition(node, new RbfxVector3(0f, 0f, 0f));
                RbfxBridge.NodeSetRotation(node, new RbfxQuaternion(1f, 0f, 0f, 0f));
                RbfxBridge.NodeSetScale(node, new RbfxVector3(baseWigScale, baseWigScale, baseWigScale));
            }
        }
        ApplyWigAdjustToNodes();
    }

    /// <summary>保存済みのカツラ glb を頭へ付ける</summary>
    public (bool Ok, string Message) AttachWig(string glb)
    {
        // The push runs on the calling thread.
        if (!HasBody) return (false, "先に人体を読むこと。");
        (string Src, string Dst, string Note) push;
        using (OpSpans.Measure("カツラの押し出し"))
            push = PushWigOutOfHead(glb, null);
        return AttachWigCore(glb, push);
    }

    /// <summary>カツラの押し出しを裏で済ませてから頭へ付ける</summary>
    public async Task<(bool Ok, string Message)> AttachWigAsync(string glb)
    {
        if (!HasBody) return (false, "先に人体を読むこと。");
        // The body pose is ensured on the calling thread before the push runs in the background.
        // The body is checked again after the await, because it may have been removed meanwhile.
        EnsureBodyPose();
        (string Src, string Dst, string Note) push;
        using (OpSpans.Measure("カツラの押し出し（裏）"))
            push = await Task.Run(() => PushWigOutOfHead(glb, null));
        if (Abandoned || !HasBody) return (false, "カツラを付ける前に体が無くなった");
        return AttachWigCore(glb, push);
    }
}
