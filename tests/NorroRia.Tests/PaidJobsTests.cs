// The paid jobs of the Create page, each driven in this process as a user drives it: pressed on the
// free tier, the job shows its lock and does nothing; once the test has set the paid tier by its own
// call, the same press runs the job to its result. They run alone, like the tier tests.
using Microsoft.Maui.Controls;
using NorroRia.Billing;
using NorroRia.Motion;
using NorroRia.Pages;
using Xunit;

namespace NorroRia.Tests;

[Collection(nameof(TierTests))]
public class PaidJobsTests
{
    static readonly Plan Paid = new(Tier.Creator, 4, 0);

    /// <summary>Opens the Create page on the bundled scene, as Home's scene card does, and waits until it is ready.</summary>
    static async Task<DemoPage> OpenCreatePageAsync(string scene = DemoPage.DefaultSceneId)
    {
        DemoPage.PendingStart = "scene:" + scene;
        await DemoPage.GoWithPendingAsync("PaidJobsTests");
        await OnHost.Until(() => DemoPage.Instance?.SceneReadyForCheck(scene) == true);
        return DemoPage.Instance!;
    }

    static void Press(Page page, string name) => ((IButtonController)page.FindByName<Button>(name)).SendClicked();

    /// <summary>Waits for a button of the automation id on the window's page or a popup above it, and presses it.</summary>
    static async Task PressShownAsync(string id)
    {
        Button? Find()
        {
            var root = Application.Current!.Windows[0].Page!;
            return root.Navigation.ModalStack.Reverse().Append(Shell.Current.CurrentPage).Append(root)
                .SelectMany(p => p.GetVisualTreeDescendants().OfType<Button>()).FirstOrDefault(b => b.AutomationId == id);
        }
        await OnHost.Until(() => Find() != null);
        ((IButtonController)Find()!).SendClicked();
    }

    /// <summary>Presses the button on the free tier: the lock of the feature shows; returns how many locks showed.</summary>
    static int PressLocked(Page page, string name, Feature feature)
    {
        var shown = TierLock.ShownCount;
        Press(page, name);
        Assert.Equal(feature, TierLock.LastShown);
        return TierLock.ShownCount - shown;
    }

    [Fact]
    public void A1080VideoWithoutTheWatermarkIsLockedOnTheFreeTierAndMadeOnThePaidOne()
    {
        int locks = 0;
        VideoExportOptions? free = null, paid = null;
        VideoExporter.Outcome? made = null;
        OnHost.RunProgram(null, "[PaidJobsTests] exported", async () =>
        {
            var d = await OpenCreatePageAsync();
            d.ShowTabForCheck("export");
            locks += PressLocked(d, "ExportQualityButton", Feature.Export1080);
            locks += PressLocked(d, "ExportWatermarkButton", Feature.ExportNoWatermark);
            free = d.ExportOptionsForCheck();

            OnHost.SetTier(Paid);
            Press(d, "ExportQualityButton");
            Press(d, "ExportWatermarkButton");
            paid = d.ExportOptionsForCheck();
            made = await d.ExportForCheckAsync();
        });
        Assert.Equal(2, locks);
        Assert.Equal((720, true), (Math.Min(free!.Width, free.Height), free.Watermark));
        Assert.Equal((1080, false), (Math.Min(paid!.Width, paid.Height), paid.Watermark));
        Assert.True(made!.Ok, made.Message);
    }

    [Fact]
    public void ASampleActorTailoredOnTheCreatePageIsSavedAsTheUsersOwnOnlyOnThePaidTier()
    {
        int locks = 0;
        bool savedFree = true;
        NorroRia.Storage.ActorStore.Actor? mine = null;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] saved", async () =>
        {
            var started = DemoPage.TailorStarted = new TaskCompletionSource<string>();
            var hub = await OnHost.GoToAsync<ActorHubPage>("//actor");
            await hub.OpenAsync("sample_a1");
            await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var d = DemoPage.Instance!;
            await OnHost.Until(() => d.TailorReadyForCheck);
            locks = PressLocked(d, "TailorSaveButton", Feature.Dressup);
            savedFree = d.TailorMineIdForCheck != null;

            OnHost.SetTier(Paid);
            DemoPage.TailorNameForCheck = "Mine";
            try
            {
                Press(d, "TailorSaveButton");
                await OnHost.Until(() => d.TailorMineIdForCheck != null);
                mine = await NorroRia.Storage.ActorStore.FindAsync(d.TailorMineIdForCheck!);
                NorroRia.Storage.ActorStore.Delete(mine!.Id);
            }
            finally { DemoPage.TailorNameForCheck = null; }
        });
        Assert.Equal(1, locks);
        Assert.False(savedFree);
        var saved = lines.Single(l => l.StartsWith("[Tailor] OK 保存した mine_"));
        Assert.Contains("「Mine」", saved);
        Assert.Equal(("Mine", "sample_a1"), (mine!.Name, mine.BasedOn));
    }

    [Fact]
    public void APresentationScriptAndItsPdfPickedFromTheSceneListAreLockedOnTheFreeTierAndBecomeAScene()
    {
        var dir = Directory.CreateTempSubdirectory("script").FullName;
        File.WriteAllText(Path.Combine(dir, "plan.json"), DemoScriptTests.PresScript);
        File.Copy(DemoScriptTests.Pdf(2), Path.Combine(dir, "deck.pdf"));
        var shown = 0;
        string? opened = null;
        var lines = OnHost.RunProgram(null, "[PaidJobsTests] imported", async () =>
        {
            var d = await OpenCreatePageAsync();
            var before = TierLock.ShownCount;
            Press(d, "ScenePickButton");
            await PressShownAsync("scene_pick_from_script");
            await OnHost.Until(() => TierLock.ShownCount > before);
            shown = TierLock.ShownCount - before;
            Assert.Equal(Feature.PresCreate, TierLock.LastShown);
            await TierLock.Open!.CloseAsync();

            OnHost.SetTier(Paid);
            Press(d, "ScenePickButton");
            await PressShownAsync("scene_pick_from_script");
            await PressShownAsync("script_create");
            await OnHost.Until(() => d.OpenSceneIdForCheck?.StartsWith("pres_") == true);
            opened = d.OpenSceneIdForCheck;

            // A deck without the script's slides makes no scene: the result offers only to close.
            File.Copy(DemoScriptTests.Pdf(3), Path.Combine(dir, "deck.pdf"), true);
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
}
