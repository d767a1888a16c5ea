// The start: the program launched as the README's start command does, headless on the host
// stand-in; it shows Home (the studio cards and the learn row) and ends cleanly on "quit". The
// shell's own audit ("mode-check") reads its routes and the free tier's locks from such a run.
using Xunit;

namespace NorroRia.Tests;

public class StartTests
{
    [Fact]
    public void TheProgramStartsOnHomeAndEndsOnQuit()
    {
        // With no variables set this is a plain start, and the log line of Home's learn row shows
        // that Home is up before quit is sent.
        using var run = new AppRun();
        run.WaitFor("[Learn]", 60);
        // Quit hands back the program's exit code, and a clean end must give 0.
        Assert.Equal(0, run.Quit());
        var lines = run.Lines;
        Assert.Contains(lines, l => l.StartsWith("[Studio] カード 5 枚：Talk・Song・Presentation・Live・AR"));
        Assert.Contains(lines, l => l.StartsWith("[Lifecycle]"));
        Assert.Contains(lines, l => l.StartsWith("[AppLog] ふつうに終わる"));
    }

    [Fact]
    public void TheShellHasNoDeveloperRoutesAndTheFreeTierShowsTheLockOnACreatorStart()
    {
        // A fresh data home that holds one user scene, my_talk, with genre talk, so the Talk board
        // gets a button for it (checked as sheet_talk_scene_my_talk below).
        var data = Directory.CreateTempSubdirectory("data").FullName;
        var scene = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "my_talk")).FullName;
        File.WriteAllText(Path.Combine(scene, "scene.json"), """{"genre":"talk"}""");
        using var run = new AppRun(("EVSALIA_AUTORUN", "mode-check"), ("XDG_DATA_HOME", data));
        // All the later checks read the log collected up to this last step's line.
        run.WaitFor("[ModeCheck] OK [段] 板の sheet_talk_template を押すと案内が出た", 75);
        run.Quit();
        var lines = run.Lines;
        // Only the first Chrome line is checked, so the shell must open on Home.
        Assert.StartsWith("[Chrome] home：", lines.First(l => l.StartsWith("[Chrome] ")));
        Assert.Contains("[ModeCheck] OK 開発用の頁の道 0 本（0 本が正しい）", lines);
        // Each of these five routes must be reported as unreachable in the store build.
        foreach (var route in new[] { "motion", "rbfxTest", "facialExpressionCapture", "poseDetection", "hairSet" })
            Assert.Contains($"[ModeCheck] OK ストアの版で //{route} へは移れない", lines);
        Assert.Contains(lines, l => l.StartsWith("[ModeCheck] OK [段] 札の 2 つの形の読み 16 通りが正しい"));
        Assert.Contains(lines, l => l.StartsWith("[Studio] 板「Talk」：ボタン 5（") && l.EndsWith("sheet_talk_sample_demo_narrated／sheet_talk_scene_my_talk）"));
        Assert.Contains("[ModeCheck] OK [段] 板のボタン sheet_talk_template：錠（正しい）", lines);
        Assert.Contains("[ModeCheck] OK [段] 板のボタン sheet_talk_open：錠なし（正しい）", lines);
        Assert.Contains(lines, l => l.StartsWith("[Tier] 錠の案内：CreateScene（Creator から、今は Free）"));
        Assert.DoesNotContain(lines, l => l.StartsWith("[ModeCheck] NG"));
    }

    [Fact]
    public void TheExceptionTestStoresOneReportPerSafeStepAndListsThem()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "ex-test"));
        run.WaitFor("[ExTest] ===== 終わり", 60);
        run.Quit();
        foreach (var step in new[] { "caught", "faf", "task", "sync" })
            Assert.Contains($"[ExTest] {step}：この起動で溜めた 1 件", run.Lines);
        // The report list is kept under tmp, beside the data home's parent folder, one report per
        // tab-separated row.
        var list = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(run.DataHome)!, "tmp", "atoi_ex_test", "default", "list.tsv"));
        // Four steps are named above, yet the list must hold five rows.
        Assert.Equal(5, list.Length);
        // The third tab-separated field of one row must name the unobserved task exception event.
        Assert.Contains(list, l => l.Split('\t')[2] == "TaskScheduler.UnobservedTaskException");
    }
}
