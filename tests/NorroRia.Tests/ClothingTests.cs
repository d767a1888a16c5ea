// Tests of the clothing workshop and the garment bake: the page's own checks run from the start on
// a small tube body the test writes as the body seed and base torso the program reads; a sample
// actor's bundled body gets a skirt pattern from its bundled base torso, and each bundled body a shirt
// draft of its own shape; a dress with puff sleeves gets a light plan.
using System.Text.Json;
using Microsoft.Maui;
using NorroRia.Bake;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

public class ClothingTests
{
    /// <summary>
    /// 体のシード（cm・Y が上、骨 2 本）と基本トルソを、アプリの置き場 appData の下へ書く。
    /// </summary>
    internal static BodySeedSkin.Result WriteBody(string appData, string bodyId)
    {
        var (verts, idx, empties) = PatternTests.Body();
        var seed = new
        {
            metadata = new { height_cm = 168.0 },
            skeleton = new { bones = new[] { new { name = "Hips", parent = "" }, new { name = "Spine", parent = "Hips" } } },
            base_empties = empties,
            body_mesh = new
            {
                positions = verts.SelectMany(v => new[] { v.X, v.Y, v.Z }),
                indices = idx,
                bone_indices = verts.SelectMany(v => new[] { v.Y > 100 ? 1 : 0, 0, 0, 0 }),
                bone_weights = verts.SelectMany(_ => new[] { 1.0, 0, 0, 0 }),
            },
        };
        var seedPath = Path.Combine(appData, "body_mesh", bodyId, "body_seed.rbfxseed.json");
        Directory.CreateDirectory(Path.GetDirectoryName(seedPath)!);
        File.WriteAllText(seedPath, JsonSerializer.Serialize(seed));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "bodies/rigdef-1.json"), Path.Combine(appData, "body_mesh", "rigdef-1.json"), true);
        var torsoPath = Path.Combine(appData, "library", "canonical_torsos", bodyId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(torsoPath)!);
        File.WriteAllText(torsoPath, JsonSerializer.Serialize(new CanonicalTorsoAsset
        {
            SchemaVersion = 1, BodyId = bodyId, NativeHeightCm = 168, ArmsFollowTorsoRatio = true,
            Torso = BasicTorsoExtractor.Extract(verts, idx, empties, isFemale: true).Torso, BaseEmpties = empties,
        }));
        using var s = File.OpenRead(seedPath);
        return BodySeedSkin.Load(s);
    }

    /// <summary>The program run with a page check; the sample actor's body is written first.</summary>
    static AppRun Run(string mode) => Run(mode, out _);

    static AppRun Run(string mode, out string appData)
    {
        var data = Directory.CreateTempSubdirectory("clothing").FullName;
        appData = Path.Combine(data, "NorroRia");
        WriteBody(appData, "h165_slender");
        return new AppRun(("XDG_DATA_HOME", data), ("EVSALIA_AUTORUN", mode), ("ATOI_AUTORUN", mode));
    }

    /// <summary>Runs a page check up to the line that starts with last and asserts no NG came before it.</summary>
    static List<string> CheckUpTo(string mode, string last)
    {
        using var run = Run(mode);
        run.WaitFor(last, 90);
        run.Quit();
        Assert.DoesNotContain(run.Lines, l => l.Contains("Check] NG"));
        return run.Lines;
    }

    // Each check is followed up to the jobs its test names; the drape has tests of its own below.
    [Fact]
    public void TheWorkshopOpensTheActorPicksEachGarmentEditsSizesAndKeepsPresets()
    {
        var lines = CheckUpTo("clothing-page", "[ClothingCheck] OK 組を選び直す");
        Assert.Contains(lines, l => l.StartsWith("[ClothingCheck] OK 直接開いた：OK 準備 人体・型紙・3D"));
        Assert.Equal(8, lines.Count(l => l.StartsWith("[ClothingCheck] OK 服 ")));
        Assert.Contains(lines, l => l.StartsWith("[ClothingCheck] OK 入切：長袖"));
    }

    [Fact]
    public void TheFabricTabDesignsEachPieceAndKeepsItInAPreset()
    {
        using var run = Run("fabric-page");
        run.WaitFor("[FabricCheck] OK 保存した組を選ぶと柄と素材が戻る", 90);
        run.Quit();
        // The engine stand-in draws nothing, so its 3D picture never changes: only that part of a step fails.
        Assert.All(run.Lines.Where(l => l.Contains("Check] NG")),
            l => Assert.Matches("3D の画がほとんど替わらない|描き直し True・駒の絵 替わった・3D の差 0.00 %", l));
        Assert.Contains(run.Lines, l => l.StartsWith("[FabricCheck] OK 左右の柄を鏡に"));
    }

    [Fact]
    public void AnImportedImageBecomesThePiecesPattern()
    {
        var lines = CheckUpTo("user-pattern", "[UserPatternCheck] 数 衣装 tall");
        Assert.Equal(3, lines.Count(l => l.StartsWith("[UserPatternCheck] OK 衣装・")));
    }

    /// <summary>
    /// The garment is draped on the bundled body until it settles, saved as a variant of that body with
    /// its bone weights, and read back as a scene that wears it finds and builds it.
    /// </summary>
    [Fact]
    public void TheDrapedGarmentSettlesIsSavedWithItsBoneWeightsAndReadBack()
    {
        using var run = Run("garment-save", out var appData);
        var saved = run.WaitFor("[GarmentSave] 保存の結果", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[GarmentSave] 収束した"));
        var draped = run.Lines.Single(l => l.StartsWith("[GarmentSave] ドレープした衣服: tshirt"));
        var manifest = Directory.GetFiles(Path.Combine(appData, "user_garments", "h165_muscular"), "manifest.json", SearchOption.AllDirectories).Single();
        using var m = JsonDocument.Parse(File.ReadAllText(manifest));
        int vertices = m.RootElement.GetProperty("stats").GetProperty("drapedVertexCount").GetInt32();
        Assert.Contains($"（頂点 {vertices}）", draped);
        Assert.Equal("tshirt", m.RootElement.GetProperty("GarmentId").GetString());
        // The page read its files back and found them as it holds them: counts, format and bone ids.
        Assert.Contains($"ドレープ状態を保存しました（パネル4枚・頂点{vertices}", saved);
        Assert.Contains($"v5 / 頂点{vertices} / パネル4", saved);

        AppleEssentials.Install(new MainLoop());
        var body = "saved_" + Guid.NewGuid().ToString("N");
        var copy = Directory.CreateDirectory(Path.Combine(AppStoragePaths.UserGarments, body, "h165_00", "tshirt", "v1")).FullName;
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(manifest)!)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // A newer save without bone weights (an older format) is passed over.
        var old = Directory.CreateDirectory(Path.Combine(AppStoragePaths.UserGarments, body, "h165_00", "tshirt", "v2")).FullName;
        File.WriteAllText(Path.Combine(old, "draped_mesh.json"), "{}");
        File.WriteAllText(Path.Combine(old, "manifest.json"), """{"TargetHeightCm":165,"SavedAtUtc":"2100-01-01T00:00:00Z"}""");
        File.WriteAllText(Path.Combine(old, "garment_bindings.json"), "{}");
        var asset = GarmentOnBody.FindNewest(body, "tshirt", 165, out _);
        Assert.Equal(copy, asset?.Dir);
        var seed = Path.Combine(appData, "body_mesh", "h165_muscular", "body_seed.rbfxseed.json");
        Assert.True(GarmentOnBody.TryBuild(asset!, seed, Directory.CreateTempSubdirectory("garment").FullName, out var built, out var error), error);
        Assert.Equal(vertices, built!.VerticesCm.Length);
        Assert.True(File.Exists(built.MdlPath));
        // A body of another height does not wear it: the weights were taken at 165 cm.
        Assert.Null(GarmentOnBody.FindNewest(body, "tshirt", 184, out _));
    }

    /// <summary>骨 2 本の動き：腰は動かず、背骨が毎フレーム x へ 0.5 cm ずれる（3×4 の列優先）。</summary>
    static BodyPoses Poses(int frames, int leadIn)
    {
        var m = new float[frames * 2 * 12];
        for (int f = 0; f < frames; f++)
            for (int b = 0; b < 2; b++)
            {
                var at = (f * 2 + b) * 12;
                m[at] = m[at + 4] = m[at + 8] = 1;
                m[at + 9] = b == 1 ? 0.5f * Math.Max(0, f - leadIn) : 0;
            }
        return new BodyPoses(m, frames, leadIn, 2, 1 / 30f, ["Hips", "Spine"]);
    }

    /// <summary>管の体に着せて A 姿勢で落ち着かせたスカート（二つの試しで一度だけ作る）。</summary>
    static readonly Lazy<Task<(BodySeedSkin.Result Seed, GarmentBaker Baker, GarmentBaker.Garment Skirt)>> Prepared = new(async () =>
    {
        AppleEssentials.Install(new MainLoop());
        var seed = WriteBody(AppStoragePaths.DataRoot, "tube");
        var baker = new GarmentBaker("tube", seed, 2);
        return (seed, baker, await baker.PrepareAsync("skirt"));
    });

    [Fact]
    public async Task AGarmentIsBakedOverAMotionStoredReadBackAndMeasured()
    {
        var (seed, baker, skirt) = await Prepared.Value;
        Assert.Equal(skirt.Input.VertexCount * 3, skirt.Settled.Length);
        var poses = Poses(12, 4);
        var bakes = await baker.BakeAllAsync([skirt], poses);
        var bake = bakes["skirt"];
        Assert.Equal((12, skirt.Input.VertexCount), (bake.Frames, bake.Verts));
        Assert.All(bake.Positions, x => Assert.True(float.IsFinite(x)));
        // The cloth follows its bones: what the spine carries has moved 7 × 0.5 cm by the last frame, the rest stays.
        var moved = Enumerable.Range(0, bake.Verts).Select(v => bake.Frame(11)[v * 3] - bake.Frame(0)[v * 3]).ToArray();
        Assert.Equal(bake.Verts, moved.Count(m => Math.Abs(m) < 0.01f || Math.Abs(m - 3.5f) < 0.01f));
        Assert.Contains(moved, m => m > 3.49f);

        var dir = Path.Combine(BakeStore.Root, "tube", "motion");
        BakeStore.Save(dir, bakes, new { scene = "motion" });
        Assert.Equal(bake.Positions, BakeStore.TryLoad(dir, ["skirt"])!["skirt"].Positions);

        var check = BakeCheck.Measure(seed, poses, [new BakeCheck.Layer("skirt", bake)]);
        // Frames 4, 6, 8 and 10 are checked; the cloth pokes through only where the spine has moved off the hips.
        Assert.Equal((4, 3), (check.CheckedFrames, check.Skin.FramesWithPoke));
    }

    [Fact]
    public async Task ABodyWithoutItsBaseTorsoCannotBeDressed()
    {
        var (seed, _, _) = await Prepared.Value;
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new GarmentBaker("no_torso", seed, 1).PrepareAsync("tshirt"));
        Assert.Contains("no_torso", e.Message);
    }

    [Fact]
    public async Task SampleA2sBundledBodyGetsASkirtPattern()
    {
        AppleEssentials.Install(new MainLoop());
        var body = (await ActorStore.SamplesAsync()).Single(a => a.Id == "sample_a2").Appearance!["body"]!.GetValue<string>();
        // Installed afresh from the bundle: a torso left in the shared data folder by an earlier run is taken out first.
        var torso = Path.Combine(AppStoragePaths.Library, "canonical_torsos", body + ".json");
        if (File.Exists(torso)) File.Delete(torso);
        await BodyAssetInstaller.EnsureInstalledAsync(body);
        BodySeedSkin.Result seed;
        using (var s = File.OpenRead(Path.Combine(AppStoragePaths.BodyMesh, body, "body_seed.rbfxseed.json"))) seed = BodySeedSkin.Load(s);
        var skirt = await new GarmentBaker(body, seed, 1).PrepareAsync("skirt");
        Assert.True(skirt.Input.VertexCount > 0);
    }

    /// <summary>
    /// Each bundled body's base torso is cut from its own mesh, so the shirt drafted on it has a front of its own size,
    /// about half the body's girth, and sleeves wide enough for an arm.
    /// </summary>
    [Fact]
    public async Task EachBundledBodyGetsAShirtDraftOfItsOwnShape()
    {
        AppleEssentials.Install(new MainLoop());
        var (recipe, definitions) = await GarmentRecipeCatalog.LoadByRecipeIdAsync("tshirt");
        var fronts = new List<string>();
        static double Width(PatternPiece p) => 100 * (p.U.Max() - p.U.Min());
        foreach (var body in BodyMeshLoader.Patterns.Select(p => p.BodyId))
        {
            var torso = Path.Combine(AppStoragePaths.Library, "canonical_torsos", body + ".json");
            if (File.Exists(torso)) File.Delete(torso);
            await BodyAssetInstaller.EnsureInstalledAsync(body);
            var asset = (await CanonicalTorsoLibrary.LoadAsync(body))!;
            var runtime = CanonicalTorsoLibrary.CreateRuntime(asset, asset.NativeHeightCm);
            var parameters = SleeveArmPath.Inject(await GarmentRecipeCatalog.ResolveForBodyAsync(definitions, body, null, recipe.Overrides), runtime.BaseEmpties);
            var pieces = GarmentRecipeRunner.CreateDefaultRunner().Run(recipe, runtime.Torso, parameters).Pieces;
            var front = pieces[0];
            fronts.Add($"{Width(front):F1}×{100 * (front.V.Max() - front.V.Min()):F1} cm");
            double girth = asset.Torso.Landmarks.Values.Max(l => l.CircumferenceCm);
            Assert.InRange(Width(front), 0.5 * girth, 0.7 * girth);
            Assert.InRange(Width(pieces.Single(p => p.Id == "left_sleeve")), 22, 40);
        }
        Assert.Equal(5, fronts.Distinct().Count());
    }

    [Fact]
    public async Task ALightGarmentsPlanIsKeptAsAnAssetReadBackUnderItsKeyAndMeasuredForStretch()
    {
        var (_, baker, skirt) = await Prepared.Value;
        var plan = await LightGarments.BuildPlanAsync([skirt], LightGarments.Level.L1, ["Hips", "Spine"], baker.Body, null, null, null);
        var (bakes, _) = await LightGarments.BuildAllAsync([skirt], Poses(8, 2), LightGarments.Level.L1, null, baker.Body);
        Assert.Equal(8, bakes["skirt"].Frames);
        Assert.True(GarmentMetrics.EdgeStretch(plan, bakes).MaxCm < 5);

        string set = GarmentAssets.SetName(["skirt"], LightGarments.Level.L1);
        var meta = new GarmentAssets.Meta("k1", "tube", ["skirt"], set, 1, "", "", GarmentAssets.Version, "", baker.BodyKey, [], "", DateTime.UtcNow,
            "", 0, plan.MsPerFrame, [skirt.Input.VertexCount], 0, "", "", "");
        GarmentAssets.Save(GarmentAssets.LibraryDir("tube", set), plan, new bool[baker.Body.Xyz.Length / 3], meta);
        var back = await GarmentAssets.TryLoadAsync("tube", ["skirt"], LightGarments.Level.L1, "k1", null);
        Assert.Equal(plan.Garments.Select(g => g.Id), back!.Plan.Garments.Select(g => g.Id));
        // A key that no longer matches (the garment or the body changed) means it is built again.
        Assert.Null(await GarmentAssets.TryLoadAsync("tube", ["skirt"], LightGarments.Level.L1, "k2", null));
    }

    [Fact]
    public async Task ADressWithPuffSleevesGetsALightPlan()
    {
        var (_, baker, _) = await Prepared.Value;
        var dress = await baker.PrepareAsync("frill_dress");
        Assert.Equal(2, dress.Tiers!.Puffs.Length);
        var plan = await LightGarments.BuildPlanAsync([dress], LightGarments.Level.L1, ["Hips", "Spine"], baker.Body, null, null, null);
        // The lip under each puff's cuff row moves with that row: the same bone weights.
        var (puff, fit) = (dress.Tiers.Puffs[0], plan.Garments[0].Puffs[0]);
        Assert.Equal(fit.W[..(puff.Cols * 4)], fit.W[(puff.GridCount * 4)..]);
    }

    [Fact]
    public async Task AtLevelTwoTheLightBuildHidesTheShirtUnderTheCardiganAndKeepsItsLeadIn()
    {
        var (_, baker, _) = await Prepared.Value;
        var shirt = await baker.PrepareAsync("tshirt");
        var cardigan = await baker.PrepareAsync("cardigan");
        var (bakes, _) = await LightGarments.BuildAllAsync([shirt, cardigan], Poses(8, 2), LightGarments.Level.L2, null, baker.Body);
        // Faces of the shirt that stay under the cardigan in every frame are no longer drawn; the timing stays the track's.
        Assert.True(bakes["tshirt"].TriangleCount < shirt.OrientedIndices.Length / 3);
        Assert.Equal((8, 2), (bakes["tshirt"].Frames, bakes["tshirt"].LeadIn));
    }
}
