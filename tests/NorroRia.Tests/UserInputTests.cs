// Jobs a person does with their own hands, run from the program's start with the host's input
// lines only (tap by automation id or shown text, set, drag, answer): a Home studio card, the
// presentation sheet's prompt start behind its lock, the crash-report
// consent in Settings, the Library's rename and delete, a My Set deleted in the Assets hub, a named
// makeup look, a brush stroke saved with a look, and the Licences page's own check, which scrolls its
// pages and finds no fault.
using System.Text.Json.Nodes;
using NorroRia.Billing;
using UIKit;
using Xunit;

namespace NorroRia.Tests;

public class UserInputTests
{
    [Fact]
    public void TappingAStudioCardOpensItsSheetAndTheSampleOnItOpensInCreate()
    {
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Talk");
        run.Send("tap Narrated sample");
        run.WaitFor("[Demo] Opened \"Narrated sample\"", 90);
        run.Quit();
    }

    [Fact]
    public void TheCrashReportSwitchInSettingsTurnsConsentOnAndOff()
    {
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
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
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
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
        // Read again while the program is still writing it.
        string? Name()
        {
            try { return (string?)JsonNode.Parse(File.ReadAllText(file))?["displayName"]; }
            catch (System.Text.Json.JsonException) { return null; }
        }
        for (var i = 0; i < 50 && Name() != "Grin"; i++) Thread.Sleep(100);
        Assert.Equal("Grin", Name());
        run.Send("tap Grin");
        run.Send("answer Delete");
        run.Send("tap Delete");
        run.WaitFor("[Host] alert: Delete?", 30);
        for (var i = 0; i < 50 && File.Exists(file); i++) Thread.Sleep(100);
        run.Quit();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void AMySetDeletedInTheAssetsHubLeavesTheShelf()
    {
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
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
    public void TheLicencesPagesOwnCheckPagesThroughALicenceAndRunsToItsEnd()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "licenses-page"), ("ATOI_DL_BASE", DemoEditTests.NoStore()));
        run.WaitFor("[LicCheck] ===== 終わり", 90);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[LicCheck] OK めくり："));
        Assert.Contains("[LicCheck] OK ← → //settings", run.Lines);
        Assert.Contains(run.Lines, l => l.StartsWith("[LicCheck] まとめ：NG 0・"));
    }
}

/// <summary>
/// The paid jobs of the same kind: each first meets its lock on the free tier, then passes it on
/// the Creator tier set here in-process; the program runs in this process from UIApplication.Main,
/// its input lines fed through standard input.
/// </summary>
[Collection(nameof(TierTests))]
public class UserInputPaidTests
{
    static readonly Plan CreatorPlan = new(Tier.Creator, 4, 0);

    [Fact]
    public void ANarrationTakeIsRecordedWithTheMicrophoneIntoAWork()
    {
        var wav = Path.Combine(Directory.CreateTempSubdirectory("mic").FullName, "voice.wav");
        var tone = Enumerable.Range(0, 48000 * 2).Select(i => 0.3f * MathF.Sin(i * 2 * MathF.PI * 220 / 48000)).ToArray();
        File.WriteAllBytes(wav, NorroRia.Audio.SongFile.Wav16([tone], 48000, out _));
        OnHost.RunWithInput(null, (send, output) =>
        {
            send("tap home_import");
            send("tap import_record");
            output.WaitFor("[Tier] 錠の案内：CreateScene");
            send("tap tier_lock_close");
            OnHost.SetTier(CreatorPlan);
            Thread.Sleep(1000);
            send("tap Talk");
            send("tap sheet_talk_template");
            output.WaitFor("[TemplateUI] 一覧を出した");
            send("tap template_talk_intro");
            output.WaitFor("[TemplateUI] ひな形「talk_intro」を選んだ");
            send("set field_name Mika");
            send("set Favourite tea");
            send("tap Create");
            output.WaitFor("[Record] 録音アプリを開いた");
            send("tap Record");
            output.WaitFor("[Record] マイクの権限：Granted");
            output.WaitFor("[Record] 録り始めた");
            Thread.Sleep(1500);
            send("tap record_toggle");
            var placed = output.WaitFor("[Record] The new recordingを置いた → ");
            var take = placed[(placed.IndexOf("→ ", StringComparison.Ordinal) + 2)..placed.IndexOf("：長さ", StringComparison.Ordinal)];
            Assert.EndsWith("narration.wav", take);
            Assert.True(new FileInfo(take).Length > 48000, "the take holds no sound");
        }, ("ATOI_MIC_WAV", wav));
    }

    /// <summary>
    /// Goes to the makeup page from the Actor tab: its row shows the lock on the free tier; on Creator, set by the
    /// test's own call, the first sample's tailor screen leads there (the Actor page keeps the lock it was built with).
    /// </summary>
    static void OpenMakeupPage(Action<string> send, OnHost.Output output)
    {
        send("tap Actor");
        output.WaitFor("[Chrome] actor");
        send("tap actor_makeup");
        output.WaitFor("[Tier] 錠の案内：Dressup");
        send("tap tier_lock_close");
        OnHost.SetTier(CreatorPlan);
        AppearanceInputTests.OpenSampleTailoring(send, output);
        send("tap tab_a_makeup");
        send("tap tailor_tool_makeup");
        output.WaitFor("[MakeupPage] OK 準備", 90);
    }

    [Fact]
    public void AMakeupLookIsNamedAndSavedWithTheLipsOpacitySet()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenMakeupPage(send, output);
            send("tap Lips");
            send("set makeup_opacity_lips 0.4");
            send("answer Evening look");
            send("tap Save");
            var saved = output.WaitFor("[MakeupPage] OK 保存した", 60);
            Assert.Contains("「Evening look」", saved);
            var folder = saved[(saved.LastIndexOf("→ ", StringComparison.Ordinal) + 2)..];
            var layers = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "setting.json")))!["layers"]!.AsArray();
            Assert.Equal(0.4, (double)layers.Single(l => (string?)l!["type"] == "lipstick")!["opacity"]!, 3);
        });
    }

    [Fact]
    public void ABrushStrokeDraggedOnTheMakeupFaceIsSavedWithTheLook()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            OpenMakeupPage(send, output);
            send("tap makeup_tab_brush");
            send("tap makeup_brush_on");
            output.WaitFor("[MakeupPage] 筆：入", 30);
            send("drag makeup_surface 430,360 470,380");
            send("answer Brushed look");
            send("tap Save");
            var saved = output.WaitFor("[MakeupPage] OK 保存した", 60);
            var folder = saved[(saved.LastIndexOf("→ ", StringComparison.Ordinal) + 2)..];
            var stroke = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "setting.json")))!["layers"]!.AsArray().Single(l => (string?)l!["type"] == "stroke")!;
            Assert.Contains(NorroRia.MakeupSettingIo.ReadStroke(Path.Combine(folder, "masks", (string)stroke["strokeMask"]!))!, b => b > 0);
        });
    }

    [Fact]
    public void ThePresentationSheetsPromptIsLockedOnTheFreeTierAndOpensThePromptPageOnCreator()
    {
        OnHost.RunWithInput(null, (send, output) =>
        {
            send("tap Presentation");
            send("tap 🔒 Ask an AI for a script");
            output.WaitFor("[Tier] 錠の案内：PresCreate");
            send("tap tier_lock_close");
            output.WaitFor("[Chrome] 板・案内を出したまま頁が移った：PopToRoot");
            OnHost.SetTier(CreatorPlan);
            send("tap Presentation");
            send("tap Ask an AI for a script");
            output.WaitFor("[PresPrompt] 雛形を読んだ");
        });
    }

    [Fact]
    public void AnImageIsPickedAsAUserPatternInTheClothingWorkshop()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("pattern").FullName, "dots.png");
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(64, 64, new SixLabors.ImageSharp.PixelFormats.Rgba32(200, 40, 90)))
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, png);
        OnHost.RunWithInput(null, (send, output) =>
        {
            send("tap Actor");
            output.WaitFor("[Chrome] actor");
            send("tap actor_clothingDesign");
            output.WaitFor("[Tier] 錠の案内：Dressup");
            send("tap tier_lock_close");
            // The Actor page keeps the lock it was built with; the tailor screen's wear tool leads there too.
            OnHost.SetTier(CreatorPlan);
            send("tap actor_card_sample_a1");
            output.WaitFor("[Tailor] 開いた", 90);
            send("tap tab_a_wear");
            send("tap tailor_tool_wear");
            output.WaitFor("[ClothingPage] OK 準備", 90);
            send("tap Fabric");
            Thread.Sleep(1500);
            send("tap pick_Pattern_image");
            Assert.Contains("64×64", output.WaitFor("[UserPattern] 衣装の頁・柄：画像「"));
            output.WaitFor("[ClothingFabric] 画像を柄に（");
        }, ("ATOI_PICK_FILES", png));
    }
}
