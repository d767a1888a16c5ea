// Jobs of Home, the actor hub, the workshop and live capture run from the program's start, each up
// to its result: a borrow from Home and its undo, the monkey run in its own workspace, the
// face-capture row, a live take recorded and replayed, and the
// garment shots written as pictures, and an export copied into the user's Videos folder.
using System.Net;
using System.Net.Sockets;
using NorroRia.LiveNet;
using NorroRia.Motion.Live;
using Xunit;

namespace NorroRia.Tests;

public class StartJobsTests
{
    [Fact]
    public void APartBorrowedFromHomeIsAppliedAndUndone()
    {
        using var run = new AppRun(("ATOI_AUTORUN", "studio-import"), ("EVSALIA_AUTORUN", "studio-import"));
        run.WaitFor("[ImportCheck] OK 借りる前に戻した", 120);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Import] 借りた：元 idol_chorus"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Import] 借りる前に戻した") && l.EndsWith("OK"));
    }

    [Fact]
    public void TheMonkeyRunsInItsOwnWorkspace()
    {
        using var run = new AppRun(("ATOI_AUTORUN", "monkey"), ("EVSALIA_AUTORUN", "monkey"),
            ("ATOI_MONKEY_STEPS", "3"), ("ATOI_MONKEY_SEED", "7"), ("ATOI_MONKEY_TAG", "start_jobs"));
        run.WaitFor("[Monkey] ===== 終わり", 90);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Monkey] 作業場所：移した AppData " + Path.Combine(run.DataHome, "NorroRia", "_monkey")));
        Assert.Contains(run.Lines, l => l.StartsWith("[Monkey] まとめ：種 7・タグ start_jobs") && l.Contains("・3 手"));
    }

    [Fact]
    public void TheActorHubsFaceCaptureRowOpensTheFacePage()
    {
        using var run = new AppRun();
        run.WaitFor("[Learn] スタジオの列", 60);
        run.Send("tap tab_actor");
        run.WaitFor("[ActorList] 見本", 30);
        run.Send("tap actor_faceLandmarker");
        run.WaitFor("[FacePage] 配置", 30);
        run.Quit();
        Assert.Contains("[Chrome] faceLandmarker：上の帯だけ", run.Lines);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task ALiveTakeIsRecordedAndReplayedOnTheCreatePage()
    {
        int port = FreePort();
        string take;
        using (var desk = new AppRun(("EVSALIA_AUTORUN", "demo-live-recv"), ("ATOI_AUTORUN", "demo-live-recv"),
            ("EVSALIA_SCENE", "demo_narrated"), ("ATOI_LIVE_RECV_KEY", "k3y"), ("ATOI_LIVE_RECV_PORT", port.ToString()),
            ("ATOI_LIVE_SECONDS", "8"), ("EVSALIA_LIVE_PREP", "0")))
        {
            desk.WaitFor("[L3] 受け口を開いた", 60);
            var assets = MotionTests.Assets();
            var video = MotionTests.Landmarks(assets.Rig, 60, 60);
            // The phone sends its header and frames in the recording's own lines.
            await using (var phone = new LiveSender("127.0.0.1", port, "k3y", "phone",
                LiveRecordWriter.HeaderLine(30, 512, 512, "phone")) { CountdownSeconds = 0 })
            {
                phone.Start();
                foreach (var f in video.Frames)
                {
                    phone.Offer(new LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World }, new Dictionary<string, double>(), new LiveWire.NetTimes());
                    await Task.Delay(30);
                }
            }
            take = desk.WaitFor("[LiveL3] E 受けた記録 ", 60)["[LiveL3] E 受けた記録 ".Length..].Split('・')[0];
            desk.Quit();
        }
        using var replay = new AppRun(("EVSALIA_AUTORUN", "demo-live"), ("ATOI_AUTORUN", "demo-live"),
            ("ATOI_SCENE", "demo_narrated"), ("ATOI_LIVE_REC", take));
        replay.WaitFor("[LiveL1] ===== ライブ L-1 その場の当て 終了", 120);
        replay.Quit();
        Assert.DoesNotContain(replay.Lines, l => l.StartsWith("[LiveL1] NG") || l.StartsWith("[LiveL1] 例外"));
        Assert.Matches(@"：[1-9]\d* コマ・30fps・512×512", replay.Lines.Single(l => l.StartsWith("[LiveL1] 記録 ")));
    }

    [Fact]
    public void ASkirtIsDrapedUntilItHangs()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "garment-save"), ("ATOI_AUTORUN", "garment-save"), ("ATOI_GARMENT", "skirt"));
        var settled = run.WaitFor("[GarmentSave] 収束した", 120);
        run.Quit();
        // A skirt has no torso module: it hangs free and settles by its net change of shape after
        // seconds of fall, not by one quiet frame.
        var sim = System.Text.RegularExpressions.Regex.Match(settled, @"正味の形の変化.*sim([\d.]+)秒");
        Assert.True(sim.Success, settled);
        Assert.True(double.Parse(sim.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 2, settled);
    }

    [Fact]
    public void GarmentShotsWriteTheirPictures()
    {
        var home = Directory.CreateTempSubdirectory("home").FullName;
        using var run = new AppRun(("EVSALIA_AUTORUN", "garment-shots"), ("ATOI_AUTORUN", "garment-shots"), ("HOME", home));
        var saved = run.WaitFor(l => l.StartsWith("[GarmentSave] ") && l.Contains(" 枚を "), 120);
        run.Quit();
        Assert.StartsWith("[GarmentSave] 6 枚を ", saved);
        var dir = saved.Split(" 枚を ")[1].Split(" に保存")[0];
        Assert.Equal(6, Directory.GetFiles(dir, "*.png").Length);
    }

    [Fact]
    public void AnExportIsCopiedIntoTheUsersVideosFolder()
    {
        // A home without a Movies folder yet: the copy goes inside it, not into the working folder.
        var home = Directory.CreateTempSubdirectory("home").FullName;
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-export-ui"), ("ATOI_AUTORUN", "demo-export-ui"),
            ("EVSALIA_EXPORT_SAVE", "1"), ("HOME", home));
        var saved = run.WaitFor("[ExportUI] 写真に保存", 120);
        run.Quit();
        Assert.Contains("）OK（", saved);
        Assert.True(File.Exists(Path.Combine(home, "Videos", "PocketActor", "atoi_demo_narrated_9x16_720p.mp4")), saved);
    }
}
