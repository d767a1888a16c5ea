// The paid jobs, each driven in this process as a user drives it: pressed on the
// free tier, the job shows its lock and does nothing; once the test has set the paid tier by its own
// call, the same press runs the job to its result. They run alone, like the tier tests.
using Microsoft.Maui.Controls;
using NorroRia.Billing;
using NorroRia.Motion;
using NorroRia.Localization;
using NorroRia.Pages;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Sharing the TierTests collection makes xUnit run these tests one after another with that class,
/// because OnHost.SetTier and the TierLock counters are shared process state that a parallel test
/// would disturb.
/// </summary>
[Collection(nameof(TierTests))]
public class PaidJobsTests
{
    /// <summary>
    /// The plan every test passes to OnHost.SetTier between its free-tier presses and its paid-tier
    /// presses.
    /// </summary>
    static readonly Plan Paid = new(Tier.Creator, 4, 0);

    /// <summary>
    /// Raises the named button's click through IButtonController.SendClicked, as a tap would, so
    /// the page's own handler runs without any input simulation.
    /// </summary>
    static void Press(Page page, string name) => ((IButtonController)page.FindByName<Button>(name)).SendClicked();

    /// <summary>Waits for a button of the automation id on the window's page or a popup above it, and presses it.</summary>
    static async Task CloseLockAsync()
    {
        // The null-forgiving operator means a lock popup must be open here; the close is awaited
        // and then the test polls until TierLock.Open is cleared, so the next lookup cannot find
        // the old popup's buttons.
        await TierLock.Open!.CloseAsync();
        await OnHost.Until(() => TierLock.Open is null);
    }

    /// <summary>
    /// Waits until a button with that automation id exists anywhere on screen, then clicks it the
    /// same way Press does.
    /// </summary>
    static async Task PressShownAsync(string id) => ((IButtonController)await ShownAsync(id)).SendClicked();

    /// <summary>
    /// Used for buttons that appear later in popups or modal pages, where FindByName on the page
    /// cannot reach them.
    /// </summary>
    static async Task<Button> ShownAsync(string id)
    {
        Button? Find()
        {
            var root = Application.Current!.Windows[0].Page!;
            // The search order is the modal stack newest first (Reverse), then the Shell's current
            // page, then the window's root page, so a popup lying over the page wins over a page
            // button with the same automation id.
            return root.Navigation.ModalStack.Reverse().Append(Shell.Current.CurrentPage).Append(root)
                .SelectMany(p => p.GetVisualTreeDescendants().OfType<Button>()).FirstOrDefault(b => b.AutomationId == id);
        }
        // OnHost.Until only reports when the condition holds, so the button is looked up a second
        // time to return it.
        await OnHost.Until(() => Find() != null);
        return Find()!;
    }

    /// <summary>Presses the button on the free tier: the lock of the feature shows; returns how many locks showed.</summary>
    static int PressLocked(Page page, string name, Feature feature)
    {
        // Counting the difference, not only LastShown, lets callers assert that exactly one lock
        // appeared per press and not zero or two.
        var shown = TierLock.ShownCount;
        Press(page, name);
        // No wait comes between the press and this check, so the lock must be shown within the
        // synchronous click handler.
        Assert.Equal(feature, TierLock.LastShown);
        return TierLock.ShownCount - shown;
    }

    [Fact]
    public void A1080VideoWithoutTheWatermarkIsLockedOnTheFreeTierAndMadeOnThePaidOne()
    {
        // Results are copied into these locals inside the run and asserted only after RunProgram
        // returns.
        int locks = 0;
        VideoExportOptions? free = null, paid = null;
        VideoExporter.Outcome? made = null;
        OnHost.RunProgram(null, "[PaidJobsTests] exported", async () =>
        {
            var d = await OnHost.OpenSceneAsync(DemoPage.DefaultSceneId);
            d.ShowTabForCheck("export");
            locks += PressLocked(d, "ExportQualityButton", Feature.Export1080);
            locks += PressLocked(d, "ExportWatermarkButton", Feature.ExportNoWatermark);
            free = d.ExportOptionsForCheck();

            // From here on, the same two buttons are pressed again and must now change the options
            // instead of showing a lock.
            OnHost.SetTier(Paid);
            Press(d, "ExportQualityButton");
            Press(d, "ExportWatermarkButton");
            paid = d.ExportOptionsForCheck();
            made = await d.ExportForCheckAsync();
        });
        Assert.Equal(2, locks);
        // Math.Min removes orientation from the check: 1280×720 and 720×1280 both give 720.
        Assert.Equal((720, true), (Math.Min(free!.Width, free.Height), free.Watermark));
        Assert.Equal((1080, false), (Math.Min(paid!.Width, paid.Height), paid.Watermark));
        // The outcome's message becomes the failure text, so a failed export shows why.
        Assert.True(made!.Ok, made.Message);
    }

    [Fact]
    public void TheExportLengthsOfFifteenThirtyAndSixtySecondsAreLockedOnTheFreeTierAndCutOnThePaidOne()
    {
        int locks = 0;
        List<string>? chips = null;
        double first = 0;
        OnHost.RunProgram(null, "[PaidJobsTests] length", async () =>
        {
            var d = await OnHost.OpenSceneAsync(DemoPage.DefaultSceneId);
            d.ShowTabForCheck("export");
            // Index 1 is the second chip row of the export tab; its captions are read before any
            // press, while still on the free tier.
            chips = d.ExportChipRowsForCheck.ElementAt(1).Buttons.Select(b => b.Text).ToList();
            locks = PressLocked(d, "ExportLengthButton", Feature.ExportLong);

            OnHost.SetTier(Paid);
            Press(d, "ExportLengthButton");
            first = d.ExportLengthForCheck;
        });
        Assert.Equal(["All", "🔒 15 s", "🔒 30 s", "🔒 60 s"], chips);
        Assert.Equal(1, locks);
        // The first paid press of the length button sets the length to 15 seconds, the first
        // locked chip.
        Assert.Equal(15, first);
    }

    [Fact]
    public void ASampleActorTailoredOnTheCreatePageIsSavedAsTheUsersOwnOnlyOnThePaidTier()
    {
        int locks = 0;
        bool savedFree = true;
        NorroRia.Storage.ActorStore.Actor? mine = null;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] saved", async () =>
        {
            // The completion source is set before navigating, so the signal from DemoPage cannot
            // fire before anyone listens; WaitAsync throws a TimeoutException after 60 seconds.
            var started = DemoPage.TailorStarted = new TaskCompletionSource<string>();
            var hub = await OnHost.GoToAsync<ActorHubPage>("//actor");
            await hub.OpenAsync("sample_a1");
            await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // DemoPage.Instance is read only after the tailor start signal, so it refers to the
            // page that opened the sample.
            var d = DemoPage.Instance!;
            await OnHost.Until(() => d.TailorReadyForCheck);
            locks = PressLocked(d, "TailorSaveButton", Feature.Dressup);
            // On the free tier the save must leave no id behind, so this is expected to be false.
            savedFree = d.TailorMineIdForCheck != null;

            OnHost.SetTier(Paid);
            // A static field, so the finally block clears it to keep the name from reaching later
            // tests.
            DemoPage.TailorNameForCheck = "Mine";
            try
            {
                Press(d, "TailorSaveButton");
                await OnHost.Until(() => d.TailorMineIdForCheck != null);
                mine = await NorroRia.Storage.ActorStore.FindAsync(d.TailorMineIdForCheck!);
                // The saved actor is deleted right away, so storage holds no leftover actor for
                // other tests.
                NorroRia.Storage.ActorStore.Delete(mine!.Id);
            }
            finally { DemoPage.TailorNameForCheck = null; }
        });
        Assert.Equal(1, locks);
        Assert.False(savedFree);
        // Single asserts that exactly one save log line was written.
        var saved = lines.Single(l => l.StartsWith("[Tailor] OK 保存した mine_"));
        Assert.Contains("「Mine」", saved);
        Assert.Equal(("Mine", "sample_a1"), (mine!.Name, mine.BasedOn));
    }

    [Fact]
    public void APresentationScriptAndItsPdfPickedFromTheSceneListAreLockedOnTheFreeTierAndBecomeAScene()
    {
        // The script and deck live in a fresh temporary folder, whose paths are handed to the run
        // through ATOI_PICK_FILES below.
        var dir = Directory.CreateTempSubdirectory("script").FullName;
        File.WriteAllText(Path.Combine(dir, "plan.json"), DemoScriptTests.PresScript);
        File.Copy(DemoScriptTests.Pdf(2), Path.Combine(dir, "deck.pdf"));
        var shown = 0;
        string? opened = null;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] imported", async () =>
        {
            var d = await OnHost.OpenSceneAsync(DemoPage.DefaultSceneId);
            var before = TierLock.ShownCount;
            Press(d, "ScenePickButton");
            await PressShownAsync("scene_pick_from_script");
            // Here the lock shows only after the popup choice, later than the press, so the count
            // is polled instead of using PressLocked.
            await OnHost.Until(() => TierLock.ShownCount > before);
            shown = TierLock.ShownCount - before;
            Assert.Equal(Feature.PresCreate, TierLock.LastShown);
            // Closed before the paid press, or the next ShownAsync could find buttons on the stale
            // lock popup.
            await CloseLockAsync();

            OnHost.SetTier(Paid);
            Press(d, "ScenePickButton");
            await PressShownAsync("scene_pick_from_script");
            await PressShownAsync("script_create");
            await OnHost.Until(() => d.OpenSceneIdForCheck?.StartsWith("pres_") == true);
            opened = d.OpenSceneIdForCheck;

            // A deck without the script's slides makes no scene: the result offers only to close.
            File.Copy(DemoScriptTests.Pdf(3), Path.Combine(dir, "deck.pdf"), true);
            // Same pick path as before, but the deck file at the same path now holds the Pdf(3)
            // copy written just above.
            Press(d, "ScenePickButton");
            await PressShownAsync("scene_pick_from_script");
            await PressShownAsync("script_close");
        }, ("ATOI_PICK_FILES", string.Join(Path.PathSeparator, Path.Combine(dir, "plan.json"), Path.Combine(dir, "deck.pdf"))));
        Assert.Equal(1, shown);
        Assert.StartsWith("pres_", opened);
        Assert.Contains(lines, l => l.StartsWith("[Slides] 2 枚目 slides/deck.pdf の 2 ページ"));
        Assert.Contains(lines, l => l.StartsWith("[ScriptUI] 問題: ") && l.Contains("PDF"));
        Assert.Contains(lines, l => l.StartsWith("[ScriptUI] 結果の Popup：作れる False"));
    }

    [Fact]
    public void APresentationPackIsLockedOnTheFreeTierMadeOnThePaidOneAndOpenedByLinkOnceSigned()
    {
        // The file host is disposed when the test ends; the pack files and the signed copy are
        // served from its Files map.
        using var host = new DemoLiveTests.FileHost();
        var (root, rootSign) = DemoLiveTests.Key();
        // The fetch client keeps the test CA it was made with: made afresh, it takes this host's.
        typeof(NorroRia.Presentation.PresFetch).GetField("_client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        int locks = 0;
        string? refused = null, opened = null;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] packed", async () =>
        {
            // A face of the user's own, and the user's copy of pres_video_6 whose actor wears it:
            // the pack carries that actor apart.
            var face = Directory.CreateDirectory(Path.Combine(NorroRia.Storage.AppStoragePaths.Faces, "f00dface00000000000000000000cafe")).FullName;
            File.WriteAllText(Path.Combine(face, "face.json"), """{"faceId":"f00dface00000000000000000000cafe","displayName":"Mine"}""");
            // An 8×8 blank PNG is enough to give the face a base image file.
            using (var skin = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8)) SixLabors.ImageSharp.ImageExtensions.SaveAsPng(skin, Path.Combine(face, "face_base.png"));
            var scene = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scenes", "pres_video_6.scene.json")))!;
            scene["actors"]![0]!["appearance"]!["face"] = "f00dface00000000000000000000cafe";
            // The changed bundled scene is written into the user's scene folder, so OpenSceneAsync
            // opens the user's copy, whose first actor wears that face.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(NorroRia.Storage.SceneArchive.SceneDir("pres_video_6")).FullName, "scene.json"), scene.ToJsonString());
            var d = await OnHost.OpenSceneAsync("pres_video_6");
            Press(d, "ScenesButton");
            var before = TierLock.ShownCount;
            await PressShownAsync("scenes_pres_pack");
            // The lock appears after a press inside the scenes popup, so the count is polled, as
            // in the script test.
            await OnHost.Until(() => TierLock.ShownCount > before);
            locks = TierLock.ShownCount - before;
            Assert.Equal(Feature.PresPackage, TierLock.LastShown);
            await CloseLockAsync();

            OnHost.SetTier(Paid);
            if ((await ShownAsync("scenes_pres_split")).Text.EndsWith(Str.Pres_SplitActorsOff)) await PressShownAsync("scenes_pres_split");
            await PressShownAsync("scenes_pres_pack");
            var made = await OnHost.LineAsync("[PresPack] 包みを作った ");
            // The zip path is the text between the prefix and the full-width colon, for example
            // "[PresPack] 包みを作った C:\t\a.zip：…" gives "C:\t\a.zip".
            var zip = made["[PresPack] 包みを作った ".Length..made.IndexOf('：')];
            // Every file in the zip's folder is served, so the actor's pack beside the scene's
            // pack can be fetched too.
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(zip)!)) host.Files[Path.GetFileName(f)] = File.ReadAllBytes(f);
            // A signed copy of the same zip is made with the test root key and served as
            // signed.zip.
            host.Files["signed.zip"] = DemoLiveTests.Signed(host.Files[Path.GetFileName(zip)], root, rootSign);

            // The unsigned zip's link comes first and must be refused; the signed link follows and
            // must install and open.
            DemoPage.HandleIncomingLink(NorroRia.Presentation.PresLink.MakeScheme(host.Url(Path.GetFileName(zip))), "test");
            refused = await OnHost.LineAsync("[PresPack] 包みを拒んだ：");
            DemoPage.HandleIncomingLink(NorroRia.Presentation.PresLink.MakeScheme(host.Url("signed.zip"), "Signed"), "test");
            opened = await OnHost.LineAsync("[PresPack] リンクの包み：");
        }, ("EVSALIA_PACK_AUTOCONFIRM", "1"), ("EVSALIA_PACK_TEST_CA", host.Ca), ("ATOI_SIGN_TEST_ROOT", Convert.ToBase64String(root)));
        Assert.Equal(1, locks);
        Assert.Contains(lines, l => l.StartsWith("[PresPack] 包みを作った ") && l.Contains("演者の包み ") && !l.Contains("演者の包み なし"));
        Assert.Contains("unsigned", refused);
        Assert.Contains("installed", opened);
        Assert.Contains("開いた True", opened);
        // The actor's own pack came from beside the scene's, with the user's face.
        Assert.Contains(lines, l => l.StartsWith("[PresActor] a1：ok"));
    }

    [Fact]
    public async Task TheLiveIsLockedOnTheFreeTierAndOnThePaidOneAPhoneDrivesTheAvatarWhichStreamsToAnRtmpServer()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back for the stream URL.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int rtmp = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var got = new List<(byte Type, byte[] Body)>();
        var server = MediaTests.RtmpServer(listener, new List<string>(), got, _ => false);
        int locks = 0;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] received", async () =>
        {
            var d = await OnHost.OpenSceneAsync(DemoPage.DefaultSceneId);
            locks += PressLocked(d, "LiveRecvButton", Feature.Live);
            await CloseLockAsync();
            locks += PressLocked(d, "StreamStartButton", Feature.Live);
            await CloseLockAsync();

            OnHost.SetTier(Paid);
            Press(d, "LiveRecvButton");
            // The phone scans the link the QR shows; this machine has no home network address for
            // the link's hosts, so the phone takes its port and key and calls 127.0.0.1.
            var qr = typeof(DemoPage).GetField("_liveQrLink", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            // Polls the private QR link field through reflection until it holds a non-empty
            // string.
            await OnHost.Until(() => qr.GetValue(d) is string { Length: > 0 });
            var link = System.Web.HttpUtility.ParseQueryString(new Uri((string)qr.GetValue(d)!).Query);
            // The query parameter p is the port and k the key the phone sender connects with.
            var (port, key) = (int.Parse(link["p"]!), link["k"]!);
            // The phone runs on the thread pool, offering each landmark frame with a 60 ms pause
            // between them, while the host keeps running the page.
            var phone = Task.Run(async () =>
            {
                var assets = MotionTests.Assets();
                var video = MotionTests.Landmarks(assets.Rig, 60, 120);
                await using var sender = new NorroRia.LiveNet.LiveSender("127.0.0.1", port, key, "phone",
                    """{"schema":"atoi-live-1","width":512,"height":512,"fps":30}""") { CountdownSeconds = 0 };
                sender.Start();
                foreach (var f in video.Frames)
                {
                    sender.Offer(new NorroRia.Motion.Live.LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World },
                        new Dictionary<string, double>(), new NorroRia.Motion.Live.LiveWire.NetTimes());
                    await Task.Delay(60);
                }
            });
            // Once the avatar moves, the user picks the low voice and streams it, answering yes.
            await OnHost.LineAsync("[L3] 校正が終わった");
            Press(d, "StreamVoiceLowButton");
            Press(d, "StreamStartButton");
            // The stream asks for confirmation first; the test waits for the box to show before
            // pressing yes.
            await OnHost.Until(() => d.FindByName<VisualElement>("StreamConfirmBox").IsVisible);
            Press(d, "StreamConfirmYesButton");
            // Awaiting the phone makes sure every frame was offered before the live is stopped.
            await phone;
            // The user stops the live with a long hold.
            await OnHost.LineAsync("[L3] カメラの接続が終わった");
            // Holds the stop button for 2.3 seconds in simulation.
            await d.FindByName<NorroRia.Ui.HoldButton>("LiveStopHold").SimulateHoldAsync(2.3);
            await OnHost.LineAsync("[LiveL3] A 受けた");
            await OnHost.LineAsync("[LiveStream] S 配信（止めた）");
        }, ("EVSALIA_LIVE_PREP", "0"), ("ATOI_STREAM_URL", $"rtmp://127.0.0.1:{rtmp}/live2/k3y"));
        // Waits at most 10 seconds for the server task, then stops the listener either way.
        await Task.WhenAny(server, Task.Delay(TimeSpan.FromSeconds(10)));
        listener.Stop();

        Assert.Equal(2, locks);
        // The solved pose reached the avatar once the loop had calibrated.
        var recv = lines.First(l => l.StartsWith("[LiveL3] A 受けた"));
        // Group 1 is the received count and group 2 the applied count; for "受けた 42・当てた 40" they
        // are 42 and 40, and both must be above zero.
        var n = System.Text.RegularExpressions.Regex.Match(recv, @"受けた (\d+)・当てた (\d+)");
        Assert.True(int.Parse(n.Groups[1].Value) > 0 && int.Parse(n.Groups[2].Value) > 0, recv);
        // The voice the Create page shows is the one the stream speaks with; video and sound reached the server.
        Assert.Contains(lines, l => l.Contains("始めた：") && l.Contains("声 low"));
        // In RTMP, message type 8 is audio and 9 is video, so both media kinds must have reached
        // the server.
        lock (got) Assert.True(got.Any(m => m.Type == 9) && got.Any(m => m.Type == 8), string.Join(",", got.Select(m => m.Type)));
    }

    [Fact]
    public void ASetBuiltFromTheAssetsHubIsLockedOnTheFreeTierAndSavedAsAMySetOnThePaidOne()
    {
        int locks = 0;
        NorroRia.Storage.MySetStore.MySet? saved = null;
        OnHost.RunProgram(null, "[PaidJobsTests] set saved", async () =>
        {
            var hub = await OnHost.GoToAsync<AssetHubPage>("//assets");
            var before = TierLock.ShownCount;
            // On the free tier, opening a new set build must show the SetAndEdit lock instead of
            // opening the build.
            await hub.OpenSetBuildAsync("set:new:room_plain");
            locks = TierLock.ShownCount - before;
            Assert.Equal(Feature.SetAndEdit, TierLock.LastShown);
            await CloseLockAsync();

            OnHost.SetTier(Paid);
            await hub.OpenSetBuildAsync("set:new:room_plain");
            // The build opens on DemoPage; the test waits for its ready flag before saving.
            await OnHost.Until(() => DemoPage.Instance?.SetBuildReadyForCheck == true);
            var d = DemoPage.Instance!;
            DemoPage.MySetNameForCheck = "My room";
            try
            {
                // The set build is saved with the same TailorSaveButton the actor tailoring uses.
                Press(d, "TailorSaveButton");
                await OnHost.Until(() => d.SetBuildMineIdForCheck != null);
                saved = NorroRia.Storage.MySetStore.Find(d.SetBuildMineIdForCheck);
                // The saved set is deleted right away, so storage holds no leftover set.
                NorroRia.Storage.MySetStore.Delete(saved.Id);
            }
            finally { DemoPage.MySetNameForCheck = null; }
        });
        Assert.Equal(1, locks);
        Assert.Equal("My room", saved!.Name);
    }
}
