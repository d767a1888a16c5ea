/*
 * Builds the downloads section of the asset page: each row shows a thumbnail, the name, an
 * optional description and an info line, with a get, update or revert control on the right.
 * Tapping a row that has a catalog entry opens a preview bottom sheet, and its buttons pass the
 * plan check before installing. Installing and removing both end in AfterDownloadsChanged, which
 * rebuilds the cards, chips and rows. Thumbnail paths go into _dlThumbs and the open sheet's state
 * into _pv, so the self-check can read them. The set-builder check counts failures and always
 * deletes the sets and project it created.
 */
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Presentation;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Diagnostics;
using System.IO;
using static NorroRia.Ui.Theme;
using static Microsoft.Maui.Graphics.Colors;
namespace NorroRia.Pages;

// AssetHubPage の、落とした材料の行・取るボタン・縮小見・落とす前の画の板・セットの確かめ。
public sealed partial class AssetHubPage
{
    // 落とす前の画の板の状態（確かめから読む）。
    internal sealed record PreviewSheetState
    {
        public AssetDownloads.Entry Entry { get; init; } = null!;
        public string[] Paths { get; init; } = [];
        public bool[] Loaded { get; init; } = [];
        public Action<int> Step { get; set; } = _ => { };
        /// <summary>
        /// True only when every flag is set, so an empty Loaded array also counts as loaded; for
        /// example [true, false] gives false.
        /// </summary>
        public bool AllLoaded
        {
            get
            {
                for (int i = 0; i < Loaded.Length; i++)
                    if (!Loaded[i]) return false;
                return true;
            }
        }
    }

    // 落とした材料の1行。
    private Microsoft.Maui.Controls.View DownloadRow(AssetDownloads.Row r)
    {
        var e = r.Entry;
        // The name falls back from the catalog entry to the installed copy to the row key, so a
        // withdrawn asset still gets a label.
        string name = e?.Name ?? r.Here?.Name ?? r.Key;
        // When Entry is null, Here is expected to be non-null here.
        string kind = AssetCatalog.KindName(e?.Kind ?? r.Here!.Kind);
        // Example: an entry at version 3 with version 2 installed and Tier "paid" gives kind,
        // size, version 3, installed 2 in brackets, then the paid tag; with no entry it gives only
        // the kind and the withdrawn text.
        string info = (e != null
            ? $"{kind}・{AssetCatalog.SizeText(e.Size)}・{Localization.Str.Assets_InfoVersion} {e.Version}"
              + (r.Here is { } h ? $"（{Localization.Str.Dl_Installed} {h.Version}）" : "")
              + (e.Tier == "paid" ? "・" + Localization.Str.Dl_Paid : "")
            : kind + "・" + Localization.Str.Dl_Withdrawn);
        var col = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        col.Add(new Label { Text = name, FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });
        // 作者の一言（無ければ出さない）
        string desc = e?.Desc ?? r.Here?.Desc ?? "";
        if (desc.Length > 0)
            col.Add(new Label { Text = desc, FontSize = 12.5, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 }.Press(w => w.AutomationId = "dl_desc_" + r.Key.Replace('/', '_')));
        col.Add(new Label { Text = info, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        // The thumbnail column has a fixed width, the text column takes the remaining space, and
        // the action column sizes to its content.
        var g = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(RowThumbSize)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto),
        }, ColumnSpacing = 10 };
        g.Add(RowThumb(r), 0, 0);
        g.Add(col, 1, 0);
        if (e != null)// 受取表にある物だけ、行を押すと落とす前の画の板を開く
        {
            // A transparent button is laid over columns 0 and 1, so the tap target covers the
            // thumbnail and the text but leaves the action column to its own button.
            var open = new Button { BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0 }
                .Press(w => w.AutomationId = "dl_row_" + e.Kind + "_" + e.Id);
            SemanticProperties.SetDescription(open, Localization.Str.Dl_ShowPreview(name));
            open.Clicked += async (_, __) => await ShowPreviewSheetAsync(r);
            g.Add(open, 0, 0);
            Grid.SetColumnSpan(open, 2);
        }
        // 右端の取るボタン
        if (DownloadAction(r) is { } act) g.Add(act, 2, 0);
        return g;
    }

    // 取る／更新／戻すのボタン。行にも板にも出す（inSheet＝板の中）
    private Microsoft.Maui.Controls.View? DownloadAction(AssetDownloads.Row r, bool inSheet = false)
    {
        var e = r.Entry;
        // Only Available, Update and OlderInIndex get a button label; every other state gets null
        // and so no button.
        string? label = r.State switch
        {
            AssetDownloads.State.Available => Str.Dl_Get,
            AssetDownloads.State.Update => Str.Dl_Update(e.Version),
            AssetDownloads.State.OlderInIndex => Str.Dl_Revert(e.Version),
            _ => null,
        };
        // NeedsApp shows a warning label instead of a button; inside the sheet a width of -1 lets
        // it size freely, and in a row it is capped at 140.
        if (r.State == AssetDownloads.State.NeedsApp)
            return new Label { Text = Str.Dl_NeedsApp(e.MinApp), FontSize = 12, TextColor = Theme.DangerText,
                VerticalTextAlignment = TextAlignment.Center, MaxLines = 2, WidthRequest = inSheet ? -1 : 140 };
        if (label == null || e == null) return null;
        var b = new Button
        {
            Text = TierLock.Label(label, Feature.Download), FontSize = 13, Padding = new Thickness(12, 4),
            MinimumHeightRequest = inSheet ? 44 : 40, BackgroundColor = Theme.Accent, TextColor = Theme.OnAccent,
        }.Press(w => w.AutomationId = inSheet ? "dl_sheet_get" : "dl_get_" + e.Kind + "_" + e.Id);
        b.HorizontalOptions = inSheet ? LayoutOptions.Start : LayoutOptions.Fill;
        b.VerticalOptions = LayoutOptions.Center;
        // In the sheet, the sheet is closed before the plan check and install, and no button is
        // passed, so progress appears only in the status text.
        if (inSheet)
        {
            b.Clicked += async (_, __) =>
            {
                await BottomSheet.CloseAsync();
                if (TierLock.Check(this, Feature.Download))
                    await InstallFromRowAsync(e, null);
            };
        }
        else
        {
            b.Clicked += async (_, __) =>
            {
                if (TierLock.Check(this, Feature.Download))
                    await InstallFromRowAsync(e, b);
            };
        }
        return b;
    }

    // 落として入れる。進み具合は節の字へ出す
    internal async Task<AssetDownloads.Outcome> InstallFromRowAsync(AssetDownloads.Entry e, Button? b = null)
    {
        // The pressed button stays disabled for the whole install and is not re-enabled in this
        // method.
        if (b != null) b.IsEnabled = false;
        // With a positive Total the status shows a percentage, for example Done 512 of Total 2048
        // gives 25%; with no known total it shows the size downloaded so far.
        var progress = new Progress<PresFetch.Progress>(p =>
            _dlStatus.Text = Str.Dl_Downloading(p.Total is long total && total > 0
                ? $"{p.Done * 100L / total}%"
                : AssetCatalog.SizeText(p.Done)));
        var result = await AssetDownloads.InstallAsync(e, progress, default);
        _dlStatus.Text = result.Ok ? Str.Dl_Done(e.Name) : Str.Dl_Failed(result.Message);
        // The installed set is rebuilt after every install, whether it succeeded or failed.
        AfterDownloadsChanged();
        if (!result.Ok)
            _dlStatus.Text = Str.Dl_Failed(result.Message);
        return result;
    }

    // 入っている物が変わったら、箱・種類の札・一覧を作り直す
    private void AfterDownloadsChanged()
    {
        // The card cache is cleared and the column count reset before Refresh, so the rebuild
        // starts from the current installs.
        _cardCache.Clear();
        UpdateKindChips();
        _cols = 0;
        Refresh();
        ShowDownloadRows();
    }

    internal async Task<bool> RemoveDownloadedAsync(AssetCatalog.Asset a)
    {
        // The result of the uninstall is returned, but the sheet closes and the page rebuilds
        // either way.
        bool ok = await AssetDownloads.UninstallAsync(a.Kind, a.Id);
        await BottomSheet.CloseAsync();
        AfterDownloadsChanged();
        return ok;
    }

    internal IReadOnlyDictionary<string, string> DownloadThumbsForCheck => _dlThumbs;

    // 行の縮小見。受取表の縮小画か、入っている物の画を写す（無ければ種類の印のまま）
    private Microsoft.Maui.Controls.View RowThumb(AssetDownloads.Row r)
    {
        var icon = new Label
        {
            Text = r.Entry?.Kind == "motion" || r.Here?.Kind == "motion" ? "\uEEDC" : "\uF336",
            FontFamily = "FluentUI", FontSize = 30, TextColor = Theme.Muted,
            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            BackgroundColor = Theme.Surface2,
        };
        var img = new Image { Aspect = Aspect.AspectFill, IsVisible = false }
            .Press(w => w.AutomationId = "dl_thumb_" + r.Key.Replace('/', '_'));
        var box = new Border
        {
            Content = new Grid { Children = { icon, img } },
            Padding = 0,
            StrokeThickness = 0,
            WidthRequest = RowThumbSize,
            HeightRequest = RowThumbSize,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        };
        // The old entry for this key is removed first. It is then set later from the catalog
        // preview, set right away from the installed thumbnail, or set to null when neither
        // exists.
        _dlThumbs.Remove(r.Key);
        if (r.Entry?.Preview is { } preview)
        {
            // The load is not awaited, so the row appears at once with the kind icon until the
            // image arrives.
            _ = LoadThumbAsync(r.Key, preview.Thumb, img, icon);
            return box;
        }
        if (r.Here?.ThumbPath is { } path)
        {
            Show(img, icon, path);
            _dlThumbs[r.Key] = path;
            return box;
        }
        _dlThumbs[r.Key] = null!;
        return box;
    }

    private static void Show(Image img, Microsoft.Maui.Controls.View placeholder, string path)
    {
        img.Source = ImageSource.FromFile(path);
        img.IsVisible = true;
        placeholder.IsVisible = false;
    }

    private async Task LoadThumbAsync(string key, AssetDownloads.PreviewFile pf, Image img, Label icon)
    {
        // The preview is fetched asynchronously and applied on the main thread; a null path leaves
        // the icon showing but still records the key.
        string? path = await AssetDownloads.GetPreviewAsync(pf, true, default);
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            if (path != null) Show(img, icon, path);
            _dlThumbs[key] = path!;
        });
    }

    internal PreviewSheetState PreviewSheetForCheck => _pv;

    // 落とす前の画の板（板が開いている間は開かない）
    internal async Task ShowPreviewSheetAsync(AssetDownloads.Row r)
    {
        // Nothing happens if a sheet is already open or the row has no catalog entry.
        if (BottomSheet.IsOpen || r.Entry is not { } e) return;
        Console.WriteLine($"[AssetHub] 落とす前の画の板：{e.Key} 版 {e.Version}・大きな画 {e.Preview?.Images.Count ?? 0} 枚・説明 {(e.Desc.Length > 0 ? "あり" : "なし")}");
        var body = PreviewSheetBody(r);
        try
        {
            await BottomSheet.ShowAsync(this, e.Name, body, null);
        }
        finally
        {
            // _pv is cleared in finally once the sheet closes, even if showing it throws, so a
            // check sees null after the sheet is gone.
            _pv = null!;
        }
    }

    // 画の板の前後ボタン
    private static Button NavButton(string glyph, string description, string id)
    {
        var b = new Button
        {
            Text = glyph, FontSize = 28, Padding = new Thickness(10, 0), WidthRequest = 44, MinimumHeightRequest = 64,
            VerticalOptions = LayoutOptions.Center, BackgroundColor = Color.FromRgba(0d, 0d, 0d, 0.35), TextColor = Colors.White,
            CornerRadius = 22, Margin = new Thickness(6, 0),
        }.Press(w => w.AutomationId = id);
        SemanticProperties.SetDescription(b, description);
        return b;
    }

    // 確かめ用：板を開き、画が全部読めるまで待つ
    internal async Task<PreviewSheetState> OpenPreviewSheetForCheckAsync(AssetDownloads.Row r, int waitMs = 20000)
    {
        var sw = Stopwatch.StartNew();
        // Waits up to 3 seconds for an earlier sheet to close, because ShowPreviewSheetAsync
        // returns at once while any sheet is open.
        while (BottomSheet.IsOpen && sw.ElapsedMilliseconds < 3000)
            await Task.Delay(50);
        // Not awaited, because the call only completes when the sheet closes.
        _ = ShowPreviewSheetAsync(r);
        sw.Restart();
        while (sw.ElapsedMilliseconds < waitMs)
        {
            var st = _pv;
            // The state must belong to this row's key and have every image loaded; the extra 300
            // ms wait runs before it is returned.
            if (st != null && st.Entry.Key == r.Key && st.AllLoaded)
            {
                await Task.Delay(300);
                return st;
            }
            await Task.Delay(100);
        }
        // On timeout this returns whatever _pv holds, which may be null or only partly loaded.
        return _pv;
    }

    private async Task SetBuilderCheckAsync()
    {
        // The counters are reset for this run. The finally block always clears the set name,
        // deletes each created set that still exists, and removes the check project folder,
        // ignoring any errors there, before it logs the summary.
        _ng = 0; _clip = 0;
        try { await RunSetCheckAsync(); }
        catch (Exception e) { Log($"[SetCheck] NG 例外で止まった：{e}"); _ng++; }
        finally
        {
            DemoPage.MySetNameForCheck = null;
            foreach (var n in _madeSets)
                if (MySetStore.Find(n) is not null) MySetStore.Delete(n);
            try
            {
                string project = Path.GetDirectoryName(DemoPage.ScenePathForCheck("plan_check"))!;
                if (Directory.Exists(project)) Directory.Delete(project, true);
            }
            catch { }
            Log($"[SetCheck] 片付け：マイセット {_madeSets.Count} 本・確かめ用の作品");
            Log("[SetCheck] 画の置き場：" + ShotDir);
            Log($"[SetCheck] まとめ：NG {_ng}・字の欠け {_clip}");
            Log("[SetCheck] ===== 終わり =====");
        }
    }

    private static void SNg(string m)
    {
        _ng++;
        Log("[SetCheck] NG " + m);
    }

    /// <summary>
    /// An OK result is only logged; a failure goes through SNg, which increments _ng.
    /// </summary>
    private static void SOk(bool ok, string m)
    {
        if (ok) { Log("[SetCheck] OK " + m); return; }
        SNg(m);
    }
}
