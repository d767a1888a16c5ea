/*
 * Builds a stage set in the rbfx scene from a StageSet description and then lets callers adjust it
 * while it is shown. Build runs one fixed order: the floor, then a cyclorama, photo wall or room,
 * then the sky, then props; each surface becomes a Part (node, static model and, for generated
 * meshes, a dynamic mesh) collected in _parts, and Destroy releases them all. Wall-mounted props
 * are resolved before the room walls so their holes can be cut, props standing on other props are
 * placed after their parents, and door frames, halls and window glass are added only for mounts
 * whose prop was actually placed. Meshes are generated in centimetres with X mirrored into rbfx
 * space, and every material is a freshly written XML file loaded through RbfxBridge. After Build,
 * the public methods swap the sky, move the photo horizon, tint colours, tilt props, turn doors,
 * swap screen materials and move the soft ground-shadow plates.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Json;
using NorroRia.Motion;
using NorroRia.Storage;
using RbfxMauiHost.Native;
using Rgb = NorroRia.Motion.StageSet.Rgb;
using PropPlacement = NorroRia.Motion.StageSet.PropPlacement;

namespace NorroRia.Rbfx;

public sealed partial class StageSetBuilder
{
    /// <summary>
    /// Every mesh vertex and node position handed to RbfxBridge is in centimetres, so metre values
    /// are multiplied by M, and node positions read back in PropPoseShown are divided by it.
    /// </summary>
    const float M = 100f;                      // m → cm
    readonly string _name;
    readonly Action<string> _log;
    /// <summary>
    /// Stays null until Build has added a sky part; UseSky replaces it, and the colour code falls
    /// back to Set.Sky while it is null.
    /// </summary>
    StageSet.SkySpec? _skyNow;                 // いま見えている空（差し替えで変わる）
    /// <summary>
    /// Set only when Build actually adds a sky, so UseSky returns false for a set built without one
    /// and cannot add a sky later.
    /// </summary>
    Func<string, string?>? _skyFileOf;
    const float SkyMeshRadiusM = 400f;         // 上半分の空の包み
    const float SkyDomeRadiusM = 40f;          // 半球
    const float PropRoughness = 0.7f;
    public const float TopPlateOffsetM = 0.001f;   // 画面の上の板を下の板の上に重ねない（Z ファイティング）
    /// <summary>
    /// True only when the floor takes its colour from a loaded photo and has no texture;
    /// ApplyPhotoColors then writes the tinted colour into MatDiffColor instead of calling
    /// MaterialSetColorRgba.
    /// </summary>
    bool _floorUnlit;                              // 写真の色で出す床は陰に応じて明るさが変わらない
    public const float ShadowOpacity = 0.35f;      // 接地影の濃さ
    public const float ShadowLiftCm = 0.1f;        // 接地影を出す高さの持ち上げ（cm。床の板の上に重ねてもちらつかない）
    const float TallestHeadAboveFloorM = 1.69f;
    const float TanHalfFovV = 0.36397f;            // 縦画角 40° の半分の tan
    const float BaseAspect = 16f / 9f;
    const float CoverMargin = 0.95f;               // 端に壁を出さないゆとり
    const float MinWallDistanceM = 0.3f;
    const float MaxWallDistanceM = 2.0f;
    /// <summary>
    /// Evaluated once when the type is initialised; AutoWallDistance reads its Distance and Look.Y
    /// as the camera that the wall must fill.
    /// </summary>
    static readonly SceneCamera.Pose TallestFullBody = SceneCameraTests.TallestFullBody();

    public StageSet Set { get; }
    /// <summary>
    /// Holds every node this builder created, in creation order; PartNamed returns the first entry
    /// with a given name, and Destroy walks this list.
    /// </summary>
    public IReadOnlyList<Part> Parts => _parts;
    public WallPhotoStats? PhotoStats { get; private set; }
    /// <summary>
    /// WallSizeM, WallExtendTopM and WallDistanceM are set only for a "photo_wall" background and
    /// stay at their defaults otherwise; Horizon is copied for every kind.
    /// </summary>
    public (float W, float H) WallSizeM { get; private set; }
    public float WallExtendTopM { get; private set; }
    public float WallDistanceM { get; private set; }
    public float Horizon { get; private set; }
    public float AmbientFromPhoto { get; set; }
    public WallPhotoStats? SkyStats { get; private set; }
    // 空の写真の地平線のあたりの色
    public Rgb? SkyHorizonColor => SkyStats is { } w && (_skyNow ?? Set.Sky) is { } sky
        ? ToRgb(SkyAsDome ? w.Band(sky.Horizon - 0.03f, sky.Horizon + 0.03f) : w.Band(sky.Horizon - SkyFogBand, sky.Horizon + SkyFogBand))
        : null;
    public static float SkyFogBand { get; set; } = 0.30f;   // 地平線の色を取る上下の幅
    public static bool SkyAsDome { get; set; } = false;     // true で半球（40m）、false で上半分の空の包み（400m）
    public StageSet.SkySpec? SkyNow => _skyNow;
    // 空の入れ替え：写真と向きだけを差し替える。壁・床・物・明るさには触らない
    public bool UseSky(StageSet.SkySpec spec)
    {
        // A sky can only be swapped when Build created one: the current spec, the "Sky" part and
        // the file lookup must all exist, otherwise nothing changes and false is returned.
        var cur = _skyNow; var part = PartNamed("Sky");
        if (cur is null || part is null || _skyFileOf is null)
        { return false; }
        // When only the yaw or brightness differs, the material is kept and just the rotation and
        // colours below are updated.
        if (spec.Photo != cur.Photo)
        {
            // The photo is loaded before anything is touched, so a missing or unreadable photo
            // leaves the current sky, its material and SkyStats unchanged.
            var path = _skyFileOf(spec.Photo);
            var stats = path is null ? null : WallPhotoImporter.LoadOrCompute(path);
            if (path is null || stats is null)
            { _log($"[{_name}] 組の空の写真 {spec.Photo} を読めないので今の空のまま"); return false; }
            WriteSkyTextureParameters(path);   // 横のつなぎめ（u は wrap）
            // The same technique choice as in Build is used, so the dome gets the default unlit
            // textured technique and the upper-half mesh gets DiffSkymesh.
            if (!CreateMaterial("Sky", new StageSet.Rgb(spec.Brightness, spec.Brightness, spec.Brightness), 1f, path,
                                unlit: true, null, out var material,
                                technique: SkyAsDome ? null : "DiffSkymesh"))
            { _log($"[{_name}] 組の空の材質を作れない（err={RbfxBridge.GetLastError()}）"); return false; }
            // The handle is assigned to the model first and only then destroyed here; Build and
            // the other methods follow the same assign-then-destroy order for every material they
            // create.
            RbfxBridge.StaticModelSetMaterialHandle(part.Model, material);
            RbfxBridge.MaterialDestroy(material);
            // SkyStats changes only after the new material is in place, so SkyHorizonColor always
            // describes the photo on screen.
            SkyStats = stats;
            _log($"[{_name}] 空の写真を {cur.Photo} → {spec.Photo}");
        }
        // Rotation is applied even when the photo is unchanged, so a call with a new YawDeg alone
        // turns the sky.
        RbfxBridge.NodeSetRotation(part.Node, SceneAssembler.PlaceRotation(spec.YawDeg));
        // The new material was created with the untinted brightness, so ApplyPhotoColors must run
        // after _skyNow is updated to multiply in LightTint again.
        _skyNow = spec; ApplyPhotoColors(); return true;
    }
    public Rgb FloorColor { get; private set; }

    readonly List<Part> _parts = [];
    public bool Visible { get; private set; } = true;
    public float Brightness { get; private set; } = 1f;
    /// <summary>
    /// Filled only while SharePropMaterials is on, keyed by item id; Build destroys these handles
    /// once all props are placed, after which each model keeps its own material.
    /// </summary>
    readonly Dictionary<string, ulong> _sharedPropMaterials = new(StringComparer.Ordinal);
    /// <summary>
    /// Only props that AddProp managed to place appear here; ResolveOn looks up parents in this
    /// list, and Build adds opening parts only for keys present in it.
    /// </summary>
    readonly List<PlacedProp> _props = [];
    readonly List<PlacedScreen> _screens = [];
    readonly List<DoorLeaf> _doors = [];
    // 壁に付いた物（扉・窓・掲示物）と、その穴
    readonly Dictionary<string, WallMount.Mounted> _mounts = new(StringComparer.Ordinal);
    public (float, float, float) LightTint { get; private set; } = (1f, 1f, 1f);   // 環境の色（写真の壁・空・床に掛ける）

    /// <summary>
    /// Maps a shadow slot to the four corner positions reused by every UpdateGroundShadow call and
    /// the opacity last written to its material; slot 0 is the first plate, and others exist only
    /// after EnsureShadowSlot.
    /// </summary>
    readonly Dictionary<int, (RbfxVector3[] Buffer, float Opacity)> _shadows = [];
    RbfxVector3[]? _shadowBuffer => _shadows.TryGetValue(0, out var s) ? s.Buffer : null;

    /// <summary>
    /// Private, so instances only come from Build, which fills every property before returning.
    /// </summary>
    StageSetBuilder(StageSet set, string name, Action<string> log) { Set = set; _name = name; _log = log; }

    /// <summary>
    /// Props add their glb triangle count but report zero vertices, so Vertices counts only the
    /// generated meshes.
    /// </summary>
    public int Triangles { get { int n = 0; foreach (var p in _parts) { n += p.Triangles; } return n; } }
    public int Vertices { get { int n = 0; foreach (var p in _parts) { n += p.Vertices; } return n; } }

    public string Note
    {
        get
        {
            var note = $"{Set.Describe()}／部品 {_parts.Count}・頂点 {Vertices}・三角形 {Triangles}";
            // The height above the floor is the photo height times (1 − Horizon): a 3.00 m photo
            // with Horizon 0.4 shows 1.80 m above the floor, plus any extension.
            return note + (PhotoStats is { } s ? $"／写真 {s.Width}×{s.Height}・壁 {WallSizeM.W:0.00}×{WallSizeM.H:0.00}m 奥 {WallDistanceM:0.00}m（床より上 写真 {WallSizeM.H * (1f - Horizon):0.00}m＋延ばし {WallExtendTopM:0.00}m）・床の色 {FloorColor}" : "");
        }
    }

    /// <summary>組を作る。props を渡したら、床・壁・部屋のあとにそれも置く。</summary>
    public static (bool Ok, StageSetBuilder? Build, string Message) Build(
        StageSet set, string name, Action<string> log,
        Func<string, string?> fileOf, IReadOnlyList<PropCatalog.Resolved>? props = null)
    {
        // Created before the try block so that Fail can destroy whatever parts were already added
        // when a later step fails or throws.
        var b = new StageSetBuilder(set, name, log);
        try
        {
            // Stays null whenever the photo is missing or unreadable, and a null path below means
            // a plain coloured wall instead of a photo wall.
            string? photoPath = null;
            if (set.Background.Kind == "photo_wall" && set.Background.Photo is { } photo)
            {
                photoPath = fileOf(photo);
                if (photoPath is not null)
                { b.PhotoStats = WallPhotoImporter.LoadOrCompute(photoPath); }
                if (photoPath is null) { log($"[{name}] 写真の壁の写真 {photo} が無いので無地の壁"); }
                else if (b.PhotoStats is null) { log($"[{name}] 写真 {photo} を読めないので無地の壁"); photoPath = null; }
            }
            b.Horizon = set.Background.Horizon;
            b.AmbientFromPhoto = set.Background.AmbientFromPhoto;
            b.Brightness = set.Background.Brightness;
            b.FloorColor = set.Floor.Color;
            // The floor colour is taken from the photo band at the horizon only when the spec asks
            // for it and the photo loaded; otherwise the spec colour is kept.
            if (set.Floor.ColorFromPhoto && b.PhotoStats is { } pw)
            { b.FloorColor = ToRgb(pw.FloorBand(b.Horizon)); }

            if (set.HasFloor)
            {
                var (xyz, idx, uv) = BuildFloorMesh(set.Floor);
                // A named texture that cannot be found is logged and the floor is drawn with its
                // colour alone rather than failing the build.
                string? tex = set.Floor.Texture is { } ft ? fileOf(ft) : null;
                if (set.Floor.Texture is not null && tex is null) { log($"[{name}] 床の柄 {set.Floor.Texture} が無いので色だけ"); }
                b._floorUnlit = set.Floor.ColorFromPhoto && b.PhotoStats is not null && tex is null;
                // UVs are passed only with a texture; the floor UVs are in centimetres and AddPart
                // divides them by RepeatCm.
                if (!b.AddPart("Floor", xyz, idx, tex is null ? null : uv, b.FloorColor, set.Floor.Roughness, tex,
                               set.Floor.RepeatCm, out var err, unlit: b._floorUnlit))
                { return Fail(b, "床を出せない：" + err); }
            }
            if (set.Background.Kind == "cyclorama")
            {
                // The cyclorama uses the spec colour with no texture and a fixed roughness of
                // 0.95.
                var (xyz, idx) = BuildCycloramaMesh(set.Background);
                if (!b.AddPart("Backdrop", xyz, idx, null, set.Background.Color, 0.95f, null, 0f, out var err))
                { return Fail(b, "背景紙を出せない：" + err); }
            }
            else if (set.Background.Kind == "photo_wall")
            {
                // When the photo did not load, a height/width aspect of 0.75 is assumed, giving a
                // 4 m wide wall a height of 3 m.
                b.WallSizeM = WallSize(set.Background, b.PhotoStats?.Aspect ?? 0.75f);
                var above = b.WallSizeM.H * (1f - b.Horizon);            // 床より上の写真
                // Example: a 4 m wide photo with aspect 0.75 is 3 m tall; with Horizon 0.4 it
                // shows 1.8 m above the floor, so HeightM 2.5 adds a 0.7 m extension at the top.
                b.WallExtendTopM = MathF.Max(0f, set.Background.HeightM - above);   // 足りない高さは写真の上を延ばす
                // The automatic distance is computed from the full visible height, including the
                // extension.
                b.WallDistanceM = set.Background.DistanceAuto ? AutoWallDistance(b.WallSizeM.W, above + b.WallExtendTopM)
                                                              : set.Background.DistanceM;
                // Writes a clamp-addressing file beside the photo so its edges are not wrapped.
                if (photoPath is not null) { WriteClampParameters(photoPath); }
                var (xyz, idx, uvw) = BuildWallMesh(b.WallDistanceM, b.WallSizeM.W, b.WallSizeM.H, b.WallExtendTopM);
                float bright = b.Brightness;                             // 材質の色で明るさを表す
                // A photo wall is unlit and uses a grey of Brightness as its colour, so brightness
                // acts as a multiplier on the photo; a plain wall is lit and uses the spec colour.
                if (!b.AddPart("Wall", xyz, idx, photoPath is null ? null : uvw,
                               photoPath is null ? set.Background.Color : new Rgb(bright, bright, bright), 1f, photoPath, 0f, out var err,
                               unlit: photoPath is not null))
                { return Fail(b, "壁を出せない：" + err); }
                // Clearing PhotoStats keeps the later photo-colour code from treating a plain wall
                // as a photo wall.
                if (photoPath is null) { b.PhotoStats = null; }          // 写真が読めなければ無地の壁
                // Must run after Horizon and WallSizeM are set, since it lowers the wall node by
                // the horizon fraction of the photo height.
                b.PlaceWall();
            }

            if (set.Sky is { } sky)
            {
                var skyPath = fileOf(sky.Photo);
                if (skyPath is null) { log($"[{name}] 空の写真 {sky.Photo} が無いので空なし"); }
                else if ((b.SkyStats = WallPhotoImporter.LoadOrCompute(skyPath)) is null)
                { log($"[{name}] 空の写真 {sky.Photo} を読めないので空なし"); }
                else
                {
                    WriteSkyTextureParameters(skyPath);
                    // The dome is a full 40 m sphere; otherwise a 400 m mesh covers the upper half
                    // plus BelowDeg degrees under the horizon.
                    var (xyz, idx, uv) = BuildSkyMesh(SkyAsDome ? SkyDomeRadiusM : SkyMeshRadiusM, sky.Horizon,
                                                      upperOnly: !SkyAsDome, belowDeg: sky.BelowDeg);
                    float bright = sky.Brightness;   // 材質の色（壁と同じ）
                    if (!b.AddPart("Sky", xyz, idx, uv, new Rgb(bright, bright, bright), 1f, skyPath, 0f, out var err,
                                   unlit: true, technique: SkyAsDome ? null : "DiffSkymesh"))
                    { return Fail(b, "空を出せない：" + err); }
                    if (sky.YawDeg != 0f && b.PartNamed("Sky") is { } sp)
                    { RbfxBridge.NodeSetRotation(sp.Node, SceneAssembler.PlaceRotation(sky.YawDeg)); }
                    b._skyNow = sky;
                    // Kept only once a sky exists; UseSky relies on it to find new photos.
                    b._skyFileOf = fileOf;   // 空を差し替えるときの写真のさがし方
                }
            }

            // 壁に付ける物は先に場所を解く（部屋の壁に穴を開けるため）
            var wallMounts = new List<(WallMount.Mounted Mount, PropItem Item)>();
            if (props is not null)
            {
                // Every prop ends up in deferred except wall mounts that failed to resolve;
                // resolved mounts go in with their placement replaced by the mount's computed
                // placement.
                var deferred = new List<PropCatalog.Resolved>();
                foreach (var r in props)
                {
                    // Props standing on another prop, or not meant for a wall, pass through
                    // unchanged and are placed in the props stage below.
                    if (r.Item.Mount != "wall" || r.Placement.On is not null) { deferred.Add(r); continue; }
                    var mounted = ResolveMount(set, r, out var why);
                    if (mounted is null) { log($"[{name}] 物「{r.Placement.Key}」を壁に付けられない（この物なしで続ける）：{why}"); continue; }
                    if (mounted.Note.Length > 0) { log($"[{name}] 物「{r.Placement.Key}」：{mounted.Note}"); }
                    wallMounts.Add((mounted, r.Item));
                    deferred.Add(r with { Placement = mounted.Placed });
                }
                props = deferred;
            }

            // 部屋（吊るす物は壁に穴を開けない）
            if (set.Background.Kind == "room" && set.Background.Room is { } room)
            {
                // Hanging openings cut no hole, and holes with no wall (an item stood on the
                // floor) are dropped before the wall mesh is built.
                var holes = wallMounts.Where(x => x.Item.Opening?.Kind != "hang").Select(x => x.Mount.Hole)
                                       .Where(h => h.Wall is not null).ToList();
                // Walls are built before the ceiling, and either failure aborts the whole build
                // through Fail.
                if (!b.AddRoomSurface("Walls", BuildRoomWallsMesh(room, set.Background.HeightM, holes), room.Wall, fileOf, out var werr))
                { return Fail(b, "部屋の壁を出せない：" + werr); }
                if (!b.AddRoomSurface("Ceiling", BuildRoomCeilingMesh(room, set.Background.HeightM), room.Ceiling, fileOf, out var cerr))
                { return Fail(b, "部屋の天井を出せない：" + cerr); }
            }

            // 物
            if (props is not null)
            {
                // Free-standing props go first, because ResolveOn reads a parent's anchors from
                // _props, which is filled only as AddProp succeeds.
                foreach (var p in props.Where(p => p.Placement.On is null))
                {
                    if (!b.AddProp(p, out var perr)) { log($"[{name}] 物「{p.Placement.Key}」を置けない（この物なしで続ける）：{perr}"); }
                }
                foreach (var p in props.Where(p => p.Placement.On is not null))   // 物の上に置くもの（親を置いてから位置を解く）
                {
                    // A prop whose parent or anchor cannot be found is logged and skipped; the
                    // rest of the set is still built.
                    if (!b.ResolveOn(p.Placement, props, out var placed, out var oerr))
                    { log($"[{name}] 物「{p.Placement.Key}」を置けない（この物なしで続ける）：{oerr}"); continue; }
                    if (!b.AddProp(p with { Placement = placed }, out var aerr))
                    { log($"[{name}] 物「{p.Placement.Key}」を置けない（この物なしで続ける）：{aerr}"); }
                }
            }

            // Destroyed only after every prop is placed, so all props of one item share a single
            // handle while Build runs.
            foreach (var s in b._sharedPropMaterials.Values) { RbfxBridge.MaterialDestroy(s); }   // 共有していた物の材質
            b._sharedPropMaterials.Clear();

            // 壁に付いた物の口の部品（置けた物だけ）
            foreach (var (mt, item) in wallMounts)
            {
                // Frames, halls and glass are added only for mounts whose prop was actually placed
                // by AddProp.
                if (b._props.Any(x => x.Key == mt.Placed.Key)) { b.AddOpeningParts(mt, item); }
            }

            // 試しの開閉（環境変数 ATOI_DOOR_OPEN_DEG があるときだけ）
            if (float.TryParse(Environment.GetEnvironmentVariable("ATOI_DOOR_OPEN_DEG"),
                               NumberStyles.Float, CultureInfo.InvariantCulture, out var openDeg))
            {
                foreach (var d in b._doors)
                {
                    b.SetDoorOpen(d.Key, openDeg);
                    log($"[{name}] 扉「{d.Key}」を {openDeg:0.#}° 開いた（ATOI_DOOR_OPEN_DEG）");
                }
            }

            // 接地影
            if (set.HasFloor && ShadowMode == GroundShadowMode.Ground
                             && !b.AddGroundShadow(out var serr))
            { log("[" + name + "] 接地影を出せない（影なしで続ける）：" + serr); }

            return (true, b, b.Note);
        }
        catch (Exception e) { return Fail(b, "セットを組めない: " + e.Message); }
    }

    bool AddPart(string part, float[] xyzCm, uint[] indices, float[]? uv,
                 Rgb color, float roughness, string? texture, float repeatCm, out string error, bool unlit = false,
                 float? alpha = null, string? technique = null)
    {
        error = "";
        // Positions come as flat x, y, z triples in centimetres, so the vertex count is the array
        // length divided by 3.
        uint vertexCount = (uint)(xyzCm.Length / 3);
        float[]? metersUv = null;
        if (uv is not null && texture is not null)
        {
            metersUv = new float[uv.Length];
            // With RepeatCm 50, a floor vertex at u = 200 cm gets 4, so the texture repeats every
            // 50 cm; with RepeatCm 0 the UVs are passed unchanged, as the photo wall's 0–1 values
            // are.
            float scale = repeatCm > 0f ? 1f / repeatCm : 1f;
            for (int i = 0; i < uv.Length; i++) { metersUv[i] = repeatCm > 0f ? uv[i] * scale : uv[i]; }
        }
        // UVs reach the mesh only when a texture was given; otherwise metersUv stays null.
        if (RbfxBridge.DynamicMeshCreate(vertexCount, indices, out var mesh, metersUv, true) != RbfxApiResult.Ok)
        { error = "DynamicMesh（err=" + RbfxBridge.GetLastError() + "）"; return false; }
        // If any of the node, model or attach steps fails, the mesh created just before is
        // released and the part is not recorded.
        if (RbfxBridge.CreateNode(_name + "Set" + part, out var node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok)
        {
            error = "StaticModel（err=" + RbfxBridge.GetLastError() + "）";
            RbfxBridge.DynamicMeshRelease(mesh);
            if (node != 0 && RbfxSceneUtilities.IsHandleValid(node)) { RbfxBridge.DestroyNode(node); }
            return false;
        }
        var pos = new RbfxVector3[(int)vertexCount];
        for (int i = 0; i < (int)vertexCount; i++) { pos[i] = new RbfxVector3(xyzCm[i * 3], xyzCm[i * 3 + 1], xyzCm[i * 3 + 2]); }
        RbfxBridge.DynamicMeshSetPositions(mesh, pos);
        // Vertices are already in set coordinates, so the node stays at the origin with no
        // rotation.
        RbfxBridge.NodeSetPosition(node, new RbfxVector3(0f, 0f, 0f));   // 頂点は組の座標で焼いてある
        // A failed material is logged but the part is still added, so the surface appears with
        // whatever the model shows by default.
        if (CreateMaterial(part, color, roughness, texture, unlit, alpha, out var material, technique: technique))
        { RbfxBridge.StaticModelSetMaterialHandle(model, material); RbfxBridge.MaterialDestroy(material); }
        else { _log($"[{_name}] セットの {part} の材質を作れない（err={RbfxBridge.GetLastError()}）"); }
        // Engine shadow casting is switched off on every set part; the ground shadow plates stand
        // in for it.
        RbfxBridge.StaticModelSetCastShadows(model, false);   // 影は自前の接地影が受け持つ
        // Parts are recorded only once the node and mesh exist, so Destroy can release everything
        // listed here.
        _parts.Add(new Part(part, node, model, mesh, (int)vertexCount, indices.Length / 3));
        return true;
    }

    /// <summary>部屋の面 1 枚（Walls／Ceiling）。色と柄と艶は組から決める。</summary>
    bool AddRoomSurface(string part, (float[] Xyz, uint[] Idx, float[] Uv) mesh, StageSet.RoomSurface surface,
                        Func<string, string?> fileOf, out string error)
    {
        // A missing texture file is logged and the surface falls back to its colour; the surface
        // is unlit whenever its spec says it is not lit.
        string? tex = surface.Texture is { } file ? fileOf(file) : null;
        if (surface.Texture is not null && tex is null) { _log($"[{_name}] 部屋の {part} の柄 {surface.Texture} が無いので色だけ"); }
        return AddPart(part, mesh.Xyz, mesh.Idx, tex is null ? null : mesh.Uv, surface.Color, surface.Roughness, tex, surface.RepeatCm, out error, unlit: !surface.Lit);
    }

    public IReadOnlyList<PlacedProp> Props => _props;
    public static bool SharePropMaterials { get; set; }   // 同じ物どうしで材質を共有する

    /// <summary>物の本体（glb を mdl に変換して置く）。</summary>
    bool AddProp(PropCatalog.Resolved prop, out string error)
    {
        error = "";
        var (placement, item) = prop;
        var sw = Stopwatch.StartNew();

        // 変換済みのモデルはキャッシュに版ごとに置く
        var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "props", item.Id, $"v{item.Version}");
        Directory.CreateDirectory(dir);
        string modelCache = Path.Combine(dir, Path.ChangeExtension(item.Model, ".mdl"));
        // The cached .mdl is reused only when it exists and is no older than the source glb;
        // otherwise the glb is converted again.
        bool converted = File.Exists(modelCache) && File.GetLastWriteTimeUtc(modelCache) >= File.GetLastWriteTimeUtc(item.ModelPath);
        if (!converted && RbfxBridge.ConvertGlbToMdl(item.ModelPath, modelCache) != RbfxApiResult.Ok)
        { error = "glb の変換（err=" + RbfxBridge.GetLastError() + "）"; return false; }
        // Measured from the start, so it includes the cache check and is close to zero when the
        // cached model is reused.
        var convertMs = sw.Elapsed.TotalMilliseconds;

        // The "Prop_" prefix is what SetPropTilt, PropPoseShown and DoorOpenShown search for, so
        // they only find props added here.
        string nodeName = "Prop_" + placement.Key;
        if (RbfxBridge.CreateNode(_name + "Set" + nodeName, out var node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.StaticModelSetModelPath(model, modelCache) != RbfxApiResult.Ok)
        {
            error = "モデル（err=" + RbfxBridge.GetLastError() + "）";
            if (node != 0 && RbfxSceneUtilities.IsHandleValid(node)) { RbfxBridge.DestroyNode(node); }
            return false;
        }

        // 系列の倍率 × 置き方の倍率。高さ・向きは置き方のもの
        float scale = item.MetersPerUnit(placement);
        float yaw = placement.YawDeg + item.FrontYawDeg;
        // BaseYM is the height the prop stands at: 0 on the floor, or the parent's anchor height
        // when placed by ResolveOn.
        RbfxBridge.NodeSetPosition(node, new RbfxVector3(placement.XM * M, placement.BaseYM * M, placement.ZM * M));
        RbfxBridge.NodeSetRotation(node, SceneAssembler.PlaceRotation(yaw));
        RbfxBridge.NodeSetScale(node, new RbfxVector3(scale * M, scale * M, scale * M));

        bool share = SharePropMaterials;
        // With sharing on, the first prop of an item creates the material and later props of the
        // same item reuse that handle without creating another.
        if (share && _sharedPropMaterials.TryGetValue(item.Id, out var shared))
        { RbfxBridge.StaticModelSetMaterialHandle(model, shared); }
        else if (CreateMaterial(share ? "Item_" + item.Id : nodeName, new Rgb(1f, 1f, 1f), PropRoughness, item.TexturePath,
                                unlit: false, alpha: null, out var material,
                                normalMap: item.NormalPath, specMap: item.SpecularPath,
                                alphaMask: item.AlphaMask, twoSided: item.TwoSided))
        { RbfxBridge.StaticModelSetMaterialHandle(model, material);
          // A shared handle is kept for the next prop of the item and released at the end of
          // Build; an unshared one is released right after assignment.
          if (share) { _sharedPropMaterials[item.Id] = material; }
          else { RbfxBridge.MaterialDestroy(material); } }
        else { _log($"[{_name}] 物 {placement.Key} の材質を作れない（err={RbfxBridge.GetLastError()}）"); }
        RbfxBridge.StaticModelSetCastShadows(model, false);   // 自前の接地影が追う

        // Reads the glb file itself; 0 is recorded when the file cannot be parsed.
        int triangles = GlbTriangleCount(item.ModelPath);
        // Mesh is 0 because the model comes from a file, which tells Destroy not to release a
        // dynamic mesh for this part.
        _parts.Add(new Part(nodeName, node, model, 0, 0, triangles));

        // 目印の居場所（glb の座標 → 床の m）
        var world = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // Anchor positions are converted once, from the placement at this moment; later tilts or
        // door turns do not move them.
        foreach (var (key, local) in item.Anchors) { world[key] = AnchorWorldM(placement, item, local); }
        _props.Add(new PlacedProp(placement.Key, item, world, (float)convertMs, triangles, placement));

        // A failed screen plane is logged and the prop stays placed without it.
        if (item.Screen is not null && !AddScreen(placement, item, out var serr))
        { _log($"[{_name}] 物 {placement.Key} の画面の面を出せない（画面なしで続ける）：{serr}"); }
        _log($"[{_name}] 物 {placement.Key}（{item.Id} 版{item.Version}・{placement.Size}）：{(converted ? "変換済みを使う" : "glb を変換")} {convertMs:0}ms／三角形 {triangles}／x {placement.XM:0.00}m・z {placement.ZM:0.00}m" + (placement.On is { } sup ? $"・高さ {placement.BaseYM:0.000}m（{sup} の上）" : "") + $"・向き {yaw:0.#}°・倍率 {scale:0.###}" + (world.Count > 0 ? "／目印 " + string.Join("・", world.Select(w => $"{w.Key} ({w.Value.X:0.000},{w.Value.Y:0.000},{w.Value.Z:0.000})")) : ""));
        return true;
    }

    /// <summary>物の上に置く物の位置を、置いてある親の目印から決める。親が見つからないときは理由つきで戻る。</summary>
    bool ResolveOn(PropPlacement p, IReadOnlyList<PropCatalog.Resolved> all, out PropPlacement placed, out string error)
    {
        placed = p; error = "";
        // On is split at '/' into the parent's placement key and the anchor name.
        var parts = p.On!.Split('/');
        string parentKey = parts[0], anchorName = parts[1];
        // Stacking is one level deep: a parent that itself stands on another prop is refused even
        // if it was placed.
        if (all.Any(r => r.Placement.Key == parentKey && r.Placement.On is not null))
        { error = $"親「{parentKey}」も別の物の上にある（重ねて置けない）"; return false; }
        // The parent must already be in _props, which Build ensures by placing free-standing props
        // before this pass.
        var parent = _props.Find(x => x.Key == parentKey);
        if (parent is null) { error = $"親「{parentKey}」が無い"; return false; }
        if (!parent.World.TryGetValue(anchorName, out var at)) { error = $"親「{parentKey}」に目印「{anchorName}」が無い"; return false; }
        float yaw = parent.Placement.YawDeg * (MathF.PI / 180f);
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);   // ずらしも親の向きに回す
        // Offsets are rotated by the parent's yaw: with yaw 90°, cos 0 and sin 1, an offset of 0.1
        // m in X becomes 0 in X and −0.1 m in Z; the height is the anchor's and the yaw adds to
        // the parent's.
        placed = p with { XM = at.X + p.OffsetXM * cos + p.OffsetZM * sin, ZM = at.Z - p.OffsetXM * sin + p.OffsetZM * cos,
                          BaseYM = at.Y, YawDeg = parent.Placement.YawDeg + p.YawDeg };
        return true;
    }

    /// <summary>glb の座標（モデル単位）を床の座標（m）へ。X は反転し、倍率と向きを掛ける。</summary>
    public static Vector3 AnchorWorldM(PropPlacement placement, PropItem item, Vector3 glb)
    {
        float scale = item.MetersPerUnit(placement);
        // Glb X is negated before scaling and rotating, matching the mirrored X between glb and
        // floor coordinates.
        var m = new Vector3(-glb.X * scale, glb.Y * scale, glb.Z * scale);
        float rot = (placement.YawDeg + item.FrontYawDeg) * MathF.PI / 180f;
        float cos = MathF.Cos(rot), sin = MathF.Sin(rot);
        // Example: placed at (1, 0, 2) with yaw 0 and 0.01 m per unit, glb point (10, 50, 0)
        // becomes (−0.1, 0.5, 0) and lands at (0.9, 0.5, 2).
        return new Vector3(placement.XM + m.X * cos + m.Z * sin, placement.BaseYM + m.Y, placement.ZM - m.X * sin + m.Z * cos);
    }

    /// <summary>置いてある物を支点の周りに回した姿にする（置いたときの姿から回すのでずれが積み重ならない）。</summary>
    public bool SetPropTilt(string key, Vector3 pivotM, Quaternion tilt)
    {
        // Both the placed record and its "Prop_" part are needed; either missing returns false and
        // nothing moves.
        var p = _props.Find(x => x.Key == key);
        var part = PartNamed("Prop_" + key);
        if (p is null || part is null) { return false; }
        var pl = p.Placement;
        // The stored placement from AddProp is the starting pose each time, so a new tilt replaces
        // the old one instead of adding to it.
        var floor = new Vector3(pl.XM, pl.BaseYM, pl.ZM);
        // The prop's base point is rotated about the pivot, so a door turned about its hinge axis
        // swings its base around that axis.
        var pos = pivotM + Vector3.Transform(floor - pivotM, tilt);
        float yaw = (pl.YawDeg + p.Item.FrontYawDeg) * (MathF.PI / 180f);
        // The placement yaw as a quaternion about Y (half-angle form); tilt multiplies on the
        // left, so it turns the already-yawed prop about axes in set space.
        var rot = tilt * new Quaternion(0f, MathF.Sin(yaw / 2f), 0f, MathF.Cos(yaw / 2f));
        // Position and rotation go to the node as they are, in the same frame AddProp used; only
        // metres become centimetres.
        RbfxBridge.NodeSetPosition(part.Node, new RbfxVector3(pos.X * M, pos.Y * M, pos.Z * M));
        RbfxBridge.NodeSetRotation(part.Node, new RbfxQuaternion { W = rot.W, X = rot.X, Y = rot.Y, Z = rot.Z });
        return true;
    }

    /// <summary>物に付いた画面の面。glb の見た目には手を入れない。</summary>
    public IReadOnlyList<PlacedScreen> Screens => _screens;

    bool AddScreen(PropPlacement placement, PropItem item, out string error)
    {
        error = "";
        var sc = item.Screen!;
        // A NaN depth stands for the screen's own plane, sc.Z, so only the normal calculation
        // below passes an explicit depth.
        Vector3 At(float x, float y, float z) => AnchorWorldM(placement, item, new Vector3(x, y, float.IsNaN(z) ? sc.Z : z));
        // At returns floor coordinates, and this negation turns them into the mirrored X of the
        // mesh.
        Vector3 MxZ(Vector3 v) => new(-v.X, v.Y, v.Z);
        // 四隅を床の座標へ。法線の側から見て表になるように巻く
        var tl = At(sc.Rect.X, sc.Rect.W, float.NaN);
        var tr = At(sc.Rect.Z, sc.Rect.W, float.NaN);
        var bl = At(sc.Rect.X, sc.Rect.Y, float.NaN);
        var br = At(sc.Rect.Z, sc.Rect.Y, float.NaN);
        var center = ScreenCenterM(placement, item);
        // The normal is the direction the centre moves when pushed one glb unit further along the
        // screen's z, after scale and yaw.
        var normal = Vector3.Normalize(At((sc.Rect.X + sc.Rect.Z) / 2f, (sc.Rect.Y + sc.Rect.W) / 2f, sc.Z + 1f)
                                     - At((sc.Rect.X + sc.Rect.Z) / 2f, (sc.Rect.Y + sc.Rect.W) / 2f, sc.Z));
        // Bottom corners get v = 1 and top corners v = 0, so a texture drawn top-down appears
        // upright.
        var ordered = new (Vector3 V, float U, float V2)[] { (MxZ(bl), 0f, 1f), (MxZ(br), 1f, 1f), (MxZ(tl), 0f, 0f), (MxZ(tr), 1f, 0f) };
        // The two triangles are wound like MeshParts.Quad; if they would face away from the
        // mirrored normal, left and right swap to turn them around while keeping the UVs on their
        // corners.
        if (Vector3.Dot(Vector3.Cross(ordered[2].V - ordered[0].V, ordered[1].V - ordered[0].V), MxZ(normal)) < 0f)
        { (ordered[0], ordered[1]) = (ordered[1], ordered[0]); (ordered[2], ordered[3]) = (ordered[3], ordered[2]); }

        var xyz = new float[12]; var uv = new float[8];
        for (int i = 0; i < 4; i++)
        { xyz[i * 3] = ordered[i].V.X * M; xyz[i * 3 + 1] = ordered[i].V.Y * M; xyz[i * 3 + 2] = ordered[i].V.Z * M;
          uv[i * 2] = ordered[i].U; uv[i * 2 + 1] = ordered[i].V2; }
        // Two triangles: bottom-left, top-left, bottom-right and then bottom-right, top-left,
        // top-right.
        var idx = new uint[] { 0, 2, 1, 1, 2, 3 };
        string nodeName = "Screen_" + placement.Key;
        if (RbfxBridge.DynamicMeshCreate(4, idx, out var mesh, uv, true) != RbfxApiResult.Ok)
        { error = "DynamicMesh（err=" + RbfxBridge.GetLastError() + "）"; return false; }
        if (RbfxBridge.CreateNode(_name + "Set" + nodeName, out var node) != RbfxApiResult.Ok
            || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
            || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok)
        { RbfxBridge.DynamicMeshRelease(mesh); error = "StaticModel（err=" + RbfxBridge.GetLastError() + "）"; if (RbfxSceneUtilities.IsHandleValid(node)) { RbfxBridge.DestroyNode(node); } return false; }
        var pos = new RbfxVector3[4];
        for (int i = 0; i < 4; i++) { pos[i] = new RbfxVector3(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]); }
        RbfxBridge.DynamicMeshSetPositions(mesh, pos);
        RbfxBridge.NodeSetPosition(node, new RbfxVector3(0f, 0f, 0f));   // 点ごとに焼いてあるので回し・位置はつけない
        // The plate starts unlit in the screen's Back colour; SetScreenMaterial later replaces it
        // or restores it.
        if (CreateMaterial(nodeName, sc.Back, 1f, null, unlit: true, alpha: null, out var material))
        { RbfxBridge.StaticModelSetMaterialHandle(model, material); RbfxBridge.MaterialDestroy(material); }
        RbfxBridge.StaticModelSetCastShadows(model, false);
        // The main plate is a Part, so SetVisible and Destroy handle it with the other parts.
        _parts.Add(new Part(nodeName, node, model, mesh, 4, 2));

        // 画面の上に重ねる板（同じ形を法線の側へ少しだけ浮かせた別の StaticModel。初めは見せない）
        float wP = Vector3.Distance(tl, tr), hP = Vector3.Distance(tl, bl);
        // Zeros remain when the top plate cannot be made, and HasTop reports this by checking
        // TopModel.
        ulong topModel = 0, topNode = 0, topMesh = 0;
        // 0.001 m times M is 0.1 cm along the mirrored normal, enough to draw the top plate in
        // front of the main plate.
        var lift = MxZ(normal) * (TopPlateOffsetM * M);
        // Failure here does not fail the screen; it only leaves the screen without a top plate.
        if (RbfxBridge.DynamicMeshCreate(4, idx, out var topMeshH, uv, true) == RbfxApiResult.Ok)
        {
            if (RbfxBridge.CreateNode(_name + $"SetScreenTop_{placement.Key}", out var topNodeH) == RbfxApiResult.Ok
                && RbfxBridge.NodeAttachStaticModel(topNodeH, out var topModelH) == RbfxApiResult.Ok
                && RbfxBridge.DynamicMeshAttachToStaticModel(topMeshH, topModelH) == RbfxApiResult.Ok)
            {
                var topPos = new RbfxVector3[4];
                for (int i = 0; i < 4; i++)
                { topPos[i] = new RbfxVector3(pos[i].X + lift.X, pos[i].Y + lift.Y, pos[i].Z + lift.Z); }
                RbfxBridge.DynamicMeshSetPositions(topMeshH, topPos);
                RbfxBridge.NodeSetPosition(topNodeH, new RbfxVector3(0f, 0f, 0f));
                RbfxBridge.StaticModelSetCastShadows(topModelH, false);
                // The top plate starts hidden; this builder never shows it again, only hides it in
                // SetVisible.
                RbfxBridge.NodeSetVisible(topNodeH, false);
                topModel = topModelH; topNode = topNodeH; topMesh = topMeshH;
            }
            else
            {
                RbfxBridge.DynamicMeshRelease(topMeshH);
                _log($"[{_name}] 画面 {placement.Key} の上の板を作れない（めくり方は切り替えだけになる。err={RbfxBridge.GetLastError()}）");
                if (RbfxSceneUtilities.IsHandleValid(topNodeH)) { RbfxBridge.DestroyNode(topNodeH); }
            }
        }
        // The top plate is not in _parts, so Destroy releases it through this record.
        _screens.Add(new PlacedScreen(placement.Key, sc, center, normal, wP, hP, model, node, topModel, topNode, topMesh));
        var inv = CultureInfo.InvariantCulture;
        // Formatted with the invariant culture so the numbers in the log always use a dot as
        // decimal separator.
        _log(string.Create(inv, $"[{_name}] 画面 {placement.Key}：面 {wP:0.000}×{hP:0.000}m（{wP / hP:0.000}:1）・中心 ({center.X:0.000},{center.Y:0.000},{center.Z:0.000})・法線 ({normal.X:0.00},{normal.Y:0.00},{normal.Z:0.00})・左上 ({tl.X:0.000},{tl.Y:0.000},{tl.Z:0.000})"));
        return true;
    }

    public static Vector3 ScreenCenterM(PropPlacement placement, PropItem item)
    {
        var r = item.Screen!.Rect;
        // The centre uses the middle of the rectangle and the screen's z depth, through the same
        // conversion as the corners.
        return AnchorWorldM(placement, item, new Vector3((r.X + r.Z) / 2f, (r.Y + r.W) / 2f, item.Screen.Z));
    }

    /// <summary>画面の面の材質を差し替える（0 は元の無地の板に戻す）。前の材質の解放は呼び出し側。</summary>
    public bool SetScreenMaterial(string key, ulong material)
    {
        var s = _screens.Find(x => x.Key == key);
        if (s is null) { return false; }
        // A non-zero handle is assigned as is; the caller keeps ownership and must release the
        // material previously shown.
        if (material != 0)
        { return RbfxBridge.StaticModelSetMaterialHandle(s.Model, material) == RbfxApiResult.Ok; }
        // For 0, the Back-colour plate is rebuilt, assigned and its local handle destroyed
        // straight away, like in AddScreen.
        if (!CreateMaterial("Screen_" + key, s.Spec.Back, 1f, null, unlit: true, alpha: null, out var black)) { return false; }
        bool ok = RbfxBridge.StaticModelSetMaterialHandle(s.Model, black) == RbfxApiResult.Ok;
        RbfxBridge.MaterialDestroy(black);
        return ok;
    }

    public IReadOnlyList<DoorLeaf> Doors => _doors;
    public IReadOnlyDictionary<string, WallMount.Mounted> Mounts => _mounts;

    /// <summary>壁に付ける物の場所。判定は WallMount.Resolve に任せる。</summary>
    public static WallMount.Mounted? ResolveMount(StageSet set, PropCatalog.Resolved r, out string error)
    {
        error = "";
        // The glb bounding box is required; without it the prop cannot be mounted and the error is
        // returned.
        if (GlbBounds(r.Item.ModelPath) is not { } bounds) { error = "形の包む箱を読めない"; return null; }
        (float X, float Z)? room = set.Background.Kind == "room" && set.Background.Room is { } rr ? (rr.SizeXm, rr.SizeZm) : null;
        (float X, float Z)? floor = set.HasFloor ? (set.Floor.SizeXm, set.Floor.SizeZm) : null;
        // The room size is passed only for room backgrounds and the floor size only when the set
        // has a floor; WallMount.Resolve decides the rest and fills error.
        return WallMount.Resolve(r.Placement, r.Item, room, floor, bounds.Item1, bounds.Item2, out error);
    }

    /// <summary>扉を deg 度開く（蝶番の軸の周りに回す）。</summary>
    public bool SetDoorOpen(string key, float deg)
    {
        var door = _doors.Find(x => x.Key == key);
        if (door is null) { return false; }
        // Sign gives the opening direction: with Sign −1 a request for 90° turns by −90° about the
        // vertical axis.
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, door.Sign * deg * MathF.PI / 180f);
        // Pivot holds floor x and z, so it becomes a vertical axis at height 0; SetPropTilt starts
        // from the placed pose, so the angle is absolute.
        return SetPropTilt(key, new Vector3(door.Pivot.X, 0f, door.Pivot.Y), turn);
    }

    /// <summary>いま見えている物の位置（m）と回転。</summary>
    public (Vector3 PositionM, Quaternion Rotation)? PropPoseShown(string key)
    {
        if (PartNamed("Prop_" + key) is not { } part) { return null; }
        if (RbfxBridge.NodeGetPosition(part.Node, out var pos) != RbfxApiResult.Ok
            || RbfxBridge.NodeGetRotation(part.Node, out var rot) != RbfxApiResult.Ok)
        { return null; }
        // Reads the node back and divides by M, so the position is in metres in the same frame the
        // node was set in.
        return (new Vector3(pos.X / M, pos.Y / M, pos.Z / M), new Quaternion(rot.X, rot.Y, rot.Z, rot.W));
    }

    /// <summary>いま見えている扉の開き（度。開く向きを正に）。</summary>
    public double? DoorOpenShown(string key)
    {
        var door = _doors.Find(x => x.Key == key);
        var prop = _props.Find(p => p.Key == key);
        var part = PartNamed("Prop_" + key);
        if (door is null || prop is null || part is null) { return null; }
        if (RbfxBridge.NodeGetRotation(part.Node, out var rot) != RbfxApiResult.Ok) { return null; }
        // Half of the placement yaw in radians (π/360 per degree), for the quaternion that AddProp
        // applied.
        float half = (prop.Placement.YawDeg + prop.Item.FrontYawDeg) * MathF.PI / 360f;
        var placedRot = new Quaternion(0f, MathF.Sin(half), 0f, MathF.Cos(half));
        // SetPropTilt composes turn × placement, so multiplying by the placement's conjugate on
        // the right leaves only the turn.
        var turn = new Quaternion(rot.X, rot.Y, rot.Z, rot.W) * Quaternion.Conjugate(placedRot);
        // q and −q are the same rotation; forcing W ≥ 0 keeps the angle between −180° and 180°.
        if (turn.W < 0f) { turn = -turn; }
        // For a turn about Y, 2·atan2(Y, W) is the angle: a door opened 30° gives Y = sin 15°, W =
        // cos 15°, hence 30°, which the Sign below makes positive.
        double deg = 2d * Math.Atan2(turn.Y, turn.W) * 180d / Math.PI;
        return door.Sign * deg;
    }

    /// <summary>扉の額・向こうの廊下と、窓のガラス・向こうの空。壁に付いた物にだけ作る。</summary>
    void AddOpeningParts(WallMount.Mounted mt, PropItem item)
    {
        var opening = item.Opening!;
        string key = mt.Placed.Key;
        _mounts[key] = mt;
        var hole = mt.Hole;
        float alongMin = hole.AlongMin, alongMax = hole.AlongMax, topM = hole.TopM;
        // The wall plane's position along the inward normal, taken from the mount centre.
        float n0 = Vector2.Dot(mt.Center, mt.Inward);   // 壁の面の奥行きの位置
        var ax = new Vector3(mt.AlongAxis.X, 0f, mt.AlongAxis.Y);
        var nx = new Vector3(mt.Inward.X, 0f, mt.Inward.Y);
        // At maps distance along the wall, height and depth from the wall plane into floor
        // coordinates; a negative depth goes against Inward, which is where the hall and window
        // sky are built.
        Vector3 At(float a, float y, float d) => ax * a + nx * (n0 + d) + new Vector3(0f, y, 0f);
        int parts = 0, tris = 0;
        // Empty meshes add nothing; a part that fails is logged without stopping the other opening
        // parts, and parts and tris count only the successes for the log.
        void AddMesh(string part, MeshParts mesh, Rgb color, float roughness, bool unlit = false, float? alpha = null)
        {
            var (xyz, idx) = mesh.ToArrays();
            if (idx.Length == 0) { return; }
            if (AddPart($"{key}_{part}", xyz, idx, null, color, roughness, null, 0f, out var err, unlit: unlit, alpha: alpha))
            { parts++; tris += idx.Length / 3; }
            else { _log($"[{_name}] 物「{key}」の {part} を出せない：{err}"); }
        }
        if (opening.Kind == "door")
        {
            // 口の額（左右の縦と上枠）
            float casing = opening.CasingM, jamb = opening.JambM, d = opening.FrameDepthM / 2f;
            var frame = new MeshParts();
            // The posts stand on the floor and leave out their bottom face; the head at the top
            // includes it.
            frame.Box(At, alongMin - casing, alongMin + jamb, 0f, topM, -d, d, bottom: false);   // 左の縦
            frame.Box(At, alongMax - jamb, alongMax + casing, 0f, topM, -d, d, bottom: false);   // 右の縦
            frame.Box(At, alongMin - casing, alongMax + casing, topM - jamb, topM + casing, -d, d, bottom: true);   // 上枠
            AddMesh("Frame", frame, opening.FrameColor, 0.6f);
            // 戸板（物の本体を蝶番の軸で回す）
            if (item.Door is { } door && mt.Pivot is { } pivot)
            { _doors.Add(new DoorLeaf(key, pivot, mt.OpenSign, door.OpenDeg, door.OpenS, door.CloseS)); }
            // 扉の向こうの廊下（奥行き 1.2m）
            if (hole.Wall is not null && opening.Beyond == "hall"
                && Set.Background.Room is { } roomSpec)
            {
                float cTop = NorroRia.Motion.WallMount.HallHeight(mt, item, Set.Background.HeightM);
                // The hall reaches 0.45 m past each side of the hole and 1.2 m behind the wall
                // plane.
                float x0 = alongMin - 0.45f, x1 = alongMax + 0.45f, hallDepth = 1.2f;
                float dim = 0.8f;   // 部屋の壁より少し暗く
                var hall = new MeshParts();
                // The side quads face each other, and the far wall faces back towards the room, so
                // all hall faces can be seen through the door.
                hall.Quad(At(x0, 0f, -hallDepth), At(x0, 0f, 0f), At(x0, cTop, -hallDepth), At(x0, cTop, 0f), ax);          // 左
                hall.Quad(At(x1, 0f, 0f), At(x1, 0f, -hallDepth), At(x1, cTop, 0f), At(x1, cTop, -hallDepth), -ax);          // 右
                hall.Quad(At(x1, 0f, -hallDepth), At(x0, 0f, -hallDepth), At(x1, cTop, -hallDepth), At(x0, cTop, -hallDepth), nx);   // 向こう
                // The hall walls and ceiling use the room colours scaled by dim; the hall floor
                // uses the set's floor colour.
                AddMesh("HallWalls", hall, new Rgb(roomSpec.Wall.Color.R * dim, roomSpec.Wall.Color.G * dim, roomSpec.Wall.Color.B * dim), roomSpec.Wall.Roughness);
                var floorMesh = new MeshParts();
                floorMesh.Quad(At(x0, 0f, 0f), At(x1, 0f, 0f), At(x0, 0f, -hallDepth), At(x1, 0f, -hallDepth), Vector3.UnitY);
                AddMesh("HallFloor", floorMesh, FloorColor, Set.Floor.Roughness);   // 床の材質
                var ceiling = new MeshParts();
                ceiling.Quad(At(x0, cTop, -hallDepth), At(x1, cTop, -hallDepth), At(x0, cTop, 0f), At(x1, cTop, 0f), -Vector3.UnitY);
                AddMesh("HallCeiling", ceiling, new Rgb(roomSpec.Ceiling.Color.R * dim, roomSpec.Ceiling.Color.G * dim, roomSpec.Ceiling.Color.B * dim), roomSpec.Ceiling.Roughness, unlit: !roomSpec.Ceiling.Lit);
            }
        }
        else if (opening.Kind == "window" && hole.Wall is not null)
        {
            // Metres per glb unit of the mounted placement, used to turn the glass rectangle into
            // metres.
            float scale = item.MetersPerUnit(mt.Placed);
            // ガラス（壁の面に張る）
            if (opening.Glass is { } gl)
            {
                var origin = new Vector2(mt.Placed.XM, mt.Placed.ZM);
                float yaw = mt.Placed.YawDeg + item.FrontYawDeg;
                var ga = NorroRia.Motion.WallMount.GlbToFloor(origin, yaw, scale, gl.X, 0f);
                var gb = NorroRia.Motion.WallMount.GlbToFloor(origin, yaw, scale, gl.Z, 0f);
                // Both glass x edges go through the prop's placement and yaw, then are projected
                // onto the wall's along axis; min and max keep the order right whichever way the
                // prop faces.
                float f0 = MathF.Min(Vector2.Dot(ga, mt.AlongAxis), Vector2.Dot(gb, mt.AlongAxis));
                float f1 = MathF.Max(Vector2.Dot(ga, mt.AlongAxis), Vector2.Dot(gb, mt.AlongAxis));
                // The glass heights start at the prop's base height and add the glass Y and W
                // extents times the scale.
                float gy0 = mt.Placed.BaseYM + gl.Y * scale, gy1 = mt.Placed.BaseYM + gl.W * scale;
                var glass = new MeshParts();
                glass.Rect(At, f0, f1, gy0, gy1, 0f, nx, ax);
                // Passing an alpha chooses the unlit alpha technique, so GlassAlpha controls how
                // much of the sky plane shows through.
                AddMesh("Glass", glass, new Rgb(0.85f, 0.92f, 1f), 0.1f, unlit: true, alpha: opening.GlassAlpha);
            }
            if (opening.Beyond == "sky")
            {
                // 窓の向こうの明るい面
                var sky = new MeshParts();
                // The sky plane is 4 m wider than the hole on each side, runs from 0.5 m below the
                // floor to 2 m above the set height, and sits 1.5 m behind the wall.
                sky.Rect(At, alongMin - 4f, alongMax + 4f, -0.5f, Set.Background.HeightM + 2f, -1.5f, nx, ax);
                AddMesh("Sky", sky, new Rgb(0.62f, 0.78f, 0.95f), 0.9f, unlit: true);
            }
        }
        var inv = CultureInfo.InvariantCulture;
        // Hinge details are logged only for mounts with a pivot, that is, doors.
        string pivotText = mt.Pivot is { } pv ? string.Create(inv, $"・蝶番 {mt.Placed.Hinge}・開く {mt.Placed.Swing}・軸 ({pv.X:0.000},{pv.Y:0.000}) 符号 {mt.OpenSign:+0;-0}") : "";
        _log(string.Create(inv, $"[{_name}] 壁に付く物 {key}（{item.Id}・{opening.Kind}）：壁 {hole.Wall ?? "なし（床に立てる）"}・沿う {mt.Placed.AlongM:0.000}m・穴 {alongMin:0.000}〜{alongMax:0.000}m×高さ {hole.BottomM:0.000}〜{topM:0.000}m・物 ({mt.Placed.XM:0.000},{mt.Placed.ZM:0.000}) 向き {mt.Placed.YawDeg:0.#}°・幅 {mt.WidthM:0.000}・高さ {mt.HeightM:0.000}・厚み {mt.ThickM:0.000}m{pivotText}・部品 {parts}・三角形 {tris}"));
    }

    /// <summary>glb の三角形数（各プリミティブの indices の数 ÷ 3）。</summary>
    static int GlbTriangleCount(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // A glb starts with a 12-byte header followed by the first chunk's length and type;
            // these 20 bytes are read together and bytes 12–16 give the JSON chunk's length.
            Span<byte> header = stackalloc byte[20];
            if (fs.Read(header) != 20) { return 0; }
            var json = new byte[BitConverter.ToInt32(header[12..16])];
            if (fs.Read(json) != json.Length) { return 0; }
            using var doc = JsonDocument.Parse(json);
            int n = 0;
            var accessors = doc.RootElement.GetProperty("accessors");
            // Each primitive's index accessor count divided by 3 is added; a primitive without
            // indices throws, and the catch returns 0 for the whole file.
            foreach (var mesh in doc.RootElement.GetProperty("meshes").EnumerateArray())
            {
                foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
                { n += accessors[prim.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32() / 3; }
            }
            return n;
        }
        catch { return 0; }
    }

    // 材質。unlit は光の向きに左右されない材質・alpha は透けて見せたい部品
    bool CreateMaterial(string part, Rgb color, float roughness, string? texture, bool unlit, float? alpha, out ulong handle,
                        string? normalMap = null, string? specMap = null, bool alphaMask = false, bool twoSided = false,
                        string? technique = null)
    {
        // XML の材質で作る。ATOI_SET_PBR=1 のときだけ、柄も unlit もない面を既定の材質から作る
        if (texture is not null || unlit || Environment.GetEnvironmentVariable("ATOI_SET_PBR") != "1")
        {
            string dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "sets", "_materials");
            Directory.CreateDirectory(dir);
            // 同じ部品の古い XML を掃く
            foreach (var old in Directory.EnumerateFiles(dir, $"{Set.Id}_{part}_*.material.xml"))
            { try { File.Delete(old); } catch { } }
            // 作るたびに名前を変える（同じ名前だと読み込み済みの材質が使われる）
            string stamp = $"{Set.Id}_{part}_{DateTime.UtcNow.Ticks}";
            string xml = Path.Combine(dir, $"{stamp}.material.xml");
            // Without a specular map, the specular level is half of (1 − roughness): roughness 0.7
            // gives 0.15, roughness 1 gives 0.
            float specIntensity = specMap is not null ? 1f : Math.Clamp((1f - roughness) * 0.5f, 0f, 1f);
            // An explicit technique wins; otherwise alpha, texture, unlit, normal map and specular
            // map pick one, so a textured lit surface with a normal map and no specular map gets
            // DiffNormal.
            string tech = technique
                ?? (alpha is not null ? (texture is null ? "NoTextureUnlitAlpha" : "DiffUnlitAlpha")
                    : texture is null
                        ? (unlit ? "NoTextureUnlit" : "NoTexture")
                        : unlit ? "DiffUnlit"
                        : normalMap is null ? (specMap is null ? "Diff" : "DiffSpec")
                        : specMap is null ? "DiffNormal" : "DiffNormalSpec");
            // File names are escaped before going into attributes so characters such as & or
            // quotes keep the XML valid.
            string maps =
                    (normalMap is null ? "" : $"    <texture unit=\"normal\" name=\"{System.Security.SecurityElement.Escape(normalMap)}\" />\n")
                  + (specMap is null ? "" : $"    <texture unit=\"specular\" name=\"{System.Security.SecurityElement.Escape(specMap)}\" />\n");
            File.WriteAllText(xml,
                "<material>\n" +
                $"    <technique name=\"Techniques/{tech}.xml\" />\n" +
                (texture is null ? "" : $"    <texture unit=\"diffuse\" name=\"{System.Security.SecurityElement.Escape(texture)}\" />\n") +
                maps +
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "    <parameter name=\"MatDiffColor\" value=\"{0} {1} {2} {3}\" />\n",
                    color.R, color.G, color.B, alpha ?? 1f) +
                // 光沢：反射マップがあれば 1、なければ粗さから
                ((unlit || alpha is not null) ? "" : string.Create(CultureInfo.InvariantCulture, $"    <parameter name=\"MatSpecColor\" value=\"{specIntensity} {specIntensity} {specIntensity} 16\" />\n")) +
                (alphaMask ? "    <shader psdefines=\"ALPHAMASK\" />\n    <parameter name=\"AlphaCutoff\" value=\"0.5\" />\n" : "") +
                // 両面の板は裏も描く
                (twoSided ? "    <cull value=\"none\" />\n    <shadowcull value=\"none\" />\n" : "    <cull value=\"ccw\" />\n") +
                "</material>\n");
            return RbfxBridge.MaterialCreateFromPath(xml, out handle) == RbfxApiResult.Ok;
        }

        // The alternative route starts from the default grey material and sets colour, roughness
        // and zero metallic on the handle directly.
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out handle) != RbfxApiResult.Ok) { return false; }
        RbfxBridge.MaterialSetColorRgba(handle, color.R, color.G, color.B, 1f);
        RbfxBridge.MaterialSetFloat(handle, "Roughness", roughness);
        RbfxBridge.MaterialSetFloat(handle, "Metallic", 0f);
        RbfxBridge.MaterialSetCullMode(handle, 1);
        return true;
    }

    static Rgb ToRgb((float R, float G, float B) c) => new(c.R, c.G, c.B);

    /// <summary>
    /// Returns the first part with the name, or null; names come from fixed strings and placement
    /// keys.
    /// </summary>
    Part? PartNamed(string part) => _parts.Find(p => p.Name == part);

    /// <summary>写真の地平線が床の高さに来るよう壁を下げる。</summary>
    void PlaceWall()
    {
        // Example: a 3 m photo with Horizon 0.4 is lowered by 120 cm, so the point 40% up from its
        // bottom edge sits at floor height.
        if (PartNamed("Wall") is { } wall)
        { RbfxBridge.NodeSetPosition(wall.Node, new RbfxVector3(0f, -Horizon * WallSizeM.H * M, 0f)); }
    }

    /// <summary>写真の地平線の位置と明るさを替える。写真から色を取る床は今の写真の色で作り直す。空は変えない。</summary>
    public Rgb AdjustPhoto(float horizon, float brightness)
    {
        // Horizon is limited to 0–0.95 and Brightness to 0.05–4 before they are used.
        Horizon = Math.Clamp(horizon, 0f, 0.95f);
        Brightness = Math.Clamp(brightness, 0.05f, 4f);
        PlaceWall();
        // Only a floor that takes its colour from the photo follows the new horizon band; the sky
        // is left as it is.
        if (Set.Floor.ColorFromPhoto && PhotoStats is { } w) { FloorColor = ToRgb(w.FloorBand(Horizon)); }
        ApplyPhotoColors();
        // Returns the floor colour in effect after the change, even when it did not change.
        return FloorColor;
    }

    /// <summary>いま空に掛けている色（空の明るさ × 環境の色）。</summary>
    public (float, float, float)? SkyColorShown { get; private set; }

    /// <summary>環境の色を写真の壁・空・床に掛ける。</summary>
    public void SetLightTint((float, float, float) tint)
    {
        // The tint is stored first so that ApplyPhotoColors reads it.
        LightTint = tint;
        ApplyPhotoColors();
    }

    void ApplyPhotoColors()
    {
        // Each surface below is updated only if its part exists and it has a material at slot 0;
        // the handle obtained is destroyed after the change.
        var (lr, lg, lb) = LightTint;
        if (PhotoStats is not null)
        {
            if (PartNamed("Wall") is { } wall
                && RbfxBridge.StaticModelGetMaterialHandle(wall.Model, 0, out var wh) == RbfxApiResult.Ok && wh != 0)
            {
                // The photo wall's colour is its Brightness times the tint; plain walls are never
                // touched here.
                RbfxBridge.MaterialSetShaderParameterVector4(wh, "MatDiffColor", new RbfxVector4(Brightness * lr, Brightness * lg, Brightness * lb, 1f));
                RbfxBridge.MaterialDestroy(wh);
            }
        }
        if (SkyStats is not null
            && (_skyNow ?? Set.Sky) is { } sky
            && PartNamed("Sky") is { } skyPart
            && RbfxBridge.StaticModelGetMaterialHandle(skyPart.Model, 0, out var sh) == RbfxApiResult.Ok && sh != 0)
        {
            // Recorded only when the sky material could be reached, so it keeps its last value
            // otherwise.
            SkyColorShown = (sky.Brightness * lr, sky.Brightness * lg, sky.Brightness * lb);
            RbfxBridge.MaterialSetShaderParameterVector4(sh, "MatDiffColor", new RbfxVector4(SkyColorShown.Value.Item1, SkyColorShown.Value.Item2, SkyColorShown.Value.Item3, 1f));
            RbfxBridge.MaterialDestroy(sh);
        }
        if (Set.Floor.ColorFromPhoto && PhotoStats is not null && PartNamed("Floor") is { } floor
            && RbfxBridge.StaticModelGetMaterialHandle(floor.Model, 0, out var fh) == RbfxApiResult.Ok && fh != 0)
        {
            // An unlit photo-coloured floor gets the tint multiplied in, while a lit one keeps the
            // plain colour and lets scene lighting shade it.
            var c = _floorUnlit ? new Rgb(FloorColor.R * lr, FloorColor.G * lg, FloorColor.B * lb) : FloorColor;
            if (_floorUnlit) { RbfxBridge.MaterialSetShaderParameterVector4(fh, "MatDiffColor", new RbfxVector4(c.R, c.G, c.B, 1f)); }
            else { RbfxBridge.MaterialSetColorRgba(fh, c.R, c.G, c.B, 1f); }
            RbfxBridge.MaterialDestroy(fh);
        }
    }

    // ---- 接地影 ----

    public static GroundShadowMode ShadowMode { get; set; } = GroundShadowMode.Ground;

    public enum GroundShadowMode
    { Off, Ground, Real }

    /// <summary>
    /// Slot 0 is called "Shadow" and slot n is called "Shadow" followed by n, which HasGroundShadow
    /// and ShadowPlateWorld rely on.
    /// </summary>
    static string ShadowName(int slot) => slot == 0 ? "Shadow" : $"Shadow{slot}";

    /// <summary>
    /// Looks only at slot 0.
    /// </summary>
    public bool HasGroundShadow => PartNamed("Shadow") is not null;

    /// <summary>接地影の板をまとめて見せる／隠す（組が隠れているときは見せない）。</summary>
    public void SetGroundShadowVisible(bool visible)
    {
        foreach (var slot in _shadows.Keys)
        {
            // A plate is shown only while the whole set is visible.
            if (PartNamed(ShadowName(slot)) is { } p) { RbfxBridge.NodeSetVisible(p.Node, visible && Visible); }
        }
    }

    bool AddGroundShadow(out string error) => AddGroundShadow(0, out error);

    /// <summary>影の板 slot を用意する。1 枚目（slot 0）があるときだけ足せる。あれば見えるようにするだけ。</summary>
    public bool EnsureShadowSlot(int slot, out string error)
    {
        error = "";
        // Slot 0 is never created here; for it the result only says whether it exists, and other
        // slots need slot 0 to exist first.
        if (slot == 0 || !HasGroundShadow) { return slot == 0 && HasGroundShadow; }
        // An existing plate is just shown again, following the set's visibility, without being
        // rebuilt.
        if (PartNamed(ShadowName(slot)) is { } pm)
        { RbfxBridge.NodeSetVisible(pm.Node, Visible); return true; }
        return AddGroundShadow(slot, out error);
    }

    /// <summary>fromSlot 以降の影の板を隠す（作り直さない）。</summary>
    public void HideShadowSlots(int fromSlot = 1)
    {
        foreach (var s in _shadows.Keys)
        {
            if (s >= fromSlot && PartNamed(ShadowName(s)) is { } p) { RbfxBridge.NodeSetVisible(p.Node, false); }
        }
    }

    bool AddGroundShadow(int slot, out string error)
    {
        error = "";
        var path = EnsureShadowTexture();
        if (path is null) { error = "テクスチャを書けない"; return false; }
        // A 60 × 60 cm placeholder square that UpdateGroundShadow replaces with the real corners.
        float W = 30f;   // 置き直すまでの仮の大きさ（cm）
        var xyz = new float[]
        {
            -W,  ShadowLiftCm, -W,    // 奥左
             W,  ShadowLiftCm, -W,    // 奥右
            -W,  ShadowLiftCm,  W,    // 手前左
             W,  ShadowLiftCm,  W,    // 手前右
        };
        var uv = new float[]
        {
            0, 0,   1, 0,
            0, 1,   1, 1,
        };
        var idx = new uint[] { 0, 2, 1, 1, 2, 3 };
        // Black, unlit and at the default opacity; the texture's alpha gives the round soft edge.
        if (!AddPart(ShadowName(slot), xyz, idx, uv, new Rgb(0, 0, 0),
                     roughness: 1f, path, repeatCm: 0f, out error,
                     unlit: true, alpha: ShadowOpacity))
        { return false; }
        // A fresh four-corner buffer for this slot; UpdateGroundShadow writes into it each time.
        _shadows[slot] = (new RbfxVector3[4], ShadowOpacity);
        return true;
    }

    /// <summary>1 枚目の影の板の四隅（組の座標・cm）。影が無ければ空。</summary>
    public Vector3[] ShadowPlateWorld() => _shadowBuffer is { } buf && PartNamed("Shadow") is not null
        ? buf.Select(v => new Vector3(-v.X, v.Y, v.Z)).ToArray()
        : Array.Empty<Vector3>();

    /// <summary>1 枚目の影の板を置き直す。</summary>
    public void UpdateGroundShadow(float cx, float cz, float ux, float uz, float halfU, float halfV, float floorYcm, float opacity)
        => UpdateGroundShadow(0, cx, cz, ux, uz, halfU, halfV, floorYcm, opacity);

    /// <summary>影の板を中心 (cx, cz)・向き (ux, uz)・半幅 halfU×halfV（cm）で床の上に置き直す。濃さが変わったときだけ材質を直す。</summary>
    public void UpdateGroundShadow(int slot, float cx, float cz, float ux, float uz, float halfU, float halfV, float floorYcm, float opacity)
    {
        // Unknown slots and slots whose part is gone are ignored.
        if (!_shadows.TryGetValue(slot, out var s) || PartNamed(ShadowName(slot)) is not { } part) { return; }
        var v = s.Buffer;
        var o = s.Opacity;
        cx = -cx; ux = -ux;                 // rbfx の座標は X が反転
        // The perpendicular (−uz, ux) is taken after X was flipped, so both axes are in rbfx
        // space.
        float tx = -uz, tz = ux;            // 向きに直交する向き
        float y = floorYcm + ShadowLiftCm;
        for (int k = 0; k < 4; k++)
        {
            // Bit 0 of k picks −halfU or +halfU and bit 1 picks −halfV or +halfV, giving the same
            // corner order as the initial plate and its index list.
            float a = (k & 1) == 0 ? -halfU : halfU;
            float b = (k & 2) == 0 ? -halfV : halfV;
            v[k] = new RbfxVector3(cx + ux * a + tx * b, y, cz + uz * a + tz * b);
        }
        RbfxBridge.DynamicMeshSetPositions(part.Mesh, v);
        // The material is rewritten only when opacity changes by more than 0.004, and the stored
        // opacity is updated only then.
        if (Math.Abs(opacity - o) > 0.004f
            && RbfxBridge.StaticModelGetMaterialHandle(part.Model, 0, out var mh) == RbfxApiResult.Ok && mh != 0)
        {
            RbfxBridge.MaterialSetShaderParameterVector4(mh, "MatDiffColor", new RbfxVector4(0f, 0f, 0f, opacity));
            RbfxBridge.MaterialDestroy(mh);
            _shadows[slot] = (v, opacity);
        }
    }

    /// <summary>接地影のテクスチャ（64×64 の TGA。中心が濃く外周で 0 になる円）。書けなければ null。</summary>
    static string? EnsureShadowTexture()
    {
        static float SmoothStep(float e0, float e1, float x)
        {
            // Returns 0 below e0 and 1 above e1, with a smooth cubic between.
            float s = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
            return s * s * (3f - 2f * s);
        }
        try
        {
            string dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "sets", "_materials");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "ground_shadow_v1.tga");
            // An existing file is reused as it is; the texture is generated only once per cache.
            if (File.Exists(path)) { return path; }
            var buf = new byte[18 + 64 * 64 * 4];
            buf[2] = 2;   // 非圧縮の true color
            buf[12] = 64; buf[14] = 64; buf[16] = 32; buf[17] = 8;   // 64×64・32bit・アルファ 8bit
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // u and v run from −1 to 1 across the image, sampled at pixel centres.
                    float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                    float r = MathF.Sqrt(u * u + v * v);
                    // Example: r = 0.25 gives alpha 1, r = 0.625 gives 0.5, and r ≥ 1, including
                    // the corners, gives 0.
                    float a = 1f - SmoothStep(0.25f, 1.0f, r);   // 半径 0.25 までは濃いまま、外周で 0
                    int o = 18 + (y * 64 + x) * 4;
                    // The colour channels stay white; the material's black colour and this alpha
                    // make up the shadow.
                    buf[o] = buf[o + 1] = buf[o + 2] = 255;
                    buf[o + 3] = (byte)Math.Clamp((int)MathF.Round(a * 255f), 0, 255);
                }
            }
            File.WriteAllBytes(path, buf);
            // Clamp addressing keeps the transparent edge from wrapping into the opposite side.
            WriteClampParameters(path);
            return path;
        }
        catch { return null; }
    }

    // ---- 見せる／隠す・片付け ----

    /// <summary>組の部品をまとめて見せる／隠す。隠すときは画面の上の板も隠す。</summary>
    public void SetVisible(bool visible)
    {
        Visible = visible;
        foreach (var p in _parts) { RbfxBridge.NodeSetVisible(p.Node, visible); }
        if (!visible)
        {
            // Screen top plates are not in _parts, so they are hidden separately; showing the set
            // does not show them again.
            foreach (var s in _screens) { if (s.HasTop) { RbfxBridge.NodeSetVisible(s.TopNode, false); } }
        }
        // Counts every call, whether or not visibility changed.
        VisibleChanges++;
    }

    public int VisibleChanges { get; private set; }

    /// <summary>組の部品をすべて外す。</summary>
    public void Destroy()
    {
        foreach (var p in _parts)
        {
            // Props have Mesh 0 and only lose their node; generated parts release their dynamic
            // mesh as well.
            if (p.Mesh != 0) { RbfxBridge.DynamicMeshRelease(p.Mesh); }
            if (RbfxSceneUtilities.IsHandleValid(p.Node)) { RbfxBridge.DestroyNode(p.Node); }
        }
        _parts.Clear();
        _props.Clear();
        foreach (var s in _screens)
        {
            // Top plates were never added to _parts, so their meshes and nodes are released here.
            if (s.TopMesh != 0) { RbfxBridge.DynamicMeshRelease(s.TopMesh); }
            if (s.TopNode != 0 && RbfxSceneUtilities.IsHandleValid(s.TopNode)) { RbfxBridge.DestroyNode(s.TopNode); }
        }
        _screens.Clear();
        _doors.Clear();
        _mounts.Clear();
    }

    // ---- メッシュ ----

    /// <summary>床（4×4 に割った板。uv は cm のままで、繰り返しは AddPart が RepeatCm で割る）。</summary>
    public static (float[] Xyz, uint[] Idx, float[] Uv) BuildFloorMesh(StageSet.FloorSpec f)
    {
        // A 5 × 5 grid of vertices centred on the origin: a 4 m floor puts its columns at −200,
        // −100, 0, 100 and 200 cm.
        float sx = f.SizeXm * M, sz = f.SizeZm * M;
        var xyz = new float[5 * 5 * 3];
        var uv = new float[5 * 5 * 2];
        for (int row = 0; row <= 4; row++)
        {
            for (int col = 0; col <= 4; col++)
            {
                int i = row * 5 + col;
                float x = -sx / 2f + sx * col / 4f, z = -sz / 2f + sz * row / 4f;
                xyz[i * 3] = x; xyz[i * 3 + 1] = 0f; xyz[i * 3 + 2] = z;
                // UVs equal x and z in centimetres; AddPart divides them by RepeatCm.
                uv[i * 2] = x; uv[i * 2 + 1] = z;
            }
        }
        var idx = new List<uint>(96);
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                uint a = (uint)(row * 5 + col), b = a + 1, c = a + 5, d = c + 1;
                // Each cell becomes two triangles, a-c-b and b-c-d, where c and d are the next
                // row.
                idx.AddRange([a, c, b, b, c, d]);
            }
        }
        return (xyz, idx.ToArray(), uv);
    }

    /// <summary>背景紙（床から壁へ丸く立ち上がる面を円弧に回したもの）。</summary>
    public static (float[] Xyz, uint[] Idx) BuildCycloramaMesh(StageSet.BackgroundSpec b)
    {
        float dist = b.DistanceM * M;
        // The rounded foot is limited to 90% of the distance, so the profile never crosses the
        // centre.
        float fillet = Math.Clamp(b.FilletM, 0f, b.DistanceM * 0.9f) * M;
        float height = b.HeightM * M;
        // One segment per 5° of arc, at least 8: a 180° arc gets 36.
        int seg = Math.Max(8, (int)Math.Ceiling(b.ArcDeg / 5d));
        var profile = new List<(float R, float Y)>();
        for (int k = 0; k <= 6; k++)
        {
            double t = Math.PI / 2d * k / 6d;
            // A quarter circle of 7 points from the floor at radius distance − fillet up to the
            // wall at height fillet.
            profile.Add(((float)(dist - fillet + fillet * Math.Sin(t)), (float)(fillet - fillet * Math.Cos(t))));
        }
        // A straight vertical piece is added only when the backdrop is taller than its rounded
        // foot.
        if (height > fillet) { profile.Add((dist, height)); }
        profile[0] = (profile[0].R, 0.05f);   // 床と重ならないよう少しだけ浮かせる
        // A full circle uses seg columns and the last segment wraps to column 0 through the modulo
        // below; a partial arc needs one extra column.
        int cols = b.ArcDeg >= 359.9f ? seg : seg + 1;   // 一周なら最初の列へつなぐ
        // The arc is centred on angle 0, which lies on +Z, since x = R·sin and z = R·cos.
        double start = -b.ArcDeg / 2f * Math.PI / 180d, step = b.ArcDeg * Math.PI / 180d / seg;
        var xyz = new float[cols * profile.Count * 3];
        for (int c = 0; c < cols; c++)
        {
            double ang = start + step * c;
            float sin = (float)Math.Sin(ang), cos = (float)Math.Cos(ang);
            for (int k = 0; k < profile.Count; k++)
            {
                int o = (c * profile.Count + k) * 3;
                xyz[o] = profile[k].R * sin; xyz[o + 1] = profile[k].Y; xyz[o + 2] = profile[k].R * cos;
            }
        }
        var idx = new List<uint>(seg * (profile.Count - 1) * 6);
        for (int c = 0; c < seg; c++)
        {
            int next = (c + 1) % cols;
            for (int k = 0; k + 1 < profile.Count; k++)
            {
                uint here = (uint)(c * profile.Count + k), there = (uint)(next * profile.Count + k);
                idx.AddRange([here, here + 1, there, there, here + 1, there + 1]);
            }
        }
        return (xyz, idx.ToArray());
    }

    /// <summary>写真の壁の大きさ（幅は組から、高さは写真の縦横比から）。</summary>
    public static (float W, float H) WallSize(StageSet.BackgroundSpec b, float aspect)
    {
        // Aspect here is height over width, clamped to 0.1–10; a 4 m wide wall with aspect 0.75 is
        // 3 m tall.
        aspect = Math.Clamp(aspect, 0.1f, 10f);
        return (b.WidthM, b.WidthM * aspect);
    }

    /// <summary>一番背の高い全身の画で、壁の端が画に入らない近さ（幅と高さの両方で見て近いほう）。</summary>
    public static float AutoWallDistance(float widthM, float aboveFloorM)
    {
        float camDistance = TallestFullBody.Distance, lookY = TallestFullBody.Look.Y;
        // The horizontal half-angle tangent is the vertical one times 16/9, about 0.647; a 4 m
        // wall then gives 1.9 / 0.647 ≈ 2.94 m from the camera, minus the camera's distance.
        float byWidth = widthM / 2f * CoverMargin / (TanHalfFovV * BaseAspect) - camDistance;
        // Same idea vertically: the visible top above the look height, with the margin, divided by
        // the vertical tangent.
        float byHeight = (aboveFloorM * CoverMargin - lookY) / TanHalfFovV - camDistance;
        // The closer of the two distances is used, then clamped to 0.3–2.0 m.
        return Math.Clamp(Math.Min(byWidth, byHeight), MinWallDistanceM, MaxWallDistanceM);
    }

    /// <summary>部屋の 4 面の壁。holes の穴の分は張らない。</summary>
    public static (float[] Xyz, uint[] Idx, float[] Uv) BuildRoomWallsMesh(StageSet.RoomSpec room, float heightM, IReadOnlyList<WallMount.Hole>? holes = null)
    {
        // Half sizes in metres; vertices are scaled to centimetres only inside P.
        float w = room.SizeXm / 2f, d = room.SizeZm / 2f, h = heightM;
        var q = new RoomQuads();
        // Each wall starts at a corner and runs along dir for len metres; toU turns a hole's along
        // coordinate into distance from that corner.
        void Wall(string id, Vector3 origin, Vector3 dir, float len, Func<float, float> toU)
        {
            (float, float, float) P(float uu, float vv)
            {
                var p = (origin + dir * uu + new Vector3(0f, vv, 0f)) * M;
                return (p.X, p.Y, p.Z);
            }
            void Piece(float u0, float u1, float v0, float v1) => q.Add(P(u0, v0), P(u1, v0), P(u0, v1), P(u1, v1), u0 * M, u1 * M, v0 * M, v1 * M);

            // Holes are matched through MirrorWallX, their along values are negated on the ±z
            // walls, then clamped to the wall's length and height; empty ones are dropped.
            var cuts = (holes ?? Array.Empty<WallMount.Hole>())
                .Where(x => MirrorWallX(x.Wall) == id)
                .Select(x =>
                {
                    bool flip = x.Wall is "+z" or "-z";
                    float ua = toU(flip ? -x.AlongMin : x.AlongMin), ub = toU(flip ? -x.AlongMax : x.AlongMax);
                    return (U0: Math.Clamp(Math.Min(ua, ub), 0f, len), U1: Math.Clamp(Math.Max(ua, ub), 0f, len),
                            V0: Math.Clamp(x.BottomM, 0f, h), V1: Math.Clamp(x.TopM, 0f, h));
                })
                .Where(r => r.U1 > r.U0 && r.V1 > r.V0).ToList();
            // Every hole edge splits the wall into vertical strips.
            var stops = new SortedSet<float> { 0f, len };
            foreach (var cut in cuts) { stops.Add(cut.U0); stops.Add(cut.U1); }
            var us = stops.ToList();
            for (int j = 0; j + 1 < us.Count; j++)
            {
                float from = us[j], to = us[j + 1];
                if (to - from < 0.0001f) { continue; }
                float mid = (from + to) / 2f, top = 0f;
                // Holes covering the strip's middle are handled bottom-up: solid wall is emitted
                // below each hole, and top tracks the highest hole top so far.
                foreach (var cut in cuts.Where(r => r.U0 <= mid && mid <= r.U1).OrderBy(r => r.V0))
                {
                    if (cut.V0 > top + 0.0001f) { Piece(from, to, top, cut.V0); }   // 穴の下
                    top = Math.Max(top, cut.V1);
                }
                // Example: a 4 m wall with a hole from 1.0 to 1.9 m and 0 to 2.1 m high, in a 2.5
                // m room, gives full strips 0–1 and 1.9–4 and only a 2.1–2.5 m piece above the
                // hole.
                if (h > top + 0.0001f) { Piece(from, to, top, h); }   // 穴の上（穴が無ければ全面）
            }
        }
        // On +z, an along value of −w maps to u 0; on −z, along w does, so each wall's u starts at
        // its own corner.
        Wall("+z", new Vector3(-w, 0f, d), new Vector3(1f, 0f, 0f), 2f * w, al => al + w);
        Wall("-z", new Vector3(w, 0f, -d), new Vector3(-1f, 0f, 0f), 2f * w, al => w - al);
        Wall("+x", new Vector3(w, 0f, d), new Vector3(0f, 0f, -1f), 2f * d, al => d - al);
        Wall("-x", new Vector3(-w, 0f, -d), new Vector3(0f, 0f, 1f), 2f * d, al => al + d);
        return q.ToArrays();
    }

    /// <summary>部屋の天井。</summary>
    public static (float[] Xyz, uint[] Idx, float[] Uv) BuildRoomCeilingMesh(StageSet.RoomSpec room, float heightM)
    {
        float hx = room.SizeXm * M / 2f, hz = room.SizeZm * M / 2f, y = heightM * M;
        var q = new RoomQuads();
        // One quad at the room height; its u runs over the z extent and its v over the x extent,
        // both in centimetres.
        q.Add((-hx, y, -hz), (-hx, y, hz), (hx, y, -hz), (hx, y, hz), hz * 2f, hx * 2f);
        return q.ToArrays();
    }

    /// <summary>写真の壁（写真の板と、足りない高さは写真の上端を延ばした板）。</summary>
    public static (float[] Xyz, uint[] Idx, float[] Uv) BuildWallMesh(float distanceM, float wM, float hM, float extendTopM = 0f)
    {
        float w = wM * M, h = hM * M, z = distanceM * M;
        // The extension's top; with no extension it equals the photo top.
        float top = (hM + Math.Max(0f, extendTopM)) * M;
        var xyz = new float[]
        {
            -w / 2f, 0f, z,    w / 2f, 0f, z,
            -w / 2f, h, z,     w / 2f, h, z,
            -w / 2f, top, z,   w / 2f, top, z,
        };
        // The left edge gets u = 1 and the right edge u = 0; the extension's top row repeats v =
        // 0, so the photo's top row is stretched up.
        var uv = new float[] { 1f, 1f, 0f, 1f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f };
        // The extension quad is added only when it is more than 0.5 cm tall.
        var idx = top > h + 0.5f
            ? new uint[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5 }
            : new uint[] { 0, 2, 1, 1, 2, 3 };
        return (xyz, idx, uv);
    }

    /// <summary>空の写真の読み方（横は wrap・縦は clamp）。すでにあれば書かない。</summary>
    static void WriteSkyTextureParameters(string photo)
    {
        // The parameter file sits beside the photo with the same base name; an existing one is
        // kept, so whichever of this and WriteClampParameters writes first decides that photo's
        // addressing.
        string path = Path.ChangeExtension(photo, ".xml");
        if (File.Exists(path)) { return; }
        try
        {
            File.WriteAllText(path, "<texture>\n    <address coord=\"u\" mode=\"wrap\" />\n    <address coord=\"v\" mode=\"clamp\" />\n</texture>\n");
        }
        catch { }
    }

    /// <summary>空の球（upperOnly なら上半分と、地平線の下 belowDeg 度まで）。内側から見える向きに巻く。</summary>
    public static (float[] Xyz, uint[] Idx, float[] Uv) BuildSkyMesh(float radiusM, float horizon, int seg = 64, int rings = 32, bool upperOnly = false, float belowDeg = 0f)
    {
        int upper = rings / 2, extra = 0;
        if (upperOnly)
        {
            // Example: with 32 rings the upper half has 16; BelowDeg 10 adds ceil(10/90 × 16) = 2
            // more rings, 18 in total.
            extra = belowDeg > 0f ? Math.Max(1, (int)MathF.Ceiling(belowDeg / 90f * upper)) : 0;
            rings = upper + extra;
        }
        float r = radiusM * M;
        int cols = seg + 1, rows = rings + 1;
        var xyz = new float[cols * rows * 3];
        var uv = new float[cols * rows * 2];
        var idx = new List<uint>(seg * rings * 6);

        // 段 row の位置（0＝天頂・0.5＝地平線・1＝真下）
        float T(int row) => !upperOnly ? (float)row / rings
            : row > upper ? 0.5f + belowDeg / 180f * (row - upper) / extra
            : 0.5f * row / upper;
        Vector3 Vertex(int i) => new(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
        void Tri(int a, int b, int c)
        {
            var pa = Vertex(a); var pb = Vertex(b); var pc = Vertex(c);
            var cross = Vector3.Cross(pb - pa, pc - pa);
            // Triangles collapsed at the pole have almost no area and are skipped.
            if (cross.LengthSquared() < 1e-6f) { return; }   // 極で潰れた三角形は出さない
            var centroid = (pa + pb + pc) / 3f;
            // The winding is chosen so the normal points towards the centre, making the sphere
            // visible from inside.
            if (Vector3.Dot(cross, -centroid) >= 0f) { idx.AddRange([(uint)a, (uint)b, (uint)c]); }
            else { idx.AddRange([(uint)a, (uint)c, (uint)b]); }
        }

        float vHorizon = 1f - horizon;   // 写真の地平線の v
        for (int row = 0; row < rows; row++)
        {
            float elev = MathF.PI / 2f - T(row) * MathF.PI;
            // The zenith maps to v 0, the horizon to 1 − horizon and straight down to 1: with
            // horizon 0.4, 45° of elevation gives v 0.3.
            float v = elev >= 0f ? vHorizon * (1f - elev / (MathF.PI / 2f))
                                 : vHorizon + (1f - vHorizon) * (-elev / (MathF.PI / 2f));
            for (int col = 0; col < cols; col++)
            {
                // seg + 1 columns let the seam carry both u 0 and u 1, which the wrapping u
                // addressing joins.
                float u = (float)col / seg;
                float az = u * MathF.PI * 2f;
                int n = row * cols + col;
                xyz[n * 3] = r * MathF.Cos(elev) * MathF.Sin(az);
                xyz[n * 3 + 1] = r * MathF.Sin(elev);
                // Azimuth 0 points to −Z and u grows turning towards +X.
                xyz[n * 3 + 2] = -r * MathF.Cos(elev) * MathF.Cos(az);
                uv[n * 2] = u;
                uv[n * 2 + 1] = v;
            }
        }
        for (int row = 0; row < rings; row++)
        {
            for (int col = 0; col < seg; col++)
            {
                int p0 = row * cols + col, p1 = p0 + 1, p2 = p0 + cols, p3 = p2 + 1;
                Tri(p0, p1, p2);
                Tri(p1, p3, p2);
            }
        }
        return (xyz, idx.ToArray(), uv);
    }

    /// <summary>写真の読み方（縦横とも clamp）。すでにあれば書かない。</summary>
    static void WriteClampParameters(string photo)
    {
        // Same file path as WriteSkyTextureParameters, so only the first of the two ever writes
        // it.
        string path = Path.ChangeExtension(photo, ".xml");
        if (File.Exists(path)) { return; }
        try
        {
            File.WriteAllText(path, "<texture>\n    <address coord=\"u\" mode=\"clamp\" />\n    <address coord=\"v\" mode=\"clamp\" />\n</texture>\n");
        }
        catch { }
    }

    internal static (bool Ok, StageSetBuilder? Build, string Message) Fail(StageSetBuilder b, string message)
    {
        // Destroys every part made so far, so a failed build leaves nothing in the scene.
        b.Destroy();
        return (false, null, message);
    }

    // 穴の壁の名前を部屋の壁の名前へ（X の面だけ入れ替わる）
    internal static string? MirrorWallX(string? wall) => wall switch
    {
        "+x" => "-x",
        "-x" => "+x",
        _ => wall,
    };

    /// <summary>
    /// Mesh is 0 for props loaded from a model file; Vertices and Triangles feed the builder's
    /// totals.
    /// </summary>
    public sealed record Part(string Name, ulong Node, ulong Model, ulong Mesh, int Vertices, int Triangles);

    /// <summary>
    /// World holds anchor positions in floor metres as computed when the prop was placed, and
    /// Placement is the pose every tilt starts from.
    /// </summary>
    public sealed record PlacedProp(string Key, PropItem Item, IReadOnlyDictionary<string, Vector3> World, float ConvertMs, int Triangles, PropPlacement Placement);

    public sealed record PlacedScreen(string Key, PropItem.ScreenSpec Spec, Vector3 CenterM, Vector3 NormalM, float WidthM, float HeightM,
                                      ulong Model, ulong Node, ulong TopModel = 0, ulong TopNode = 0, ulong TopMesh = 0)
    {
        /// <summary>
        /// The height is kept above 1e-6 so a collapsed screen does not divide by zero.
        /// </summary>
        public float Aspect => WidthM / Math.Max(1e-6f, HeightM);
        /// <summary>
        /// A zero TopModel means the top plate could not be made.
        /// </summary>
        public bool HasTop => TopModel != 0;
    }

    /// <summary>
    /// Pivot is the hinge axis in floor x and z; Sign turns a requested angle into the opening
    /// direction.
    /// </summary>
    public sealed record DoorLeaf(string Key, Vector2 Pivot, float Sign, float OpenDeg, float OpenS, float CloseS);

    /// <summary>面を足していくメッシュ（m で受け取り、X を反転して cm で持つ）。</summary>
    sealed class MeshParts
    {
        readonly List<float> _xyz = [];
        readonly List<uint> _idx = [];

        /// <summary>a→b が下の辺・c→d が上の辺の四角。front の側から見て表になるように巻く。</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 front)
        {
            // Everything is mirrored in X, the front vector too, so the winding check below works
            // in mesh space.
            static Vector3 Mx(Vector3 p) => new(-p.X, p.Y, p.Z);
            a = Mx(a); b = Mx(b); c = Mx(c); d = Mx(d); front = Mx(front);
            // The triangle a-c-b has normal (c − a) × (b − a); when that points away from front,
            // left and right are swapped to turn the quad around.
            if (Vector3.Dot(Vector3.Cross(c - a, b - a), front) < 0f) { (a, b) = (b, a); (c, d) = (d, c); }
            uint first = (uint)(_xyz.Count / 3);
            foreach (var p in new[] { a, b, c, d }) { _xyz.Add(p.X * M); _xyz.Add(p.Y * M); _xyz.Add(p.Z * M); }
            // Both triangles use the same order as AddScreen and the floor grid.
            _idx.AddRange([first, first + 2, first + 1, first + 1, first + 2, first + 3]);
        }

        /// <summary>奥行き d の位置に張る四角（沿う向き a0〜a1・高さ y0〜y1）。</summary>
        public void Rect(Func<float, float, float, Vector3> at, float a0, float a1, float y0, float y1, float d, Vector3 front, Vector3 along)
            => Quad(at(a0, y0, d), at(a1, y0, d), at(a0, y1, d), at(a1, y1, d), front);

        /// <summary>箱（前後・左右・上と、bottom なら下も）。</summary>
        public void Box(Func<float, float, float, Vector3> at, float a0, float a1, float y0, float y1, float d0, float d1, bool bottom)
        {
            // The along and depth directions come from At itself, so each box face points outward
            // whatever the wall's orientation.
            var along = Vector3.Normalize(at(1f, 0f, 0f) - at(0f, 0f, 0f));
            var depth = Vector3.Normalize(at(0f, 0f, 1f) - at(0f, 0f, 0f));
            Quad(at(a0, y0, d1), at(a1, y0, d1), at(a0, y1, d1), at(a1, y1, d1), depth);
            Quad(at(a0, y0, d0), at(a1, y0, d0), at(a0, y1, d0), at(a1, y1, d0), -depth);
            Quad(at(a0, y0, d0), at(a0, y0, d1), at(a0, y1, d0), at(a0, y1, d1), -along);
            Quad(at(a1, y0, d0), at(a1, y0, d1), at(a1, y1, d0), at(a1, y1, d1), along);
            Quad(at(a0, y1, d0), at(a1, y1, d0), at(a0, y1, d1), at(a1, y1, d1), Vector3.UnitY);
            if (bottom) { Quad(at(a0, y0, d0), at(a1, y0, d0), at(a0, y0, d1), at(a1, y0, d1), -Vector3.UnitY); }
        }

        public (float[] Xyz, uint[] Idx) ToArrays() => (_xyz.ToArray(), _idx.ToArray());
    }

    /// <summary>部屋の面（cm の四隅と uv で足す）。</summary>
    sealed class RoomQuads
    {
        readonly List<float> _xyz = [];
        readonly List<float> _uv = [];
        readonly List<uint> _idx = [];

        public void Add((float, float, float) a, (float, float, float) b, (float, float, float) c, (float, float, float) d, float uMax, float vMax)
            => Add(a, b, c, d, 0f, uMax, 0f, vMax);

        public void Add((float, float, float) a, (float, float, float) b, (float, float, float) c, (float, float, float) d, float u0, float u1, float v0, float v1)
        {
            // Indices continue from the vertices already added, so quads accumulate into one mesh.
            uint first = (uint)(_xyz.Count / 3);
            foreach (var (x, y, z) in new[] { a, b, c, d }) { _xyz.Add(x); _xyz.Add(y); _xyz.Add(z); }
            _uv.AddRange([u0, v0, u1, v0, u0, v1, u1, v1]);
            // There is no winding check here; the order in which the corners are passed decides
            // which side faces out.
            _idx.AddRange([first, first + 2, first + 1, first + 1, first + 2, first + 3]);
        }

        public (float[] Xyz, uint[] Idx, float[] Uv) ToArrays() => (_xyz.ToArray(), _idx.ToArray(), _uv.ToArray());
    }
}
