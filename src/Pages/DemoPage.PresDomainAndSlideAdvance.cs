/*
 * Runs a self-check of presentation links, measures how the 3D view frames a screen or slides, and
 * drives the slide-advance controls. PresDomainCheckAsync picks a host, runs tables of link
 * strings through PresLink's parse, match and make calls, and reports each expected result through
 * judge. It then opens a small pack as a baseline scene and confirms that rejected links leave
 * _openSeq and _openSceneId unchanged. Finally it opens packs by link from the demo page and from
 * home, counting scene opens and taking a 16:9 still each time. MeasureEdge compares slot, camera
 * and captured-image aspects and checks projected screen corners. The slide helpers show the
 * next-page hint and the slide count, and offer a popup that switches between manual and timed
 * advance.
 */
using System.Linq;
using System.Numerics;
using NorroRia.Rbfx;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Presentation;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using RbfxMauiHost.Native;
using NorroRia.Localization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// judge receives a pass flag and a message, and serverUrl maps a path to a URL on the test
    /// server. When no usable host is found, the method reports a single failure and returns before
    /// any other check runs.
    /// </summary>
    private async System.Threading.Tasks.Task PresDomainCheckAsync(
        System.Action<bool, string> judge, System.Func<string, System.Uri> serverUrl)
    {
        string? testHost = Environment.GetEnvironmentVariable("EVSALIA_PRES_TEST_HOST");
        // A non-empty test-host environment variable overrides the build domain and is lowercased.
        // Otherwise OurDomain is used, and it may be empty.
        string host = testHost is { Length: > 0 } ? testHost.ToLowerInvariant() : PresLink.OurDomain;
        PackLog($"我々のドメイン（csproj）「{PresLink.OurDomain}」・受けるホスト {string.Join(",", PresLink.OurHosts)}・確かめるホスト {host}");
        // The host must appear in OurHosts, compared case-insensitively. An empty host fails here
        // as well.
        if (host.Length == 0 || !PresLink.OurHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
        { judge(false, "確かめるホストが無い（EVSALIA_PRES_TEST_HOST も csproj のドメインも空・形が違う：" + host + "）"); return; }

        // The pack URL contains a space, a query and "&" so that escaping is exercised. Escaping
        // it once keeps "&" and "=" from splitting the u value when other keys share the fragment.
        const string packUrl = "https://example.com/a b/x.zip?sig=1&e=2";
        string escapedPackUrl = Uri.EscapeDataString(packUrl);

        // Each row holds the link text, the flag passed to TryParse, and the expected pack URL, or
        // null when the link must be rejected. The rows cover /p and /p/, an uppercase host, extra
        // keys, a query instead of a fragment, a wrong path, non-https pack URLs, a missing u, an
        // http outer link, a foreign domain, and hosts that only contain ours as a prefix or
        // suffix.
        foreach (var (u, wantNative, want) in new[]
        {
            ($"https://{host}/p#u={escapedPackUrl}&t=%E9%A1%8C",        false, packUrl),
            ($"https://{host}/p/#u={escapedPackUrl}",                   false, packUrl),
            ($"https://{host.ToUpperInvariant()}/p#u={escapedPackUrl}", false, packUrl),                   // ホストは大文字小文字を問わない
            ($"https://{host}/p#u={escapedPackUrl}&zz=1",               false, packUrl),                   // 他のキーは無視
            ($"https://{host}/p?u={escapedPackUrl}",                    false, null),                // 包みの場所は # だけ
            ($"https://{host}/p?u={escapedPackUrl}",                    true,  null),
            ($"https://{host}/q#u={escapedPackUrl}",                    false, null),                // 形が違う
            ($"https://{host}/p#u={Uri.EscapeDataString("http://example.com/x.zip")}",   false, null),
            ($"https://{host}/p#u={Uri.EscapeDataString("file:///etc/passwd")}",         false, null),
            ($"https://{host}/p#t=only",                   false, null),                 // u が無い
            ($"https://{host}/p",                          false, null),
            ($"http://{host}/p#u={escapedPackUrl}",                     false, null),                 // 読むのは https
            ($"https://other.example/p#u={escapedPackUrl}",             false, null),                 // ほかのドメイン
            ($"https://{host}.evil.example/p#u={escapedPackUrl}",       false, null),                 // ホストの中身を入れ替えない
            ($"https://evil-{host}/p#u={escapedPackUrl}",               false, null),
        })
        {
            var (link, why) = PresLink.TryParse(u, wantNative);
            // Both sides are compared as AbsoluteUri so that escaping differences, such as the
            // space, do not cause a mismatch. An accepted link must also have Form "ours"; a
            // rejected row only needs a null link.
            bool ok = want == null ? link == null
                : link?.PackUrl.AbsoluteUri == new Uri(want).AbsoluteUri && link.Form == "ours";
            judge(ok, $"我々の形「{u}」（そのまま {wantNative}）→ {(link == null ? "拒む：" + why : link.PackUrl.AbsoluteUri + "・" + link.Form)}");
        }

        // 受け口が拾うのは我々の形と渡し口の形だけ
        foreach (var (u, want) in new[]
        {
            ($"https://{host}/p#u=x", true), ("pocketactor://p?u=x", true), ("norroria://p?u=x", true),
            ("pocketactorx://p?u=x", false), ("https://other.example/p#u=x", false),
            ($"http://{host}/p#u=x", false), ("", false),
        })
            judge(PresLink.IsForUs(u) == want, $"受け口が拾う「{u}」→ {PresLink.IsForUs(u)}（期待 {want}）");

        // 作った我々の形は読み戻せる
        string own = PresLink.Make(new Uri(packUrl), "題", host);
        // Item1 is the parsed link or null.
        var back = PresLink.TryParse(own, false).Item1;
        judge(own.StartsWith($"https://{host}/p#u=", StringComparison.Ordinal) && back?.PackUrl.AbsoluteUri == new Uri(packUrl).AbsoluteUri
            && back.Title == "題" && back.Form == "ours", "作った我々の形を読み戻せる（" + own + "）");
        // ページのボタンが渡す形は pocketactor://
        string mine = PresLink.MakeScheme(new Uri(packUrl), "題");
        judge(PresLink.TryParse(mine, false).Item1?.PackUrl.AbsoluteUri == new Uri(packUrl).AbsoluteUri,
            "ページのボタンと同じ pocketactor:// の形を読み戻せる（" + mine + "）");
        // The scheme form must start with the fixed prefix and carry the pack URL in a query "u"
        // key.
        judge(mine.StartsWith("pocketactor://p?u=", StringComparison.Ordinal), "ボタンの形は新しい始まり（" + mine + "）");
        // ドメインが無いビルドの QR は pocketactor://
        if (PresLink.OurDomain.Length == 0)
            judge(PresLink.Make(new Uri(packUrl), null, null).StartsWith("pocketactor://", StringComparison.Ordinal),
                $"ドメインが無いビルドの QR は pocketactor://（{PresLink.Make(new Uri(packUrl), null, null)}）");
        else
            judge(PresLink.Make(new Uri(packUrl), null, null).StartsWith($"https://{PresLink.OurDomain}/p#u=", StringComparison.Ordinal),
                $"ドメインのビルドの QR は我々の形（{PresLink.Make(new Uri(packUrl), null, null)}）");

        // Opens a small pack directly, with form "direct", so that a known scene is open as the
        // baseline for the rejection rows below.
        var cold = await OpenPresLinkAsync(new PresLink.Parsed(serverUrl("/ok/small.zip"), null, "direct"), true);
        judge(cold.Opened, "前の場面として小さい包みを開いた（" + cold.Outcome + "）");
        // Waits 1 s, then until no restore is running, no link is pending and 3D is ready, for at
        // most 30 s.
        await PresSettleAsync(1000);

        // A row passes only if the take result matches and, after settling, neither the open
        // counter nor the open scene has moved. Rows expecting taken = true are picked up by the
        // entry but fail TryParse, so nothing opens. The row that passes false as the browsing
        // flag is not taken at all.
        string prev = _openSceneId;
        foreach (var (what, u, native, taken) in new[]
        {
            ("他のホスト",   $"https://other.example/p#u={Uri.EscapeDataString(serverUrl("/ok/medium.zip").AbsoluteUri)}", true,  false),
            ("違う種類（Handoff・共有）", PresHandoffLink(serverUrl("/ok/medium.zip"), null), false, false),
            ("?u= の形",      $"https://{host}/p?u={Uri.EscapeDataString(serverUrl("/ok/medium.zip").AbsoluteUri)}", true,  true),
            ("http の包み",    $"https://{host}/p#u={Uri.EscapeDataString("http://example.com/x.zip")}",   true,  true),
        })
        {
            int seq0 = _openSeq; bool got = await TakePresLinkAsync(u, native);
            await PresSettleAsync(2500);
            judge(got == taken && _openSeq == seq0 && _openSceneId == prev,
                $"{what}は開かない（受け口が拾った {got}・期待 {taken}・場面を開いた {_openSeq - seq0} 回・開いている {_openSceneId}）");
        }

        // 道 A：実演のページで我々の形のリンクを受けて開く
        Uri urlA = serverUrl("/ok/medium.zip");
        // The expected scene id is derived the same way OpenPresLinkAsync derives it before
        // install, so this holds as long as install does not return a different SceneId.
        string wantA = PresPack.SceneIdOf(PresPack.KeyOf(urlA));
        // The init count is captured only so the log can show how many times 3D was rebuilt during
        // the open.
        int handedBefore = RbfxInitCount;
        int seqNavA = _openSeq;
        bool takenA = await TakePresLinkAsync(PresHandoffLink(urlA, ""), true);
        await PresSettleAsync(3000);
        PackLog($"実演のページから：拾った {takenA}・作り直し {handedBefore}→{RbfxInitCount}・場面を開いた {_openSeq - seqNavA} 回・開いている {_openSceneId}");
        judge(takenA && _openSceneId == wantA, $"我々の形のリンクで頼んだ包みが開いた（{_openSceneId}・期待 {wantA}）");
        // Exactly one open is expected; a second one, for example from a pending wait plus a
        // direct open, would show as 2.
        judge(_openSeq - seqNavA == 1, $"場面を開いたのは 1 回（{_openSeq - seqNavA} 回・作り直し {RbfxInitCount - handedBefore} 回）");
        await DomainStill("実演のページから");

        // 道 B：ホームへ移ってから我々の形のリンクで頼む
        Uri urlB = serverUrl("/ok/face_alone.zip");
        string wantB = PresPack.SceneIdOf(PresPack.KeyOf(urlB));
        // Leaves the demo page so that the link must bring it back. The 2 s delay lets the
        // navigation finish before the link arrives.
        if (Shell.Current is { } nav) await nav.GoToAsync("//home");
        await Task.Delay(2000);
        int before = RbfxInitCount;
        int seqNav2 = _openSeq;        // 下の件数はこの道が開いた回数だけを見る
        bool takenB = await TakePresLinkAsync(PresHandoffLink(urlB, null), true);
        await PresSettleAsync(3000);
        PackLog($"ホームから：拾った {takenB}・作り直し {before}→{RbfxInitCount}・場面を開いた {_openSeq - seqNav2} 回・開いている {_openSceneId}");
        judge(takenB && _openSceneId == wantB, $"ホームで我々の形のリンクを受けて頼んだ包みが開いた（{_openSceneId}・期待 {wantB}）");
        judge(_openSeq - seqNav2 == 1, $"ホームから場面を開いたのは 1 回（{_openSeq - seqNav2} 回・作り直し {RbfxInitCount - before} 回）");
        await DomainStill("ホームから");
    }

    /// <summary>
    /// Temporarily switches the export aspect to 16:9 and sets the clock to 2 before capturing.
    /// Only the aspect is restored afterwards. The still's path, or a note that it could not be
    /// taken, is logged under the tag.
    /// </summary>
    private async System.Threading.Tasks.Task DomainStill(string tag)
    {
        var was = _exportAspect;
        _exportAspect = VideoExportPlan.ParseAspect("16:9");
        _clock = 2;
        string? png = await CaptureStillAsync();
        _exportAspect = was;
        PackLog(tag + " の静止画：" + (png ?? "撮れない"));
    }

    private static void EdgeLog(string m) => Log("[PresEdge] " + m);

    /// <summary>描いたコマが n 枚進むまで待つ（30 秒で諦める）。</summary>
    private static async System.Threading.Tasks.Task EdgeWaitFramesAsync(int n = 3)
    {
        // Counts frames relative to the start. The method returns after n frames or after 30 s,
        // and the caller cannot tell which.
        long t0 = RbfxHostPage.TickedFrames;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (RbfxHostPage.TickedFrames - t0 < n && sw.ElapsedMilliseconds < 30_000)
            await Task.Delay(30);
    }

    /// <summary>いまの見えを撮って縦横比と画面の四隅を測り、結果の文を返す。</summary>
    private (bool ok, bool warn, string line) MeasureEdge(
        string dir, string name, ScenePlayer.CameraCut cut,
        IReadOnlyList<Vector3>? cornersOverride = null)
    {
        var jp = System.Globalization.CultureInfo.InvariantCulture;
        double w = Demo3DSurface.Width, h = Demo3DSurface.Height;
        // Guards the division below against a layout that has not been sized yet.
        if (w <= 1 || h <= 1) return (false, false, "3D の領域の大きさが無い");
        float slotAspect = (float)(w / h);
        // A nonzero bridge return gives NaN. NaN then makes proofSame false, because comparisons
        // with NaN are false.
        float cam = RbfxBridge.CameraGetViewportAspect(MainCameraNodeHandle, out var a) == 0 ? a : float.NaN;

        string got = "—";
        float drawAspect = float.NaN;
        // 描いたコマの数と最後の Tick の長さ
        string became = string.Create(jp, $"・描いたコマ {RbfxHostPage.TickedFrames}（演者から +{RbfxHostPage.TickedFrames - _edgeFramesAtDrawn}）・最後の Tick {RbfxHostPage.LastTickMs:0} ms");
        string src = Path.Combine(dir, name + ".png");
        string raw = RbfxHostPage.VisualProofPath;
        // The proof is copied to dir/name.png, and the raw file is deleted so a stale capture
        // cannot be read on the next call.
        bool drawn = (int)RbfxBridge.SaveVisualProof() == 0;
        if (drawn && File.Exists(raw))
        {
            File.Copy(raw, src, overwrite: true);
            File.Delete(raw);
            try
            {
                // Identify reads only the image header. If it throws, drawAspect stays NaN and the
                // error text is reported.
                var imgInfo = SixLabors.ImageSharp.Image.Identify(src);
                got = $"{imgInfo.Width}×{imgInfo.Height}";
                drawAspect = (float)imgInfo.Width / imgInfo.Height;
            }
            catch (Exception ex) { got = "読めない " + ex.Message; }
        }
        // Aspects must agree within 1%. For example, a slot of 1.778 and a camera aspect of 1.790
        // give 1.790/1.778 − 1 ≈ 0.0067, which passes. A missing image is tolerated; a missing
        // camera aspect is not.
        bool proofSame = Math.Abs(cam / slotAspect - 1) <= 0.01f
                      && (float.IsNaN(drawAspect) || Math.Abs(drawAspect / slotAspect - 1) <= 0.01f);
        // A slot narrower than 0.7 counts as a warning instead of a failure, and only when the
        // corners do not fit.
        bool emptyNow = slotAspect < 0.7f;
        string line = string.Create(jp, $"3D {w:0}×{h:0}（{slotAspect:0.000}）・カメラ {cam:0.000}・描画 {got}（{drawAspect:0.000}）{(proofSame ? "" : "・縦横比が合わない")}") + became;

        // In a slides-full cut without overridden corners, the rectangle computed by
        // SlidesFullRect is checked against 0..1 with a 1e-4 tolerance; nothing is projected. The
        // aspect falls back to 16:9 when there is no screen.
        if (cut.SlidesFull && cornersOverride == null)
        {
            var screen = _scene.StageSet?.Screens.FirstOrDefault();
            var (cx0, cy0, cx1, cy1) = SceneCamera.SlidesFullRect(FrameAspect, screen?.Aspect ?? 16f / 9f, cut.Side, cut.ActorSize);
            bool slidesInside = cx0 >= -1e-4f && cy0 >= -1e-4f && cx1 <= 1.0001f && cy1 <= 1.0001f;
            bool slidesOk = proofSame && slidesInside;
            return (slidesOk, false, string.Create(jp, $"板の四角 x {cx0:0.000}〜{cx1:0.000}・y {cy0:0.000}〜{cy1:0.000}・{line}・画 {Path.GetFileName(src)}"));
        }
        // An override with at least one point replaces the points of the named screen, which
        // defaults to "screen".
        var pts = cornersOverride is { Count: > 0 } ? cornersOverride : ScreenFitPoints(cut.Screen ?? "screen");
        if (pts == null) return (false, emptyNow, "画面の物が無い・" + line);

        // 画面の四隅をカメラで写す
        uint px = (uint)Math.Round(w), py = (uint)Math.Round(h);
        // Each corner is converted with ToCm, projected at the slot's pixel size and normalized to
        // 0..1. Failed projections are dropped, so fewer than four successes fails the check.
        var sp = new List<(float x, float y)>();
        foreach (var p in pts)
            if (RbfxBridge.CameraWorldToScreenPoint(MainCameraNodeHandle, ToCm(p), px, py, out var s) == 0)
                sp.Add((s.X / px, s.Y / py));
        if (sp.Count < 4) return (false, emptyNow, $"四隅を写せない（{sp.Count}/4）・{line}");

        float minX = sp.Min(p => p.x), maxX = sp.Max(p => p.x), minY = sp.Min(p => p.y), maxY = sp.Max(p => p.y);
        bool inside = minX >= -0.001f && maxX <= 1.001f && minY >= -0.001f && maxY <= 1.001f;
        var pose = CurrentPose();
        var drawn2 = _scene.ProbeDrawn();
        float fov = RbfxBridge.CameraGetFov(MainCameraNodeHandle, out var fovDeg) == 0 ? fovDeg : float.NaN;
        string detail = string.Create(jp, $"画面の四隅 x {minX:0.000}〜{maxX:0.000}・y {minY:0.000}〜{maxY:0.000}{(inside ? "" : "（" + EdgeWhy(minX, maxX, minY, maxY) + "）")}・カメラ 距離 {pose.Distance:0.000}m・画角 {fov:0.0}°・演者 {(drawn2.BodyDrawn && !drawn2.Hidden ? "描かれている" : "描かれていない")}・{line}・画 {Path.GetFileName(src)}");
        // ok needs both matching aspects and corners inside the frame. warn is set only for a
        // narrow slot whose corners fall outside.
        return (proofSame && inside, emptyNow && !inside, detail);
    }

    /// <summary>
    /// Phones and tablets get the touch wording; every other idiom gets the key wording.
    /// </summary>
    private static string SlideHintText =>
        DeviceInfo.Current.Idiom == DeviceIdiom.Phone || DeviceInfo.Current.Idiom == DeviceIdiom.Tablet
            ? Str.Slides_HintNextTouch
            : Str.Slides_HintNextKeys;

    /// <summary>手でめくる待ちの間だけ「次へ」の案内板を出す（文言・大きさ・カメラが変わったら作り直す）。</summary>
    private void UpdateSlideHint()
    {
        int w, h;
        string text;
        // The hint is hidden unless a slide wait is in progress with manual advance and a player,
        // and there is no aspect override, no export and no dismissal.
        if (_slideWait == null || !_slideManual || _player == null
            || _frameAspectOverride != null || _exporting || _slideHintHidden)
        { _slideHint?.Show(false); return; }
        (w, h) = PreviewCaptionSize();
        text = SlideHintText;
        // The key combines the text, the caption size and the camera handle; a change in any of
        // them forces a rebuild.
        string key = string.Create(SlidesInv, $"{text}|{w}x{h}|{MainCameraNodeHandle}");
        if (_slideHint?.Key != key)
        {
            _slideHint?.Show(false);
            // Only one build runs at a time, and none starts before the retry time. The new hint
            // is shown on a later call, once its Key matches.
            if (!_slideHintBuilding && DateTime.UtcNow >= _slideHintRetryAt)
                _ = BuildSlideHintAsync(key, text, w, h);
            return;
        }
        _slideHint!.Show(true);
    }

    /// <summary>「3/6」のようにいまの板の番号を出す（同じなら書き直さない）。</summary>
    private void UpdateSlideCount()
    {
        var plate = _slidePlate;
        if (plate == null || plate.Count <= 0 || _player == null || !SlideControls.IsVisible)
        { _slideCountShown = null; return; }
        var cues = PresenterCues();
        // A negative index, before the first cue, is clamped to 0. Adding 1 makes it 1-based: −1
        // gives 1 and 2 gives 3.
        int idx = Math.Max(0, ScenePlayer.SlideIndexAt(cues, _clock)) + 1;
        // Skips rewriting the label when both the index and the cue count are unchanged.
        if (_slideCountShown is (var i, var n) && i == idx && n == cues.Count)
            return;
        _slideCountShown = (idx, cues.Count);
        SlideCountLabel.Text = Str.Slides_Count(idx, cues.Count);
        // On the last slide the next button is only dimmed to 0.4.
        bool last = idx >= cues.Count;
        SlideNextButton.Opacity = last ? 0.4 : 1;
    }

    private async void OnSlideManualClicked(object sender, EventArgs e) => await ShowSlideAdvancePopupAsync();

    /// <summary>めくりを手にするか時刻にするかを選ぶ Popup（横置きでは脇の列に、縦置きでは下に出す）。</summary>
    private async Task ShowSlideAdvancePopupAsync()
    {
        if (_slideAdvancePopup != null) return;     // 開いている間は重ねない
        // chosen stays null when the popup is closed with the close button or by tapping outside,
        // so the mode is left unchanged.
        bool? chosen = null;
        var popup = new Popup { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.End, Padding = 8 };
        var close = new Button { Text = Str.Common_Close, FontSize = 12, Padding = new Thickness(6, 4) };
        close.Clicked += (_, _) => popup.CloseAsync();
        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Children.Add(new Label { Text = Str.Slides_PopupTitle, FontSize = 13, FontAttributes = FontAttributes.Bold });
        Button Choice(bool p) => new() { Text = p ? Str.Slides_PopupManual : Str.Slides_PopupTime, FontSize = 12, Padding = new Thickness(6, 4) };
        var manual = Choice(true); var auto = Choice(false);
        manual.Clicked += (_, _) => { chosen = true; popup.CloseAsync(); };
        auto.Clicked += (_, _) => { chosen = false; popup.CloseAsync(); };
        stack.Children.Add(manual); stack.Children.Add(auto);
        stack.Children.Add(close);
        popup.Content = stack;
        if (Landscape)
        {
            popup.HorizontalOptions = LayoutOptions.Start;
            popup.VerticalOptions = LayoutOptions.Center;
            // In landscape the popup's width is the side column minus the popup chrome, at least
            // 120. In portrait it takes the page width, at least 240.
            popup.WidthRequest = Math.Max(120, SideColumnWidth - _popupChromeW);
        }
        else popup.WidthRequest = Math.Max(240, Width);
        _slideAdvancePopup = popup;
        Log($"[Slides] めくりの Popup を開く（いま {(_slideManual ? "手" : "時刻")}・{(Landscape ? "横" : "縦")}）");
        // The finally block clears the field even if showing the popup throws, so the popup can be
        // opened again.
        try { await this.ShowPopupAsync(popup, new PopupOptions { PageOverlayColor = Colors.Transparent, CanBeDismissedByTappingOutsideOfPopup = true, Shadow = null }); }
        finally { _slideAdvancePopup = null; }
        if (chosen is bool p && p != _slideManual) SetSlideManual(p);
    }

    private void SetSlideManual(bool manual)
    {
        _slideManual = manual;
        // Switching to timed advance while waiting at a slide resumes playback immediately.
        if (!_slideManual && _slideWait != null) ResumeFromWait("切に替えた");
        UpdateSlideControls();
        SetStatus(_slideManual ? Str.Slides_ManualOn : Str.Slides_ManualOff, true);
        Log("[Slides] めくりを" + (_slideManual ? "手" : "時刻") + "に替えた");
    }
}
