/*
 * The asset page's remaining parts: the placeholder card that leads the My Sets grid, the body of
 * the preview sheet shown before a download (its pictures are fetched one by one and stepped with
 * the arrow buttons), the catalogue counts the self-check expects, and the self-check's helpers
 * that open the set builder or a work on the stage page, place a piece on the floor plan, go back
 * from the builder and compare positions and turns.
 */
using System.Diagnostics;
using System.Numerics;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public sealed partial class AssetHubPage
{
    /// <summary>マイセットの一覧の先頭に置く「新しく作る」の札。</summary>
    static readonly AssetCatalog.Asset NewSetCard = new("myset", "new", new StudioCatalog.Text("", ""), "mine",
        [], [], true, false, 0, 1, null, new AssetCatalog.Source("user"));

    /// <summary>同梱の目録に入っているはずの数（種類ごと）。</summary>
    static readonly (string Kind, int Count)[] ExpectedCounts =
    [
        ("set", 2),
        ("prop", 4),
        ("motion", 5),
    ];

    /// <summary>確かめで作ったマイセットの id。終わりに消す。</summary>
    readonly List<string> _madeSets = new();

    // 落とす前の画の板の中身：画（前後の押し場つき）・種類と大きさと版・説明・鍵の断り・取るボタン
    private View PreviewSheetBody(AssetDownloads.Row r)
    {
        var e = r.Entry!;
        var images = e.Preview?.Images ?? [];
        var st = new PreviewSheetState
        {
            Entry = e,
            Paths = new string[images.Count],
            Loaded = new bool[images.Count],
        };
        _pv = st;
        var body = new VerticalStackLayout { Spacing = 10 };
        body.Add(new Label { Text = Str.Dl_PreviewOf(AssetCatalog.KindName(e.Kind), e.Name), FontSize = 13,
                             TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });

        if (images.Count == 0)
        {
            body.Add(new Label { Text = Str.Dl_PreviewNone, FontSize = 14, TextColor = Theme.Muted, AutomationId = "dl_pv_none" });
        }
        else
        {
            var failed = new bool[images.Count];
            var shown = 0;
            var img = new Image { Aspect = Aspect.AspectFit, HeightRequest = 260, IsVisible = false, AutomationId = "dl_pv_image" };
            var status = new Label
            {
                Text = Str.Dl_PreviewLoading, FontSize = 14, TextColor = Theme.Muted, HeightRequest = 260,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = Theme.Surface2, AutomationId = "dl_pv_status",
            };
            var frame = new Grid { Children = { status, img } };

            // Shows picture i, or the loading / failed text while it has no file.
            void Show(int i)
            {
                shown = i;
                var path = st.Paths[i];
                if (path != null) img.Source = ImageSource.FromFile(path);
                img.IsVisible = path != null;
                status.IsVisible = path == null;
                status.Text = failed[i] ? Str.Dl_PreviewFailed : Str.Dl_PreviewLoading;
            }

            // Steps wrap around both ways, so with three pictures -1 from the first shows the third.
            st.Step = d => Show(((shown + d) % images.Count + images.Count) % images.Count);
            if (images.Count > 1)
            {
                var prev = NavButton(Str.Dl_PreviewPrev, Str.Dl_PreviewPrev, "dl_pv_prev");
                prev.HorizontalOptions = LayoutOptions.Start;
                prev.Clicked += (_, _) => st.Step(-1);
                var next = NavButton(Str.Dl_PreviewNext, Str.Dl_PreviewNext, "dl_pv_next");
                next.HorizontalOptions = LayoutOptions.End;
                next.Clicked += (_, _) => st.Step(1);
                frame.Add(prev);
                frame.Add(next);
            }
            body.Add(new Border
            {
                Content = frame,
                Padding = 0,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            });

            // The pictures are fetched without waiting; each one that arrives is recorded in the
            // state and shown at once when it is the current one.
            for (var i = 0; i < images.Count; i++)
            {
                var at = i;
                _ = Task.Run(async () =>
                {
                    string? path = null;
                    try { path = await AssetDownloads.GetPreviewAsync(images[at], false, default); }
                    catch (Exception ex) { Console.WriteLine($"[AssetHub] 落とす前の画 {at + 1} を読めない：{ex.Message}"); }
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    {
                        st.Paths[at] = path!;
                        st.Loaded[at] = path != null;
                        failed[at] = path == null;
                        if (shown == at) Show(at);
                    });
                });
            }
        }

        var info = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            RowSpacing = 4,
        };
        var row = 0;
        void AddInfo(string name, string value)
        {
            info.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            info.Add(new Label { Text = name, FontSize = 13, TextColor = Theme.Muted }, 0, row);
            info.Add(new Label { Text = value, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap }, 1, row);
            row++;
        }
        AddInfo(Str.Dl_InfoKind, AssetCatalog.KindName(e.Kind));
        AddInfo(Str.Assets_InfoSize, AssetCatalog.SizeText(e.Size));
        AddInfo(Str.Assets_InfoVersion, e.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        body.Add(info);

        if (e.Desc.Length > 0)
            body.Add(new Label { Text = e.Desc, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "dl_pv_desc" });
        // A tier without downloads still sees the pictures, with the note above the locked button.
        if (!FeatureTiers.Allows(Feature.Download))
            body.Add(new Label { Text = Str.Dl_LockNote, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        if (DownloadAction(r, inSheet: true) is { } act) body.Add(act);
        return body;
    }

    // ---- セットの確かめの道具 ----

    /// <summary>セットを組む画面を start（set:new:… / set:edit:…）で開き、組めるまで待つ。開けなければ null。</summary>
    async Task<DemoPage?> OpenBuilderAsync(string start)
    {
        var tcs = new TaskCompletionSource<string>();
        // Published before the open, so StartSetBuildAsync reports its outcome to this waiter.
        DemoPage.SetBuildStarted = tcs;
        var sw = Stopwatch.StartNew();
        _opening = false;
        await OpenSetBuildAsync(start);
        // 600000 ms is the same ten-minute limit as the other opens.
        if (await Task.WhenAny(tcs.Task, Task.Delay(600000)) != tcs.Task)
        {
            SNg(start + "：10 分待ってもセットを組む画面が開かない");
            return null;
        }
        DemoPage.SetBuildStarted = null;
        var demo = DemoPage.Instance;
        if (demo is null || !tcs.Task.Result.StartsWith("開いた", StringComparison.Ordinal))
        {
            SNg(start + "：" + tcs.Task.Result);
            return null;
        }
        await WaitAsync(() => demo.SetBuildReadyForCheck, 60);
        await Task.Delay(1200);
        Log($"[SetCheck] OK {start} を開いた {sw.Elapsed.TotalSeconds:0.0} 秒");
        return demo;
    }

    /// <summary>作品 name を作品の画面で開き、再生が始まるまで待つ。開けなければ null。</summary>
    async Task<DemoPage?> OpenWorkAsync(string name)
    {
        var tcs = new TaskCompletionSource<string>();
        DemoPage.SampleStarted = tcs;
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        DemoPage.PendingStart = "scene:" + name;
        if (!await DemoPage.GoWithPendingAsync("アセットの頁の確かめ"))
        {
            SNg(name + "：作品の画面へ行けない");
            return null;
        }
        if (await Task.WhenAny(tcs.Task, Task.Delay(600000)) != tcs.Task)
        {
            SNg(name + " を 10 分で開けない");
            return null;
        }
        DemoPage.SampleStarted = null;
        var demo = DemoPage.Instance;
        // A started scene reports the seconds from the press to playback; 開けない and やめた are
        // the two refusals.
        if (demo is null || !tcs.Task.Result.StartsWith("押してから", StringComparison.Ordinal))
        {
            SNg(name + "：" + tcs.Task.Result);
            return null;
        }
        await WaitAsync(() => demo.SceneReadyForCheck(name), 60);
        await Task.Delay(1000);
        return demo;
    }

    /// <summary>セットを組む画面の ← でアセットの頁へ戻り、組む形が解けたかを見る。</summary>
    async Task BackFromBuilderAsync(DemoPage w, string what)
    {
        w.PressBackHome();
        if (!await WaitAsync(() => Where.StartsWith("//assets", StringComparison.Ordinal), 15))
            SNg(what + "：← でアセットの頁に戻らない（" + Where + "）");
        if (w.SetBuildOn) SNg(what + "：戻った後もセットを組む形のまま");
        await Task.Delay(1200);
    }

    /// <summary>平面図の床の (x, z) m に item を置く。置けた物の鍵、置けなければ null。</summary>
    static string? Add(DemoPage w, string item, float x, float z)
    {
        var key = w.PlanAddAt(item, new Vector2(x, z));
        if (key == null) Log($"[SetCheck] {item} を ({x:0.00},{z:0.00}) に置けない：{w.PlanAddBlockForCheck(item) ?? w.StatusForCheck}");
        return key;
    }

    /// <summary>平面図の位置と角度の比べ：1 cm・0.01° まで同じとみる。</summary>
    static bool Near(float a, float b) => MathF.Abs(a - b) < 0.01f;

    /// <summary>a から b を引いた向きの差（度）を -180〜180 に収める。350° と 10° は -20°。</summary>
    static float DeltaYaw(float a, float b)
    {
        var d = (a - b) % 360f;
        if (d > 180f) d -= 360f;
        if (d <= -180f) d += 360f;
        return d;
    }
}
