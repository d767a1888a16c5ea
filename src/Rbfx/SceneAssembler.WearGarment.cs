/*
 * Builds and tears down one avatar's try-on scene through the rbfx C bridge, and every native
 * node, mesh and material handle it creates is released again by RemoveWig or RemoveGarment.
 * WearGarment clears the previous garment, then shows the new one in one of two ways: as an
 * AnimatedModel driven by the body's bones, or as a dynamic mesh whose vertices are rewritten.
 * Cloth helpers build a front mesh and, when enabled, a back mesh with flipped winding, plus
 * materials for colour, texture and roughness. Baked and held garments store their handles in
 * _bakedGarments; held ones are reskinned from the body's matrices.
 */
using System.Globalization;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Pattern;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>シーン1体分の組み立て（rbfx C ABI）。人体・カツラ・服・ポーズ。</summary>
public sealed partial class SceneAssembler
{
    // ===================================================================
    // カツラ
    // ===================================================================

    /// <summary>読み込んだカツラの頂点を glb の頂点と番号ごとに比べ、数と位置の差を報告文にする。</summary>
    public string WigGeometryCheck()
    {
        // Each early return yields a status string rather than throwing, so the check can be
        // called at any time; no geometry handle exists yet on these paths, so nothing needs
        // releasing.
        if (!RbfxSceneUtilities.IsHandleValid(WigModel)) return "カツラなし";
        var raw = _hairCheckGlb;
        if (raw is null) return "glb を読んでいない（帽子なし）";
        // From here on a GeometryData handle is held, and the finally block releases it on every
        // later return, whether it succeeds or fails.
        if (RbfxBridge.StaticModelGetGeometryDataHandle(WigModel, 0, out var handle) != 0)
            return "GeometryData を取れない（err=" + RbfxBridge.GetLastError() + "）";
        try
        {
            if (RbfxBridge.GeometryDataGetVertexPositions(handle, out var fromRbfx) != 0)
                return "頂点を読めない（err=" + RbfxBridge.GetLastError() + "）";
            // The glb parts are flattened in order, so index i here lines up with rbfx vertex i
            // only if both sides list the parts and their vertices in the same order.
            var fromGlb = raw.Parts.SelectMany(p => p.Positions).ToArray();
            // Only the shared prefix is compared; a count mismatch is shown in the report rather
            // than treated as an error.
            int n = Math.Min(fromRbfx.Count, fromGlb.Length);
            double worst = 0, mirrored = 0;
            for (int i = 0; i < n; i++)
            {
                var a = new Vector3(fromRbfx[i].X, fromRbfx[i].Y, fromRbfx[i].Z);
                worst = Math.Max(worst, Vector3.Distance(a, fromGlb[i]));
                // Negating X tests whether the two sources differ only by a left/right flip, e.g.
                // rbfx (0.01, 0.2, 0) against glb (-0.01, 0.2, 0) gives 20.00mm direct but 0.0mm
                // mirrored.
                var m = new Vector3(-a.X, a.Y, a.Z);
                mirrored = Math.Max(mirrored, Vector3.Distance(m, fromGlb[i]));
            }
            // Distances are multiplied by 1000 and labelled mm, so positions are read as metres;
            // an empty overlap leaves both maxima at 0.
            return $"カツラの頂点：rbfx {fromRbfx.Count}・glb {fromGlb.Length}（{(fromRbfx.Count == fromGlb.Length ? "同数" : "**数が違う**")}）・同じ番号の位置の差 最大 {worst * 1000:0.00}mm（X を反転して比べると {mirrored * 1000:0.0}mm）";
        }
        finally { RbfxBridge.GeometryDataRelease(handle); }
    }

    /// <summary>頭にぶら下げていたカツラ（前髪とマテリアルを含む）を外す。人体は残す。</summary>
    public void RemoveWig()
    {
        // Each handle is reset to 0 after destruction so later IsHandleValid checks see it as
        // gone, which makes a second call harmless; the body node is never touched.
        if (RbfxSceneUtilities.IsHandleValid(WigNode)) RbfxBridge.DestroyNode(WigNode);
        // Clearing _hairCheckGlb here makes WigGeometryCheck report that no glb was read until a
        // wig is loaded again.
        WigNode = 0; WigModel = 0; WigGlbPath = null; _hairCheckGlb = null;
        if (RbfxSceneUtilities.IsHandleValid(BangsNode)) RbfxBridge.DestroyNode(BangsNode);
        BangsNode = 0;
        if (RbfxSceneUtilities.IsHandleValid(BangsMaterial)) RbfxBridge.MaterialDestroy(BangsMaterial);
        BangsMaterial = 0;
        if (RbfxSceneUtilities.IsHandleValid(WigMaterial)) RbfxBridge.MaterialDestroy(WigMaterial);
        WigMaterial = 0;
    }

    /// <summary>
    /// Skips handles that IsHandleValid rejects, so callers can pass an unused back material of 0
    /// without checking it first.
    /// </summary>
    private static void DestroyMaterials(params ulong[] materials)
    {
        foreach (var m in materials)
            if (RbfxSceneUtilities.IsHandleValid(m)) RbfxBridge.MaterialDestroy(m);
    }

    // ===================================================================
    // 服を着せる（人体の骨でスキニング）
    // ===================================================================

    /// <summary>服を外す。スキニングした服・焼いた布・動く布をまとめて外す。</summary>
    public void RemoveGarment()
    {
        // Tears down all three display kinds at once (skinned or dynamic garment, baked clones,
        // live cloth), because WearGarment calls this before attaching anything new.
        if (RbfxSceneUtilities.IsHandleValid(GarmentNode)) RbfxBridge.DestroyNode(GarmentNode);
        if (_garmentMesh != 0) RbfxBridge.DynamicMeshRelease(_garmentMesh);
        _garmentMesh = 0;
        _garmentBuffer = [];
        _bake = null;
        // Each baked clone owns its front node and mesh, an optional back node and mesh, and up to
        // two materials, all made by the cloth mesh helpers below.
        foreach (var b in _bakedGarments)
        {
            RbfxBridge.DestroyNode(b.Node); RbfxBridge.DynamicMeshRelease(b.Mesh);
            if (RbfxSceneUtilities.IsHandleValid(b.BackNode)) RbfxBridge.DestroyNode(b.BackNode);
            if (b.BackMesh != 0) RbfxBridge.DynamicMeshRelease(b.BackMesh);
            DestroyMaterials(b.Material, b.BackMaterial);
        }
        _bakedGarments.Clear();
        foreach (var lg in _liveGarments)
        {
            RbfxBridge.DestroyNode(lg.Node); RbfxBridge.DynamicMeshRelease(lg.Mesh);
            if (RbfxSceneUtilities.IsHandleValid(lg.BackNode)) RbfxBridge.DestroyNode(lg.BackNode);
            if (lg.BackMesh != 0) RbfxBridge.DynamicMeshRelease(lg.BackMesh);
            DestroyMaterials(lg.Material, lg.BackMaterial);
        }
        _liveGarments.Clear();
        _live = null;
        _jacketDetails = null;
        // -1 is the reset value for the jacket detail index, stored together with an empty note.
        _jacketDetailIndex = -1;
        JacketDetailsNote = "";
        _detailSets.Clear();
        RemoveShells();
        // Handles and pose state are zeroed last, after every native object that used them has
        // been destroyed.
        GarmentNode = 0; GarmentModel = 0;
        Garment = null; GarmentPose = null; BodyPose = null;
        GarmentBoneNodes.Clear();
        GarmentPanelOf = []; GarmentRestSigned = [];
    }

    /// <summary>人体の骨を拾って人体自身をスキニングする（まだ無いときだけ）。</summary>
    public void EnsureBodyPose()
    {
        // Runs at most once per body: it returns at once when a pose already exists or no pattern
        // is loaded, so WearGarment can call it every time.
        if (BodyPose is not null || Pattern is not { } bodyPattern) return;
        using (var fs = File.OpenRead(bodyPattern.JsonPath))
            BodySkin = BodySeedSkin.Load(fs);
        // The body is skinned against its own node using the bone names, indices and weights
        // loaded from the pattern's JSON, and the setup note is logged.
        BodyPose = SkinnedPose.Create(BodyNode, BodySkin.Bones.Select(b => b.Name).ToArray(),
            BodySkin.Vertices, BodySkin.BoneIndices, BodySkin.BoneWeights, out var note);
        _log($"[{_name}] 人体のスキニング: {note}");
    }

    /// <summary>人体へ服を着せる。既に着ている服は先に外す。</summary>
    /// <returns>成否と報告文。</returns>
    public (bool Ok, string Report) WearGarment(string garmentId = "tshirt",
        bool sleeveFollowsUpperArm = false, GarmentDisplay display = GarmentDisplay.Skinned)
    {
        // A garment is fitted to a specific body pattern, so without a loaded body there is
        // nothing to fit it to.
        if (!HasBody || Pattern is not { } pattern)
            return (false, "先に人体を読むこと。");

        // Clearing first means a failed wear leaves no garment at all rather than a mix of old and
        // new.
        RemoveGarment();

        // A missing native height becomes 0 through GetValueOrDefault and is passed on as is to
        // asset lookup.
        var nativeHeight = BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath).GetValueOrDefault();
        var asset = GarmentOnBody.FindNewest(pattern.BodyId, garmentId, nativeHeight, out var which);
        if (asset is null) return (false, "衣服を着せられない: " + which);
        _log($"[{_name}] 衣服の資産: {which} → {asset.Dir}");

        // Build output goes to a per-avatar cache folder named from the lower-cased avatar name
        // plus "_garment", so two avatars do not overwrite each other.
        if (!GarmentOnBody.TryBuild(asset, pattern.JsonPath,
                Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_garment"),
                sleeveFollowsUpperArm, out var built, out var why) || built is null)
            return (false, "衣服を着せられない: " + why);

        GarmentDisplayMode = display;
        string gNote;
        // Dynamic mode skins the garment's vertices against the body node itself and pushes them
        // into a DynamicMesh; the other mode loads the built .mdl as an AnimatedModel with its own
        // bones.
        if (display == GarmentDisplay.Dynamic)
        {
            if (!TryAttachDynamicGarment(built, out var attachErr))
                return (false, "衣服を着せられない: " + attachErr);
            Garment = built;
            _log($"[{_name}] {built.Note}／表示: 頂点を毎フレーム書き換えるメッシュ");
            GarmentPose = SkinnedPose.Create(BodyNode,
                built.Bindings.BoneNames, built.VerticesCm, built.Bindings.Indices, built.Bindings.Weights,
                out gNote);
            // If the pose cannot be created, the dynamic mesh already attached is removed again
            // before the error is returned.
            if (GarmentPose is null)
            {
                RemoveGarment();
                return (false, "衣服を着せられない: " + gNote);
            }
            UpdateGarment();
        }
        else
        {
            // In the skinned path the garment carries a skeleton of its own, which has to be
            // matched to the body below.
            if (!GarmentOnBody.TryAttach(built.MdlPath, out var animatedNode, out var animatedModel, _log))
                return (false, "衣服を着せられない: AnimatedModel を作れなかった。");
            GarmentNode = animatedNode;
            GarmentModel = animatedModel;
            Garment = built;
            _log($"[{_name}] {built.Note}");

            // 服は人体の座標で作られているから、服のモデルを人体の位置に置く。
            RbfxBridge.NodeGetPosition(BodyNode, out var p);
            RbfxBridge.NodeSetPosition(GarmentNode, p);

            // 服の骨は人体と同じ骨の名前で引く。
            GarmentBoneNodes.Clear();
            foreach (var name in BoneNodes.Keys)
                if (WigAttacher.TryFindNodeByName(GarmentNode, name, out var id, 24)) GarmentBoneNodes[name] = id;
            CompareSkeletons();

            // Unlike the dynamic path, this pose is created on the garment's own node, and a null
            // pose is not treated as failure here.
            GarmentPose = SkinnedPose.Create(GarmentNode,
                built.Bindings.BoneNames, built.VerticesCm, built.Bindings.Indices, built.Bindings.Weights,
                out gNote);
        }
        _log($"[{_name}] 衣服のスキニング: {gNote}");

        // The body pose is needed for the rest-penetration measurement that follows, so it is
        // ensured after either display path.
        EnsureBodyPose();

        GarmentPanelOf = ReadPanelNames(asset, built.VerticesCm.Length);
        GarmentRestSigned = MeasureSigned() ?? [];
        // Counts rest vertices deeper than 0.3 below zero; e.g. signed values [-0.5, 0.2, -0.1]
        // give 1 point and a deepest value of 0.50cm, while all-positive values give 0.00cm.
        var deepRest = GarmentRestSigned.Count(v => v < -0.3);
        return (true, $"{built.Note}"
            + $"／静止時の貫通 {deepRest}点"
            + (GarmentRestSigned.Length > 0 ? $"・最深 {Math.Max(-GarmentRestSigned.Min(), 0):F2}cm" : ""));
    }

    /// <summary>毎フレーム頂点を書き換えるメッシュへ服を載せる。</summary>
    private bool TryAttachDynamicGarment(GarmentOnBody.Built built, out string error)
    {
        error = string.Empty;
        // Each triangle contributes its three corner indices in order, so the index buffer length
        // is three times the triangle count.
        var indices = built.Triangles.SelectMany(t => new uint[] { (uint)t[0], (uint)t[1], (uint)t[2] })
            .ToArray();
        if (RbfxBridge.DynamicMeshCreate((uint)built.VerticesCm.Length, indices, out var mesh)
            != RbfxApiResult.Ok)
        {
            error = "DynamicMesh を作れなかった（err=" + RbfxBridge.GetLastError() + "）";
            return false;
        }

        // A short-circuit chain: the first failing step skips the rest, and the cleanup below
        // releases the node and mesh that were created.
        if (RbfxBridge.CreateNode(_name + "GarmentDynamic", out var node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok
            || !TrackDrawn(model, false, "布", mesh))
        {
            error = "StaticModel を作れなかった（err=" + RbfxBridge.GetLastError() + "）";
            if (RbfxSceneUtilities.IsHandleValid(node)) RbfxBridge.DestroyNode(node);
            RbfxBridge.DynamicMeshRelease(mesh);
            return false;
        }

        // The material is tinted and given cull mode 0 before it is assigned; if the material file
        // cannot be loaded, the model falls back to the same material path without any tint.
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out var mat) == RbfxApiResult.Ok)
        {
            RbfxBridge.MaterialSetColorRgba(mat, 0.78f, 0.8f, 0.86f, 1f);
            RbfxBridge.MaterialSetCullMode(mat, 0);
            RbfxBridge.StaticModelSetMaterialHandle(model, mat);
            // The material handle is destroyed right after it is assigned and is not stored, so
            // RemoveGarment has no dynamic-garment material to release.
            RbfxBridge.MaterialDestroy(mat);
        }
        else
        {
            RbfxBridge.StaticModelSetMaterialPath(model, "Materials/DefaultGrey.xml");
        }
        // The position buffer matches the vertex count so that each frame can fill it and hand it
        // to the mesh in one call.
        _garmentMesh = mesh;
        _garmentBuffer = new RbfxVector3[built.VerticesCm.Length];
        GarmentNode = node;
        PlaceActorNode(GarmentNode);
        GarmentModel = model;
        return true;
    }

    /// <summary>
    /// Exceptions from reading pass through to the caller; the path overload of AddBakedGarment
    /// turns them into a failure message.
    /// </summary>
    private static NorroRia.Bake.BakeData ReadBake(string path)
        => NorroRia.Bake.BakeFile.Read(path);

    /// <summary>
    /// Debug and layout switches are read from the environment on every access, so changing a
    /// variable takes effect at the next mesh build.
    /// </summary>
    private static bool BackDebugColor
        => Environment.GetEnvironmentVariable("ATOI_CLOTH_BACK_DEBUG") == "1";
    private static bool PuffDebugColor
        => Environment.GetEnvironmentVariable("ATOI_PUFF_DEBUG") == "1";
    /// <summary>
    /// Two-sided cloth is on by default and is turned off only when ATOI_CLOTH_ONE_SIDED is exactly
    /// "1".
    /// </summary>
    private static bool TwoSidedCloth
        => Environment.GetEnvironmentVariable("ATOI_CLOTH_ONE_SIDED") != "1";

    /// <summary>柄（テクスチャ）付きの布のメッシュを表と裏の2枚で作る。</summary>
    private System.ValueTuple<bool, ulong, ulong, ulong, ulong, ulong, ulong>
        CreateTexturedClothMeshes(int verts, uint[] indices, float[] uvs,
            (string Albedo, string Normal) texture, (float R, float G, float B) colorSrgb,
            float roughness, string nodeName, float? backShade = null, bool back = true)
    {
        // The tuple is (ok, node, mesh, back node, back mesh, front material, back material); on
        // failure everything is 0.
        ulong mesh = 0, node = 0;
        if (RbfxBridge.DynamicMeshCreate((uint)verts, indices, out mesh, uvs) != RbfxApiResult.Ok
            || RbfxBridge.CreateNode(nodeName, out node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok
            || !TrackDrawn(model, false, "布", mesh))
        {
            ReleaseCardParts(mesh, node);
            return (false, 0, 0, 0, 0, 0, 0);
        }

        // Texture-derived files for MakeMat go into a per-avatar "_cloth" cache folder, which is
        // created if it is missing.
        var dir = Path.Combine(FileSystem.CacheDirectory,
            _name.ToLowerInvariant() + "_cloth");
        Directory.CreateDirectory(dir);
        // Writes and loads one DressTint material for this cloth; shade below 1 marks the back.
        bool MakeMat(float shade, bool debug, out ulong handle, (string Albedo, string Normal) tex,
            (float R, float G, float B) srgb, float rough, string folder)
        {
            var scope = new MaterialScope
            {
                dir = folder, nodeName = nodeName, colorSrgb = srgb, texture = tex, roughness = rough,
            };
            return TryCreateDressMaterial(shade, debug, out handle, ref scope);
        }
        ulong backNode = 0, backMesh = 0;
        ulong frontMaterial = 0, backMaterialOut = 0;
        if (MakeMat(1f, false, out var frontMat, texture, colorSrgb, roughness, dir))
        {
            RbfxBridge.StaticModelSetMaterialHandle(model, frontMat);
            if (TwoSidedCloth && back)
            {
                // Swapping the second and third index of each triangle flips its winding, e.g. (0,
                // 1, 2) becomes (0, 2, 1), so the back copy faces the other way over the same
                // vertices and UVs.
                var reverseIndices = new uint[indices.Length];
                for (int i = 0; i + 2 < reverseIndices.Length; i += 3)
                {
                    reverseIndices[i] = indices[i];
                    reverseIndices[i + 1] = indices[i + 2];
                    reverseIndices[i + 2] = indices[i + 1];
                }
                if (RbfxBridge.DynamicMeshCreate((uint)verts, reverseIndices, out backMesh, uvs)
                        == RbfxApiResult.Ok
                    && RbfxBridge.CreateNode(nodeName + "Back", out backNode) == RbfxApiResult.Ok
                    && RbfxBridge.NodeAttachStaticModel(backNode, out var backModel) == RbfxApiResult.Ok
                    && RbfxBridge.DynamicMeshAttachToStaticModel(backMesh, backModel) == RbfxApiResult.Ok
                    && TrackDrawn(backModel, false, "布", backMesh))
                {
                    // The back shade is capped at 0.999 so the back material is always built with
                    // a shade below 1; a per-call backShade takes precedence over BackShade.
                    var shade = Math.Min(0.999f, backShade ?? BackShade);
                    if (MakeMat(shade, BackDebugColor,
                            out var backMat, texture, colorSrgb, roughness, dir))
                    {
                        RbfxBridge.StaticModelSetMaterialHandle(backModel, backMat);
                        backMaterialOut = backMat;
                    }
                    else
                    {
                        // If the shaded back material cannot be built, the back face reuses the
                        // front material, and the back material reported in the result stays 0.
                        RbfxBridge.StaticModelSetMaterialHandle(backModel, frontMat);
                    }
                }
            }
            frontMaterial = frontMat;
        }
        else
        {
            _log($"[{_name}] 柄の布 {nodeName}: マテリアルを作れない"
                 + $"（err={RbfxBridge.GetLastError()}）");
        }
        // A failed front material is logged but still returns true, because node and mesh exist
        // and must be tracked for removal.
        return (true, node, mesh, backNode, backMesh, frontMaterial, backMaterialOut);
    }

    /// <summary>フラットな塗り色の布のメッシュを表と裏の2枚で作る。</summary>
    private System.ValueTuple<bool, ulong, ulong, ulong, ulong, ulong, ulong>
        CreateClothMeshes(int verts, uint[] indices, string nodeName, float r, float g, float b,
            (float R, float G, float B)? backRgb = null, float? roughness = null)
    {
        // Same layout as the textured version, but with a flat DefaultGrey material tinted to the
        // given RGB.
        ulong mesh = 0, node = 0;
        if (RbfxBridge.DynamicMeshCreate((uint)verts, indices, out mesh) != RbfxApiResult.Ok
            || RbfxBridge.CreateNode(nodeName, out node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok
            || !TrackDrawn(model, false, "布", mesh))
        {
            ReleaseCardParts(mesh, node);
            return (false, 0, 0, 0, 0, 0, 0);
        }

        ulong backNode = 0, backMesh = 0;
        ulong frontMaterial = 0, backMaterialOut = 0;
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out var material)
            == RbfxApiResult.Ok)
        {
            RbfxBridge.MaterialSetColorRgba(material, r, g, b, 1f);
            // The front cull mode depends on TwoSidedCloth, while the back material further down
            // always uses 1.
            RbfxBridge.MaterialSetCullMode(material, TwoSidedCloth ? 1 : 0);
            SetClothRoughness(material, roughness);
            RbfxBridge.StaticModelSetMaterialHandle(model, material);
            if (TwoSidedCloth)
            {
                var reverseIndices = new uint[indices.Length];
                for (int i = 0; i + 2 < reverseIndices.Length; i += 3)
                {
                    reverseIndices[i] = indices[i];
                    reverseIndices[i + 1] = indices[i + 2];
                    reverseIndices[i + 2] = indices[i + 1];
                }

                if (RbfxBridge.DynamicMeshCreate((uint)verts, reverseIndices, out backMesh)
                        == RbfxApiResult.Ok
                    && RbfxBridge.CreateNode(nodeName + "Back", out backNode) == RbfxApiResult.Ok
                    && RbfxBridge.NodeAttachStaticModel(backNode, out var backModel) == RbfxApiResult.Ok
                    && RbfxBridge.DynamicMeshAttachToStaticModel(backMesh, backModel) == RbfxApiResult.Ok
                    && TrackDrawn(backModel, false, "布", backMesh))
                {
                    // A separate back material is made only when BackShade is below 0.999;
                    // otherwise the back mesh shares the front material and no second handle is
                    // returned.
                    if (BackShade < 0.999f
                        && RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out var backMat)
                           == RbfxApiResult.Ok)
                    {
                        // Back colour priority is an explicit backRgb, then magenta when
                        // debugging, then the front colour darkened by BackShade, e.g. r = 0.8
                        // with BackShade 0.7 gives 0.56.
                        if (backRgb is { } c)
                            RbfxBridge.MaterialSetColorRgba(backMat, c.R, c.G, c.B, 1f);
                        else if (BackDebugColor)
                            RbfxBridge.MaterialSetColorRgba(backMat, 1f, 0f, 1f, 1f);
                        else
                            RbfxBridge.MaterialSetColorRgba(backMat,
                                r * BackShade, g * BackShade, b * BackShade, 1f);
                        RbfxBridge.MaterialSetCullMode(backMat, 1);
                        SetClothRoughness(backMat, roughness);
                        RbfxBridge.StaticModelSetMaterialHandle(backModel, backMat);
                        backMaterialOut = backMat;
                    }
                    else
                    {
                        RbfxBridge.StaticModelSetMaterialHandle(backModel, material);
                    }
                }
            }
            frontMaterial = material;
        }
        return (true, node, mesh, backNode, backMesh, frontMaterial, backMaterialOut);
    }

    /// <summary>粗さが指定されていればマテリアルへ Roughness を書き、Metallic を 0 にする。</summary>
    private static void SetClothRoughness(ulong material, float? roughness)
    {
        // A null roughness or a zero handle leaves the material untouched, so ClothRoughnessFor
        // returning null means the material keeps its own values.
        if (roughness is not { } r || material == 0) return;
        RbfxBridge.MaterialSetFloat(material, "Roughness", r);
        RbfxBridge.MaterialSetFloat(material, "Metallic", 0f);
    }

    /// <returns>素材ごとの粗さ。[ATOI_CLOTH_ROUGH_{ID}]、[ATOI_CLOTH_ROUGH]、ClothRoughnessById、
    /// 既定 0.85 の順に引く。負の値なら null（粗さを書かない）。</returns>
    public static float? ClothRoughnessFor(string id)
    {
        static float? Read(string name)
            => float.TryParse(Environment.GetEnvironmentVariable(name),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v : null;
        // For id "denim" this reads ATOI_CLOTH_ROUGH_DENIM, then ATOI_CLOTH_ROUGH, then the table,
        // then 0.85; an unset or unparsable variable falls through to the next source.
        var value = Read("ATOI_CLOTH_ROUGH_" + id.ToUpperInvariant())
                    ?? Read("ATOI_CLOTH_ROUGH")
                    ?? (ClothRoughnessById.TryGetValue(id, out var own) ? own : ClothRoughnessDefault);
        // Any negative value, e.g. ATOI_CLOTH_ROUGH=-1, turns roughness writing off.
        return value >= 0f ? value : null;
    }

    /// <summary>
    /// Builds a single mesh with no back copy; returns (ok, node, mesh, material), and material is
    /// 0 if DefaultGrey could not be loaded.
    /// </summary>
    private System.ValueTuple<bool, ulong, ulong, ulong>
        CreateDetailMesh(int verts, uint[] indices, string nodeName, float r, float g, float b,
            float? roughness)
    {
        ulong mesh = 0, node = 0;
        if (RbfxBridge.DynamicMeshCreate((uint)verts, indices, out mesh) != RbfxApiResult.Ok
            || RbfxBridge.CreateNode(nodeName, out node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok
            || !TrackDrawn(model, false, "布", mesh))
        {
            ReleaseCardParts(mesh, node);
            return (false, 0, 0, 0);
        }

        ulong material = 0;
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out var mat) == RbfxApiResult.Ok)
        {
            RbfxBridge.MaterialSetColorRgba(mat, r, g, b, 1f);
            // The fixed cull mode 1 matches the back faces of two-sided cloth, and roughness is
            // written the same way SetClothRoughness writes it.
            RbfxBridge.MaterialSetCullMode(mat, 1);
            if (roughness is { } rough)
            {
                RbfxBridge.MaterialSetFloat(mat, "Roughness", rough);
                RbfxBridge.MaterialSetFloat(mat, "Metallic", 0f);
            }
            RbfxBridge.StaticModelSetMaterialHandle(model, mat);
            material = mat;
        }
        return (true, node, mesh, material);
    }

    /// <summary>焼いた布をファイルから読んで置く。</summary>
    public System.ValueTuple<bool, string> AddBakedGarment(string path,
        float r, float g, float b)
    {
        try
        {
            // The label is the name of the folder that holds the file, e.g. ".../denim/bake.bin"
            // gives "denim", which also selects its roughness; the path itself is used if there is
            // no folder.
            return AddBakedGarment(ReadBake(path), Path.GetFileName(Path.GetDirectoryName(path))
                ?? path, r, g, b);
        }
        catch (Exception ex) { return (false, "焼いた布を読めない: " + ex.Message); }
    }

    /// <summary>焼いた布を置き、最初のフレームを書き込む。</summary>
    public System.ValueTuple<bool, string> AddBakedGarment(NorroRia.Bake.BakeData bake,
        string label, float r, float g, float b)
    {
        try
        {
            var verts = bake.Verts;
            var indices = bake.Indices;

            // The index comes from the count before adding, so the first clone is named
            // "{_name}Baked0" and later names stay unique while the list only grows.
            var name = $"{_name}Baked{_bakedGarments.Count}";
            var (okStatic, node, mesh, backNode, backMesh, material, backMaterial)
                = CreateClothMeshes(verts, indices, name, r, g, b,
                    roughness: ClothRoughnessFor(label));
            if (!okStatic)
                return (false, "焼いた布を出せない（err=" + RbfxBridge.GetLastError() + "）");
            // Both nodes go through PlaceActorNode; a back node of 0 is passed as well when
            // one-sided cloth made none.
            PlaceActorNode(node); PlaceActorNode(backNode);

            var clone = new BakedGarment
            {
                Node = node, Mesh = mesh, BackNode = backNode, BackMesh = backMesh,
                Material = material, BackMaterial = backMaterial,
                Id = label, Bake = bake,
                Buffer = new RbfxVector3[bake.Verts],
            };
            _bakedGarments.Add(clone);
            // 初回は t=0 のフレームを書く。
            WriteBakeFrame(clone.Bake, 0.0, clone.Buffer, clone.Mesh);
            // The back mesh has the same vertices and only a flipped winding, so the same buffer
            // serves both faces.
            if (clone.BackMesh != 0) RbfxBridge.DynamicMeshSetPositions(clone.BackMesh, clone.Buffer);
            // The write counters and the pose serial record that cloth was written for the current
            // pose; bones are snapshotted only when the draw probe is on.
            _clothWrites++;
            _writtenMeshes.Add(clone.Mesh);
            _writtenMeshes.Add(clone.BackMesh);
            _clothWritePose = _poseSerial;
            if (DrawProbeOn) { _clothWriteBones = SnapBones(); _clothWriteSeconds = 0.0; }

            return (true, $"焼いた布 {label}：頂点 {bake.Verts}・{bake.Frames} フレーム");
        }
        catch (Exception ex) { return (false, "焼いた布を出せない: " + ex.Message); }
    }

    /// <summary>座った形の布を置き、人体のスキニング行列で骨ごと運ぶ。</summary>
    public System.ValueTuple<bool, string> AddHeldGarment(NorroRia.Bake.BakeData settled,
        float[] restA, int[] idx, float[] w, string label, float r, float g, float b)
    {
        if (BodyPose is null)
            return (false, "座った形の布 " + label + "：体のスキニングが無い");
        // Reuses the baked path to create the meshes and write the settled t=0 shape; the clone
        // just added is then the last entry in _bakedGarments.
        var r0 = AddBakedGarment(settled, label, r, g, b);
        if (!r0.Item1) return r0;
        var cloth = _bakedGarments[^1];
        cloth.HeldRest = restA; cloth.HeldIdx = idx; cloth.HeldW = w;
        cloth.HeldScratch = new float[restA.Length];

        // ATOI_HELD_ROUGH overrides the roughness already set from the label, defaulting to 0.85;
        // a negative value leaves the earlier setting in place.
        var rough = float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_HELD_ROUGH"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var rg) ? rg : HeldClothRoughness;
        if (rough >= 0f)
            foreach (var m in new[] { cloth.Material, cloth.BackMaterial })
                if (m != 0)
                {
                    RbfxBridge.MaterialSetFloat(m, "Roughness", rough);
                    RbfxBridge.MaterialSetFloat(m, "Metallic", 0f);
                }

        // Writes the first held frame straight away with the current skin matrices, replacing the
        // settled positions written by AddBakedGarment.
        WriteHeld(cloth, BodyPose.SkinMatricesAppSpace());
        return (true, $"座った形を骨で運ぶ布 {label}：頂点 {settled.Verts}");
    }

    private void WriteHeld(BakedGarment held, float[] M)
    {
        // The scratch array holds three floats per vertex, x, y and z, matching the length of the
        // rest array.
        var pos = held.HeldScratch;
        LightGarments.SkinFrame(held.HeldRest, held.HeldIdx, held.HeldW, M, 0, pos, 0, -1);
        // Unpacks the packed x, y, z floats into RbfxVector3 entries, e.g. vertex 2 reads pos[6],
        // pos[7] and pos[8].
        for (int i = 0; i < held.Buffer.Length; i++)
            held.Buffer[i] = new RbfxVector3 { X = pos[i * 3], Y = pos[i * 3 + 1], Z = pos[i * 3 + 2] };
        RbfxBridge.DynamicMeshSetPositions(held.Mesh, held.Buffer);
    }

    /// <summary>
    /// Pants lines are off unless the variable is exactly "1".
    /// </summary>
    private static bool PantsLinesOn
        => Environment.GetEnvironmentVariable("ATOI_PANTS_LINES") == "1";
    /// <summary>
    /// Jacket details are on by default and are turned off only by the exact value "0".
    /// </summary>
    private static bool JacketDetailsOn
        => Environment.GetEnvironmentVariable("ATOI_JACKET_DETAILS") != "0";
}
