/*
 * Builds the asset hub's detail sheet, the picker for a new set and the downloads panel, and
 * routes each button to a handler that closes the sheet and hands off to the stage page or changes
 * local data. DetailBody picks which actions to offer from the asset's kind, its Sign and whether
 * it is one of the user's own sets. The preview, build and try-on handlers share the _opening flag
 * so only one hand-off to DemoPage runs at a time. _sound holds the single playing sound and is
 * stopped before any new sound and whenever the detail sheet returns. The downloads panel must be
 * built by BuildDownloadBox before RefreshDownloadsAsync does anything, and _dlBusy keeps
 * refreshes from overlapping.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Asset = NorroRia.Studio.AssetCatalog.Asset;

namespace NorroRia.Pages;

/// <summary>アセットの箱。配られたアセットと自分で作ったマイセットを一つの箱に並べ、品ごとに詳しく見る板・
/// プレビュー・試す・聴く・組む・削るの口を出す。</summary>
public sealed partial class AssetHubPage : ContentPage
{
    /// <summary>詳しく見る板の中身：絵・種類とタグ・説明・使いみち・操作の押し場・情報の表。</summary>
    internal View DetailBody(Asset a)
    {
        var body = new VerticalStackLayout { Spacing = 10 };
        var thumb = Thumb(a, 220);
        thumb.WidthRequest = 220;
        thumb.HorizontalOptions = LayoutOptions.Center;
        body.Add(new Border
        {
            Content = thumb,
            Padding = 0,
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
        });
        // Joins the kind name and each tag name with "・": kind outfit with two tags gives
        // "Outfit・TagA・TagB", and with no tags it is just the kind name.
        var kindLine = AssetCatalog.KindName(a.Kind)
            + (a.Tags.Count > 0 ? "・" + string.Join("・", a.Tags.Select(AssetCatalog.TagName)) : "");
        body.Add(new Label { Text = kindLine, FontSize = 13, TextColor = Ui.Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        // Only assets whose Sign is "download" show a description, and an empty one adds no label.
        if (a.Sign == "download")
        {
            var desc = AssetCatalog.DescOf(a);
            if (!string.IsNullOrEmpty(desc))
                body.Add(new Label { Text = desc, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "asset_dl_desc" });
        }
        foreach (var use in a.Uses)
            body.Add(new Label { Text = AssetCatalog.UseText(use), FontSize = 14, LineBreakMode = LineBreakMode.WordWrap });

        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Start };
        var mine = AssetCatalog.IsMine(a);
        // This label is added before the action row, which joins body only later, so it appears
        // above the buttons.
        if (mine)
            body.Add(new Label { Text = Str.MySet_UseLine, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap });

        // Local helper that appends one button to the action row; primary buttons get the accent
        // colours, and the click awaits act so the handler's task is not dropped.
        void AddAction(string text, string id, Func<Task> act, bool primary)
        {
            var b = new Button
            {
                Text = text,
                FontSize = 14,
                Padding = new Thickness(14, 6),
                MinimumHeightRequest = 44,
                Margin = new Thickness(0, 0, 8, 8),
                AutomationId = id,
            };
            if (primary)
            {
                b.BackgroundColor = Ui.Theme.Accent;
                b.TextColor = Ui.Theme.OnAccent;
            }
            b.Clicked += async (_, _) => await act();
            actions.Add(b);
        }

        // A set offers an edit when it is the user's own and a new build from it otherwise,
        // passing "set:edit:" or "set:new:" plus its Id as the start string.
        if (a.Kind == "set")
            AddAction(TierLock.Label(mine ? Str.MySet_Edit : Str.MySet_BuildFrom, Feature.SetAndEdit), "asset_setbuild",
                () => OpenSetBuildAsync((mine ? "set:edit:" : "set:new:") + a.Id), true);
        // && binds tighter than ||, so motions qualify only when they lack the walks flag, while
        // sets, props and lights always do; the button is primary only for non-set assets that are
        // not the user's.
        if (a.Kind is "set" or "prop" or "light" || a.Kind == "motion" && !a.Flag("walks"))
            AddAction(Str.Assets_View3D, "asset_view3d", () => OpenPreviewAsync(a), !mine && a.Kind != "set");
        if (a.Kind is "outfit" or "hair" or "makeup" or "item")
            AddAction(TierLock.Label(Str.Assets_TryOn, Feature.Dressup), "asset_tryon", () => OpenTryOnAsync(a), true);
        if (a.Kind == "sound")
            AddAction(Str.Assets_Listen, "asset_listen", () => PlaySoundAsync(a), true);
        // Downloaded assets get a danger-coloured remove button, and the user's own sets get a
        // delete button below.
        if (a.Sign == "download")
        {
            var remove = new Button
            {
                Text = Str.Dl_Remove,
                FontSize = 14,
                Padding = new Thickness(14, 6),
                MinimumHeightRequest = 44,
                Margin = new Thickness(0, 0, 8, 8),
                AutomationId = "asset_dl_remove",
                TextColor = Ui.Theme.DangerText,
            };
            remove.Clicked += async (_, _) => await RemoveDownloadedAsync(a);
            actions.Add(remove);
        }
        if (mine)
        {
            var delete = new Button
            {
                Text = Str.MySet_Delete,
                FontSize = 14,
                Padding = new Thickness(14, 6),
                MinimumHeightRequest = 44,
                Margin = new Thickness(0, 0, 8, 8),
                AutomationId = "asset_myset_delete",
                TextColor = Ui.Theme.DangerText,
            };
            delete.Clicked += async (_, _) => await DeleteMySetAsync(a);
            actions.Add(delete);
        }
        body.Add(actions);

        var info = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            RowSpacing = 4,
        };
        // Next free grid row; AddInfo captures and advances it, so info rows appear in call order.
        var row = 0;

        void AddInfo(string name, string value)
        {
            info.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            info.Add(new Label { Text = name, FontSize = 13, TextColor = Ui.Theme.Muted }, 0, row);
            info.Add(new Label { Text = value, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap }, 1, row);
            row++;
        }

        AddInfo(Str.Assets_InfoPrice, a.Free ? Str.Assets_Free : Str.Assets_Paid);
        // Bundled wins over mine, so only a set that is not bundled shows as on the device;
        // anything else shows as downloaded.
        AddInfo(Str.Assets_InfoWhere, a.Bundled ? Str.Assets_Bundled : mine ? Str.MySet_OnDevice : Str.Assets_Downloaded);
        AddInfo(Str.Assets_InfoSize, AssetCatalog.SizeText(a.SizeBytes));
        // Invariant culture keeps the version format the same in every locale.
        AddInfo(Str.Assets_InfoVersion, a.Version.ToString(CultureInfo.InvariantCulture));
        if (a.Kind == "motion")
            AddInfo(Str.Assets_InfoMotion, a.Flag("pose")
                ? Str.Assets_MotionPose
                : Str.Assets_MotionClip(a.Num("length_s"), a.Flag("loop") ? Str.Assets_MotionLoop : Str.Assets_MotionOnce));
        // The body count is the length of the "bodies" array in Detail, or 0 when Detail is null
        // or has no such property.
        if (a.Kind == "outfit")
            AddInfo(Str.Assets_InfoBodies, Str.Assets_Bodies(
                a.Detail is { } detail && detail.TryGetProperty("bodies", out var bodies) ? bodies.GetArrayLength() : 0));
        AddInfo(Str.Assets_InfoSource, AssetCatalog.SourceText(a.Source));
        // Only an explicit false adds the licence row.
        if (a.Source.Redistribute == false)
            AddInfo(Str.Assets_InfoLicense, Str.Assets_NoRedistribute);
        body.Add(info);
        return body;
    }

    /// <summary>詳しく見る板を下から出す。板が閉じたら鳴っているおとを止める。</summary>
    internal async Task ShowDetailAsync(Asset a)
    {
        // A second tap while any sheet is open is ignored.
        if (BottomSheet.IsOpen) return;
        Console.WriteLine($"[AssetHub] 詳しい画面：{a.Key}「{a.Name.Value}」");
        await BottomSheet.ShowAsync(this, a.Name.Value, DetailBody(a));
        // Runs once ShowAsync returns, so a sound started from the Listen button stops with the
        // sheet.
        StopSound();
    }

    /// <summary>プレビュー：板を閉じ、品を舞台で開く。二度押しは受けない。</summary>
    internal async Task OpenPreviewAsync(Asset a)
    {
        // _opening blocks a second tap during the hand-off; only a failed navigation clears it
        // here.
        if (_opening) return;
        _opening = true;
        await BottomSheet.CloseAsync();
        // The start tick is stamped before the starter install so the time it takes is counted
        // from the tap.
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
        DemoPage.PendingStart = "asset:" + a.Key;
        if (!await DemoPage.GoWithPendingAsync("アセットの頁")) _opening = false;
    }

    /// <summary>セットを組む舞台へ渡す（鍵のたしかめつき）。</summary>
    internal async Task OpenSetBuildAsync(string start)
    {
        // The tier check comes before _opening is set, so a refused feature never leaves the flag
        // raised.
        if (!TierLock.Check(this, Feature.SetAndEdit)) return;
        if (_opening) return;
        _opening = true;
        await BottomSheet.CloseAsync();
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
        DemoPage.PendingStart = start;
        Console.WriteLine("[AssetHub] セットを組む：" + start);
        if (!await DemoPage.GoWithPendingAsync("アセットの頁")) _opening = false;
    }

    /// <summary>新しいセットを作る板の中身：もとにするセットを選ぶ押し場を並べる。</summary>
    internal View NewSetBody()
    {
        var body = new VerticalStackLayout { Spacing = 8 };
        body.Add(new Label { Text = Str.MySet_PickBase, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap });
        var row = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Start };
        // Catalog sets come first, then every one of the user's own sets, and each button starts a
        // new build from that set's Id.
        foreach (var s in AssetCatalog.All.Where(x => x.Kind == "set").Concat(AssetCatalog.Mine))
        {
            var b = new Button
            {
                Text = s.Name.Value,
                FontSize = 13,
                Padding = new Thickness(12, 6),
                MinimumHeightRequest = 44,
                Margin = new Thickness(0, 0, 8, 8),
                AutomationId = $"asset_newset_{s.Id}",
                LineBreakMode = LineBreakMode.WordWrap,
            };
            // room_plain gets the accent colours to stand out from the other choices.
            if (s.Id == "room_plain")
            {
                b.BackgroundColor = Ui.Theme.Accent;
                b.TextColor = Ui.Theme.OnAccent;
            }
            b.Clicked += async (_, _) => await OpenSetBuildAsync("set:new:" + s.Id);
            row.Add(b);
        }
        body.Add(row);
        return body;
    }

    /// <summary>新しいセットを作る板を出す。</summary>
    internal async Task ShowNewSetAsync()
    {
        if (BottomSheet.IsOpen) return;
        Console.WriteLine("[AssetHub] 新しいセットを作る：もとを選ぶ板");
        await BottomSheet.ShowAsync(this, Str.MySet_NewCard, NewSetBody());
    }

    /// <summary>マイセットを削る。必ずたしかめてから消し、箱を並べ直す。返りは消せたかどうか。</summary>
    internal async Task<bool> DeleteMySetAsync(Asset a, bool skipConfirm = false)
    {
        // Works using the set are looked up before deleting so the confirmation can say how many
        // there are.
        var works = MySetStore.WorksUsing(a.Id);
        // Returns false when the user cancels; skipConfirm bypasses the dialog entirely.
        if (!skipConfirm && !await Dialogs.AlertAsync(this, Str.MySet_DeleteTitle(a.Name.Value),
                works.Count > 0 ? Str.MySet_DeleteUsed(works.Count) : Str.MySet_DeleteUnused,
                Str.MySet_Delete, Str.Tailor_Cancel)) return false;
        var ok = MySetStore.Delete(a.Id);
        Console.WriteLine($"[AssetHub] マイセットを消す：{a.Id}「{a.Name.Value}」・使っている作品 {works.Count}（{string.Join(",", works)}）・{(ok ? "消した" : "NG 消せない")}");
        // The sheet closes and the list is rebuilt whether or not the store delete succeeded; the
        // result only goes to the log and the return value.
        await BottomSheet.CloseAsync();
        // The catalog is reloaded before the cached card is dropped and the kind chips and grid
        // are rebuilt, so Refresh works from a list without the deleted set.
        AssetCatalog.RefreshMine();
        _cardCache.Remove(a.Key);
        UpdateKindChips();
        _cols = 0;
        Refresh();
        return ok;
    }

    /// <summary>試してみる：新しい役に品を着せた舞台へ渡す（鍵のたしかめつき）。</summary>
    internal async Task OpenTryOnAsync(Asset a)
    {
        if (!TierLock.Check(this, Feature.Dressup)) return;
        if (_opening) return;
        _opening = true;
        await BottomSheet.CloseAsync();
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
        // The try-on key goes in PendingTry while the start string asks for a new actor.
        DemoPage.PendingTry = a.Key;
        DemoPage.PendingStart = "actor:new";
        if (!await DemoPage.GoWithPendingAsync("アセットの頁")) _opening = false;
    }

    /// <summary>聴く：同梱のおとを読み込んで鳴らす。鳴らせたかを返す。</summary>
    internal async Task<bool> PlaySoundAsync(Asset a)
    {
        // Any previous sound is stopped first, so at most one player is held in _sound.
        StopSound();
        try
        {
            var file = a.DetailStr("file");
            var ms = new MemoryStream();
            // The packaged file is copied whole into memory and rewound to position 0 so the
            // player reads from the start.
            await using (var s = await FileSystem.OpenAppPackageFileAsync(file))
                await s.CopyToAsync(ms);
            ms.Position = 0;
            _sound = AudioManager.Current.CreatePlayer(ms);
            _sound.Play();
            // Size is logged in whole KB by integer division: 5000 bytes shows as 4.
            Console.WriteLine($"[AssetHub] 聞く：{a.Key}（{file}、{ms.Length / 1024} KB）");
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("[AssetHub] NG 鳴らせない " + a.Key + "：" + e.Message);
            return false;
        }
    }

    private void StopSound()
    {
        // Errors from stopping or disposing are ignored so _sound is always cleared below.
        try
        {
            _sound?.Stop();
            _sound?.Dispose();
        }
        catch
        {
        }
        _sound = null;
    }

    internal Border? DownloadBoxForCheck => _dlBox;

    internal Label DownloadStatusForCheck => _dlStatus;

    internal VerticalStackLayout DownloadRowsForCheck => _dlRows;

    internal static bool DownloadsOn => true;

    /// <summary>ダウンロードの欄：見出し・取り直しの押し場・状態の一行・行の並び。</summary>
    private View BuildDownloadBox()
    {
        // The recheck button forces a fetch even when a ledger is already held.
        var re = new Button { Text = Str.Dl_Recheck, FontSize = 13, Padding = new Thickness(10, 4), MinimumHeightRequest = 36, AutomationId = "dl_recheck", HorizontalOptions = LayoutOptions.End };
        re.Clicked += async (_, _) => await RefreshDownloadsAsync(force: true);
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children = { new Label { Text = Str.Dl_Title, FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center } },
        };
        head.Add(re, 1, 0);
        // Stores the border in _dlBox, which RefreshDownloadsAsync needs before it will run.
        return _dlBox = new Border
        {
            Content = new VerticalStackLayout { Spacing = 6, Children = { head, _dlStatus, _dlRows } },
            Padding = new Thickness(12, 10),
            BackgroundColor = Ui.Theme.Surface,
            Stroke = Ui.Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            IsVisible = DownloadsOn,
            AutomationId = "dl_box",
        };
    }

    /// <summary>ダウンロードの欄を直す。まだ一度も取っていないか、押して取り直すときだけ取りに行く。
    /// 取っている間に重ねて呼ばれたら何もせずに抜ける。</summary>
    internal async Task RefreshDownloadsAsync(bool force = false)
    {
        // Nothing happens until BuildDownloadBox has created the panel.
        if (_dlBox is null) return;
        _dlBox.IsVisible = DownloadsOn;
        // _dlBusy makes an overlapping call return at once; the finally block clears it even when
        // the fetch throws.
        if (!DownloadsOn || _dlBusy) return;
        _dlBusy = true;
        try
        {
            // Fetches only on a forced recheck or when no result is held yet; otherwise the rows
            // are redrawn from the current ledger.
            if (force || AssetDownloads.Last is null)
            {
                _dlStatus.Text = Str.Dl_Checking;
                await AssetDownloads.RefreshAsync();
            }
            ShowDownloadRows();
        }
        finally
        {
            _dlBusy = false;
        }
    }

    /// <summary>台帳のうち入れ終えていない行を映し、状態の一行を書く。</summary>
    private void ShowDownloadRows()
    {
        _dlRows.Children.Clear();
        // Installed rows are hidden; every other state, withdrawn included, gets a row.
        var rows = AssetDownloads.Rows().Where(r => r.State != AssetDownloads.State.Installed).ToList();
        var error = AssetDownloads.LastError;
        if (error is not null)
        {
            // Network and certificate errors read as offline; any other error shows its message.
            _dlStatus.Text = error.Code is "network" or "cert" ? Str.Dl_Offline : Str.Dl_Refused(error.Message);
        }
        else
        {
            // Withdrawn rows don't count toward "none": Available, OlderInIndex and Withdrawn rows give
            // 2 actionable out of 2 counted, while a lone Withdrawn row reads as none yet is still
            // listed.
            _dlStatus.Text = rows.Count(r => r.State != AssetDownloads.State.Withdrawn) == 0
                ? Str.Dl_None
                : Str.Dl_Count(
                    rows.Count(r => r.State is AssetDownloads.State.Available or AssetDownloads.State.Update or AssetDownloads.State.OlderInIndex),
                    AssetDownloads.AllInstalled.Count);
        }
        foreach (var r in rows)
            _dlRows.Add(DownloadRow(r));
        // Records which ledger generation the shown rows reflect.
        _dlShownGen = AssetDownloads.Generation;
        Console.WriteLine("[AssetHub] ダウンロードの欄：" + _dlStatus.Text + "・" + string.Join("・", rows.Select(r => $"{r.Key} {r.State}")));
    }
}
