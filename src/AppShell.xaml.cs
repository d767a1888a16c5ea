/*
 * Builds the navigation shell: after the XAML items exist, items made only of developer routes are
 * dropped, and each remaining mapped page template is replaced so the page is resolved from the
 * service container (or by reflection) and wrapped by AppChrome.Apply. The constructor then starts
 * the store entitlement and PC-link services and, keyed on EVSALIA_AUTORUN, queues one self-check
 * or navigation on the dispatcher. OnNavigated tags the log context with the location, lets
 * BottomSheet and TierLock react to real page changes, and applies the chrome again when the
 * current page matches its route's type. Static helpers show snackbars and toasts.
 */
using System.Linq;
using NorroRia.Pages;
using CommunityToolkit.Maui.Core;
using Microsoft.Extensions.DependencyInjection;

namespace NorroRia;

public partial class AppShell : Shell
{
    /// <summary>
    /// RemoveDevRoutes drops any shell item whose contents all use these routes; because every
    /// ShellContent declared directly in the Shell gets its own item, this includes the hairSet
    /// entry.
    /// </summary>
    internal static readonly string[] DevRoutes =
        ["motion", "rbfxTest", "facialExpressionCapture", "poseDetection", "hairSet"];

    /// <summary>ルート名 ⇔ 型。一か所に置く。<see cref="WrapPagesWithChrome"/> と <see cref="OnNavigated"/> が使う。</summary>
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["home"] = typeof(HomePage),
        ["faceLandmarker"] = typeof(FaceLandmarkerPage),
        ["makeup"] = typeof(MakeupPage),
        ["hairSet"] = typeof(HairSetPage),
        ["clothingDesign"] = typeof(ClothingDesignPage),
        ["dataManagement"] = typeof(DataManagementPage),
        ["actor"] = typeof(ActorHubPage),
        ["assets"] = typeof(AssetHubPage),
        ["settings"] = typeof(SettingsPage),
        ["licenses"] = typeof(LicensesPage),
        ["subscription"] = typeof(SubscriptionPage),
        ["motion"] = typeof(MotionPage),
        ["rbfxTest"] = typeof(RbfxTestPage),
        ["facialExpressionCapture"] = typeof(FacialExpressionCapturePage),
        ["poseDetection"] = typeof(PoseDetectionPage),
    };

    /// <summary>
    /// InitializeComponent must run first so Items is populated, and RemoveDevRoutes runs before
    /// WrapPagesWithChrome so removed items are never given wrapping templates.
    /// </summary>
    public AppShell()
    {
        InitializeComponent();
        RemoveDevRoutes();
        WrapPagesWithChrome();

        // The x:Name field still refers to this content even after its item was taken out of
        // Items.
        PoseDetectionShellContent.IsVisible = false;

        NorroRia.Billing.StoreEntitlements.Start();
        NorroRia.Billing.PcLink.Start();
        if (Environment.GetEnvironmentVariable("EVSALIA_MEMLOG") == "1")
        {
            // Each sampled line is written to the console.
            NorroRia.Utilities.ProcessMemory.StartSampling(
                line => Console.WriteLine(line), 1000);
        }
        // Dispatch queues the work, so it runs only after the constructor returns and the shell is
        // in place.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "ex-test")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Diagnostics.ExceptionTest.RunAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "monkey")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Diagnostics.Monkey.RunAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "ui-chrome")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Ui.ChromeCheck.RunAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "nav-overlap")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Ui.NavOverlapCheck.RunAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "mode-check")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Ui.ModeCheck.RunAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "voice-credits")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Ui.VoiceCreditsGuide.RunCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "licenses-page")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Pages.LicensesPage.RunCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "actor-studio")
        {
            // These route jumps wait 1500 ms first; the motion, demo and face jumps below navigate
            // at once.
            Dispatcher.Dispatch(async () => { await Task.Delay(1500); await GoToAsync("//actor"); });
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")
            is "asset-hub" or "set-builder" or "asset-download" or "asset-dl-prod")
        {
            Dispatcher.Dispatch(async () => { await Task.Delay(1500); await GoToAsync("//assets"); });
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")
            is "makeup-page" or "makeup-light")
        {
            Dispatcher.Dispatch(async () => { await Task.Delay(1500); await GoToAsync("//makeup"); });
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")
            is "clothing-page" or "fabric-page" or "user-pattern")
        {
            Dispatcher.Dispatch(async () => { await Task.Delay(1500); await GoToAsync("//clothingDesign"); });
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "hair-items")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Pages.DemoPage.RunHairItemsCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "layer-fabric")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Pages.DemoPage.RunLayerCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "midwork")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Pages.DemoPage.RunMidworkCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "fit-check")
        {
            Dispatcher.Dispatch(async () => await NorroRia.Pages.DemoPage.RunFitCheckAsync());
        }
        // Any value beginning with "motion" matches, so "motion" and longer variants all land on
        // the motion route.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") is { } mv && mv.StartsWith("motion"))
        {
            Dispatcher.Dispatch(async () => await GoToAsync("//motion"));
        }
        // "demo-home" is excluded so that value stays on the first item, home; "demo" has no
        // PageTypes entry, so that page keeps its plain XAML template.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") is { } d && d.StartsWith("demo")
            && d != "demo-home")
        {
            Dispatcher.Dispatch(async () => await GoToAsync("//demo"));
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "face-photo")
        {
            Dispatcher.Dispatch(async () => await GoToAsync("//faceLandmarker"));
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "face-page")
        {
            Dispatcher.Dispatch(async () =>
                await NorroRia.Pages.FaceLandmarkerPage.RunFacePageCheckAsync());
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")
            is "hair-shots" or "hair-bench")
        {
            Dispatcher.Dispatch(async () => await GoToAsync("//hairSet"));
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")
            is "garment-save" or "garment-shots")
        {
            Dispatcher.Dispatch(async () => await GoToAsync("//clothingDesign"));
        }
        // Unlike the other autorun cases, this runs synchronously inside the constructor.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "wig-delete")
            DeleteWigsForAutorun();
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "pose-dump")
            Console.WriteLine("[PoseDump] このビルドには姿勢検出が入っていない（csproj の EvsaLiaPoseDetection が false）");
    }

    /// <summary>
    /// 中身がすべて開発用ルートの項目を外す。
    /// </summary>
    private void RemoveDevRoutes()
    {
        // ToList takes a snapshot so items can be removed while looping; All is true on an empty
        // sequence, so an item with no contents is removed as well.
        foreach (var item in Items.ToList())
        {
            var contents = item.Items.SelectMany(s => s.Items);
            if (contents.All(c => DevRoutes.Contains(c.Route)))
                Items.Remove(item);
        }
    }

    /// <summary>
    /// 各ページを<b>箱</b>（<see cref="NorroRia.Ui.AppChrome"/>）に入れて作るようテンプレートを差し替える。
    /// </summary>
    private void WrapPagesWithChrome()
    {
        // Flattens items to sections to contents so every ShellContent is visited once.
        var contents = Items.SelectMany(i => i.Items).SelectMany(s => s.Items);
        foreach (var sc in contents)
        {
            // Contents without a template, or whose route is not in PageTypes (such as demo), keep
            // their original template.
            if (sc.ContentTemplate == null || !PageTypes.TryGetValue(sc.Route, out var t))
                continue;
            // Copies the route into a local so each closure captures its own value.
            var route = sc.Route;
            sc.ContentTemplate = new DataTemplate(() =>
            {
                // Services are looked up when the page is created, not when the template is built;
                // if neither source is available, Activator needs a public parameterless
                // constructor.
                var services = IPlatformApplication.Current?.Services ?? Handler?.MauiContext?.Services;
                // GetServiceOrCreateInstance returns a registered instance or builds one with
                // constructor arguments taken from the container.
                return NorroRia.Ui.AppChrome.Apply(services is null
                    ? (Page)Activator.CreateInstance(t)!
                    : (Page)ActivatorUtilities.GetServiceOrCreateInstance(services, t), route);
            });
        }
    }

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        Diagnostics.AppLog.SetContext("page", args.Current?.Location?.OriginalString);
        // Logs when a bottom sheet or tier lock is still open as the page changes.
        if (Ui.BottomSheet.IsOpen || NorroRia.Billing.TierLock.Open != null)
            Console.WriteLine($"[Chrome] 板・案内を出したまま頁が移った：{args.Source}・{CurrentPage?.GetType().Name}");
        if (args.Source is ShellNavigationSource.ShellItemChanged or ShellNavigationSource.Push
            or ShellNavigationSource.Pop)
        {
            if (CurrentPage is { } p)
            {
                // Pages from CommunityToolkit namespaces are skipped; a null namespace counts as
                // an app page because the comparison is != true.
                if (p.GetType().Namespace?.StartsWith("CommunityToolkit.") != true)
                {
                    Ui.BottomSheet.OnNavigated(p);
                    NorroRia.Billing.TierLock.OnNavigated(p, Navigation);
                }
            }
        }

        if (CurrentPage is { } page)
        {
            // Route of the current ShellContent; IsInstanceOfType keeps a pushed page of another
            // type from being wrapped under this route.
            var route = CurrentItem?.CurrentItem?.CurrentItem?.Route;
            if (route is not null && PageTypes.TryGetValue(route, out var t) && t.IsInstanceOfType(page))
                Ui.AppChrome.Apply(page, route);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Shell's own handling, such as popping a pushed page, takes priority.
        if (base.OnBackButtonPressed())
            return true;
        // With a modal open, returning false leaves the back key to the platform.
        if (Navigation.ModalStack.Count > 0)
            return false;
        // Only a ContentPage whose Content is an AppChrome gets the OS back passed on; otherwise
        // false is returned.
        var chrome = (CurrentPage as ContentPage)?.Content as NorroRia.Ui.AppChrome;
        return chrome != null && chrome.HandleOsBack();
    }

    internal string VisibleFlyoutTitles() => NorroRia.Ui.AppChrome.TabTitles();

    /// <summary>
    /// EVSALIA_WIGS に挙げた名前のかつらファイルを消す（自動実行用）。
    /// </summary>
    private static void DeleteWigsForAutorun()
    {
        void Log(string m)
        {
            Console.WriteLine(m);
        }
        // Example: EVSALIA_WIGS "a, b" gives ["a","b"]; an unset variable gives no names, so
        // nothing is deleted.
        var names = (Environment.GetEnvironmentVariable("EVSALIA_WIGS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Log($"[WigDelete] ===== 開始 ===== 対象 {names.Length} 本");
        int n = 0;
        // Both roots are checked; GetFiles lists only files directly in each directory.
        foreach (var dir in new[] { NorroRia.Storage.AppStoragePaths.DataRoot, NorroRia.Storage.AppStoragePaths.Wigs })
        if (Directory.Exists(dir))
        foreach (var f in Directory.GetFiles(dir))
        {
            var file = Path.GetFileName(f);
            // For name "a" this matches files starting "wig_a_headlocal" or
            // "wig_a_bangs_headlocal", with ordinal case-sensitive comparison.
            if (names.Any(nm => file.StartsWith($"wig_{nm}_headlocal", StringComparison.Ordinal)
                || file.StartsWith($"wig_{nm}_bangs_headlocal", StringComparison.Ordinal)))
            {
                // The count rises only on a successful delete; a failure is logged and the loop
                // goes on to the next file.
                try { File.Delete(f); n++; Log("[WigDelete] 消した " + file); }
                catch (Exception e) { Log("[WigDelete] 消せなかった " + file + ": " + e.Message); }
            }
        }
        Log($"[WigDelete] {n} 個を消した");
        Log("[WigDelete] ===== 終了 =====");
    }

    public static async Task DisplaySnackbarAsync(string message)
    {
        var token = new CancellationTokenSource();
        var options = new SnackbarOptions
        {
            BackgroundColor = Color.FromArgb("#FF3300"),
            TextColor = Colors.White,
            ActionButtonTextColor = Colors.Yellow,
            CornerRadius = new CornerRadius(0),
            Font = Microsoft.Maui.Font.SystemFontOfSize(18),
            ActionButtonFont = Microsoft.Maui.Font.SystemFontOfSize(14)
        };
        // The "OK" action has no callback, and the token is never cancelled, so it does not cut
        // the snackbar short.
        await CommunityToolkit.Maui.Alerts.Snackbar.Make(message, null, "OK", null, options).Show(token.Token);
    }

    public static async Task DisplayToastAsync(string message)
    {
        // On Windows no toast is shown and the task completes at once.
        if (OperatingSystem.IsWindows())
            return;
        // The third argument is the text size.
        var toast = CommunityToolkit.Maui.Alerts.Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Short, 18);
        // The token cancels after five seconds, which limits how long Show can run.
        var token = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await toast.Show(token.Token);
    }
}
