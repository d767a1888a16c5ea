// The program's pages and the program itself run in this process on the host stand-in: one
// helper for every in-process host test. A window of the test's own (a page or the program's
// AppShell) runs on the host's main loop until it closes; the program itself runs through its own
// AppDelegate on a tier the test sets by its own call, driven on its main thread or by input lines.
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using NorroRia.Billing;
using UIKit;
using Xunit;

namespace NorroRia.Tests;

internal static class OnHost
{
    sealed class HostApp(Func<Window> window) : Application
    {
        // Made on the main thread, so the window's pages take its dispatcher.
        protected override Window CreateWindow(IActivationState? activationState) => window();
    }

    [Register("TestHostDelegate")]
    sealed class HostDelegate : MauiUIApplicationDelegate
    {
        public static Func<Window> MakeWindow = () => new Window(new ContentPage());

        protected override MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp(_ => new HostApp(MakeWindow));
            return builder.Build();
        }
    }

    /// <summary>The program's own delegate, from this assembly, so the host keeps the tests' app name and data folders.</summary>
    [Register("TestProgramDelegate")]
    sealed class ProgramDelegate : AppDelegate;

    /// <summary>The host's Essentials, on the app folder the host's start names from a delegate of this assembly.</summary>
    internal static void Install()
    {
        AppleEssentials.Install(new MainLoop());
        AppleFolders.AppName = typeof(HostDelegate).Assembly.GetName().Name!;
    }

    /// <summary>Runs UIApplication.Main with the window the test makes, on a thread of its own as a program's main thread, until the window closes.</summary>
    internal static void Run(Func<Window> window, int seconds = 60)
    {
        HostDelegate.MakeWindow = window;
        Exception? error = null;
        var main = new Thread(() =>
        {
            try { UIApplication.Main([], null, typeof(HostDelegate)); }
            catch (Exception ex) { error = ex; }
        });
        main.Start();
        Assert.True(main.Join(TimeSpan.FromSeconds(seconds)), "the app did not close");
        if (error != null) throw error;
    }

    /// <summary>Shows the page in a window on the host's main thread, runs the script once the page has loaded, then closes.</summary>
    internal static void RunPage(Page page, Func<Task> script, int seconds = 60)
    {
        Exception? error = null;
        Run(() =>
        {
            var w = new Window(page) { Width = 1000, Height = 700 };
            page.Loaded += async (_, _) =>
            {
                try { await script(); }
                catch (Exception ex) { error = ex; }
                finally { Application.Current!.CloseWindow(w); }
            };
            return w;
        }, seconds);
        if (error != null) throw error;
    }

    /// <summary>Runs the page as RunPage does with its console lines kept, so the script waits for one by LineAsync (the window gets that wait's 60 s besides its own); returns the lines.</summary>
    internal static List<string> RunPageLines(Page page, Func<Task> script)
    {
        var console = Console.Out;
        // Nothing awaits an end line here: the page's run ends when its window closes.
        var lines = ConsoleLines.Now = new ConsoleLines("");
        Console.SetOut(lines);
        try { RunPage(page, script, 120); }
        finally { Console.SetOut(console); }
        lock (lines.Lines) return lines.Lines.ToList();
    }

    /// <summary>Keeps the program's console lines and tells when one starts with the awaited text.</summary>
    sealed class ConsoleLines(string until) : StringWriter
    {
        public static ConsoleLines? Now;
        public readonly List<string> Lines = [];
        public readonly TaskCompletionSource Done = new();

        public override void WriteLine(string? value)
        {
            lock (Lines) Lines.Add(value ?? "");
            if (value?.StartsWith(until) == true) Done.TrySetResult();
        }
    }

    /// <summary>
    /// Runs the program in this process on the host stand-in, on the given tier and switches, until a console line starts
    /// with until; drive, when given, runs on the main thread once the shell is up and prints until when it ends.
    /// </summary>
    internal static List<string> RunProgram(Plan? plan, string until, Func<Task>? drive, params (string Name, string Value)[] env)
    {
        var console = Console.Out;
        var lines = ConsoleLines.Now = new ConsoleLines(until);
        Exception? error = null;
        var all = env.Append(("ATOI_DL_BASE", DemoEditTests.NoStore())).ToArray();
        foreach (var (name, value) in all) Environment.SetEnvironmentVariable(name, value);
        FeatureTiers.DefaultOverride = plan;
        FeatureTiers.Refresh();
        Console.SetOut(lines);
        try
        {
            var main = new Thread(() => UIApplication.Main([], null, typeof(ProgramDelegate)));
            main.Start();
            if (drive != null)
            {
                Assert.True(SpinWait.SpinUntil(() => Shell.Current != null, 30_000), "the shell did not start");
                Shell.Current!.Dispatcher.Dispatch(async () =>
                {
                    try { await drive(); }
                    catch (Exception e) { error = e; }
                    finally { Console.WriteLine(until); }
                });
            }
            var seen = lines.Done.Task.Wait(TimeSpan.FromSeconds(90));
            var app = Application.Current!;
            app.Dispatcher.Dispatch(() => app.CloseWindow(app.Windows[0]));
            Assert.True(main.Join(TimeSpan.FromSeconds(30)), "the app did not close");
            lock (lines.Lines) Assert.True(seen, "no line " + until + ":\n" + string.Join("\n", lines.Lines.TakeLast(60)));
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
            lock (lines.Lines) return lines.Lines.ToList();
        }
        finally
        {
            Console.SetOut(console);
            foreach (var (name, _) in all) Environment.SetEnvironmentVariable(name, null);
            FeatureTiers.DefaultOverride = null;
            FeatureTiers.Refresh();
        }
    }

    /// <summary>Standard input whose lines the test sends; it ends when the test is done.</summary>
    sealed class InputLines : TextReader
    {
        public readonly System.Collections.Concurrent.BlockingCollection<string> Queue = new();
        public override string? ReadLine() => Queue.TryTake(out var line, Timeout.Infinite) && line != "\0" ? line : null;
    }

    /// <summary>The console, with a wait for a line that starts so.</summary>
    internal sealed class Output : StringWriter
    {
        public readonly List<string> All = new();
        public override void WriteLine(string? value) { lock (All) { All.Add(value ?? ""); Monitor.PulseAll(All); } }

        public string WaitFor(string start, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (All)
                while (true)
                {
                    if (All.FirstOrDefault(l => l.StartsWith(start)) is { } seen) return seen;
                    var left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "no line " + start + ":\n" + string.Join("\n", All.TakeLast(60)));
                    Monitor.Wait(All, left);
                }
        }
    }

    /// <summary>
    /// Runs the program here on the plan (null: the free tier) on the English UI, its input lines fed through standard
    /// input as the host reads them; drive sends lines and waits for console lines, and may raise the tier.
    /// </summary>
    internal static void RunWithInput(Plan? plan, Action<Action<string>, Output> drive, params (string Name, string Value)[] env)
    {
        var (stdin, stdout) = (Console.In, Console.Out);
        var input = new InputLines();
        var output = new Output();
        env = [.. env, ("EVSALIA_UI_LANG", "en"), ("ATOI_DL_BASE", DemoEditTests.NoStore())];
        foreach (var (name, value) in env) Environment.SetEnvironmentVariable(name, value);
        SetTier(plan);
        Console.SetIn(input);
        Console.SetOut(output);
        var main = new Thread(() => UIApplication.Main([], null, typeof(ProgramDelegate)));
        try
        {
            main.Start();
            output.WaitFor("[Studio] カード 5 枚");
            drive(input.Queue.Add, output);
        }
        finally
        {
            // Closed as the other in-process runs close it: a "quit" would leave the engine suspended for them.
            var app = Application.Current;
            app?.Dispatcher.Dispatch(() => app.CloseWindow(app.Windows[0]));
            var ended = main.Join(TimeSpan.FromSeconds(30));
            input.Queue.Add("\0");
            Console.SetIn(stdin);
            Console.SetOut(stdout);
            foreach (var (name, _) in env) Environment.SetEnvironmentVariable(name, null);
            SetTier(null);
            Assert.True(ended, "the program did not end");
        }
    }

    /// <summary>Waits on the main thread (up to 30 s) until done holds.</summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>Waits on the main thread (up to 60 s) for a console line of the running program that starts with the text, and returns it.</summary>
    internal static async Task<string> LineAsync(string start)
    {
        string? Seen() { lock (ConsoleLines.Now!.Lines) return ConsoleLines.Now.Lines.FirstOrDefault(l => l.StartsWith(start)); }
        for (var i = 0; i < 600 && Seen() == null; i++) await Task.Delay(100);
        lock (ConsoleLines.Now!.Lines)
            return Seen() ?? throw new Xunit.Sdk.XunitException("no line " + start + ":\n" + string.Join("\n", ConsoleLines.Now.Lines.TakeLast(40)));
    }

    /// <summary>Opens a scene on this run's Create page, as Home's card does, and waits until it is ready.</summary>
    internal static async Task<NorroRia.Pages.DemoPage> OpenSceneAsync(string sceneId)
    {
        var old = NorroRia.Pages.DemoPage.Instance;
        NorroRia.Pages.DemoPage.PendingStart = "scene:" + sceneId;
        await NorroRia.Pages.DemoPage.GoWithPendingAsync("OnHost");
        await Until(() => NorroRia.Pages.DemoPage.Instance != old && NorroRia.Pages.DemoPage.Instance.SceneReadyForCheck(sceneId));
        return NorroRia.Pages.DemoPage.Instance!;
    }

    /// <summary>Goes to the shell's route and waits for its page to be shown.</summary>
    internal static async Task<T> GoToAsync<T>(string route) where T : Page
    {
        await Shell.Current.GoToAsync(route);
        for (var i = 0; i < 200 && Shell.Current.CurrentPage is not T; i++) await Task.Delay(50);
        return Assert.IsType<T>(Shell.Current.CurrentPage);
    }

    /// <summary>Sets the tier by the test's own call, as a purchase would, while the program runs.</summary>
    internal static void SetTier(Plan? plan)
    {
        FeatureTiers.DefaultOverride = plan;
        FeatureTiers.Refresh();
    }
}
