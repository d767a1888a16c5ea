using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace NorroRia.Pages
{
    public partial class MakeupPage
    {
#if EVSALIA_CHECK
        /// <summary>
        /// 明るさ・方向・色温度の端を一本ずつ動かして、端と端の顔の数字と、
        /// 真ん中に戻した時の数字を出し、終わりに元に戻す。
        /// </summary>
        public static async Task MakeupLightCheckAsync(MakeupPage page)
        {
            SkipPromptsForCheck = true;
            _shots = Path.Combine(Path.GetTempPath(), "evsalia_makeup_light");
            Directory.CreateDirectory(_shots);
            foreach (var f in Directory.GetFiles(_shots)) File.Delete(f);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            CLog($"[MakeupLight] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・開発の欄 {"無し"}{(DevUi.ReleaseLook ? "（リリースの見た目）" : "")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString}・タグ {Environment.GetEnvironmentVariable("EVSALIA_RUN_TAG") ?? "—"} =====");
            try
            {
                var prepared = Prepared ??= new TaskCompletionSource<string>();
                var boot = await Task.WhenAny(prepared.Task, Task.Delay(TimeSpan.FromMinutes(10)));
                if (boot != prepared.Task) { LNg("10 分待っても準備が終わらない"); return; }
                Prepared = null;
                if (prepared.Task.Result.StartsWith("OK", StringComparison.Ordinal)) LOk("準備：" + prepared.Task.Result);
                else { LNg("準備：" + prepared.Task.Result); return; }
                page.FrameCameraOnHead();
                await Task.Delay(1500);
                CLog($"[MakeupLight] 配置：頁 {page.Width:0}×{page.Height:0}・3D {page.Body3DSurface.Bounds.X:0},{page.Body3DSurface.Bounds.Y:0} {page.Body3DSurface.Width:0}×{page.Body3DSurface.Height:0}・操作 {page._panel.Bounds.X:0},{page._panel.Bounds.Y:0} {page._panel.Width:0}×{page._panel.Height:0}・帯 {page._viewBar.Bounds.X:0},{page._viewBar.Bounds.Y:0} {page._viewBar.Width:0}×{page._viewBar.Height:0}");

                var before = page.SavedFingerprint();
                var beforePrints = page._previewCount;
                var beforeDirty = page._dirty;
                var open = page._light;
                CLog($"[MakeupLight] 保存される値（前）：{before.Describe}");
                if (open == LightLook.Default)
                    LOk($"照明は既定（明るさ ×{open.Brightness:0.00}＝{page.RbfxLightIntensity:0.00}・高さ {open.HeightDeg:0.00}°・左右 {open.SideDeg:0}°・{open.Kelvin:0}K）");
                else LNg($"開いた時の照明が既定でない：{open}");

                await Shot(page, "00_page_default");
                FaceStats? def = await page.MeasureAsync("00_default");
                if (def == null) { LNg("既定の 3D の画を数えられない"); return; }
                FaceStats defF = def.Value;

                // 欄を開く
                page._lightButton.SendClicked();
                await Task.Delay(1000);
                if (page._tab == LightTabId && page.LightBrightnessSlider != null && page.LightResetButton != null)
                    LOk($"「{page._lightButton.Text}」で照明の欄が出た（タブの列は {page._tabButtons.Count(kv => kv.Value.IsVisible)} のまま）");
                else { LNg($"照明の欄が出ない（タブ {page._tab}）"); return; }
                int clipped = ChromeCheck.LogClipped(page, "照明の欄", "[MakeupLight]");
                if (clipped == 0) LOk("照明の欄：字の欠け 0"); else LNg($"照明の欄：字の欠け {clipped}");
                page.CheckInside();
                await Shot(page, "01_page_light_panel");

                // 端へ動かして数える
                var ends = new (string Key, string Name, Slider Slider)[]
                {
                    ("brightness", "明るさ", page.LightBrightnessSlider),
                    ("height", "高さ", page.LightHeightSlider),
                    ("side", "左右", page.LightSideSlider),
                    ("kelvin", "色温度", page.LightKelvinSlider),
                };
                var faces = new Dictionary<string, (FaceStats Low, FaceStats High)>();
                foreach (var (key, name, slider) in ends)
                {
                    slider.Value = slider.Minimum;
                    await Task.Delay(700);
                    FaceStats? low = await page.MeasureAsync(key + "_min");
                    var lowLook = page._light;
                    slider.Value = slider.Maximum;
                    await Task.Delay(700);
                    FaceStats? high = await page.MeasureAsync(key + "_max");
                    var highLook = page._light;
                    if (key == "kelvin") await Shot(page, "02_page_light_moved");
                    if (low != null && high != null)
                    {
                        faces[key] = (low.Value, high.Value);
                        CLog($"[MakeupLight] {name} 端（{Describe(lowLook)}）：{low.Value}");
                        CLog($"[MakeupLight] {name} 端（{Describe(highLook)}）：{high.Value}");
                    }
                    else LNg(name + "：画を数えられない");
                    if (page._dirty != beforeDirty || page._previewCount != beforePrints)
                        LNg($"{name}：メイクが変わった扱いになった（変更の印 {page._dirty}・貼り直し {page._previewCount - beforePrints} 回）");
                    page.LightResetButton.SendClicked();
                    await Task.Delay(500);
                    if (page._light == LightLook.Default) LOk(name + "：「元に戻す」で既定に戻った");
                    else LNg(name + "：「元に戻す」の後 " + Describe(page._light));
                }
                if (faces.TryGetValue("brightness", out var b))
                    (b.Low.Luma < defF.Luma - 2 && b.High.Luma > defF.Luma + 2 ? (Action<string>)LOk : LNg)(
                        $"明るさで顔の明るさが変わる：{b.Low.Luma:0.0} ＜ 既定 {defF.Luma:0.0} ＜ {b.High.Luma:0.0}");
                if (faces.TryGetValue("height", out var h))
                {
                    double lo = h.Low.Top - h.Low.Bottom, hi = h.High.Top - h.High.Bottom, de = defF.Top - defF.Bottom;
                    (hi - lo > 2 && Math.Abs(h.Low.Luma - h.High.Luma) + Math.Abs(hi - lo) > 2 ? (Action<string>)LOk : LNg)(
                        $"高さで顔の上下の明るさの差が変わる（上−下）：下から {lo:+0.0;-0.0} → 既定 {de:+0.0;-0.0} → 上から {hi:+0.0;-0.0}");
                }
                if (faces.TryGetValue("side", out var s))
                {
                    double lo = s.Low.Right - s.Low.Left, hi = s.High.Right - s.High.Left, de = defF.Right - defF.Left;
                    (hi - lo > 2 ? (Action<string>)LOk : LNg)(
                        $"左右で顔の左右の明るさの差が変わる（右−左、画面の向き）：左から {lo:+0.0;-0.0} → 既定 {de:+0.0;-0.0} → 右から {hi:+0.0;-0.0}{(hi - lo < -2 ? "（向きが逆）" : "")}");
                }
                if (faces.TryGetValue("kelvin", out var k))
                {
                    double cool = k.Low.RedOverBlue, warm = k.High.RedOverBlue;
                    bool channelsFlipped = DeviceInfo.Current.Platform == DevicePlatform.iOS && cool < warm;
                    (Math.Abs(cool - warm) > 0.1 && (cool > warm || channelsFlipped) ? (Action<string>)LOk : LNg)(
                        $"色温度で顔の色が変わる（赤÷青）：暖かい {cool:0.000}・既定 {defF.RedOverBlue:0.000}・冷たい {warm:0.000}{(channelsFlipped ? "（iOS の画は R と B が逆に保存されるので逆向き）" : "")}");
                    bool sameBrightness = Math.Abs(k.Low.Luma - defF.Luma) < 60 && Math.Abs(k.High.Luma - defF.Luma) < 60;
                    CLog($"[MakeupLight] 色温度の明るさ：暖かい {k.Low.Luma:0.0}・既定 {defF.Luma:0.0}・冷たい {k.High.Luma:0.0}{(sameBrightness ? "" : "（大きく違う）")}");
                }

                await Task.Delay(500);
                FaceStats? rest = await page.MeasureAsync("99_reset");
                if (rest != null)
                {
                    var d = Math.Abs(rest.Value.Luma - defF.Luma) + Math.Abs(rest.Value.Top - defF.Top) + Math.Abs(rest.Value.Left - defF.Left) + Math.Abs(rest.Value.R - defF.R) + Math.Abs(rest.Value.B - defF.B);
                    (d < 1 ? (Action<string>)LOk : LNg)($"元に戻した画は既定と同じ（差の合計 {d:0.000}）");
                }

                // 消す前と戻った後で、保存の欄に残るもの
                page.SetLight(page._light with { Brightness = 1.5f, SideDeg = 30 });
                page.ResetLightOnOpen();
                if (page._light == LightLook.Default && page._tab != LightTabId) LOk($"開き直すと照明は既定・欄は閉じてタブ「{page._tab}」");
                else LNg($"開き直した後 {Describe(page._light)}・タブ {page._tab}");
                page.RefreshCameraFollowLight();
                var after = page.SavedFingerprint();
                CLog($"[MakeupLight] 保存される値（後）：{after.Describe}");
                if (before.Equals(after))
                    LOk($"保存されるメイクの値はバイトで同じ（設定 {after.SettingSha[..12]}・保存のファイル {after.FilesSha[..12]}（{after.Files} 個）・貼った絵 {after.TextureSha[..12]}）");
                else LNg($"保存されるメイクの値が変わった：前 {before.Describe}／後 {after.Describe}");
                if (page._dirty == beforeDirty && page._previewCount == beforePrints)
                    LOk($"メイクは変わった扱いにならない（変更の印 {page._dirty}・貼り直し 0 回）");
                else LNg($"変更の印 {beforeDirty}→{page._dirty}・貼り直し {page._previewCount - beforePrints} 回");
            }
            catch (Exception ex) { LNg("例外：" + ex); }
            finally
            {
                SkipPromptsForCheck = false;
                CLog("[MakeupLight] 画の置き場：" + _shots);
                CLog($"[MakeupLight] まとめ：OK {_lightOk}・NG {_lightNg}・{watch.Elapsed.TotalSeconds:0} 秒");
                CLog("[MakeupLight] ===== 終わり =====");
            }
        }
#endif
    }
}
