/*
 * Runs the automated fit check. For each sample actor it goes through the actor list to the
 * tailoring screen, waits until that screen is ready, and lets FitHatsAsync and FitGlassesAsync
 * put on each hat and glasses shape, count problems and take shots. Counts from every actor are
 * added into the locals here and judged once at the end. The two fix switches are read once, so
 * the run is judged against the setting it started with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace NorroRia.Pages;

// 合わせ確認：Shell の //actor から各アクターの仕立ての画面を開き、帽子とメガネを着けて数を数え、画を撮る。
public partial class DemoPage
{
    internal static async Task RunFitCheckAsync()
    {
        // _hshots is shared with the shot helpers, so it must be set before any shot is taken. Old
        // files are deleted so the folder holds only this run's images.
        _hshots = Path.Combine(Path.GetTempPath(), "atoi_fit_check");
        Directory.CreateDirectory(_hshots);
        foreach (var old in Directory.GetFiles(_hshots)) File.Delete(old);
        var fix = GlassesBuilder.CheekFixOn;
        var hatFix = SceneAssembler.HatFlipFixOn;
        var partsEnv = Environment.GetEnvironmentVariable("ATOI_FITCHECK_PARTS");
        // Parts are matched with a substring Contains, so "hat" or "glasses" alone also work. An
        // unset or empty variable means both.
        var parts = !string.IsNullOrEmpty(partsEnv) ? partsEnv : "hat,glasses";
        HLog($"[FitCheck] ===== 開始：メガネの頬 {(fix ? "直す" : "直さない")}・帽子の裏返り {(hatFix ? "直す" : "直さない")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
        var glassesBad = 0; var glassesAll = 0;
        var flipVisible = 0; var flipAfter = 0; var hatAll = 0; var outsideBad = 0;
        try
        {
            await Task.Delay(1500);
            var samples = await ActorStore.SamplesAsync();
            var actorsEnv = Environment.GetEnvironmentVariable("ATOI_FITCHECK_ACTORS");
            // ATOI_FITCHECK_ACTORS is a comma list of zero-based sample indices; "1,3" checks the
            // second and fourth samples. A non-number or an out-of-range index throws and ends the
            // run as one NG.
            var order = !string.IsNullOrEmpty(actorsEnv)
                ? actorsEnv.Split(',').Select(int.Parse).ToArray()
                : Enumerable.Range(0, samples.Count).ToArray();
            foreach (var ai in order)
            {
                var actor = samples[ai];
                await Shell.Current.GoToAsync("//actor");
                if (!await HWait(() => Shell.Current.CurrentPage is ActorHubPage, 20))
                {
                    HNg("アクターの一覧へ行けない");
                    return;
                }
                await Task.Delay(1200);
                var started = new TaskCompletionSource<string?>();
                // The source must be published before OpenAsync so the tailoring screen can signal
                // it. The page itself is then taken from Instance, not from the task's value.
                TailorStarted = started;
                var sw = Stopwatch.StartNew();
                await ((ActorHubPage)Shell.Current.CurrentPage).OpenAsync(actor.Id);
                // Waits up to 600000 ms, ten minutes; a timeout gives null and stops the whole
                // run.
                var demo = await Task.WhenAny(started.Task, Task.Delay(600000)) == started.Task ? Instance : null;
                if (demo is null)
                {
                    HNg(actor.Id + "：仕立ての画面が開かない");
                    return;
                }
                if (!await HWait(() => demo.TailorReadyForCheck, 160))
                {
                    HNg(actor.Id + "：仕立ての画面が用意できない");
                    return;
                }
                HOk($"{actor.Id}：仕立ての画面 {sw.Elapsed.TotalSeconds:0.0} 秒");
                // The tag is one-based, so index 0 gives "a1", and it prefixes every shot name for
                // that actor.
                var tag = $"a{ai + 1}";
                try
                {
                    if (parts.Contains("hat"))
                    {
                        var (all, visible, after, outside) = await demo.FitHatsAsync(tag);
                        hatAll += all; flipVisible += visible; flipAfter += after; outsideBad += outside;
                    }
                    if (parts.Contains("glasses"))
                    {
                        var (all, bad) = await demo.FitGlassesAsync(tag);
                        glassesAll += all; glassesBad += bad;
                    }
                }
                finally
                {
                    // Runs even when a fit throws, so the next actor starts unfrozen with no held
                    // expression. The name is set only while going home and is cleared after the
                    // route reaches //actor; the wait's result is ignored.
                    demo._exprHold = null;
                    demo.ThawForCheck();
                    TailorNameForCheck = "使わない";
                    demo.PressBackHome();
                    await HWait(() => (Shell.Current?.CurrentState?.Location?.OriginalString ?? "").StartsWith("//actor", StringComparison.Ordinal), 20);
                    TailorNameForCheck = null;
                }
            }
            if (parts.Contains("hat"))
                HLog($"[FitCheck] 帽子：{hatAll} 組・見える所の裏返った三角形 {flipVisible}（書いた後の裏返り 全部で {flipAfter}）・本体の面の外に出た組 {outsideBad}");
            if (parts.Contains("glasses"))
                HLog($"[FitCheck] メガネ：{glassesAll} 組（顔×形）のうち表情込みで頬との隙間が {1.0:0.0}mm より狭い {glassesBad}");
            // Glasses and flip counts fail the run only when their fix was on at the start, while
            // hair outside the hat always fails.
            if (fix && glassesBad > 0) HNg($"メガネが頬に近い・めり込む組 {glassesBad}");
            if (hatFix && flipAfter > 0) HNg($"裏返った三角形が残った {flipAfter}");
            if (outsideBad > 0) HNg($"押し込んだ髪が帽子の面の外に出た組 {outsideBad}");
        }
        catch (Exception e)
        {
            // One NG here skips the remaining actors, but the finally block still logs the
            // summary.
            HNg($"例外：{e}");
        }
        finally
        {
            HLog("[FitCheck] 画の置き場：" + _hshots);
            HLog($"[FitCheck] まとめ：OK {_hok}・NG {_hng}");
            HLog("[FitCheck] ===== 終わり =====");
        }
    }

    // メガネ：形ごとに頬との隙間を測り、表情と向きを変えて撮る
    async Task<(int All, int Bad)> FitGlassesAsync(string tag)
    {
        var all = 0; var bad = 0;
        ShowTab("a_wear");
        await Task.Delay(600);
        ItemCards.Activate();
        var card = ItemCards.ButtonOf(GlassesItemId);
        if (card is null) { HNg("小物のカードにメガネが無い"); return (0, 0); }
        // The same card adds the glasses when the look lacks them and otherwise opens their panel,
        // so the shape picks below find the panel either way.
        if (!ItemIds(TailorLookForCheck).Contains(GlassesItemId))
            await PickWait(() => Click(card), tag + " 小物 メガネ", 120);
        else
            await PickWait(() => Click(card), tag + " メガネの板", 120);
        foreach (var shape in GlassesShapes.Select(s => s.Id))
        {
            // With a NaN reset, a pick that never updates CheekLast makes d NaN, which fails the
            // >= test and counts as bad.
            GlassesBuilder.CheekLast = (double.NaN, double.NaN, "", 0);
            await PanelPick("item_glasses_shape", shape);
            var (miOff, restOff, who, fwd) = GlassesBuilder.CheekLast;
            // The gap is the smallest cheek gap plus the forward push, so miOff -0.03 and fwd 0.08
            // give 0.05, which is bad. The limit sits just under 0.1 so that exactly 0.1 passes
            // despite rounding.
            var d = miOff + fwd;
            if (!(d >= 0.099999)) bad++;
            all++;
            HLog($"[FitCheck] {tag} メガネ {shape}：頬との隙間 最小 {miOff * 10.0:+0.0;-0.0}mm（{who}）・静止 {restOff * 10.0:+0.0;-0.0}mm・前へ {fwd * 10.0:0.0}mm → 出した後 {d * 10.0:+0.0;-0.0}mm");
            var gaz = Environment.GetEnvironmentVariable("ATOI_FITCHECK_GAZ");
            // Head azimuths are parsed with the invariant culture and default to -35. A bad number
            // throws out to RunFitCheckAsync.
            var azs = (!string.IsNullOrEmpty(gaz) ? gaz : "-35").Split(',')
                .Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            foreach (var (etag, expr) in FitExprs)
            {
                // smile and mouthOpen start at 0 for each expression so nothing carries over from
                // the previous one. The expression's own entries then override them.
                _exprHold = new() { ["smile"] = 0f, ["mouthOpen"] = 0f };
                foreach (var (k, v) in expr) _exprHold[k] = v;
                foreach (var az in azs)
                {
                    FreezeForCheck("head", az, 2f);
                    // Only -35 keeps the plain name; any other azimuth gets a suffix with its sign
                    // flipped, so 20 gives "_az-20".
                    await H3D(az == -35 ? $"{tag}_glasses_{shape}_{etag}" : $"{tag}_glasses_{shape}_{etag}_az{-az:0}", null, 700, 24);
                }
            }
            // Cleared before the next shape is picked, so that pick runs without a held
            // expression.
            _exprHold = null;
        }
        // Pressed only if found, so a missing button leaves the glasses on.
        var rm = FindButton(this, "item_panel_remove");
        if (rm is not null) await PickWait(() => Click(rm), tag + " メガネを外す", 120);
        return (all, bad);
    }
}
