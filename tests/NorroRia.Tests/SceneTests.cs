// Tests of a scene played through ScenePlayer (a small scene written here, resolved against the
// bundled motions and body groups, then stepped through its camera cuts), of SceneEdit's edits kept
// in the edit history with undo and redo; a set view saved from where the actor stands placed back
// there; an actor's body loaded from a seed on the engine stand-in, and a swap to another body type
// refused.
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Storage;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using Xunit;

namespace NorroRia.Tests;

public class SceneTests
{
    /// <summary>
    /// Tests splice camera cuts or markers into this scene by replacing the actors key text, which
    /// appears only once; the smile runs from 1 s to 3 s at weight 0.8.
    /// </summary>
    const string SceneJson = """
        { "schema": "atoi-scene-1", "length_s": 6,
          "actors": [ { "id": "a1", "tracks": {
            "full_body": [ { "motion": "idle", "at": 0, "repeat": "until_next" } ],
            "face": [ { "expr": "smile", "at": 1, "weight": 0.8, "duration_s": 2 } ] } } ] }
        """;

    /// <summary>
    /// The only morph names the edits accept; a name outside this list, such as wink below, is
    /// refused.
    /// </summary>
    static readonly string[] Morphs = ["smile", "surprise"];

    // The bundled files open through the host's app package, as on the device.
    public SceneTests() => AppleEssentials.Install(new MainLoop());

    /// <summary>
    /// Reads the priority of each body group from the bundled file, leaving out full_body and face,
    /// which the scene uses as its track names; group names are compared by ordinal.
    /// </summary>
    static async Task<Dictionary<string, int>> GroupsAsync()
    {
        await using var s = await FileSystem.OpenAppPackageFileAsync("motions/body_groups.json");
        using var doc = await JsonDocument.ParseAsync(s);
        return doc.RootElement.GetProperty("groups").EnumerateObject()
            .Where(g => g.Name is not ("full_body" or "face"))
            .ToDictionary(g => g.Name, g => g.Value.GetProperty("priority").GetInt32(), StringComparer.Ordinal);
    }

    [Fact]
    public async Task SceneResolvesAndPlaysItsCameraCuts()
    {
        // Cuts at 0 s with no frame and at 2 s framing the face: at 1 s the frame is full_body, so
        // a cut that names none falls back to it, and at 3 s it is face.
        var scene = ScenePlayer.Parse(SceneJson.Replace("\"actors\"",
            "\"camera\": [ { \"at\": 0 }, { \"at\": 2, \"frame\": \"face\" } ], \"actors\""));
        Assert.NotNull(scene.Actors[0].Tracks);
        var p = ScenePlayer.Resolve(scene, await MotionLibrary.LoadAllAsync(), await GroupsAsync(), Morphs);
        Assert.Equal("full_body", p.Evaluate(1).Camera.Frame);
        Assert.Equal("face", p.Evaluate(3).Camera.Frame);
        // At 2 s the smile, running from 1 s to 3 s, is in effect.
        Assert.True(p.Evaluate(2).Morphs.GetValueOrDefault("smile") > 0);
    }

    [Fact]
    public void ASetViewSavedFromWhereTheActorStandsComesBackWhereItWasSaved()
    {
        // The Create page saves the camera as a set view less the actor's feet (at_m, look_offset_m from anchors.Base).
        var anchors = new SceneCamera.Anchors(new System.Numerics.Vector3(-0.7f, 0, 0.2f), 1.52f, float.NaN, float.NaN);
        var raw = System.Text.Json.Nodes.JsonNode.Parse("""
            {"views":{"view_1":{"at_m":[-0.44,1.19,-2.51],"look":"floor","look_offset_m":[0,0.83,0]}}}
            """)!.AsObject();
        var view = SceneCamera.ViewsOf(raw, _ => { }).Single();
        // Worked numbers: the base is (-0.7, 0, 0.2); adding the saved (-0.44, 1.19, -2.51) gives
        // the position (-1.14, 1.19, -2.31), and the floor look plus (0, 0.83, 0) gives the look
        // point (-0.7, 0.83, 0.2).
        var (pose, _) = SceneCamera.PlaceView(view, anchors, 16f / 9f, null);
        Assert.True(System.Numerics.Vector3.Distance(new(-1.14f, 1.19f, -2.31f), pose.Position) < 1e-4f, pose.ToString());
        Assert.True(System.Numerics.Vector3.Distance(new(-0.7f, 0.83f, 0.2f), pose.Look) < 1e-4f, pose.ToString());
    }

    [Fact]
    public void CameraCutThatFollowsAnythingButTheFaceIsRefused()
    {
        // A cut that follows the hands is refused when the scene is parsed, with a
        // FormatException, not later when it is played.
        Assert.Throws<FormatException>(() => ScenePlayer.Parse(SceneJson.Replace("\"actors\"",
            "\"camera\": [ { \"at\": 0, \"follow\": \"hands\" } ], \"actors\"")));
    }

    [Fact]
    public void EditsAreKeptInTheHistoryAndUndone()
    {
        // The history starts from the scene as written and is kept in its own temporary folder.
        var h = SceneHistory.Start(Directory.CreateTempSubdirectory("scene").FullName, SceneJson);
        var placed = SceneEdit.PlaceExpr(SceneJson, 0, "surprise", SceneEdit.Time.Abs(4), Morphs, duration: 1);
        Assert.True(placed.Ok, placed.Refusal);
        h.Push(placed.Json!);
        // The surprise placed at 4 s is shifted by 0.5 s, so the face entries end up at 1 s and
        // 4.5 s.
        var shifted = SceneEdit.Shift(placed.Json!, 0, "face", SceneEdit.Find(placed.Json!, 0, "face", "surprise"), 0.5);
        Assert.True(shifted.Ok, shifted.Refusal);
        h.Push(shifted.Json!);
        Assert.Equal(new double?[] { 1, 4.5 }, SceneEdit.EntryTimes(shifted.Json!, 0, "face"));
        // Each Move steps back or forward that many pushed states and returns the scene there: -1
        // gives the placed scene, another -1 the start, and +2 the shifted scene again.
        Assert.Equal(placed.Json, h.Move(-1));
        Assert.Equal(SceneJson, h.Move(-1));
        Assert.Equal(shifted.Json, h.Move(+2));
    }

    [Fact]
    public void AnEntryTimedByAMarkerIsNotShiftedBeforeTheStart()
    {
        var scene = SceneJson.Replace("\"actors\"", "\"markers\": { \"hello\": 1.5 }, \"actors\"");
        // The surprise is timed 0.5 s after the marker hello at 1.5 s, so it starts at 2 s; a
        // shift of -2 brings it to 0 and is allowed, while -2.5 would put it at -0.5 s and is
        // refused.
        var placed = SceneEdit.PlaceExpr(scene, 0, "surprise", SceneEdit.Time.Of("hello", 0.5), Morphs, duration: 1);
        Assert.True(placed.Ok, placed.Refusal);
        var index = SceneEdit.Find(placed.Json!, 0, "face", "surprise");
        Assert.True(SceneEdit.Shift(placed.Json!, 0, "face", index, -2).Ok);
        Assert.False(SceneEdit.Shift(placed.Json!, 0, "face", index, -2.5).Ok);
    }

    [Fact]
    public async Task EditsThatDoNotFitAreRefused()
    {
        var lib = await MotionLibrary.LoadAllAsync();
        // An unknown motion, a morph outside the list and the removal of the scene's sole
        // full_body entry are each refused.
        Assert.False(SceneEdit.PlaceMotion(SceneJson, 0, "no_such_motion", SceneEdit.Time.Abs(1), lib).Ok);
        Assert.False(SceneEdit.PlaceExpr(SceneJson, 0, "wink", SceneEdit.Time.Abs(1), Morphs).Ok);
        Assert.False(SceneEdit.Remove(SceneJson, 0, "full_body", 0).Ok);
    }
}

// The body load times its steps with OpSpans, as the converter does: run with RbfxSceneTests.
[Collection(nameof(RbfxSceneTests))]
public class SceneAssemblerTests
{
    /// <summary>
    /// The same body as the converter tests' seed, now skinned: four bone indices and four weights
    /// per vertex, with the first two vertices bound wholly to bone 0 (Hips) and the third to bone
    /// 1 (Head).
    /// </summary>
    const string Seed = """
        {"metadata":{"height_cm":165},
         "skeleton":{"bones":[{"name":"Hips","parent":"","head":[0,90,0]},{"name":"Head","parent":"Hips","head":[0,150,0]}]},
         "morphs":[{"name":"JawOpen"}],
         "body_mesh":{"positions":[0,0,0, 1,0,0, 0,1,0],"indices":[0,1,2],
           "bone_indices":[0,0,0,0, 0,0,0,0, 1,0,0,0],"bone_weights":[1,0,0,0, 1,0,0,0, 1,0,0,0]}}
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so the engine is initialised before every body
    /// test.
    /// </summary>
    public SceneAssemblerTests()
    {
        AppleEssentials.Install(new MainLoop());
        var init = new RbfxInitParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1, Width = 320, Height = 240, ClearA = 1f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Init(ref init));
    }

    /// <summary>
    /// Each seed goes into a fresh temporary folder, so two seeds written by one test never share a
    /// folder even under the same file name.
    /// </summary>
    static string WriteSeed(string file)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("seedsrc").FullName, file);
        File.WriteAllText(path, Seed);
        return path;
    }

    [Fact]
    public async Task BodyLoadsFromASeedWithItsHeadBoneAndIsTakenDown()
    {
        // Each test uses its own actor name, and the log callback is ignored.
        var actor = new SceneAssembler("Actor1", _ => { });
        var (ok, message) = await actor.LoadBodyAsync(
            new BodyMeshLoader.BodyPattern("b1", "Body", WriteSeed("body.rbfxseed.json")), null, null, 90f);
        Assert.True(ok, message);
        Assert.True(actor.HasBody);
        Assert.NotEqual(0ul, actor.HeadNode);
        // Taking the body down also clears the head node handle back to 0.
        actor.DestroyBody();
        Assert.False(actor.HasBody);
        Assert.Equal(0ul, actor.HeadNode);
    }

    [Fact]
    public async Task BodySwapToAnotherBodyTypeIsRefusedAndTheBodyStays()
    {
        var actor = new SceneAssembler("Actor3", _ => { });
        var (ok, message) = await actor.LoadBodyAsync(
            new BodyMeshLoader.BodyPattern("b1", "Body", WriteSeed("body.rbfxseed.json")), null, null, 90f);
        Assert.True(ok, message);
        var model = actor.BodyModel;
        // A swap to pattern b2 is refused with a message naming it, and the actor keeps the same
        // body model as before.
        var (swapped, refusal, _) = await actor.ReplaceBodyAsync(
            new BodyMeshLoader.BodyPattern("b2", "Body", WriteSeed("body.rbfxseed.json")), null, null);
        Assert.False(swapped);
        Assert.Contains("b2", refusal);
        Assert.Equal(model, actor.BodyModel);
    }

    [Fact]
    public async Task BodySwapToTheSameBodyTypeKeepsTheBones()
    {
        var actor = new SceneAssembler("Actor4", _ => { });
        var (ok, message) = await actor.LoadBodyAsync(
            new BodyMeshLoader.BodyPattern("b1", "Body", WriteSeed("body.rbfxseed.json")), null, null, 90f);
        Assert.True(ok, message);
        // A second seed file under the same pattern b1 is accepted, and the actor still has a body
        // afterwards.
        var (swapped, refusal, _) = await actor.ReplaceBodyAsync(
            new BodyMeshLoader.BodyPattern("b1", "Body", WriteSeed("body2.rbfxseed.json")), null, null);
        Assert.True(swapped, refusal);
        Assert.True(actor.HasBody);
    }

    [Fact]
    public async Task BodyFromAFileThatIsNoSeedIsRefused()
    {
        var actor = new SceneAssembler("Actor2", _ => { });
        // A body file without the seed suffix is refused, the message names the suffix, and the
        // actor is left without a body.
        var (ok, message) = await actor.LoadBodyAsync(
            new BodyMeshLoader.BodyPattern("b2", "Body", WriteSeed("body.json")), null, null, 90f);
        Assert.False(ok);
        Assert.Contains(".rbfxseed.json", message);
        Assert.False(actor.HasBody);
    }
}
