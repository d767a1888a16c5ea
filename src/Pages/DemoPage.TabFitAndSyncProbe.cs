/*
 * Fits the tab labels into the bar, shows or hides the live-start views, and moves UI blocks
 * between layouts while remembering where each came from. When the sync probe is on, it also
 * records per-frame measurements of the main scene and every crowd scene, can write elbow data to
 * temp files, and pauses at queued shot times. FitTabTexts does nothing until TabBar has a
 * positive width. SetLiveStartShown and MoveBlock share _liveHidden and _studioMoved with the rest
 * of the partial class.
 */
using NorroRia.Billing;
using NorroRia.Rbfx;
using Microsoft.Maui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages
{
    using Controls = Microsoft.Maui.Controls;

    public partial class DemoPage
    {
        private enum LiveUiMode
        {
            Native,

            Studio,

            Recv,

            Send,

            Camera,

            /// <summary>No live panel: the page as it is, the same state as Native.</summary>
            None = Native,
        }

        /// <summary>
        /// Each read makes sure the folder exists under the temp directory and returns its full
        /// path, so callers can write into it without checking.
        /// </summary>
        private static string SyncDir => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atoi_sync")).FullName;

        /// <summary>
        /// Falls back to "run" when ATOI_RUN_TAG is unset or empty, and the tag becomes part of
        /// each elbow file name.
        /// </summary>
        private static string SyncTag =>
            Environment.GetEnvironmentVariable("ATOI_RUN_TAG") is { Length: > 0 } tag
                ? tag
                : "run";

        // 錠の付いたタブだけが 2 行に積める
        private static bool TabCanWrap(Dictionary<Button, string> oneLine, Button tab) => TierLock.IsMarked(oneLine[tab]);

        // 行の形に合わせたタブの字（2 行なら錠の印を上に積む）
        private static string TabTextFor(Dictionary<Button, string> oneLine, Button tab, bool twoLines) =>
            twoLines && TabCanWrap(oneLine, tab) ? TierLock.Stacked(oneLine[tab]) : oneLine[tab];

        private static LineBreakMode TabLineBreakFor(Dictionary<Button, string> oneLine, Button tab, bool twoLines) =>
            twoLines && TabCanWrap(oneLine, tab) ? LineBreakMode.WordWrap : LineBreakMode.NoWrap;

        // その字の大きさ・余白・行の形で、いちばん広いタブの幅
        private static double WidestTabWidth(List<Button> tabs, Dictionary<Button, string> oneLine, double size, Thickness pad, bool twoLines)
        {
            double widest = 0;
            foreach (var b in tabs)
            {
                // 計るためだけに置き換えて、すぐ戻す
                string t0 = b.Text; var w0 = b.LineBreakMode; double s0 = b.FontSize; var p0 = b.Padding;
                b.Text = TabTextFor(oneLine, b, twoLines); b.LineBreakMode = TabLineBreakFor(oneLine, b, twoLines);
                b.FontSize = size; b.Padding = pad;
                widest = Math.Max(widest, b.Measure(double.PositiveInfinity, double.PositiveInfinity).Width);
                b.Text = t0; b.LineBreakMode = w0; b.FontSize = s0; b.Padding = p0;
                b.InvalidateMeasure();
            }
            return widest;
        }

        // タブの字を、全部が 1 列に収まるまで小さくする（錠のあるタブは最後に 2 行にする）
        private void FitTabTexts()
        {
            var tabs = new[] { TabLookButton, TabSetButton, TabCameraButton, TabMoveButton, TabVoiceButton, TabSongButton, TabShareButton }
                .Concat(TailorTabButtons)
                .Where(b => b.IsVisible)
                .ToList();
            // Before layout, Width is not positive, so there is nothing to measure against and the
            // labels are left as they are.
            if (tabs.Count == 0 || TabBar.Width <= 0)
            {
                return;
            }

            // Each tab gets the bar width minus the gaps between columns: a 700-wide bar with
            // spacing 4 and 7 visible tabs gives (700 - 24) / 7 ≈ 96.57.
            var oneWidth = (TabBar.Width - TabBar.ColumnSpacing * (tabs.Count - 1)) / tabs.Count;
            var oneLine = tabs.ToDictionary(b => b, b => TierLock.OneLine(b.Text ?? ""));
            var pad = new Thickness(2, 4);
            var noPad = new Thickness(0, 4);
            (double Size, Thickness Pad, bool TwoLines)[] steps =
            [
                (12, pad, false), (11, pad, false), (10, pad, false), (10, noPad, false),
                (12, pad, true), (11, pad, true), (10, pad, true), (10, noPad, true),
            ];
            // The steps try 12, 11 and 10 with padding, then 10 without side padding, first on one
            // line and then wrapped. The wrapped half is reached only if at least one tab can
            // wrap.
            var anyTwoLines = tabs.Any(b => TabCanWrap(oneLine, b));
            var tried = new List<string>();
            // If no step fits, the last step tried is kept: the smallest one-line step when
            // nothing can wrap, otherwise the smallest wrapped step.
            var chosen = steps[^1];
            foreach (var step in steps)
            {
                if (step.TwoLines && !anyTwoLines)
                {
                    break;
                }

                var widest = WidestTabWidth(tabs, oneLine, step.Size, step.Pad, step.TwoLines);
                tried.Add($"{(step.TwoLines ? "2 行" : "1 行")}{step.Size}{(step.Pad.Left == 0 ? "余白なし" : "")} {widest:0.0}");
                // Half a point of slack is allowed, so with 96.57 per tab a widest tab of 97.0
                // still fits.
                if (widest <= oneWidth + 0.5)
                {
                    chosen = step;
                    break;
                }

                chosen = step;
            }

            // Each property is written only when it differs from the current value.
            foreach (var tab in tabs)
            {
                var text = TabTextFor(oneLine, tab, chosen.TwoLines);
                var lineBreak = TabLineBreakFor(oneLine, tab, chosen.TwoLines);
                if (tab.FontSize != chosen.Size)
                {
                    tab.FontSize = chosen.Size;
                }

                if (tab.Padding != chosen.Pad)
                {
                    tab.Padding = chosen.Pad;
                }

                if (tab.LineBreakMode != lineBreak)
                {
                    tab.LineBreakMode = lineBreak;
                }

                if (tab.Text != text)
                {
                    tab.Text = text;
                }

                // This runs for every tab, so a tab that goes back to one line also gets natural
                // alignment back.
                CenterTabLines(tab, lineBreak == LineBreakMode.WordWrap);
            }

            var summary = $"{chosen.Size}{(chosen.Pad.Left == 0 ? "・左右の余白なし" : "")}{(chosen.TwoLines ? "・錠のタブは 2 行" : "")}";
            // Logs only when the labels had to shrink, lose their padding or wrap, listing each
            // step tried with its widest tab width.
            if (chosen.Size < 12 || chosen.TwoLines || chosen.Pad.Left == 0)
            {
                Log($"[Studio] タブの字を {summary} に（1 つの幅 {oneWidth:0.0}、いちばん広いタブ：{string.Join("・", tried)}）");
            }
        }

        private static void CenterTabLines(Controls.Button b, bool twoLines)
        {
            // Works on the native UIButton's label, and does nothing before the handler is
            // attached.
            if (b.Handler?.PlatformView is UIKit.UIButton button && button.TitleLabel is { } label)
            {
                label.TextAlignment = twoLines ? UIKit.UITextAlignment.Center : UIKit.UITextAlignment.Natural;
            }
        }

        private void SetLiveStartShown(Controls.View v, bool shown)
        {
            // In Native mode the view's visibility changes directly. Otherwise only _liveHidden
            // changes.
            if (_liveUiMode == LiveUiMode.Native)
            {
                v.IsVisible = shown;
            }
            else
            {
                // Removing first means repeated calls never leave the same view in the collection
                // twice.
                _liveHidden.Remove(v);
                if (shown)
                {
                    _liveHidden.Add(v);
                }
            }
        }

        private void MoveBlock(Controls.View v, Controls.Layout to)
        {
            if (v.Parent is not Controls.Layout from)
            {
                return;
            }

            // Only the first move records the home layout and index, so later moves still return
            // the view to where it started.
            if (!_studioMoved.ContainsKey(v))
            {
                _studioMoved[v] = (from, from.Children.IndexOf(v));
            }

            var (home, spotInHome) = _studioMoved[v];
            var target = to ?? home;
            if (from == target)
            {
                return;
            }

            from.Children.Remove(v);
            if (to == null)
            {
                // Clamps the saved index in case home has fewer children now: a saved spot of 5 in
                // a layout that now holds 3 children inserts at 3, the end.
                target.Children.Insert(Math.Min(spotInHome, target.Children.Count), v);
            }
            else
            {
                target.Children.Add(v);
            }
        }

        private void SyncProbeTick(string kind, double t, double dt)
        {
            if (!SyncProbeOn)
            {
                return;
            }

            SceneAssembler.DrawProbeOn = true;
            if (SyncNoLod)
            {
                foreach (var a in _crowd.Select(x => x.Scene).Prepend(_scene))
                {
                    if (a.HasBody)
                    {
                        RbfxBridge.AnimatedModelSetAnimationLodBias(a.BodyModel, 0f);
                    }
                }
            }

            // Play ticks while not running record nothing. Neither does the first play tick after
            // _running turns on, which only updates _syncWasRunning.
            var prime = kind == "play" && _running && !_syncWasRunning;
            if (kind == "play")
            {
                _syncWasRunning = _running;
            }

            if (kind == "play" && !_running || prime)
            {
                return;
            }

            if (!_scene.HasBody)
            {
                return;
            }

            _syncFrame++;
            // Figures are numbered from 1, with the main scene first and then the crowd in order.
            var idx = 0;
            foreach (var a in _crowd.Select(x => x.Scene).Prepend(_scene))
            {
                var (cm, cls, mouthCm, bodyCm, restCm) = a.ProbeSync();
                _syncRows.Add((kind, _syncFrame, t, dt, ++idx, cm, cls, mouthCm, bodyCm, restCm));

                if (SceneAssembler.ElbowProbeOn)
                {
                    var path = Path.Combine(SyncDir, $"elbow_{SyncTag}_{kind}_{idx}.bin");
                    var (e, blend, off, elbowCm, shoulderCm, palmCm) = a.ProbeElbow(path, _syncFrame, t);
                    _elbowRows.Add((kind, _syncFrame, t, idx, e, blend, off, elbowCm, shoulderCm, palmCm));
                }
            }

            if (kind == "play" && _syncShots.TryPeek(out var shotAt) && t >= shotAt)
            {
                // After the loop, idx equals the number of figures, so ^idx is the row just added
                // for the main scene.
                var last = _syncRows[^idx];
                // Until the third measurement value reaches SyncShotStep, the shot stays at the
                // head of the queue and is checked again on the next play tick.
                if (last.bodyStep >= SyncShotStep)
                {
                    _syncShots.Dequeue();
                    var r = _syncRows[^idx];
                    Log(FormattableString.Invariant(
                        $"[Sync] 止めた {t:0.000} 秒・刻み {dt * 1000:0}ms・1 人目 布 {r.Item6:0.00}cm（{r.Item7}）・口 {r.mouthCm:0.00}cm・体の動き {r.bodyStep:0.00}cm"));
                    Thread.Sleep(2500);
                }
            }

            // Adds a fixed delay only to play ticks that got as far as recording.
            if (SyncSlowMs > 0 && kind == "play")
            {
                Thread.Sleep(SyncSlowMs);
            }
        }
    }
}
