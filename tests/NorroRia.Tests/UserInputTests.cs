// Jobs a person does with their own hands, run from the program's start with the host's input
// lines only (tap by automation id or shown text, set, answer): a Home studio card, the crash-report
// consent in Settings, the Library's rename and delete, a My Set deleted in the Assets hub, a named
// makeup look, and the Licences page's own check, which scrolls its pages.
using System.Text.Json.Nodes;
using Xunit;

namespace NorroRia.Tests;

public class UserInputTests
{
    [Fact]
    public void TappingAStudioCardOpensItsSheetAndTheSampleOnItOpensInCreate()
    {
        using var run = new AppRun();
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Talk");
        run.Send("tap Narrated sample");
        run.WaitFor("[Demo] Opened \"Narrated sample\"", 90);
        run.Quit();
    }

    [Fact]
    public void TheCrashReportSwitchInSettingsTurnsConsentOnAndOff()
    {
        using var run = new AppRun(("ATOI_DL_BASE", "http://127.0.0.1:9/"));
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap chrome_settings_home");
        run.WaitFor("[Chrome] settings", 30);
        run.Send("tap settings_crash_send");
        run.WaitFor("[CrashUp] 不具合の記録を送る：入", 30);
        run.Send("tap settings_crash_send");
        run.WaitFor("[CrashUp] 不具合の記録を送る：切", 30);
        run.Quit();
    }

    [Fact]
    public void TheLibraryRenamesAndDeletesAnExpressionPickedFromItsList()
    {
        using var run = new AppRun();
        var dir = Directory.CreateDirectory(Path.Combine(run.DataHome, "NorroRia", "facial_expressions")).FullName;
        var file = Path.Combine(dir, "fexp_1.json");
        File.WriteAllText(file, """{"displayName":"Big smile","capturedAt":"2026-01-02T03:04:05"}""");
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Library");
        run.WaitFor("[Chrome] dataManagement", 30);
        run.Send("tap Big smile");
        run.Send("answer Grin");
        run.Send("tap Rename");
        run.WaitFor("[Host] prompt: Rename", 30);
        Assert.Equal("Grin", (string?)JsonNode.Parse(File.ReadAllText(file))!["displayName"]);
        run.Send("tap Grin");
        run.Send("answer Delete");
        run.Send("tap Delete");
        run.WaitFor("[Host] alert: Delete?", 30);
        run.Quit();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void AMySetDeletedInTheAssetsHubLeavesTheShelf()
    {
        using var run = new AppRun();
        var set = Directory.CreateDirectory(Path.Combine(run.DataHome, "NorroRia", "sets", "my_room")).FullName;
        File.WriteAllText(Path.Combine(set, "set.json"), """{"id":"my_room","version":1,"display":{"en":"My room","ja":"My room"}}""");
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Assets");
        run.WaitFor("[AssetHub] 種類 set", 30);
        run.Send("tap pick__myset");
        run.WaitFor("[AssetHub] 種類 myset", 30);
        run.Send("tap My room");
        run.WaitFor("[AssetHub] 詳しい画面：set/my_room", 30);
        run.Send("answer Delete");
        run.Send("tap Delete");
        run.WaitFor("[MySet] 消した my_room", 30);
        run.Quit();
        Assert.False(Directory.Exists(set));
    }

    [Fact]
    public void AMakeupLookIsNamedAndSavedWithTheLipsOpacitySet()
    {
        using var run = new AppRun();
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Actor");
        run.WaitFor("[Chrome] actor", 30);
        run.Send("tap Makeup");
        run.WaitFor("[MakeupPage] OK 準備", 90);
        run.Send("tap Lips");
        run.Send("set makeup_opacity_lips 0.4");
        run.Send("answer Evening look");
        run.Send("tap Save");
        var saved = run.WaitFor("[MakeupPage] OK 保存した", 60);
        run.Quit();
        Assert.Contains("「Evening look」", saved);
        var folder = saved[(saved.LastIndexOf("→ ", StringComparison.Ordinal) + 2)..];
        var layers = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "setting.json")))!["layers"]!.AsArray();
        Assert.Equal(0.4, (double)layers.Single(l => (string?)l!["type"] == "lipstick")!["opacity"]!, 3);
    }

    [Fact]
    public void TheLicencesPagesOwnCheckPagesThroughALicenceAndRunsToItsEnd()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "licenses-page"));
        run.WaitFor("[LicCheck] ===== 終わり", 90);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[LicCheck] OK めくり："));
        Assert.Contains("[LicCheck] OK ← → //settings", run.Lines);
    }
}
