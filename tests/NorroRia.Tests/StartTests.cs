// The start: the program launched as the README's start command does, headless on the host
// stand-in; it shows Home (the studio cards and the learn row) and ends cleanly on "quit".
using System.Diagnostics;
using Xunit;

namespace NorroRia.Tests;

public class StartTests
{
    [Fact]
    public void TheProgramStartsOnHomeAndEndsOnQuit()
    {
        var home = Directory.CreateTempSubdirectory("start").FullName;
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorroRia.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        psi.Environment["XDG_CACHE_HOME"] = Path.Combine(home, "cache");
        psi.Environment["EVSALIA_UI_LANG"] = "en";
        using var p = Process.Start(psi)!;
        var lines = new List<string>();
        var homeShown = new TaskCompletionSource();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (lines) lines.Add(e.Data);
            if (e.Data.StartsWith("[Learn]")) homeShown.TrySetResult();
        };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        Assert.True(homeShown.Task.Wait(TimeSpan.FromSeconds(60)), "Home was not shown: " + string.Join("\n", lines));
        p.StandardInput.WriteLine("quit");
        Assert.True(p.WaitForExit(30_000), "the program did not end on quit");
        Assert.Equal(0, p.ExitCode);
        lock (lines)
        {
            Assert.Contains(lines, l => l.StartsWith("[Studio] カード 4 枚：Talk・Song・Presentation・Live"));
            Assert.Contains(lines, l => l.StartsWith("[Lifecycle]"));
            Assert.Contains(lines, l => l.StartsWith("[AppLog] ふつうに終わる"));
        }
    }
}
