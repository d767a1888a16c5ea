/*
 * Shows one panel at a time at the bottom of a ContentPage whose Content is an AppChrome. A dim
 * layer and a bordered sheet are added as an overlay and animated in, and ShowAsync then awaits a
 * shared TaskCompletionSource. Tapping the dim, the close button, a downward swipe on the grip or
 * header, CloseAsync, or OnNavigated with another page all complete it. The sheet then slides out,
 * and the finally block removes the overlay and clears the shared state. While _done is set,
 * further ShowAsync calls return at once.
 */
using NorroRia.Localization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace NorroRia.Ui;

/// <summary>画面の下から出て、残りを暗くして、下に下がる。</summary>
public static class BottomSheet
{
    /// <summary>横に広げても、幅がこれを越さない（視聴覚デザイン：常に広い ≠ 最良）。</summary>
    public const double MaxWidth = 640;
    /// <summary>
    /// The scroll area is capped at pageH × 0.85 − 70 but never below 200; with the 700 default
    /// height that is 525.
    /// </summary>
    public const double MaxHeightRatio = 0.85;

    /// <summary>
    /// Non-null from the moment a sheet claims it until its cleanup, so it serves both as the open
    /// flag and as the close signal.
    /// </summary>
    private static TaskCompletionSource? _done;
    /// <summary>
    /// Held weakly so this static field does not keep a left page alive.
    /// </summary>
    private static WeakReference<Page>? _page;

    /// <summary>いま出ている板の中身（状態表用）。出ていない時は null。</summary>
    public static View? CurrentBody { get; private set; } //開いてない時は null

    /// <summary>いま板が出ているか（多重に開かないため）。</summary>
    public static bool IsOpen => _done != null;

    /// <summary>下に下がって消える（押し付けない受け取り方から流用）。</summary>
    public static Task CloseAsync()
    {
        // TrySetResult does nothing when already completed, so repeated closes are ignored; the
        // returned task completes before the slide-out and overlay removal.
        _done?.TrySetResult();
        return Task.CompletedTask;
    }

    /// <summary>置き去りを防ぐ（板が開いたまま頁が移る → 先を遮る）。頁の OnAppearing から呼ぶ。</summary>
    public static void OnNavigated(Page current)
    {
        // Closes only a sheet whose page is still alive and differs from current.
        if (_done == null || _page == null || !_page.TryGetTarget(out var p) || p == current)
            return;
        Console.WriteLine("[Sheet] 頁が移ったので板を閉じる");
        _done.TrySetResult(); //下に下がって片付く
    }

    /// <summary>板を出して、閉じるまで待つ（狭い時は端から端まで、広い時は中央寄せの左端・右端で）。</summary>
    public static async Task ShowAsync(Page page, string title, View body, Color? accent = null)
    {
        if (_done != null)
            return; //既に出ている（二重開放の「開く」が働かない）
        // Without an AppChrome host there is nowhere to add the overlay, so it returns without
        // waiting.
        if (page is not ContentPage cp || cp.Content is not AppChrome host)
        {
            Console.WriteLine("[Sheet] 枠の無い頁には出せない");
            return;
        }

        // Before layout, sizes are not positive and defaults of 400 and 700 are used; e.g. width
        // 1000 with 40 horizontal padding gives 960, capped at 640.
        double pageW = host.Width > 0 ? (host.Width - host.Padding.HorizontalThickness) : 400;
        double pageH = host.Height > 0 ? (host.Height - host.Padding.VerticalThickness) : 700;
        double width = Math.Min(pageW, MaxWidth);

        // The handlers capture this local, so they complete only this sheet's task, even after
        // _done is cleared.
        var done = new TaskCompletionSource();
        _done = done;
        _page = new WeakReference<Page>(page);

        var dim = new BoxView { Color = Colors.Black, Opacity = 0 };
        var dimTap = new TapGestureRecognizer();
        dimTap.Tapped += (_, _) => done.TrySetResult();
        dim.GestureRecognizers.Add(dimTap);

        var grip = new BoxView { HeightRequest = 4, WidthRequest = 40, CornerRadius = 2, Color = Theme.Line, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 8, 0, 4) };
        var close = new Button { Text = Str.Common_Close, FontSize = 13, Padding = new Thickness(12, 4), MinimumHeightRequest = 36, HorizontalOptions = LayoutOptions.End, AutomationId = "sheet_close" };
        close.Clicked += (_, _) => done.TrySetResult();
        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(16, 0, 12, 4) };
        var titleLabel = new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
        if (accent != null)
        {
            titleLabel.TextColor = accent;
        }
        head.Add(titleLabel, 0, 0);
        head.Add(close, 1, 0);

        var scroll = new ScrollView { Content = new ContentView { Content = body, Padding = new Thickness(16, 4, 16, 16) }, MaximumHeightRequest = Math.Max(200, pageH * MaxHeightRatio - 70) };
        //閉じる＝下に下げる＝下へフリック（設計どおり）。つまみ・見出しから下に払えば下がる。本文のラベル列には仕込まない（選択と喧嘩する、公開部隊がエラーで止まった実踏み）。
        var flick = new SwipeGestureRecognizer { Direction = SwipeDirection.Down };
        flick.Swiped += (_, _) => done.TrySetResult();
        // One recognizer on grip and header only, leaving the body free of swipe handling.
        grip.GestureRecognizers.Add(flick);
        head.GestureRecognizers.Add(flick);
        var stack = new VerticalStackLayout { Spacing = 0, Children = { grip, head, scroll } };
        var sheet = new Border
        {
            Content = stack,
            Padding = 0,
            WidthRequest = width,
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16, 16, 0, 0) },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            TranslationY = pageH, //いったん下に置いて → 上げると見える
        };

        var layer = new Grid();
        layer.Children.Add(dim);
        layer.Children.Add(sheet);
        //箱の寸法を作業域（Wide なら SafeArea の内側）に合わせる（SafeArea 拡大後の遅れた配置でも、はみ出させない）
        layer.SizeChanged += (_, _) =>
        {
            // Refits the width once the layer has its real size; differences under 0.5 are
            // ignored.
            if (layer.Width > 0 && Math.Abs(sheet.WidthRequest - Math.Min(layer.Width, MaxWidth)) > 0.5)
                sheet.WidthRequest = Math.Min(layer.Width, MaxWidth);
        };

        // On failure, the layer's handlers are disconnected and one retry follows a 50 ms pause.
        if (!host.AddOverlay(layer))
        {
            //残骸レイヤーの除去に 1 フレームはさむ。出せないまま正常を返すと、測って待つ審査（緑）と実機の食い違いが残る（実機応答 171B0DD1：一回踏みの『うまく出せませんでした』）。
            layer.DisconnectHandlers(); //先に外した板の痕を片付けてから張る
            await Task.Delay(50);
            if (!host.AddOverlay(layer))
            {
                Console.WriteLine($"[Sheet] 板「{title}」を出せなかった（2 回とも重ねられない）");
                // Clearing the state lets a later ShowAsync open again.
                _done = null;
                _page = null;
                return;
            }
            Console.WriteLine($"[Sheet] 板「{title}」を出し直して出せた");
        }
        CurrentBody = body;
        try
        {
            await Task.WhenAll(dim.FadeToAsync(0.5, 150), sheet.TranslateToAsync(0, 0, 220, Easing.CubicOut));
            await done.Task;
            // Slides down by the sheet's measured height, at least 200.
            await Task.WhenAll(dim.FadeToAsync(0, 120), sheet.TranslateToAsync(0, Math.Max(sheet.Height, 200), 160, Easing.CubicIn));
        }
        finally
        {
            // Runs even if an animation throws, so the overlay and state never outlive the call.
            host.RemoveOverlay(layer);
            CurrentBody = null;
            _done = null;
            _page = null;
        }
    }
}
