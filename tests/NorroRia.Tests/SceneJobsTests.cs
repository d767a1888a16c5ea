// Tests of the scene jobs the pages run: a scene stepped frame by frame (motion, expression, lip
// sync from a recording's loudness, captions, gaze and the walk across the floor); the bundled set
// and prop catalogues and the blocking planned on that set for two actors with its door swinging;
// speech results tied to a scene and a recording's lines aligned to its pauses; a short video
// export through the engine's capture and the encoder.
using System.Text.Json.Nodes;
using Microsoft.Maui;
using NorroRia.Media;
using NorroRia.Motion;
using RbfxMauiHost.Native;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Sharing the RbfxSceneTests collection keeps these tests from running in parallel with those,
/// which disable parallelization for the collection.
/// </summary>
[Collection(nameof(RbfxSceneTests))]
public class SceneJobsTests
{
    public SceneJobsTests() => AppleEssentials.Install(new MainLoop());

    /// <summary>
    /// Worked timeline: the recording starts at 1 s and its line spans 0 to 1.5 s of it, so 1 to
    /// 2.5 s of the scene; the walk to (1, 0) runs from 2 s to 4 s; the gaze moves from the camera
    /// to a point at 3 s; the smile runs from 4 s to 5 s.
    /// </summary>
    const string Talk = """
        { "schema": "atoi-scene-1", "length_s": 6,
          "audio": [ { "id": "talk", "file": "talk.wav", "at": 1,
            "lipsync": { "expr": "JawOpen", "max_weight": 0.8 },
            "script": [ { "id": "s1", "at": 0, "end": 1.5, "text": "Hello there." } ] } ],
          "actors": [ { "id": "a1", "place": { "at_m": [0, 0] },
            "moves": [ { "at": 2, "to_m": [1, 0], "duration_s": 2 } ],
            "gaze": [ { "at": 0, "target": "camera" }, { "at": 3, "target": { "point_m": [1, 1.5, 2] } } ],
            "tracks": {
              "full_body": [ { "motion": "idle", "at": 0, "repeat": "until_next" } ],
              "face": [ { "expr": "smile", "at": 4, "weight": 0.8, "duration_s": 1 } ] } } ] }
        """;

    /// <summary>Two seconds of a recording: a tone for the first 1.5 s, then silence.</summary>
    static AudioEnvelope Speech() => AudioEnvelope.FromSamples(
        Enumerable.Range(0, 32000).Select(i => i < 24000 ? 0.5f * MathF.Sin(i * 0.2f) : 0f).ToArray(), 16000);

    [Fact]
    public async Task SceneStepsThroughMotionLipsCaptionsGazeAndPlace()
    {
        // No group priorities are given, only smile and JawOpen are known morphs, and the envelope
        // is keyed by the audio id so the lip sync of talk finds its loudness.
        var p = ScenePlayer.Resolve(ScenePlayer.Parse(Talk), await MotionLibrary.LoadAllAsync(),
            new Dictionary<string, int>(), ["smile", "JawOpen"],
            envelopes: new Dictionary<string, AudioEnvelope> { ["talk"] = Speech() });
        Assert.Empty(p.Problems);
        Assert.Contains(p.Evaluate(0.5).Layers, l => l.Motion == "idle");
        // At 1.5 s the tone is 0.5 s into the recording, so the jaw opens; the 2 s recording ends
        // at 3 s, so by 4.5 s the jaw is near shut while the smile is on.
        Assert.True(p.Evaluate(1.5).Morphs.GetValueOrDefault("JawOpen") > 0.1);
        Assert.True(p.Evaluate(4.5).Morphs.GetValueOrDefault("JawOpen") < 0.05);
        Assert.True(p.Evaluate(4.5).Morphs.GetValueOrDefault("smile") > 0);
        // Captions are timed from the recording's start: 1.8 s falls inside the line's 1 to 2.5 s
        // span in the scene, and 3 s lies after it.
        Assert.Equal("Hello there.", Assert.Single(p.CaptionsAt(1.8)).cue.Text);
        Assert.Empty(p.CaptionsAt(3));
        Assert.Equal(ScenePlayer.GazeCamera, p.GazeAt(1)!.To.Kind);
        // At 5 s the last gaze entry in effect is the one from 3 s, a point whose Y is 1.5.
        Assert.Equal((ScenePlayer.GazePoint, 1.5), (p.GazeAt(5)!.To.Kind, p.GazeAt(5)!.To.Y));
        // At 1 s the move has not begun, so the actor stands at its placed origin; at 4.5 s the 2
        // s move started at 2 s is over and X has reached 1.
        Assert.Equal(new ScenePlayer.Place(0, 0, 0), p.PlaceAt(1));
        Assert.Equal(1f, p.PlaceAt(4.5)!.Value.XM, 3);
    }

    [Fact]
    public async Task ALineWithoutItsRecordingMovesNoMouthAndABadGazeIsAProblem()
    {
        // Swapping the camera target for sky gives a gaze target the player does not know; with no
        // envelopes passed, the line drives no mouth: no lip tracks, a note naming the audio and a
        // JawOpen of 0.
        var bad = Talk.Replace("\"target\": \"camera\"", "\"target\": \"sky\"");
        var p = ScenePlayer.Resolve(ScenePlayer.Parse(bad), await MotionLibrary.LoadAllAsync(),
            new Dictionary<string, int>(), ["smile", "JawOpen"]);
        Assert.Empty(p.Lips);
        Assert.Contains(p.Notes, n => n.Contains("talk"));
        Assert.Contains(p.Problems, n => n.Contains("sky"));
        Assert.Equal(0, p.Evaluate(1.5).Morphs.GetValueOrDefault("JawOpen"));
    }

    [Fact]
    public async Task BundledSetResolvesWithItsPropsAndAMissingSetIsNamed()
    {
        var sets = await StageSetCatalog.LoadAsync();
        var props = await PropCatalog.LoadAsync();
        // The bundled room_plain set places two chairs, a desk and a door, and its door item
        // carries door data; the keys are sorted before comparing, so only which placements exist
        // matters.
        Assert.Contains("room_plain", sets.Ids);
        Assert.NotNull(props.Find("door_plain")?.Door);
        var (set, _) = sets.Resolve(new StageSet.Ref("room_plain"));
        var (items, problems) = props.Resolve(set!);
        Assert.Empty(problems);
        Assert.Equal(["chair", "chair1", "desk", "door"], items.Select(i => i.Placement.Key).Order());
        // An unknown set id resolves to no set and a warning naming the id, not an exception.
        var (none, warnings) = sets.Resolve(new StageSet.Ref("no_such_set"));
        Assert.Null(none);
        Assert.Contains(warnings, w => w.Contains("no_such_set"));
    }

    /// <summary>The set's door for the planner, as the scene page builds it from the mount.</summary>
    static async Task<Blocking.DoorInfo> DoorAsync()
    {
        var (set, _) = (await StageSetCatalog.LoadAsync()).Resolve(new StageSet.Ref("room_plain"));
        var door = (await PropCatalog.LoadAsync()).Resolve(set!).Items.Single(i => i.Placement.Key == "door");
        // The mount must yield a pivot for the door to swing; why carries the reason when it does
        // not, and the hall floor may be absent, which leaves both of its parts null.
        var m = Rbfx.StageSetBuilder.ResolveMount(set!, door, out var why)!;
        Assert.True(m.Pivot.HasValue, why);
        var hall = WallMount.HallFloor(m, door.Item);
        // The sound map plays door_open.wav with no offset when the door opens, which the plan
        // below places at the open event's 2 s under the id door_door_open.
        return new Blocking.DoorInfo("door", door.Item.Door!.OpenDeg, door.Item.Door.OpenS, door.Item.Door.CloseS,
            m.Pivot, m.FreeEdge, m.Inward, door.Item.Id, m.Inward, m.Center, hall?.Item1, hall?.Item2,
            new Dictionary<string, (string File, double At)> { ["open"] = ("door_open.wav", 0) });
    }

    [Fact]
    public async Task BlockingForTwoActorsSwingsTheSetsDoorAndPlansTheFirstActorOnly()
    {
        // The floor bounds run from (-2.6, -2.1) to (2.6, 2.1), and the set's door is passed in so
        // the plan can swing it.
        var input = new Blocking.Input([], new(-2.6f, -2.1f), new(2.6f, 2.1f), 165, 95,
            new Blocking.WalkCycle("walk_normal", 1.0, 1.2, [0, 0.5, 1]), new Dictionary<string, double>(), 10,
            Doors: [await DoorAsync()]);
        // The door opens at 2 s and closes at 5 s, giving two swings; only a1 is planned, so a2 is
        // named in the notes and its moves come out exactly as written, and a1 is not settled
        // before the last swing ends.
        var r = Blocking.Plan("""
            {"actors":[{"id":"a1","place":{"at_m":[0,0]},"moves":[{"to":[1,0]}]},
                       {"id":"a2","place":{"at_m":[-1,0]},"moves":[{"to":[-1,1]}]}],
             "props":{"door":{"events":[{"at":2,"open":true},{"at":5,"close":true}]}}}
            """, input);
        Assert.Contains(r.Notes, n => n.Contains("a2"));
        Assert.Equal(2, r.Timeline.Swings.Count);
        Assert.True(r.Markers["a1/settled"] >= r.Timeline.Swings.Max(s => s.End));
        var scene = JsonNode.Parse(r.Json)!;
        Assert.Equal(2.0, scene["audio"]!.AsArray().Single(a => a!["id"]!.GetValue<string>() == "door_door_open")!["at"]!.GetValue<double>());
        Assert.Equal("""[{"to":[-1,1]}]""", scene["actors"]![1]!["moves"]!.ToJsonString());

        // A move through a door the input does not have is noted by its name instead of failing
        // the plan.
        var unknown = Blocking.Plan("""{"actors":[{"id":"a1","moves":[{"door":"back"}]}]}""", input);
        Assert.Contains(unknown.Notes, n => n.Contains("back"));
    }

    /// <summary>
    /// The line has no time of its own; its time, the wav and the visemes are to come from the
    /// speech results.
    /// </summary>
    const string SpeechScene = """
        {"audio":[{"id":"talk","speech":true,"script":[{"id":"s1","actor":"a1","text":"こんにちは。"}]}],
         "actors":[{"id":"a1","voice":{"engine":"voicevox","speaker":"四国めたん","style":"ノーマル"}}]}
        """;

    [Fact]
    public void SpeechResultsFillTheSceneAndALackingOneIsNamed()
    {
        var dir = Directory.CreateTempSubdirectory("speech").FullName;
        // Before any results exist the scene cannot be filled: no JSON comes back, and the missing
        // audio is listed by its id.
        var lacking = SpeechResolver.Fill(SpeechScene, dir);
        Assert.Null(lacking.Json);
        Assert.Equal("talk", Assert.Single(lacking.Lacking).AudioId);

        // The results are an empty wav, an empty visemes file and a speech record whose line s1
        // runs from 0.1 s to 1.2 s.
        var folder = Directory.CreateDirectory(Path.Combine(dir, SpeechResolver.Folder)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "talk.wav"), []);
        File.WriteAllText(Path.Combine(folder, "talk.visemes.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "talk.speech.json"), """
            {"schema":"atoi-speech-1","audio":"talk","wav":"talk.wav","visemes":"talk.visemes.json","duration_s":1.4,
             "voices":{"a1":{"engine":"voicevox","speaker":"四国めたん","style":"ノーマル"}},
             "lines":[{"id":"s1","text":"こんにちは。","at":0.1,"end":1.2}]}
            """);
        var r = SpeechResolver.Fill(SpeechScene, dir);
        Assert.Empty(r.Problems);
        // The filled scene points at the results by paths under speech/ and takes the line's start
        // of 0.1 s from the record.
        var talk = JsonNode.Parse(r.Json!)!["audio"]![0]!;
        Assert.Equal("speech/talk.wav", talk["file"]!.GetValue<string>());
        Assert.Equal("speech/talk.visemes.json", talk["lipsync"]!["file"]!.GetValue<string>());
        Assert.Equal(0.1, talk["script"]![0]!["at"]!.GetValue<double>());

        // A line that already carries its own at is reported as a problem naming at.
        var written = SpeechResolver.Fill(SpeechScene.Replace("\"id\":\"s1\",", "\"id\":\"s1\",\"at\":1,"), dir);
        Assert.Contains(written.Problems, p => p.Contains("at"));
    }

    [Fact]
    public void LinesAreAlignedToTheRecordingsPauses()
    {
        // 10 ms frames: speech for 2 s, a 0.5 s pause, speech for 1 s, then silence.
        var db = Enumerable.Range(0, 400).Select(i => i < 200 || (i >= 250 && i < 350) ? -20f : -70f).ToList();
        // With frames 0.01 s apart the second run of speech begins at 2.5 s and ends at 3.5 s, so
        // the second line must start near 2.5 s and the end must fall near 3.5 s, each within the
        // ranges given.
        var r = ScriptAligner.Align(db, 0.01, ["はじめの長い文を読みます。", "次の文。"]);
        Assert.Equal(2, r.Starts.Length);
        Assert.InRange(r.Starts[0], 0, 0.1);
        Assert.InRange(r.Starts[1], 2.3, 2.6);
        Assert.InRange(r.End, 3.4, 3.6);
    }

    /// <summary>
    /// A frame source that only records each time it is asked to apply and ticks the engine
    /// directly, with a closed mouth and no suspension.
    /// </summary>
    sealed class StillFrames : IExportFrameSource
    {
        public readonly List<double> Applied = new();
        public void Apply(double t) => Applied.Add(t);
        public RbfxApiResult Tick(double dt) => RbfxBridge.Tick(dt);
        public double MouthWeight => 0;
        public bool Suspended => false;
        public int SuspendCount => 0;
    }

    [Fact]
    public async Task VideoExportRendersEachFrameThroughTheEncoderAndRefusesAnEmptySpan()
    {
        var init = new RbfxInitParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1, Width = 320, Height = 240, ClearA = 1f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Init(ref init));
        // At 10 fps the span 0 to 0.5 s gives five frames, at 0, 0.1, 0.2, 0.3 and 0.4 s; the end
        // itself is not rendered.
        var o = new VideoExportOptions
        {
            FromSeconds = 0, ToSeconds = 0.5, Width = 64, Height = 36, Fps = 10, Watermark = false, WithAudio = false,
            OutputPath = Path.Combine(Directory.CreateTempSubdirectory("export").FullName, "scene.mp4"),
        };
        var source = new StillFrames();
        using var encoder = new AppleVideoEncoder();
        var done = await VideoExporter.ExportAsync(o, source, encoder, null, null, CancellationToken.None, _ => { });
        Assert.True(done.Ok, done.Message);
        Assert.Equal(5, done.Stats!.Frames);
        // Times are rounded to three places because they are doubles and need not land exactly on
        // tenths.
        Assert.Equal([0, 0.1, 0.2, 0.3, 0.4], source.Applied.Select(t => Math.Round(t, 3)));
        Assert.True(new FileInfo(o.OutputPath).Length > 0);

        // With From and To both 0 the span is empty, and the export reports Failed instead of
        // throwing.
        o.ToSeconds = 0;
        var empty = await VideoExporter.ExportAsync(o, source, encoder, null, null, CancellationToken.None, _ => { });
        Assert.Equal(VideoExporter.OutcomeKind.Failed, empty.Kind);
    }

    [Fact]
    public void VideoSlidesOutsideTheExportedSpanAreDropped()
    {
        // At 10 fps, with the span ending at frame 40, a's 0.5 s and 1 s give frames 5 to 15, b's
        // 3 s and 2 s give 30 to 50, cut to 40, and c at 20 s lies past the span and is dropped;
        // the feeds come out by slide order though given as 2, 1, 3.
        var feeds = ExportVideoFeed.Plan([new ExportVideoSegment(2, "b.mp4", "b", 3, 2, false, 1),
            new ExportVideoSegment(1, "a.mp4", "a", 0.5, 1, false, 1), new ExportVideoSegment(3, "c.mp4", "c", 20, 1, false, 1)],
            64, 36, 10, 0, 40, false);
        Assert.Equal([1, 2], feeds.Select(f => f.Segment.SlideIndex));
        Assert.Equal((5, 15), (feeds[0].First, feeds[0].Last));
        Assert.Equal((30, 40), (feeds[1].First, feeds[1].Last));
        foreach (var f in feeds) f.Dispose();
    }
}
