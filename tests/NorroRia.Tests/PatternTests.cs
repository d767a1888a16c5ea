// Tests of the sewing patterns: drafting each garment kind through the recipe runner on a torso
// extracted from a simple body mesh, the 3D panel mesh, parameter resolution and the geometry rules.
using System.Text.Json;
using NorroRia.Pattern;
using Xunit;

namespace NorroRia.Tests;

public class PatternTests
{
    /// <summary>
    /// Climbs five folders from the test output folder to the repository's garment resources, so it
    /// depends on how deep the build output folder sits.
    /// </summary>
    static readonly string Raw = Path.Combine(AppContext.BaseDirectory, "../../../../../src/Resources/Raw/garments");
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys fill the PascalCase properties.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>楕円の輪を積んだ胴と 2 本の脚の体（cm、Y が上、+Z が前）を BasicTorsoExtractor で切る。</summary>
    static BasicTorsoFile Torso()
    {
        var (verts, idx, empties) = Body();
        // The body is extracted as female, and only the torso part of the result is kept.
        return BasicTorsoExtractor.Extract(verts, idx, empties, isFemale: true).Torso;
    }

    /// <summary>その体の頂点・三角形と目印（目印は m で x, 奥行き, 高さ）。</summary>
    internal static (List<Vec3> Verts, List<uint> Idx, Dictionary<string, double[]> Empties) Body()
    {
        (double Y, double Rx, double Rz)[] torso =
        [
            (72, 16, 11.5), (92, 17.5, 12), (105, 13, 9), (118, 16, 11.5), (126, 16, 11),
            (136, 13, 9), (141, 5.5, 5.5), (150, 5.5, 5.5), (155, 9, 10), (168, 8, 9),
        ];
        (double Y, double Rx, double Rz)[] leg = [(4, 4, 4), (45, 5.5, 5.5), (73, 7.5, 7.5)];
        var verts = new List<Vec3>();
        var idx = new List<uint>();
        // Three open tubes: the torso centred at x 0 and the two legs at x ±8.5 cm, which the foot
        // marks at ±0.085 m match.
        Tube(0, torso);
        Tube(8.5, leg);
        Tube(-8.5, leg);
        // 目印は m で（x, 奥行き, 高さ）。
        var empties = new Dictionary<string, double[]>
        {
            ["Foot_back_L"] = [0.085, 0, 0.08], ["Foot_back_R"] = [-0.085, 0, 0.08], ["Neck"] = [0, 0, 1.45], ["HeadTop"] = [0, 0, 1.68],
            ["Empty_Chin"] = [0, -0.04, 1.52], ["Underarm_L"] = [0.15, 0, 1.26], ["Shoulder_center_L"] = [0.17, 0, 1.38],
            ["Coccyx"] = [0, 0.1, 0.84], ["Knee_L"] = [0.085, 0, 0.45],
        };
        return (verts, idx, empties);

        void Tube(double cx, (double Y, double Rx, double Rz)[] profile)
        {
            const int Seg = 40;
            int first = verts.Count, rings = 0;
            // Rings are 1 cm apart, from the first profile height to the last; the 1e-9 keeps the
            // last ring despite rounding in the sums. The torso, 72 to 168, gives 97 rings.
            for (double y = profile[0].Y; y <= profile[^1].Y + 1e-9; y += 1.0, rings++)
            {
                // k is the first profile row at or above y, kept at least 1 so k−1 is valid at the
                // bottom ring. For the leg at y=10, k=1, rows 4 and 45, t=6/41≈0.146, rx≈4.22.
                int k = Math.Max(1, Array.FindIndex(profile, p => p.Y >= y));
                var (y0, rx0, rz0) = profile[k - 1];
                var (y1, rx1, rz1) = profile[k];
                double t = Math.Clamp((y - y0) / (y1 - y0), 0, 1);
                for (int s = 0; s < Seg; s++)
                {
                    double a = 2 * Math.PI * s / Seg;
                    // Each ring is an ellipse around (cx, z 0), with its x and z radii linearly
                    // interpolated between the two profile rows.
                    verts.Add(new Vec3(cx + (rx0 + (rx1 - rx0) * t) * Math.Cos(a), y, (rz0 + (rz1 - rz0) * t) * Math.Sin(a)));
                }
            }
            for (int r = 0; r + 1 < rings; r++)
                for (int s = 0; s < Seg; s++)
                {
                    // (s+1)%Seg joins the last segment back to the first point of its ring,
                    // closing each ring.
                    uint a = (uint)(first + r * Seg + s), b = (uint)(first + r * Seg + (s + 1) % Seg);
                    uint c = (uint)(first + (r + 1) * Seg + (s + 1) % Seg), d = (uint)(first + (r + 1) * Seg + s);
                    // Each quad between ring r and ring r+1 becomes two triangles sharing the a–c
                    // diagonal; no caps are made, so the tubes stay open.
                    idx.AddRange([a, b, c, a, c, d]);
                }
        }
    }

    static (GarmentRecipe Recipe, ResolvedParameters Parameters) Recipe(string id, IReadOnlyDictionary<string, JsonElement>? explicitValues = null)
    {
        var recipe = JsonSerializer.Deserialize<GarmentRecipe>(File.ReadAllText(Path.Combine(Raw, "recipes", id + ".json")), Options)!;
        // The parameter definitions of all the recipe's modules are concatenated; duplicate keys
        // are passed on to Resolve as they are.
        var defs = recipe.Modules.SelectMany(m =>
            JsonSerializer.Deserialize<GarmentModule>(File.ReadAllText(Path.Combine(Raw, "modules", m + ".json")), Options)!.Parameters).ToArray();
        // No preset and no size layer: only explicit values, recipe overrides and defaults take
        // part.
        return (recipe, GarmentRecipeCatalog.Resolve(defs, explicitValues, null, null, recipe.Overrides));
    }

    static void AssertFlatAndSound(PatternPiece piece)
    {
        Assert.Equal(piece.U.Length, piece.V.Length);
        Assert.NotEmpty(piece.Triangles);
        Assert.All(piece.U.Concat(piece.V), x => Assert.True(double.IsFinite(x)));
        foreach (var t in piece.Triangles)
        {
            // Half the absolute 2D cross product of the triangle's edges in UV, which is zero when
            // its corners are collinear or coincide.
            double area = 0.5 * Math.Abs((piece.U[t[1]] - piece.U[t[0]]) * (piece.V[t[2]] - piece.V[t[0]])
                                       - (piece.U[t[2]] - piece.U[t[0]]) * (piece.V[t[1]] - piece.V[t[0]]));
            Assert.True(area > 0, $"{piece.Id}: 潰れた三角形");
        }
    }

    [Theory]
    [InlineData("tshirt", new[] { "front", "back", "left_sleeve", "right_sleeve" })]
    [InlineData("poloshirt", new[] { "front", "back", "left_sleeve", "right_sleeve", "placket", "pocket" })]
    [InlineData("skirt", new[] { "skirt" })]
    [InlineData("pants", new string[0])]
    [InlineData("vest", new[] { "front_left", "front_right", "back" })]
    [InlineData("cardigan", new[] { "front_left", "front_right", "back", "left_sleeve", "right_sleeve" })]
    [InlineData("jacket", new[] { "front_left", "front_right", "back", "left_sleeve", "right_sleeve" })]
    [InlineData("dress", new[] { "front", "back", "left_sleeve", "right_sleeve" })]
    public void DraftsEveryGarmentKindIntoFlatSoundPieces(string id, string[] mustHave)
    {
        var (recipe, parameters) = Recipe(id);
        var result = GarmentRecipeRunner.CreateDefaultRunner().Run(recipe, Torso(), parameters);
        Assert.NotEmpty(result.Pieces);
        foreach (var name in mustHave) Assert.Contains(result.Pieces, p => p.Id == name);
        foreach (var piece in result.Pieces) AssertFlatAndSound(piece);
    }

    [Fact]
    public void BuildsTheDrapeMeshWithBodyAndSleevePanelsJoinedAtTheArmholes()
    {
        var (_, parameters) = Recipe("tshirt");
        var garment = new GarmentRecipeRunner([]).BuildForDrape("tshirt", Torso(), parameters, null, null);
        // Each triangle carries its own panel tag, so both arrays must be the same length.
        Assert.Equal(garment.Triangles.Length, garment.TrianglePanels.Length);
        Assert.Contains(PanelId.Front, garment.TrianglePanels);
        Assert.Contains(PanelId.LeftSleeve, garment.TrianglePanels);
        Assert.Contains(PanelId.RightSleeve, garment.TrianglePanels);
        Assert.NotEmpty(GarmentPanelSplitter.ArmholeSeamEdges(garment));
        // The neck opening must be bounded by at least 6 vertex indices.
        Assert.True(garment.NeckBoundaryIndices.Length >= 6);
        Assert.Equal(garment.Triangles.Length, garment.OrientedTriangles.Length);
    }

    [Fact]
    public void ExplicitValuesWinOverPresetsSizesAndRecipeOverrides()
    {
        var def = new ParameterDefinition { Key = "sleeve.length", Default = JsonSerializer.SerializeToElement(20.0) };
        JsonElement N(double v) => JsonSerializer.SerializeToElement(v);
        var recipe = new Dictionary<string, JsonElement> { ["sleeve.length"] = N(22) };
        var size = new Dictionary<string, JsonElement> { ["sleeve.length"] = N(24) };
        var preset = new Dictionary<string, JsonElement> { ["sleeve.length"] = N(26) };
        var user = new Dictionary<string, JsonElement> { ["sleeve.length"] = N(28) };
        // Each layer is added in turn and takes over: default 20, recipe 22, size 24, preset 26,
        // explicit 28.
        Assert.Equal(20, GarmentRecipeCatalog.Resolve([def], null, null, null, null).GetNumber("sleeve.length"));
        Assert.Equal(22, GarmentRecipeCatalog.Resolve([def], null, null, null, recipe).GetNumber("sleeve.length"));
        Assert.Equal(24, GarmentRecipeCatalog.Resolve([def], null, null, size, recipe).GetNumber("sleeve.length"));
        Assert.Equal(26, GarmentRecipeCatalog.Resolve([def], null, preset, size, recipe).GetNumber("sleeve.length"));
        Assert.Equal(28, GarmentRecipeCatalog.Resolve([def], user, preset, size, recipe).GetNumber("sleeve.length"));
        // An unknown key makes GetNumber throw and does not fall back to a default.
        Assert.Throws<KeyNotFoundException>(() => GarmentRecipeCatalog.Resolve([def], null, null, null, null).GetNumber("skirt.length"));
    }

    [Fact]
    public void AFractionalDefaultGoesBackUnchangedUnderACommaDecimalCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE, 1.5 is written "1,5", so a culture-bound round trip through text would not
        // give 1.5 back.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var row = new Pages.GarmentParameterRow(new ParameterDefinition { Key = "fit.clearance" }, JsonSerializer.SerializeToElement(1.5));
            Assert.Equal(1.5, row.ToJsonValue().GetDouble());
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void MoreClearanceMakesALargerPanel()
    {
        var torso = Torso();
        double Width(double clearanceCm)
        {
            var (_, p) = Recipe("tshirt", new Dictionary<string, JsonElement> { ["fit.clearance"] = JsonSerializer.SerializeToElement(clearanceCm) });
            var built = PanelMeshBuilder.Build(torso, TShirtPatternParamsAdapter.ToPatternParams(p));
            // Width is the front panel's extent along X, in the vertices' own units.
            return built.FrontVertices.Max(v => v.X) - built.FrontVertices.Min(v => v.X);
        }
        Assert.True(Width(6) > Width(1) + 0.05);
    }

    [Fact]
    public void AFrontOpeningSplitsTheFrontIntoTwoHalves()
    {
        var (_, p) = Recipe("vest");
        var pp = TShirtPatternParamsAdapter.ToPatternParams(p);
        // A positive half width means the vest's opening parameters actually produce an opening to
        // cut.
        Assert.True(FrontOpeningCutter.HalfWidthM(pp.FrontOpeningWidthM, pp.FrontOpeningLapM) > 0);
        var g = GarmentBuilder.BuildSleeveless(PanelMeshBuilder.Build(Torso(), pp), Torso(), pp, pp.FrontOpeningWidthM);
        Assert.Contains(PanelId.FrontLeft, g.TrianglePanels);
        Assert.Contains(PanelId.FrontRight, g.TrianglePanels);
        // Once split, no triangle keeps the whole Front tag, and a sleeveless build has no sleeve
        // panels.
        Assert.DoesNotContain(PanelId.Front, g.TrianglePanels);
        Assert.DoesNotContain(PanelId.LeftSleeve, g.TrianglePanels);
    }

    [Fact]
    public void ClipBySurfaceSplitsOnlyTheTrianglesTheLineCrosses()
    {
        var verts = new List<Vec3> { new(-1, 0, 0), new(1, 0, 0), new(0.5, 0, 1), new(2, 0, 0), new(3, 0, 0), new(2.5, 0, 1) };
        var tris = new List<int[]> { new[] { 0, 1, 2 }, new[] { 3, 4, 5 } };
        var panels = new List<PanelId> { PanelId.FrontRight, PanelId.FrontRight };
        // Only the first triangle, spanning x −1 to 1, crosses the cut at x 0; the second lies
        // from x 2 to 3.
        int clipped = FrontOpeningCutter.ClipBySurface(verts, tris, panels, z => 0.0, PanelId.FrontRight, double.NegativeInfinity, double.PositiveInfinity);
        Assert.Equal(1, clipped);
        // The crossed triangle is replaced by three pieces and the other one stays: 1 + 3 = 4.
        Assert.Equal(4, tris.Count);
        // Each resulting triangle lies wholly on one side of x 0, within 1e-9.
        Assert.All(tris, t => Assert.True(t.All(k => verts[k].X <= 1e-9) || t.All(k => verts[k].X >= -1e-9)));
    }

    [Fact]
    public void ArapTurnsTheMapSoTheSecondPinSitsStraightAboveTheFirst()
    {
        // X=0 の面の 1×1 の正方形。始めの UV は形どおりで、ピン 0→2 の弦は 45 度を向く。
        Vec3[] v = [new(0, 0, 0), new(0, 1, 0), new(0, 1, 1), new(0, 0, 1)];
        // After refining, pin 0 stays at the origin and pin 2 is moved to straight above it at the
        // chord's true length, √2≈1.414.
        var (u, w) = ArapSolver.Refine(v, [[0, 1, 2], [0, 2, 3]], [0, 1, 1, 0], [0, 0, 1, 1], 0, 2, 5);
        Assert.Equal(0, u[0], 6);
        Assert.Equal(0, w[0], 6);
        Assert.Equal(0, u[2], 6);
        Assert.Equal(Math.Sqrt(2), w[2], 6);
    }

    [Fact]
    public void AFlatPanelWhosePinLineSharesOneZUnwrapsToItsTrueSize()
    {
        // 3×3 の平らな格子（Z=0）。X=0 の列の点はどれも同じ Z。
        var verts = new Vec3[9];
        // A flat 3×3 grid with x from −1 to 1 and y from 0 to 2.
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) verts[r * 3 + c] = new Vec3(c - 1, r, 0);
        var tris = new List<int[]>();
        for (int r = 0; r < 2; r++) for (int c = 0; c < 2; c++)
        {
            int a = r * 3 + c;
            // Two triangles per cell, from corners a, a+1, a+3 and a+4.
            tris.Add(new[] { a, a + 1, a + 4 });
            tris.Add(new[] { a, a + 4, a + 3 });
        }
        var uv = LscmSolver.Solve(verts, tris.ToArray());
        Assert.NotEqual(uv.PinVertex1, uv.PinVertex2);
        // Vertices 0 at (−1,0) and 8 at (1,2) are √8≈2.828 apart, and the unwrap must keep that to
        // 3 decimals.
        Assert.Equal(Math.Sqrt(8), Math.Sqrt(Math.Pow(uv.U[8] - uv.U[0], 2) + Math.Pow(uv.V[8] - uv.V[0], 2)), 3);
    }

    [Fact]
    public void TheHermiteNeckRecutIsSymmetricWithoutMeasuredShoulderSlopes()
    {
        // u −0.2..0.2・v 0..0.5 の格子。対角は u=0 を挟んで鏡映し、肩は保存した目印から。
        var u = new List<double>();
        var v = new List<double>();
        // 11 rows of 9 points spaced 0.05 apart: u from −0.2 to 0.2 and v from 0 to 0.5.
        for (int r = 0; r <= 10; r++) for (int c = 0; c <= 8; c++) { u.Add(-0.2 + c * 0.05); v.Add(r * 0.05); }
        var tris = new List<int[]>();
        for (int r = 0; r < 10; r++) for (int c = 0; c < 8; c++)
        {
            int a = r * 9 + c, b = a + 1, d = a + 9, e = d + 1;
            // The left half's cells are split along a–e and the right half's along b–d, so the
            // triangulation is a mirror image about u=0.
            if (c < 4) { tris.Add(new[] { a, b, e }); tris.Add(new[] { a, e, d }); }
            else { tris.Add(new[] { a, b, d }); tris.Add(new[] { b, e, d }); }
        }
        var anchors = new Dictionary<string, (double U, double V)> { ["leftShoulder"] = (-0.1, 0.5), ["rightShoulder"] = (0.1, 0.5) };
        var (ru, rv, rt) = NecklineRecut.Apply(u.ToArray(), v.ToArray(), tris.ToArray(), 0.15, useHermiteCurve: true, uvAnchors: anchors);
        // Triangles are sorted by the sign of their u centroid, so a triangle is never counted on
        // both sides.
        double Area(bool right) => rt.Where(t => (ru[t[0]] + ru[t[1]] + ru[t[2]] > 0) == right)
            .Sum(t => 0.5 * Math.Abs((ru[t[1]] - ru[t[0]]) * (rv[t[2]] - rv[t[0]]) - (ru[t[2]] - ru[t[0]]) * (rv[t[1]] - rv[t[0]])));
        // Each uncut half covers 0.2×0.5=0.1, so less than that on the left side means the
        // neckline took area away.
        Assert.True(Area(false) < 0.1 - 1e-6, "衿ぐりが切られていない");
        Assert.Equal(Area(false), Area(true), 6);
    }

    [Fact]
    public void TuckPullsAnUncoveredInnerPointUnderTheOuterLayer()
    {
        // 体の点は原点、外の層は z=5 の大きな板、内の層の三角形は z=6（外より外）。
        var body = new List<Vec3> { new(0, 0, 0), new(1, 0, 0), new(0, 1, 0) };
        var outer = new List<Vec3> { new(-20, -20, 5), new(20, -20, 5), new(0, 20, 5) };
        var inner = new[] { new Vec3(0, 0, 6), new Vec3(1, 0, 6), new Vec3(0, 1, 6) };
        var r = LayerTuck.Tuck(inner, [new[] { 0, 1, 2 }], outer, [new[] { 0, 1, 2 }], body);
        Assert.NotNull(r);
        Assert.Equal(1, r!.Exposed);
        // All three inner vertices were moved, and each ends below the outer layer's z=5.
        Assert.Equal(3, r.Moved);
        Assert.All(inner, v => Assert.True(v.Z < 5));
        // An empty reason means the inner layer is no longer exposed.
        Assert.Equal(string.Empty, LayerTuck.WhyStillExposed(inner, [new[] { 0, 1, 2 }], null, outer, [new[] { 0, 1, 2 }], body));
    }

    [Fact]
    public void MeshQualityCountsFlippedNeighboursUnweldedPointsAndDegenerateTriangles()
    {
        // 0-1-2 と 0-1-3 は辺 0→1 を同じ向きで使う。4 は 2 と 1mm で辺が無い。5-6-7 は一直線。
        Vec3[] v = [new(0, 0, 0), new(0.1, 0, 0), new(0, 0.1, 0), new(0, -0.1, 0), new(0.001, 0.1, 0), new(1, 0, 0), new(1.1, 0, 0), new(1.2, 0, 0)];
        var report = MeshQualityChecker.Check("t", v, [[0, 1, 2], [0, 1, 3], [4, 5, 6], [7, 6, 5]]);
        // The one degenerate triangle is 7-6-5, whose points lie on the x axis.
        Assert.Contains("退化三角形(面積≈0): 1件", report);
        Assert.Contains("同じ有向辺を2枚が共有): 1件", report);
        // Points 2 and 4 are 0.001 apart, which is 1 mm if the units are metres; they share no
        // edge.
        Assert.Contains("近接だが非直結の頂点ペア(<3.0mm): 1件", report);
        Assert.Contains("辺の隣接三角形数異常(0枚 or 3枚以上): 0件", report);
    }

    [Fact]
    public void ARuntimeTorsoStretchedToATargetHeightEndsAtThatHeight()
    {
        // 足首 8・首 140・頭頂 160 の 160cm を 170cm へ：頭の長さ 20 はそのまま、頭頂は 170。
        var asset = new CanonicalTorsoAsset
        {
            SchemaVersion = 1, BodyId = "b", NativeHeightCm = 160, ArmsFollowTorsoRatio = true,
            Torso = new BasicTorsoFile
            {
                WarpAnchors = new WarpAnchors { AnkleYCm = 8, NeckYCm = 140, HeadTopYCm = 160 },
                Landmarks = new(), CrossSections = [],
            },
            BaseEmpties = new() { ["Shoulder_L"] = [0.2, 0, 1.35], ["HeadTop"] = [0, 0, 1.60] },
        };
        var runtime = CanonicalTorsoLibrary.CreateRuntime(asset, 170);
        // Only the span from ankle to neck is stretched: 132 cm becomes 142 cm, so the neck moves
        // from 140 to 150 and the 20 cm head ends at 170.
        Assert.Equal(150, runtime.Torso.WarpAnchors.NeckYCm, 6);
        Assert.Equal(170, runtime.Torso.WarpAnchors.HeadTopYCm, 6);
        // Base marks are stored in metres with height as their third value, so HeadTop moves from
        // 1.60 to 1.70.
        Assert.Equal(1.70, runtime.BaseEmpties["HeadTop"][2], 6);
    }

    [Fact]
    public void AStraightCollarKeepsItsInnerArcAsLongAsItsOuterArc()
    {
        // Equal inner and outer arcs, 0.40 each with a width of 0.05, must give a straight, unbent
        // band.
        var sector = CollarSector.FromArcs(0.40, 0.40, 0.05, false);
        Assert.Equal(0.40, sector.InnerArcM, 6);
        Assert.Equal(0.40, sector.OuterArcM, 6);
        Assert.Equal(0.05, sector.WidthM, 6);
        // 平らな帯：内周の両端は y 0 のまま、幅 40cm に並ぶ。
        var (x0, y0) = sector.Uv(0, 0);
        // Both ends of the inner edge must lie 0.40 apart on y 0, the flat band the comment above
        // describes.
        var (x1, y1) = sector.Uv(1, 0);
        Assert.Equal(0.40, x1 - x0, 6);
        Assert.Equal(0, y0, 6);
        Assert.Equal(0, y1, 6);
    }
}
