// Tests of the engine bridge against the rbfx stand-in (stubs/rbfx), and of the AR placement math.
using System.Numerics;
using NorroRia.Ar;
using RbfxMauiHost.Native;
using Xunit;

namespace NorroRia.Tests;

[Collection(nameof(RbfxSceneTests))]
public class RbfxBridgeTests
{
    private const string Seed = """
        {"skeleton":{"bones":[{"name":"Hips","parent":"","head":[0,90,0]},{"name":"Spine","parent":"Hips","head":[0,110,0]},
                              {"name":"Head","parent":"Spine","head":[3,150,2],"bind_quat":[1,0,0,0]}]},
         "morphs":[{"name":"JawOpen"},{"name":"Smile"}],
         "body_mesh":{"positions":[0,0,0, 1,0,0, 0,1,0],"indices":[0,1,2]}}
        """;

    private static void Start()
    {
        var init = new RbfxInitParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1,
            Width = 320,
            Height = 240,
            ClearA = 1f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Init(ref init));
        var view = new RbfxExternalViewDesc
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxExternalViewDesc>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1,
            ViewKind = RbfxNativeViewKind.UiView,
            PrimaryHandle = 1,
            Width = 320,
            Height = 240,
            ScaleFactor = 2f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.AttachExternalView(ref view, out var surface));
        Assert.NotEqual(0ul, surface);
    }

    private static string ConvertSeed()
    {
        var dir = Directory.CreateTempSubdirectory("rbfxseed").FullName;
        var json = Path.Combine(dir, "body.rbfxseed.json");
        var mdl = Path.Combine(dir, "body.mdl");
        File.WriteAllText(json, Seed);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.ConvertRbfxSeedToMdl(json, mdl));
        Assert.True(File.Exists(mdl));
        return mdl;
    }

    [Fact]
    public void BridgeLoadsInitializesWithAnExternalViewAndReportsItsAbi()
    {
        Assert.Equal((uint)RbfxAbiVersion.V1_1, RbfxBridge.GetAbiVersion());
        Start();
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.SetExternalViewRect(0, 0, 160, 120, 2f));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Tick(1.0 / 60));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CaptureBegin(4, 3, 1f, 0f, 0f, 1f));
        var rgba = new byte[4 * 3 * 4];
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CaptureReadRgba(rgba, out int w, out int h));
        Assert.Equal((4, 3), (w, h));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, rgba[..4]);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CaptureEnd());
    }

    [Fact]
    public void NodeIsCreatedNamedMovedAndFoundWithItsWorldTransform()
    {
        Start();
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CreateNode("Stage", out var parent));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeSetPosition(parent, new RbfxVector3(0, 1, 0)));
        // A quarter turn about +Y: a child at local +X ends up at world -Z.
        float s = MathF.Sqrt(0.5f);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeSetRotation(parent, new RbfxQuaternion(s, 0, s, 0)));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeCreateChild(parent, "tmp", out var child));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeSetName(child, "ActorMark"));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeSetPosition(child, new RbfxVector3(2, 0, 0)));

        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.SceneFindNodeByName("ActorMark", out var found));
        Assert.Equal(child, found);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeGetName(found, out var name));
        Assert.Equal("ActorMark", name);
        Assert.True(RbfxSceneUtilities.TryFindChildNodeByName(parent, "ActorMark", false, out var viaParent));
        Assert.Equal(child, viaParent);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeGetWorldTransformSnapshot(found, out var pos, out var rot, out var scale));
        Assert.Equal(0f, pos.X, 4);
        Assert.Equal(1f, pos.Y, 4);
        Assert.Equal(-2f, pos.Z, 4);
        Assert.Equal(s, rot.W, 4);
        Assert.Equal(1f, scale.X, 4);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.DestroyNode(parent));
        Assert.NotEqual(RbfxApiResult.Ok, RbfxBridge.SceneFindNodeByName("ActorMark", out _));
    }

    [Fact]
    public void AnimatedModelFromAConvertedSeedHasBoneNodesAndMorphs()
    {
        Start();
        var mdl = ConvertSeed();
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CreateNode("Body", out var node));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeAttachAnimatedModel(node, out var model));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.AnimatedModelSetModelPath(model, mdl));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.AnimatedModelGetBoneCount(model, out var bones));
        Assert.Equal(3u, bones);
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.AnimatedModelGetMorphNameByIndex(model, 1, out var morph));
        Assert.Equal("Smile", morph);
        // Bones hang under the model's node in the skeleton's nesting: Head is below Hips, not beside it.
        Assert.True(RbfxSceneUtilities.TryFindChildNodeByName(node, "Head", true, out var head));
        Assert.False(RbfxSceneUtilities.TryFindChildNodeByName(node, "Head", false, out _));
        // The rest pose comes from the seed, mirrored on X as the engine imports it.
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeGetWorldPosition(head, out var headAt));
        Assert.Equal((-3f, 150f, 2f), (headAt.X, headAt.Y, headAt.Z));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.AnimatedModelGetStateSnapshot(model, out var path, out var state));
        Assert.Equal(mdl, path);
        Assert.Equal((1u, 3u, 2u), (state.GeometryCount, state.BoneCount, state.MorphCount));
        RbfxBridge.DestroyNode(node);
    }

    [Fact]
    public void StaticModelReadsBackTheConvertedGeometry()
    {
        Start();
        var mdl = ConvertSeed();
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CreateNode("Prop", out var node));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeAttachStaticModel(node, out var model));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.StaticModelSetModelPath(model, mdl));
        Assert.Equal(RbfxApiResult.Ok, RbfxSceneUtilities.TryGetMeshDataFromStaticModel(model, 0, out var positions, out _, out var indices));
        // Mirrored on X as the engine imports it, with the winding turned to keep the front face.
        Assert.Equal(3, positions.Count);
        Assert.Equal(-1f, positions[1].X);
        Assert.Equal(new uint[] { 0, 2, 1 }, indices);
        RbfxBridge.DestroyNode(node);
    }

    [Fact]
    public void FailingCallLeavesItsTextInGetLastError()
    {
        Start();
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.CreateNode("Broken", out var node));
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.NodeAttachStaticModel(node, out var model));
        var missing = Path.Combine(Path.GetTempPath(), "no-such-model.mdl");
        Assert.Equal(RbfxApiResult.NotFound, RbfxBridge.StaticModelSetModelPath(model, missing));
        Assert.Contains(missing, RbfxBridge.GetLastError());
        Assert.Equal(RbfxApiResult.InvalidArgument, RbfxBridge.NodeSetPosition(0, default));
        Assert.Contains("invalid node handle", RbfxBridge.GetLastError());
        RbfxBridge.DestroyNode(node);
    }

    [Fact]
    public void ArSelfTestPasses()
    {
        var results = ArSelfTest.Run();
        Assert.NotEmpty(results);
        Assert.All(results, r => Assert.True(r.Ok, r.Name + ": " + r.Detail));
    }

    [Fact]
    public void ArPlacementFallsBackToAProvisionalFloorAndEasesOntoAPlane()
    {
        var p = new ArPlacement();
        var cam = new Vector3(0, 1.6f, 0);
        Assert.False(p.Update(5, null, null, cam, -Vector3.UnitZ));
        Assert.True(p.Update(ArPlacement.FallbackSeconds, null, null, cam, -Vector3.UnitZ));
        Assert.Equal(ArPlacement.Kind.Provisional, p.Placed);
        Assert.Equal(0.3f, p.Origin.Y, 4);
        Assert.Equal(-1.5f, p.Origin.Z, 4);

        Assert.True(p.Update(20, new Vector3(0, 0.1f, -1.5f), null, cam, -Vector3.UnitZ));
        Assert.Equal(0.2f, p.OriginAt(20 + ArPlacement.LowerSeconds / 2).Y, 4);
        Assert.False(p.Update(20 + ArPlacement.LowerSeconds, null, null, cam, -Vector3.UnitZ));
        Assert.Equal(ArPlacement.Kind.Plane, p.Placed);
        Assert.Equal(0.1f, p.Origin.Y, 4);
    }

    [Fact]
    public void ArPlacementFollowsAFloorOnlyAfterItHolds()
    {
        var p = new ArPlacement();
        p.Tap(0, Vector3.Zero, new Vector3(0, 1.6f, 1));
        Assert.False(p.FollowFloor(10, 0.02f));
        Assert.False(p.FollowFloor(10, -0.2f));
        Assert.False(p.FollowFloor(10.5, -0.2f));
        Assert.True(p.FollowFloor(11, -0.2f));
        Assert.Equal(1, p.Follows);
    }

    [Fact]
    public void ArMathRoundTripsPointsBetweenMetresAndRbfxUnits()
    {
        var origin = new Vector3(0.5f, -1f, -2f);
        var ar = new Vector3(1f, 0.2f, -3f);
        var rbfx = ArMath.ToRbfxPoint(ar, origin, 0.7f, 2f, 100f);
        var back = ArMath.FromRbfxPoint(rbfx, origin, 0.7f, 2f, 100f);
        Assert.Equal(ar.X, back.X, 4);
        Assert.Equal(ar.Y, back.Y, 4);
        Assert.Equal(ar.Z, back.Z, 4);
        // 1.2 m above the origin at unitsPerMeter 100 and scale 2 is 60 units.
        Assert.Equal(60f, rbfx.Y, 3);
        Assert.Equal(new Vector2(-0.1f, 0.2f), ArMath.ProjectionOffset(0.2f, -0.4f));
    }
}
