// Tests of the blocking planner (a walk across an empty floor; only the first actor is planned) and
// of the body fit from video landmarks made by posing the shipped rig, kept as an .ani clip; a talk
// script and a presentation script made scenes, with the validator's messages, and a presentation
// script that looks at the screen opened through blocking; the edit history; a floor move along a
// travel curve; the live calibration's camera scale and the arm fit to a template.
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Motion.VideoFit;
using Xunit;

namespace NorroRia.Tests;

public class MotionTests
{
    static Blocking.Input Floor() => new([], new Vector2(-3, -3), new Vector2(3, 3), 165, 95,
        new Blocking.WalkCycle("walk_normal", 1.0, 1.2, [0, 0.5, 1]), new Dictionary<string, double>(), 30);

    [Fact]
    public void PlannerWalksTheActorToTheWrittenSpot()
    {
        var r = Blocking.Plan("""{"actors":[{"id":"a1","place":{"at_m":[0,0]},"moves":[{"to":[1.5,0]}]}]}""", Floor());
        var (p, _) = r.Timeline.At(r.Timeline.MovesEnd);
        Assert.True(Vector2.Distance(p, new Vector2(1.5f, 0)) < 0.05f, $"ended at {p}");
        Assert.True(r.Markers["a1/move1/end"] > r.Markers["a1/move1/start"]);
        Assert.Contains("walk_normal", r.Json);
    }

    [Fact]
    public void OnlyTheFirstActorIsPlanned()
    {
        var r = Blocking.Plan("""{"actors":[{"id":"a1","moves":[]},{"id":"a2","moves":[{"to":[1,0]}]}]}""", Floor());
        Assert.Contains(r.Notes, n => n.Contains("a2") && n.Contains("1 人目だけ"));
    }

    static string Raw(string p) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, p));

    /// <summary>The shipped video-fit assets, as the pages load them.</summary>
    internal static VideoFitPipeline.Assets Assets() => VideoFitPipeline.Assets.FromJson(Raw("videofit/rig_h165_muscular.json"),
        Raw("videofit/vocab_h165_muscular.json"), Raw("videofit/hand_model_R_h165_muscular.json"), Raw("videofit/hand_model_L_h165_muscular.json"),
        Raw("videofit/body_mesh_h165_muscular.json"), Raw("bodies/rigdef-1.json"));

    /// <summary>Landmarks of the shipped rig at rest, its left arm swung forward by armDeg about the shoulder.</summary>
    internal static VfVideo Landmarks(VfRig rig, double armDeg, int frames)
    {
        var pts = new Vector3[33];
        foreach (var (kp, bone, local) in rig.Points)
        {
            var m = rig.Bones[bone].MatrixLocal;
            double X(int r) => m[r * 4] * local[0] + m[r * 4 + 1] * local[1] + m[r * 4 + 2] * local[2] + m[r * 4 + 3];
            pts[kp] = new Vector3((float)X(0), (float)X(1), (float)X(2));
        }
        var shoulder = pts[11];
        var swing = Quaternion.CreateFromAxisAngle(Vector3.UnitX, (float)(-armDeg * Math.PI / 180));
        foreach (int kp in new[] { 13, 15, 17, 19, 21 }) pts[kp] = shoulder + Vector3.Transform(pts[kp] - shoulder, swing);
        var hip = (pts[23] + pts[24]) / 2;
        var v = new VfVideo { Fps = 30, Width = 512, Height = 512 };
        for (int f = 0; f < frames; f++)
            v.Frames.Add(new VfVideo.Frame
            {
                T = f / 30.0,
                Image = pts.Select(p => new double[] { 0.5 + p.X * 0.4, 0.5 - (p.Z - 1.0) * 0.4, 0 }).ToArray(),
                Vis = Enumerable.Repeat(1.0, 33).ToArray(),
                World = pts.Select(p => new double[] { p.X - hip.X, -(p.Z - hip.Z), p.Y - hip.Y }).ToArray(),
            });
        return v;
    }

    [Fact]
    public void BodyFitRecoversAnArmSwungForwardFromLandmarks()
    {
        var assets = Assets();
        var r = VideoFitPipeline.Run(Landmarks(assets.Rig, 60, 6), assets, "fit");
        double Deg(AniFile a, string bone) => 2 * Math.Acos(Math.Min(1, Math.Abs(a.Tracks.Single(t => t.Name == bone).Keys[^1].Rotation.W))) * 180 / Math.PI;
        // The clip names the sides as the mirror sees them: the rig's left arm is Upper_arm_R.
        Assert.InRange(Deg(r.Ani, "Upper_arm_R"), 50, 70);
        Assert.InRange(Deg(r.Ani, "Upper_arm_L"), 0, 10);
        var again = VideoFitPipeline.Run(Landmarks(assets.Rig, 60, 6), assets, "fit");
        Assert.Equal(r.Ani.Tracks.SelectMany(t => t.Keys), again.Ani.Tracks.SelectMany(t => t.Keys));
        // The fitted clip is kept as an .ani file and reads back the same (positions only on tracks whose mask has them).
        var path = Path.Combine(Directory.CreateTempSubdirectory("ani").FullName, "fit.ani");
        r.Ani.Write(path);
        using var file = File.OpenRead(path);
        var back = AniFile.Read(file);
        Assert.Equal(r.Ani.Tracks.Select(t => (t.Name, t.Mask)), back.Tracks.Select(t => (t.Name, t.Mask)));
        Assert.Equal(r.Ani.Tracks.SelectMany(t => t.Keys.Select(k => k.Rotation)), back.Tracks.SelectMany(t => t.Keys.Select(k => k.Rotation)));
    }

    [Fact]
    public void AnImportedClipWhoseToesPointSidewaysIsTurnedToFaceForward()
    {
        // The source rig's toes point along +X at rest; the turn must bring that to our front, −Z.
        var rest = new Dictionary<string, (Quaternion Rotation, Vector3 Position)>
        {
            ["LeftFoot"] = (Quaternion.Identity, new Vector3(0, 10, -10)),
            ["LeftToeBase"] = (Quaternion.Identity, new Vector3(15, 2, -10)),
            ["RightFoot"] = (Quaternion.Identity, new Vector3(0, 10, 10)),
        };
        var (turn, _, _, _) = MotionImporter.MeasureFacing(rest, "LeftFoot", "LeftToeBase", "LeftFoot", "RightFoot");
        var front = Vector3.Transform(Vector3.UnitX, turn);
        Assert.True(Vector3.Distance(front, -Vector3.UnitZ) < 1e-4f, front.ToString());
    }

    [Fact]
    public async Task TalkScriptBecomesASceneOnTheBundledSetAndOlderScriptsAreRefused()
    {
        Microsoft.Maui.AppleEssentials.Install(new Microsoft.Maui.MainLoop());
        var baseScene = JsonNode.Parse(await TalkScript.ReadBundledBaseAsync())!.AsObject();
        var (info, error) = await PresScript.LoadSetInfoAsync(baseScene);
        Assert.Null(error);
        var r = TalkScript.Convert(JsonNode.Parse("""
            {"schema":"atoi-script-4","title":"Hello","cast":[{"actor":"a1","name":"Mia"}],
             "lines":[{"actor":"a1","text":"こんにちは。"},{"actor":"a2","text":"元気？","gaze":"a1"}]}
            """)!.AsObject(), baseScene, info!);
        Assert.Empty(r.Problems);
        Assert.Equal((2, 2), (r.Lines, r.Actors));
        Assert.Equal(2, r.Scene!["actors"]!.AsArray().Count);

        var old = TalkScript.Convert(JsonNode.Parse("""{"schema":"atoi-script-2","lines":[]}""")!.AsObject(), baseScene, info!);
        Assert.Null(old.Scene);
        Assert.Contains("atoi-script-2", old.Problems[0]);
    }

    [Fact]
    public async Task PresentationScriptBecomesASceneAndTheValidatorNamesEveryProblem()
    {
        Microsoft.Maui.AppleEssentials.Install(new Microsoft.Maui.MainLoop());
        var baseScene = JsonNode.Parse(await PresScript.ReadBundledBaseAsync())!.AsObject();
        var (info, _) = await PresScript.LoadSetInfoAsync(baseScene);
        var ok = PresScript.Convert(JsonNode.Parse("""
            {"schema":"atoi-script-3","title":"Plan","slides":[{"title":"One"},{"title":"Two"}],
             "lines":[{"text":"はじめます。","slide":1},{"text":"次です。","slide":2}]}
            """)!.AsObject(), baseScene, info!);
        Assert.Empty(ok.Problems);
        Assert.NotNull(ok.Scene);

        var bad = PresScript.Convert(JsonNode.Parse("""
            {"schema":"atoi-script-3","start":"x","slides":[{"title":"One"}],"lines":[{"text":" ","mood":1}]}
            """)!.AsObject(), baseScene, info!, pdfPages: 3);
        Assert.Null(bad.Scene);
        Assert.Contains(bad.Problems, p => p.Contains("start"));
        Assert.Contains(bad.Problems, p => p.Contains("PDF"));
        Assert.Contains(bad.Problems, p => p.Contains("mood"));
    }

    [Fact]
    public async Task APresentationScriptThatLooksAtTheScreenAndPointsIsOpenedThroughBlocking()
    {
        Microsoft.Maui.AppleEssentials.Install(new Microsoft.Maui.MainLoop());
        var baseScene = JsonNode.Parse(await PresScript.ReadBundledBaseAsync())!.AsObject();
        var (info, _) = await PresScript.LoadSetInfoAsync(baseScene);
        var r = PresScript.Convert(JsonNode.Parse("""
            {"schema":"atoi-script-3","title":"Plan","slides":[{"title":"One"},{"title":"Two"}],
             "lines":[{"text":"はじめます。今日はこの図を見ながら、順に話していきます。","slide":1,"gaze":"screen"},
                      {"text":"次です。こちらの図の右側をご覧ください、ここが大切です。","slide":2,"point":true}]}
            """)!.AsObject(), baseScene, info!);
        Assert.Empty(r.Problems);
        var scene = r.Scene!.ToJsonString();
        // Gaze targets that only the blocking planner turns into points on the set.
        Assert.Contains("\"self_m\"", scene);
        Assert.DoesNotContain("\"moves\"", scene);
        Assert.True(NorroRia.Pages.DemoPage.WantsBlocking(scene));
    }

    [Fact]
    public void SceneHistoryUndoesRedoesAndASaveDropsTheRedos()
    {
        var h = SceneHistory.Start(Directory.CreateTempSubdirectory("scene").FullName, "v0");
        h.Push("v1");
        h.Push("v2");
        Assert.Equal("v1", h.Move(-1));
        Assert.Equal("v2", h.Move(+1));
        Assert.Null(h.Move(+1));
        h.Move(-2);
        h.Push("w1");
        Assert.False(h.CanRedo);
        Assert.Equal(("v0", "w1"), (h.Move(-1), h.Move(+1)));
        for (int i = 0; i < SceneHistory.Keep; i++) h.Push($"x{i}");
        Assert.Equal(SceneHistory.Keep, h.Last - h.First + 1);
        Assert.False(File.Exists(Path.Combine(h.Folder, "g000000.json")));
    }

    [Fact]
    public void AMoveWithATravelCurveOnBothAxesFollowsThatCurve()
    {
        var seg = new ScenePlayer.PlaceSeg(0, 2, 0, 0, 2, 4, 0, _ => 0.25);
        Assert.Equal((0.5f, 1f), seg.At(1));
    }

    [Fact]
    public void LiveCalibrationFitsTheCameraScale()
    {
        var assets = Assets();
        // The landmarks put 0.4 of the 512-pixel frame to a rig unit: 204.8 px.
        var solver = new NorroRia.Motion.Live.LiveSolver(assets, 512, 512, 30);
        foreach (var f in Landmarks(assets.Rig, 0, 90).Frames)
            solver.Step(new NorroRia.Motion.Live.LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World });
        Assert.InRange(solver.Scale, 204.8 * 0.99, 204.8 * 1.01);
    }

    [Fact]
    public void LiveArmFitToATemplateRuns()
    {
        // The arms fitted to the rest pose's own bones, as the cross template is fitted.
        var assets = Assets();
        var fit = BodyFit.ForLive(assets.FaceDepthRig, 512, 512, 30, new BodyFit.Options(), 0);
        var rest = new ApplyFit(assets.FaceDepthRig, assets.Vocab).LivePosed(new Dictionary<string, double[]>(), assets.Rigdef, null);
        var (x, rms) = fit.LiveFitArms(rest, rest);
        Assert.Equal(fit.VarCount, x.Length);
        Assert.True(rms < 0.01, rms.ToString());
    }
}
