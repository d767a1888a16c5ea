// Tests of body assets on the engine stand-in: a body seed becomes a .mdl through the program's
// converter path, with its height written into the working copy only; a wig rides on the head bone.
using Microsoft.Maui;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using Xunit;

namespace NorroRia.Tests;

// The converter times its steps with OpSpans, whose one recording other tests read: run these alone.
[CollectionDefinition(nameof(RbfxSceneTests), DisableParallelization = true)]
[Collection(nameof(RbfxSceneTests))]
public class RbfxSceneTests
{
    /// <summary>
    /// The smallest seed the converter is fed here: two bones, Head at 150 under Hips at 90, one
    /// morph and a single triangle. Its own height is 165 cm, so a working copy that reads 170 can
    /// only have got that from the height passed to the converter.
    /// </summary>
    const string Seed = """
        {"metadata":{"height_cm":165},
         "skeleton":{"bones":[{"name":"Hips","parent":"","head":[0,90,0]},{"name":"Head","parent":"Hips","head":[0,150,0]}]},
         "morphs":[{"name":"JawOpen"}],
         "body_mesh":{"positions":[0,0,0, 1,0,0, 0,1,0],"indices":[0,1,2]}}
        """;

    // The loader's body list sits under the app data folder, as on the host.
    public RbfxSceneTests() => AppleEssentials.Install(new MainLoop());

    [Fact]
    public void SeedBecomesAnMdlWithTheTargetHeightAndItsRigDefinitionBeside()
    {
        var src = Directory.CreateTempSubdirectory("seedsrc").FullName;
        // Source and working copy sit in separate temporary folders so the test can tell which of
        // the two files the height was written into.
        var work = Directory.CreateTempSubdirectory("seedwork").FullName;
        var seed = Path.Combine(src, "body.rbfxseed.json");
        File.WriteAllText(seed, Seed);
        // The rig definition beside the seed is expected to be carried into the working folder
        // along with it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "bodies/rigdef-1.json"), Path.Combine(src, "rigdef-1.json"));

        Assert.True(BodyMeshLoader.TryPrepareMdl(seed, 170f, work, out var mdl, out var error), error);
        Assert.True(File.Exists(mdl));
        Assert.True(File.Exists(Path.Combine(work, "rigdef-1.json")));
        // Reading back gives 170 from the copy in the working folder and null from the source
        // seed, which is left without a target height of its own.
        Assert.Equal(170f, BodyMeshLoader.TryGetTargetHeightCm(Path.Combine(work, "body.rbfxseed.json")));
        Assert.Null(BodyMeshLoader.TryGetTargetHeightCm(seed));
    }

    [Fact]
    public void OnlySeedAndCharacterFilesAreConverted()
    {
        var other = Path.Combine(Directory.CreateTempSubdirectory("seedsrc").FullName, "body.json");
        File.WriteAllText(other, Seed);
        // The content is a valid seed but the name lacks the seed suffix, so the call fails on the
        // name alone, hands back an empty path and names the expected suffix in its error.
        Assert.False(BodyMeshLoader.TryPrepareMdl(other, null, Path.GetTempPath(), out var mdl, out var error));
        Assert.Equal("", mdl);
        Assert.Contains(".rbfxseed.json", error);
    }

    [Fact]
    public void WigIsAttachedUnderTheHeadBoneAndFollowsIt()
    {
        var init = new RbfxInitParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1, Width = 320, Height = 240, ClearA = 1f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Init(ref init));
        var src = Path.Combine(Directory.CreateTempSubdirectory("seedsrc").FullName, "body.rbfxseed.json");
        File.WriteAllText(src, Seed);
        Assert.True(BodyMeshLoader.TryPrepareMdl(src, null, Directory.CreateTempSubdirectory("seedwork").FullName, out var mdl, out var error), error);
        Assert.True(WigAttacher.TryCreateAnimatedBodyNode("Body", mdl, out var body, out _));

        Assert.True(WigAttacher.TryAttachWig(body, mdl, out var wig, out _, out _, "Head", 100f, 1.1f));
        Assert.True(WigAttacher.TryFindNodeByName(body, "Head", out var head));
        // The body is moved 2 along X after the wig is attached; the wig's world position must
        // still equal the head bone's, so it follows the bone instead of keeping the place it was
        // given.
        RbfxBridge.NodeSetPosition(body, new RbfxVector3(2, 0, 0));
        RbfxBridge.NodeGetWorldPosition(wig, out var w);
        RbfxBridge.NodeGetWorldPosition(head, out var h);
        Assert.Equal((h.X, h.Y, h.Z), (w.X, w.Y, w.Z));
        Assert.True(WigAttacher.ApplyPitch(wig, body, 10f));
        // Pitch 10 and then pitch 0 must leave the wig's rotation at identity (W = 1 to five
        // places), so a later pitch replaces an earlier one instead of adding to it.
        WigAttacher.ApplyPitch(wig, body, 0f);
        RbfxBridge.NodeGetRotation(wig, out var r);
        Assert.Equal(1f, r.W, 5);
        // An unknown bone name fails the attach and leaves the wig handle at 0.
        Assert.False(WigAttacher.TryAttachWig(body, mdl, out var none, out _, out _, "NoSuchBone"));
        Assert.Equal(0ul, none);
    }
}
