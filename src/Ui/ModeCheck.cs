/*
 * Runs a single self-check pass over the store build. Each check logs one OK or NG line, and every
 * NG adds to a shared static counter. RunAsync first resets the counter and logs the build state.
 * It then confirms that no developer route is in the shell and that none can be reached, checks
 * the review entry type and how tickets are read on each platform, and tours a fixed list of pages
 * for inspection. An optional tier check gets the same Ok, Ng and Log callbacks, so its failures
 * add to the same count. Because the counter is static, two runs must not overlap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace NorroRia.Ui;

public static partial class ModeCheck
{
    /// <summary>
    /// Holds the NG count for the current run. RunAsync resets it and only Ng raises it, so the
    /// final summary also includes NG results from the tier check.
    /// </summary>
    private static int _ng;

    private const bool ExpectCrashInLook = false;

    private static void Log(string m) => Console.WriteLine(m);

    private static void Ok(string m) { Log($"[ModeCheck] OK {m}"); }

    private static void Ng(string m) { _ng++; Log($"[ModeCheck] NG {m}"); }

    /// <summary>
    /// Returns true for the two settings notes, or for text that starts with the lost toast up to
    /// its first full-width opening parenthesis. The toast is built with an empty argument, so only
    /// its fixed leading part is compared, ordinally.
    /// </summary>
    private static bool AllowedBill(string t) =>
        t == Localization.Str.Pc_SettingsNote ||
        t == Localization.Str.Phone_SettingsNote ||
        t.StartsWith(Localization.Str.Pc_LostToast("").Split('（')[0], StringComparison.Ordinal);

    /// <summary>
    /// True on Android, and on iOS only when running on a physical device.
    /// </summary>
    private static bool SubscriptionExpected =>
        DeviceInfo.Current.Platform == DevicePlatform.Android ||
        (DeviceInfo.Current.Platform == DevicePlatform.iOS && DeviceInfo.Current.DeviceType == DeviceType.Physical);

    private static string State => "store";
    /// <summary>
    /// Builds a tag such as t2s3g10 for tier 2, 3 presentation slots and 10 GB of storage. The g
    /// part is left out when storage is zero.
    /// </summary>
    private static string TierTag =>
        $"t{(int)Billing.FeatureTiers.Current}s{Billing.FeatureTiers.PresSlots}" +
        (Billing.FeatureTiers.StorageGb > 0 ? $"g{Billing.FeatureTiers.StorageGb}" : "");

    public static async Task RunAsync()
    {
        _ng = 0;
        var dlBase = Environment.GetEnvironmentVariable("ATOI_DL_BASE");
        var dlBaseEnv = !string.IsNullOrEmpty(dlBase);
        var dlBasePref = "";
        // A failure to read the preference leaves it empty. Only whether it is present gets logged
        // and passed on.
        try { dlBasePref = Microsoft.Maui.Storage.Preferences.Default.Get("dl_base", "", null); } catch { }
        Log($"[ModeCheck] ===== 開始：状態 {State}・{TierTag}（{Billing.FeatureTiers.Describe()}）（組み込み {false}・リリースの見た目 {DevUi.ReleaseLook}・見せる {DevUi.Visible}）・{DeviceInfo.Current.Platform}・言葉 {(Localization.Str.IsEnglish ? "en" : "ja")}・不具合の記録の欄 {Diagnostics.CrashUpload.Available}・ATOI_DL_BASE {(dlBaseEnv ? "有" : "無")}・開発の欄の置き場の URL {(dlBasePref.Length > 0 ? "有" : "無")} =====");

        // Gives the shell time to settle before its items are read.
        await Task.Delay(2500);

        // Walks shell items, then sections, then contents, and keeps any route found in
        // AppShell.DevRoutes. The store build must have none.
        var devRoutes = Shell.Current.Items
            .SelectMany(i => i.Items)
            .SelectMany(x => x.Items)
            .Select(c => c.Route)
            .Where(r => AppShell.DevRoutes.Contains(r))
            .ToList();
        var want = 0;
        if (devRoutes.Count == want)
            Ok($"開発用の頁の道 {devRoutes.Count} 本（{want} 本が正しい）{(devRoutes.Count > 0 ? "：" + string.Join("・", devRoutes) : "")}");
        else
            Ng($"開発用の頁の道 {devRoutes.Count} 本（{want} 本のはず）：{string.Join("・", devRoutes)}");
        // Each developer route is also tried by direct navigation. It counts as blocked if
        // navigation throws or if the resulting location does not contain the route.
        foreach (var r in AppShell.DevRoutes)
        {
            bool moved;
            try
            {
                await Shell.Current.GoToAsync("//" + r);
                moved = Shell.Current.CurrentState.Location.OriginalString.Contains(r, StringComparison.Ordinal);
            }
            catch { moved = false; }
            if (moved)
                Ng("ストアの版で //" + r + " へ移れた");
            else
                Ok("ストアの版で //" + r + " へは移れない");
        }
        CheckReviewAbsent();

        await RoundAsync(State, dlBaseEnv, dlBasePref.Length > 0);

        // The tier check is skipped only when ATOI_MODECHECK_TIER is exactly "0"; if the variable
        // is unset, it still runs.
        if (Environment.GetEnvironmentVariable("ATOI_MODECHECK_TIER") != "0")
            await TierCheck.RunAsync(Ok, Ng, Log);
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(1000);

        Log($"[ModeCheck] まとめ：状態 {State}・{TierTag}・NG {_ng}");
        Log("[ModeCheck] ===== 終わり =====");
    }

    private static async Task RoundAsync(string state, bool dlBaseEnv, bool dlPref,
        string[]? routes = null)
    {
        // DefaultRoutes visits actor three times and home twice. A failed navigation, or landing
        // on something other than a ContentPage, logs NG and moves on to the next route.
        foreach (var route in routes ?? DefaultRoutes)
        {
            var label = route;
            // The stopwatch starts before navigation, so the elapsed time passed to Inspect
            // includes every wait below.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await Shell.Current.GoToAsync("//" + route);
            }
            catch (Exception e)
            {
                Ng($"{label}：移れない {e.Message}");
                continue;
            }

            await Task.Delay(1500);
            if (Shell.Current.CurrentPage is not ContentPage page)
            {
                Ng($"{label}：頁が無い（{Shell.Current.CurrentPage?.GetType().Name ?? "null"}・{Shell.Current.CurrentState.Location}）");
                continue;
            }

            string? openByClick = route switch
            {
                "makeup"         => "makeup_tab_pick",
                "clothingDesign" => "cloth_tab_garment",
                _ => null,
            };
            // On makeup and clothingDesign pages, polls every 100 ms, up to 300 times (about 30
            // s), for the element with the given AutomationId. Timing out is not an NG by itself.
            if (openByClick != null) for (var i = 0; i < 300 && Find(page, openByClick) == null; i++)
                await Task.Delay(100);
            await Task.Delay(500);

            Inspect(page, label, state, dlBaseEnv, dlPref, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Searches the page's whole visual tree and returns the first VisualElement whose AutomationId
    /// matches, or null if none does.
    /// </summary>
    private static Element? Find(Microsoft.Maui.Controls.Page page, string id) =>
        page.GetVisualTreeDescendants().OfType<VisualElement>().FirstOrDefault(v => v.AutomationId == id);

    /// <summary>
    /// Returns the text of a Label or Button, or null for any other element.
    /// </summary>
    internal static string? TextOf(VisualElement v) => v switch { Label l => l.Text, Button b => b.Text, _ => null };

    private static bool ReviewEntryExpected =>
        DeviceInfo.Current.Platform == DevicePlatform.WinUI;

    private static void CheckReviewAbsent()
    {
        bool expect = DeviceInfo.Current.Platform == DevicePlatform.WinUI;
        // The review entry counts as present only if a type with this exact name exists in this
        // assembly.
        bool has = typeof(ModeCheck).Assembly.GetType("NorroRia.Billing.ReviewAccess") != null;
        if (has == expect)
            Ok($"審査用の入口のコード：{(has ? "ある" : "無い")}（{(expect ? "ある" : "無い")}が正しい）");
        else
            Ng($"審査用の入口のコード：{(has ? "ある" : "無い")}（{(expect ? "ある" : "無い")}はず）");

        string tk = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "billing", "ticket.json");
        bool debugSrc = Billing.FeatureTiers.Source is "審査用の札" or "PC の札";
        bool reads = Billing.TierTicket.AppliesHere
                     && System.IO.File.Exists(tk) && Billing.FeatureTiers.ActiveTicket != null;
        bool mac = DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;
        Log($"[ModeCheck] 札のファイル {(System.IO.File.Exists(tk) ? "有" : "無")}・札を見る版 {Billing.TierTicket.AppliesHere}・段の出所 {Billing.FeatureTiers.Source}");
        // スマートフォンのストアの版は PC の札を見ない。審査用の札は Windows であるき
        // AppliesHere だけでは分からないので、ここでも見る
        if (DeviceInfo.Current.Platform != DevicePlatform.WinUI && !mac && (Billing.TierTicket.AppliesHere || debugSrc))
            Ng("スマートフォンのストアの版で札を見ている（出所 " + Billing.FeatureTiers.Source + "）");
        else if (DeviceInfo.Current.Platform != DevicePlatform.WinUI && !mac)
            Ok($"スマートフォンのストアの版は札を見ない（札のファイル {(System.IO.File.Exists(tk) ? "有" : "無")}・段 {(int)Billing.FeatureTiers.Current}）");
        else if (mac && Billing.FeatureTiers.Source == "審査用の札")
            Ng("Mac のストアの版で審査用の札を使っている");
        else if (mac)
            Ok($"Mac のストアの版は PC の札だけを見る（札のファイル {(System.IO.File.Exists(tk) ? "有" : "無")}・出所 {Billing.FeatureTiers.Source}・段 {(int)Billing.FeatureTiers.Current}）");
        else if (debugSrc != reads)
            Ng("札の扱いが合わない（出所 " + Billing.FeatureTiers.Source + "）");
    }

    /// <summary>
    /// Matches developer wording. 開発 does not count when it is followed by 者サービス or 者に送.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DevWords =
        new(@"開発(?!者サービス|者に送)|Developer|Rbfx|Pose Detection|Facial Expression|ヘアセット|例外の記録",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches billing wording, ignoring case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BillWords =
        new(@"購読|有償|プレミアム|サブスク|Subscri|Premium|Upgrade|アップグレード",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly string[] DefaultRoutes =
        ["home", "actor", "assets", "dataManagement", "settings",
         "makeup", "actor", "clothingDesign", "actor", "home"];

    /// <summary>
    /// Names an element for log lines: its AutomationId if set, otherwise its button or label text
    /// cut by Cut, otherwise its type name.
    /// </summary>
    private static string Name(VisualElement v)
    {
        if (!string.IsNullOrEmpty(v.AutomationId)) return v.AutomationId!;
        return v switch
        {
            Button b => "ボタン「" + Cut(b.Text ?? "") + "」",
            Label l  => "字「" + Cut(l.Text ?? "") + "」",
            _        => v.GetType().Name,
        };
    }

    /// <summary>
    /// Longer strings become their first 40 characters plus an ellipsis; shorter strings are
    /// returned unchanged.
    /// </summary>
    private static string Cut(string s) => s.Length > 40 ? s[..40] + "…" : s;
}
