// Tests of the Create screen (DemoPage): its own self-checks run from the start on the host and
// engine stand-ins (a bundled scene opened, its stills taken along the timeline, a take placed
// from a WAV, a video slide played to its end, a look picked from its cards, an actor seated on the
// set's chair, a seated scene left mid-bake and reopened), and the scene list's classes the page
// calls in-process.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Maui;
using NorroRia.Motion;
using NorroRia.Pages;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Most tests start the app through AppRun with an autorun mode and environment pairs, wait for the
/// self-check's closing log line (WaitFor returns the matched line), call Quit, and then assert on
/// the logged lines and on files the run left under its data folder. The last three tests call
/// SceneArchive and SceneTemplate in-process, each first calling AppleEssentials.Install with a new
/// MainLoop.
/// </summary>
public class DemoTests
{
    /// <summary>
    /// Both autorun variables get the same value, "demo-" plus the mode, so Run("open-ui") sets
    /// each to "demo-open-ui". Extra pairs are appended after these two.
    /// </summary>
    private static AppRun Run(string mode, params (string, string)[] env) =>
        new([("EVSALIA_AUTORUN", "demo-" + mode), ("ATOI_AUTORUN", "demo-" + mode), .. env]);

    /// <summary>
    /// Resolves a bundled scene file in the scenes folder beside the test binaries, so no test
    /// writes into the app's data folder to read one.
    /// </summary>
    private static string Bundled(string file) => Path.Combine(AppContext.BaseDirectory, "scenes", file);

    [Fact]
    public void ABundledSceneOpensAsTheOpenButtonOpensIt()
    {
        using var run = Run("open-ui");
        // The closing line must carry the opened title, which shows the open reached the same end
        // the button does.
        Assert.Contains("終了：Opened \"Narrated sample\"", run.WaitFor("[OpenUi] ===== ボタンと同じ道で開く 終了", 60));
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Audio] 鳴らす部品 1「narration」：0.000〜29.500 秒"));
    }

    [Fact]
    public void ASceneAndItsSoundPlayToTheEndAndAgainAfterRewinding()
    {
        using var run = Run("audio");
        run.WaitFor("[AudioCheck] ===== 録音の確認 終了", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[AudioCheck] 通し：0.000 秒から") && l.EndsWith("場面の 30.000 秒まで"));
        // Exactly two starts from scene time 0.000 are expected: one for the first full play and
        // one after rewinding.
        Assert.Equal(2, run.Lines.Count(l => l.StartsWith("[Audio] 鳴らし始めた「narration」：場面 0.000 秒")));
    }

    [Fact]
    public void TheSceneIsPosedAlongItsTimelineAndShot()
    {
        using var run = Run("scene");
        // Waits for the line that names how many stills were written and where, not for a fixed
        // closing line.
        var saved = run.WaitFor(l => l.StartsWith("[SceneCheck]") && l.Contains(" 枚を "), 90);
        run.Quit();
        // The folder sits between the 4-character marker " 枚を " and the last " に保存". For "... 12
        // 枚を /tmp/s に保存", IndexOf finds the marker, +4 skips it, and the slice yields "/tmp/s".
        var dir = saved[(saved.IndexOf(" 枚を ") + 4)..saved.LastIndexOf(" に保存")];
        // At least one still must carry "_t26.2_" in its name. Any other stills in the folder do
        // not satisfy this.
        Assert.NotEmpty(Directory.GetFiles(dir, "*_t26.2_*.png"));
    }

    [Fact]
    public void ATakeFromAWavIsPlacedAndTimesTheCaptions()
    {
        // The WAV given through EVSALIA_RECORD_WAV is taken as the recorded take for the scene
        // named by EVSALIA_SCENE.
        using var run = Run("record", ("EVSALIA_SCENE", "my_talk"), ("EVSALIA_RECORD_WAV", Bundled("demo_narrated.narration.wav")));
        var dir = Path.Combine(run.DataHome, "NorroRia", "scenes", "my_talk");
        // Seeds "my_talk" under this run's DataHome with the bundled narrated scene, so the record
        // check has a scene.json to place the take into.
        Directory.CreateDirectory(dir);
        File.Copy(Bundled("demo_narrated.scene.json"), Path.Combine(dir, "scene.json"));
        run.WaitFor("[Record] ===== 録音の確認 終わり", 60);
        run.Quit();
        // The placed take is copied into the scene's own folder as narration.wav.
        Assert.True(File.Exists(Path.Combine(dir, "narration.wav")));
        // The caption line's spacing is part of the match, so a change in the log's number format
        // fails the test even if the timing is right.
        Assert.Contains(run.Lines, l => l.Contains("caption narration/s2   3.80〜  7.00秒"));
    }

    [Fact]
    public void AVideoSlidePlaysToItsEndOnTheWallClockAndTheSceneComesBack()
    {
        using var run = Run("video-slides");
        run.WaitFor("[Video] ===== 動画のスライドの確認 終わり", 90);
        run.Quit();
        // All three checks read the same log: the slide ended and hid the video, its seconds were
        // measured on the wall clock, and the summary reports zero failures.
        Assert.Contains(run.Lines, l => l.StartsWith("[Video] OK ") && l.Contains("終わりで 3D に戻り動画を隠した"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Video] OK ") && l.Contains("秒を壁時計"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Video] 結果 OK") && l.EndsWith("NG 0"));
    }

    [Fact]
    public void TimelineEditsOnATemplateSceneAreUndoneAndRedoneToTheSameFile()
    {
        using var run = Run("edit");
        run.WaitFor("[Edit] ===== 編集の土台の確認 終了", 60);
        run.Quit();
        // Snapshot 0 of the file must match the template's original. Each later assertion compares
        // the file byte for byte with a numbered snapshot.
        Assert.Contains(run.Lines, l => l.StartsWith("[Edit] 0 番のファイルの形はひな形の元のファイルと中身が同じ"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Edit] 操作 10 回のうち受け入れ 10"));
        // After ten undos the file equals snapshot 0, and one more undo is refused with "It cannot
        // go any earlier."
        Assert.Contains(run.Lines, l => l.StartsWith("[Edit] 取り消し 10 回のうち戻った 10：ファイルが 0 番とバイトまで同じ") && l.Contains("It cannot go any earlier."));
        Assert.Contains(run.Lines, l => l.StartsWith("[Edit] やり直し 10 回のうち進んだ 10：ファイルが 10 番とバイトまで同じ"));
        // Eight further attempted operations must leave the file unchanged.
        Assert.Contains(run.Lines, l => l.StartsWith("[Edit] 8 件を起こそうとした後：ファイルが変わらない"));
    }

    [Fact]
    public void APickedCardLooksAsTheSceneOpenedWithThatLook()
    {
        using var run = Run("pick");
        run.WaitFor("[Pick] ===== 終わり =====", 90);
        run.Quit();
        // A sample actor's makeup from the bundled starter.
        Assert.Contains(run.Lines, l => l.StartsWith("[Pick] OK makeup カードとその形で開き直した画の差"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Pick] カード body「h165_slender」") && l.Contains("体 h165_slender・Body switched"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Pick] OK body カードとその体型で開いた画の差"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Pick] OK チップ 画質：Fast 720p"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Pick] OK 行「") && l.Contains("を押して開いた場面"));
    }

    [Fact]
    public void AnActorSeatedOnTheSetsChairStaysThereWhenMoved()
    {
        // The check opens the narrated sample, which stands; the user's copy of it here is the
        // aligned sample, which sits.
        var data = Directory.CreateTempSubdirectory("data").FullName;
        // A fresh XDG_DATA_HOME holds the aligned sample as the user's "demo_narrated". The check
        // opens it by that name and so gets the seated version.
        File.Copy(Bundled("demo_narrated_aligned.scene.json"), Path.Combine(Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "demo_narrated")).FullName, "scene.json"));
        using var run = Run("set", ("ATOI_SET_EDITOR", "1"), ("XDG_DATA_HOME", data));
        run.WaitFor("[Place] ===== 終わり =====", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Sit] h165_muscular が chair1/seat に座る：椅子 chair_wood"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Place] h165_muscular：立ち位置 x -0.70m・z +0.20m・向き +20°") && l.Contains("判定 立てる"));
        // Holding "right" must stop with the refusal message rather than move the seated actor.
        Assert.Contains(run.Lines, l => l.StartsWith("[SetEdit] h165_muscular：「右へ」を押し続けた：") && l.EndsWith("止まった「A sitting actor cannot be moved.」"));
    }

    [Fact]
    public void ASeatedSceneLeftMidBakeGoesHomeAndReopensToItsFullBake()
    {
        // ATOI_MIDWORK selects the bake stage to leave mid-work. The timeout is 180 seconds, and
        // the summary must count 7 passes and 0 failures.
        using var run = new AppRun(("EVSALIA_AUTORUN", "midwork"), ("ATOI_AUTORUN", "midwork"), ("ATOI_MIDWORK", "bake"));
        Assert.StartsWith("[Midwork] まとめ：OK 7・NG 0", run.WaitFor("[Midwork] まとめ", 180));
    }

    [Fact]
    public void TheCameraOrbitsTheSceneAndAnItemGoesOnAndOff()
    {
        using var run = Run("shell");
        run.WaitFor("[Shell] ===== 殻の確認 終了", 60);
        run.Quit();
        // The screenshot folder is read from the single line after "[Shell] 画面 → ". Single throws
        // if that line is missing or repeated.
        var dir = run.Lines.Single(l => l.StartsWith("[Shell] 画面 → "))["[Shell] 画面 → ".Length..];
        Assert.Contains(run.Lines, l => l.StartsWith("[Shell] 品目を「glasses」へ：OK"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Shell] 品目を「なし」へ：OK"));
        // The folder must hold the still whose file name is exactly "t08.5_full_body_az180.png".
        Assert.True(File.Exists(Path.Combine(dir, "t08.5_full_body_az180.png")));
    }

    [Fact]
    public void TheActorCheckWithNoStepsNamedRunsItsFastStoreStep()
    {
        // Only the list of cases is served: the check opens its packs over plain http, which the
        // app refuses before fetching, so the opens log where they go and nothing more.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port. The number is read, the listener is
        // stopped, and HttpListener reuses the port.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var cases = Encoding.UTF8.GetBytes("""{"actor":{"face":"f1","fallback_face":"f0","cases":{"ok":"ok.zip"}}}""");
        // The background task answers exactly one request with the cases JSON and then closes the
        // response. Any later request gets no answer.
        _ = Task.Run(async () => { var ctx = await http.GetContextAsync(); await ctx.Response.OutputStream.WriteAsync(cases); ctx.Response.Close(); });
        // ATOI_PACK_BASE points the check at this listener, so the case file "ok.zip" resolves to
        // the base URL plus that name.
        using var run = Run("pres-actor", ("ATOI_PACK_BASE", $"http://127.0.0.1:{port}/"));
        run.WaitFor("[PresActor] ===== 演者の確認 終わり", 90);
        run.Quit();
        // Only the logged download target is checked, i.e. the base URL followed by ok.zip.
        Assert.Contains(run.Lines, l => l.StartsWith($"[PresPack] リンクの包みを落とす：http://127.0.0.1:{port}/ok.zip"));
    }

    [Fact]
    public void TheModestyGuardCountsNoBareFrameWhileTheEngineTicks()
    {
        var outDir = Directory.CreateTempSubdirectory("nudity").FullName;
        // ATOI_NUDITY_AUDIT turns the audit on and ATOI_NUDITY_OUT names where it writes. The
        // 240-second wait is the longest in this class.
        using var run = Run("nudity", ("ATOI_NUDITY_AUDIT", "1"), ("ATOI_NUDITY_OUT", outDir));
        run.WaitFor("[Nudity] ===== 終わり", 240);
        run.Quit();
        // The guard counts each frame with a body it sees before a tick; none is bare.
        Assert.Contains(run.Lines, l => l.StartsWith("[Nudity] 表 服なし") && int.Parse(l.Split('\t')[3]) > 0);
        Assert.Contains(run.Lines, l => l.StartsWith("[Nudity] まとめ：裸のコマ 合計 0"));
    }

    [Fact]
    public async Task EveryBundledSceneIsListedReadable()
    {
        AppleEssentials.Install(new MainLoop());
        // The second argument is 0, and the second item of the returned pair is discarded.
        var (entries, _) = await SceneArchive.ListAsync(DemoPage.BundledScenes, 0);
        // The entries must come back in the same order as DemoPage.BundledScenes, one per id.
        Assert.Equal(DemoPage.BundledScenes, entries.Select(e => e.Id));
        // A narrated scene's length is known once its take is copied; the rest have theirs.
        Assert.All(entries, e => Assert.True(e.LengthSeconds > 0 || e.LengthApprox, e.Id + ": " + e.Note));
        Assert.Equal("pres", entries.Single(e => e.Id == "pres_video_6").Genre);
    }

    [Fact]
    public async Task ASceneGoesOutAsAZipAndComesBackUnderAFreeName()
    {
        AppleEssentials.Install(new MainLoop());
        // An 8-hex-digit random id keeps each run's scene folder apart from the others.
        var id = "zip_" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(SceneArchive.SceneDir(id));
        File.Copy(Bundled("demo_narrated.scene.json"), Path.Combine(SceneArchive.SceneDir(id), "scene.json"));
        File.Copy(Bundled("demo_narrated.narration.wav"), Path.Combine(SceneArchive.SceneDir(id), "narration.wav"));
        var motions = await MotionLibrary.LoadAllAsync();
        var zip = await SceneArchive.ExportAsync(id, motions, [], DateTime.Now, "test");
        // The count of 2 matches the two files copied in: scene.json and narration.wav.
        Assert.Equal(2, zip.Files);
        var back = await SceneArchive.ImportAsync(zip.ZipPath, motions, [], DemoPage.BundledScenes);
        Assert.Null(back.Refusal);
        // The exported scene's folder still exists, so the import must pick a different id. It
        // must also bring narration.wav along.
        Assert.NotEqual(id, back.SceneId);
        Assert.True(File.Exists(Path.Combine(SceneArchive.SceneDir(back.SceneId!), "narration.wav")));
        // A bundled id is reported as NameProblem.Bundled by CheckName.
        Assert.Equal(SceneArchive.NameProblem.Bundled, SceneArchive.CheckName("demo_narrated", DemoPage.BundledScenes, null));
    }

    [Fact]
    public async Task ATemplateMakesASceneWithItsFieldsFilledIn()
    {
        AppleEssentials.Install(new MainLoop());
        var problems = new List<string>();
        // The "talk_intro" template is filled with name "Aoi" and like "tea". Any problems found
        // are added to the list, which must stay empty.
        var id = await SceneTemplate.CreateSceneAsync("talk_intro", new Dictionary<string, string> { ["name"] = "Aoi", ["like"] = "tea" },
            null, false, DateTime.Now, problems);
        Assert.Empty(problems);
        var scene = ScenePlayer.Parse(File.ReadAllText(Path.Combine(SceneTemplate.SceneDir(id!), "scene.json")));
        // FillFields puts the template's field values into each line, so the two lines read with
        // "Aoi" and "tea" in place.
        Assert.Equal(["はじめまして、Aoiです。", "teaが好きです。"], scene.Audio.Single().Lines.Select(l => ScenePlayer.FillFields(l.Text, scene.Template!.Fields)));
    }
}
