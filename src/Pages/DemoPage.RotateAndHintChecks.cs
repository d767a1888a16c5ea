/*
 * Runs two on-device self-checks on the demo page. HairCheck asks the window to rotate and waits
 * for the layout to flip. It then screenshots the hair and wear tabs and the glasses item panel,
 * adding clipping counts into _hclip, and rotates back to the saved window size. HintCheck reports
 * each finding through the hint callback: the idle plate's visibility, the slide count against the
 * cue list, the plate's position taken from screenshots with and without it, and whether the
 * visible slide controls fit the transport row.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>
/// スライドの Before / After と、ヘアと衣装を着せ替える試し台。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    #region 向きを替えても画面が壊れないかを見る

    /// <summary>
    /// 端末の向きを替えて、ヘアと衣装のタブ・板が画面からはみ出さないかを見る。
    /// 替えた後の向きで撮る。
    /// この端末が向きを替えられないなら、その旨をログに残す。終わったら元の向きに戻す。
    /// </summary>
    public async Task HairCheck()
    {
        var win = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        // Size is saved before rotating so the second RequestOrientation call can restore it.
        // Without a window, both values fall back to 0.
        var (origW, origH) = (win?.Width ?? 0, win?.Height ?? 0);
        var before = Landscape;
        ChromeCheck.RequestOrientation(portrait: false, win, null);

        // Waits up to 6 for Landscape to change, then pauses so layout settles. If Landscape never
        // changes, the check still runs and only logs that the device did not turn.
        await HWait(() => Landscape != before, 6);
        await Task.Delay(1500);

        // Read after waiting, so shot names and labels name the orientation actually reached.
        string want = Landscape ? "横" : "縦";
        if (Landscape == before) HLog("[HairCheck] 向きを替えても配置が同じ（この端末は回せない）");

        foreach (var tab in new[] { "a_hair", "a_wear" })
        {
            ShowTab(tab);
            await Task.Delay(900);
            _hclip += ChromeCheck.LogClipped(this, $"{tab}（{want}）", "[HairCheck]", null);
            await HShot(this, $"09_{tab}_{want}");
        }

        ItemCards.Activate();
        var glasses = ItemCards.ButtonOf(GlassesItemId);
        // If there is no glasses button, the panel shot shows whatever is on screen.
        if (glasses is not null)
        {
            await PickWait(() => Click(glasses), "メガネの板（向きを替えた後）", 120);
        }
        await Task.Delay(500);
        _hclip += ChromeCheck.LogClipped(this, $"小物の板（{want}）", "[HairCheck]", null);
        await HShot(this, $"09_panel_{want}");

        var closePanel = FindButton(this, "item_panel_close");
        if (closePanel is not null) Click(closePanel);

        ChromeCheck.RequestOrientation(portrait: true, win, (origW, origH));
        await HWait(() => Landscape == before, 6);
        await Task.Delay(1500);
        HOk($"向きを替えて（{want}）ヘアと衣装のタブと板を見た");
    }
    #endregion

    #region 待つ間の札とスライド送りを見る

    /// <summary>
    /// 待つ間に札が出ていること、枚数とスライド送りが出ていることを見る。
    /// 札のある画面とない画面を撮り、その差から札が右下にあることを見る。
    /// 最後に、めくりの列が再生の列に収まることを見る。
    /// </summary>
    public async Task HintCheck(Action<bool, string> hint, string dir)
    {
        // Polls at most 60 times at 50 ms, about 3 seconds. It goes on either way, and the next
        // hint reports the result.
        for (int i = 0; i < 60 && _slideHint?.Visible != true; i++)
            await Task.Delay(50);
        hint(_slideHint?.Visible == true, $"待つ間は札が出ている（{_slideHint?.Key ?? "板なし"}・画面 {_slideHint?.FrameW}×{_slideHint?.FrameH} の {_slideHint?.Rect}）");

        var cues = PresenterCues();
        // Adding one gives the 1-based number: index 2 with 5 cues should read as 3 of 5.
        int shown = ScenePlayer.SlideIndexAt(cues, _clock) + 1;
        hint(SlideCountLabel.Text == Str.Slides_Count(shown, cues.Count) && SlideNextButton.Opacity > 0.99,
             $"待つ間の枚数「{SlideCountLabel.Text}」（{shown} / {cues.Count} のはず）・▶ の濃さ {SlideNextButton.Opacity:0.0}");

        // Clearing _running holds the frame between the two shots, so only the plate differs. The
        // earlier state is put back afterwards.
        bool wasRunning = _running;
        _running = false;
        string withHint = await ScreenShotAsync(Path.Combine(dir, "待つ間_画面.png"));
        _slideHintHidden = true;
        string without = await ScreenShotAsync(Path.Combine(dir, "待つ間_画面_札なし.png"));
        _slideHintHidden = false;
        _running = wasRunning;
        await Task.Delay(100);

        if (withHint is null || without is null) hint(false, "画面の画を保存できない");
        else
        {
            var diff = DiffBox(withHint, without);
            if (diff is not { } box) hint(false, "画面の画に札が無い（札あり・なしの差が無い）");
            else
            {
                // x and y are fractions of the image, printed as percent, and pw×ph is its pixel
                // size. x0 above 0.5 puts the plate's left edge in the right half.
                var ((x0, y0, x1, y1), (pw, ph)) = box;
                hint(x0 > 0.5 && y0 > 0.5,
                     string.Create(SlidesInv, $"画面の画に札：x {x0 * 100:0.0}〜{x1 * 100:0.0}%・y {y0 * 100:0.0}〜{y1 * 100:0.0}%（{pw}×{ph}、右下にあるはず）"));
            }
        }

        await SaveViewShotAsync(TransportRow, Path.Combine(dir, "再生の列_待つ間.png"));
        var row = BoundsInWindow(TransportRow);
        var parts = Enumerable.OfType<VisualElement>(SlideControls.Children).Where(v => v.IsVisible)
            .Select(v => (v, BoundsInWindow(v))).ToList();
        // With no visible controls, both extremes are 0. The 0.5 margin absorbs rounding at the
        // row edges.
        double right = parts.Count > 0 ? parts.Max(p => p.Item2.Right) : 0;
        double left = parts.Count > 0 ? parts.Min(p => p.Item2.Left) : 0;
        hint(right <= row.Right + 0.5 && left >= row.Left - 0.5,
             $"めくりの列が再生の列に収まる（列 {row.Left:0}〜{row.Right:0}・部品 {string.Join("・", parts.Select(p => $"{(p.Item1 as Button)?.Text ?? (p.Item1 as Label)?.Text}:{p.Item2.Left:0}〜{p.Item2.Right:0}"))}・{(Landscape ? "横" : "縦")}）");
    }
    #endregion
}
