// Tests of the clothing workshop and the garment bake: the page's own checks run from the start on
// a small tube body the test writes as the body seed and base torso the program reads.
using System.Text.Json;
using NorroRia.Pattern;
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
    static AppRun Run(string mode)
    {
        // RbfxHostPage opens the engine from the bundle's Contents/Resources, two folders above the
        // program; the build puts it in ../Resources.
        var bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../.."));
        if (!Directory.Exists(Path.Combine(bin, "Contents", "Resources")))
        {
            Directory.CreateDirectory(Path.Combine(bin, "Contents"));
            Directory.CreateSymbolicLink(Path.Combine(bin, "Contents", "Resources"), Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../Resources")));
        }
        var data = Directory.CreateTempSubdirectory("clothing").FullName;
        WriteBody(Path.Combine(data, "NorroRia"), "h165_slender");
        return new AppRun(("XDG_DATA_HOME", data), ("EVSALIA_AUTORUN", mode), ("ATOI_AUTORUN", mode));
    }

    [Fact]
    public void TheWorkshopOpensTheSampleActorAndItsCheckPasses()
    {
        using var run = Run("clothing-page");
        run.WaitFor("[ClothingCheck] まとめ", 300);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[ClothingPage] OK 準備"));
        Assert.DoesNotContain(run.Lines, l => l.StartsWith("[ClothingCheck] NG"));
    }
}
