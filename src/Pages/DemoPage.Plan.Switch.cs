/*
 * Switches the demo page between the 3D stage and a top-down floor plan. Turning the plan on
 * pauses playback, hides 3D and builds the plan. Turning it off shows 3D again, first rebuilding
 * the stage set if _planSetDirty was raised meanwhile, then waits for the first rendered frame.
 * Both directions add their timings to _planShowMs or _planHideMs and log them.
 */
using NorroRia.Localization;
using CommunityToolkit.Maui.Core;
using static Microsoft.Maui.Graphics.Colors;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ── 平面図——舞台を真上から見る口 ──

    /// <summary>平面図モードの切替。平面図が見えている間は再生を止める。3D に戻すとき、
    /// 平面図の間に舞台の設定が変わっていれば組み直し、最初のコマが出るまで待つ。</summary>
    private async Task SetPlanModeAsync(bool on)
    {
        // A request for the current mode only resyncs the chips, so they never show a mode that
        // isn't active.
        if (on == _planShown) { PlanModeChips.Select(on ? "plan" : "3d"); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (on)
        {
            // With no player or no scene body there is nothing to draw, so the chip is put back to
            // 3D.
            if (_player == null || !_scene.HasBody)
            {
                SetStatus(Str.Edit_OpenSceneFirst, false);
                PlanModeChips.Select("3d");
                return;
            }
            // Pausing keeps _clock fixed at the time logged below.
            if (_running)
            {
                _running = false;
                PauseAudio();
                PlayButton.Text = Str.Common_Play;
            }
            _planShown = true;
            // The counters restart so the log on return covers only this plan session.
            _planTicksWhileShown = 0;
            _planTicksStartedWhileShown = 0;
            Set3DShown(false);
            SyncPlanPlacement();
            FloorPlanView.IsVisible = true;
            SetNormalPanel.IsVisible = false;
            FloorPlanPanel.IsVisible = true;
            RebuildPlan();
            PlanModeChips.Select("plan");
            ApplyLayout();
            _planShowMs.Add(sw.Elapsed.TotalMilliseconds);
            Log(FormattableString.Invariant($"[Plan] 平面図を出した {sw.Elapsed.TotalMilliseconds:0.0}ms（時刻 {_clock:0.00} 秒で一時停止）"));
        }
        else
        {
            _planShown = false;
            FloorPlanView.IsVisible = false;
            FloorPlanPanel.IsVisible = false;
            SetNormalPanel.IsVisible = true;
            PlanModeChips.Select("3d");
            double rebuildMs = 0;
            // The rebuild runs after the plan is hidden and before 3D is shown; the flag is
            // cleared only once ApplyStageSetAsync has returned.
            if (_planSetDirty && _player != null)
            {
                // 平面図の間に舞台の設定が変わっていたら、いま 3D のほうで組み直す。
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                List<string> notes = await ApplyStageSetAsync(_player.Source);
                rebuildMs = sw2.Elapsed.TotalMilliseconds;
                _planSetDirty = false;
                ApplyPlaceNow(false);
                SetStatusWithDev(Str.Plan_Rebuilt(rebuildMs),
                    "平面図から組み直した：" + _scene.StageSetNote + "／" + NotesText(notes),
                    notes.Count == 0);
            }
            // The frame count taken before showing 3D lets the log report how many frames arrived
            // during the wait.
            long frame0 = _frameCount;
            Set3DShown(true);
            ApplyLayout();
            // 最初のコマまで待つ——上限 3 秒。
            await WaitFramesAsync(1, 3000);
            _planHideMs.Add(sw.Elapsed.TotalMilliseconds);
            Log(FormattableString.Invariant($"[Plan] 3D に戻した：最初のコマまで {sw.Elapsed.TotalMilliseconds:0.0}ms（組み直し {rebuildMs:0}ms・コマ {_frameCount - frame0}）・平面図の間の Tick {_planTicksWhileShown}（うち平面図の間に始まった {_planTicksStartedWhileShown}）"));
        }
    }
}
