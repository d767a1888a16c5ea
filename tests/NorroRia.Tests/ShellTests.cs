// Tests of the shell's screens: the licences list read by LicensesPage from licenses/licenses.json
// (through the program's own "licenses-page" self-check), the presentation prompt built from its bundled template, and the
// Library's one-shot LAN send and receive of a ZIP over 127.0.0.1.
using System.Diagnostics;
using NorroRia.Localization;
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
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorroRia.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        psi.Environment["XDG_CACHE_HOME"] = Path.Combine(home, "cache");
        psi.Environment["EVSALIA_UI_LANG"] = "en";
        psi.Environment["EVSALIA_AUTORUN"] = "licenses-page";
        using var p = Process.Start(psi)!;
        var lines = new List<string>();
        var done = new TaskCompletionSource();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (lines) lines.Add(e.Data);
            if (e.Data.StartsWith("[LicCheck] OK 行の数") || e.Data.StartsWith("[LicCheck] NG 行の数")) done.TrySetResult();
        };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var finished = done.Task.Wait(TimeSpan.FromSeconds(60));
        p.StandardInput.WriteLine("quit");
        if (!p.WaitForExit(30_000)) p.Kill(true);
        lock (lines)
        {
            Assert.True(finished, "the list was not checked: " + string.Join("\n", lines));
            Assert.Contains(lines, l => l.StartsWith("[Licenses] ") && l.Contains("15"));
            Assert.Contains(lines, l => l.StartsWith("[LicCheck] OK 行の数 15"));
        }
    }

    static string Template(string ai) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pres_prompt", ai + ".txt"));

    [Fact]
    public void ThePromptIsBuiltFromTheTemplateWithTheFieldsFilledIn()
    {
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
        var bytes = Enumerable.Range(0, 70_000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(zip, bytes);
        var saved = Path.Combine(dir, "in", "got.zip");
        var key = LocalHttpTransfer.NewKey();
        var ready = new TaskCompletionSource<string>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var server = LocalHttpTransfer.ReceiveUploadAsync(u => ready.TrySetResult(u), saved, cts.Token, key);
        var url = await ready.Task;
        Assert.Null(LocalHttpTransfer.CheckScannedUrl(url, "upload"));
        await LocalHttpTransfer.UploadZipAsync(Local(url) + "?key=" + key, zip, cts.Token);
        await server;
        Assert.Equal(bytes, File.ReadAllBytes(saved));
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
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => LocalHttpTransfer.UploadZipAsync(Local(url) + "?key=0000000000000000", zip, cts.Token));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, ex.StatusCode);
        cts.Cancel();
        await server;
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public void AQrOfTheOtherDirectionIsNamedAsSuch()
    {
        Assert.Equal(Str.Lib_ErrNeedStandbyQr, LocalHttpTransfer.CheckScannedUrl("http://10.0.0.2:8765/download", "upload"));
        Assert.Equal(Str.Lib_ErrNotLibraryQr, LocalHttpTransfer.CheckScannedUrl("http://10.0.0.2:80/upload", "upload"));
    }
}
