// Tests of the accessory builders: a shell cut from a body by its region and laid in layers, a
// necktie on a shirt, glasses fitted to face landmarks, and a hat read from a glb with the
// hair-hide volume of its opening. Bodies, faces and hats are small meshes the tests make. From the
// program's start, behind the lock: lashes worn through the makeup page's shortcut, a colour
// picked for the worn T-shirt recolours it, a wig picked for the tailored sample is saved with it,
// the hair tab's level, wig adjust and compare buttons, and the item panel's Remove, hat pattern
// and no-colour picks and lash length pick change the worn item.
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using NorroRia.Appearance;
using NorroRia.Billing;
using NorroRia.Pattern;
using Xunit;

namespace NorroRia.Tests;

public class AppearanceTests
{
    /// <summary>半径 r の筒（y0〜y1、5cm 刻み、16 分割）。上下は開いたまま。</summary>
    static (Vec3[] Verts, uint[] Idx) Tube(double r, double y0, double y1)
    {
        // Each ring has 16 vertices, so vertex s of ring k sits at index k*16 + s; CappedTube's
        // fan (32 + s) depends on this count.
        const int Seg = 16;
        var verts = new List<Vec3>();
        var idx = new List<uint>();
        int rings = 0;
        // Rings are placed every 5 cm from y0 up to y1, and the 1e-9 slack keeps a ring at y1
        // despite floating drift. Tube(10, 0, 100) gives 21 rings (336 vertices). Tube(9, 10, 20)
        // gives rings at 10, 15 and 20, with the top ring at indices 32 to 47.
        for (double y = y0; y <= y1 + 1e-9; y += 5, rings++)
            for (int s = 0; s < Seg; s++)
            {
                double a = 2 * Math.PI * s / Seg;
                verts.Add(new Vec3(r * Math.Cos(a), y, r * Math.Sin(a)));
            }
        // Each pair of neighbouring rings is joined by quads of two triangles, and (s + 1) % Seg
        // joins the last segment back to the first. No triangles close the ends.
        for (int k = 0; k + 1 < rings; k++)
            for (int s = 0; s < Seg; s++)
            {
                // a and b are neighbours on ring k, and c and d are the same two vertices one ring
                // higher.
                uint a = (uint)(k * Seg + s), b = (uint)(k * Seg + (s + 1) % Seg), c = a + Seg, d = b + Seg;
                idx.AddRange([a, c, b, b, c, d]);
            }
        return (verts.ToArray(), idx.ToArray());
    }

    /// <summary>筒の体：腰より下は Leg、上は Hips に重みを持つ。</summary>
    static BodyShellBuilder.WeldedBody Body()
    {
        // The body is a 10 cm tube from y 0 to 100. Rings at y 55 and 60 fall on either side of
        // the 57.5 and 60 heights that the tests use.
        var (v, idx) = Tube(10, 0, 100);
        // There are four bone slots per vertex, and only slot 0 is filled. The other slots keep
        // index 0 and weight 0.
        var bi = new int[v.Length * 4];
        var bw = new float[v.Length * 4];
        // A vertex below y 60 gets bone 1 (Leg) with weight 1; every other vertex gets bone 0
        // (Hips). So ring 55 is Leg and ring 60 is Hips.
        for (int i = 0; i < v.Length; i++) { bi[i * 4] = v[i].Y < 60 ? 1 : 0; bw[i * 4] = 1; }
        var seed = new BodySeedSkin.Result(v, idx, bi, bw,
            [new BodySeedSkin.Bone("Hips", ""), new BodySeedSkin.Bone("Leg", "Hips")], new(), 100);
        return new BodyShellBuilder.WeldedBody(seed);
    }

    /// <summary>
    /// HeightBound offsets count from this Waist mark at y 62. For example, -4.5 gives 57.5, -2
    /// gives 60 and -10 gives 52.
    /// </summary>
    static readonly Dictionary<string, Vec3> Marks = new() { ["Waist"] = new Vec3(0, 62, 0) };

    /// <summary>
    /// The tests read mm as millimetres of thickness: 2 here shows up as a 0.2 cm stand-off between
    /// base and rest positions.
    /// </summary>
    static ShellSpec Spec(ShellRegion region, double mm) =>
        new(region, mm, new ShellMaterial(0.1f, 0.1f, 0.1f, 0.5f, 0.6f), "auto", 2);

    /// <summary>
    /// The bound lies between rings at 55 and 60, so the builder must split the straddling
    /// triangles instead of dropping them. CutVertices &gt; 0 and a top height of exactly 57.5 show
    /// that it did.
    /// </summary>
    [Fact]
    public void AShellCoversOnlyItsRegionAndStandsOffByItsThickness()
    {
        // 腰の線 y 57.5 は輪と輪の間：そこで三角形を切る。
        var shell = BodyShellBuilder.Build("tights", Body(),
            Spec(new ShellRegion(new HeightBound("Waist", -4.5), null, [], [], 0), 2), Marks);
        Assert.True(shell.CutVertices > 0);
        Assert.Equal(57.5, shell.BaseCm.Max(p => p.Y), 6);
        // Every rest vertex must lie exactly 0.2 cm (2 mm) from its base vertex, including the
        // newly cut ones.
        for (int i = 0; i < shell.VertexCount; i++)
            Assert.Equal(0.2, (shell.RestCm[i] - shell.BaseCm[i]).Length(), 6);
        // 足首の縁と腰の切り口の二つの輪。
        Assert.Equal(2, shell.BoundaryLoops);
        // The test expects the loop at index 0 to be the cut at 57.5 rather than the open bottom
        // edge at y 0.
        Assert.Equal(57.5, shell.BoundaryLoopHeightsCm[0], 3);
    }

    [Fact]
    public void BoneWeightsSelectTheRegionWhenNoHeightIsGiven()
    {
        var body = Body();
        // No height bound is given, so only the bone list decides. Leg weight is 1 below y 60 and
        // 0 above, so the 0.5 threshold splits the body exactly where Body assigned bones.
        var inside = BodyShellBuilder.EvaluateRegion(body, new ShellRegion(null, null, ["Leg"], [], 0.5), Marks, out _);
        for (int i = 0; i < inside.Length; i++) Assert.Equal(body.Positions[i].Y < 60, inside[i]);
    }

    [Fact]
    public void AStackedShellIsLaidOnTopOfTheOneBelow()
    {
        var body = Body();
        // One stacked array is passed to both builds, one entry per body vertex, so the second
        // shell can see how far the first one stands off.
        var stacked = new double[body.Positions.Length];
        var region = new ShellRegion(new HeightBound("Waist", -2), null, [], [], 0);
        BodyShellBuilder.Build("tights", body, Spec(region, 2), Marks, stacked);
        var outer = BodyShellBuilder.Build("socks", body, Spec(region, 3), Marks, stacked);
        // Vertex 0 (y 0) is inside both regions. Its socks shell sits 0.2 cm of tights plus its
        // own 0.3 cm = 0.5 cm from the body.
        Assert.Equal(0.5, (outer.RestCm[0] - outer.BaseCm[0]).Length(), 6);
        Assert.Equal(0.5, stacked[0], 6);
        // The last vertex is at y 100, above the Waist -2 bound of y 60, so no shell touches it
        // and its stack stays 0.
        Assert.Equal(0, stacked[^1]);
    }

    [Fact]
    public void AMissingLandmarkIsAnError()
    {
        // Marks has only Waist, so a bound on "Knee" has no landmark to resolve.
        Assert.Throws<KeyNotFoundException>(() => BodyShellBuilder.Build("tights", Body(),
            Spec(new ShellRegion(new HeightBound("Knee", 0), null, [], [], 0), 2), Marks));
    }

    /// <summary>頭頂 y 20 へ閉じる筒（cm、開口は y 10、半径 9cm）に y 22 の天辺を足した帽子の形。</summary>
    static (List<Vec3> Verts, List<uint> Tris, uint Top) CappedTube()
    {
        // The hat is a 9 cm tube with rings at y 10, 15 and 20, plus an apex vertex. Only the y 10
        // ring stays open.
        var (v, idx) = Tube(9, 10, 20);
        var list = v.ToList();
        uint top = (uint)list.Count;
        list.Add(new Vec3(0, 22, 0));
        var tris = idx.ToList();
        // This fans the apex to the top ring (indices 32 to 47), closing the crown.
        for (uint s = 0; s < 16; s++) tris.AddRange([top, 32 + (s + 1) % 16, 32 + s]);
        return (list, tris, top);
    }

    [Fact]
    public void AHatFromAGlbSitsOnTheHeadTopAndHidesTheHairUnderItsCrown()
    {
        // 頭頂 y 20 へ閉じる筒の帽子（cm）：開口は y 10、半径 9cm。glb には m で書く。
        var (list, tris, top) = CappedTube();
        // Positions are divided by 100 because the spec declares the glb in metres while the mesh
        // is built in centimetres.
        var pos = list.Select(p => new Vector3((float)p.X, (float)p.Y, (float)p.Z) / 100).ToArray();
        // The document only names a "crown" mesh with one empty primitive. WriteWithGeometry
        // supplies its positions and triangles.
        var blank = new GlbMesh.Document
        {
            Parts = [new GlbMesh.Part("crown", 0, 0, [], null, null, [])],
            Json = JsonNode.Parse("""{"asset":{"version":"2.0"},"meshes":[{"name":"crown","primitives":[{"attributes":{}}]}]}""")!.AsObject(),
            Bin = [],
        };
        // A unique temporary name keeps runs apart, and the finally block deletes the file.
        var path = Path.Combine(Path.GetTempPath(), $"hat_{Guid.NewGuid():N}.glb");
        GlbMesh.WriteWithGeometry(blank, path, [new GlbMesh.PartGeometry(pos, null, null, tris.ToArray())]);
        try
        {
            var spec = RigidSpec.Parse("hat", JsonNode.Parse("""
                {"bone": "Hips", "model": {"glb": "hat.glb", "units": "m", "anchor": "Waist", "fit_head_width_cm": 20},
                 "hair": {"hide": "under_crown", "crown_part": "crown", "margin_cm": 0.5}}
                """)!.AsObject());
            // Body().Seed is the skin the hat is placed on, and Marks supplies the Waist anchor at
            // y 62.
            var r = RigidModelBuilder.Build("hat", spec, GlbMesh.Load(path), Body().Seed, Marks);
            // 頭幅 20cm は合わせの幅と同じ：模型は縮めずに目印 y 62 へ載る。
            Assert.Equal(1, r.Scale, 6);
            var shell = Assert.Single(r.Shells);
            Assert.Equal(list.Count, shell.VertexCount);
            // The apex at y 22 lands at 62 + 22 = 84, so the model's origin goes to the anchor
            // unscaled.
            Assert.Equal(62 + 22, shell.RestCm[top].Y, 3);
            var hide = r.HairHide!;
            // Only the y 10 opening is left open, because the fan closed the top ring.
            Assert.Equal(1, hide.BoundaryLoops);
            // The opening at model y 10 sits at 62 + 10 = 72 once placed.
            Assert.Equal(72, hide.FrontY, 3);
            // A point at y 77, radius 3, lies between the opening (72) and the apex (84) inside
            // the 9 cm crown. The point at y 67 is below the opening.
            Assert.True(hide.Contains(new Vector3(3, 77, 0)));
            Assert.False(hide.Contains(new Vector3(3, 67, 0)));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AHatPushingHairInKeepsItsCrownRadiusBetweenItsRings()
    {
        // 輪は y 10・15・20：押し込みの中心（y 7）から仰角 30° の行には点が無く、上下の輪の半径の間を取る。
        var (list, tris, top) = CappedTube();
        var hide = HairHideVolume.FromOpening("hat", list.ToArray(), tris.ToArray(), 0.5, "push");
        // The expected value is a range rather than one number, because the radius on that row
        // comes from the rings around it.
        Assert.InRange(hide.CrownRadiusAt(MathF.Cos(MathF.PI / 6), 0.5f, 0), 9.4f, 12.1f);
    }

    [Fact]
    public void GlassesSitInFrontOfTheEyesFromTheFaceLandmarks()
    {
        // 顔は -z を向く。目印の既定は顔の面（z -7）の格子、目と鼻筋だけ置き直す。
        var lm = new Vector3[FaceMeshSource.LandmarkCount];
        // The default landmarks form a grid 22 wide, spread over x -6 to 6 and rising from y 150
        // in 20/21 cm rows, all on z -7.
        for (int i = 0; i < lm.Length; i++) lm[i] = new Vector3(-6 + i % 22 * 12f / 21, 150 + i / 22 * 20f / 21, -7);
        // The two eyes are placed at x +3.2 and -3.2, so the pupil distance expected below is 6.4
        // cm.
        foreach (var i in new[] { 33, 133, 159, 145 }) lm[i] = new Vector3(3.2f, 163, -8);
        foreach (var i in new[] { 263, 362, 386, 374 }) lm[i] = new Vector3(-3.2f, 163, -8);
        foreach (var i in new[] { 168, 6 }) lm[i] = new Vector3(0, 163, -9);
        // positions are written once per triangle corner, so a landmark shared by several
        // triangles is repeated. Every corner is bound fully to bone 0.
        var tri = FaceMeshTopology.TriangleIndices.ToArray();
        var faceMesh = new
        {
            positions = tri.SelectMany(t => new[] { lm[t].X, lm[t].Y, lm[t].Z }),
            bone_indices = tri.SelectMany(_ => new[] { 0, 0, 0, 0 }),
            bone_weights = tri.SelectMany(_ => new[] { 1f, 0, 0, 0 }),
        };
        var path = Path.Combine(Path.GetTempPath(), $"glasses_seed_{Guid.NewGuid():N}.json");
        // The mesh is wrapped under face_mesh in a JSON file, which FaceMeshSource.Load then
        // reads.
        File.WriteAllText(path, JsonSerializer.Serialize(new { face_mesh = faceMesh }));
        try
        {
            var face = FaceMeshSource.Load(path);
            // The head is a 7.5 cm tube from y 150 to 175, all weighted to its single Head bone.
            // HeadTop below marks its top.
            var (head, headIdx) = Tube(7.5, 150, 175);
            var seed = new BodySeedSkin.Result(head, headIdx, new int[head.Length * 4],
                Enumerable.Range(0, head.Length * 4).Select(i => i % 4 == 0 ? 1f : 0).ToArray(),
                [new BodySeedSkin.Bone("Head", "")], new(), 175);
            // The real glasses item definition is read from the source tree, five folders up from
            // the test output folder.
            var raw = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
                "../../../../../src/Resources/Raw/appearance/items/glasses.json")))!.AsObject();
            var (frame, lens, _, fit) = GlassesBuilder.Build("glasses", RigidSpec.Parse("glasses", raw), face, seed,
                new Dictionary<string, Vec3> { ["HeadTop"] = new Vec3(0, 175, 0) });
            Assert.True(frame.TriangleCount > 0 && lens.TriangleCount > 0);
            // 3.2 - (-3.2) = 6.4 cm between the eye centres, checked to one decimal.
            Assert.Equal(6.4, fit.PdCm, 1);
            // The right eye must be on +x and the left on -x, as the landmarks were placed.
            Assert.True(fit.CenterR.X > 0 && fit.CenterL.X < 0);
            Assert.True(fit.Forward.Z < -0.9f);
            // Every lens vertex must lie in front of the eye landmarks at z -8.
            Assert.All(lens.RestCm, p => Assert.True(p.Z < -8));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ANecktieHangsOnTheShirtFrontFromTheNeckToTheNavel()
    {
        var body = Body();
        // The Waist -10 bound puts the shirt's edge at y 52, below the navel mark at 65, so the
        // tie's whole length has shirt behind it.
        var shirt = BodyShellBuilder.Build("shirt", body,
            Spec(new ShellRegion(null, new HeightBound("Waist", -10), [], [], 0), 2), Marks);
        // The empty region and necktie objects leave every tie setting at the parser's defaults.
        var spec = ShellSpec.Parse("tie", JsonNode.Parse("""{"region": {}, "necktie": {}}""")!.AsObject());
        var marks = new Dictionary<string, Vec3>
        {
            ["Shoulder_L"] = new Vec3(10, 95, 0), ["Shoulder_R"] = new Vec3(-10, 95, 0),
            ["Neck"] = new Vec3(0, 98, 0), ["Navel"] = new Vec3(0, 65, 0),
        };
        var tie = NecktieBuilder.Build("tie", shirt, spec.Necktie!, marks);
        Assert.True(tie.TriangleCount > 0);
        // 体は -z を向く：ネクタイは胸の前に、前中心から左右 5cm の内に下がる。
        Assert.All(tie.RestCm, p => Assert.True(p.Z < -9 && Math.Abs(p.X) < 5));
        // The top of the tie must be near the neck mark (98), and the bottom must fall just below
        // the navel mark (65).
        Assert.InRange(tie.RestCm.Max(p => p.Y), 95, 100);
        Assert.InRange(tie.RestCm.Min(p => p.Y), 58, 64);
    }

    [Fact]
    public void AKnotAboveTheShirtStitchesNoTriangleToTheBladesFirstVertex()
    {
        var shirt = BodyShellBuilder.Build("shirt", Body(),
            Spec(new ShellRegion(null, new HeightBound("Waist", -10), [], [], 0), 2), Marks);
        var spec = ShellSpec.Parse("tie", JsonNode.Parse("""{"region": {}, "necktie": {}}""")!.AsObject());
        // 筒は y 100 まで：結び目（y 107〜111）の光線はどれも殻に当たらない。
        var marks = new Dictionary<string, Vec3>
        {
            ["Shoulder_L"] = new Vec3(10, 95, 0), ["Shoulder_R"] = new Vec3(-10, 95, 0),
            ["Neck"] = new Vec3(0, 110, 0), ["Navel"] = new Vec3(0, 65, 0),
        };
        var tie = NecktieBuilder.Build("tie", shirt, spec.Necktie!, marks);
        Assert.True(tie.TriangleCount > 0);
        // Every triangle must use three different vertex indices. A repeated index would mean a
        // missed ray had stitched a degenerate triangle.
        for (int t = 0; t < tie.TriangleCount; t++)
            Assert.Equal(3, tie.Indices.Skip(t * 3).Take(3).Distinct().Count());
    }
}

/// <summary>
/// The actor's tailoring tabs from the program's start with the host's input lines: the face tab on the free
/// tier; the others locked on the free tier, then on the Creator tier the test sets by its own call.
/// </summary>
[Collection(nameof(TierTests))]
public class AppearanceInputTests
{
    /// <summary>Opens the first sample actor's tailor screen from the Actor tab.</summary>
    internal static void OpenSampleTailoring(Action<string> send, OnHost.Output output)
    {
        // Each wait blocks until the named console line appears, so the next tap reaches the
        // screen it expects.
        send("tap tab_actor");
        output.WaitFor("[ActorList] 見本");
        send("tap actor_card_sample_a1");
        output.WaitFor("[Tailor] 開いた", 90);
    }

    [Fact]
    public void LashesChosenThroughTheMakeupPagesShortcutAreWornAfterTheLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSampleTailoring(send, output);
            send("tap tab_a_makeup");
            // On the free tier the makeup tab shows the lock notice instead of opening. Closing it
            // must first return the page before the tier changes.
            output.WaitFor("[Tier] 錠の案内：Dressup");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            // After SetTier the same tab is tapped again, and this time it opens.
            send("tap tab_a_makeup");
            send("tap tailor_tool_makeup");
            output.WaitFor("[Chrome] makeup");
            send("tap makeup_tab_eyes");
            send("tap makeup_lash_shortcut");
            output.WaitFor("[Tailor] 戻った後に選ぶ：lashes_natural の板", 120);
            send("tap pick_Items_lashes_natural");
            // The wear line must also report the lash cards that were built.
            Assert.Contains("カード lashes_natural：線 2", output.WaitFor("[Item] OK lashes_natural を付けた"));
        });
    }

    /// <summary>The worn item of that id in the tailor look (null when not worn), read on the main thread.</summary>
    static JsonNode? Worn(string id)
    {
        var done = new TaskCompletionSource<JsonNode?>();
        // The look is read on the main thread through the dispatcher. Result then blocks the
        // test's thread until that read runs. DeepClone hands back a copy that is detached from
        // the live look.
        Application.Current!.Dispatcher.Dispatch(() => done.SetResult((Pages.DemoPage.Instance!.TailorLookForCheck?["items"] as JsonArray)
            ?.FirstOrDefault(n => AppearanceItem.IdOf(n) == id)?.DeepClone()));
        return done.Task.Result;
    }

    /// <summary>Passes the wear tab's lock, wears the cap and waits for its panel, which shows once its pattern cards are drawn.</summary>
    static void OpenWornCapPanel(Action<string> send, OnHost.Output output)
    {
        CreateInputHostTests.PassWearTabLock(send, output);
        send("tap pick_Items_cap");
        // The panel opens without a log line, so the test polls its id for up to 60 s.
        Assert.True(SpinWait.SpinUntil(() => Pages.DemoPage.ItemPanelForCheck == "cap", 60_000));
    }

    [Fact]
    public void TheItemPanelsRemoveButtonTakesTheWornCapOffAfterTheLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenWornCapPanel(send, output);
            send("tap item_panel_remove");
            output.WaitFor("[Item] OK cap を外した");
            Assert.Null(Worn("cap"));
        });
    }

    [Fact]
    public void ACheckPatternAndThenNoColourPickedInTheCapsPanelDressTheWornCapInItsOwnColourAfterTheLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenWornCapPanel(send, output);
            // Red comes first, so the later "none" pick visibly changes the colour the check is
            // drawn in.
            send("tap pick_Color_red");
            output.WaitFor("[Item] OK cap の色");
            send("tap pick_Pattern_check");
            output.WaitFor("[Item] OK cap の柄");
            send("tap pick_Color_none");
            // With no colour the check is drawn in the cap's own colour from its definition.
            var texture = "gen:fabric/cotton/gingham/" + NorroRia.Pattern.Fabric.FabricCatalog.ToHex((0.2f, 0.3f, 0.6f));
            // No log line is awaited after the "none" pick. The test polls the worn cap for up to
            // 30 s, and on failure it prints the cap's JSON.
            Assert.True(SpinWait.SpinUntil(() => Worn("cap")?["parts"]?["crown"]?["material"]?["texture"]?.GetValue<string>() == texture, 30_000),
                Worn("cap")?.ToJsonString());
        });
    }

    [Fact]
    public void ALashLengthPickedInTheLashesPanelIsWrittenOnTheWornLashesAfterTheLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            CreateInputHostTests.PassWearTabLock(send, output);
            send("tap pick_Items_lashes_natural");
            output.WaitFor("[Item] OK lashes_natural を付けた");
            send("tap pick_Length_long");
            output.WaitFor("[Item] OK lashes_natural のlength");
            var lashes = Worn("lashes_natural");
            // One pick writes both the style name and the card length that goes with it.
            Assert.Equal("long", lashes?["style"]?["length"]?.GetValue<string>());
            Assert.Equal(1.2, lashes?["cards"]?["length_cm"]?.GetValue<double>());
        });
    }

    [Fact]
    public void TheHairTabsLevelAdjustAndCompareButtonsAfterTheLockChangeTheLookAndTheShotList()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSampleTailoring(send, output);
            // The hair tab is tapped by its label, which carries a lock sign on the free tier.
            send("tap 🔒 Hair");
            output.WaitFor("[Tier] 錠の案内：Dressup");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            send("tap 🔒 Hair");
            send("tap hair_level_plus");
            send("tap hair_adjust_up_cm_plus");
            // The level and adjust presses are sent without waits, and this line confirms the wig
            // was refitted after them.
            output.WaitFor("[Tailor] 整えた後にかつらを付け直した", 90);
            send("tap hair_compare_add");
            output.WaitFor("[Tailor] 見比べに加えた");
            var d = NorroRia.Pages.DemoPage.Instance!;
            // The compare list is a private field, so it is read by reflection.
            var shots = typeof(NorroRia.Pages.DemoPage).GetField("_compareShots", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            // The look and the shot count are read together on the main thread.
            var (look, count) = Application.Current!.Dispatcher.DispatchAsync(() => (d.TailorLookForCheck!, ((System.Collections.ICollection)shots.GetValue(d)!).Count)).Result;
            // A look without a level starts from level 8 of the first tone.
            Assert.Equal((9.0, "ナチュラル", "{\"up_cm\":0.2}"), ((double)look["hair_color"]!["level"]!, (string)look["hair_color"]!["tone"]!, look["wig_adjust"]!.ToJsonString()));
            Assert.Equal(1, count);
        });
    }

    [Fact]
    public void TheFaceTabOpensOnTheFreeTierAndItsVisitButtonOpensTheSample()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSampleTailoring(send, output);
            // The face tab needs no lock step, because it opens on the free tier.
            send("tap tab_a_face");
            send("tap tailor_face_visit_demo_narrated");
            output.WaitFor("[FaceVisit] 仕立て → 見本「demo_narrated」");
        });
    }

    [Fact]
    public void AWigPickedForTheTailoredSampleAfterTheLockIsSavedWithTheActor()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSampleTailoring(send, output);
            send("tap tab_a_hair");
            output.WaitFor("[Tier] 錠の案内：Dressup");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            send("tap tab_a_hair");
            send("tap pick_Hair_wig_twin_tails_headlocal");
            output.WaitFor("[Demo] Hair switched");
            // This answers the prompt that follows the wig switch, before the actor is saved.
            send("answer Mine");
            send("tap tailor_save");
            // The saved line must carry the picked wig's id.
            Assert.Contains("\"wig\":\"wig_twin_tails_headlocal\"", output.WaitFor("[Tailor] OK 保存した", 90));
        });
    }
}
