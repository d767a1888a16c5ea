/*
 * The hair panel's rows under the hair swatches. The tone row and the level's − and ＋ write
 * hair_color as {level, tone} into the tailor look and colour the wig at once. The wig adjustments
 * step wig_adjust in the look and move the wig live; once the presses pause, the wig is attached
 * again so its push out of the head follows the new fit. Compare keeps shots of the 3D view, joins
 * them side by side with their names in a strip below, and shows and shares the joined image.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using LImage = SixLabors.ImageSharp.Image;
using LPoint = SixLabors.ImageSharp.Point;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>かつらの整える値：look の wig_adjust の鍵・何もしない値・表示の形と単位・一押しの幅・名前</summary>
    private sealed record AdjustDef(string Key, double Default, string Format, string Unit, double Step, Func<string> Name);

    /// <summary>
    /// The order of these entries matters: TailorAdjustWigAsync hands them to SetWigAdjustLive by
    /// position, as up, forward, scale and pitch. Scale is the only entry whose neutral value is 1
    /// rather than 0.
    /// </summary>
    private static readonly AdjustDef[] AdjustDefs =
    [
        new("up_cm", 0, "0.0", " cm", 0.2, () => Str.Hair_AdjustUp),
        new("fwd_cm", 0, "0.0", " cm", 0.2, () => Str.Hair_AdjustFwd),
        new("scale", 1, "0.00", "", 0.01, () => Str.Hair_AdjustScale),
        new("pitch_deg", 0, "0", "°", 1, () => Str.Hair_AdjustPitch),
    ];

    /// <summary>色味の名前（HairColorScale.Tones と同じ順）</summary>
    private static readonly Func<string>[] ToneNames =
    [
        () => Str.Hair_ToneNatural, () => Str.Hair_ToneBrown, () => Str.Hair_ToneBeige,
        () => Str.Hair_ToneAsh, () => Str.Hair_ToneMatte, () => Str.Hair_ToneOrange,
        () => Str.Hair_ToneRed, () => Str.Hair_TonePink, () => Str.Hair_ToneViolet,
    ];

    /// <summary>見比べの一枚の辺・間・下の字の帯（px）</summary>
    private const int CompareTile = 480, CompareGap = 16, CompareBand = 80;

    /// <summary>整える値の押しが止まってから付け直すまで（ms）</summary>
    private const int AdjustSettleMs = 600;

    /// <summary>
    /// Holds the pending reattach wait. Each press cancels the previous wait and starts a new one,
    /// so a quick run of presses ends in a single reattach.
    /// </summary>
    private CancellationTokenSource? _adjustSettle;

    /// <summary>hair_color が {level, tone} なら（色味の番号, レベル）、それ以外は null</summary>
    private static (int Tone, double Level)? LevelToneOf(JsonObject look)
    {
        // Anything that is not an object, such as a missing value or the array a preset colour
        // writes, yields null.
        if (look["hair_color"] is not JsonObject hc) return null;
        var level = TailorNum(hc["level"]);
        // A level that TailorNum gives as NaN makes the whole result null, so callers fall back to
        // their own defaults.
        if (double.IsNaN(level)) return null;
        // A missing tone is the first tone, as HairColorScale.Parse reads it.
        var tone = HairColorScale.ToneIndex((string?)hc["tone"] ?? HairColorScale.Tones[0].Name);
        // An unknown tone name gives a negative index and therefore null.
        return tone < 0 ? null : (tone, level);
    }

    /// <summary>整える値。書いていなければ何もしない値</summary>
    private static double AdjustOf(JsonObject look, AdjustDef d)
    {
        var v = TailorNum(look["wig_adjust"]?[d.Key]);
        // A missing wig_adjust object or a missing key reads as NaN and becomes the entry's
        // default, so an unset scale reads as 1.
        return double.IsNaN(v) ? d.Default : v;
    }

    /// <summary>見比べに並べた数</summary>
    private void UpdateCompareCount()
    {
        if (_compareCount != null) _compareCount.Text = Str.Hair_CompareCount(_compareShots.Count);
    }

    /// <summary>
    /// The automationId is the handle by which the hair checks find and press each button.
    /// </summary>
    static Button HairButton(string text, string automationId, Action press)
    {
        var b = new Button { Text = text, FontSize = 13, Padding = new Thickness(9, 4), AutomationId = automationId };
        b.Clicked += (_, _) => press();
        return b;
    }

    static Label HairLabel(string text) => new() { FontSize = 13, Text = text, VerticalOptions = LayoutOptions.Center };

    /// <summary>髪の板の行（トーン・明るさ・整える値・見比べ）を並べる</summary>
    private void BuildHairRows()
    {
        _hairToneRow = new SwatchRow { Title = Str.Hair_Tone };
        // The ids run from tone0 to tone8 in HairColorScale.Tones order, and the Picked handler
        // recovers the index from the text after "tone", so "tone3" gives 3.
        _hairToneRow.SetItems(HairColorScale.Tones.Select((t, i) => new PickItem($"tone{i}", ToneNames[i](), null, null)).ToList());
        // A tone keeps the level; after a preset colour or none it starts at level 8, the level of HairColorScale.Default.
        _hairToneRow.Picked += id => RunPick(() => TailorPickLevelToneAsync(int.Parse(id[4..]), _tailor is { } t ? LevelToneOf(t.Look)?.Level ?? 8 : 8));
        SecAHair.Children.Add(_hairToneRow);
        // A preset colour replaces a level and tone, so the tone and level rows follow its pick.
        _hairColorRow!.Picked += _ => { if (_tailor is { } t) UpdateHairRows(t.Look); };
        // Starts as "—", the text shown while hair_color holds no level.
        _hairLevelValue = new Label { FontSize = 13, TextColor = Theme.Muted, Text = "—", AutomationId = "hair_level_value", VerticalOptions = LayoutOptions.Center };
        SecAHair.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { HairLabel(Str.Hair_Level), HairButton("−", "hair_level_minus", () => StepHairLevel(-1)), _hairLevelValue, HairButton("＋", "hair_level_plus", () => StepHairLevel(1)) },
        });
        SecAHair.Children.Add(HairLabel(Str.Hair_Adjust));
        foreach (var d in AdjustDefs)
        {
            var value = new Label { FontSize = 13, TextColor = Theme.Muted, AutomationId = "hair_adjust_" + d.Key, VerticalOptions = LayoutOptions.Center };
            // Keyed by the entry key, so the dictionary ends up with one label per AdjustDefs
            // entry, four in all.
            _adjustValues[d.Key] = value;
            SecAHair.Children.Add(new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    HairLabel(d.Name()),
                    HairButton("−", $"hair_adjust_{d.Key}_minus", () => RunPick(() => TailorAdjustWigAsync(d, -1))),
                    value,
                    HairButton("＋", $"hair_adjust_{d.Key}_plus", () => RunPick(() => TailorAdjustWigAsync(d, 1))),
                },
            });
        }
        // A null definition tells TailorAdjustWigAsync to drop all adjustments instead of stepping
        // one.
        SecAHair.Children.Add(HairButton(Str.Hair_AdjustReset, "hair_adjust_reset", () => RunPick(() => TailorAdjustWigAsync(null, 0))));
        SecAHair.Children.Add(HairLabel(Str.Hair_Compare));
        _compareCount = new Label { FontSize = 13, TextColor = Theme.Muted, AutomationId = "hair_compare_count", VerticalOptions = LayoutOptions.Center };
        SecAHair.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                HairButton(Str.Hair_CompareAdd, "hair_compare_add", () => RunPick(CompareAddAsync)),
                HairButton(Str.Hair_CompareShow, "hair_compare_show", () => RunPick(CompareShowAsync)),
                HairButton(Str.Hair_CompareClear, "hair_compare_clear", CompareClear),
                _compareCount,
            },
        });
        // Sets the counter text right away, so it shows the current number of shots before any
        // press.
        UpdateCompareCount();
    }

    /// <summary>レベルを 1 上げ下げする（4〜20、色味はそのまま。色味が無ければナチュラルのレベル 8 から）</summary>
    private void StepHairLevel(int by)
    {
        if (_tailor is not { } t) return;
        // With no level and tone set, stepping starts from tone 0 at level 8, so ＋ gives 9.
        var (tone, level) = LevelToneOf(t.Look) ?? (0, 8);
        // Stepping is not bounded here; a ＋ press at 20 asks for 21, and TailorPickLevelToneAsync
        // clamps it back.
        RunPick(() => TailorPickLevelToneAsync(tone, level + by));
    }

    /// <summary>hair_color を {level, tone} にして場面の髪を塗る。レベルは 4〜20 に収める</summary>
    private Task TailorPickLevelToneAsync(int tone, double level)
    {
        if (_tailor is not { } t) return Task.CompletedTask;
        // For example, a request for 21 comes back as LevelMax.
        level = Math.Clamp(level, HairColorScale.LevelMin, HairColorScale.LevelMax);
        // The whole hair_color value is replaced, so a preset colour array is dropped. The tone is
        // stored by its name, not by its index.
        t.Look["hair_color"] = new JsonObject { ["level"] = level, ["tone"] = HairColorScale.Tones[tone].Name };
        WriteTailorScene(); MarkTailorDirty();
        Log($"[Tailor] 髪の色 レベル {level} {HairColorScale.Tones[tone].Name}");
        return ApplyHairColorAsync(HairColorScale.FromLevelTone((float)level, tone), "tone" + tone);
    }

    /// <summary>
    /// 整える値を一押し動かす（d が null なら wig_adjust を外して元に戻す）。かつらはすぐ動かし、
    /// 押しが AdjustSettleMs 止まったら一度だけ付け直す。
    /// </summary>
    private Task TailorAdjustWigAsync(AdjustDef? d, int sign)
    {
        if (_tailor is not { } t) return Task.CompletedTask;
        // Removing the whole object makes AdjustOf return the default for every entry afterwards.
        if (d is null) t.Look.Remove("wig_adjust");
        else
        {
            var wa = t.Look["wig_adjust"] as JsonObject ?? new JsonObject();
            // The new value is the current value, or the default if unset, plus one signed step,
            // rounded to four places so repeated steps do not drift. Three scale presses on 1 give
            // exactly 1.03.
            wa[d.Key] = Math.Round(AdjustOf(t.Look, d) + sign * d.Step, 4);
            t.Look["wig_adjust"] = wa;
        }
        // Reads the look after the change, so the live move uses the new values, with defaults
        // filling any unset entry.
        float V(int i) => (float)AdjustOf(t.Look, AdjustDefs[i]);
        _scene.SetWigAdjustLive(V(0), V(1), V(2), V(3));
        WriteTailorScene(); MarkTailorDirty();
        Log($"[Tailor] かつらを整える {t.Look["wig_adjust"]?.ToJsonString() ?? "（元に戻した）"}");
        // Cancelling the earlier wait means only the last press within AdjustSettleMs leads to a
        // reattach.
        _adjustSettle?.Cancel();
        _adjustSettle = new CancellationTokenSource();
        // The reattach is not awaited, so the press finishes at once and the wig moves live while
        // the settle wait runs.
        _ = ReattachAfterAdjustAsync(_adjustSettle.Token);
        return Task.CompletedTask;
    }

    /// <summary>押しが止まって、ほかの選びが済んでから、かつらを付け直す</summary>
    private async Task ReattachAfterAdjustAsync(CancellationToken ct)
    {
        // Waits AdjustSettleMs, then keeps waiting in further steps of the same length while
        // PickBlocked is true. A cancel during any of these waits returns without reattaching.
        try { do await Task.Delay(AdjustSettleMs, ct); while (PickBlocked); }
        catch (OperationCanceledException) { return; }
        await RunPickAsync(async () =>
        {
            // Re-picks the current wig by index, so its fit against the head is worked out again
            // with the new adjustment.
            var (ok, ms, what) = await SwitchWigAsync(_wigIndex);
            // The count rises after every reattach, whatever SwitchWigAsync reports.
            AdjustReattachCount++;
            Log($"[Tailor] 整えた後にかつらを付け直した（{ms} ms・{what}・{AdjustReattachCount} 回目）");
        });
    }

    /// <summary>今の 3D の画を見比べに一枚加える</summary>
    private Task CompareAddAsync()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hair_compare");
        Directory.CreateDirectory(dir);
        // The tick count in the file name keeps each shot from overwriting the one before.
        var path = Path.Combine(dir, $"shot_{Environment.TickCount64}.png");
        // If the capture fails or leaves no proof file, only a failure status is shown and no shot
        // is added.
        if (RbfxBridge.SaveVisualProof() != RbfxApiResult.Ok || !File.Exists(VisualProofPath))
        {
            SetStatus(Str.Hair_CompareFailed, false);
            return Task.CompletedTask;
        }
        File.Copy(VisualProofPath, path, true);
        var look = _tailor?.Look;
        // The label is the wig name, or the common "none" text, followed by the level and tone
        // name when hair_color holds them. The level is printed with no decimals, so 12.0 shows as
        // "12".
        var label = (SelectedWig is { } w ? WigName(w) : Str.Common_None)
            + (look != null && LevelToneOf(look) is (var n, var l) ? " " + Str.Hair_LevelTone(l.ToString("0", Inv), ToneNames[n]()) : "");
        _compareShots.Add((path, label));
        UpdateCompareCount();
        SetStatus(Str.Hair_CompareAdded(label), true);
        Log($"[Tailor] 見比べに加えた：{label}（{_compareShots.Count} 枚）");
        return Task.CompletedTask;
    }

    /// <summary>見比べの画を横に並べて板に出す（2 枚から）。共有のボタンは並べた画を OS へ渡す</summary>
    private async Task CompareShowAsync()
    {
        // With fewer than two shots, only a status message appears and no panel opens.
        if (_compareShots.Count < 2) { SetStatus(Str.Hair_CompareNeedTwo, false); return; }
        // The list is copied before the join runs on another thread, so adds or clears made
        // meanwhile do not change it.
        var shots = _compareShots.ToList();
        var family = await CaptionFont.GetAsync(null);
        var path = await Task.Run(() => JoinCompareShots(shots, family));
        // The path is stored before the panel opens, so it is already set by the time the compare
        // panel is showing.
        LastCompareImage = path;
        // The share button keeps this path and count, even if more shots are added later.
        var share = HairButton(Str.Hair_CompareShare, "hair_compare_share", () => _ = ShareFileAsync(path, Str.Hair_CompareTitle(shots.Count)));
        var image = new Image { Source = ImageSource.FromFile(path), Aspect = Aspect.AspectFit, HeightRequest = 160 };
        await ShowItemPanelAsync("compare", Str.Hair_CompareTitle(shots.Count), new VerticalStackLayout { Spacing = 6, Children = { image, share } }, true);
        Log($"[Tailor] 見比べを並べた：{shots.Count} 枚 → {path}");
    }

    /// <summary>一枚ずつ真四角に切って横に並べ、下の帯に名前を置いた JPEG を作る</summary>
    private static string JoinCompareShots(List<(string Path, string Label)> shots, SixLabors.Fonts.FontFamily family)
    {
        // The width is the count times tile plus gap, minus one gap. Three shots give 3 × 496 − 16
        // = 1472 by 480 + 80 = 560, on a white background.
        using var joined = new SixLabors.ImageSharp.Image<Rgba32>(shots.Count * (CompareTile + CompareGap) - CompareGap, CompareTile + CompareBand, new Rgba32(255, 255, 255));
        for (var i = 0; i < shots.Count; i++)
        {
            var x = i * (CompareTile + CompareGap);
            using var shot = LImage.Load<Rgba32>(shots[i].Path);
            // Crop mode fills the whole 480 square and cuts off whatever overflows, so shots of
            // any shape line up.
            shot.Mutate(c => c.Resize(new ResizeOptions { Size = new(CompareTile, CompareTile), Mode = SixLabors.ImageSharp.Processing.ResizeMode.Crop }));
            // The badge is rendered within the tile size. It is then centred under its tile and in
            // the middle of the band, at x + (480 − bw) / 2.
            var (rgba, bw, bh) = CaptionLayout.RenderBadge(shots[i].Label, family, CompareTile, CompareTile);
            using var badge = LImage.LoadPixelData<Rgba32>(rgba, bw, bh);
            joined.Mutate(c => c.DrawImage(shot, new LPoint(x, 0), 1f)
                .DrawImage(badge, new LPoint(x + (CompareTile - bw) / 2, CompareTile + (CompareBand - bh) / 2), 1f));
        }
        // The joined image goes into the folder CompareAddAsync creates. This method runs only
        // after two adds, so the folder already exists.
        var path = Path.Combine(Path.GetTempPath(), "hair_compare", $"compare_{Environment.TickCount64}.jpg");
        SixLabors.ImageSharp.ImageExtensions.SaveAsJpeg(joined, path);
        return path;
    }

    /// <summary>見比べの画を捨てて 0 枚に戻す</summary>
    private void CompareClear()
    {
        // Only the individual shot files are deleted; any joined image and LastCompareImage are
        // left as they are.
        foreach (var s in _compareShots) File.Delete(s.Path);
        _compareShots.Clear();
        UpdateCompareCount();
    }
}
