// Tests of the Home (studio) page through its own self-checks (ATOI_AUTORUN): the genre sheets and
// the start they hand to the Create page, the import sheet, the presentation prompt, the list of
// received presentations and the help marks of the import and received-presentation rows; then the
// rules of the genre and lesson catalogues the page reads.
using NorroRia.Studio;
using Xunit;

namespace NorroRia.Tests;

public class HomeTests
{
    static AppRun Run(string mode) => new(("ATOI_AUTORUN", mode), ("EVSALIA_AUTORUN", mode));

    [Fact]
    public void EveryGenreSheetShowsItsStartsAndSamplesAndASampleStartsTheCreatePage()
    {
        using var run = Run("studio-entry");
        run.WaitFor("[RbfxHost] DemoPage Loaded", 90);
        run.Quit();
        var lines = run.Lines;
        Assert.Contains(lines, l => l.StartsWith("[StudioCheck] ===== 開始：言葉 en・頁 1280×800・カード 5・列 5・AR 使えない"));
        foreach (var name in new[] { "Talk", "Song", "Presentation", "Live", "AR" })
            Assert.Contains(lines, l => l.StartsWith($"[StudioCheck] 板「{name}」：ボタン "));
        Assert.Contains(lines, l => l.StartsWith("[StudioCheck] 板「AR」：ボタン 0（）"));
        Assert.DoesNotContain(lines, l => l.StartsWith("[StudioCheck] NG 板「"));
        Assert.DoesNotContain(lines, l => l.StartsWith("[StudioCheck] NG カード"));
    }

    [Fact]
    public void TheImportSheetOffersEveryWayInAndGreysVideo()
    {
        using var run = Run("studio-import");
        run.WaitFor("[ImportCheck] OK 外で作った物", 60);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[ImportCheck] OK 取り込むの板のボタン 7：import_zip_pick／import_pres／import_borrow"));
    }

    [Fact]
    public void TheHelpMarksOfImportAndReceivedPresentationsOpenTheirSheets()
    {
        using var run = Run("help-check");
        run.WaitFor(l => l.StartsWith("[HelpCheck] OK HomePresOpen") && l.Contains("閉じた"), 60);
        run.Quit();
        foreach (var id in new[] { "HomeImport", "HomePresOpen" })
        {
            Assert.Contains(run.Lines, l => l.StartsWith($"[HelpCheck] OK {id}") && l.EndsWith("押すと板が開く（下の板）"));
            Assert.Contains(run.Lines, l => l.StartsWith($"[HelpCheck] OK {id}") && l.EndsWith("板の文が resx の文と同じ"));
        }
    }

    [Fact]
    public void AReceivedPresentationIsListedAndItsRowOpensIt()
    {
        var data = Directory.CreateTempSubdirectory("data").FullName;
        var pack = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "received", "k1")).FullName;
        File.WriteAllText(Path.Combine(pack, "source.json"), """{"url":"http://127.0.0.1:9/k1.zip","fetched_at":"2026-12-01T10:00:00Z","bytes":2097152}""");
        File.WriteAllText(Path.Combine(pack, "manifest.json"), """{"title":"Solar talk","total_size":2097152}""");
        var scene = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "~r_k1")).FullName;
        File.WriteAllText(Path.Combine(scene, "scene.json"), """{"genre":"pres"}""");
        using var run = new AppRun(("ATOI_AUTORUN", "demo-home"), ("ATOI_HOME_PRES", "1"), ("XDG_DATA_HOME", data));
        run.WaitFor("[Home] プレゼンを開く：", 60);
        run.Quit();
        var lines = run.Lines;
        Assert.Contains(lines, l => l.StartsWith("[Home] 前に見たプレゼンのボタン：見える True"));
        Assert.Contains(lines, l => l.StartsWith("[Home] Popup の行 1：") && l.Contains("Solar talk"));
        Assert.Contains("[Home] 押す行：home_pres_seen_k1", lines);
        Assert.Contains("[Home] プレゼンを開く：http://127.0.0.1:9/k1.zip（recent）", lines);
    }

    [Fact]
    public void TheGenreCatalogueReportsWhatItCannotUseAndKeepsTheRest()
    {
        var (bundled, none) = StudioCatalog.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "studio", "genres.json")));
        Assert.Empty(none);
        Assert.True(bundled.Single(g => g.Id == "ar").IsOutput);
        var (list, problems) = StudioCatalog.Parse("""
            { "schema": "x", "genres": [ { "id": "q", "axis": "side", "icon": "rocket", "color": "nope",
              "name": { "ja": "き", "en": "" }, "desc": { "ja": "d", "en": "d" },
              "starts": [ { "id": "fly", "name": { "ja": "a", "en": "a" } }, { "id": "open", "name": { "ja": "b", "en": "b" }, "os": ["android"] } ],
              "tabs": ["look", "dance"], "intro": { "scene": "s", "name": { "ja": "i", "en": "i" }, "scene_en": "s_en" } } ] }
            """);
        Assert.Equal(new[] { "schema が evsalia-studio-genres-1 でない", "q の axis「side」は genre か output", "q のアイコン「rocket」を知らない",
            "q の color を読めない", "q の始め方「fly」を知らない", "q のタブ「dance」を知らない", "q の intro に seconds_en が無い", "q の name に英語が無い" }, problems);
        var q = Assert.Single(list);
        Assert.Equal(new[] { "fly" }, q.StartsHere.Select(s => s.Id));
        Assert.Equal("\uF850", q.Glyph);
    }

    [Theory]
    [InlineData("""{"genre":"song","slides":[1]}""", "song", true)]
    [InlineData("""{"genre":"live","slides":[1]}""", "pres", false)]
    [InlineData("""{"song":null}""", "song", false)]
    [InlineData("""{"song":false,"slides":[]}""", "talk", false)]
    [InlineData("not json", "talk", false)]
    public void ASceneIsFiledUnderItsWrittenGenreElseOneInferredFromSongAndSlides(string json, string genre, bool written)
    {
        Assert.Equal(genre, StudioCatalog.GenreOfJson(json, out var w));
        Assert.Equal(written, w);
    }

    [Fact]
    public void AGenreIsStampedIntoASceneOnceAndALessonIdIsTakenOnce()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("stamp").FullName, "scene.json");
        File.WriteAllText(file, """{"slides":[{"t":1}]}""");
        Assert.Equal("pres", StudioCatalog.StampGenre(file, "live"));
        Assert.Null(StudioCatalog.StampGenre(file, "song"));
        Assert.Equal("pres", StudioCatalog.GenreOfJson(File.ReadAllText(file), out var written));
        Assert.True(written);

        var (lessons, problems) = LearnCatalog.Parse("""
            { "schema": "atoi-studio-learn-1", "learn": [
              { "id": "a", "scene": "s", "tab": "a_face", "actor": "a1", "seconds": 20, "name": { "ja": "x", "en": "x" }, "desc": { "ja": "x", "en": "x" } },
              { "id": "a", "scene": "t", "actor": "a1", "seconds": 5, "name": { "ja": "y", "en": "y" }, "desc": { "ja": "y", "en": "y" } } ] }
            """);
        Assert.Equal("s", Assert.Single(lessons).SceneJa);
        Assert.Equal(new[] { "id「a」が空か重なっている" }, problems);
        Assert.Empty(LearnCatalog.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "studio", "learn.json"))).Problems);
    }

    [Fact]
    public void AnArraySceneIsNotStampedAndAWordForSecondsLosesNoLesson()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("stamp").FullName, "scene.json");
        File.WriteAllText(file, """[{"t":1}]""");
        Assert.Null(StudioCatalog.StampGenre(file, null));
        Assert.Equal("""[{"t":1}]""", File.ReadAllText(file));

        var (lessons, problems) = LearnCatalog.Parse("""
            { "schema": "atoi-studio-learn-1", "learn": [
              { "id": "a", "scene": "s", "actor": "a1", "seconds": "20", "name": { "ja": "x", "en": "x" }, "desc": { "ja": "x", "en": "x" } } ] }
            """);
        Assert.Single(lessons);
        Assert.Equal(new[] { "a の seconds が無い" }, problems);
    }
}

/// <summary>
/// The Home page's self-check of a paid start: its lock met on the free tier first, then run on Creator, set by the
/// test's own call; in this process, alone like the tier tests.
/// </summary>
[Collection(nameof(TierTests))]
public class HomePaidTests
{
    [Fact]
    public void ThePresentationPromptOpensFromTheSheetAndShowsTheBuiltText()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            send("tap Presentation");
            send("tap sheet_pres_prompt");
            output.WaitFor("[Tier] 錠の案内：PresCreate");
            OnHost.SetTier(new NorroRia.Billing.Plan(NorroRia.Billing.Tier.Creator, 4, 0));
            // The check starts when Home appears again, as the lock closes.
            Environment.SetEnvironmentVariable("ATOI_AUTORUN", "pres-prompt");
            send("tap tier_lock_close");
            // To its end: switching the AI to ChatGPT gives ChatGPT's own template.
            Assert.EndsWith("NG 0", output.WaitFor("[PresPromptCheck] まとめ", 120));
            List<string> lines;
            lock (output.All) lines = output.All.ToList();
            Assert.Contains("[Studio] 板「Presentation」で選んだ：home:prompt", lines);
            Assert.Contains("[PresPromptCheck] OK 既定の AI は Claude", lines);
            Assert.Contains(lines, l => l.StartsWith("[PresPromptCheck] OK 値を入れた画面の指示文は組み立てと同じ"));
            Assert.DoesNotContain(lines, l => l.StartsWith("[PresPromptCheck] NG"));
        }, ("ATOI_AUTORUN", ""));   // named here so the run's end clears it
    }
}
