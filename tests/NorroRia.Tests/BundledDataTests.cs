// Tests of the jobs that stopped for want of bundled data, each from the start on the host and
// engine stand-ins (or in-process through the class the page calls): a scene whose actor walks past
// a desk it adds, planned with the bundled walk and turn clips; a talk script whose gesture goes to
// the hand on the listener's side; the second (male) sample installed; the floor-plan check with the
// wooden door and window.
using System.Text.Json.Nodes;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

public class BundledDataTests
{
    private static AppRun Run(string mode, params (string, string)[] env) =>
        new([("EVSALIA_AUTORUN", "demo-" + mode), ("ATOI_AUTORUN", "demo-" + mode), .. env]);

    [Fact]
    public void AnActorWalkingPastTheDeskTheSceneAddsIsPlannedWithTheBundledWalkAndTurn()
    {
        var data = Directory.CreateTempSubdirectory("data").FullName;
        var scene = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scenes", "demo_narrated.scene.json")))!.AsObject();
        scene.Remove("audio");
        scene["length_s"] = 6;
        scene["set_overrides"] = JsonNode.Parse("""{"props":{"desk":{"item":"desk","at_m":[1.0,0.12]},"mug":{"item":"mug","on":"desk/top","offset_m":[0.2,0]}}}""");
        scene["actors"]![0]!["place"] = JsonNode.Parse("""{"at_m":[-1,0],"yaw_deg":0}""");
        scene["actors"]![0]!["moves"] = JsonNode.Parse("""[{"at":0.5,"to":[1,-0.6]}]""");
        // The sample's own tracks and looks run past these six seconds.
        scene["actors"]![0]!["tracks"] = new JsonObject();
        scene["actors"]![0]!.AsObject().Remove("gaze");
        scene.Remove("camera");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "walk_desk")).FullName, "scene.json"), scene.ToJsonString());
        using var run = Run("path", ("XDG_DATA_HOME", data), ("ATOI_SCENE", "walk_desk"));
        run.WaitFor("[Path] ===== 手の通り道の検査 終了", 90);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Demo] 物 mug（mug 版1・M）") && l.Contains("desk/top の上"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Blocking] 段取りを解いた"));
        Assert.Contains(run.Lines, l => l.Contains("full_body  層0 tmp_walk_loop"));
        Assert.Contains(run.Lines, l => l.Contains("full_body  層0 turn_step_"));
        Assert.Contains("[Pick] 同梱のサムネイル 15 枚", run.Lines);
    }

    [Fact]
    public void ATalkScriptGesturingToAListenerOnTheLeftOpensWithTheMirroredGesture()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("script").FullName, "talk.json");
        File.WriteAllText(path, """
            {"schema":"atoi-script-4","title":"Hello","cast":[{"actor":"a1","name":"Mia"}],
             "lines":[{"actor":"a1","text":"本を読みます。","gesture":"gesture_open","gaze":"a2"},
                      {"actor":"a2","text":"そうですか。","gesture":"gesture_open","gaze":"a1"},
                      {"actor":"a1","text":"髪も切りました。","gesture":"touch_hair","gaze":"a2"}]}
            """);
        using var run = Run("talk-import", ("ATOI_SCRIPT_FILE", path));
        run.WaitFor("[TalkImport] ===== 終了", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[TalkImport] 開けた True"));
        Assert.Contains(run.Lines, l => l.Contains("left_arm   層4 gesture_open") && l.EndsWith("反転"));
        Assert.Contains(run.Lines, l => l.Contains("right_arm  層4 touch_hair"));
    }

    [Fact]
    public async Task TheSecondSampleInstallsTheMaleSampleFaces()
    {
        Microsoft.Maui.AppleEssentials.Install(new Microsoft.Maui.MainLoop());
        await StarterAssets.EnsureInstalledAsync(_ => { });
        await StarterAssets.EnsureSamplesInstalledAsync(_ => { });
        Assert.True(StarterAssets.SamplesDone);
        Assert.Subset(FaceDataStore.List().Select(f => f.FaceId).ToHashSet(), StarterAssets.SampleMaleFaces.ToHashSet());
    }

    [Fact]
    public void TheFloorPlanCheckMountsTheWoodenDoorAndWindowOnTheWalls()
    {
        using var run = Run("floorplan");
        run.WaitFor("[PlanCheck] ===== 終わり", 120);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[PlanCheck] OK F12 壁に付いた物 2 個"));
        Assert.Contains(run.Lines, l => l.StartsWith("[PlanCheck] OK F12 窓の高さ"));
        Assert.Contains(run.Lines, l => l.StartsWith("[PlanCheck] OK F16 壁の無いセット"));
        Assert.DoesNotContain(run.Lines, l => l.StartsWith("[PlanCheck] NG 例外"));
    }
}
