// Tests of the shell's screens: the Settings rows and the licences list read by LicensesPage from
// licenses/licenses.json (through the program's own "licenses-page" self-check), the frame and tabs
// ("ui-chrome"), the voice credits sheet, the presentation prompt built from its bundled template,
// the Library's one-shot LAN send and receive of a ZIP over 127.0.0.1, and the QR page that shows
// the address of a transfer, the QR list that the system back closes, and the Library's delete of a
// neutral face that expressions still use
// (on the host, alone: they run their own UIApplication.Main, where no one answers a dialog).
using System.Diagnostics;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using NorroRia.Localization;
using NorroRia.Pages;
using NorroRia.Presentation;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

public class ShellTests
{
    [Fact]
    public void TheLicencesPageListsAsManyRowsAsLicensesJsonCounts()
    {
        var home = Directory.CreateTempSubdirectory("lic").FullName;
        // Starts the built app as a child process through dotnet, with all three streams
        // redirected so its log lines can be read and a quit command written to it.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorroRia.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Data and cache folders point into a temporary home so the run does not read or write the
        // usual app data; English is set for the expected lines, and the licences self-check is
        // chosen to run at start.
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        psi.Environment["XDG_CACHE_HOME"] = Path.Combine(home, "cache");
        psi.Environment["EVSALIA_UI_LANG"] = "en";
        psi.Environment["EVSALIA_AUTORUN"] = "licenses-page";
        using var p = Process.Start(psi)!;
        var lines = new List<string>();
        var done = new TaskCompletionSource();
        // Runs on a reader thread: null data marks the end of the stream, the list is locked
        // because the test reads it afterwards, and the wait ends as soon as the row count line is
        // printed, whether the count passed or not.
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (lines) lines.Add(e.Data);
            if (e.Data.StartsWith("[LicCheck] OK 行の数") || e.Data.StartsWith("[LicCheck] NG 行の数")) done.TrySetResult();
        };
        p.BeginOutputReadLine();
        // Standard error is read as well so the child cannot stall on a full pipe.
        p.BeginErrorReadLine();
        // The check gets up to 60 s; the child is then asked to quit and, if it is still running
        // after 30 s, its whole process tree is killed.
        var finished = done.Task.Wait(TimeSpan.FromSeconds(60));
        p.StandardInput.WriteLine("quit");
        if (!p.WaitForExit(30_000)) p.Kill(true);
        lock (lines)
        {
            // The failure message carries every line seen, so a missing count shows what the app
            // did print.
            Assert.True(finished, "the list was not checked: " + string.Join("\n", lines));
            // Fifteen rows are expected both in the page's own report and in the self-check's
            // count.
            Assert.Contains(lines, l => l.StartsWith("[Licenses] ") && l.Contains("15"));
            Assert.Contains(lines, l => l.StartsWith("[LicCheck] OK 行の数 15"));
            Assert.Contains("[LicCheck] OK 「ライセンス」を押して → //licenses", lines);
            // Each Settings link row must resolve to its English support, privacy or report
            // target.
            Assert.Contains(lines, l => l.StartsWith("[LicCheck] OK settings_support ") && l.EndsWith("→ https://app-site.example/en/support"));
            Assert.Contains(lines, l => l.StartsWith("[LicCheck] OK settings_privacy_policy ") && l.EndsWith("→ https://app-site.example/en/privacy"));
            Assert.Contains(lines, l => l.StartsWith("[LicCheck] OK settings_report ") && l.Contains("→ mailto:support@app-site.example"));
        }
    }

    [Fact]
    public void EveryTabPageIsFramedAndTheTabsAndGearReachTheirPages()
    {
        // Runs the app with the ui-chrome self-check, waits for its summary line and then quits
        // it.
        using var run = new AppRun(("EVSALIA_AUTORUN", "ui-chrome"), ("ATOI_UICHROME_NO3D", "1"));
        run.WaitFor("[UiChrome] まとめ", 75);
        run.Quit();
        Assert.Contains("[UiChrome] ===== 開始：下の帯 Studio・Actor・Assets・Library・言葉 en =====", run.Lines);
        Assert.Contains(run.Lines, l => l.StartsWith("[UiChrome] 向きを変えた home：下の帯"));
        Assert.Contains(run.Lines, l => l.StartsWith("[UiChrome] settings：題「Settings」・上の帯だけ"));
        Assert.Contains("[UiChrome] OK 右上の歯車 → //settings", run.Lines);
        // The summary must report no failed check and no missing glyph.
        Assert.Contains("[UiChrome] まとめ：NG 0・字の欠け 0", run.Lines);
    }

    [Fact]
    public void OverlappingNavigationsLeaveNoSectionHalfwayAndEveryPageReachable()
    {
        // One round of overlapping navigations is enough; the run waits for the B check and then
        // looks for no NG line at all.
        using var run = new AppRun(("EVSALIA_AUTORUN", "nav-overlap"), ("ATOI_NAV_OVERLAP_ROUNDS", "1"));
        run.WaitFor("[NavOverlap]   OK B", 75);
        run.Quit();
        Assert.Contains("[NavOverlap]   OK A 同じ順番で 3 つ（アクター・作品・メイク）", run.Lines);
        Assert.Contains("[NavOverlap]   → 投げた 0・今の頁 //actor・途中のまま なし", run.Lines);
        Assert.DoesNotContain(run.Lines, l => l.StartsWith("[NavOverlap]   NG"));
    }

    [Fact]
    public void TheVoiceCreditsRowOfSettingsOpensTheCreditsOfEveryVoice()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "voice-credits"));
        run.WaitFor("[VoiceCredits] OK 板を閉じた", 60);
        run.Quit();
        Assert.Contains("[VoiceCredits] OK 設定：声のクレジットの板が出た", run.Lines);
        // Nine voice rows are expected, as many as the table has.
        Assert.Contains(run.Lines, l => l.StartsWith("[VoiceCredits] OK 声の行 9（表の数 9"));
        Assert.Contains("[VoiceCredits] OK 行の見出し「VOICEVOX:冥鳴ひまり (Meimei Himari)」（「VOICEVOX:冥鳴ひまり (Meimei Himari)」のはず）", run.Lines);
        Assert.Contains(run.Lines, l => l.StartsWith("[VoiceCredits] OK 英語の画面でクレジットの外に日本語が混ざっていない"));
    }

    /// <summary>
    /// Reads the display names currently bound to the page's file list, so it reflects any search
    /// applied.
    /// </summary>
    static List<string> Names(DataManagementPage page) =>
        ((IEnumerable<DataFileItem>)page.FindByName<CollectionView>("FileListView").ItemsSource).Select(i => i.DisplayName).ToList();

    [Fact]
    public void TheLibraryListsExpressionsByTheirNamesNewestFirstAndSearchesThem()
    {
        AppleEssentials.Install(new MainLoop());
        // The expressions folder is the app's real storage path, hence the lib-tagged file names
        // and their removal in finally.
        var dir = Directory.CreateDirectory(AppStoragePaths.FacialExpressions).FullName;
        File.WriteAllText(Path.Combine(dir, "fexp_lib1.json"), """{"displayName":"Smile","capturedAt":"2026-01-02T03:04:05Z"}""");
        // Frown's capture time is later than Smile's, so newest first puts it ahead; an unreadable
        // file is still listed under its file name, and a file without the expression prefix is
        // not listed.
        File.WriteAllText(Path.Combine(dir, "fexp_lib2.json"), """{"displayName":"Frown","capturedAt":"2026-03-02T03:04:05Z"}""");
        File.WriteAllText(Path.Combine(dir, "fexp_lib3.json"), "not json");
        File.WriteAllText(Path.Combine(dir, "note_lib.json"), """{"displayName":"Not an expression"}""");
        try
        {
            var page = new DataManagementPage();
            var names = Names(page);
            Assert.True(names.IndexOf("Frown") < names.IndexOf("Smile"), string.Join(",", names));
            Assert.Contains("fexp_lib3", names);
            Assert.DoesNotContain("Not an expression", names);
            // The search text is trimmed and matched without regard to case, so " smi " leaves
            // only Smile.
            page.FindByName<SearchBar>("SearchBar").Text = " smi ";
            Assert.Equal(new[] { "Smile" }, Names(page));
        }
        finally
        {
            foreach (var f in Directory.GetFiles(dir, "*_lib*.json")) File.Delete(f);
        }
    }

    /// <summary>
    /// Reads a bundled prompt template, pres_prompt/ai.txt for the given ai, from the test output
    /// folder.
    /// </summary>
    static string Template(string ai) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pres_prompt", ai + ".txt"));

    [Fact]
    public void ThePromptIsBuiltFromTheTemplateWithTheFieldsFilledIn()
    {
        // Worked input: the length is given in full-width digits as 90 and comes out as 約 90 秒,
        // and the two image names on separate lines become a bulleted list; the marker line is
        // dropped and no field is left unfilled.
        var text = PresPrompt.Build(Template("claude"), new PresPrompt.Input("Solar power", "", "９０", "", "a.png\nb.png", ""));
        Assert.DoesNotContain("=== ここから ===", text);
        Assert.Contains("【題材】Solar power\n", text);
        Assert.Contains("【長さ】約 90 秒\n", text);
        Assert.Contains("【使う画像】\n- a.png\n- b.png\n", text);
        Assert.Contains("【場面】", text);
        Assert.Empty(PresPrompt.Holes(text));
    }

    [Fact]
    public void ATemplateWithoutItsMarkerIsRefused() =>
        Assert.Throws<FormatException>(() => PresPrompt.Build("【題材】\n【場面】x", PresPrompt.Input.Empty));

    [Theory]
    [InlineData("0"), InlineData("10000"), InlineData("-5"), InlineData("1.5")]
    public void NumbersOutsideOneTo9999FallBackToTheDefault(string s) => Assert.Null(PresPrompt.Number(s));

    static string Local(string url) => new UriBuilder(url) { Host = "127.0.0.1" }.Uri.ToString();

    [Fact]
    public async Task AZipIsSentToAWaitingLibraryOnTheLan()
    {
        var dir = Directory.CreateTempSubdirectory("lan").FullName;
        var zip = Path.Combine(dir, "out.zip");
        // 70,000 bytes counting up and wrapping at 256, so a short or misordered copy fails the
        // comparison.
        var bytes = Enumerable.Range(0, 70_000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(zip, bytes);
        var saved = Path.Combine(dir, "in", "got.zip");
        var key = LocalHttpTransfer.NewKey();
        var ready = new TaskCompletionSource<string>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The server reports its address through the callback once it is listening; the upload
        // waits for it, and that address must pass the check for an upload QR.
        var server = LocalHttpTransfer.ReceiveUploadAsync(u => ready.TrySetResult(u), saved, cts.Token, key);
        var url = await ready.Task;
        Assert.Null(LocalHttpTransfer.CheckScannedUrl(url, "upload"));
        // The key travels as a query parameter; awaiting the server afterwards makes sure the file
        // is complete before it is compared.
        await LocalHttpTransfer.UploadZipAsync(Local(url) + "?key=" + key, zip, cts.Token);
        await server;
        Assert.Equal(bytes, File.ReadAllBytes(saved));
        // No .part file is left beside the saved ZIP.
        Assert.False(File.Exists(saved + ".part"));
    }

    [Fact]
    public async Task AZipWithTheWrongKeyIsRefusedAndNothingIsSaved()
    {
        var dir = Directory.CreateTempSubdirectory("lan").FullName;
        var zip = Path.Combine(dir, "out.zip");
        File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 5, 6 });
        var saved = Path.Combine(dir, "in", "got.zip");
        var ready = new TaskCompletionSource<string>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var server = LocalHttpTransfer.ReceiveUploadAsync(u => ready.TrySetResult(u), saved, cts.Token, LocalHttpTransfer.NewKey());
        var url = await ready.Task;
        // A key that does not match gives the sender 403 Forbidden; the server is then cancelled
        // and awaited, and no file is saved.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => LocalHttpTransfer.UploadZipAsync(Local(url) + "?key=0000000000000000", zip, cts.Token));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, ex.StatusCode);
        cts.Cancel();
        await server;
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public async Task AReceivedZipWithFolderEntriesIsUnpackedWhole()
    {
        VideoTests.Start();
        var id = "unpack" + Guid.NewGuid().ToString("N")[..8];
        var zip = Path.Combine(Directory.CreateTempSubdirectory("lan").FullName, "in.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            // The folder entry comes before the file inside it; only the file counts as saved, and
            // it lands under the faces folder by its path in the archive.
            z.CreateEntry($"faces/{id}/");
            using var w = new StreamWriter(z.CreateEntry($"faces/{id}/faceprint.json").Open());
            w.Write("{}");
        }
        // Any overwrite prompt is answered with skip all; the random id keeps the folder new.
        var r = await TransferZipHelper.UnpackAsync(zip, _ => Task.FromResult(OverwriteChoice.AllSkip));
        Assert.Equal(1, r.Saved);
        Assert.True(File.Exists(Path.Combine(AppStoragePaths.Faces, id, "faceprint.json")));
        Directory.Delete(Path.Combine(AppStoragePaths.Faces, id), true);
    }

    [Fact]
    public void AQrOfTheOtherDirectionIsNamedAsSuch()
    {
        // A download address scanned where an upload is expected asks for the standby QR, while an
        // upload address on port 80 is not taken for a Library QR.
        Assert.Equal(Str.Lib_ErrNeedStandbyQr, LocalHttpTransfer.CheckScannedUrl("http://10.0.0.2:8765/download", "upload"));
        Assert.Equal(Str.Lib_ErrNotLibraryQr, LocalHttpTransfer.CheckScannedUrl("http://10.0.0.2:80/upload", "upload"));
    }
}

/// <summary>
/// Host tests run one at a time, each opening its own window on the host.
/// </summary>
[CollectionDefinition(nameof(ShellHostTests), DisableParallelization = true)]
public class ShellHostTestsCollection;

[Collection(nameof(ShellHostTests))]
public class ShellHostTests
{
    [Fact]
    public void TheQrPageShowsTheReportedAddressAndCancelEndsTheTransferAndClosesIt()
    {
        const string url = "http://127.0.0.1:8765/download?key=0123456789abcdef";
        string? shown = null, after = null;
        bool? image = null;
        // Sentinel values make the asserts fail if the dispatched work never runs.
        var took = TimeSpan.MaxValue;
        int modals = -1;
        Func<Window> window = () =>
        {
            var home = new ContentPage();
            var w = new Window(home);
            w.Created += (_, _) => w.Dispatcher.Dispatch(async () =>
            {
                QrDisplayPage? page = null;
                var sw = Stopwatch.StartNew();
                // The transfer reports its address, gives the page 300 ms to show it, then presses
                // the page's single button; its final 5 s wait on the token only ends early if
                // that press cancels the transfer.
                await QrDisplayPage.ShowAndWaitAsync(home, "Scan", async (report, ct) =>
                {
                    report(url);
                    await Task.Delay(300);
                    page = (QrDisplayPage)home.Navigation.ModalStack[^1];
                    (shown, image) = (page.FindByName<Label>("UrlLabel").Text, page.FindByName<Image>("QrImage").IsVisible);
                    ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().Single()).SendClicked();
                    await Task.Delay(5000, ct);
                });
                (took, after, modals) = (sw.Elapsed, page?.FindByName<Label>("StatusLabel").Text, home.Navigation.ModalStack.Count);
                Application.Current!.CloseWindow(w);
            });
            return w;
        };
        OnHost.Run(window, 30);
        Assert.Equal(url, shown);
        Assert.True(image);
        // Under 4 s shows that the 5 s wait was cut short by the cancel.
        Assert.True(took < TimeSpan.FromSeconds(4), took.ToString());
        Assert.Equal(Str.Qr_Waiting, after);
        Assert.Equal(0, modals);
    }

    [Fact]
    public void TheSystemBackClosesTheQrListAndLetsItOpenAgain()
    {
        bool ended = false;
        QrListPage? current = null;
        int modals = -1;
        Func<Window> window = () =>
        {
            var home = new ContentPage();
            var w = new Window(home);
            w.Created += (_, _) => w.Dispatcher.Dispatch(async () =>
            {
                // The task ends when the list page closes; the back press is sent 300 ms after the
                // page is shown.
                var shown = QrListPage.ShowAsync(home.Navigation);
                await Task.Delay(300);
                // A back press the page does not take is a pop, as the system does it.
                if (!QrListPage.Current!.SendBackButtonPressed()) await home.Navigation.PopModalAsync();
                // The page must close within 2 s of the back press, and afterwards no current page
                // is held and the modal stack is empty.
                ended = await Task.WhenAny(shown, Task.Delay(2000)) == shown;
                (current, modals) = (QrListPage.Current, home.Navigation.ModalStack.Count);
                Application.Current!.CloseWindow(w);
            });
            return w;
        };
        OnHost.Run(window, 30);
        Assert.True(ended);
        Assert.Null(current);
        Assert.Equal(0, modals);
    }

    [Fact]
    public async Task ANavigationWithNoShellIsReportedAsFailed() =>
        Assert.False(await NorroRia.Ui.ShellNav.GoAsync("//home", "test"));

    [Fact]
    public void DeletingANeutralFaceFirstWarnsOfTheExpressionsUsingItAndADeclinedWarningKeepsIt()
    {
        string? neutral = null;
        List<string> listed = [];
        Func<Window> window = () =>
        {
            // Files are written inside the window factory, before the page reads its list; two
            // expressions use neut_del.json and one uses another neutral.
            neutral = Path.Combine(Directory.CreateDirectory(AppStoragePaths.FaceNeutrals).FullName, "neut_del.json");
            File.WriteAllText(neutral, """{"displayName":"Calm"}""");
            var fexp = Directory.CreateDirectory(AppStoragePaths.FacialExpressions).FullName;
            foreach (var (name, uses) in new[] { ("a", "neut_del.json"), ("b", "neut_del.json"), ("c", "neut_other.json") })
                File.WriteAllText(Path.Combine(fexp, $"fexp_del_{name}.json"), $$"""{"displayName":"{{name}}","neutralRef":"{{uses}}"}""");
            var page = new DataManagementPage();
            var w = new Window(page);
            w.Created += (_, _) => w.Dispatcher.Dispatch(async () =>
            {
                // The picker's second kind lists the neutral faces; Calm is selected and delete
                // pressed, and the page's alerts are answered by the host.
                page.FindByName<Picker>("DataKindPicker").SelectedIndex = 1;
                var list = page.FindByName<CollectionView>("FileListView");
                var items = ((IEnumerable<DataFileItem>)list.ItemsSource).ToList();
                listed = items.Select(i => i.DisplayName).ToList();
                list.SelectedItems.Add(items.Single(i => i.DisplayName == "Calm"));
                ((IButtonController)page.FindByName<Button>("DeleteButton")).SendClicked();
                await Task.Delay(300);
                Application.Current!.CloseWindow(w);
            });
            return w;
        };
        // Recorded requests are cleared first so only this run's alerts are checked.
        AppleEssentials.Requests.Clear();
        OnHost.Run(window, 30);
        Assert.Contains("Calm", listed);
        // The warning counts two expressions and is answered with Cancel, so the delete
        // confirmation never appears and the neutral file stays.
        Assert.Contains($"alert: {Str.Lib_NeutralWarnTitle} — {Str.Lib_NeutralWarn(2)} → {Str.Lib_Cancel}", AppleEssentials.Requests);
        Assert.DoesNotContain(AppleEssentials.Requests, r => r.StartsWith("alert: " + Str.Lib_DeleteTitle));
        Assert.True(File.Exists(neutral));
        // The test's files are removed from the shared storage folders afterwards.
        foreach (var f in Directory.GetFiles(AppStoragePaths.FacialExpressions, "fexp_del_*.json").Append(neutral!)) File.Delete(f);
    }
}
