// The Create screen's editing jobs as the program runs them: a song scene's tempo halved in the
// edit panel (its lyrics retimed, undone, redone and kept on reopening) and the tempo rules under
// it through SongTempo, the class the panel calls; the set builder, the face visit, the timeline's
// block edits, a motion and an expression placed on a line from the palette, the set tab's cards
// behind the free-tier lock and leaving the page before its 3D view is ready in DemoEditHostTests below.
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using NorroRia.Audio;
using NorroRia.Billing;
using NorroRia.Pages;
using UIKit;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Runs the tempo edit in a child program started by AppRun with autorun switches, and calls
/// SongTempo directly for its rules; unlike DemoEditHostTests, this class carries no collection
/// attribute.
/// </summary>
public class DemoEditTests
{
    /// <summary>Puts the bundled scene male_sleeve1 (scene, recording, lyrics) in a data folder as the page keeps its scenes.</summary>
    static string DataWithSongScene()
    {
        // Each call makes a fresh temporary folder, so the scene the edit writes lands apart from
        // any other run's data.
        var data = Directory.CreateTempSubdirectory("song").FullName;
        // The NorroRia/scenes/<id> layout under the folder given as XDG_DATA_HOME is where the run
        // looks for scenes.
        var dir = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "male_sleeve1")).FullName;
        foreach (var name in new[] { "scene.json", "song.wav", "song.lyrics.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "scenes", "male_sleeve1." + name), Path.Combine(dir, name));
        return data;
    }

    [Fact]
    public void HalvingASongsTempoRetimesItsLyricsAndUndoRedoAndReopeningKeepIt()
    {
        var data = DataWithSongScene();
        // Both autorun variables carry the same mode, and the run reads and writes scenes only
        // under the temporary folder.
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-edit-tempo"), ("ATOI_AUTORUN", "demo-edit-tempo"), ("XDG_DATA_HOME", data));
        // Blocks until the closing marker appears; Quit comes next so Lines holds the whole log
        // when it is checked.
        run.WaitFor("[EditTempo] ===== テンポの編集の確認 終了", 60);
        run.Quit();
        var lines = run.Lines;
        // Halving 120 to 60 BPM turns 2 bars into 1, because each bar now lasts twice as long;
        // undo brings back 120 and 2 bars, and reopening shows 60 again, so the saved edit is what
        // was reloaded.
        Assert.Contains("[EditTempo] 押した後：60 BPM・1 拍目 0 秒・1 小節・4 拍", lines);
        Assert.Contains("[EditTempo] 取り消した後：120 BPM・1 拍目 0 秒・2 小節・4 拍", lines);
        Assert.Contains("[EditTempo] 開き直した後：60 BPM・1 拍目 0 秒・1 小節・4 拍", lines);
        // The summary line must report 0 failures.
        Assert.Contains(lines, l => l.StartsWith("[EditTempo] NG 0・"));
        // The second lyrics line (2 s) is now the third beat of the first bar.
        var lyrics = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "NorroRia", "scenes", "male_sleeve1_tempo", "song.lyrics.json")))!;
        Assert.Equal(60, lyrics["tempo"]!.GetValue<double>());
        Assert.Equal(1, lyrics["lines"]![1]!["bar"]!.GetValue<int>());
        // At 60 BPM one beat lasts 1 s, so 2 s after a first beat at 0 s is 2 beats in, which is
        // beat 1 + 2 = 3 of bar 1.
        Assert.Equal(3, lyrics["lines"]![1]!["beat"]!.GetValue<double>());
    }

    /// <summary>The download store's address on 127.0.0.1 with nothing listening there.</summary>
    internal static string NoStore()
    {
        // Port 0 asks the OS for an unused port; it is read before Stop, so the returned URL names
        // a port that was free a moment ago.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"https://127.0.0.1:{port}/v1/";
    }

    /// <summary>
    /// A minimal scene: 4 bars of 4 beats from 0 s, with one audio track. The sections text is
    /// pasted inside the song object, so it must begin with a comma. In a $$ raw string, only
    /// double braces interpolate.
    /// </summary>
    static string Song(double tempo, string sections = "") =>
        $$"""{"song":{"audio":"song","tempo":{{tempo}},"beats_per_bar":4,"first_beat_s":0,"bars":4{{sections}}},"audio":[{"id":"song","file":"song.wav","at":0}]}""";

    [Fact]
    public void TempoChangesStayInRangeAndCarryTheSectionsBarsAlong()
    {
        // Halving 50 and doubling 200 both give Ok false, so 25 and 400 BPM fall outside the
        // allowed range; a scene with no song object is refused as well.
        Assert.False(SongTempo.Half(Song(50), 0).Ok);
        Assert.False(SongTempo.Double(Song(200)).Ok);
        Assert.False(SongTempo.Double("""{"genre":"talk"}""").Ok);

        var sections = ""","sections":[{"id":"a","kind":"verse","bar":1,"bars":2},{"id":"b","kind":"chorus","bar":3,"bars":2}]""";
        var half = SongTempo.Read(SongTempo.Half(Song(120, sections), 0).Json)!;
        // 4 bars at 120 BPM become 2 bars at 60 BPM over the same stretch of audio.
        Assert.Equal((60, 2), (half.Tempo, half.Bars));
        var s = JsonNode.Parse(SongTempo.Half(Song(120, sections), 0).Json)!["song"]!["sections"]!.AsArray();
        // Sections keep their order as bars are halved: section a at bar 1 with 2 bars becomes bar
        // 1 with 1 bar, and section b at bar 3 becomes (3−1)/2+1 = bar 2 with 1 bar.
        Assert.Equal([(1, 1), (2, 1)], s.Select(x => (x!["bar"]!.GetValue<int>(), x["bars"]!.GetValue<int>())));
        var twice = JsonNode.Parse(SongTempo.Double(Song(120, sections)).Json)!["song"]!;
        Assert.Equal(8, twice["bars"]!.GetValue<int>());
        // Doubling works the other way: section a at bar 1 grows to 4 bars, and section b at bar 3
        // moves to (3−1)·2+1 = bar 5 with 4 bars.
        Assert.Equal([(1, 4), (5, 4)], twice["sections"]!.AsArray().Select(x => (x!["bar"]!.GetValue<int>(), x["bars"]!.GetValue<int>())));
    }

    [Fact]
    public void HalfTempoKeepsTheBeatsThatCarryTheBassAndLyricsWithoutTimesAreLeft()
    {
        // A low drum on every second beat starting from the second (0.5 s, 1.5 s, … at 120 BPM).
        const int rate = 8000;
        // 4 s of silence at 8000 samples per second gives 32000 samples.
        var audio = new float[rate * 4];
        for (double t = 0.5; t < 4; t += 1)
            for (int i = 0; i < 400; i++) audio[(int)(t * rate) + i] = (float)Math.Sin(2 * Math.PI * 60 * i / rate);
        var timing = SongTempo.Read(Song(120))!;
        // Halving keeps every other beat, so there are two possible phases. PickHalfPhase returns
        // the index of the chosen phase and a strength for each one.
        var (picked, strengths) = SongTempo.PickHalfPhase(timing, audio, rate);
        Assert.Equal(1, picked);
        Assert.True(strengths[1] > strengths[0]);
        // Choosing phase 1 moves the first beat to 0.5 s, where the first pulse is.
        Assert.Equal(0.5, SongTempo.Read(SongTempo.Half(Song(120), picked).Json)!.FirstBeatSeconds);

        // A lyrics file whose lines have no timing gives null, so there is nothing to retime.
        Assert.Null(SongTempo.RetimeLyrics("""{"lines":[{"id":"l1","text":"la"}]}""", timing));
    }
}

// The program run in this process, driven through the page's own controls and checks: the face visit, the timeline's
// block edits and the edit palette, the set tab (locked on the free tier, then Creator by the
// test's own call) and back home early. They run alone, like the tier tests.
[Collection(nameof(TierTests))]
public class DemoEditHostTests
{
    /// <summary>
    /// Finds the first button with the given AutomationId anywhere under the page and raises its
    /// Clicked event; First throws if there is none, which fails the test.
    /// </summary>
    static void Tap(Element page, string automationId) =>
        ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().First(b => b.AutomationId == automationId)).SendClicked();

    [Fact]
    public void ATimelineBlockOfASongSceneIsShiftedAndRemovedInTheEditPanelAndUndoBringsItBack()
    {
        var dir = "";
        // Lists the first actor's full_body blocks as "motion@at", read from scene.json on disk,
        // so each step is checked in the saved file rather than on screen.
        string Blocks() => string.Join(" ", JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "scene.json")))!["actors"]![0]!["tracks"]!["full_body"]!
            .AsArray().Select(b => b!["motion"] + "@" + b["at"]));
        var seen = new List<string>();
        // The steps run inside the hosted program and store their results in locals, which are
        // asserted after RunProgram returns.
        OnHost.RunProgram(null, "[DemoEditTests] edited", async () =>
        {
            // The bundled scene stands in the data folder as the page keeps its scenes.
            dir = Directory.CreateDirectory(Path.GetDirectoryName(DemoPage.ScenePathForCheck("male_sleeve1"))!).FullName;
            foreach (var name in new[] { "scene.json", "song.wav", "song.lyrics.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "scenes", "male_sleeve1." + name), Path.Combine(dir, name), true);
            DemoPage.PendingStart = "scene:male_sleeve1";
            await DemoPage.GoWithPendingAsync("DemoEditTests");
            // The edit controls are only pressed once the scene reports ready.
            await OnHost.Until(() => DemoPage.Instance?.SceneReadyForCheck("male_sleeve1") == true);
            var d = DemoPage.Instance!;
            ((IButtonController)d.FindByName<Button>("EditButton")).SendClicked();
            await OnHost.Until(() => d.FindByName<VisualElement>("EditPanel").IsVisible);
            // Selects the second block, shifts it forward, deletes it, then undoes twice.
            foreach (var id in new[] { "edit_b_full_body_1", "edit_shift_plus", "edit_delete", "edit_undo", "edit_undo" })
            {
                var before = Blocks();
                Tap(d, id);
                // Selecting a block writes nothing, so only the other taps wait for the file to
                // change.
                if (id != "edit_b_full_body_1") await OnHost.Until(() => Blocks() != before);
                seen.Add(Blocks());
            }
        });
        // The shift moves the block from 2 to 2.5 s; delete leaves only idle; the first undo
        // restores the block at 2.5 s and the second restores it at 2 s.
        Assert.Equal(["idle@0 test_arm_raise@2", "idle@0 test_arm_raise@2.5", "idle@0", "idle@0 test_arm_raise@2.5", "idle@0 test_arm_raise@2"], seen);
    }

    [Fact]
    public void AMotionAndAnExpressionFromThePaletteLandOnTheChosenLineAndUndoTakesThemOff()
    {
        var file = "";
        string Tracks() => JsonNode.Parse(File.ReadAllText(file))!["actors"]![0]!["tracks"]!.ToJsonString();
        var seen = new List<string>();
        var start = "";
        OnHost.RunProgram(null, "[DemoEditTests] placed", async () =>
        {
            var d = await OnHost.OpenSceneAsync("demo_narrated");
            file = DemoPage.ScenePathForCheck("demo_narrated");
            // A snapshot for checking that the last undo returns everything to where it started.
            start = Tracks();
            Tap(d, "edit_open");
            await OnHost.Until(() => d.FindByName<VisualElement>("EditPanel").IsVisible);
            // Makes the narration/s2 script line the target, so items placed next are timed by
            // that marker.
            Tap(d, "edit_s_narration/s2");
            foreach (var id in new[] { "edit_m_clip_wave", "edit_e_surprise", "edit_undo", "edit_undo" })
            {
                var before = Tracks();
                Tap(d, id);
                // Every one of these taps changes the file, so each step waits for the new
                // contents before recording them.
                await OnHost.Until(() => Tracks() != before);
                seen.Add(Tracks());
            }
        });
        // The motion is placed with a marker time rather than with seconds.
        Assert.Contains("""{"motion":"clip_wave","at":{"marker":"narration/s2"}}""", seen[0]);
        Assert.Contains("""{"expr":"surprise","at":{"marker":"narration/s2"}""", seen[1]);
        // The first undo removes only the expression, leaving the state that followed the motion.
        Assert.Equal(seen[0], seen[2]);
        Assert.Equal(start, seen[3]);
    }

    [Fact]
    public void TheSetTabShowsItsLockOnTheFreeTierAndOnCreatorItsCardsToPickFrom()
    {
        Feature? locked = null;
        int before = -1, after = -1;
        var status = "";
        OnHost.RunProgram(null, "[DemoEditTests] picked", async () =>
        {
            var d = await OnHost.OpenSceneAsync("demo_narrated");
            var tab = (IButtonController)d.FindByName<Button>("TabSetButton");
            var sets = d.FindByName<NorroRia.Ui.CardRow>("SetCards");
            tab.SendClicked();
            // On the free tier, the tab press opens the tier lock instead of building cards.
            await OnHost.Until(() => TierLock.Open != null);
            (locked, before) = (TierLock.LastShown, sets.BuiltCount);
            await TierLock.CloseForCheckAsync();
            FeatureTiers.DefaultOverride = new Plan(Tier.Creator, 4, 0);
            // Refresh applies the overridden plan, so the same tab press now builds the cards.
            FeatureTiers.Refresh();
            tab.SendClicked();
            after = sets.BuiltCount;
            // A card's button id is "pick_", then the row's title, then "_pres_stage".
            Tap(d, "pick_" + sets.Title + "_pres_stage");
            var label = d.FindByName<Label>("StatusLabel");
            await OnHost.Until(() => label.Text.StartsWith("Set: "));
            status = label.Text;
        });
        Assert.Equal(Feature.SetAndEdit, locked);
        Assert.Equal(0, before);
        Assert.True(after >= 2, "set cards " + after);
        Assert.StartsWith("Set: ", status);
    }

    [Fact]
    public void BackHomeBeforeTheViewIsReadyGoesHome()
    {
        // Starts as true, so a run that never sets it fails the assertion.
        var ready = true;
        Page? back = null;
        var lines = OnHost.RunProgram(null, "[DemoEditTests] home", async () =>
        {
            var old = DemoPage.Instance;
            DemoPage.PendingStart = "scene:demo_narrated";
            // Not awaited, so Back can be pressed while the navigation is still in progress.
            var going = DemoPage.GoWithPendingAsync("DemoEditTests");
            while (DemoPage.Instance == old) await Task.Delay(1);
            var d = DemoPage.Instance;
            ready = d.SceneReadyForCheck("demo_narrated");
            d.PressBackHome();
            // Awaited only after Back, so the interrupted load completes, and any
            // NullReferenceException it throws reaches the log that is checked below.
            await going;
            await OnHost.Until(() => Shell.Current.CurrentPage is HomePage);
            back = Shell.Current.CurrentPage;
        });
        Assert.False(ready);
        Assert.IsType<HomePage>(back);
        Assert.DoesNotContain(lines, l => l.Contains("NullReferenceException"));
    }

    [Fact]
    public void OnTheFreeTierTheTailoredFaceVisitsASampleSceneWithoutWritingItAndComesBack()
    {
        string? opened = null, face = null, tab = null, back = null;
        var visiting = false;
        var lines = OnHost.RunProgram(null, "[DemoEditTests] visited", async () =>
        {
            // The completion source is set before opening, so the tailoring start cannot be
            // missed.
            var started = DemoPage.TailorStarted = new TaskCompletionSource<string>();
            await Shell.Current.GoToAsync("//actor");
            await Task.Delay(1000);
            await ((ActorHubPage)Shell.Current.CurrentPage).OpenAsync("sample_a1");
            // WaitAsync throws a TimeoutException after 30 s, so a start that never comes fails
            // the test instead of hanging it.
            await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var d = DemoPage.Instance!;
            await OnHost.Until(() => d.TailorReadyForCheck);
            d.ShowTabForCheck("a_face");
            var visit = DemoPage.FaceVisitStarted = new TaskCompletionSource<string>();
            Assert.True(d.PressFaceVisitForCheck(DemoPage.DefaultSceneId));
            opened = await visit.Task.WaitAsync(TimeSpan.FromSeconds(30));
            (visiting, face, tab) = (d.FaceVisitOn, d.FirstActorFaceForCheck, d.CurrentTabForCheck);
            d.PressBackHome();
            // The return is complete once tailoring is ready again and the visit is off.
            await OnHost.Until(() => d.TailorReadyForCheck && !d.FaceVisitOn);
            back = d.TabForCheck;
        });
        Assert.StartsWith("開いた demo_narrated", opened);
        Assert.True(visiting);
        Assert.Equal("ee20cebe518a40f980d8fa8d69828c5e", face);
        Assert.Equal("export", tab);
        // The sample scene's own file keeps its actor's face.
        Assert.DoesNotContain(face, File.ReadAllText(DemoPage.ScenePathForCheck(DemoPage.DefaultSceneId)));
        Assert.Equal("a_face", back);
        Assert.Contains(lines, l => l.StartsWith("[FaceVisit] 戻る：demo_narrated → 仕立て（タブ a_face・開いた"));
    }

    [Fact]
    public void PickingAFabricForAGarmentWhosePictureIsNotOnThisDeviceFailsNamingThePicture()
    {
        const string picture = "0123456789abcdef";
        string? status = null;
        var locked = false;
        var lines = OnHost.RunProgram(null, "[DemoEditTests] picked", async () =>
        {
            // An actor made on another device: its T-shirt is printed with a user picture that this
            // device does not hold.
            var look = new JsonObject
            {
                ["body"] = "h165_slender", ["face"] = "ee20cebe518a40f980d8fa8d69828c5e", ["makeup"] = "f45ad996653d4989968b5716f120ba10",
                ["garments"] = new JsonArray("tshirt", "skirt"),
                ["garment_fabrics"] = new JsonObject
                {
                    ["tshirt"] = new NorroRia.Pattern.Fabric.FabricChoice("cotton", NorroRia.Pattern.Fabric.FabricCatalog.ImagePattern, picture).ToJson(),
                },
            };
            // Saves the actor under a new id, with the look above.
            var actor = await NorroRia.Storage.ActorStore.SaveAsync(NorroRia.Storage.ActorStore.NewId(), "from elsewhere", look, null, null);
            var hub = await OnHost.GoToAsync<ActorHubPage>("//actor");
            // Dressing one's own actor is a paid job: on the free tier its card shows the lock.
            Tap(hub, "actor_card_" + actor.Id);
            // Waits for the lock: the top modal page holding a tier_lock_close button.
            await OnHost.Until(() => Shell.Current.Navigation.ModalStack.LastOrDefault() is { } m
                && m.GetVisualTreeDescendants().OfType<Button>().Any(b => b.AutomationId == "tier_lock_close"));
            locked = true;
            // The lock is closed through its own button before the tier changes.
            Tap(Shell.Current.Navigation.ModalStack[^1], "tier_lock_close");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            // The hub reloads so its cards reflect the Creator plan, and the same card now opens
            // tailoring.
            await hub.RefreshAsync();
            var started = DemoPage.TailorStarted = new TaskCompletionSource<string>();
            Tap(hub, "actor_card_" + actor.Id);
            await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var d = DemoPage.Instance!;
            await OnHost.Until(() => d.TailorReadyForCheck);
            d.ShowTabForCheck("a_wear");
            // Waits until the wear tab has built the T-shirt's fabric row.
            await OnHost.Until(() => d.RowForCheck("gmat:tshirt") != null);
            var before = d.StatusForCheck;
            Assert.True(d.PressPickForCheck("gmat:tshirt", "denim"));
            // The failed pick is reported only through the status text, so the test waits for that
            // text to change.
            await OnHost.Until(() => d.StatusForCheck != before);
            status = d.StatusForCheck;
        });
        Assert.True(locked);
        Assert.Contains("[Tailor] NG 着せ替え", lines);
        // The status must be the localized apply-failed message wrapping the missing-assets
        // message, which names the picture id.
        Assert.Equal(NorroRia.Localization.Str.Tailor_ApplyFailed(NorroRia.Localization.Str.Unsupported_MissingAssets(picture)), status);
    }
}
