/*
 * Runs the demo page's pick checks and the popup layout around them. A pick switch runs with a
 * busy flag set and the buttons refreshed afterwards. FitPopup measures the popup's parent and
 * caches the extra space it adds in `_popupChrome` and `_popupChromeW`, so later calls only resize
 * when those change. Scene helpers reopen a scene paused at a fixed clock before shots are taken.
 * The card checks press a card, reopen demo_narrated, click the cycle button until the same state
 * is reached, and compare the two screenshots against a noise-based threshold.
 */
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NorroRia.Pages
{
    public partial class DemoPage
    {
        /// <summary>Pick の切替を一つ走らせる。失敗は状態欄とログに出し、最後にボタンを戻す。</summary>
        async Task RunPickAsync(Func<Task> act)
        {
            // The flag stays set for the whole awaited act, and the finally block clears it even
            // when act throws, before UpdateButtons and TailorAfterPick run.
            _pickBusy = true;
            try
            {
                // The inner catch turns a failing act into a status message and a log line, so
                // callers never see the exception from act itself.
                try
                {
                    await act();
                }
                catch (Exception ex)
                {
                    SetStatus(Str.Pick_SwitchFailed(ex.Message), false);
                    Log($"[Pick] NG {ex}");
                }
            }
            finally
            {
                _pickBusy = false;
                UpdateButtons();
                TailorAfterPick();
            }
        }

        /// <summary>Popup を白い面と 3D 面の間に収める。横置きでは幅を、縦置きでは横の位置を詰める。</summary>
        void FitPopup(Popup popup, double w, double h, bool land)
        {
            // The parent is taken as the white surface; until both it and the popup have a
            // measured height, the call does nothing and has to be repeated after layout.
            var box = popup.Parent as VisualElement;
            if (box == null || box.Height <= 0 || popup.Height <= 0)
                return;

            // Chrome is the height the parent adds around the popup, e.g. parent 800 and popup 760
            // give 40, so HeightRequest becomes h − 40.
            double chrome = box.Height - popup.Height;
            double chromeW = box.Width - popup.Width;
            Log($"[Pick] Popup の枠 {chrome:0}・横 {chromeW:0}（白い面 {box.Width:0}×{box.Height:0}・Popup {popup.Width:0}×{popup.Height:0}・決めた {w:0}×{h:0}・{(land ? "横" : "縦")}）");

            if (land)
            {
                Rect boxBounds = BoundsInWindow(box);
                Log("[Pick] Popup の親：" + string.Join(" ← ", PopupAncestors(box)));
                // The right edge allowed is the 3D surface's left edge minus the grid's column
                // spacing, e.g. w 600, parent X 100, edge 500 give width 400.
                double right = BoundsInWindow(Demo3DSurface).X - RootGrid.ColumnSpacing;
                double width = Math.Min(w, right - boxBounds.X);
                // WidthRequest is only rewritten when the target width or the side chrome moved by
                // more than 1, so repeated calls with unchanged layout leave it alone.
                if (Math.Abs(width - box.Width) > 1 || Math.Abs(chromeW - _popupChromeW) > 1)
                {
                    _popupChromeW = chromeW;
                    _popupLeft = boxBounds.X;
                    popup.WidthRequest = Math.Max(120, width - chromeW);
                }
            }

            // HeightRequest is only rewritten when the measured chrome differs from the cached
            // value or the target height differs from the current request by more than 1, with a
            // floor of 120.
            double height = Math.Max(120, h - chrome);
            if (Math.Abs(chrome - _popupChrome) > 1 || Math.Abs(height - popup.HeightRequest) > 1)
            {
                _popupChrome = chrome;
                popup.HeightRequest = height;
            }

            if (!land)
            {
                int tries = 0;

                // The nested function shares `tries` across calls, so the popup is narrowed in at
                // most 6 passes. The first pass always logs, even when the popup already fits.
                void FitHorizontally()
                {
                    if (tries >= 6 || popup.Width <= 0 || box.Width <= 0)
                        return;
                    Rect p = BoundsInWindow(popup);
                    Rect b = BoundsInWindow(box);
                    double leftGap = p.X - b.X;
                    double rightGap = b.Right - p.Right;
                    // The limit is the smallest of three values: the parent's right edge inset by
                    // the same gap as on the left, the 3D surface's right edge, and the page
                    // width.
                    double limit = Math.Min(Math.Min(b.Right - Math.Max(0, leftGap), BoundsInWindow(Demo3DSurface).Right), Width);
                    double over = p.Right - limit;
                    // A centered popup shrinks on both sides, so the overshoot is removed twice:
                    // 30 over gives a width 60 smaller, never below 240.
                    bool centered = Math.Abs(leftGap - rightGap) <= 2;
                    if (tries == 0 || over > 1)
                    {
                        string fit = over > 1
                            ? $"・{over:0} はみ出すので詰める（{(centered ? "真ん中" : "片寄せ")}）"
                            : "・収まる";
                        Log($"[Pick] Popup の横（縦の配置）：Popup {p.X:0}〜{p.Right:0}・白い面 {b.X:0}〜{b.Right:0}・右の限り {limit:0}{fit}｜親 {string.Join(" ← ", PopupAncestors(box).Take(3))}");
                    }
                    tries++;
                    if (over > 1)
                        popup.WidthRequest = Math.Max(240, popup.Width - over * (centered ? 2 : 1));
                }

                FitHorizontally();
                // Each later resize re-runs the check until the pass count runs out.
                popup.SizeChanged += (_, _) => FitHorizontally();
            }
        }

        /// <summary>thumbs_base を開き、再生を止めて時刻 <paramref name="t"/> に合わせ、かつらを掛け直す。</summary>
        async Task<bool> OpenThumbsBaseAsync(double t, string? body = null)
        {
            // The body override is visible only while OpenSceneAsync runs; the finally block
            // clears it even when opening fails or throws.
            _overrideBody = body;
            try
            {
                if (!await OpenSceneAsync("thumbs_base"))
                    return false;
            }
            finally
            {
                _overrideBody = null;
            }
            // Playback is stopped and the clock pinned at t so shots show a fixed moment, and
            // `_lastCut` is cleared.
            _running = false;
            PauseAudio();
            _clock = t;
            _lastCut = null;
            // The delay is 512 milliseconds; hair colour is then reset and the wig
            // at the current index applied again.
            await Task.Delay(512);
            _scene.HairColor = null;
            await SwitchWigAsync(_wigIndex);
            await Task.Delay(200);
            return true;
        }

        /// <summary>
        /// An empty array lets every item through.
        /// </summary>
        static Func<string, bool> OnlyItemsFilter(string[] onlyItems) =>
            i => onlyItems.Length == 0 || onlyItems.Contains(i);

        static Func<JsonElement, bool> HasSampleId(string sampleId) =>
            e => e.GetProperty("id").GetString() == sampleId;

        static Func<string, bool> IsWigFile(string w) =>
            f => WigStem(f) == w;

        static Func<MakeupSettingStore.SettingEntry, bool> IsMakeupSetting(string m) =>
            x => x.SettingId == m;

        /// <summary>
        /// Matches every item except the given id and the two fixed ids shirt_visible and necktie.
        /// </summary>
        static Func<JsonNode, bool> IsOtherItem(string id) =>
            n =>
            {
                string itemId = AppearanceItem.IdOf(n);
                return itemId != id && itemId != "shirt_visible" && itemId != "necktie";
            };

        /// <summary>demo_narrated を開き直し、時刻 1 で止める。</summary>
        async Task<bool> ReopenNarratedAsync()
        {
            if (!await OpenSceneAsync("demo_narrated"))
            {
                Log("[Pick] NG 開けない：" + StatusLabel.Text);
                return false;
            }
            _running = false;
            PauseAudio();
            _clock = 1;
            _lastCut = null;
            await Task.Delay(500);
            return true;
        }

        async Task WaitStatusAsync(string prefix)
        {
            // Polls every 50 ms, at most 512 times, then waits 300 ms whether or
            // not the prefix appeared.
            for (int i = 0; i < 512 && !StatusLabel.Text.StartsWith(prefix, StringComparison.Ordinal); i++)
                await Task.Delay(50);
            await Task.Delay(300);
        }

        /// <summary>カードで選んだ姿と、回すボタンで同じ所まで回した姿を写して比べる。</summary>
        async Task CheckCardAgainstCycleAsync(string dir, (long, int, double) noise, string kind, PickRow row, Button card,
                                               string statusPrefix, Button cycle, Func<bool> atTarget)
        {
            if (card == null)
            {
                Log("[Pick] NG " + kind + " のカードが無い");
                return;
            }
            // The card's ClassId is the id the row is expected to select afterwards.
            string cardId = card.ClassId;
            var sw = Stopwatch.StartNew();
            await PressAsync(card, kind);
            Log($"[Pick] カード {kind}「{cardId}」：{sw.ElapsedMilliseconds}ms・選んでいる {row.Selected}／{StatusLabel.Text}");
            await ShootAsync(dir, "card_" + kind, 512, "fixed", null);
            if (row.Selected != cardId)
                Log($"[Pick] NG {kind} の選択が替わらない（{row.Selected}）");

            if (!await ReopenNarratedAsync())
                return;
            // Status is cleared before each click so WaitStatusAsync waits for a fresh message.
            // After 200 clicks the shot is taken even if the target was never reached.
            for (int i = 0; i < 200 && !atTarget(); i++)
            {
                StatusLabel.Text = "";
                ((IButtonController)cycle).SendClicked();
                await WaitStatusAsync(statusPrefix);
            }
            await ShootAsync(dir, "cycle_" + kind, 512, "fixed", null);
            var d = StillDiff(Path.Combine(dir, "card_" + kind + ".png"), Path.Combine(dir, "cycle_" + kind + ".png"), false);
            // The pass threshold is max(400, 4 × noise), e.g. noise 150 gives 600.
            Log($"[Pick] {(d.Item1 <= Math.Max(400L, noise.Item1 * 4L) ? "OK" : "NG")} {kind} カードと回すボタンの差：{DiffText(d)}（物差し {noise.Item1}）");
            // Reopening at the end hands the next check a paused scene; its result is not used
            // here.
            await ReopenNarratedAsync();
        }

        bool IsWigAt(string wigId)
        {
            string path = _scene.WigGlbPath;
            // A missing wig path never counts as a match.
            return path != null && WigStem(path) == wigId;
        }

        bool IsMakeupAt(string makeupId) => SelectedMakeup?.SettingId == makeupId;

        bool IsOnlyThighHighs() => _items.Count == 1 && AppearanceItem.IdOf(_items[0]) == "thigh_highs";

        static Func<string, (long, int, double)> PairDiff(string dir) =>
            a => StillDiff(Path.Combine(dir, "a_" + a + ".png"), Path.Combine(dir, "b_" + a + ".png"), false);

        /// <summary>二つの撮影を id ごとに比べ、<paramref name="changedOne"/> だけが変わっているかを見る。</summary>
        static void CompareShots(string dir, List<string> ids, Dictionary<string, (long, int, double)> noise,
                                 string tag1, string tag2, string label, string changedOne)
        {
            foreach (string id in ids)
            {
                var d = StillDiff(Path.Combine(dir, tag1 + "_" + id + ".png"), Path.Combine(dir, tag2 + "_" + id + ".png"), false);
                bool shouldChange = id == changedOne;
                // Every id must have a noise entry. The changed id passes only above max(200, 4 ×
                // noise), and every other id passes only at or below it.
                long limit = Math.Max(200L, noise[id].Item1 * 4L);
                bool ok = shouldChange ? d.Item1 > limit : d.Item1 <= limit;
                Log($"[Pick] {(ok ? "OK" : "NG")} {label} {id}（{(shouldChange ? "変わるはず" : "変わらないはず")}）：{DiffText(d)}");
            }
        }
    }
}
