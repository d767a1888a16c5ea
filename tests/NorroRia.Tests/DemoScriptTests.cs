// Tests of the Create screen (DemoPage) making and handing on scenes, each through the page's own
// self-check from the start on the host and engine stand-ins: a scene made from a talk script (with
// its voices' credits), a scene saved, an export shared on the host's share sheet, and a presentation link taken
// from the host's "open URL" whose pack cannot be fetched; and the way back home, after which Home starts
// the next scene; a lesson played from the studio; and the scenes list.
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace NorroRia.Tests;

public class DemoScriptTests
{
    private static AppRun Run(string mode, params (string, string)[] env) =>
        new([("EVSALIA_AUTORUN", "demo-" + mode), ("ATOI_AUTORUN", "demo-" + mode), .. env]);

    /// <summary>A file of the text in a folder of its own.</summary>
    private static string Write(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("script").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A PDF of blank 160×90 pages.</summary>
    internal static string Pdf(int pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => i + " 0 R"))}] /Count {pages} >>" };
        objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 160 90] >>", pages));
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (o, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").AppendJoin("", offsets.Select(o => $"{o:D10} 00000 n \n"));
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Write("deck.pdf", sb.ToString());
    }

    internal const string PresScript = """
        {"schema":"atoi-script-3","title":"Plan","slides":[{"title":"One"},{"title":"Two"}],
         "lines":[{"text":"はじめます。","slide":1},{"text":"次です。","slide":2}]}
        """;

    [Fact]
    public void ATalkScriptBecomesASceneOfItsCastAndTheCreditsOfTheirVoicesAreShown()
    {
        var script = Write("talk.json", """
            {"schema":"atoi-script-4","title":"Hello","cast":[{"actor":"a1","name":"Mia"}],
             "lines":[{"actor":"a1","text":"本を読みます。"},{"actor":"a2","text":"そうですか。","gaze":"a1"}]}
            """);
        using var run = Run("talk-import", ("ATOI_SCRIPT_FILE", script));
        run.WaitFor("[TalkImport] ===== 終了", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[TalkUI] 自動確認：Popup は出ていた True・作って開くを押す"));
        Assert.Contains(run.Lines, l => l.StartsWith("[TalkImport] 開けた True"));
        var scene = JsonNode.Parse(File.ReadAllText(Path.Combine(run.DataHome, "NorroRia", "scenes", "talk_script_import", "scene.json")), null,
            new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        Assert.Equal(["a1", "a2"], scene["actors"]!.AsArray().Select(a => (string?)a!["id"]));
        Assert.Contains("[VoiceCredits] talk_script_import：VOICEVOX:栗田まろん", run.Lines);
    }

    [Fact]
    public void AnOlderSceneSavedWithItsShootingFieldsGoesUnderANewNameWithItsTake()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "scenes", "demo_narrated.scene.json");
        var old = File.ReadAllText(bundled).Replace("atoi-scene-2", "atoi-scene-1");
        var data = Directory.CreateTempSubdirectory("data").FullName;
        var scenes = Path.Combine(data, "NorroRia", "scenes");
        // The page keeps a copy the user changed (here: written in the older schema) as it is.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(scenes, "demo_narrated")).FullName, "scene.json"), old);
        using var run = Run("restart", ("XDG_DATA_HOME", data));
        run.WaitFor("[Restart] 場面 ", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Save] 場面「demo_narrated_set1」を書いた（-1 の「demo_narrated」は上書きせず別に保存。写したもの：narration.wav"));
        Assert.Equal("atoi-scene-2", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(scenes, "demo_narrated_set1", "scene.json")))!["schema"]);
        Assert.True(File.Exists(Path.Combine(scenes, "demo_narrated_set1", "narration.wav")));
        Assert.Equal(old, File.ReadAllText(Path.Combine(scenes, "demo_narrated", "scene.json")));
    }

    [Fact]
    public void AnExportedVideoIsHandedToTheShareSheet()
    {
        using var run = Run("export-ui", ("EVSALIA_EXPORT_SHARE", "1"));
        run.WaitFor("[ExportUI] ===== 動画にする（画面の経路）終了", 60);
        run.Quit();
        var shared = run.Lines.Single(l => l.StartsWith("[Host] share file: "))["[Host] share file: ".Length..];
        Assert.EndsWith("atoi_demo_narrated_9x16_720p.mp4", shared);
        Assert.True(new FileInfo(shared).Length > 0);
        Assert.Contains(run.Lines, l => l.StartsWith("[ExportUI] 共有シート OK"));
    }

    [Fact]
    public void APresentationLinkWhosePackCannotBeFetchedAndWasNeverReceivedIsRefused()
    {
        using var run = new AppRun();
        run.WaitFor("[Studio] カード ", 60);
        // Nothing listens on port 1: the Create page takes the link, its fetch fails, and with no
        // copy received before there is nothing to open instead.
        run.Send("open pocketactor://p?u=https%3A%2F%2F127.0.0.1%3A1%2Fp.zip&t=Deck");
        var refused = run.WaitFor("[Demo] NG: The presentation was refused: ", 60);
        run.Quit();
        Assert.Contains("[PresPack] リンクの包みを落とす：https://127.0.0.1:1/p.zip（scheme・手元に なし）", run.Lines);
        Assert.Contains(run.Lines, l => l.StartsWith("[PresPack] 包みを落とせない：network"));
        Assert.Contains("Connection refused", refused);
    }

    [Fact]
    public void BackHomeFromTheCreatePageLetsHomeStartTheNextScene()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "studio-entry"), ("ATOI_AUTORUN", "studio-entry"));
        run.WaitFor("[Studio] 頼み「song:sample:idol_chorus」の後", 120);
        run.Quit();
        // The ← takes the page off the window (its engine stops), and Home, shown again, starts the next scene.
        Assert.Contains(run.Lines, l => l.StartsWith("[RbfxHost] DemoPage Unloaded"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Studio] 頼み「song:sample:idol_chorus」の後：開いた idol_chorus"));
    }

    [Fact]
    public void ALessonOpensOnTheCreatePagePlaysToItsEndAndGoesBackToTheStudio()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "learn-check"), ("ATOI_AUTORUN", "learn-check"));
        run.WaitFor("[LearnCheck] ===== 終わり", 90);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[LearnCheck] OK 1. スタジオから learn_face：開いた learn_face（f3s_self_intro"));
        Assert.Contains(run.Lines, l => l.StartsWith("[LearnCheck] OK learn_face：押さずに最後まで流れた"));
        Assert.Contains(run.Lines, l => l.StartsWith("[LearnCheck] OK learn_wear：← でスタジオへ"));
    }

    [Fact]
    public void TheScenesButtonListsTheUsersSceneAndTheFreeTierLocksItsDuplicate()
    {
        using var run = Run("scenes-ui");
        run.WaitFor("[ScenesUI] ===== 場面の一覧の確認 終了", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Scenes] 一覧を組んだ：") && l.Contains("自分の場面 1 件のうち 1"));
        Assert.Contains("[Tier] 錠の案内：CreateScene（Creator から、今は Free）", run.Lines);
        Assert.False(Directory.Exists(Path.Combine(run.DataHome, "NorroRia", "scenes", "f3s_self_intro_複製")));
    }
}
