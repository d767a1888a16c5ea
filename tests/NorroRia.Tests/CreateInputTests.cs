// The Create page's jobs driven from the program's start with the host's input lines only: the
// scene list opened by its caption and a sample opened from it, and its Back to Home when Home
// opened it; a moved actor put back by Reset; the camera's orbit and zoom buttons on the free tier;
// behind their locks on the free tier, the export tab's green-back chip reached by its row's
// title, a photo picked for the wall, socks that hide skin (the stage rebuilt), the set editor
// whose floor plan moves a prop and which saves the set as the user's own; the voice credit copied
// from the export tab, glasses worn, a presentation script that looks at the screen played, a
// saved view picked again, and the edit panel's Play and Stop.
using Microsoft.Maui.Controls;
using NorroRia.Billing;
using NorroRia.Pages;
using Xunit;

namespace NorroRia.Tests;

public class CreateInputTests
{
    static AppRun OpenSample(params (string, string)[] env)
    {
        var run = new AppRun([("ATOI_DL_BASE", DemoEditTests.NoStore()), .. env]);
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Talk");
        run.Send("tap Narrated sample");
        run.WaitFor("[Demo] Opened \"Narrated sample\"", 90);
        return run;
    }

    [Fact]
    public void TheSceneListOpensByItsCaptionAndASampleOpensFromIt()
    {
        using var run = OpenSample();
        run.Send("tap Scenes");
        run.WaitFor("[Scenes] 一覧を組んだ：場面 12");
        run.Send("tap scenes_row_demo_explainer");
        run.Send("tap scenes_open");
        run.WaitFor("[Demo] Opened \"demo_explainer\"", 90);
        run.Quit();
    }

    [Fact]
    public void TheSceneListOpenedByHomesContinueAllGoesBackHome()
    {
        // A scene of the user's own, so Home shows "Continue all".
        var data = Directory.CreateTempSubdirectory("data").FullName;
        var mine = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "mine")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "scenes", "demo_explainer.scene.json"), Path.Combine(mine, "scene.json"));
        using var run = new AppRun(("XDG_DATA_HOME", data));
        run.WaitFor("[Studio] カード 5 枚", 60);
        // Home shows the button once it has read the scenes, which it does not log: tap until it takes.
        for (var i = 0; i < 60 && !run.Lines.Any(l => l.StartsWith("[Studio] 頼み「all:scenes」")); i++, Thread.Sleep(500))
            run.Send("tap home_continue_all");
        run.WaitFor("[Scenes] 一覧を組んだ：場面 13", 90);
        run.Send("tap scenes_back");
        run.WaitFor("[Scenes] 一覧の「戻る」：ホームから来たのでホームへ戻る");
        run.WaitFor("[RbfxHost] DemoPage Unloaded");
        run.Send("tap Talk");
        run.WaitFor("[Studio] 板「Talk」：ボタン");
        run.Quit();
    }

    [Fact]
    public void ResetPutsTheActorMovedByAPlaceButtonBackAtTheScenesPlace()
    {
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
        run.WaitFor("[Studio] カード 5 枚", 60);
        // A song sample: its first singer stands (a seated actor is not moved).
        run.Send("tap Song");
        run.Send("tap Male chorus sample");
        run.WaitFor("[Demo] Opened \"Male chorus sample\"", 90);
        run.Send("tap Forward");
        Assert.EndsWith("→ x -1.35m・z +0.25m・向き +0°", run.WaitFor("[Place] 動かす"));
        run.Send("tap place_reset");
        run.WaitFor("[Place] 立ち位置 x -1.35m・z +0.50m・向き +0°（場面のとおり）");
        run.Quit();
    }

    [Fact]
    public void TheExportTabsGreenBackChipNamedByItsRowsTitleShowsItsLockOnTheFreeTier()
    {
        using var run = OpenSample();
        run.Send("tap tab_export");
        run.Send("tap pick_Background_on");
        run.WaitFor("[Tier] 錠の案内：GreenBack");
        run.Quit();
    }
}

[Collection(nameof(TierTests))]
public class CreateInputHostTests
{
    static T OnMain<T>(Func<T> read)
    {
        var done = new TaskCompletionSource<T>();
        Application.Current!.Dispatcher.Dispatch(() => done.SetResult(read()));
        return done.Task.Result;
    }

    static DemoPage OpenSample(Action<string> send, OnHost.Output output)
    {
        send("tap Talk");
        send("tap Narrated sample");
        output.WaitFor("[Demo] Opened \"Narrated sample\"", 90);
        return DemoPage.Instance!;
    }

    // A tab's button: not shown on the free tier, where the tab shows its lock; on Creator the tab opens.
    static void PassTabLock(Action<string> send, OnHost.Output output, string tab, string feature, string button)
    {
        send("tap " + button);
        output.WaitFor($"[Host] tap {button}: no enabled control");
        send("tap " + tab);
        output.WaitFor("[Tier] 錠の案内：" + feature);
        send("tap tier_lock_close");
        output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
        OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
        send("tap " + tab);
    }

    [Fact]
    public void APhotoPickedForTheWallInTheSetTabAfterItsLockBecomesTheSetBehindTheScene()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("wall").FullName, "beach.png");
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(96, 64, new SixLabors.ImageSharp.PixelFormats.Rgba32(40, 120, 200)))
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, png);
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSample(send, output);
            PassTabLock(send, output, "tab_set", "SetAndEdit", "wall_photo");
            send("tap wall_photo");
            Assert.Contains("96×64", output.WaitFor("[Set] 写真の壁を作った：", 60));
        }, ("ATOI_PICK_FILES", png));
    }

    [Fact]
    public void TheCameraOrbitsAndZoomsByTheCameraTabsButtonsOnTheFreeTier()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            var d = OpenSample(send, output);
            send("tap tab_camera");
            var (az, dist) = OnMain(() => (d.OrbitAngles.azimuth, d.OrbitDistance));
            send("tap orbit_left");
            send("tap zoom_in");
            for (var i = 0; i < 50 && OnMain(() => d.OrbitDistance) == dist; i++) Thread.Sleep(100);
            Assert.Equal((az - 20, dist * 0.85f), OnMain(() => (d.OrbitAngles.azimuth, d.OrbitDistance)));
        });
    }

    [Fact]
    public void SocksFromTheLookTabAfterItsLockRebuildTheStageWithTheSkinUnderThemHiddenTheActorMovesOnAndACapTakesThemOff()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            var d = OpenSample(send, output);
            PassTabLock(send, output, "tab_look", "Dressup", "pick_Items_socks");
            var label = OnMain(() => d.FindByName<Label>("StatusLabel"));
            var status = new List<string>();
            label.PropertyChanged += (_, e) => { if (e.PropertyName == "Text") status.Add(label.Text); };
            send("tap pick_Items_socks");
            output.WaitFor("[Demo] Items switched");
            // The rebuilt stage hides the 40 body triangles under the socks.
            Assert.Contains("Stage ready: demo_narrated (items: Socks; 描かない三角形 40/1128).", OnMain(() => status.ToList()));
            var scene = OnMain(() => (NorroRia.Rbfx.SceneAssembler)typeof(DemoPage).GetField("_scene", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(d)!);
            RbfxMauiHost.Native.RbfxQuaternion Arm() => OnMain(() => RbfxMauiHost.Native.RbfxBridge.NodeGetWorldRotation(scene.BoneNodes["Upper_arm_R"], out var q) == 0 ? q : default);
            var arm = Arm();
            Thread.Sleep(1000);
            Assert.NotEqual(arm, Arm());
            // Taking the socks off rebuilds again: only the cap's parts are worn.
            send("tap pick_Items_cap");
            Assert.DoesNotContain("socks", output.WaitFor("[Modesty] Demo：服 殻 cap"));
        });
    }

    [Fact]
    public void TheSetEditorIsLockedOnTheFreeTierAndOnCreatorItsFloorPlanMovesAProp()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            // A song sample: its singers stand, so its set's props move (a seated actor holds them).
            send("tap Song");
            send("tap Male chorus sample");
            output.WaitFor("[Demo] Opened ", 90);
            var d = DemoPage.Instance!;
            PassTabLock(send, output, "tab_set", "SetAndEdit", "set_editor_open");
            send("tap set_editor_open");
            send("tap Plan");
            output.WaitFor("[Plan] 平面図を出した");
            // The second chair of the bundled room (at its edge away from the singer beside it), then a clear spot in front of it.
            string At(float x, float z) => OnMain(() => d.PlanViewPointForCheck(x, z)) is var p ? FormattableString.Invariant($"{p.X:0.#},{p.Y:0.#}") : "";
            send("tap floor_plan " + At(0.3f, -0.1f));
            output.WaitFor("[Plan] 選んだ：prop:chair（");
            // Looked at again: the plan is laid out and drawn anew once the chair is chosen.
            Thread.Sleep(500);
            send("tap floor_plan " + At(0.7f, -1.5f));
            Assert.EndsWith("→ (0.70,-1.50)", output.WaitFor("[Plan] 物 chair を置いた："));
        });
    }

    [Fact]
    public void TheSetEditorSavesTheOpenSetAsMySetAfterItsLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenSample(send, output);
            PassTabLock(send, output, "tab_set", "SetAndEdit", "set_editor_open");
            send("tap set_editor_open");
            send("answer Mine");
            send("tap set_editor_save_myset");
            var dir = output.WaitFor("[MySet] OK 新しく").Split(" → ")[1];
            Assert.True(File.Exists(Path.Combine(dir, "set.json")), dir);
            output.WaitFor("[MySet] 作品");
        });
    }

    [Fact]
    public void TheVoiceCreditOfASceneMadeFromATalkScriptIsCopiedFromTheExportTab()
    {
        var script = Path.Combine(Directory.CreateTempSubdirectory("script").FullName, "talk.json");
        File.WriteAllText(script, """{"schema":"atoi-script-4","title":"Hello","lines":[{"actor":"a1","text":"本を読みます。"}]}""");
        OnHost.RunWithInput(null, (send, output) =>
        {
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            send("tap Talk");
            send("tap From a script");
            output.WaitFor("[TalkUI] 結果の Popup：作れる True");
            send("tap script_create");
            output.WaitFor("[Studio] 頼み「talk:script」の後", 90);
            send("tap tab_export");
            send("tap export_copy_credit");
            output.WaitFor("[VoiceCredits] クレジットを写した");
            Assert.Equal("VOICEVOX:栗田まろん", Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync().Result);
        }, ("ATOI_PICK_FILES", script));
    }

    /// <summary>Opens the first sample actor's tailor screen, meets the wear tab's lock on the free tier, then opens it on Creator.</summary>
    internal static void PassWearTabLock(Action<string> send, OnHost.Output output)
    {
        AppearanceInputTests.OpenSampleTailoring(send, output);
        send("tap tab_a_wear");
        output.WaitFor("[Tier] 錠の案内：Dressup");
        send("tap tier_lock_close");
        OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
        send("tap tab_a_wear");
    }

    [Fact]
    public void GlassesPickedInTheActorsWearTabAreWornOnCreatorAfterTheLockOnTheFreeTier()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            PassWearTabLock(send, output);
            send("tap pick_Items_glasses");
            Assert.Contains("（今 glasses", output.WaitFor("[Item] OK glasses を付けた"));
        });
    }

    [Fact]
    public void AGarmentColourPickedInTheWearTabRecoloursTheWornTShirtAfterTheLock()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            PassWearTabLock(send, output);
            send("tap pick_Outfit_tshirt+skirt");
            output.WaitFor("[Tailor] OK 衣服 tshirt+skirt を当てた", 180);
            send("tap \"pick_T-shirt color_navy\"");
            output.WaitFor("[Tailor] OK tshirt の色 navy を当てた");
        });
    }

    [Fact]
    public void APresentationScriptThatLooksAtTheScreenAndPointsOpensAndPlaysAfterTheLock()
    {
        var dir = Directory.CreateTempSubdirectory("script").FullName;
        File.WriteAllText(Path.Combine(dir, "plan.json"), """
            {"schema":"atoi-script-3","title":"Plan","slides":[{"title":"One"},{"title":"Two"}],
             "lines":[{"text":"はじめます。今日はこの図を見ながら、順に話していきます。","slide":1,"gaze":"screen"},
                      {"text":"次です。こちらの図の右側をご覧ください、ここが大切です。","slide":2,"point":true}]}
            """);
        File.Copy(DemoScriptTests.Pdf(2), Path.Combine(dir, "deck.pdf"));
        OnHost.RunWithInput(null, (send, output) =>
        {
            send("tap Presentation");
            send("tap sheet_pres_script");
            output.WaitFor("[Tier] 錠の案内：PresCreate");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            send("tap Presentation");
            send("tap sheet_pres_script");
            output.WaitFor("[ScriptUI] 結果の Popup：作れる True");
            send("tap script_create");
            output.WaitFor("[Demo] Opened \"pres_", 90);
            send("tap Play");
            output.WaitFor("[Mem] 再生の終わり", 60);
        }, ("ATOI_PICK_FILES", string.Join(Path.PathSeparator, Path.Combine(dir, "plan.json"), Path.Combine(dir, "deck.pdf"))));
    }

    [Fact]
    public void AViewSavedOnCreatorAfterTheLockPutsTheCameraBackWhereItWasSaved()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            var d = OpenSample(send, output);
            // The camera tab opens on the free tier; its save-view button shows the lock.
            send("tap tab_camera");
            send("tap camera_save_view");
            output.WaitFor("[Tier] 錠の案内：SetAndEdit");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(new Plan(Tier.Creator, 4, 0));
            // Views are kept in the user's own set: the bundled set is saved as one first.
            send("tap tab_set");
            send("tap set_editor_open");
            send("tap Plan");
            output.WaitFor("[Plan] 平面図を出した");
            send("answer Mine");
            send("tap plan_save_myset");
            output.WaitFor("[MySet] 作品");
            send("tap set_editor_back");
            send("tap tab_camera");
            (float, float, float, float) Camera() => OnMain(() => (d.OrbitAngles.azimuth, d.OrbitAngles.elevation, d.OrbitDistance, d.OrbitCenter.Y));
            var saved = Camera();
            send("tap camera_save_view");
            output.WaitFor("[SetEdit] 視点を足した：");
            send("tap orbit_left");
            send("tap zoom_in");
            for (var i = 0; i < 50 && Camera().Item1 != saved.Item1 - 20; i++) Thread.Sleep(100);
            send("tap 視点 1");
            for (var i = 0; i < 50 && Math.Abs(Camera().Item1 - saved.Item1) > 0.1f; i++) Thread.Sleep(100);
            var back = Camera();
            Assert.True(Math.Abs(back.Item1 - saved.Item1) < 0.1f && Math.Abs(back.Item2 - saved.Item2) < 0.1f
                && Math.Abs(back.Item3 - saved.Item3) < 0.5f && Math.Abs(back.Item4 - saved.Item4) < 0.5f, $"{saved} → {back}");
        });
    }

    [Fact]
    public void TheEditPanelsPlayAndStopButtonsPlayAndStopTheScene()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            var d = OpenSample(send, output);
            // Opening the edit panel stops the scene and hides the transport row.
            send("tap edit_open");
            output.WaitFor("[Demo] Editing");
            var start = OnMain(() => d.LearnClockForCheck);
            send("tap edit_play");
            for (var i = 0; i < 50 && OnMain(() => d.LearnClockForCheck) < start + 0.5; i++) Thread.Sleep(100);
            send("tap edit_stop");
            Thread.Sleep(300);
            var stopped = OnMain(() => d.LearnClockForCheck);
            Thread.Sleep(500);
            Assert.True(stopped >= start + 0.5 && OnMain(() => d.LearnClockForCheck) == stopped, $"{start} → {stopped}");
        });
    }
}
