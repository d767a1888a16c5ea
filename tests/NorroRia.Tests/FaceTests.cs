// Tests of the face part: face regions, makeup composing and settings, frontalizing, the pose
// atlas, face-shape fitting, expression morphs, mouth interior, head contour and collar band.
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Morph;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NorroRia.Tests;

public class FaceTests
{
    internal static string RawFile(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "src", "Resources", "Raw", name);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException(name);
    }

    private static FaceRegionTable Table() => FaceRegionTable.Parse(File.ReadAllText(RawFile("face_regions.json")));

    private static Vector2 Uv(int landmark)
    {
        Assert.True(FaceMeshUvTable.TryGetUv(landmark, out float u, out float v));
        return new Vector2(u, v);
    }

    private static Rgba32 PixelAt(Image<Rgba32> image, Vector2 uv)
        => image[(int)(uv.X * image.Width), (int)((1f - uv.Y) * image.Height)];

    /// <summary>The canonical face as landmarks in image-like axes (x right, y down).</summary>
    private static Vector3[] CanonicalLandmarks()
    {
        var doc = JsonNode.Parse(File.ReadAllText(RawFile("standard_expressions.json")))!;
        var flat = doc["neutral"]!["landmarks"]!.AsArray().Select(n => n!.GetValue<float>()).ToArray();
        return Enumerable.Range(0, 468).Select(i => new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2])).ToArray();
    }

    [Fact]
    public void FaceTablesCoverEveryLandmarkOfTheMesh()
    {
        Assert.Equal(FaceMeshTopology.TriangleCount * 3, FaceMeshTopology.TriangleIndices.Length);
        Assert.All(FaceMeshTopology.TriangleIndices, i => Assert.InRange(i, 0, 467));
        Assert.False(FaceMeshUvTable.TryGetUv(468, out _, out _));
        // v points up: the forehead (10) is above the chin (152).
        Assert.True(Uv(10).Y > Uv(152).Y);
    }

    [Fact]
    public void RegionTableAnswersPolygonRingAndDisc()
    {
        var table = Table();
        var upperLip = (Uv(0) + Uv(13)) / 2;
        var mouth = (Uv(13) + Uv(14)) / 2;
        Assert.True(table.Contains("lips", upperLip.X, upperLip.Y));
        Assert.False(table.Contains("lips", mouth.X, mouth.Y));
        Assert.True(table.Contains("lips_outer", mouth.X, mouth.Y));
        Assert.True(table.Contains("cheek_left", 0.71f, 0.46f));
        Assert.False(table.Contains("cheek_left", 0.29f, 0.46f));
        Assert.False(table.Contains("no_such_region", 0.5f, 0.5f));
        Assert.Equal(table.BoundsUv("lips_outer"), table.BoundsUv("lips"));
        Assert.Equal((1f, 1f, 0f, 0f), table.BoundsUv("no_such_region"));
    }

    [Fact]
    public void ComposeLipstickChangesTheLipsAndNothingElse()
    {
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var setting = new MakeupSetting
        {
            Name = "t",
            Layers = [new MakeupLayer { Id = "lip", Type = MakeupLayer.TypeLipstick, Color = "#B0304A", Opacity = 0.8f }],
        };
        var result = MakeupComposer.Compose(skin, Table(), setting);
        using var composite = result.Composite;
        Assert.Single(result.Layers);
        Assert.NotEqual(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(0) * 0.3f + Uv(13) * 0.7f)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(13) + Uv(14)) / 2));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, Uv(9)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), composite[2, 2]);
    }

    [Fact]
    public void ComposeBlushStaysOnTheCheeksAndADisabledLayerDoesNothing()
    {
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var setting = new MakeupSetting
        {
            Layers =
            [
                new MakeupLayer { Id = "cheek", Type = MakeupLayer.TypeBlush, Color = "#E0404A", Opacity = 0.6f },
                new MakeupLayer { Id = "off", Type = MakeupLayer.TypeEyebrow, Color = "#000000", Enabled = false },
            ],
        };
        var result = MakeupComposer.Compose(skin, Table(), setting);
        using var composite = result.Composite;
        Assert.NotEqual(new Rgba32(210, 170, 150, 255), PixelAt(composite, new Vector2(0.71f, 0.46f)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, Uv(1)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(70) + Uv(46)) / 2));
        Assert.Equal(0, result.Layers[1].Pixels);
    }

    [Fact]
    public void SettingsAndStrokesRoundTripWithStableCacheKeys()
    {
        var dir = Directory.CreateTempSubdirectory("makeup").FullName;
        var setting = MakeupSetting.CreateDefault() with { SettingId = "s1" };
        var json = MakeupSettingIo.ToJson(setting);
        Assert.Equal(json, MakeupSettingIo.ToJson(MakeupSettingIo.Parse(json)));

        var face = Path.Combine(dir, "face.png");
        File.WriteAllBytes(face, [1, 2, 3]);
        var key = MakeupSettingIo.ComputeCacheKey(face, setting);
        Assert.Equal(key, MakeupSettingIo.ComputeCacheKey(face, MakeupSettingIo.Parse(json)));
        Assert.NotEqual(key, MakeupSettingIo.ComputeCacheKey(face, setting with { Name = "other" }));

        var mask = new byte[16 * 16];
        mask[17] = 200;
        var stroke = Path.Combine(dir, "stroke.png");
        MakeupSettingIo.WriteStroke(stroke, mask);
        Assert.Equal(mask, MakeupSettingIo.ReadStroke(stroke));
        Assert.Throws<ArgumentException>(() => MakeupSettingIo.WriteStroke(stroke, new byte[10]));
    }

    [Fact]
    public void SpeedProbeTimesTheRegionTable()
    {
        var line = SpeedProbe.Describe(Table());
        Assert.Contains("BoundsUv", line);
    }
}
