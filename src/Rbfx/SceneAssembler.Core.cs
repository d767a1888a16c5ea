/*
 * The core of one actor: the body node and its AnimatedModel, the seed it was built from and the
 * skinning that follows it, the garment, wig and bangs handles, and the placement of every actor
 * node on the stage. LoadBodyAsync builds the body from a pattern (face seed, optional hidden
 * skin, mdl conversion, face and body materials, rest pose, morphs, ears, elbow shapes) after
 * DestroyBody has taken down whatever stood before. HideDrawn, ProbeDrawn and
 * SetHiddenBodyTriangles report and steer what is drawn; UpdateGroundShadow places the actor's
 * shadow plate on the shared stage set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Pattern;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>
    /// Reads every tunable from environment variables once, the first time the type is used, so a
    /// changed variable counts only in a new process. HatFlipFixOn and FaceAlbedoLazy further down
    /// read their variables again on each access.
    /// </summary>
    static SceneAssembler()
    {
        // A switch is on for exactly "1" and off for exactly "0". Any other text, such as "true"
        // or " 1", and an unset variable all give the default.
        static bool On(string name, bool byDefault) => Environment.GetEnvironmentVariable(name) switch
        {
            "1" => true,
            "0" => false,
            _ => byDefault,
        };
        // Parses with the invariant culture so "0.3" reads the same on a device whose locale uses
        // a decimal comma. An unset or unparsable value gives the default.
        static float Num(string name, float byDefault) =>
            float.TryParse(Environment.GetEnvironmentVariable(name), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : byDefault;

        GroundLift = On("ATOI_GROUND_LIFT", true);
        // The shadow plate is fitted to these bones. UpdateGroundShadow skips any the body lacks
        // and does nothing only when none of the four is found.
        ShadowFootBones = new[] { "Foot_L", "Foot_R", "Toe_L", "Toe_R" };
        // A static semaphore with one slot, so at most one caller across all SceneAssembler
        // instances holds it at a time.
        s_plainAlbedoGate = new System.Threading.SemaphoreSlim(1, 1);
        // Falls back to 0.3 when the variable is unset or unparsable, like the two shades below
        // with their own defaults.
        WigPushGapCm = Num("EVSALIA_WIG_PUSH_GAP", 0.3f);
        BackShade = Num("ATOI_CLOTH_BACK_SHADE", 0.7f);
        FrillBackShade = Num("ATOI_FRILL_BACK_SHADE", 0.92f);
        // Ordinal keys make lookups case-sensitive, so "Denim" finds no entry.
        ClothRoughnessById = new Dictionary<string, float>(StringComparer.Ordinal)
        {
            ["denim"] = 0.9f,
            ["jacket"] = 0.8f,
            ["tshirt"] = 0.85f,
        };
        // "a,b" in seconds selects the scene time range whose live cloth stages are dumped.
        var dump = Environment.GetEnvironmentVariable("ATOI_LIVE_STAGE_DUMP")?.Split(',');
        // Both parts must parse for a range to exist. One value, three values or one bad number
        // leaves LiveStageDump null. "12.5,14" gives (12.5, 14). The two numbers are kept in the
        // order given.
        LiveStageDump = dump is { Length: 2 }
                        && double.TryParse(dump[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d0)
                        && double.TryParse(dump[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d1)
            ? (d0, d1) : null;
        // The parsed float is truncated toward zero, so "2.9" gives 2 and an unset variable gives
        // 0.
        CardsRepeat = (int)Num("ATOI_CARDS_REPEAT", 0f);
        HeelTiltOn = On("ATOI_HEEL_TILT", true);
        // ApplyHeelTilt pairs entry i here with entry i of HeelToeBones, so both arrays must list
        // the sides in the same order and have the same length.
        HeelFootBones = new[] { "Foot_L", "Foot_R" };
        HeelToeBones = new[] { "Toe_L", "Toe_R" };
        ElbowProbeOn = On("ATOI_ELBOW_PROBE", false);
        ElbowDumpOn = On("ATOI_ELBOW_DUMP", false);
        GazeOn = On("ATOI_GAZE", true);
        TeethDebug = On("ATOI_TEETH_DEBUG", false);
        MouthProbe = On("ATOI_MOUTH_PROBE", false);
        TeethProbeUploadOnce = On("ATOI_TEETH_UPLOAD_ONCE", false);
        TeethProbeHide = On("ATOI_TEETH_HIDE", false);
        MouthMerged = On("ATOI_MOUTH_MERGED", true);
        DefaultTeethShade = MouthAtlas.Shade.Default;
        // Parse falls back to DefaultTeethShade, so that value must be set on the line above
        // first.
        TeethShade = MouthAtlas.Shade.Parse(Environment.GetEnvironmentVariable("ATOI_TEETH_SHADE"), DefaultTeethShade);
    }

    // ===================================================================
    // 体の状態
    // ===================================================================

    /// <summary>体のノードに付けた AnimatedModel（無ければ 0）。</summary>
    public ulong BodyModel { get; private set; }

    /// <summary>読み込んだ体の型紙（無ければ null）。</summary>
    public BodyMeshLoader.BodyPattern? Pattern { get; private set; }

    /// <summary>体のノードとモデルがそろっているか。</summary>
    public bool HasBody => RbfxSceneUtilities.IsHandleValid(BodyNode) && BodyModel != 0;

    /// <summary>頭の骨のノード（体が無ければ 0）。</summary>
    public ulong HeadNode => BoneNodes.TryGetValue("Head", out var head) ? head : 0;

    /// <summary>体自身のスキニング（EnsureBodyPose が作る）。</summary>
    public SkinnedPose? BodyPose { get; private set; }

    /// <summary>体のシードの頂点・三角形・重み（EnsureBodyPose が読む）。</summary>
    public BodySeedSkin.Result? BodySkin { get; private set; }

    /// <summary>いま体のモデルの元になっているシード。</summary>
    public string? LoadedSeedPath { get; private set; }

    /// <summary>顔のメッシュの元（顔の無い体なら null）。</summary>
    public FaceMeshSource? FaceSource => _faceSource;

    /// <summary>描かない体の三角形（三角形ごとに 1 つ）。null なら全部描く。</summary>
    public bool[]? HiddenBodyTriangles { get; private set; }

    // ===================================================================
    // 服とカツラのハンドル
    // ===================================================================

    public GarmentOnBody.Built? Garment { get; private set; }
    public ulong GarmentNode { get; private set; }
    public ulong GarmentModel { get; private set; }
    public SkinnedPose? GarmentPose { get; private set; }
    /// <summary>
    /// A new assembler starts in skinned display until something sets another mode.
    /// </summary>
    public GarmentDisplay GarmentDisplayMode { get; private set; } = GarmentDisplay.Skinned;
    public double GarmentUpdateMs { get; private set; }

    /// <summary>
    /// Each wig and bangs handle is 0 while nothing of that kind is attached.
    /// </summary>
    public ulong WigNode { get; private set; }
    public ulong WigModel { get; private set; }
    public ulong WigMaterial { get; private set; }
    public ulong BangsNode { get; private set; }
    public ulong BangsMaterial { get; private set; }

    /// <summary>帽子の裏返りの直しを使うか（ATOI_HAT_FLIP_FIX=0 で切る）。</summary>
    public static bool HatFlipFixOn => Environment.GetEnvironmentVariable("ATOI_HAT_FLIP_FIX") != "0";

    /// <summary>陰影を平坦にした顔の絵を、体を組んだ後で作るか（ATOI_FACE_ALBEDO_LAZY=1）。</summary>
    public static bool FaceAlbedoLazy => Environment.GetEnvironmentVariable("ATOI_FACE_ALBEDO_LAZY") == "1";

    /// <summary>影の板を共有する舞台と、この演者の板の番号。</summary>
    private StageSetBuilder? _stageSet;
    /// <summary>
    /// Index of this actor's plate in the shared stage set. It is passed to
    /// StageSetBuilder.UpdateGroundShadow on every update.
    /// </summary>
    private int _shadowSlot;

    // ===================================================================
    // 体を読む・消す
    // ===================================================================

    /// <summary>
    /// 体を組み立てる。前の体は消してから作る。garmentId を渡すと服の下の肌を外したシードで、
    /// hiddenBody を渡すとその三角形を外したシードで作る。
    /// </summary>
    public async Task<(bool Ok, string Message)> LoadBodyAsync(
        BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData? face,
        MakeupSettingStore.SettingEntry? makeup, float referenceHipHeightCm,
        Action? reset = null, Action<string>? progress = null,
        string? garmentId = null, bool[]? hiddenBody = null)
    {
        // The using declaration disposes the gate on every return path, so it stays held across
        // all awaits until the method leaves.
        using var gate = await WorkDirGate.EnterAsync(_name, "体を読む", _log);
        // Abandoned is checked again after each await, because the 3D side may be reinitialised
        // while waiting. Each check returns before any new node is made.
        if (Abandoned) return (false, "組み立ての途中で 3D を初期化し直したのでやめた");
        var sw = Stopwatch.StartNew();
        // Teardown comes before any new body exists, so a load that fails later leaves no body at
        // all rather than the previous one.
        DestroyBody();
        // The caller's reset runs after teardown, when every body handle is already 0.
        reset?.Invoke();

        // The work directory is the lowercased name plus "_body" under the cache directory.
        // "Actor1" gives "actor1_body".
        var workDir = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_body");
        Directory.CreateDirectory(workDir);
        progress?.Invoke("体の元（シード）を用意しています…");
        // PrepareFaceSeedAsync supplies the seed path, the face texture, the note, a cache key
        // and, when one exists, a cached mdl path.
        var (seedPath, faceTexture, faceNote, cacheKey, cachedMdl) =
            await PrepareFaceSeedAsync(pattern, face, makeup, workDir, progress);
        if (Abandoned) return (false, "組み立ての途中で 3D を初期化し直したのでやめた");

        // 服の下の肌を外す（外したシードは控えに入れない）
        bool[]? hidden = null;
        string hiddenNote = "";
        // A garmentId wins over hiddenBody when both are given. Either branch replaces seedPath
        // with a trimmed seed in the work directory.
        if (garmentId is not null)
            (seedPath, hidden, hiddenNote) = WriteSeedWithoutHiddenSkin(pattern, seedPath, garmentId, workDir);
        else if (hiddenBody is not null)
            (seedPath, hidden, hiddenNote) = WriteSeedWithout(pattern, seedPath, hiddenBody, workDir);
        // A trimmed seed no longer matches the cached mdl, so the cache hit is dropped and
        // conversion runs.
        if (hidden is not null) cachedMdl = null;
        if (hiddenNote.Length > 0) _log($"[{_name}] {hiddenNote}");

        string mdlPath;
        // A cached mdl is used only while its file still exists. Otherwise the seed is converted
        // again.
        if (cachedMdl is not null && File.Exists(cachedMdl))
            mdlPath = cachedMdl;
        else
        {
            progress?.Invoke("体のモデルに変換しています…");
            string? prepared = null, prepMsg = null;
            using (OpSpans.Measure("体の変換（シード→mdl）"))
            {
                // The conversion runs on a worker thread. Its out values come back through
                // captured locals, since out parameters cannot leave the lambda.
                var ok = await Task.Run(() =>
                {
                    var done = BodyMeshLoader.TryPrepareMdl(seedPath, null,
                        Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed"),
                        out var m, out var e);
                    prepared = m; prepMsg = e;
                    return done;
                });
                // Returning here disposes the measure span and the gate. No node has been created
                // yet.
                if (!ok) return (false, "人体読込失敗: " + prepMsg);
            }
            // The path is taken from TryPrepareMdl's out value on its success branch.
            mdlPath = prepared!;
            // Only full seeds with a face and a cache key are saved. A mdl built from trimmed skin
            // is never stored. A missing makeup is recorded as "-".
            if (cacheKey is not null && hidden is null && face is not null)
                BodySeedCache.Save(cacheKey, seedPath, mdlPath, pattern.BodyId, face.FaceId,
                    makeup?.SettingId ?? "-", _log);
        }
        if (Abandoned) return (false, "組み立ての途中で 3D を初期化し直したのでやめた");

        // On failure nothing below has been assigned, so every body property stays as DestroyBody
        // left it.
        if (!WigAttacher.TryCreateAnimatedBodyNode(_name + "Body", mdlPath, out var node, out var model, _log))
            return (false, "人体読込失敗: AnimatedModel を作れない（err=" + RbfxBridge.GetLastError() + "）");
        BodyNode = node;
        BodyModel = model;
        Pattern = pattern;
        LoadedSeedPath = seedPath;
        HiddenBodyTriangles = hidden;
        // The tag joins body id, face name and makeup name with "|", using "-" for an absent part,
        // for example "B01|FaceA|-".
        BodyTag = $"{pattern.BodyId}|{face?.DisplayName ?? "-"}|{makeup?.Name ?? "-"}";
        // The animated model keeps updating even while out of view.
        RbfxBridge.AnimatedModelSetUpdateInvisible(BodyModel, 1);
        // A view mask of 0 keeps the body out of every camera while it still exists and animates.
        if (Environment.GetEnvironmentVariable("ATOI_VIDEO_NOBODY") == "1")
            RbfxBridge.AnimatedModelSetViewMask(BodyModel, 0x0);
        // Registering the model lets ProbeDrawn count it.
        TrackDrawn(BodyModel, true, "体");
        // The body node takes the current stand point, yaw and lift from _actorPlace.
        PlaceActorNode(BodyNode);

        // 顔の絵と体の色
        FaceNote = faceNote;
        // Index of the face geometry, or negative when there is none. SetHiddenBodyTriangles uses
        // it to pick the other geometry.
        _bodyGeometryIndex = FaceOnBody.FindFaceGeometry(BodyModel);
        if (faceTexture is not null && _bodyGeometryIndex >= 0)
        {
            // The tick count makes each load's copy a new file path.
            var copy = Path.Combine(workDir, $"face_{DateTime.UtcNow.Ticks}.png");
            GlossSidecar.CopyWith(faceTexture, copy);
            var xml = FaceOnBody.PrepareFaceMaterial(copy, false);
            // The face material is tried only when the vertex colour step succeeded, because ||
            // stops at the first failure. Either failure logs the message of the step that failed,
            // and the body is kept.
            if (!FaceOnBody.ApplyBodyVertexColor(BodyModel, _bodyGeometryIndex, workDir, null, out var bodyMsg)
                || !FaceOnBody.ApplyFaceMaterial(BodyModel, _bodyGeometryIndex, xml, out bodyMsg))
                _log($"[{_name}] 顔テクスチャーを貼れなかった: {bodyMsg}");
        }
        // A face mesh that cannot be read is logged and left null. The load still succeeds.
        try { _faceSource = face is null ? null : FaceMeshSource.Load(seedPath); }
        catch (Exception ex) { _faceSource = null; _log($"[{_name}] 顔のメッシュを読めない: {ex.Message}"); }

        // 骨・モーフ・耳・肘
        CaptureRest(seedPath, referenceHipHeightCm);
        MorphNames = FaceMorphWeights.Names(BodyModel);
        EnsureBodyPose();
        // The head's width sets the scale of the ears and the wig, as it does for the seed.
        HeadWidthScale = WigAttacher.HeadWidthScale(BodyMeshLoader.TryMeasureHeadWidthCm(seedPath, "Head"));
        var inputs = EarAttacher.ReadInputs(seedPath, HeadWidthScale, _log);
        _headShapeKey = face is not null ? inputs.HeadShapeKey : null;
        // Both lists are emptied so only ears from this body are kept and tracked.
        EarNodes.Clear();
        EarModels.Clear();
        if (EarAttacher.TryAttach(BodyNode, UnitsPerMeter, HeadWidthScale, inputs.SkinLinear, workDir,
                EarNodes, _log, inputs.ShiftCm, EarModels, inputs.Fit, BodyPose, null))
            foreach (var ear in EarModels) TrackDrawn(ear);
        PrepareElbowMorphs(seedPath, true);
        if (ModestyCover.CoverEnabled) AttachModestyCover(ModestyCover.PlanForSeed(seedPath, _log));

        progress?.Invoke("体を出した");
        // The report reads like "人体 B01：note（532ms）", with "／" and the trim note appended when
        // skin was removed.
        var message = $"人体 {pattern.BodyId}：{faceNote}（{sw.ElapsedMilliseconds}ms）"
                      + (hiddenNote.Length > 0 ? "／" + hiddenNote : "");
        return (true, message);
    }

    /// <summary>体と、それに付けた物（耳・カツラ・服・殻・カード・口）を全部外す。</summary>
    public void DestroyBody()
    {
        // Everything hung on the body is removed first, then the body node itself.
        RemoveGarment();
        RemoveWig();
        RemoveShells();
        RemoveCards();
        DestroyMouth();
        DetachModestyCover();
        EarAttacher.Detach(EarNodes);
        EarModels.Clear();
        DropPreparedMaterials();
        // The node is destroyed only if its handle is still valid, but the handles are zeroed in
        // every case.
        if (RbfxSceneUtilities.IsHandleValid(BodyNode)) RbfxBridge.DestroyNode(BodyNode);
        BodyNode = 0;
        BodyModel = 0;
        Pattern = null;
        BodyPose = null;
        BodySkin = null;
        LoadedSeedPath = null;
        HiddenBodyTriangles = null;
        _faceSource = null;
        _headShapeKey = null;
        _bodyMdlIndices = null;
        _bodyGeometryIndex = -1;
        _comboInfo = null;
        _comboInfoHidden = null;
        _elbow = null;
        _elbowMorphIndex = null;
        _elbowWeights = null;
        _mouthFailed = false;
        // A new list replaces the old one, so a list handed out earlier keeps its contents.
        MorphNames = new List<string>();
        Rest.Clear();
        BoneNodes.Clear();
        ResetGaze();
        _heelWritten.Clear();
        _heelDelta.Clear();
        _liveWritten.Clear();
        _drawn.Clear();
        _drawnKind.Clear();
        _hiddenMasks.Clear();
        _meshOfModel.Clear();
        _modelOfMesh.Clear();
        _writtenMeshes.Clear();
        // Zeroing the tracked body node makes the next UpdateGroundShadow measure a fresh ankle
        // rest height.
        _shadowBodyNode = 0;
        // With the stage set dropped, no shadow is drawn for a later body until ShareStageSet is
        // called again.
        _stageSet = null;
        GroundShadowNow = null;
        // Puts back the Zone fog, ambient and bounds that ShareStageSet changed, if it changed
        // them.
        RestoreZone();
        FaceNote = "";
        BodyTag = "";
        HeadWidthScale = 1f;
    }

    // ===================================================================
    // 置き場所
    // ===================================================================

    /// <summary>向き（度、Y 軸まわり）を rbfx の回転にする。</summary>
    internal static RbfxQuaternion PlaceRotation(float yawDeg)
    {
        // Degrees become radians about +Y, so 90 gives π/2.
        var q = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yawDeg * MathF.PI / 180f);
        // RbfxQuaternion is built W first, while System.Numerics keeps X, Y, Z, W, so the
        // components are reordered here.
        return new RbfxQuaternion(q.W, q.X, q.Y, q.Z);
    }

    /// <summary>演者のノードを立ち位置（m）・向き・持ち上げ（cm）へ置く。無効なノードは触らない。</summary>
    private void PlaceActorNode(ulong node)
    {
        if (!RbfxSceneUtilities.IsHandleValid(node)) return;
        var p = _actorPlace;
        // X and Z are metres scaled by UnitsPerMeter. With UnitsPerMeter 100, XM 1.5 becomes 150.
        // Y is ActorLiftCm used without scaling.
        RbfxBridge.NodeSetPosition(node, new RbfxVector3(p.XM * UnitsPerMeter, (float)ActorLiftCm, p.ZM * UnitsPerMeter));
        RbfxBridge.NodeSetRotation(node, PlaceRotation(p.YawDeg));
    }

    /// <summary>
    /// ノードのアプリ座標（X を反転した cm）の点を世界の座標へ。ノードの変換を読めなければ null。
    /// </summary>
    public static Vector3? AppLocalToWorld(ulong node, Vector3 local)
    {
        if (!TryGetWorldTransform(node, out var origin, out var rot, out var scale)) return null;
        // X is negated into node space, then the point is scaled, rotated and moved by the origin.
        // Local (2,0,0) at origin (0,0,0) with identity rotation and scale 1 lands at (-2,0,0).
        return origin + Vector3.Transform(new Vector3(-local.X, local.Y, local.Z) * scale, rot);
    }

    /// <summary>体の今の姿勢を世界の座標で（体が無ければ null）。</summary>
    public Vector3[]? BodyPoseWorld()
    {
        if (BodyPose is null) return null;
        if (!TryGetWorldTransform(BodyNode, out var origin, out var rot, out var scale)) return null;
        // Every vertex of the evaluated pose gets the same app-to-world conversion as
        // AppLocalToWorld, with one transform read for the whole array.
        var local = BodyPose.Evaluate();
        var world = new Vector3[local.Length];
        for (int i = 0; i < local.Length; i++)
            world[i] = origin + Vector3.Transform(new Vector3(-local[i].X, local[i].Y, local[i].Z) * scale, rot);
        return world;
    }

    // ===================================================================
    // 描くもの
    // ===================================================================

    /// <summary>描いているモデルの見える印を控えてから 0 にする（控えは BuildHidden を切ると戻る）。</summary>
    private void HideDrawn(ulong model, bool animated)
    {
        // A model already recorded is skipped, so its saved mask is the real one and not the 0
        // written here.
        if (model == 0 || _hiddenMasks.ContainsKey(model)) return;
        var rc = animated
            ? RbfxBridge.AnimatedModelGetViewMask(model, out var mask)
            : RbfxBridge.StaticModelGetViewMask(model, out mask);
        // If the mask cannot be read, the model is neither recorded nor hidden.
        if (rc != 0) return;
        _hiddenMasks[model] = (mask, animated);
        if (animated) RbfxBridge.AnimatedModelSetViewMask(model, 0x0);
        else RbfxBridge.StaticModelSetViewMask(model, 0x0);
    }

    /// <summary>いま何がどれだけ描かれ、布と殻がいつの姿勢で書かれたかを数える。</summary>
    public DrawProbe ProbeDrawn()
    {
        int cloth = 0, clothDrawn = 0, clothUnwritten = 0, shells = 0, shellsDrawn = 0, cards = 0, cardsDrawn = 0;
        bool wigDrawn = false;
        foreach (var (model, animated) in _drawn)
        {
            // A model with no recorded kind gets a null kind and falls into no category.
            _drawnKind.TryGetValue(model, out var kind);
            var drawn = ModelDrawn(model, animated);
            switch (kind)
            {
                case "布":
                    cloth++;
                    if (drawn)
                    {
                        clothDrawn++;
                        // Counts cloth that is visible but whose mesh was never written with a
                        // pose.
                        if (_meshOfModel.TryGetValue(model, out var mesh) && !_writtenMeshes.Contains(mesh)) clothUnwritten++;
                    }
                    break;
                case "殻":
                    shells++;
                    if (drawn) shellsDrawn++;
                    break;
                case "カード":
                    cards++;
                    if (drawn) cardsDrawn++;
                    break;
            }
        }
        if (WigModel != 0) wigDrawn = ModelDrawn(WigModel);
        var earsDrawn = EarModels.Count(m => ModelDrawn(m));
        var bodyDrawn = HasBody && ModelDrawn(BodyModel, true);
        // How far the first cloth node stands from the body node; NaN without cloth or a readable position.
        double gap = double.NaN;
        // The first live garment is preferred, then the first baked one, then the single
        // GarmentNode.
        var clothNode = _liveGarments.FirstOrDefault()?.Node ?? _bakedGarments.FirstOrDefault()?.Node ?? GarmentNode;
        if (HasBody && RbfxSceneUtilities.IsHandleValid(clothNode)
            && RbfxBridge.NodeGetWorldPosition(BodyNode, out var bp) == 0
            && RbfxBridge.NodeGetWorldPosition(clothNode, out var cp) == 0)
            gap = Vector3.Distance(new Vector3(bp.X, bp.Y, bp.Z), new Vector3(cp.X, cp.Y, cp.Z));
        // Stale means drawn pieces were last written at a pose serial other than the current one.
        // ClothWrites counts only writes since the cloth was created.
        return new DrawProbe(
            Hidden: _buildHidden || _hiddenMasks.Count > 0,
            HasBody: HasBody,
            BodyDrawn: bodyDrawn,
            SkinCut: HiddenBodyTriangles is { } h && h.Any(x => x),
            Cloth: cloth,
            ClothDrawn: clothDrawn,
            ClothWrites: _clothWrites - _clothWritesAtCreate,
            ClothDrawnUnwritten: clothUnwritten,
            ClothStale: clothDrawn > 0 && _clothWritePose != _poseSerial,
            ShellStale: shellsDrawn > 0 && _shellWritePose != _poseSerial,
            ClothBonesMovedCm: BonesMovedCm(_clothWriteBones, skipFeet: true),
            ShellBonesMovedCm: BonesMovedCm(_shellWriteBones),
            Shells: shells,
            ShellsDrawn: shellsDrawn,
            Cards: cards,
            CardsDrawn: cardsDrawn,
            WigDrawn: wigDrawn,
            Ears: EarModels.Count,
            EarsDrawn: earsDrawn,
            ClothBodyGapCm: gap);
    }

    /// <summary>
    /// 描かない体の三角形を差し替える（null で全部描く）。体のモデルの添字を書き直し、
    /// 成否と報告文を返す。
    /// </summary>
    public (bool Ok, string Message) SetHiddenBodyTriangles(bool[]? hidden)
    {
        if (!HasBody) return (false, "体が無い");
        // A no-op only for the very same array instance. A different array with equal contents
        // still rewrites the indices.
        if (ReferenceEquals(hidden, HiddenBodyTriangles)) return (true, "変わらない");
        if (_bodyGeometryIndex < 0) _bodyGeometryIndex = FaceOnBody.FindFaceGeometry(BodyModel);
        // The body geometry is the one not holding the face: 1 when the face is geometry 0,
        // otherwise 0. A face index of -1 gives 0.
        var bodyGeometry = (uint)(_bodyGeometryIndex == 0 ? 1 : 0);
        // The model's original indices are read once per body and kept. Every later call starts
        // from this full list, not from the masked indices now on the model.
        if (_bodyMdlIndices is null)
        {
            if (RbfxBridge.AnimatedModelGetGeometryDataHandle(BodyModel, bodyGeometry, out var handle) != 0)
                return (false, "体の添字を読めない（err=" + RbfxBridge.GetLastError() + "）");
            try
            {
                if (RbfxBridge.GeometryDataGetIndices(handle, out var all) != 0)
                    return (false, "体の添字を読めない（err=" + RbfxBridge.GetLastError() + "）");
                _bodyMdlIndices = all.ToList();
            }
            finally { RbfxBridge.GeometryDataRelease(handle); }
        }
        var source = _bodyMdlIndices;
        // One flag is needed per triangle, so 300 indices need exactly 100 flags.
        if (hidden is not null && hidden.Length * 3 != source.Count)
            return (false, $"三角形の数が合わない（体 {source.Count / 3}・指定 {hidden.Length}）");
        // Hidden triangles are collapsed onto their first corner, so the index count of the model
        // never changes and a later mask can bring them back.
        var scratch = _hiddenIndexScratch is { } s && s.Length == source.Count ? s : new uint[source.Count];
        _hiddenIndexScratch = scratch;
        for (int t = 0; t < source.Count / 3; t++)
        {
            var a = source[t * 3];
            var hide = hidden is not null && hidden[t];
            // A hidden triangle such as (7,8,9) becomes (7,7,7), which has no area and draws
            // nothing.
            scratch[t * 3] = a;
            scratch[t * 3 + 1] = hide ? a : source[t * 3 + 1];
            scratch[t * 3 + 2] = hide ? a : source[t * 3 + 2];
        }
        var rc = RbfxBridge.AnimatedModelSetGeometryIndices(BodyModel, bodyGeometry, scratch);
        if (rc != RbfxApiResult.Ok)
            return (false, "体の添字を書けない（err=" + RbfxBridge.GetLastError() + "）");
        // The new mask is recorded only after the model accepted the indices.
        HiddenBodyTriangles = hidden;
        return (true, hidden is null ? "体を全部描く" : $"描かない三角形 {hidden.Count(x => x)}/{hidden.Length}");
    }

    // ===================================================================
    // 服の骨
    // ===================================================================

    /// <summary>スキニングした服の骨を、体の同じ名前の骨に合わせる（位置・回転・大きさ）。</summary>
    public void SyncGarmentBones()
    {
        // Local position, rotation and scale are copied one by one. Bones the body lacks, or
        // values that cannot be read, are skipped each on its own.
        if (GarmentBoneNodes.Count == 0) return;
        foreach (var (name, garmentBone) in GarmentBoneNodes)
        {
            if (!BoneNodes.TryGetValue(name, out var bodyBone)) continue;
            if (RbfxBridge.NodeGetPosition(bodyBone, out var p) == 0) RbfxBridge.NodeSetPosition(garmentBone, p);
            if (RbfxBridge.NodeGetRotation(bodyBone, out var q) == 0) RbfxBridge.NodeSetRotation(garmentBone, q);
            if (RbfxBridge.NodeGetScale(bodyBone, out var s) == 0) RbfxBridge.NodeSetScale(garmentBone, s);
        }
    }

    /// <summary>体と服の同じ名前の骨の向きの差（度）の最大。top は 1 度を超えてずれている骨とその差。</summary>
    public double BodyGarmentPoseDiff(out List<(string Name, double Ang)> top)
    {
        top = new();
        double max = 0;
        foreach (var (name, garmentBone) in GarmentBoneNodes)
        {
            if (!BoneNodes.TryGetValue(name, out var bodyBone)) continue;
            if (RbfxBridge.NodeGetWorldRotation(bodyBone, out var a) != 0
                || RbfxBridge.NodeGetWorldRotation(garmentBone, out var b) != 0) continue;
            // The rbfx X, Y, Z, W fields are mapped into System.Numerics quaternions before
            // measuring the angle.
            var d = Motion.MotionRetargeter.AngleDeg(new Quaternion(a.X, a.Y, a.Z, a.W), new Quaternion(b.X, b.Y, b.Z, b.W));
            // The list keeps bones in traversal order, not sorted by difference.
            if (d > 1.0) top.Add((name, d));
            max = Math.Max(max, d);
        }
        return max;
    }

    /// <summary>服の骨と体の骨の静止の向きを比べて記録に書く。</summary>
    private void CompareSkeletons()
    {
        // When the bone count cannot be read, nothing is compared or logged.
        if (GarmentModel == 0 || RbfxBridge.AnimatedModelGetBoneCount(GarmentModel, out uint count) != RbfxApiResult.Ok)
            return;
        var bones = new SkeletonScope
        {
            @global = new Dictionary<string, Quaternion>(),
            names = new string[count],
            parents = new int[count],
            local = new Dictionary<string, (Quaternion Rotation, Vector3 TranslationMeters)>(),
        };
        for (uint i = 0; i < count; i++)
        {
            RbfxBridge.AnimatedModelGetBoneNameByIndex(GarmentModel, i, out string name);
            // A null name becomes "", so dictionary lookups below never see null.
            bones.names[i] = name ?? "";
            RbfxBridge.AnimatedModelGetBoneParentIndexByIndex(GarmentModel, i, out bones.parents[i]);
            // Only bones with a garment node and readable rotation and position enter local, with
            // the position divided by UnitsPerMeter into metres.
            if (GarmentBoneNodes.TryGetValue(bones.names[i], out var node)
                && RbfxBridge.NodeGetRotation(node, out var q) == 0 && RbfxBridge.NodeGetPosition(node, out var p) == 0)
                bones.local[bones.names[i]] = (new Quaternion(q.X, q.Y, q.Z, q.W), new Vector3(p.X, p.Y, p.Z) / UnitsPerMeter);
        }
        int compared = 0, missing = 0;
        float worst = 0f;
        string worstBone = "";
        for (int i = 0; i < count; i++)
        {
            // Garment bones with no entry in the body's Rest count as missing.
            if (!Rest.TryGetValue(bones.names[i], out var rest)) { missing++; continue; }
            // GlobalRotation builds each bone's global rotation from its parents in the scope.
            var g = GlobalRotation(i, ref bones);
            var d = Motion.MotionRetargeter.AngleDeg(g, rest.Global);
            compared++;
            if (d > worst) { worst = d; worstBone = bones.names[i]; }
        }
        _log($"[{_name}] 服の骨と体の骨: {compared} 本を比べた・体に無い骨 {missing} 本・静止の向きの差 最大 {worst:F3}°（{worstBone}）");
    }

    /// <summary>
    /// 服の頂点ごとの型紙の名前。資産のパネル見取り図（panel_uv_layout.json）の各パネルの頂点を、
    /// パネルの名前（無ければ panel 番号）で埋める。2 枚に出る頂点は先のパネル。見取り図が無ければ空。
    /// </summary>
    private static string[] ReadPanelNames(GarmentOnBody.Asset asset, int vertexCount)
    {
        var layoutPath = Path.Combine(asset.Dir, "panel_uv_layout.json");
        // With no layout file the result is empty, not an array of empty names.
        if (!File.Exists(layoutPath)) return Array.Empty<string>();
        var names = new string[vertexCount];
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(layoutPath));
            int k = 0;
            foreach (var panel in doc.RootElement.GetProperty("panels").EnumerateArray())
            {
                // A panel with no name or an empty name gets "panel" plus its position. The third
                // panel gives "panel2". k advances for every panel, named or not.
                var name = panel.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } text ? text : $"panel{k}";
                k++;
                foreach (var index in panel.GetProperty("render_to_physics").EnumerateArray().Select(x => x.GetInt32()))
                    if (index >= 0 && index < vertexCount) names[index] ??= name;
            }
        }
        catch { return Array.Empty<string>(); }
        // Vertices no panel claims get "".
        for (int i = 0; i < names.Length; i++) names[i] ??= "";
        return names;
    }

    // ===================================================================
    // 踵
    // ===================================================================

    /// <summary>いま足首に掛けている踵の傾き（度）：底のある殻のうち最も高い踵の角度。傾けない設定なら 0。</summary>
    public double HeelTiltDeg
        => HeelTiltOn ? _shells.Where(s => s.HasSole).Select(s => s.HeelTiltDeg).DefaultIfEmpty(0d).Max() : 0d;

    /// <summary>
    /// 踵の高い殻を履いている間、足首をその角度だけつま先へ傾け、つま先を戻す。
    /// 書いた回転は覚えておき、誰かが書き換えていれば触らない。
    /// </summary>
    private void ApplyHeelTilt()
    {
        if (!HeelTiltOn || HeelFootBones is null || HeelToeBones is null) return;
        // The tallest heel among shells with a sole, or 0 when none has one.
        var tilt = (float)_shells.Where(s => s.HasSole).Select(s => s.HeelTiltDeg).DefaultIfEmpty(0d).Max();
        for (int side = 0; side < HeelFootBones.Length; side++)
        {
            // The foot turns by +tilt and the toe by -tilt about X, so with an 8° heel the foot
            // gets +8° and the toe -8°.
            foreach (var (bone, sign) in new[] { (HeelFootBones[side], 1f), (HeelToeBones[side], -1f) })
            {
                if (!BoneNodes.TryGetValue(bone, out var node)) continue;
                if (RbfxBridge.NodeGetRotation(node, out var now) != 0) continue;
                var read = new Quaternion(now.X, now.Y, now.Z, now.W);
                // The animation wrote a new pose when the rotation is not what was last written.
                var baseQ = _heelWritten.TryGetValue(node, out var w) && SameLiveQ(read, w.Item2) ? w.Item1 : read;
                if (tilt == 0f)
                {
                    // With no heel, the base is restored only on bones this method had tilted,
                    // then both records are forgotten.
                    if (_heelWritten.Remove(node)) RbfxBridge.NodeSetRotation(node, new RbfxQuaternion(baseQ.W, baseQ.X, baseQ.Y, baseQ.Z));
                    _heelDelta.Remove(node);
                    continue;
                }
                var delta = Quaternion.CreateFromAxisAngle(Vector3.UnitX, sign * tilt * MathF.PI / 180f);
                // The tilt is combined with the base and normalised to keep a unit quaternion.
                var set = Quaternion.Normalize(baseQ * delta);
                RbfxBridge.NodeSetRotation(node, new RbfxQuaternion(set.W, set.X, set.Y, set.Z));
                // Both base and written rotation are stored for the comparison on the next call.
                _heelWritten[node] = (baseQ, set);
                _heelDelta[node] = (tilt, delta);
            }
        }
    }

    // ===================================================================
    // 接地影
    // ===================================================================

    /// <summary>
    /// 舞台の影の板を 1 枚この演者に使わせる。シーンの Zone を舞台の広さまで広げ、霧を遠くへ送って
    /// 空の地平線の色にする（前の値は控え、体を消す時に戻す）。
    /// </summary>
    public void ShareStageSet(StageSetBuilder stage, int slot)
    {
        _stageSet = stage;
        _shadowSlot = slot;
        // Zeroing the tracked body makes the next shadow update re-measure the ankle rest height.
        _shadowBodyNode = 0;
        // The stage and slot are recorded either way, but the Zone is widened only once and only
        // if the scene has one.
        if (_zoneWidened || RbfxBridge.SceneGetComponentByTypeAt("Zone", 0u, out ulong zone) != RbfxApiResult.Ok) return;
        // Each value is saved only if it could be read, and RestoreZone restores only saved
        // values.
        if (RbfxBridge.ZoneGetFogColor(zone, out var fog) == RbfxApiResult.Ok) _savedFog = fog;
        if (RbfxBridge.ZoneGetAmbientColor(zone, out var ambient) == RbfxApiResult.Ok) _zoneDefaultAmbient = ambient;
        // The fog range is saved only when both ends can be read.
        if (RbfxBridge.ZoneGetFogStart(zone, out var start) == RbfxApiResult.Ok
            && RbfxBridge.ZoneGetFogEnd(zone, out var end) == RbfxApiResult.Ok) _savedFogRange = (start, end);
        RbfxBridge.ZoneSetBoundingBox(zone, new RbfxVector3(-SetZoneHalfCm, -SetZoneHalfCm, -SetZoneHalfCm),
            new RbfxVector3(SetZoneHalfCm, SetZoneHalfCm, SetZoneHalfCm));
        RbfxBridge.ZoneSetFogStart(zone, SetFogStartCm);
        RbfxBridge.ZoneSetFogEnd(zone, SetFogEndCm);
        // The fog colour is replaced only when the stage provides a horizon colour.
        if (stage.SkyHorizonColor is { } sky)
            RbfxBridge.ZoneSetFogColor(zone, new RbfxVector4(sky.R, sky.G, sky.B, 1f));
        _zoneWidened = true;
    }

    /// <summary>ShareStageSet で広げた Zone を、控えた霧と環境の色・エンジンの既定の広さへ戻す。</summary>
    private void RestoreZone()
    {
        if (!_zoneWidened) return;
        // The flag clears before the lookup, so a Zone that is gone ends the widened state without
        // any retry.
        _zoneWidened = false;
        if (RbfxBridge.SceneGetComponentByTypeAt("Zone", 0u, out ulong zone) != RbfxApiResult.Ok) return;
        // The bounds return to BridgeZoneHalfCm, not to a saved box, because the old bounds were
        // never read.
        RbfxBridge.ZoneSetBoundingBox(zone, new RbfxVector3(-BridgeZoneHalfCm, -BridgeZoneHalfCm, -BridgeZoneHalfCm),
            new RbfxVector3(BridgeZoneHalfCm, BridgeZoneHalfCm, BridgeZoneHalfCm));
        if (_savedFogRange is { } range) { RbfxBridge.ZoneSetFogStart(zone, range.Item1); RbfxBridge.ZoneSetFogEnd(zone, range.Item2); }
        if (_savedFog is { } fog) RbfxBridge.ZoneSetFogColor(zone, fog);
        if (_zoneDefaultAmbient is { } ambient) RbfxBridge.ZoneSetAmbientColor(zone, ambient);
        _savedFog = null;
        _savedFogRange = null;
        _zoneDefaultAmbient = null;
    }

    /// <summary>影の板を両足の下へ置き直す。足が床から離れるほど薄くする。</summary>
    public void UpdateGroundShadow()
    {
        if (_stageSet is not { HasGroundShadow: true } stage || !HasBody || ShadowFootBones is null) return;
        var t0 = Stopwatch.GetTimestamp();
        var feet = new List<Vector3>();
        foreach (var bone in ShadowFootBones)
            if (BoneNodes.TryGetValue(bone, out var n) && RbfxBridge.NodeGetWorldPosition(n, out var p) == 0)
                feet.Add(new Vector3(p.X, p.Y, p.Z));
        // Without any foot bone the plate is not moved, and GroundShadowNow keeps its last value.
        if (feet.Count == 0) return;
        if (_shadowBodyNode != BodyNode)
        {
            // The ankle height at the first placement is the rest height the fade is measured from.
            _shadowBodyNode = BodyNode;
            // The lowest foot height at the first placement for this body is the rest height the
            // fade is measured from.
            _shadowAnkleRestCm = feet.Min(f => f.Y);
        }
        // The centre is the average of the foot positions that were found.
        var center = feet.Aggregate(Vector3.Zero, (a, b) => a + b) / feet.Count;
        // The plate's long axis follows the actor's facing; the toes push its centre forward.
        var yaw = _actorPlace.YawDeg * MathF.PI / 180f;
        // Forward is (sin yaw, cos yaw) on X/Z. Yaw 0 gives forward (0,1) and right (1,0). Yaw 90
        // gives forward (1,0) and right (0,-1).
        var forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        var right = new Vector2(forward.Y, -forward.X);
        float spreadU = 0f, spreadV = 0f;
        foreach (var f in feet)
        {
            var d = new Vector2(f.X - center.X, f.Z - center.Z);
            // Spreads are the largest distance of any foot from the centre along right and along
            // forward.
            spreadU = MathF.Max(spreadU, MathF.Abs(Vector2.Dot(d, right)));
            spreadV = MathF.Max(spreadV, MathF.Abs(Vector2.Dot(d, forward)));
        }
        // The centre is pushed forward by a share of the forward margin.
        var toe = ShadowToeExtend * ShadowMarginVCm;
        var cx = center.X + forward.X * toe;
        var cz = center.Z + forward.Y * toe;
        // The half sizes never fall below their base and minimum values, even when the feet are
        // close together.
        var halfU = MathF.Max(ShadowBaseRadiusCm, spreadU + ShadowMarginUCm);
        var halfV = MathF.Max(ShadowMinHalfVCm, spreadV + ShadowMarginVCm);
        // Feet below the rest height count as 0 lift. Lift equal to half of ShadowFadeLiftCm
        // halves the opacity, and lift at or beyond ShadowFadeLiftCm gives 0.
        var lift = MathF.Max(0f, feet.Min(f => f.Y) - _shadowAnkleRestCm);
        var opacity = StageSetBuilder.ShadowOpacity * MathF.Max(0f, 1f - lift / ShadowFadeLiftCm);
        stage.UpdateGroundShadow(_shadowSlot, cx, cz, right.X, right.Y, halfU, halfV,
            StageSetBuilder.ShadowLiftCm, opacity);
        // The last placement and its timing are kept for reporting.
        GroundShadowNow = (cx, cz, halfU, halfV, opacity);
        GroundShadowUpdateMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }
}
