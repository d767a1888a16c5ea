/*
 * Switches the demo page between its scene tabs and a five-tab tailoring layout. It moves the
 * existing makeup, wig, item and body card blocks into the tailoring sections, and builds the
 * face, hair colour, outfit and tool rows once, on first entry. A tool button stops current work,
 * writes a short preview scene from the current look, records the existing face or makeup ids, and
 * hands the look to the tool page before navigating. When the preview scene reopens, those records
 * are compared with the stores so that whatever was newly made is picked. Leaving asks about
 * unsaved changes, restores the scene layout and returns to the assets or actor page.
 */
using System.Text.Json.Nodes;
using Microsoft.Maui.Layouts;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

// 作品（デモ 3D）。仕立て（Actor / Assets 共通のタブ 5 枚：顔・メイク・髪・装い・体）・詳しい道具との行き来・仕立ての場面。
public partial class DemoPage
{
    /// <summary>仕立ての画面に切り替える（on）／作品の頁へ戻す（off）。</summary>
    async Task ApplyTailorUiAsync(bool on)
    {
        // Rows are built before the tabs are shown, so the tailoring extras already exist when
        // they are repositioned below. After the first call, BuildTailorRowsAsync returns at once.
        if (on) await BuildTailorRowsAsync();
        Button[] sceneTabs = [TabLookButton, TabSetButton, TabCameraButton, TabMoveButton, TabVoiceButton, TabSongButton, TabShareButton];
        var tailorTabs = TailorTabButtons;
        if (on)
        {
            _studioCard = null;
            _studioGenre = null;
            foreach (var b in sceneTabs) b.IsVisible = false;
            // The tab bar is rebuilt with one equal star column per tailoring tab, so each of the
            // five tabs takes a fifth of the width.
            TabBar.ColumnDefinitions.Clear();
            for (int i = 0; i < tailorTabs.Length; i++)
            {
                TabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                tailorTabs[i].IsVisible = true;
                Grid.SetColumn(tailorTabs[i], i);
            }
            LiveStartRow.IsVisible = false;
            LiveSlidesPickButton.IsVisible = false;
            // When leaving, the same four blocks are passed to MoveBlock with null as the target.
            MoveBlock(MakeupCards, SecAMakeup);
            MoveBlock(WigCards, SecAHair);
            MoveBlock(ItemCards, SecAWear);
            MoveBlock(BodyCards, SecABody);
            // 仕立て専用の行は、移した板の後ろ（各節の末尾）へ置き直す。
            foreach (var v in _tailorExtras)
            {
                // Only extras that already sit in a layout are moved. Removing and re-adding each
                // one puts it last, after the card block just moved into its section, and keeps
                // the order of _tailorExtras.
                if (v.Parent is Layout parent)
                {
                    int at = parent.Children.IndexOf(v);
                    if (at >= 0)
                    {
                        parent.Children.RemoveAt(at);
                        parent.Children.Add(v);
                    }
                }
            }
            UpdateFaceVisitRow();
            FitTabTexts();
            ShowTab(TailorTabs[0]);
        }
        else
        {
            // Any open item panel is closed at once, before its cards are moved out of the
            // tailoring sections.
            CloseItemPanelNow();
            foreach (var b in tailorTabs) b.IsVisible = false;
            MoveBlock(MakeupCards, null);
            MoveBlock(WigCards, null);
            MoveBlock(ItemCards, null);
            MoveBlock(BodyCards, null);
            ApplyStudioTabs(null);
            ShowTab("scene");
        }
        // Layout and the AR button are refreshed in both directions, after the visible tab set has
        // changed.
        ApplyLayout();
        UpdateArEnterButton();
        Log("[Tailor] 画面：" + (on ? "仕立て（タブ " + string.Join("・", TailorTabs) + "）" : "作品の頁へ戻した"));
    }

    /// <summary>
    /// The order is face, makeup, hair, wear, body, and each button's index becomes its tab bar
    /// column when the tailoring tabs are shown.
    /// </summary>
    Button[] TailorTabButtons => [TabAFaceButton, TabAMakeupButton, TabAHairButton, TabAWearButton, TabABodyButton];

    /// <summary>仕立ての行（顔・メイク・髪・装い）を一度だけ組む。</summary>
    async Task BuildTailorRowsAsync()
    {
        // The flag is set before the first await, so a second call made while building is still
        // running returns at once and does not add the rows twice.
        if (_tailorRowsBuilt) return;
        _tailorRowsBuilt = true;
        _faceCards = new CardRow { Title = Str.Tailor_Face, HelpId = "TailorFace" };
        _faceCards.Picked += id => RunPick(() => TailorPickFaceAsync(id));
        SecAFace.Children.Add(_faceCards);
        // The face scan tool is offered only on iOS and Android. On Mac Catalyst the platform is
        // neither, so the face section gets no scan button.
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS || DeviceInfo.Current.Platform == DevicePlatform.Android)
            SecAFace.Children.Add(ToolButton(Str.Tailor_ToolFaceScan, "tailor_tool_face", "faceLandmarker"));
        await BuildFaceVisitRowAsync();
        // Rows added to _tailorExtras are moved to the end of their section each time tailoring
        // opens. The face rows, outfit cards, wear note and colour box are not in that list.
        _tailorExtras.Add(ToolButton(Str.Tailor_ToolMakeup, "tailor_tool_makeup", "makeup"));
        SecAMakeup.Children.Add(_tailorExtras[^1]);
        _hairColorRow = new SwatchRow { Title = Str.Tailor_HairColor };
        // Each swatch becomes a PickItem from its id and the text returned by its second element.
        // A swatch with an HSV triple also gets a hex colour; one without gets null.
        _hairColorRow.SetItems(HairSwatches.Select(s => new PickItem(s.Item1, s.Item2(), s.Item3 is { } hsv ? HsvHex(hsv) : null, null)).ToList());
        _hairColorRow.Picked += id => RunPick(() => TailorPickHairColorAsync(id));
        _tailorExtras.Add(_hairColorRow);
        SecAHair.Children.Add(_hairColorRow);
        BuildHairRows();
        _outfitCards = new CardRow { Title = Str.Tailor_Outfit };
        _outfitCards.Picked += id => RunPick(() => TailorPickOutfitAsync(id));
        SecAWear.Children.Add(_outfitCards);
        _wearNote = new Label { FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        SecAWear.Children.Add(_wearNote);
        _garmentColorBox = new VerticalStackLayout { Spacing = 6 };
        SecAWear.Children.Add(_garmentColorBox);
        // The wardrobe button is wrapped in a help tip row, and it is the wrapper that is stored
        // and moved.
        _tailorExtras.Add(HelpTip.Row(ToolButton(Str.Tailor_ToolWardrobe, "tailor_tool_wear", "clothingDesign"), "WearPatterns"));
        SecAWear.Children.Add(_tailorExtras[^1]);
        await OutfitsByBodyAsync();
        await AddLearnRowsAsync();
    }

    /// <summary>HSV の見本色を #RRGGBB にする。</summary>
    static string HsvHex(float[] h)
    {
        // B clamps a channel to 0..1 and scales it to 0..255. For example, 0.5 gives 127.5, which
        // Math.Round rounds to even, giving 128 (hex 80).
        int B(float x) => (int)System.Math.Round(System.Math.Clamp(x, 0f, 1f) * 255f);
        // Hue in degrees is divided by 360, so 180 becomes 0.5. Saturation and value are divided
        // by 100.
        var c = Color.FromHsv(h[0] / 360f, h[1] / 100f, h[2] / 100f);
        return $"#{B(c.Red):X2}{B(c.Green):X2}{B(c.Blue):X2}";
    }

    Button ToolButton(string text, string automationId, string route)
    {
        // ラベルは折り返す。
        var b = new Button { Text = text, FontSize = 13, Padding = new Thickness(9, 6), MinimumHeightRequest = 44, LineBreakMode = LineBreakMode.WordWrap, AutomationId = automationId, HorizontalOptions = LayoutOptions.Start };
        // Every tool button goes through GoToToolAsync and is also kept in _toolButtons.
        b.Clicked += async (_, _) => await GoToToolAsync(route);
        _toolButtons.Add(b);
        return b;
    }

    /// <summary>「詳しく作る」：作業を止めてから、仕立ての記録を持って道具の頁へ送る。</summary>
    internal async Task GoToToolAsync(string route)
    {
        var st = _tailor;
        // Nothing happens without tailoring state, or when StopWorkBeforeLeaveAsync refuses.
        // EndLeave runs only after a successful stop, and it runs even if the navigation throws.
        if (st is null) return;
        if (!await StopWorkBeforeLeaveAsync("詳しい道具へ（" + route + "）")) return;
        try { await GoToToolCoreAsync(st, route); }
        finally { EndLeave(); }
    }

    async Task GoToToolCoreAsync(TailorState st, string route)
    {
        // 仕立ての場面を今の見た目で書いてから渡す。
        WriteTailorScene();
        // 戻ったとき新しく出来た物を選ぶため、入る前に居た物を控えておく。
        st.FacesBefore = route == "faceLandmarker" ? FaceDataStore.List().Select(f => f.FaceId).ToHashSet(StringComparer.Ordinal) : null;
        // Each record is set only for its own route and is null otherwise. A later return
        // therefore looks for new faces only after the face scan, and for new makeups only after
        // the makeup tool. Ids are compared by ordinal.
        st.MakeupsBefore = route == "makeup" ? MakeupSettingStore.List().Select(m => m.SettingId).ToHashSet(StringComparer.Ordinal) : null;
        if (route == "makeup")
        {
            // 仕立ての顔を、メイクの頁がその場で使えるように渡す。
            MakeupPage.TakeSaved();  // 残っている記録を捨てる
            // When the look has no body, the body of the current pattern is used. A face of null
            // or "latest" becomes the page's _faceId, and the hair colour is passed as JSON text.
            var ls = st.Look;
            var name = st.Name;
            var bid = ls["body"]?.GetValue<string>() ?? BodyMeshLoader.Patterns[_bodyIndex].BodyId;
            var fid = ls["face"]?.GetValue<string>();  // 外観に顔が無いか latest なら今の顔
            MakeupPage.PendingActor = new MakeupPage.ActorTarget(name, bid, fid is null or "latest" ? _faceId : fid,
                ls["makeup"]?.GetValue<string>(), ls["wig"]?.GetValue<string>(), ls["hair_color"]?.ToJsonString());
        }
        if (route == "clothingDesign")
        {
            // 仕立ての外観の素体で服工房を開く。
            var cb = st.Look["body"]?.GetValue<string>() ?? BodyMeshLoader.Patterns[_bodyIndex].BodyId;
            ClothingDesignPage.PendingActor = new ClothingDesignPage.ActorTarget(st.Name, cb, Garments(st.Look));
        }
        // Playback and audio stop before navigation. ActorChildReturn tells the tool's back button
        // to come back to this page.
        if (_running) OnStopClicked(null, EventArgs.Empty);
        PauseAudio();  // 離れる間の音を止める
        AppChrome.ActorChildReturn = "demo";  // 道具の ← で仕立てに戻る印
        Log("[Tailor] 詳しい道具へ：" + route + "（← で仕立ての画面に戻る）");
        await AppChrome.GoAsync(route);
    }

    /// <summary>左上の ←：仕立てを閉じて、仕立ての出発先に戻す。true＝処理した。</summary>
    async Task<bool> LeaveTailorAsync()
    {
        var st = _tailor;
        if (st is null) return false;
        // The prompt appears only when the state is dirty and TailorNameForCheck is null. Cancel
        // keeps the page but returns true, so the back press counts as handled. Saving also keeps
        // the page when FaceAnyActor is tier-locked or the save fails.
        if (st.Dirty && TailorNameForCheck is null)
        {
            // 保存していない変更：保存して戻る／捨てて戻る／やめる を選ばせる。
            var pick = await Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel, Str.Tailor_DiscardAndBack,
                [Str.Tailor_SaveAndBack]);
            if (pick == Str.Tailor_SaveAndBack) { if (TierLocked(Feature.FaceAnyActor) || !await SaveTailorAsync()) return true; }
            else if (pick != Str.Tailor_DiscardAndBack) return true;
        }
        if (!await StopWorkBeforeLeaveAsync("仕立ての画面の ←")) return true;
        try
        {
            if (_running) OnStopClicked(null, EventArgs.Empty);
            PauseAudio();  // 離れる間の音を止める
            // Tailoring state is cleared before the UI switches back. WriteTailorScene and any
            // pick still waiting in RunPickWhenFreeAsync then see null and do nothing.
            _tailor = null;
            AppChrome.ActorChildReturn = null;
            await ApplyTailorUiAsync(false);
            _uiGarmentMode = null;  // 仕立て専用
            // The entry origin is read and reset here, then used to choose between the assets and
            // actor routes.
            var assets = _tailorFromAssets;
            _tailorFromAssets = false;
            await Ui.ShellNav.GoAsync(assets ? "//assets" : "//actor", "仕立ての ←");
            return true;
        }
        finally { EndLeave(); }
    }

    /// <summary>仕立ての場面（着せた姿を見せる短い場面）を場面ファイルに書く。</summary>
    void WriteTailorScene()
    {
        var st = _tailor;
        if (st is null) return;
        // The look is deep-cloned because a JsonNode can have only one parent, so attaching
        // st.Look directly would tie it to this scene object. The camera frame defaults to
        // full_body when _tailorFrame is null.
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = TailorSpinSeconds,  // 短い
            ["set"] = new JsonObject { ["id"] = "studio_white" },
            ["lights"] = new JsonArray(new JsonObject { ["at"] = 0, ["preset"] = "bright_studio" }),
            ["actors"] = new JsonArray
            {
                new JsonObject
                {
                    ["id"] = "a1",
                    ["appearance"] = st.Look.DeepClone(),
                    ["garment_motion"] = "light",
                    ["tracks"] = new JsonObject
                    {
                        ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0.0, ["repeat"] = "until_next" }),
                    },
                },
            },
            ["camera"] = new JsonArray(new JsonObject { ["at"] = 0.0, ["frame"] = _tailorFrame ?? "full_body", ["actor"] = "a1" }),
        };
        var path = SceneFilePath(TailorSceneId);
        // The scene folder is created first, then the whole file is overwritten with the JSON and
        // a trailing newline.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, scene.ToJsonString(SceneWriteOptions) + "\n");
    }

    /// <summary>仕立ての場面を書き直してから開き直す。開けたら時計を戻し、止まっていれば動かす。</summary>
    async Task<bool> ReopenTailorAsync(string why)
    {
        WriteTailorScene();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The open sequence is read before opening, so OpenGaveUp can tell a give-up (the page
        // moved to another work in the meantime) from a plain failure.
        var seqBefore = _openSeq;
        var ok = await OpenSceneAsync(TailorSceneId);
        // On success the clock returns to 0, and playback starts only if it was stopped.
        if (ok) { _clock = 0; if (!_running) OnPlayClicked(null, EventArgs.Empty); }
        Log($"[Tailor] {(ok ? "OK" : OpenGaveUp(seqBefore, TailorSceneId) ? "やめた（途中で頁が別の作品へ移った、残作業 58）" : "NG")} 開き直した（{why}）{sw.Elapsed.TotalSeconds:0.0} 秒・3D の初期化 {RbfxInitCount} 回目");
        return ok;
    }

    /// <summary>仕立ての場面が開いた：道具から戻ったなら、新しく出来た顔・メイクを選び直し、頼まれた板を開く。</summary>
    void TailorSceneOpened(string sceneId)
    {
        var st = _tailor;
        // Opens of any other scene are ignored.
        if (st is null || sceneId != TailorSceneId) return;
        if (st.FacesBefore is { } before)
        {
            // The record is cleared as soon as it is read, so a later reopen does not pick again.
            // The newest face by CapturedAt that is not in the record wins: a record of {a,b} with
            // a store of a,b,c,d gives whichever of c or d was captured last.
            st.FacesBefore = null;
            if (FaceDataStore.List().Where(f => !before.Contains(f.FaceId)).OrderByDescending(f => f.CapturedAt).FirstOrDefault() is { } fresh)
            {
                Log("[Tailor] 顔スキャンから戻った：新しい顔「" + fresh.DisplayName + "」を選ぶ");
                // The pick is queued on the main thread and waits in RunPickWhenFreeAsync until
                // picking is free.
                MainThread.BeginInvokeOnMainThread(() => _ = RunPickWhenFreeAsync(() => TailorPickFaceAsync(fresh.FaceId), "顔「" + fresh.DisplayName + "」"));
            }
            else Log("[Tailor] 顔スキャンから戻った：新しい顔は無い");
        }
        if (st.MakeupsBefore is { } mb)
        {
            st.MakeupsBefore = null;
            // メイクの頁で保存したメイクを、仕立てで選び直す。
            // メイクの頁が返した保存 id を優先し、無いときだけ新しく出来たものを選ぶ。
            var saved = MakeupPage.TakeSaved();
            // The id saved by MakeupPage is taken first, which also clears it. If that id is null
            // or no longer in the store, the newest makeup by ModifiedAt that is not in the record
            // is used. When neither exists, nothing is picked.
            var fresh = (saved is null ? null : MakeupSettingStore.List().FirstOrDefault(m => m.SettingId == saved))
                     ?? MakeupSettingStore.List().Where(m => !mb.Contains(m.SettingId)).OrderByDescending(m => m.ModifiedAt).FirstOrDefault();
            if (fresh is not null)
            {
                // _makeups is reloaded from the store, newest first, before the pick is queued, so
                // the list includes the setting about to be picked.
                _makeups = MakeupSettingStore.List().OrderByDescending(m => m.ModifiedAt).ToList();
                Log("[Tailor] メイクの頁から戻った：新しいメイク「" + fresh.Name + "」を選ぶ");
                MainThread.BeginInvokeOnMainThread(() => _ = RunPickWhenFreeAsync(() => PickMakeupAsync(fresh.SettingId), "メイク「" + fresh.Name + "」"));
            }
        }
        // UpdateTailorPicks is queued on every open of this scene, after any picks above have been
        // queued.
        MainThread.BeginInvokeOnMainThread(UpdateTailorPicks);
        if (OpenItemPanelOnReturn is { } tab)
        {
            // The request is cleared before it is queued, so it opens the wear tab's panel only
            // once.
            OpenItemPanelOnReturn = null;
            Log("[Tailor] メイクの頁から戻った：" + tab + " の板を開く");
            MainThread.BeginInvokeOnMainThread(() => _ = RunPickWhenFreeAsync(async () => { ShowTab("a_wear"); await ShowItemPanelForAsync(tab); }, tab + " の板"));
        }
    }

    /// <summary>戻った後に選ぶ：選択が塞がっている間は（最長 60 秒）空くのを待ってから選ぶ。</summary>
    async Task RunPickWhenFreeAsync(Func<Task> act, string what)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (PickBlocked && sw.Elapsed.TotalSeconds < 60) await Task.Delay(200);
        if (_tailor is null) return;
        Log($"[Tailor] 戻った後に選ぶ：{what}（空くまで {sw.ElapsedMilliseconds} ms）");
        RunPick(act);
    }
}
