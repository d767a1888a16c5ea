/*
 * Runs in-app checks for the clothing design page, and exposes fabric-look helpers and read-only
 * views of fabric state for those checks. Each check presses real controls or feeds touch input,
 * then polls page state with WaitAsync before reporting a pass with Ok or a failure with Ng. Most
 * checks also save a screenshot. The checks share the page's live state: the selected garment, the
 * size editors, the dirty flag and the 3D view. GarmentsAsync and FitAsync therefore return to the
 * garment that was showing when they started, and SizesAsync ends by redrawing the 3D view and
 * clearing the dirty flag, so a later check starts from the same place.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = Microsoft.Maui.Graphics.Color;
using Grid = Microsoft.Maui.Controls.Grid;
using HorizontalStackLayout = Microsoft.Maui.Controls.HorizontalStackLayout;
using Picker = Microsoft.Maui.Controls.Picker;
using Point = Microsoft.Maui.Graphics.Point;
using ScrollView = Microsoft.Maui.Controls.ScrollView;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;

namespace NorroRia.Pages;

/// <summary>服の設計。型紙を描いて見せ、直したらまた作る。</summary>
public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    #region A 型紙と3D
    /// <summary>左で寸法を直すと型紙を描き直し、3D は前のままで保存していない印が付く。</summary>
    /// <remarks>＋、数字を打つ（6）、範囲の外（99）、入切（長袖）、全部 標準に戻す。</remarks>
    async Task SizesAsync()
    {
        // Opens the size tab first, so that the size rows and their editors exist before they are
        // read.
        Press(_tabButtons["size"]);
        await Task.Delay(500);
        var users = _viewModel.Parameters
            .Where(r => IsUserParameter(r.Definition)).ToList();
        var all = _viewModel.Parameters.Count;
        // Passes only when the shown row count equals the number of user-facing parameters and
        // that number is not zero; the rest of all parameters belong to the developer tab.
        if (SizeRowCountForCheck != users.Count || users.Count == 0)
            Ng($"寸法の行 {SizeRowCountForCheck}（利用者向け {users.Count}・全部 {all}）");
        else
            Ok($"寸法の行 {SizeRowCountForCheck}（全部の値 {all} のうち利用者向け。" +
               $"残り {all - users.Count} は開発のタブ）");

        // Every later step in this check edits the clearance row, so the check stops early if the
        // row or its entry field is missing.
        var clearance = RowOf("fit.clearance");
        if (clearance is null || !_sizeEditors.TryGetValue("fit.clearance", out var cl) || cl.Item1 is null)
        {
            Ng("ゆとり（fit.clearance）の行が無い"); return;
        }
        // The starting text and pattern width are kept so that the reset at the end can be
        // compared against them exactly.
        var was = clearance.ValueText;
        var (wBefore, _) = PatternSizeForCheck;
        var nBefore = PatternCountForCheck;
        var plus = _sizeRows.GetVisualTreeDescendants().OfType<Button>()
            .FirstOrDefault(b => b.AutomationId == "cloth_size_fit_clearance_plus");
        if (plus is null) { Ng("ゆとりの＋が無い"); return; }
        Press(plus);
        var drawn = await WaitAsync(
            () => PatternCountForCheck > nBefore && !BusyForCheck, 30);
        // A definition with no step falls back to 0.5. For example, a start of "3" must become
        // 3.5, within 1e-6, after one press of plus.
        var step = clearance.Definition.Step ?? 0.5;
        var stepped = double.TryParse(clearance.ValueText, out var n) &&
                     double.TryParse(was, out var o) && Math.Abs(n - o - step) < 1e-6;
        // Plus must cause a redraw, move the value by one step, show the same text in the entry,
        // mark the design unsaved, and leave the 3D view stale rather than rebuilding it.
        if (drawn && stepped && cl.Item1.Text == clearance.ValueText && _dirty && Stale3dForCheck)
            Ok($"＋：ゆとり {was}→{clearance.ValueText}（1 刻み {step}）・" +
               $"型紙を描き直した {LastPatternMsForCheck:0} ms・" +
               $"題「{Title}」・3D は前のまま");
        else
            Ng($"＋：ゆとり {was}→{clearance.ValueText}・欄 {cl.Item1.Text}・" +
               $"描き直し {drawn}・保存していない {_dirty}・3D が古い {Stale3dForCheck}");

        var n0 = PatternCountForCheck;
        // Typing a value only takes effect after SendCompleted, which acts as the user confirming
        // the entry.
        cl.Item1.Text = "6";
        cl.Item1.SendCompleted();
        drawn = await WaitAsync(
            () => PatternCountForCheck > n0 && !BusyForCheck, 30);
        var (w1, _) = PatternSizeForCheck;
        // A clearance of 6 must widen the total pattern width by more than 0.02 m over the
        // starting width.
        if (drawn && clearance.ValueText.StartsWith("6", StringComparison.Ordinal) && w1 > wBefore + 0.02)
            Ok($"数字を打つ：ゆとり 6 → 型紙の幅の合計 {wBefore:0.000}→{w1:0.000} m");
        else
            Ng($"数字を打つ：値 {clearance.ValueText}・描き直し {drawn}・" +
               $"幅 {wBefore:0.000}→{w1:0.000}");

        await Task.Delay(500);
        SetViewMode("pattern");
        await Task.Delay(800);
        await Shot(this, "04_size_clearance6_pattern");

        // An out-of-range value of 99 passes only if the row clamps it to the definition's Max; a
        // row with no Max fails this step.
        cl.Item1.Text = "99";
        cl.Item1.SendCompleted();
        await Task.Delay(300);
        if (clearance.Definition.Max is { } max &&
            double.TryParse(clearance.ValueText, out var m) && Math.Abs(m - max) < 1e-6)
            Ok("範囲の外を打つ：99 → " + clearance.ValueText + "（最大）");
        else Ng("範囲の外：" + clearance.ValueText);

        // The sleeve step runs only when this garment has a switch editor for full-length sleeves.
        if (_sizeEditors.TryGetValue("sleeve.fullLength", out var sl) && sl.Item2 is { } sws)
        {
            var before = PatternCountForCheck;
            // Flips the switch, checks that the row's bool follows it, then flips it back at the
            // end so the garment keeps its starting sleeve setting.
            sws.IsToggled = !sws.IsToggled;
            var redrawn = await WaitAsync(
                () => PatternCountForCheck > before && !BusyForCheck, 30);
            if (redrawn && RowOf("sleeve.fullLength").BoolValue == sws.IsToggled)
                Ok($"入切：長袖 {(sws.IsToggled ? "入" : "切")} → " +
                   $"型紙を描き直した（駒 {PieceCountForCheck}）");
            else Ng($"入切：長袖 描き直し {redrawn}");
            await Task.Delay(500);
            await Shot(this, "04_size_longsleeve_pattern");
            sws.IsToggled = !sws.IsToggled;
        }

        // 全部 標準に戻す：値が標準になって、型紙も初めと同じ。
        var before2 = PatternCountForCheck;
        // First throws if no reset button exists, unlike the earlier lookups, which report Ng
        // instead.
        var reset = _tabScroll.Content.GetVisualTreeDescendants().OfType<Button>()
            .First(b => b.AutomationId == "cloth_reset_all");
        Press(reset);
        var recomputed = await WaitAsync(
            () => PatternCountForCheck > before2 && !BusyForCheck, 30);
        // After the redraw count rises, the check waits again until the page is not busy, and then
        // pauses before reading the width.
        await WaitAsync(() => !BusyForCheck, 30);
        await Task.Delay(800);
        var (w2, _) = PatternSizeForCheck;
        // Reset must restore the starting text in both the row and the entry, clear every explicit
        // override, and return the width to the starting value within 1e-6.
        if (recomputed && clearance.ValueText == was && cl.Item1.Text == was &&
            _viewModel.ExplicitOverrides.Count == 0 && Math.Abs(w2 - wBefore) < 1e-6)
            Ok($"全部 標準に戻す：ゆとり {clearance.ValueText}・型紙の幅 {w2:0.000} m（初めと同じ）");
        else
            Ng($"標準に戻す：ゆとり {clearance.ValueText}/{was}・欄 {cl.Item1.Text}・" +
               $"替えた値 {_viewModel.ExplicitOverrides.Count}・幅 {w2:0.000}/{wBefore:0.000}");

        // 寸法の確認で 3D が古いまま残らないように、元へ戻して描き出す。
        _viewMode = null;
        PlaceViews();
        await Update3DAsync();
        _dirty = false;
        UpdateTitle();
    }

    /// <summary>左で服を選ぶと、3D も型紙もそれに替わる。</summary>
    async Task GarmentsAsync()
    {
        Press(_tabButtons["garment"]);
        await Task.Delay(500);
        // The starting index is recorded so that the loop can end on it.
        var start = _garmentIndex;
        // 最後にもう一度選んで、見ていた服へ戻す（続く検査が同じ服で走れるように）。
        var order = Enumerable.Range(0, GarmentChoices.Length)
            .Where(i => i != start).Append(start).ToList();
        foreach (var ch in order)
        {
            var (_, id, _) = GarmentChoices[ch];
            var card = _garmentCards!.ButtonOf(id);
            // A missing card or a timeout skips only that garment, so the remaining garments are
            // still checked.
            if (card is null) { Ng($"服のカード {id} が無い"); continue; }
            // The pick counter is read before the press, so only a new pick counts, not one made
            // earlier.
            var before = GarmentPicksForCheck;
            Press(card);
            if (!await WaitAsync(
                    () => GarmentPicksForCheck > before && !BusyForCheck, 240))
            {
                Ng($"服 {id}：4 分で替わらない"); continue;
            }
            await Task.Delay(400);
            var fabrics = FabricButtonCountForCheck;
            // A pass needs the loaded recipe to match the card, at least one piece and one size
            // row, the card shown as selected, and the cloth visible in 3D.
            if (RecipeIdForCheck == id && PieceCountForCheck > 0 &&
                SizeRowCountForCheck > 0 && _garmentCards.Selected == id &&
                ClothShownForCheck)
                Ok($"服 {GarmentName(ch)}（{id}）：駒 {PieceCountForCheck}・" +
                   $"寸法の行 {SizeRowCountForCheck}・柄のボタン {fabrics}・" +
                   $"3D の服・{LastGarmentMsForCheck} ms（型紙 {LastPatternMsForCheck:0} ms）・" +
                   $"題「{Title}」");
            else
                Ng($"服 {id}：今 {RecipeIdForCheck}・駒 {PieceCountForCheck}・" +
                   $"寸法の行 {SizeRowCountForCheck}・選んだカード {_garmentCards.Selected}・" +
                   $"3D の服 {ClothShownForCheck}");
            await Task.Delay(1000);
            await Shot(this, $"05_garment_{ch}_{id}");
            Shot3D($"05_garment_{ch}_{id}");
        }
        // Presses the garment tab once more after the loop.
        Press(_tabButtons["garment"]);
        await Task.Delay(300);
    }

    /// <summary>なぞりで回り、つまみで寄り、「正面」で元に戻る。</summary>
    async Task TouchAsync()
    {
        // Starts from the front view so that the yaw and distance afterwards can be compared with
        // a known orbit.
        FrameFront();
        await Task.Delay(300);
        var start = OrbitForCheck;
        var size = Body3DSurface.Width;
        var surface = Body3DSurface.Height;
        var center = new Point(size / 2.0, surface / 2.0);
        // Simulates one finger dragging left from the centre of the 3D surface in ten 10-unit
        // steps, 100 units in all, with a pause after each move.
        _touch.Feed(1, SurfaceTouch.Phase.Down, center);
        for (int i = 1; i <= 10; i++)
        {
            _touch.Feed(1, SurfaceTouch.Phase.Move, new Point(center.X - i * 10, center.Y));
            await Task.Delay(50);
        }
        _touch.Feed(1, SurfaceTouch.Phase.Up, new Point(center.X - 100, center.Y));
        await Task.Delay(300);
        var orbited = OrbitForCheck;
        // A drag counts as an orbit only if the yaw changes by more than 20 degrees.
        if (Math.Abs(orbited.Angle - start.Angle) > 20f)
            Ok($"なぞりで回る：方位 {start.Angle:0}→{orbited.Angle:0}°");
        else Ng($"なぞりで回らない：方位 {start.Angle:0}→{orbited.Angle:0}°");

        // A pinch with factor 1.5 must bring the camera closer, to under 80% of the distance it
        // had after the drag.
        _touch.FeedPinch(1.5);
        await Task.Delay(300);
        var zoomed = OrbitForCheck;
        if (zoomed.Distance < orbited.Distance * 0.8)
            Ok($"つまみで寄る：距離 {orbited.Distance:0}→{zoomed.Distance:0}");
        else Ng($"つまみで寄らない：距離 {orbited.Distance:0}→{zoomed.Distance:0}");
        await Shot(this, "06_touch");
        Shot3D("06_touch");

        Press(_frontButton);
        await Task.Delay(300);
        var back = OrbitForCheck;
        // The front button must bring both yaw and distance back to within 1 of the starting
        // values.
        if (Math.Abs(back.Angle - start.Angle) < 1 && Math.Abs(back.Distance - start.Distance) < 1)
            Ok($"「正面」で戻る：方位 {back.Angle:0}°・距離 {back.Distance:0}");
        else Ng($"「正面」で戻らない：方位 {back.Angle:0}/{start.Angle:0}・" +
                $"距離 {back.Distance:0}/{start.Distance:0}");
    }
    #endregion

    /// <summary>3D を更新して着せ、整ったら形を残す。スカートは進むのを見てから止める。</summary>
    async Task FitAsync(List<string> variants)
    {
        Press(_tabButtons["fit"]);
        await Task.Delay(500);
        var sw = Stopwatch.StartNew();
        Press(UpdatePreviewButton);
        await Task.Delay(200);
        await WaitAsync(() => !BusyForCheck, 120);
        // After an update, the preview must show cloth that is neither stepping nor stale.
        if (ClothShownForCheck && !SteppingForCheck && !Stale3dForCheck)
            Ok($"3D を更新：服が出た（{sw.ElapsedMilliseconds} ms）");
        else
            Ng($"3D を更新：服 {ClothShownForCheck}・進む {SteppingForCheck}");

        sw.Restart();
        Press(DrapeGarmentButton);
        // Waits for the drape to converge and the page to become idle. The failure message treats
        // this limit as ten minutes.
        var settled = await WaitAsync(() => ConvergedForCheck && !BusyForCheck, 600);
        RefreshFit();
        await Task.Delay(600);
        // Besides convergence, a pass needs the save-drape button visible and the progress text to
        // read the settled string.
        if (settled && SaveDrapeStateButton.IsVisible && ProgressTextForCheck == Str.Cloth_Settled)
            Ok($"着せて形を整える：整った（{sw.Elapsed.TotalSeconds:0} 秒・" +
               $"シミュレーション {SimSecondsForCheck:0.0} 秒）・「形を残す」が見える");
        else
            Ng($"着せて形を整える：10 分で整わない（シミュレーション {SimSecondsForCheck:0.0} 秒・" +
               $"進む {SteppingForCheck}）：{ConvergenceStatusLabel.Text}");
        // Adds the result of the clipped-layout check on the settled screen to the running count
        // in _clip.
        _clip += ChromeCheck.LogClipped(this, "着せる（整った）", "[ClothingCheck]", null);
        await Shot(this, "08_fit_settled");
        Shot3D("08_fit_settled");

        // Saving the shape is tried only after a settled drape.
        if (settled)
        {
            var kw = Stopwatch.StartNew();
            var kept = await KeepShapeAsync();
            // Any saved folder is added to the caller's list even when the check fails, so that
            // cleanup can still delete it.
            if (LastSavedVariantDirForCheck is { } saved)
                variants.Add(saved);
            // Saving passes only if the variant folder holds both manifest.json and
            // garment_bindings.json.
            if (kept && LastSavedVariantDirForCheck is { } dir &&
                File.Exists(Path.Combine(dir, "manifest.json")) &&
                File.Exists(Path.Combine(dir, "garment_bindings.json")))
                Ok($"形を残す：{Path.GetFileName(Path.GetDirectoryName(dir))}/" +
                   $"{Path.GetFileName(dir).Substring(0, 8)}" +
                   $"（manifest・bindings あり・{kw.ElapsedMilliseconds} ms。片付けで消す）");
            else
                Ng("形を残す：" + StatusLabel.Text);
        }

        // スカートに替えて整え始め、途中で止める。
        Press(_tabButtons["garment"]);
        // Remembers the current garment index so that the last step can pick it again.
        var back = _garmentIndex;
        var picks = GarmentPicksForCheck;
        Press(_garmentCards!.ButtonOf("skirt"));
        await WaitAsync(() => GarmentPicksForCheck > picks && !BusyForCheck, 120);
        Press(_tabButtons["fit"]);
        await Task.Delay(300);
        Press(DrapeGarmentButton);
        // Draping counts as started when it is stepping with simulated time past zero, or when it
        // has already converged.
        var started = await WaitAsync(
            () => (SteppingForCheck && SimSecondsForCheck > 0) || ConvergedForCheck,
            ConvergenceStrictMaxWallClockSeconds);
        await Task.Delay(700);
        RefreshFit();
        // While the skirt is stepping, the stop button must be visible and the update button
        // disabled.
        if (started && SteppingForCheck && _stopButton.IsVisible && !UpdatePreviewButton.IsEnabled)
            Ok($"スカートを整える：進む（シミュレーション {SimSecondsForCheck:0.0} 秒）「{ProgressTextForCheck}」");
        else
            Ng($"スカートを整える：進む {SteppingForCheck}・整った {ConvergedForCheck}・" +
               $"止めるが見える {_stopButton.IsVisible}");
        await Shot(this, "08_fit_draping_skirt");

        // The stop step runs only if draping is still stepping.
        if (SteppingForCheck)
        {
            Press(_stopButton);
            await Task.Delay(800);
            RefreshFit();
            // Simulated time is sampled, then read again one second later. A real stop leaves it
            // unchanged, shows the stopped text and enables the update button again.
            var s1 = SimSecondsForCheck;
            await Task.Delay(1000);
            if (!SteppingForCheck && Math.Abs(SimSecondsForCheck - s1) < 1e-6 &&
                ProgressTextForCheck == Str.Cloth_Stopped && UpdatePreviewButton.IsEnabled)
                Ok($"止める：止まった（シミュレーション {SimSecondsForCheck:0.0} 秒のまま）");
            else
                Ng($"止める：進む {SteppingForCheck}・シミュレーション {s1:0.00}→{SimSecondsForCheck:0.00}・" +
                   $"「{ProgressTextForCheck}」");
        }

        // 見ていた服へ戻す。
        Press(_tabButtons["garment"]);
        picks = GarmentPicksForCheck;
        // Picks the saved garment by its id, the second item of its GarmentChoices entry.
        Press(_garmentCards.ButtonOf(GarmentChoices[back].Item2));
        await WaitAsync(() => GarmentPicksForCheck > picks && !BusyForCheck, 120);
        await Task.Delay(300);
    }

    /// <summary>仕立ての画面から来ると、その人の体型と服で用意ができ、← で仕立ての画面へ戻る。</summary>
    async Task FromTailorAsync()
    {
        // Setting this environment variable to "0" skips the whole check.
        if (Environment.GetEnvironmentVariable("EVSALIA_CLOTHCHECK_TAILOR") == "0")
            return;
        var samples = await ActorStore.SamplesAsync();
        // Uses the second sample actor, so there must be at least two samples.
        var actor = samples[1];
        await Shell.Current.GoToAsync("//actor");
        if (!await WaitAsync(() => Shell.Current.CurrentPage is ActorHubPage, 15))
        {
            Ng("アクターの一覧へ行けない"); return;
        }
        await Task.Delay(1500);
        var hub = (ActorHubPage)Shell.Current.CurrentPage;
        var started = new TaskCompletionSource<string>();
        // The completion source is set before opening the actor, so a start signal raised during
        // OpenAsync is not missed.
        DemoPage.TailorStarted = started;
        await hub.OpenAsync(actor.Id);
        // 600000 ms is the ten-minute limit. If the timer wins, the check fails without reading
        // DemoPage.
        var opened = await Task.WhenAny(started.Task, Task.Delay(600000)) == started.Task;
        var demo = opened ? DemoPage.Instance : null;
        if (demo is null)
        {
            Ng("仕立ての画面が開かない"); return;
        }
        await WaitAsync(() => demo.TailorReadyForCheck, 120);
        CLog("[ClothingCheck] 仕立ての画面：" + started.Task.Result);

        var prepared = new TaskCompletionSource<string>();
        // The same register-before-navigate pattern applies to this page's preparation signal. It
        // is cleared only on the success path.
        Prepared = prepared;
        await demo.GoToToolAsync("clothingDesign");
        if (await Task.WhenAny(prepared.Task, Task.Delay(600000)) != prepared.Task)
        {
            Ng("仕立ての画面から来て 10 分で準備が終わらない"); return;
        }
        Prepared = null;

        // The actor's appearance must contain a body string, or this line throws.
        var body = actor.Appearance["body"]!.GetValue<string>();
        var garments = (actor.Appearance["garments"] as JsonArray)?
            .Select(g => g!.GetValue<string>()).ToList() ?? new List<string>();
        // The expected recipe is the first garment of the actor that matches a GarmentChoices id,
        // or "tshirt" if none matches. For example, ["hat", "skirt"] gives "skirt" when only
        // "skirt" is a choice.
        var recipe = garments.FirstOrDefault(g => GarmentChoices.Any(c => c.Item2 == g)) ?? "tshirt";
        // A pass needs the body, recipe and target name to match the actor, and the preparation
        // result to begin with "OK".
        if (BodyIdForCheck == body && RecipeIdForCheck == recipe &&
            _target?.Name == actor.Name && prepared.Task.Result.StartsWith("OK", StringComparison.Ordinal))
            Ok($"仕立ての画面から来た：{prepared.Task.Result}" +
               $"（「{actor.Name}」の体型 {body}・服 {string.Join("+", garments)}）");
        else
            Ng($"仕立てから：{prepared.Task.Result}・体型 {BodyIdForCheck}/{body}・" +
               $"服 {RecipeIdForCheck}/{recipe}・名前 {_target?.Name}/{actor.Name}");
        RefreshWhoLine();
        Press(_tabButtons["garment"]);
        await Task.Delay(1200);
        await Shot(this, "09_from_tailor");

        // Finds the back button by its automation id anywhere under the given element.
        static Button? BackButtonIn(Element? root) =>
            root?.GetVisualTreeDescendants().OfType<Button>()
                .FirstOrDefault(b => b.AutomationId == "chrome_back_clothingDesign");
        // Looks in this page's content first, then in the whole current shell page.
        var backButton = BackButtonIn(Content) ?? BackButtonIn(Shell.Current.CurrentPage);
        if (backButton is null) { Ng("← が無い"); return; }
        Press(backButton);
        // The route must return to one beginning with "//demo".
        if (!await WaitAsync(() => Where.StartsWith("//demo", StringComparison.Ordinal), 20))
        {
            Ng("← で仕立ての画面に戻らない：" + Where); return;
        }
        demo = DemoPage.Instance;
        // DemoPage.Instance is read again after the return, because the tailoring page has to
        // become ready again.
        if (await WaitAsync(() => demo.TailorReadyForCheck, 300))
            Ok("← で仕立ての画面に戻った");
        else
            Ng("戻った仕立ての画面が用意できない");
        await Task.Delay(1000);
        // Sets a name on DemoPage for the way home, then clears it to null after reaching the
        // actor route.
        DemoPage.TailorNameForCheck = "使わない";
        demo.PressBackHome();
        await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
        DemoPage.TailorNameForCheck = null;
    }

    /// <summary>柄を利用者の画像にする。別の柄から替えるときは大きさと置き方を初めに戻す。</summary>
    static void SetImage(FabricLook look, string name)
    {
        // Scale and image mode reset only when switching from another pattern. Choosing a new
        // image while the user image is already in use keeps both.
        if (look.Pattern != UserImageCard)
        {
            look.ScaleCm = 0;
            look.ImageMode = null;
        }
        look.Pattern = UserImageCard;
        look.Image = name;
    }

    /// <summary>初めの布：白い綿の無地。</summary>
    internal static FabricLook DefaultLook() => new FabricLook
    {
        Material = "cotton",
        Pattern = "solid",
        Colors = new string[] { "#F2F2EE", null, null },
    };

    internal int FabricRepaintsForCheck => _fabricRepaints;
    internal double LastFabricMsForCheck => _lastFabricMs;
    internal IReadOnlyDictionary<string, FabricLook> FabricForCheck => _fabric;
    internal IReadOnlyCollection<string> FabricTargetsForCheck => FabricTargets();
    internal string FabricTargetModeForCheck => _fabricTarget;

    /// <summary>
    /// Builds a new dictionary on each read, mapping each texture id to the Key of its finished
    /// entry.
    /// </summary>
    internal IReadOnlyDictionary<string, string> FabricKeysForCheck =>
        _fabricDone.ToDictionary(kv => kv.Key, kv => kv.Value.Key);

    /// <summary>
    /// Returns 0 when no finished texture exists for the id; otherwise returns the hash of its
    /// pixels.
    /// </summary>
    internal long FabricHashForCheck(string tid) =>
        _fabricDone.TryGetValue(tid, out var done) ? Hash(done.Px) : 0;

    /// <summary>
    /// Returns null with zero width and height for an unknown id. Otherwise it gives the finished
    /// pixel array as stored, with its size.
    /// </summary>
    internal Rgba32[]? FabricPixelsForCheck(string tid, out int w, out int h)
    {
        w = h = 0;
        if (!_fabricDone.TryGetValue(tid, out var done))
            return null;
        w = done.W;
        h = done.H;
        return done.Px;
    }

    /// <summary>
    /// Treats null panel and patch arrays as empty. Lists cloth panels first, keyed by their mapped
    /// texture id, then appliqué patches. The sequence is built lazily, so it reflects the fields
    /// at the time it is enumerated.
    /// </summary>
    internal IEnumerable<(string, string)> Fabric3DMaterialsForCheck =>
        (_clothPanels ?? Array.Empty<ClothPanelRender>())
            .Select(p => (PanelIdToTextureId(p.Panel), p.MaterialPath))
            .Concat((_appliquePatches ?? Array.Empty<AppliquePatchRender>())
                .Select(a => (a.TextureId, a.MaterialPath)));
}
