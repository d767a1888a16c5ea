// Tests of garment bakes kept on disk (BakeStore), of the sizing steps shipped in
// garments/steps.json and of the cached dress textures.
using Microsoft.Maui;
using NorroRia.Bake;
using Xunit;

namespace NorroRia.Tests;

public class BakeTests
{
    /// <summary>
    /// 18 positions are 2 frames of 3 vertices with 3 coordinates. x sits at index 0 and at index
    /// 9, the first coordinate of frame 1, so Bake(7).Frame(1)[0] reads 7.
    /// </summary>
    static BakeData Bake(float x) => new([x, 0, 0, 1, 0, 0, 0, 1, 0, x, 0, 1, 1, 0, 1, 0, 1, 1], 2, 1, 3, 1 / 30f, [0, 1, 2]);

    [Fact]
    public void BakesAreStoredReadBackAndAnOlderKeyIsSwept()
    {
        var set = Directory.CreateTempSubdirectory("bakes").FullName;
        string oldKey = Path.Combine(set, "k1"), newKey = Path.Combine(set, "k2");
        // Saving k2 in the same set folder removes the k1 folder, so only the newest key stays on
        // disk.
        BakeStore.Save(oldKey, new Dictionary<string, BakeData> { ["tshirt"] = Bake(5) }, new { v = 1 });
        BakeStore.Save(newKey, new Dictionary<string, BakeData> { ["tshirt"] = Bake(7), ["skirt"] = Bake(9) }, new { v = 2 });

        Assert.False(Directory.Exists(oldKey));
        var back = BakeStore.TryLoad(newKey, ["tshirt", "skirt"]);
        Assert.Equal(Bake(9).Positions, back!["skirt"].Positions);
        Assert.Equal((2, 1, 3), (back["tshirt"].Frames, back["tshirt"].LeadIn, back["tshirt"].Verts));
        Assert.Equal(7f, back["tshirt"].Frame(1)[0]);
        // One garment without its file means the whole set is baked again.
        Assert.Null(BakeStore.TryLoad(newKey, ["tshirt", "pants"]));
    }

    [Fact]
    public async Task ShippedStepsGiveOverridesAndAnUnknownStepFallsBackToTheDefault()
    {
        // Essentials is installed with a main loop before the shipped steps file is read.
        AppleEssentials.Install(new MainLoop());
        Assert.NotNull(await GarmentSteps.EnsureLoadedAsync());
        // The shipped "long" choice for tshirt.length gives garment.length 42.
        var o = GarmentSteps.OverridesFor("tshirt", ["tshirt"], new Dictionary<string, string> { ["tshirt.length"] = "long" });
        Assert.Equal(42.0, o!["garment.length"].GetDouble());

        var notes = new List<string>();
        // An unknown choice resolves to the "base" step marked Defaulted, and a note naming the
        // bad value is added.
        var r = GarmentSteps.Resolve(["tshirt"], new Dictionary<string, string> { ["tshirt.length"] = "huge" }, notes);
        Assert.Equal(("base", true), (r[0].Step.Id, r[0].Defaulted));
        Assert.Contains(notes, n => n.Contains("huge"));
    }

    [Fact]
    public void DressTextureIsDrawnOnceAndCachedAsAColourAndMaskPair()
    {
        var cache = Directory.CreateTempSubdirectory("dresstex").FullName;
        var spec = new DressTextures.PartSpec(DressTextures.Kind.Skirt, 0, 50, 30, 0, 1);
        // Ensure returns the colour texture file and its mask file.
        var (file, white) = DressTextures.Ensure(cache, spec);
        using (var mask = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(white))
        {
            bool dress = false;
            // The mask must hold at least one pixel with red above zero; the row loop stops after
            // the first row that has one.
            mask.ProcessPixelRows(a => { for (int y = 0; y < a.Height && !dress; y++) foreach (var px in a.GetRowSpan(y)) dress |= px.R > 0; });
            Assert.True(dress);
        }
        // A second Ensure returns the same pair and leaves the file's write time unchanged, so a
        // cached texture is not drawn again.
        var drawn = File.GetLastWriteTimeUtc(file);
        Assert.Equal((file, white), DressTextures.Ensure(cache, spec));
        Assert.Equal(drawn, File.GetLastWriteTimeUtc(file));
    }
}
