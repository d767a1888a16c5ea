// Tests of the Apple host stand-in: UIApplication.Main launching a small MAUI app of the test's own,
// showing its page on UIKit views, running the main thread, and keeping app data.
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using UIKit;
using Xunit;

namespace NorroRia.Tests;

public class HostTests
{
    sealed class TinyApp(Func<Window> window) : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) => window();
    }

    [Register("TinyDelegate")]
    sealed class TinyDelegate : MauiUIApplicationDelegate
    {
        public static Func<Window> MakeWindow = () => new Window(new ContentPage());
        public static int Terminated;

        protected override MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp(_ => new TinyApp(MakeWindow));
            return builder.Build();
        }

        public override void WillTerminate(UIApplication application) => Terminated++;
    }

    [Register("SceneDelegate")]
    sealed class TinySceneDelegate : MauiUISceneDelegate
    {
        public static readonly List<string> Links = new();

        public override void WillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions)
        {
            base.WillConnect(scene, session, connectionOptions);
            foreach (var ctx in connectionOptions.UrlContexts) Links.Add(ctx.Url.AbsoluteString!);
        }
    }

    /// <summary>Runs UIApplication.Main on its own thread, as a program's main thread, and waits for it to end.</summary>
    static void RunApp(Func<Window> window, params string[] args)
    {
        TinyDelegate.MakeWindow = window;
        TinyDelegate.Terminated = 0;
        Exception? error = null;
        var main = new Thread(() =>
        {
            try { UIApplication.Main(args, null, typeof(TinyDelegate)); }
            catch (Exception ex) { error = ex; }
        });
        main.Start();
        Assert.True(main.Join(TimeSpan.FromSeconds(30)), "the app did not close");
        if (error != null) throw error;
    }

    static void CloseSoon(Window w) => w.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () => Application.Current!.CloseWindow(w));

    [Fact]
    public void MainShowsThePageOnUIKitViewsAndEndsWhenTheWindowCloses()
    {
        var events = new List<string>();
        var surface = new BoxView();
        UIView? seen = null;
        double scale = 0;
        CoreGraphics.CGRect inWindow = default;
        bool? loaded = null;
        RunApp(() =>
        {
            var page = new ContentPage { Content = new Grid { Padding = 10, Children = { surface } } };
            var w = new Window(page) { Width = 640, Height = 480 };
            w.Created += (_, _) => events.Add("Created");
            w.Activated += (_, _) => events.Add("Activated");
            w.Destroying += (_, _) => events.Add("Destroying");
            page.Appearing += (_, _) => events.Add("Appearing");
            surface.Loaded += (_, _) =>
            {
                loaded = true;
                surface.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(20), () =>
                {
                    seen = surface.Handler?.PlatformView as UIView;
                    scale = (double)seen!.Window!.Screen.Scale;
                    inWindow = seen.ConvertRectToView(seen.Bounds, seen.Window);
                    CloseSoon(w);
                });
            };
            return w;
        });
        Assert.True(loaded);
        Assert.Equal(new[] { "Created", "Activated", "Destroying" }, events.Where(e => e != "Appearing"));
        Assert.Single(events, "Appearing");
        Assert.NotNull(seen);
        Assert.NotEqual(IntPtr.Zero, seen!.Handle);
        Assert.Equal(620, (double)seen.Bounds.Width);
        Assert.Equal(460, (double)seen.Bounds.Height);
        Assert.Equal(2, scale);
        Assert.Equal(10, (double)inWindow.X);
        Assert.Null(seen.Window);
        Assert.Equal(1, TinyDelegate.Terminated);
    }

    [Fact]
    public void ShellContentIsMadeAndShownAndBackgroundWorkReturnsToTheMainThread()
    {
        var label = new Label { Text = "home" };
        bool? onMain = null;
        RunApp(() =>
        {
            var shell = new Shell { Items = { new ShellContent { Route = "home", ContentTemplate = new DataTemplate(() => new ContentPage { Content = label }) } } };
            var w = new Window(shell);
            label.Loaded += async (_, _) =>
            {
                await Task.Run(() => Thread.Sleep(10));
                onMain = Microsoft.Maui.ApplicationModel.MainThread.IsMainThread;
                CloseSoon(w);
            };
            return w;
        });
        Assert.True(onMain);
        Assert.IsType<UILabel>(label.Handler?.PlatformView);
    }

    [Fact]
    public void PreferencesAreKeptInAJsonFileInTheAppDataFolder()
    {
        int got = 0;
        RunApp(() =>
        {
            var w = new Window(new ContentPage());
            w.Created += (_, _) =>
            {
                Microsoft.Maui.Storage.Preferences.Default.Set("host_test_count", 41);
                got = Microsoft.Maui.Storage.Preferences.Default.Get("host_test_count", 0) + 1;
                Microsoft.Maui.Storage.Preferences.Default.Set("host_test_count", got);
                CloseSoon(w);
            };
            return w;
        });
        Assert.Equal(42, got);
        var file = Path.Combine(AppleFolders.AppData, "Preferences", "standard.json");
        Assert.Contains("\"host_test_count\": 42", File.ReadAllText(file));
    }

    [Fact]
    public void QuittingStopsAndDestroysTheWindowThenTerminates()
    {
        var events = new List<string>();
        RunApp(() =>
        {
            var w = new Window(new ContentPage());
            w.Deactivated += (_, _) => events.Add("Deactivated");
            w.Stopped += (_, _) => events.Add("Stopped");
            w.Destroying += (_, _) => events.Add("Destroying");
            w.Created += (_, _) => w.Dispatcher.Dispatch(AppleHost.Terminate);
            return w;
        });
        Assert.Equal(new[] { "Deactivated", "Stopped", "Destroying" }, events);
        Assert.Equal(1, TinyDelegate.Terminated);
        Assert.Empty(AppleHost.OpenWindows);
    }

    [Fact]
    public void OverlayWindowFindsNoChildWindowWhereTheHostHasNone()
    {
        bool? shown = null;
        string? described = null;
        RunApp(() =>
        {
            var w = new Window(new ContentPage());
            w.Created += (_, _) =>
            {
                shown = NorroRia.Platforms.MacCatalyst.OverlayWindow.SetShown(true);
                described = NorroRia.Platforms.MacCatalyst.OverlayWindow.Describe();
                CloseSoon(w);
            };
            return w;
        });
        Assert.False(shown);
        Assert.Equal("3D の窓が見つからない", described);
    }

    [Fact]
    public void ASecondWindowKeepsTheAppRunningUntilItClosesToo()
    {
        var second = new Window(new ContentPage());
        var events = new List<string>();
        second.Created += (_, _) =>
        {
            events.Add("second created");
            second.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () => Application.Current!.CloseWindow(second));
        };
        RunApp(() =>
        {
            var first = new Window(new ContentPage());
            first.Created += (_, _) =>
            {
                Application.Current!.OpenWindow(second);
                CloseSoon(first);
            };
            first.Destroying += (_, _) => events.Add($"first destroyed, {AppleHost.OpenWindows.Count - 1} left");
            return first;
        });
        Assert.Equal(new[] { "second created", "first destroyed, 1 left" }, events);
        Assert.Equal(1, TinyDelegate.Terminated);
    }

    [Fact]
    public void ShellNavigationShowsTheNewRoutesPage()
    {
        var a = new Label { Text = "a" };
        var b = new Label { Text = "b" };
        bool bAppeared = false;
        bool? aOnScreen = null, bOnScreen = null;
        RunApp(() =>
        {
            var pageB = new ContentPage { Content = b };
            pageB.Appearing += (_, _) => bAppeared = true;
            var shell = new Shell
            {
                Items =
                {
                    new ShellContent { Route = "a", Content = new ContentPage { Content = a } },
                    new ShellContent { Route = "b", ContentTemplate = new DataTemplate(() => pageB) },
                },
            };
            var w = new Window(shell);
            // Loaded comes as soon as the page is in the window; its views are handled on the next turn.
            a.Loaded += (_, _) => a.Dispatcher.Dispatch(async () =>
            {
                var aView = (UIView)a.Handler!.PlatformView!;
                await shell.GoToAsync("//b");
                w.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () =>
                {
                    aOnScreen = aView.Window != null;
                    bOnScreen = (b.Handler?.PlatformView as UIView)?.Window != null;
                    Application.Current!.CloseWindow(w);
                });
            });
            return w;
        });
        Assert.True(bAppeared);
        Assert.False(aOnScreen);
        Assert.True(bOnScreen);
    }

    [Fact]
    public void AlertsAreDismissedSinceNoOneIsThereToPress()
    {
        bool? ok = null;
        string? choice = null;
        RunApp(() =>
        {
            var page = new ContentPage();
            var w = new Window(page);
            w.Created += (_, _) => w.Dispatcher.Dispatch(async () =>
            {
                ok = await page.DisplayAlertAsync("t", "m", "OK", "Cancel");
                choice = await page.DisplayActionSheetAsync("pick", "Cancel", null, "a", "b");
                CloseSoon(w);
            });
            return w;
        });
        Assert.False(ok);
        Assert.Equal("Cancel", choice);
        Assert.Contains(AppleEssentials.Requests, r => r.StartsWith("alert: t — m"));
    }

    [Fact]
    public void TheSceneDelegateGetsTheLinksTheProgramWasStartedWith()
    {
        TinySceneDelegate.Links.Clear();
        RunApp(() =>
        {
            var w = new Window(new ContentPage());
            w.Created += (_, _) => CloseSoon(w);
            return w;
        }, "--verbose", "pocketactor://pres?id=7");
        Assert.Equal(new[] { "pocketactor://pres?id=7" }, TinySceneDelegate.Links);
    }
}
