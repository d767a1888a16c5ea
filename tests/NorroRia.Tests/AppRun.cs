// The program run as the README's start command runs it (headless on the host stand-in), with
// its own self-check switches set: a test waits for a console line, then ends the program on "quit".
using System.Diagnostics;
using Xunit;

namespace NorroRia.Tests;

public sealed class AppRun : IDisposable
{
    private readonly Process _p;
    private readonly List<string> _lines = new();
    private readonly List<(Func<string, bool> match, TaskCompletionSource<string> done)> _waits = new();

    /// <summary>The app's data folder of this run (XDG_DATA_HOME).</summary>
    public string DataHome { get; }

    public AppRun(params (string name, string value)[] env)
    {
        var home = Directory.CreateTempSubdirectory("run").FullName;
        DataHome = Path.Combine(home, "data");
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorroRia.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // A home of its own: the engine stand-in saves its view under the home's Documents, which runs side by side would share.
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        psi.Environment["XDG_CACHE_HOME"] = Path.Combine(home, "cache");
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
        psi.Environment["EVSALIA_UI_LANG"] = "en";
        foreach (var (name, value) in env) psi.Environment[name] = value;
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => Add(e.Data);
        _p.ErrorDataReceived += (_, e) => Add(e.Data);
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    private void Add(string? line)
    {
        if (line is null) return;
        lock (_lines)
        {
            _lines.Add(line);
            foreach (var w in _waits.Where(w => w.match(line))) w.done.TrySetResult(line);
        }
    }

    /// <summary>Every console line so far.</summary>
    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }

    /// <summary>Waits for the first line that matches (one printed earlier counts) and returns it.</summary>
    public string WaitFor(Func<string, bool> match, int seconds = 90)
    {
        var done = new TaskCompletionSource<string>();
        lock (_lines)
        {
            if (_lines.FirstOrDefault(match) is { } seen) return seen;
            _waits.Add((match, done));
        }
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(seconds)),
            "no such line within " + seconds + " s; the run printed:\n" + string.Join("\n", Lines.TakeLast(80)));
        return done.Task.Result;
    }

    public string WaitFor(string start, int seconds = 90) => WaitFor(l => l.StartsWith(start), seconds);

    /// <summary>Writes a host command line ("quit", "key NAME", "open URL").</summary>
    public void Send(string command) => _p.StandardInput.WriteLine(command);

    /// <summary>Ends the program on "quit" and returns its exit code.</summary>
    public int Quit()
    {
        if (!_p.HasExited) Send("quit");
        Assert.True(_p.WaitForExit(30_000), "the program did not end on quit");
        return _p.ExitCode;
    }

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill(true);
        _p.Dispose();
    }
}
