/*
 * Runs the page's built-in self-check, which drives the page through its own buttons and compares
 * what is shown against the expected state. It tallies results in static counters and saves
 * screenshots to a temp folder. RunClothingCheckAsync runs the steps in a fixed order, and each
 * step relies on the state the previous one left. DirectOpenAsync comes first because it waits on
 * Prepared. Saved presets and variant folders are gathered in lists during the run and deleted in
 * the finally block, and Shot and Shot3D swallow their own errors so a failed capture never stops
 * the run.
 */
#pragma warning disable CS8619
// 着ている服の型紙を作る画面。体型と服をえらび、必要事項を入れて 型紙をつくる。
// 称は NorroRia.Pages.ClothingDesignPage（Pages/ClothingDesignPage.xaml が Class で指す）。

using System.IO.Compression;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using RbfxMauiHost.Native;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using NorroRia.PageModels;
using NorroRia.Ui;
namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // 確かめの印
    //   ATOI_CLOTHCHECK_GARMENTS=0 → 服を変える検査を飛ばす
    static bool _checkStarted;
    /// <summary>
    /// These counters are static, so every instance of the page shares them, and the summary line
    /// prints them as they stand at the end.
    /// </summary>
    static int _ng, _ok, _clip;
    /// <summary>
    /// DirectOpenAsync reuses this source if it is already set and creates one otherwise. It clears
    /// the field after the wait, and a result beginning with "OK" is required for a pass.
    /// </summary>
    internal static TaskCompletionSource<string>? Prepared;
    static void CLog(string m) => global::System.Console.WriteLine(m);
    static void Ng(string m) { _ng++; CLog("[ClothingCheck] NG " + m); }
    static void Ok(string m) { _ok++; CLog("[ClothingCheck] OK " + m); }
    /// <summary>
    /// Polls every 200 ms until the condition holds or time runs out. A final check after the loop
    /// lets a condition that became true right at the deadline still count; with 40 seconds that is
    /// about 200 polls.
    /// </summary>
    static async Task<bool> WaitAsync(Func<bool> cond, double seconds)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds) { if (cond()) return true; await Task.Delay(200); }
        return cond();
    }
    /// <summary>
    /// Yields the Shell's current route, or an empty string when the shell, state or location is
    /// null.
    /// </summary>
    static string Where => Shell.Current?.CurrentState?.Location?.OriginalString ?? "";

    // ---------- 確かめ ----------
    async Task RunClothingCheckAsync()
    {
        // この検査が出した画の数・見つけた字の欠け・残した自分の物だけを片付ける（本筋の資料に触れない）。
        SkipPromptsForCheck = true;
        // Both lists are passed to the save and fit steps, so whatever ends up in them is removed
        // in the finally block even when a step throws.
        var presets = new List<(string h, string name)>();
        var variants = new List<string>();
        // CreateDirectory does nothing if the folder exists, and emptying it leaves only this
        // run's screenshots.
        _shots = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atoi_clothing_page");
        Directory.CreateDirectory(_shots);
        foreach (var f in Directory.GetFiles(_shots)) File.Delete(f);
        CLog($"[ClothingCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・開発の欄 {(Ui.DevUi.Visible ? "有り" : "無し")}{(Ui.DevUi.ReleaseLook ? "（リリースの見た目）" : "")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
        // Real-touch runs only when its variable is "1"; the garment step is skipped only when its
        // variable is "0".
        try
        {
            await DirectOpenAsync();
            if (Environment.GetEnvironmentVariable("ATOI_CLOTHCHECK_REALTOUCH") == "1") await RealTouchAsync();
            await TabsAsync("縦");
            await ViewModesAsync();
            await SizesAsync();
            if (Environment.GetEnvironmentVariable("ATOI_CLOTHCHECK_GARMENTS") != "0") await GarmentsAsync();
            await TouchAsync();
            await DesignFitFlowForCheck(presets);
            await FitAsync(variants);
            await RotationCheckAsync();
            await FromTailorAsync();
        }
        catch (Exception e) { Ng("例外：" + e); }
        finally
        {
            // Distinct handles a pair recorded twice, and each delete has its own try so one
            // failure does not stop the rest.
            foreach (var (h, name) in presets.Distinct())
            {
                try { await GarmentUserPresetStore.DeleteAsync(h, name); }
                catch (Exception e) { CLog("[ClothingCheck] 片付けられない " + name + "：" + e.Message); }
            }
            foreach (var dir in variants.Distinct())
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (Exception e) { CLog("[ClothingCheck] 片付けられない " + dir + "：" + e.Message); }
            }
            CLog($"[ClothingCheck] 片付け：寸法の組 {presets.Distinct().Count()}・残した形 {variants.Distinct().Count()} を消した");
            // These flags are reset after the cleanup so later use of the page shows prompts
            // again.
            SkipPromptsForCheck = false;
            NameForCheck = null;
            CLog("[ClothingCheck] 画の置き場：" + _shots);
            if (ModestyCover.AuditOn) CLog("[Modesty] 数え（この確かめの間）：" + ModestyCover.Audit.Summary());
            CLog($"[ClothingCheck] まとめ：OK {_ok}・NG {_ng}・字の欠け {_clip}");
            CLog("[ClothingCheck] ===== 終わり =====");
        }
    }

    // ページの中身を撮って、画の置き場へ png で残す。
    static async Task Shot(Page page, string name)
    {
        try
        {
            // Only a ContentPage's content is captured; any other page, or a null capture, writes
            // no file.
            if ((page as ContentPage)?.Content is VisualElement view && await view.CaptureAsync() is IScreenshotResult shot)
            {
                await using var s = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
                await using var d = File.Create(System.IO.Path.Combine(_shots, name + ".png"));
                await s.CopyToAsync(d);
            }
        }
        catch (Exception e) { CLog("[ClothingCheck] 画を撮れない " + name + "：" + e.Message); }
    }

    // 3D の画を撮って、画の置き場へ写す。
    static void Shot3D(string name)
    {
        try
        {
            // A copy happens only when the bridge returns zero and the proof file exists. The
            // overwrite flag replaces a file left by an earlier shot with the same name.
            if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(VisualProofPath))
                File.Copy(VisualProofPath, System.IO.Path.Combine(_shots, name + "_3d.png"), true);
        }
        catch (Exception e) { CLog("[ClothingCheck] 3D の画を撮れない " + name + "：" + e.Message); }
    }

    /// <summary>
    /// Raises Clicked through IButtonController, as a tap would, without any touch input.
    /// </summary>
    void Press(Button b) => ((IButtonController)b).SendClicked();

    // 直接に開いた場面が、見本の人（1 人目）の体型・服・名で出たか。顔を撮って確かめる（呼び出しを信じない）。
    async Task DirectOpenAsync()
    {
        var tcs = Prepared ?? (Prepared = new TaskCompletionSource<string>());
        // 600_000 ms is the ten minutes named in the failure message.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(600_000));
        if (done != tcs.Task) { Ng("10 分待っても準備が終わらない"); return; }
        Prepared = null;
        var first = (await ActorStore.SamplesAsync()).First();
        var appearance = first.Appearance!;
        string bodyId = appearance["body"]!.GetValue<string>();
        var g0 = appearance["garments"] as JsonArray;
        // A missing garments array gives an empty list.
        List<string> ids = g0 == null ? new() : [.. g0.Select(n => n!.GetValue<string>())];
        // Takes the first garment id that some GarmentChoices entry matches on linux; if none
        // match, "tshirt" is expected.
        string recipeId = ids.FirstOrDefault(g => GarmentChoices.Any(c => c.Key == g)) ?? "tshirt";
        bool sameBody = BodyIdForCheck == bodyId && RecipeIdForCheck == recipeId
                       && _target?.Name == first.Name;
        // A pass needs the OK result, the same body, recipe and name, the prepared flag, cloth
        // shown in 3D and at least one piece.
        if (tcs.Task.Result.StartsWith("OK", StringComparison.Ordinal) && sameBody && _prepared
            && ClothShownForCheck && PieceCountForCheck > 0)
            Ok($"直接開いた：{tcs.Task.Result}（見本の 1 人目「{first.Name}」の体型・服 {string.Join("+", ids)}）");
        else Ng($"直接開いた：{tcs.Task.Result}・体型 {BodyIdForCheck}/{bodyId}・服 {RecipeIdForCheck}/{recipeId}・名前 {_target?.Name}/{first.Name}・3D の服 {ClothShownForCheck}・駒 {PieceCountForCheck}");
        if (!Title.StartsWith(GarmentName(_garmentIndex), StringComparison.Ordinal))
            Ng("題「" + Title + "」が服の名前で始まらない");
        else
            Ok("題「" + Title + "」");
        // Right after opening, no value should have been overridden by hand.
        if (_viewModel.ExplicitOverrides.Count != 0)
            Ng("開いた直後に手で替えた値がある：" + string.Join("・", _viewModel.ExplicitOverrides.Keys));
        await Task.Delay(1500);
        await Shot(this, "01_direct");
        Shot3D("01_direct");
    }

    // 本物の指で回せるか（ATOI_CLOTHCHECK_REALTOUCH=1）。
    //   40 秒のうちに方位が 5° より動けば OK。
    async Task RealTouchAsync()
    {
        SetViewMode("3d");
        FrameFront();
        int fed = _touch.FedCount;
        var o0 = OrbitForCheck;
        CLog("[ClothingCheck] 指を待つ：回す（40 秒）");
        // Item1 is the azimuth; for example, a move from 0° to 12° passes, while 0° to 4° does
        // not.
        if (await WaitAsync(() => Math.Abs(OrbitForCheck.Item1 - o0.Item1) > 5f, 40))
            Ok($"本物の指で回った（受けた点 {_touch.FedCount - fed}・方位 {o0.Item1:0}→{OrbitForCheck.Item1:0}°）");
        else Ng($"本物の指で回らない（受けた点 {_touch.FedCount - fed}）");
        CLog("[ClothingCheck] 指を待つ：終わり");
        await Task.Delay(1500);
        await Shot(this, "00_realtouch_orbit");
        FrameFront();            // 次の検査に渡す前に、撮る向き・距離へ戻す
        // Clears the mode forced to 3D above and places the views again before the next step.
        _viewMode = null; PlaceViews();
    }

    // 下の欄のタブ。開発のタブの有無を見て、どのタブも出るか、字の欠けを数える。
    async Task TabsAsync(string where)
    {
        // Only the tabs visible before any press are walked.
        var staying = _tabButtons.Where(kv => kv.Value.IsVisible).Select(kv => kv.Key).ToList();
        bool devShown = _tabButtons.TryGetValue("dev", out var dev) && dev.IsVisible;
        // The dev tab's visibility must match the dev UI setting either way.
        if (devShown != Ui.DevUi.Visible)
            Ng($"開発のタブ：見える {devShown}・開発の欄 {Ui.DevUi.Visible}");
        else
            Ok($"開発のタブは{(devShown ? "見える" : "見えない")}（開発の欄 {(Ui.DevUi.Visible ? "有り" : "無し")}{(Ui.DevUi.ReleaseLook ? "・リリースの見た目" : "")}）");
        foreach (var id in staying)
        {
            Press(_tabButtons[id]);
            await Task.Delay(600);
            int n = _tabScroll.Content?.GetVisualTreeDescendants().OfType<View>()
                .Count(v => v is Button or Entry or Switch) ?? 0;   // タブの中の、押せる札・入れる欄・切り替えの数（他の場面と同じ定義）
            int clip = ChromeCheck.LogClipped(this, where + "・タブ " + id, "[ClothingCheck]");
            _clip += clip;
            // Fails when pressing did not make this tab current or it holds no buttons, entries or
            // switches.
            if (_tab != id || n == 0)
                Ng($"{where}・タブ {id}：出ない（今 {_tab}・部品 {n}）");
            else
                CLog($"[ClothingCheck] {where}・タブ {id}「{_tabButtons[id].Text}」：部品 {n}・字の欠け {clip}");
            await Shot(this, "02_" + where + "_tab_" + id);
        }
        Press(_tabButtons["garment"]);                  // 型紙タブに戻しておく
        await Task.Delay(300);
    }

    // 見る所。見える所・隠れる所を見て、ちらつかない用の印（_3dShown）も付き合わせる。
    async Task ViewModesAsync()
    {
        foreach (var mode in new[] { "pattern", "both", "3d" })
        {
            Press(_viewButtons[mode]);
            await Task.Delay(800);
            // "pattern" hides 3D and shows the map, "both" shows both, and "3d" hides the map.
            bool want3d = mode != "pattern", wantMap = mode != "3d";
            // The _3dShown flag must agree with the surface's visibility as well.
            if (CurrentViewMode == mode && Body3DSurface.IsVisible == want3d
                && PatternGraphicsView.IsVisible == wantMap && _3dShown == want3d)
                Ok($"見る所「{_viewButtons[mode].Text}」：3D {(want3d ? "出る" : "隠れる")}・型紙 {(wantMap ? "出る" : "隠れる")}（{(_wide == true ? "広い" : "縦")}）");
            else Ng($"見る所 {mode}：今 {CurrentViewMode}・3D {Body3DSurface.IsVisible}/{_3dShown}・型紙 {PatternGraphicsView.IsVisible}");
            int clip = ChromeCheck.LogClipped(this, "見る所 " + mode, "[ClothingCheck]");
            _clip += clip;
            await Shot(this, "03_view_" + mode);
        }
        // Clears the mode last pressed ("3d") before placing the views again.
        _viewMode = null; PlaceViews();
        await Task.Delay(500);
    }
    /// <summary>
    /// Returns null when no parameter row has this key.
    /// </summary>
    GarmentParameterRow? RowOf(string key) => _viewModel.Parameters.FirstOrDefault(r => r.Definition.Key == key);
}
