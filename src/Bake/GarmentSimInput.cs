/*
 * Turns one body's measurements and one garment recipe into a single flat bundle of simulation
 * input, in centimetres with +y up. BuildAsync loads the body's base torso and resolves the
 * recipe's parameters for that body. It then drafts the garment along one of three paths: skirt,
 * pants, or the general recipe-runner path. The general path can also sew on a collar, attach a
 * dress skirt to a bodice, and collect front-overlap data. After drafting, dress parameters are
 * replaced by the skirt recipe's drape values. Settings and tiers are then derived, and vertices
 * and triangles are flattened into the arrays the simulator reads.
 */
using System.Text;
using System.Text.Json;
using NorroRia.Pattern;

namespace NorroRia.Bake;

/// <summary>
/// 服1体の採寸と型紙から、物理シミュレーション用の材料を組み立てる。
///
/// 出力はシミュレーション器の座標系（cm、上が+y）の世界座標。
/// </summary>
public sealed class GarmentSimInput
{
    public required string BodyId { get; init; }
    public required string GarmentId { get; init; }
    /// <summary>休止形状（cm）。</summary>
    public required float[] RestXyz { get; init; }
    /// <summary>出発時の置き方（cm）。無い場合は休止形状と同じ。</summary>
    public required float[] StartXyz { get; init; }
    /// <summary>
    /// Flat triangle list with three vertex indices per triangle, built from whichever triangle set
    /// BuildAsync chose for the rest shape.
    /// </summary>
    public required uint[] SimIndices { get; init; }
    /// <summary>
    /// Vertex indices held fixed during the drape: the waist ring for skirts and pants, the neck
    /// boundary otherwise, plus every bodice vertex for a dress.
    /// </summary>
    public required uint[] Pins { get; init; }
    public required SimSettings Settings { get; init; }
    /// <summary>
    /// True when the recipe has no "torso" module, or when the garment is a dress; this also
    /// selects the larger gravity value in Settings.
    /// </summary>
    public required bool HangsFree { get; init; }
    /// <summary>
    /// 胴の三角形（袖・襟以外）に属する頂点。スカート・パンツでは全頂点。
    /// </summary>
    public required bool[] TorsoVertex { get; init; }
    /// <summary>
    /// Newline-joined notes gathered from drafting, dress assembly, collar offsetting and collar
    /// building.
    /// </summary>
    public required string Diagnostics { get; init; }
    /// <summary>この服に袖（左右の腕）のパネルがあるか。</summary>
    public bool HasSleeves { get; init; }

    /// <summary>襟以外の三角形（胴・袖）に属する頂点。</summary>
    public required bool[] TorsoOrSleeveVertex { get; init; }

    /// <summary>ワンピースの身ごろの頂点数。頂点番号が若い側がこれにあたる。</summary>
    public int BodiceVertexCount { get; init; }

    /// <summary>
    /// 動きを見るときの釘。ワンピースでは組み合わせる前の襟ぐりの釘、ほかは <see cref="Pins"/> と同じ。
    /// </summary>
    public required uint[] MotionPins { get; init; }

    /// <summary>重なり制約で使う三角形。</summary>
    public int[][] LapTriangles { get; init; } = [];
    /// <summary>三角形ごとのパネルの種類。</summary>
    public PanelId[] LapPanels { get; init; } = [];
    /// <summary>重なり制約の対（頂点 A, 頂点 B）。</summary>
    public (int A, int B)[] LapPairs { get; init; } = [];
    /// <summary>ボタンの頂点。</summary>
    public int[] ButtonVertices { get; init; } = [];
    /// <summary>重なりの間隔（cm）。</summary>
    public double LapClearanceCm { get; init; }

    /// <summary>ワンピースのスカート部分の網。</summary>
    public SectorPanelMesh? SkirtGrid { get; init; }
    /// <summary>スカート丈（<c>skirt.length</c>）。</summary>
    public double SkirtLengthCm { get; init; }
    /// <summary>段の仕様（ワンピースで段数が1以上のときだけ）。</summary>
    public TierSpec? Tiers { get; init; }

    /// <summary>ポロシャツの台襟の網。</summary>
    [field: NonSerialized]
    public SectorPanelMesh? CollarStand { get; init; }
    /// <summary>ポロシャツの上襟の網。</summary>
    [field: NonSerialized]
    public SectorPanelMesh? CollarFall { get; init; }

    /// <summary>
    /// Counts vertices by dividing the flat array by three, so RestXyz must always hold whole xyz
    /// triples.
    /// </summary>
    public int VertexCount => RestXyz.Length / 3;

    /// <summary>型紙から作った服なら 1。体の網を服として扱うもの（BodyMesh.AsGarment）は 0。</summary>
    public int Pattern { get; init; }

    /// <summary>服の重なりの側："outer"（外側の上）・"inner"（内側の上）・"bottom"（下）・"dress"（ワンピース）。</summary>
    public string Garment => GarmentBaker.RoleOf(GarmentId) switch
    {
        GarmentBaker.Role.OuterTop => "outer", GarmentBaker.Role.Bottom => "bottom", GarmentBaker.Role.OnePiece => "dress", _ => "inner",
    };

    /// <summary>頂点ごとの、服の中の頂点番号。</summary>
    public int[] GarmentVertexIndex => [.. Enumerable.Range(0, VertexCount)];

    /// <summary>頂点ごとの、休止形状の縦の軸（x・z の平均を通る）からの水平の距離（cm）。</summary>
    public float[] BodyCylinderRadius
    {
        get
        {
            int n = VertexCount;
            float cx = 0, cz = 0;
            for (int v = 0; v < n; v++) { cx += RestXyz[v * 3] / n; cz += RestXyz[v * 3 + 2] / n; }
            return [.. Enumerable.Range(0, n).Select(v => MathF.Sqrt((RestXyz[v * 3] - cx) * (RestXyz[v * 3] - cx) + (RestXyz[v * 3 + 2] - cz) * (RestXyz[v * 3 + 2] - cz)))];
        }
    }

    /// <summary>
    /// Converts pattern coordinates to simulator coordinates by scaling by 100, making the
    /// pattern's Z the world y, and negating Y into the world z; for example (0.1, 0.2, 1.5)
    /// becomes (10, 150, -20).
    /// </summary>
    static float[] ToWorld(IReadOnlyList<Vec3> v)
    {
        var o = new float[v.Count * 3];
        for (int i = 0; i < v.Count; i++)
        {
            o[i * 3] = (float)(v[i].X * 100.0);
            o[i * 3 + 1] = (float)(v[i].Z * 100.0);
            o[i * 3 + 2] = (float)(-v[i].Y * 100.0);
        }
        return o;
    }

    /// <summary>
    /// Builds the full input for one body and garment; overrides replace resolved recipe parameters
    /// by key, and dressStage1World is an already simulated bodice in world coordinates with one
    /// xyz triple per bodice vertex.
    /// </summary>
    public static async Task<GarmentSimInput> BuildAsync(
        string bodyId, string garmentId, BodySeedSkin.Result seed,
        IReadOnlyDictionary<string, JsonElement>? overrides = null,
        float[]? dressStage1World = null)
    {
        // Throws when the body has no base torso asset, so no later step ever runs with a missing
        // body.
        var asset = await CanonicalTorsoLibrary.LoadAsync(bodyId)
            ?? throw new InvalidOperationException($"{bodyId} の基準トルソ資産がありません");
        var torso = CanonicalTorsoLibrary.CreateRuntime(asset, asset.NativeHeightCm).Torso;

        var (recipe, schema) = await GarmentRecipeCatalog.LoadByRecipeIdAsync(garmentId);
        // Copies the caller's overrides into an ordinal-keyed dictionary, so a null overrides
        // argument resolves with recipe defaults only.
        var overrideMap = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (overrides is not null)
            foreach (var (k, v) in overrides) overrideMap[k] = v;
        var parameters = await GarmentRecipeCatalog.ResolveForBodyAsync(schema, bodyId, overrideMap, recipe.Overrides);
        // Read here for every garment, but read again further down when a dress swaps in the skirt
        // recipe's drape values.
        double bodyMargin = parameters.GetNumber("drape.bodyMargin");

        var diag = new StringBuilder();
        // Stays null for skirts and pants; the result then reuses torsoVertex, which marks every
        // vertex for those garments.
        bool[]? torsoOrSleeve = null;
        // 裾を持つ型紙では、頂点番号が若い側がこの数の身ごろの頂点になる。
        int dressFixedCount = 0;
        // Set only on the dress path, where it keeps the neck pins from before the skirt is joined
        // on.
        int[]? motionPins = null;
        var hasSleeves = false;

        SectorPanelMesh? skirtGrid = null;
        SectorPanelMesh? collarStand = null;
        SectorPanelMesh? collarFall = null;

        // Overlap data stays empty unless the built garment reports lap pairs.
        var lapTris = Array.Empty<int[]>();
        var lapPanels = Array.Empty<PanelId>();
        var lapPairs = Array.Empty<(int A, int B)>();
        var buttons = Array.Empty<int>();
        double lapSepCm = 0.0;

        Vec3[] restVertices;
        Vec3[] startVertices;
        int[][] restTriangles;
        int[] pinIndices;
        bool[] torsoVertex;

        switch (garmentId)
        {
            case "skirt":
            {
                var shape = SkirtDrafting.BuildRestShape(SkirtDrafting.FromBody(torso, parameters));
                restVertices = shape.Vertices;
                startVertices = shape.StartVertices;
                restTriangles = shape.Triangles;
                pinIndices = shape.WaistRingIndices;
                torsoVertex = Enumerable.Repeat(true, restVertices.Length).ToArray();
                diag.Append(shape.Diagnostics);
                break;
            }
            // Pants return no start pose, so StartXyz later falls back to the rest shape.
            case "pants":
            {
                var pipeline = PantsDrapePipeline.BuildRestShape(torso, parameters);
                restVertices = pipeline.Item2.Vertices;
                startVertices = Array.Empty<Vec3>();
                restTriangles = pipeline.Item2.Triangles;
                pinIndices = pipeline.Item2.WaistRingIndices;
                torsoVertex = Enumerable.Repeat(true, restVertices.Length).ToArray();
                diag.Append(pipeline.Item2.Diagnostics);
                break;
            }
            default:
            {
                // 袖の軸は肩〜肘の2点から取る。取れない側は反対の腕を鏡映して使う。
                parameters = SleeveArmPath.Inject(parameters, seed.BaseEmpties);
                // Each direction runs from shoulder to elbow with the y difference negated; it is
                // null when either named point is missing from the seed.
                var leftArm = Opening("Shoulder_L", "Elbow_L");
                var rightArm = Opening("Shoulder_R", "Elbow_R");
                // The front axis uses the left arm only when its X is positive; otherwise it
                // mirrors the right arm by negating X. The back axis follows the same rule with
                // the sides swapped, and both are null when neither arm is found.
                Vec3? perFront = leftArm is { } l && l.X > 0 ? l
                               : OtherOpening(rightArm);
                Vec3? perBack = rightArm is { } r && r.X < 0 ? r
                              : OtherOpening(leftArm);

                var runner = GarmentRecipeRunner.CreateDefaultRunner();
                // 台襟と上襟の2枚が揃う型紙でだけ、襟を身体へ縫い合わせる。
                CollarSpec? collar = null;
                var pieces = runner.Run(recipe, torso, parameters).Pieces;
                var stand = pieces.FirstOrDefault(x => x.Id == "collar_stand")?.Sector;
                var fall = pieces.FirstOrDefault(x => x.Id == "collar_fall")?.Sector;
                // A collar is passed to the builder only when the recipe yields both pieces;
                // negative centimetre values clamp to zero before the metre conversion, so 3 cm
                // becomes 0.03.
                if (stand is not null && fall is not null)
                {
                    collar = new CollarSpec(stand, fall)
                    {
                        FrontOpeningM = Math.Max(0.0, Num(parameters, "collar.frontOpeningCm") / 100.0),
                        SplitFall = true,
                        GorgeAngleRad = Num(parameters, "collar.gorgeAngleDeg") * Math.PI / 180.0,
                        NotchWidthM = Math.Max(0.0, Num(parameters, "collar.notchWidthCm") / 100.0),
                        StandFrontOpeningM =
                            Math.Max(0.0, Num(parameters, "collar.standFrontOpeningCm") / 100.0),
                    };
                }
                var garment = runner.BuildForDrape(garmentId, torso, parameters, perFront, perBack, collar);
                // ワンピースは段1の身ごろの形にスカートを組み合わせる。
                if (GarmentKinds.IsDress(garmentId) && dressStage1World is not null)
                {
                    // The stage-1 bodice must match the freshly built garment vertex for vertex,
                    // because the assembler pairs them by index.
                    if (dressStage1World.Length != garment.Vertices.Length * 3)
                        throw new InvalidOperationException(
                            $"ワンピースの段1 の頂点数が合わない（{dressStage1World.Length / 3} 対 {garment.Vertices.Length}）");
                    // Applies the inverse of ToWorld, so world (10, 150, -20) maps back to (0.1,
                    // 0.2, 1.5).
                    var bodiceCm = new Vec3[garment.Vertices.Length];
                    for (int i = 0; i < bodiceCm.Length; i++)
                        bodiceCm[i] = new Vec3(
                            dressStage1World[i * 3] / 100.0,
                            -dressStage1World[i * 3 + 2] / 100.0,
                            dressStage1World[i * 3 + 1] / 100.0);
                    // Requires pieces with the ids "front" and "back"; First throws if either is
                    // missing.
                    var draft = DressSkirtComponent.Draft(
                        pieces.First(x => x.Id == "front"), pieces.First(x => x.Id == "back"),
                        parameters);
                    var assembled = DressAssembler.Build(garment, bodiceCm, draft);
                    diag.Append(assembled.Diagnostics).Append('\n');
                    // Captured before garment is replaced, so the motion pins refer to the
                    // bodice's own neck boundary.
                    motionPins = garment.NeckBoundaryIndices;
                    garment = assembled.Garment;
                    // Takes the last skirt panel if the assembled garment holds several.
                    skirtGrid = garment.SectorPanels
                        .LastOrDefault(x => x.Id == PanelId.Skirt);
                    dressFixedCount = assembled.BodiceVertexCount;
                }
                startVertices = garment.StartVertices;
                // The collar offset runs only when no start pose already exists and the gap is
                // positive. If the offset returns a different vertex count, the builder's start
                // vertices are restored.
                double gapM = Math.Max(0.0, Num(parameters, "drape.collarBodyGap") / 100.0);
                if (gapM > 0 && startVertices.Length == 0)
                {
                    string collarDiag;
                    (startVertices, collarDiag) = CollarStartPose.Offset(garment, gapM);
                    diag.Append(collarDiag).Append('\n');
                    if (startVertices.Length != garment.Vertices.Length)
                        startVertices = garment.StartVertices;
                }

                restVertices = garment.Vertices;
                // Oriented triangles are used only when they match the plain triangles one for
                // one; the panel lookups below still index garment.Triangles.
                restTriangles = garment.OrientedTriangles.Length == garment.Triangles.Length
                                     ? garment.OrientedTriangles : garment.Triangles;
                pinIndices = garment.NeckBoundaryIndices;

                // Extract the collar panels (poloshirt only)
                if (garmentId == "poloshirt")
                {
                    collarStand = garment.SectorPanels.FirstOrDefault(x => x.Id == PanelId.CollarStand);
                    collarFall = SectorPanelMesh.MergeCollarFall(garment.SectorPanels);
                }
                // Adds every bodice index to the neck pins and drops duplicates; for example, neck
                // [3, 5, 40] with 4 bodice vertices gives [3, 5, 40, 0, 1, 2].
                if (dressFixedCount > 0)
                    pinIndices = pinIndices.Concat(Enumerable.Range(0, dressFixedCount)).Distinct().ToArray();
                torsoVertex = new bool[restVertices.Length];
                torsoOrSleeve = new bool[restVertices.Length];
                // Marks vertices by the panels of the triangles that use them. A vertex shared by
                // a collar triangle and a body triangle still counts as body, and sleeve vertices
                // count only toward torsoOrSleeve.
                for (int t = 0; t < garment.Triangles.Length; t++)
                {
                    var panel = garment.TrianglePanels[t];
                    bool isCollar = panel is PanelId.CollarStand or PanelId.CollarFall or PanelId.CollarFallRight;
                    bool isSleeve = panel is PanelId.LeftSleeve or PanelId.RightSleeve;
                    if (!isCollar) foreach (var v in garment.Triangles[t]) torsoOrSleeve[v] = true;
                    if (isSleeve) hasSleeves = true;
                    if (!isCollar && !isSleeve) foreach (var v in garment.Triangles[t]) torsoVertex[v] = true;
                }
                if (garment.LapPairs.Length > 0)
                {
                    lapTris = garment.Triangles;
                    lapPanels = garment.TrianglePanels;
                    lapPairs = garment.LapPairs;
                    buttons = garment.ButtonVertices;
                    // If converting the parameters to pattern parameters throws, the clearance
                    // falls back to 0.4 cm.
                    try
                    {
                        double fullSep = TShirtPatternParamsAdapter.ToPatternParams(
                            parameters).FrontOpeningLapSeparationM * 100.0;
                        lapSepCm = fullSep;
                    }
                    catch { lapSepCm = 0.4; }
                }
                // Reports the piece count, whether a collar was sewn, whether the front sleeve
                // axis was found, and how many distinct panel kinds the triangles use.
                diag.Append($"型紙{pieces.Count}枚／襟={(collar is null ? "なし" : "台襟・上襟を縫合")}／袖の軸={(perFront.HasValue ? "OK" : "取れず")}／パネル{garment.TrianglePanels.Distinct().Count()}種");
                if (garment.CollarDiagnostics.Length > 0)
                    diag.Append('\n').Append(garment.CollarDiagnostics);

                Vec3? Opening(string sName, string eName)
                {
                    if (!seed.BaseEmpties.TryGetValue(sName, out var s)
                        || !seed.BaseEmpties.TryGetValue(eName, out var e)) return null;
                    return new Vec3(e[0] - s[0], -(e[1] - s[1]), e[2] - s[2]);
                }
                // Mirrors a direction across the body's side-to-side plane by negating X, and
                // passes null through unchanged.
                Vec3? OtherOpening(Vec3? a) => a is { } v ? new Vec3(-v.X, v.Y, v.Z) : null;
                break;
            }
        }

        // ワンピースはスカートの型紙の drape.* の値で上書きして流す。
        if (dressFixedCount > 0)
        {
            // Only keys starting with "drape." are copied from the skirt recipe, so drafting has
            // already used the dress's own values and only the simulation settings change here.
            var (skirtRecipe, _) = await GarmentRecipeCatalog.LoadByRecipeIdAsync("skirt");
            var dict = parameters.Values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            foreach (var (k, v) in skirtRecipe.Overrides)
                if (k.StartsWith("drape.", StringComparison.Ordinal)) dict[k] = v;
            parameters = new ResolvedParameters(dict);
            bodyMargin = parameters.GetNumber("drape.bodyMargin");
        }

        // 胴の部品を持たない型紙とワンピースは HangsFree として扱う。
        bool hangsFree = !recipe.Modules.Contains("torso", StringComparer.Ordinal) || dressFixedCount > 0;
        // Missing or non-numeric drape keys take the fallbacks shown. Hanging garments get gravity
        // 980, and those resting on the torso get 9.8.
        var settings = new SimSettings(
            bodyMargin,
            NumD(parameters, "drape.damping", 0.0),
            NumD(parameters, "drape.bendAlpha", 0.72),
            NumD(parameters, "drape.selfCollision", 0.0),
            BoolD(parameters, "drape.selfCollisionTriangles", true),
            BoolD(parameters, "drape.selfCollisionOriented", false),
            hangsFree ? 980.0 : 9.8);
        // Tiers are built only for dresses, and MakeTiers can still return null.
        var tiers = dressFixedCount > 0 ? MakeTiers(parameters) : null;

        // The rest shape is converted once and reused as the start pose when the start vertex
        // count differs from the rest count, as with an empty array.
        var rest = ToWorld(restVertices);
        var indices = new uint[restTriangles.Length * 3];
        for (int t = 0; t < restTriangles.Length; t++)
        {
            indices[t * 3] = (uint)restTriangles[t][0];
            indices[t * 3 + 1] = (uint)restTriangles[t][1];
            indices[t * 3 + 2] = (uint)restTriangles[t][2];
        }

        // The lap clearance adds the self-collision distance to the front-opening separation, so
        // with no lap pairs it equals the self-collision value alone.
        return new GarmentSimInput
        {
            BodyId = bodyId, GarmentId = garmentId, Pattern = 1,
            RestXyz = rest,
            StartXyz = startVertices.Length == restVertices.Length
                ? ToWorld(startVertices) : rest,
            SimIndices = indices,
            Pins = pinIndices.Select(i => (uint)i).ToArray(),
            Settings = settings,
            HangsFree = hangsFree,
            TorsoVertex = torsoVertex,
            Diagnostics = diag.ToString(),
            BodiceVertexCount = dressFixedCount,
            HasSleeves = hasSleeves,
            TorsoOrSleeveVertex = torsoOrSleeve ?? torsoVertex,
            MotionPins = (motionPins ?? pinIndices).Select(i => (uint)i).ToArray(),
            LapTriangles = lapTris,
            LapPanels = lapPanels,
            LapPairs = lapPairs,
            ButtonVertices = buttons,
            LapClearanceCm = lapSepCm + NumD(parameters, "drape.selfCollision", 0.0),
            SkirtGrid = skirtGrid,
            SkirtLengthCm = NumD(parameters, "skirt.length", 0.0),
            Tiers = tiers,
            CollarStand = collarStand,
            CollarFall = collarFall,
        };

        // Returns 0.0 for a missing or non-numeric key, which the collar values above then clamp
        // or use as is.
        double Num(ResolvedParameters ps, string key)
        {
            if (ps.Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number)
                return e.GetDouble();
            return 0.0;
        }

        double NumD(ResolvedParameters ps, string key, double fallback)
        {
            if (ps.Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number)
                return e.GetDouble();
            return fallback;
        }

        // Accepts only JSON true or false; any other kind, including strings, falls back.
        bool BoolD(ResolvedParameters ps, string key, bool fallback)
        {
            if (ps.Values.TryGetValue(key, out var e))
                return e.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => fallback };
            return fallback;
        }

        // Returns null unless "tiers.count" is a number of at least 1. The count is rounded to the
        // nearest integer, so 2.6 gives 3 tiers.
        TierSpec? MakeTiers(ResolvedParameters ps)
        {
            if (!ps.Values.TryGetValue("tiers.count", out var c)
                || c.ValueKind != JsonValueKind.Number || c.GetDouble() < 1) return null;
            // Setting ATOI_DRESS_TRIMS to "0" zeroes both frill widths. Ornaments are on unless
            // ATOI_DRESS_ORNAMENTS is "0" and need "tiers.ornaments" of at least 0.5. Puff is zero
            // when ATOI_DRESS_PUFF is "0", else comes from ATOI_PUFF_CM parsed with invariant
            // culture, else from "tiers.puffCm".
            bool aFold = Environment.GetEnvironmentVariable("ATOI_DRESS_TRIMS") == "0";
            return new TierSpec(
                (int)Math.Round(c.GetDouble()),
                NumD(ps, "tiers.ratio1", 0.68), NumD(ps, "tiers.ratio2", 0.38),
                NumD(ps, "tiers.gapCm", 0.6), NumD(ps, "tiers.flarePerCm", 0.03),
                aFold ? 0.0 : NumD(ps, "tiers.frillWidthCm", 0.0),
                aFold ? 0.0 : NumD(ps, "tiers.cuffFrillWidthCm", 0.0),
                Environment.GetEnvironmentVariable("ATOI_DRESS_ORNAMENTS") != "0"
                      && NumD(ps, "tiers.ornaments", 0.0) >= 0.5,
                Environment.GetEnvironmentVariable("ATOI_DRESS_PUFF") == "0"
                      ? 0.0
                      : double.TryParse(Environment.GetEnvironmentVariable("ATOI_PUFF_CM"),
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out var pc) ? pc : NumD(ps, "tiers.puffCm", 0.0),
                0.25);
        }
    }
}
