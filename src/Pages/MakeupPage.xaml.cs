/*
 * Runs a scripted self-check of the makeup page against the first sample avatar, driving the
 * page's own buttons and tabs and logging each result as OK or NG. RunMakeupCheckAsync calls the
 * steps in a fixed order. The direct open must finish first because it waits on the Prepared
 * completion source, and later steps reuse the page state it leaves. Steps that swap the actor go
 * through RePrepareForCheckAsync and then restore the saved _target, so the next step sees the
 * first sample again. Screenshots go to one temp folder, static counters add up passes, failures
 * and clipped text, and every makeup recorded as created is deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MakeupPage : RbfxHostPage, IChromePage
{
    static bool _checkStarted;
    /// <summary>
    /// Static, so the counts belong to the whole process rather than to one page instance; _clip
    /// adds up the clipped-text counts returned by ChromeCheck.LogClipped.
    /// </summary>
    static int _ng, _ok, _clip;

    Button? _hairButton;
    ulong _wigNode;
    ulong _bangsNode;
    string? _wigShown;
    Matrix4x4? _wigHeadRest;
    string? _loadedSeedPath;
    string? _pushSeedPath;
    string? _shapeKeyPath;
    string? _shapeKey;
    BodySeedSkin.Result? _pushSeed;

    internal const float LightBaseIntensity = 2.2f;
    internal const float LightBrightnessMin = 0.3f;
    internal const float LightBrightnessMax = 2.0f;
    internal const float LightHeightMinDeg = -40f;
    internal const float LightHeightMaxDeg = 70f;
    /// <summary>
    /// The value 80 is also reused as the vertical orbit angle of the last view in BackShotsAsync.
    /// </summary>
    internal const float LightSideMaxDeg = 80f;
    /// <summary>
    /// The white point 6500 lies inside the 2700 to 10000 range, so a value set to white stays
    /// within the bounds.
    /// </summary>
    internal const float LightKelvinMin = 2700, LightKelvinWhite = 6500, LightKelvinMax = 10000;
    const string LightTabId = "light";
    Button? _lightButton;
    Action? _lightRefresh;
    internal Slider LightBrightnessSlider = null!;
    internal Slider LightHeightSlider = null!;
    internal Slider LightSideSlider = null!;
    internal Slider LightKelvinSlider = null!;
    internal Button LightResetButton = null!;
    static int _lightNg, _lightOk;

    static string _savedForTailor = "";
    /// <summary>
    /// Completed with a result string whose ordinal "OK" prefix marks success; the check installs
    /// it before waiting and sets it back to null once it has read the result.
    /// </summary>
    internal static TaskCompletionSource<string>? Prepared;
    internal static string? NameForCheck;
    /// <summary>
    /// Set to true for the whole check and reset in RunMakeupCheckAsync's finally block, even when
    /// a step throws.
    /// </summary>
    internal static bool SkipPromptsForCheck;

    Grid _viewBar = null!;
    Grid _panel = null!;
    Grid _tabBar = null!;
    ScrollView _tabScroll = null!;
    Label _notice = null!;
    Button _saveButton = null!;
    Button _frontButton = null!;
    Button _bareButton = null!;
    bool? _wide;

    /// <summary>
    /// RePrepareForCheckAsync overwrites this, so the steps that swap actors copy it into a local
    /// first and prepare it again at the end.
    /// </summary>
    ActorTarget _target = ActorTarget.Mock;
    int _prepareGen;
    bool _preparing;
    // The run that last set _preparing; only that run clears it
    int _preparingGen;
    // 最後に組んだのが今か
    bool _prepared;
    bool _dirty;
    bool _isSample;
    bool _bareFace;
    long _prepareStart;
    bool _fromTailor;
    Button? _lashShortcut;
    CardRow _sampleCards = null!;
    CardRow _mineCards = null!;
    Label _mineEmpty = null!;

    Switch _brushSwitch = null!;
    const int UvTestTextureSize = 1024;   // 視点⇔顔位置の通し検査の盤
    const float EarUnitsPerMeter = 100;
    ulong _bodyNodeHandle;
    ulong _bodyAnimatedModelHandle;
    ModestyCover? _modesty;   // 体に載せた巻き：外す時に一緒に消す
    ulong _headBoneNodeHandle;
    int _faceIndex;
    int _bodyIndex;
    int _lightHeightIndex;
    int _bodyBusy;
    string _bodyToneKey = "";
    bool _pointerPainting;
    string? _lastAppliedFaceTexture;
    const int PreviewSize = 512;

    int _settingIndex;
    int _layerIndex;
    bool _useCollar;
    bool _brushMode;
    bool _eraseMode;
    const int MaxUndo = 8;
    Microsoft.Maui.Graphics.Point? _lastPaintPoint;
    const int BrushMaskSize = 1024;
    string? _lastAlbedoNote, _lastCompositeNote; // 作れなかった理由

    bool _suppressSliderEvents;
    CancellationTokenSource? _previewCts;
    int _previewCount;
    string? _lastPreviewPath;
    FaceRegionTable? _regionTable;
    Image<Rgba32>? _previewBase;
    string? _previewBaseFaceId;
    bool _uvProbe;            // UV の通し検査の出力盤
    List<RbfxVector3>? _faceVertices;
    List<RbfxVector2>? _faceUvs;
    List<uint>? _faceIndices;
    int _cameraIndex;

    Grid RootGrid = null!;
    BoxView Body3DSurface = null!;

    static void CLog(string m) => Console.WriteLine(m);
    static void Ng(string m) { _ng++; CLog($"[MakeupCheck] NG {m}"); }
    static void Ok(string m) { _ok++; CLog($"[MakeupCheck] OK {m}"); }

    /// <summary>
    /// Polls the condition every 200 ms until the time runs out, then tests it once more. A
    /// condition that turns true during the last delay still counts. For example, 10 seconds gives
    /// about 50 polls plus that final test.
    /// </summary>
    static async Task<bool> WaitAsync(Func<bool> cond, double seconds)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (cond()) return true;
            await Task.Delay(200);
        }
        return cond();
    }

    /// <summary>
    /// Current Shell route as a string, or empty when there is no Shell or no current state.
    /// </summary>
    static string Where => Shell.Current?.CurrentState?.Location?.OriginalString ?? "";

    async Task RunMakeupCheckAsync()
    {
        SkipPromptsForCheck = true;
        var created = new List<string>();
        // The folder is emptied at the start, so it only ever holds images from the current run.
        _shots = Path.Combine(Path.GetTempPath(), "evsalia_makeup_page");
        Directory.CreateDirectory(_shots);
        foreach (var f in Directory.GetFiles(_shots)) File.Delete(f);
        CLog($"[MakeupCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・開発の欄 無し{(DevUi.ReleaseLook ? "（リリースの見た目）" : "")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
        try
        {
            await DirectOpenAsync(created);
            var wigs = Environment.GetEnvironmentVariable("EVSALIA_MAKEUPCHECK_BACK");
            // Back-shot mode replaces every later step. The early return still passes through
            // finally, so cleanup and the summary are logged.
            if (!string.IsNullOrEmpty(wigs)) { await BackShotsAsync(wigs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); return; }
            await HairAsync();
            if (Environment.GetEnvironmentVariable("EVSALIA_MAKEUPCHECK_REALTOUCH") == "1") await RealTouchAsync();
            await TabsAsync("縦");
            await PartsAsync();
            await TouchAsync();
            await OverwriteCheckAsync(created);
            await CheckRotationAsync();
            await FromTailorAsync(created);
        }
        catch (Exception ex) { Ng($"例外：{ex}"); }
        finally
        {
            // An id can be recorded more than once, so the list is de-duplicated. A failed delete
            // is only logged and does not add to the NG count.
            foreach (var id in created.Distinct())
                try { MakeupSettingStore.Delete(id); } catch (Exception ex) { CLog($"[MakeupCheck] 片付けられない {id}：" + ex.Message); }
            CLog($"[MakeupCheck] 片付け：作ったメイク {created.Distinct().Count()} を消した");
            SkipPromptsForCheck = false;
            NameForCheck = null;
            CLog("[MakeupCheck] 画の置き場：" + _shots);
            if (ModestyCover.AuditOn) CLog("[Modesty] 数え（この確かめの間）：" + ModestyCover.Audit.Summary());
            CLog($"[MakeupCheck] まとめ：OK {_ok}・NG {_ng}・字の欠け {_clip}");
            CLog("[MakeupCheck] ===== 終わり =====");
        }
    }

    static async Task Shot(Page page, string name)
    {
        try
        {
            // Only a ContentPage's Content is captured; a null view or a null capture result skips
            // the file without counting as a failure.
            var view = (page as ContentPage)?.Content;
            var result = view == null ? null : await view.CaptureAsync();
            if (result == null) return;
            await using var s = await result.OpenReadAsync();
            await using var f = File.Create(Path.Combine(_shots, name + ".png"));
            await s.CopyToAsync(f);
        }
        catch (Exception ex) { CLog("[MakeupCheck] 画を撮れない " + name + "：" + ex.Message); }
    }

    // 見本の 1 人目を直接開く
    async Task DirectOpenAsync(List<string> created)
    {
        // Reuses a completion source the page already installed, or creates one that a later
        // prepare will complete. The wait is capped at 600,000 ms, which is 10 minutes.
        var tcs = Prepared ??= new TaskCompletionSource<string>();
        if (await Task.WhenAny(tcs.Task, Task.Delay(600_000)) != tcs.Task)
        {
            Ng("10 分待っても準備が終わらない");
            return;
        }
        // Cleared so that a later prepare does not complete this already-finished source.
        Prepared = null;
        var a = (await ActorStore.SamplesAsync()).First();
        var body = a.Appearance["body"]!.GetValue<string>();
        var face = a.Appearance["face"]!.GetValue<string>();
        var makeup = a.Appearance["makeup"]!.GetValue<string>();
        // The page must show exactly the body, face and makeup ids stored in the first sample's
        // appearance, and the prepare result must start with "OK".
        var same = BodyIdForCheck == body && FaceIdForCheck == face && _setting.SettingId == makeup;
        if (!tcs.Task.Result.StartsWith("OK", StringComparison.Ordinal) || !same || !_prepared)
            Ng($"直接開いた：{tcs.Task.Result}・体型 {BodyIdForCheck}/{body}・顔 {FaceIdForCheck?[..8]}/{face[..8]}・メイク {_setting.SettingId}/{makeup}");
        else Ok($"直接開いた：{tcs.Task.Result}（見本の 1 人目「{a.Name}」と同じ）");
        if (Title != _displayName) Ng($"題「{Title}」がメイクの名前「{_displayName}」でない");
        else Ok($"題「{Title}」");
        // Delay before the screenshot so the opened page has time to settle.
        await Task.Delay(1500);
        await Shot(this, "01_direct");
    }

    static void Shot3D(string name)
    {
        try
        {
            // A capture counts only when SaveVisualProof returns 0 and the proof file exists. The
            // copy overwrites and adds a "_3d" suffix, so it sits beside the 2D shot of the same
            // name.
            if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(VisualProofPath))
                File.Copy(VisualProofPath, Path.Combine(_shots, name + "_3d.png"), true);
        }
        catch (Exception ex) { CLog($"[MakeupCheck] 3D の画を撮れない {name}：" + ex.Message); }
    }

    async Task HairAsync()
    {
        var a = (await ActorStore.SamplesAsync()).First();
        var want = a.Appearance["wig"]?.GetValue<string>();
        if (WigShownForCheck == want && HairOnForCheck)
            Ok($"ヘア：見本のヘア {want} を被っている（前髪のカード {(BangsShownForCheck ? "あり" : "なし")}）");
        else Ng($"ヘア：被っている {WigShownForCheck ?? "なし"}（見本 {want}）");
        FrameCameraOnHead();
        await Task.Delay(800);
        Shot3D("01b_hair_sample");
        // 坊主にする
        ((IButtonController)HairButtonForCheck).SendClicked();
        // Removing the hair is given 10 seconds and wearing it again 30. On success the button
        // text must flip between Makeup_HairOn and Makeup_HairOff.
        await WaitAsync(() => WigShownForCheck == null, 10);
        var clip = ChromeCheck.LogClipped(this, "ヘアを外した", "[MakeupCheck]");
        _clip += clip;
        if (WigShownForCheck == null && !HairOnForCheck && HairButtonForCheck.Text == Str.Makeup_HairOn)
            Ok($"ヘアを外した：坊主の頭・ボタン「{HairButtonForCheck.Text}」・知らせ「{_notice!.Text}」");
        else Ng($"ヘアを外せない：被っている {WigShownForCheck}・ボタン「{HairButtonForCheck.Text}」");
        await Task.Delay(800);
        Shot3D("01c_hair_off");
        await Shot(this, "01c_hair_off");
        ((IButtonController)HairButtonForCheck).SendClicked();     // また被せる
        await WaitAsync(() => WigShownForCheck != null, 30);
        if (WigShownForCheck == want && HairOnForCheck && HairButtonForCheck.Text == Str.Makeup_HairOff)
            Ok($"ヘアを被り直した：{WigShownForCheck}");
        else Ng($"ヘアを被り直せない：{WigShownForCheck}・ボタン「{HairButtonForCheck.Text}」");
        // The environment variable set to "0" skips the default-hair cases. Any other value, or no
        // value, runs them.
        if (Environment.GetEnvironmentVariable("EVSALIA_MAKEUPCHECK_HAIRDEFAULT") == "0") return;
        var keep = _target;
        foreach (var (body, wig) in new[] { ("h165_slender", "wig_medium_layered_seethrough_headlocal"),
            ("h184_slender", "wig_soft_mash_short_headlocal") })
        {
            // The `with` copy keeps the sample's other settings and clears only Wig and HairColor.
            // This way each body id is expected to fall back to the default wig listed beside it.
            var hairNote = await RePrepareForCheckAsync(keep with { Name = "ヘアなし", BodyId = body, Wig = null, HairColor = null });
            if (WigShownForCheck == wig && hairNote.StartsWith("OK", StringComparison.Ordinal))
                Ok($"ヘアの無いアクター（{body}）は既定 {wig} を被る{(BangsShownForCheck ? "・前髪のカード" : "")}：{hairNote}");
            else Ng($"ヘアの無いアクター（{body}）：被っている {WigShownForCheck ?? "なし"}（既定 {wig}）・{hairNote}");
            FrameCameraOnHead();
            await Task.Delay(800);
            Shot3D("01d_hair_default_" + body);
        }
        // 戻す：見本の 1 人目で終える
        var note = await RePrepareForCheckAsync(keep);
        if (note.StartsWith("OK", StringComparison.Ordinal) && WigShownForCheck == want)
            Ok($"見本の 1 人目に戻した：{note}");
        else Ng($"見本の 1 人目に戻せない：{note}・ヘア {WigShownForCheck}");
    }

    async Task BackShotsAsync(string[] wigs)
    {
        var keep = _target;
        var views = new (string Name, float U, float V)[]
        { ("正面", 0f, 0f), ("斜め後ろ右", 135f, 0f), ("斜め後ろ左", -135f, 0f),
          ("真後ろ", 180f, 0f), ("後ろ見下ろし", 180f, 35f), ("真上", 180f, 80f) };
        foreach (var wig in wigs)
        {
            var note = await RePrepareForCheckAsync(keep with { Wig = wig });
            CLog($"[MakeupCheck] 後ろ {wig}：{note}・被っている {WigShownForCheck ?? "なし"}・体型 {BodyIdForCheck}");
            foreach (var view in views)
            {
                FrameCameraOnHead();
                Orbit(view.U, view.V, 1f);
                await Task.Delay(700);
                // File names drop the wig prefix and suffix. For example,
                // "wig_soft_mash_short_headlocal" becomes "back_soft_mash_short_" followed by the
                // view name.
                Shot3D("back_" + wig.Replace("wig_", "").Replace("_headlocal", "") + "_" + view.Name);
            }
        }
        await RePrepareForCheckAsync(keep);
    }

    async Task<string> RePrepareForCheckAsync(ActorTarget target)
    {
        _target = target;
        // The source is installed before PrepareActorAsync starts, so a prepare that completes it
        // straight away is still seen.
        var tcs = Prepared = new TaskCompletionSource<string>();
        await PrepareAsync();
        if (await Task.WhenAny(tcs.Task, Task.Delay(600_000)) != tcs.Task)
            return "NG 10 分で準備が終わらない";
        Prepared = null;
        return tcs.Task.Result;
    }

    async Task RealTouchAsync()
    {
        FrameCameraOnHead();
        var before = _touch.FedCount;
        var o0 = OrbitForCheck;
        Console.WriteLine("[MakeupCheck] 指を待つ：回す（40 秒）");
        // Waits up to 40 seconds for a human drag to move the azimuth (Item1) by more than 5
        // degrees. A move from 10 to 17 passes, one from 10 to 14 does not.
        if (await WaitAsync(() => Math.Abs(OrbitForCheck.Item1 - o0.Item1) > 5, 40))
            Ok($"本物の指で回った（受けた点 {_touch.FedCount - before}・方位 {o0.Item1:0}→{OrbitForCheck.Item1:0}°）");
        else Ng($"本物の指で回らない（受けた点 {_touch.FedCount - before}）");
        await Task.Delay(1500);
        await Shot(this, "00_realtouch_orbit");
        FrameCameraOnHead();
        ((IButtonController)_tabButtons["brush"]).SendClicked();
        await Task.Delay(300);
        SetBrushMode(true);
        var t0 = StrokeTexelsForCheck;
        before = _touch.FedCount;
        Console.WriteLine("[MakeupCheck] 指を待つ：筆（40 秒）");
        // Needs both more stroke texels and painting finished, so a stroke still under the finger
        // is not counted yet.
        if (await WaitAsync(() => StrokeTexelsForCheck > t0 && !_pointerPainting, 40))
            Ok($"本物の指で筆が塗れた（受けた点 {_touch.FedCount - before}・塗った点 {t0}→{StrokeTexelsForCheck}）");
        else Ng($"本物の指で塗れない（受けた点 {_touch.FedCount - before}）");
        // Passing the count minus one means any preview already written satisfies the wait.
        await NextPreviewAsync(_previewCount - 1, "realtouch_brush");
        Console.WriteLine("[MakeupCheck] 指を待つ：終わり");
        await Task.Delay(2500);
        // The test stroke is undone and brush mode turned off before going back to the pick tab,
        // so later steps start from unpainted makeup.
        UndoStroke();
        SetBrushMode(false);
        ((IButtonController)_tabButtons["pick"]).SendClicked();
        await Task.Delay(300);
    }

    async Task TabsAsync(string where)
    {
        // Only visible tabs are clicked. The dev tab must be visible exactly when DevUi.Visible is
        // true.
        var ids = _tabButtons.Where(kv => kv.Value.IsVisible).Select(kv => kv.Key).ToList();
        var devTab = _tabButtons.TryGetValue("dev", out var d) && d.IsVisible;
        if (devTab != DevUi.Visible) Ng($"開発のタブ：見える {devTab}・開発の欄 {DevUi.Visible}");
        else Ok($"開発のタブは{(devTab ? "見える" : "見えない")}（開発の欄 無し{(DevUi.ReleaseLook ? "・リリースの見た目" : "")}）");
        foreach (var id in ids)
        {
            ((IButtonController)_tabButtons[id]).SendClicked();
            await Task.Delay(500);
            // A tab passes if it became the current _tab and its scroll content holds at least one
            // Button, Slider or Switch.
            var buttons = _tabScroll.Content?.GetVisualTreeDescendants()
                .OfType<View>().Count(v => v is Button or Slider or Switch) ?? 0;
            var clip = ChromeCheck.LogClipped(this, $"{where}・タブ {id}", "[MakeupCheck]");
            _clip += clip;
            if (_tab != id || buttons == 0) Ng($"{where}・タブ {id}：出ない（今 {_tab}・部品 {buttons}）");
            else Console.WriteLine($"[MakeupCheck] {where}・タブ {id}「{_tabButtons[id].Text}」：部品 {buttons}・字の欠け {clip}");
            await Shot(this, $"02_{where}_tab_{id}");
        }
        ((IButtonController)_tabButtons["pick"]).SendClicked();
        await Task.Delay(300);
    }

    async Task<string?> NextPreviewAsync(int before, string what)
    {
        // Needs the preview counter to pass the given value and the latest preview file to exist.
        // The file is copied out because a later preview can replace the latest path.
        if (!await WaitAsync(() => _previewCount > before && _lastPreviewPath != null && File.Exists(_lastPreviewPath), 30))
        { Ng(what + "：30 秒で見本の絵が貼られない"); return null; }
        var path = Path.Combine(_shots, "preview_" + what + ".png");
        try { File.Copy(_lastPreviewPath!, path, true); }
        catch (Exception ex) { Ng(what + "：絵を写せない " + ex.Message); return null; }
        return path;
    }

    /// <summary>
    /// Returns the mean absolute difference per RGB channel over every second pixel in both
    /// directions, from 0 to 255, or -1 when the sizes differ. Alpha is ignored.
    /// </summary>
    static double MeanDiff(string a, string b)
    {
        using var ia = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(a);
        using var ib = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(b);
        if (ia.Width != ib.Width || ia.Height != ib.Height) return -1;
        double d = 0;
        for (int y = 0; y < ia.Height; y += 2)
            for (int x = 0; x < ia.Width; x += 2)
            {
                var p = ia[x, y]; var q = ib[x, y];
                d += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
            }
        // For two 512×512 images there are 256·256·3 = 196,608 sampled channel values. If each
        // sampled pixel differs by 10 in red only, the sum is 655,360 and the result is about
        // 3.33.
        return d / (ia.Width / 2.0 * (ia.Height / 2.0) * 3);
    }
}
