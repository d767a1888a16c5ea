/*
 * Builds the studio page's picker wiring: it fills the chip and card rows for actors, look, set,
 * lights, wall width, view, captions and export options, and hooks each row's Picked event to a
 * field update or an async apply that runs through RunPick. The display-name helpers turn stored
 * ids, paths and preset names into localized labels, and thumbnail paths come from a bundled index
 * that LoadThumbIndexAsync loads (until then ThumbOf finds none). ActivatePicksFor turns on only the
 * rows that belong to the tab being shown. It also lists exports still waiting for a signature,
 * and Winding tests whether a point lies inside a closed triangle mesh.
 */
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace NorroRia.Pages;

// ============================================================
//  役者・小道具・背景・セットの選びの配線と、書き出しの選び。
//  署名待ちの書き出しの一覧と、面の内外を調べる巻き数もここに置く。
// ============================================================
partial class DemoPage
{
    // QR の一覧への行と、まだ署名していない書き出し（5 件まで）。
    void AddPackSignRows(VerticalStackLayout s)
    {
        // When the last QR list is missing or not Ok, the row shows the plain text without used
        // and slot counts.
        var list = PackSign.LastList;
        s.Children.Add(MakeScenesButton(
            list != null && list.Ok ? Str.PackSign_QrRow(list.Used, list.Slots) : Str.PackSign_QrRowPlain,
            "pres_qr_list",
            async () => { await QrListPage.ShowAsync(Navigation); BuildPresSection(); },
            false));
        // The QR row is always added; the unsigned heading and rows appear only when something is
        // waiting.
        var unsigned = PackSign.Store.Unsigned();
        if (unsigned.Count == 0) return;
        s.Children.Add(new Label { Text = Str.PackSign_UnsignedHead, FontSize = 12, FontAttributes = FontAttributes.Bold });
        // At most five unsigned items are shown, in the order Unsigned returns them.
        foreach (var item in unsigned.Take(5))
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 6,
            };
            // A missing Label falls back to the scene id. The time is converted to local time, and
            // the invariant culture keeps the pattern fixed, for example "3/7 14:05".
            row.Add(new Label
            {
                Text = Str.PackSign_UnsignedRow(item.Label ?? item.SceneId,
                    item.Made.ToLocalTime().ToString("M/d HH:mm", CultureInfo.InvariantCulture)),
                FontSize = 11,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center,
            }, 0, 0);
            // The loop variable is new on each pass, so each button signs its own item.
            row.Add(MakeScenesButton(Str.PackSign_SignNow, "pres_sign_" + item.SceneId,
                () => PresSignLaterAsync(item), false), 1, 0);
            s.Children.Add(row);
        }
    }

    // 閉じた面に対する点の巻き数（三角形ごとの立体角の和 / 4π）。中なら約 1、外なら約 0。
    static double Winding(Vector3[] bv, uint[] idx, int[] tris, Vector3 p)
    {
        // Positions are moved into doubles so that the solid-angle sums lose less precision than
        // float would.
        double px = p.X, py = p.Y, pz = p.Z;
        double sum = 0;
        // Each entry of tris is the starting position of a triangle in idx; idx[t], idx[t+1] and
        // idx[t+2] pick its three corners in bv.
        foreach (int t in tris)
        {
            Vector3 va = bv[idx[t]], vb = bv[idx[t + 1]], vc = bv[idx[t + 2]];
            double ax = va.X - px, ay = va.Y - py, az = va.Z - pz;
            double bx = vb.X - px, by = vb.Y - py, bz = vb.Z - pz;
            double cx = vc.X - px, cy = vc.Y - py, cz = vc.Z - pz;
            double la = Math.Sqrt(ax * ax + ay * ay + az * az);
            double lb = Math.Sqrt(bx * bx + by * by + bz * bz);
            double lc = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // det is the triple product of the three corner vectors relative to p, so its sign
            // follows the triangle's corner order.
            double det = ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
            double div = la * lb * lc
                + (ax * bx + ay * by + az * bz) * lc
                + (ax * cx + ay * cy + az * cz) * lb
                + (bx * cx + by * cy + bz * cz) * la;
            // Half the solid angle of the triangle seen from p is atan2(det, div), so doubling it
            // gives the full angle. If p sits on a corner, both arguments are 0 and Math.Atan2
            // returns 0, so that triangle adds nothing.
            sum += 2 * Math.Atan2(det, div);
        }
        // A full sphere is 4π, so a point enclosed by a consistently ordered closed mesh gives
        // about 1, and a point far away gives about 0. If the corner order is reversed, an
        // enclosed point gives about -1.
        return sum / (4 * Math.PI);
    }

    // 体の表示名：一覧にあれば訳語、無ければ ID のまま。
    internal static string BodyName(string bodyId) =>
        BodyNames.TryGetValue(bodyId, out string key) ? Str.Get(key) : bodyId;

    internal static string WigName(string path)
    {
        // The lookup key is the file name without its folder or extension.
        string stem = WigStem(path);
        // Unknown stems lose "wig_" and "_headlocal" wherever they occur, so
        // "wigs/wig_bob_headlocal.glb" becomes "bob".
        return WigNames.TryGetValue(stem, out string key)
            ? Str.Get(key)
            : stem.Replace("wig_", "").Replace("_headlocal", "");
    }

    static string WigStem(string path) => Path.GetFileNameWithoutExtension(path);

    // 壁の幅の名を訳す（知らない名はそのまま）
    static string WallWidthName(string name) => name switch
    {
        "狭い" => Str.Pick_WallNarrow,
        "普通" => Str.Pick_WallNormal,
        "広い" => Str.Pick_WallWide,
        _ => name,
    };

    // 明かりの型の名は日本語で持っている。お仕着せの名のままなら訳語を出し、変えた名はそのまま出す。
    internal static string LightPresetName(LightingPresets.Preset p) => (p.Id, p.Name) switch
    {
        ("bright_studio", "明るいスタジオ") => Str.Pick_LightBrightStudio,
        ("evening_window", "夕方の窓辺") => Str.Pick_LightEveningWindow,
        ("stage_spot", "舞台のスポット") => Str.Pick_LightStageSpot,
        ("follow_cam", "カメラ追従") => Str.Pick_LightFollowCam,
        _ => p.Name,
    };

    // 化粧の名：お仕着せはカタログの名、手もちは記録の名。
    internal static string MakeupName(MakeupSettingStore.SettingEntry m)
    {
        // Only built-in makeup counts here; a user's own asset with the same id is skipped, so its
        // stored entry name is shown.
        var a = AssetCatalog.All.FirstOrDefault(a =>
            a.Kind == "makeup" && a.Id == m.SettingId && !AssetCatalog.IsMine(a));
        return a == null ? m.Name : a.Name.Value;
    }

    // 同梱のサムネイルの一覧にある名なら、そのパスを返す。
    string ThumbOf(string name) =>
        _thumbs.Contains(name) ? "thumbs/" + name + ".jpg" : null;

    async Task LoadThumbIndexAsync()
    {
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("thumbs/index.txt");
            using var r = new StreamReader(stream);
            // TrimEntries also strips a trailing '\r', so an index saved with CRLF line ends still
            // matches. RemoveEmptyEntries drops blank lines.
            _thumbs = (await r.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .ToHashSet(StringComparer.Ordinal);
            Log($"[Pick] 同梱のサムネイル {_thumbs.Count} 枚");
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing index file, leaves an empty set, so ThumbOf returns
            // null for every name.
            _thumbs = new HashSet<string>(StringComparer.Ordinal);
            Log($"[Pick] 同梱のサムネイルの一覧が無い（カードは名前だけ）：{ex.Message}");
        }
    }

    IEnumerable<PickItem> SetPickItems()
    {
        // Ids are taken in the order of the sources below, and the first source to yield an id
        // wins. Catalog assets beat the user's own sets, and both beat bare ids from _setCatalog.
        var done = new HashSet<string>(StringComparer.Ordinal);
        // A catalog thumbnail is preferred, and the bundled "set_<id>" image is the fallback.
        foreach (var a in AssetCatalog.All.Where(a => a.Kind == "set" && _setCatalog.Contains(a.Id)))
            if (done.Add(a.Id)) yield return new PickItem(a.Id, a.Name.Value, a.Thumb ?? ThumbOf("set_" + a.Id));
        foreach (var m in MySetStore.List().Where(m => _setCatalog.IsUserSet(m.Id)))
            if (done.Add(m.Id)) yield return new PickItem(m.Id, m.Name, m.Thumb);
        foreach (var id in _setCatalog.Ids)
            if (done.Add(id)) yield return new PickItem(id, _setCatalog.DisplayNameOf(id), ThumbOf("set_" + id));
    }

    /// <summary>
    /// A new array is built on each read.
    /// </summary>
    PickRow[] LookRows => new PickRow[] { BodyCards, MakeupCards, WigCards, ItemCards };
    PickRow[] SetRows => new PickRow[] { SetCards, LightCards };

    void InitPicks()
    {
        // 役者の切り替え（_pickActor = 選んだ役者の番号）。
        ActorChips.Picked += id => { _pickActor = int.Parse(id, Inv); UpdatePicks(); };
        // The async handlers run through RunPick; chips that only change a field update the UI
        // directly.
        BodyCards.Picked += id => RunPick(() => PickBodyAsync(id));
        MakeupCards.Picked += id => RunPick(() => PickMakeupAsync(id));
        WigCards.Picked += id => RunPick(() => PickWigAsync(id));
        // While a tailor session is open, tapping an item toggles it on the tailored actor instead
        // of picking it.
        ItemCards.Picked += id => RunPick(() => _tailor != null ? TailorToggleItemAsync(id) : PickItemAsync(id));
        // 一覧のわくをタップしたら、その役者を今の場面に乗せる
        ActorPickCards.Picked += id => RunPick(() => ApplyActorToSceneAsync(id));
        // 衣装の見え方のモード（場面のとおり = null）
        GarmentModeChips.Picked += id =>
            RunPick(() => SwitchGarmentModeAsync(id == PickScene ? null : id));
        // セット：場面のとおり = null、なし = 空文字
        SetCards.Picked += id => RunPick(() => { _uiSet = id switch { PickScene => null, PickNone => "", _ => id }; return ApplyChosenSetAsync(); });
        // Lights apply synchronously and so skip RunPick.
        LightCards.Picked += id => ChooseLights(id == PickScene ? null : id);
        WallWidthChips.Picked += id => RunPick(() => ChooseWallWidthAsync(StageSet.PhotoWallWidths.First(w => w.w == id).v));
        // 見え方（場面のとおり = null）
        ViewChips.Picked += id => { _uiView = id == PickScene ? null : id; UpdateViewPick(); ApplyUiView(); };
        CaptionChips.Picked += id => { _uiCaptionStyle = id == PickScene ? null : id; RefreshCaptionButton(); Log($"[CaptionPreview] 字幕の出し方：{CaptionStyleNow}（{(_uiCaptionStyle == null ? "場面のとおり" : "画面で選んだ")}）"); };

        GarmentModeChips.SetItems(new[] {
            new PickItem(PickScene, Str.Common_AsInScene),
            new PickItem("light", Str.Pick_GarmentLight),
            new PickItem("baked", Str.Pick_GarmentBaked),
        });
        // The label joins the translated name with the width, with at most one decimal, so a width
        // of 3 reads "3m" and 2.5 reads "2.5m".
        WallWidthChips.SetItems(StageSet.PhotoWallWidths.Select(w => new PickItem(w.w, $"{WallWidthName(w.w)} {w.v:0.#}m")).ToList());
        CaptionChips.SetItems(new[] {
            new PickItem(PickScene, Str.Common_AsInScene),
            new PickItem("outline", CaptionStyleName("outline")), new PickItem("band", CaptionStyleName("band")), new PickItem("off", CaptionStyleName("off")),
        });
        CaptionChips.Select(PickScene);

        // 書き出しの選び。選んだら書き出しのボタンを更新する。
        ExportAspectChips.SetItems(Enum.GetValues<ExportAspect>()
            .Select(a => new PickItem(a.ToString(), VideoExportPlan.AspectLabel(a))).ToList());
        // Only these two qualities are offered. Standard1080 carries Feature.Export1080 as the
        // fourth PickItem argument.
        ExportQualityChips.SetItems(
            new[] { ExportQuality.Standard1080, ExportQuality.Fast720 }
                .Select(q => new PickItem(q.ToString(), VideoExportPlan.QualityLabel(q),
                    null, q == ExportQuality.Standard1080 ? Feature.Export1080 : null)).ToList());
        // Id "0" means the whole length. Each other id is its 1-based position in
        // ExportLengthChoices, so the second choice gets id "2" and _exportLengthIndex 2.
        ExportLengthChips.SetItems(new PickItem[] { new("0", Str.Pick_LengthAll) }
            .Concat(ExportLengthChoices.Select((s, i) => new PickItem((i + 1).ToString(Inv),
                Str.Pick_Seconds(s), null, s > LiveSlidesFaceDeg ? Feature.ExportLong : null))).ToList());
        ExportAudioChips.SetItems(new[] { new PickItem("on", Str.Pick_AudioOn), new PickItem("off", Str.Pick_AudioOff) });
        ExportWatermarkChips.SetItems(new[]
            { new PickItem("on", Str.Pick_WatermarkOn), new PickItem("off", Str.Pick_WatermarkOff, null, Feature.ExportNoWatermark) });
        ExportBackgroundChips.SetItems(new[]
            { new PickItem("off", Str.Pick_BackgroundAsIs), new PickItem("on", Str.Pick_BackgroundGreen, null, Feature.GreenBack) });
        // Aspect and quality ids are enum names, so Enum.Parse gets back the value that was
        // listed.
        ExportAspectChips.Picked += id => { _exportAspect = Enum.Parse<ExportAspect>(id); UpdateExportButtons(); };
        ExportQualityChips.Picked += id => { _exportQuality = Enum.Parse<ExportQuality>(id); UpdateExportButtons(); };
        ExportLengthChips.Picked += id => { _exportLengthIndex = int.Parse(id, Inv); UpdateExportButtons(); };
        ExportAudioChips.Picked += id => { _exportAudio = id == "on"; UpdateExportButtons(); };
        ExportWatermarkChips.Picked += id => { _exportWatermark = id == "on"; UpdateExportButtons(); };
        ExportBackgroundChips.Picked += id => { _exportGreen = id == "on"; UpdateExportButtons(); };
    }

    void ActivatePicksFor(string tab)
    {
        // Tabs that are not "look", not "set" and don't start with "a_" activate no rows.
        if (tab == "look")                      // 役者・小道具
        {
            foreach (var r in LookRows) r.Activate();
            ActorPickCards.Activate();          // 役者の一覧
            UpdateActorPickCardsAsync();
        }
        // 身支度：顔・衣装・髪の色の列も
        else if (tab.StartsWith("a_", StringComparison.Ordinal))
        {
            foreach (var r in LookRows) r.Activate();
            // These rows may not exist yet, hence the null checks.
            _faceCards?.Activate(); _outfitCards?.Activate(); _hairColorRow?.Activate();
            UpdateTailorPicks();
        }
        else if (tab == "set")                  // 場所
        {
            foreach (var r in SetRows) r.Activate();   // 舞台セット + 光
        }
    }
}
