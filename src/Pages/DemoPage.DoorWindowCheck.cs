/*
 * Runs a scripted check, as part of the demo page, that a door and a window mounted on walls stay
 * attached when the room is edited. It writes two scenes, one with walls and one without. It opens
 * the walled one and works through phases F12 to F16: moving mounts in the floor plan, cycling
 * hinge and swing, resizing the room, saving and reopening, and finally opening the wallless
 * scene. Each phase switches between plan and 3D with SetPlanModeAsync, saves images into dir and
 * records pass or fail through PcJudge, reading shared page state such as _scene, _plan and
 * _planSel. The finally block always leaves plan view and deletes both scene folders, including
 * after an early return or an exception.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Rbfx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// F12〜F16（壁に付ける物）の確かめ。場面 plan_door_check と
    /// plan_door_check_open を使い、絵は <paramref name="dir"/> に出す。
    /// </summary>
    public async Task PcInspectDoorWindow(string dir)
    {
        PcLog("===== ドアと窓（F12〜F16）開始 =====");
        // Any exception, including one from First or a dictionary lookup on a missing key, is
        // logged as NG instead of escaping, and cleanup still runs.
        try
        {
            // ── F12〜F14：戸のある壁で ──
            await WritePlanDoorSceneAsync(PlanDoorScene, false);
            // The scene written with the flag set is the one F16 opens later, where both mounts
            // are expected to have no wall.
            await WritePlanDoorSceneAsync(PlanDoorOpenScene, true);
            _uiGarmentMode = "light";
            if (!await OpenSceneAsync(PlanDoorScene))
            {
                PcLog("NG 場面を開けない：" + StatusLabel.Text);
                return;
            }
            // The fixed delays after each view change are waits before state is read or an image
            // is captured.
            OnStopClicked(null, EventArgs.Empty);
            ShowTab("set");
            await Task.Delay(600);

            // A null StageSet makes the comparison false, so it counts as NG; exactly two mounts
            // are required.
            PcJudge(_scene.StageSet?.Mounts.Count == 2, $"F12 壁に付いた物 {_scene.StageSet?.Mounts.Count} 個（ドア・窓）");
            await PcShot(dir, "dw0_3d");
            await SetPlanModeAsync(true);
            await Task.Delay(300);
            // Every later step reads _plan, so the run stops here if the plan was not built.
            if (_plan == null)
            {
                PcLog("NG 平面図ができていない");
                return;
            }
            await FloorPlanPhotoSaveAsync(dir, "dw0_plan");
            foreach (var want in new[] { "door", "window" })
            {
                var (ok, desc) = PcWallMatch(want);
                PcJudge(ok, $"F12 開いたとき {desc}");
            }

            var door = _plan.Props.First(p => p.Key == "door");
            // The tap point is the middle of the hole's two ends, e.g. A (-2.5,-1) and B (-2.5,0)
            // give (-2.5,-0.5).
            var mid = (door.Opening.HoleA + door.Opening.HoleB) / 2;
            PlanTapWorldForCheck(mid.X, mid.Y);
            PcJudge(_planSel == FloorPlan.PropId("door"), $"F12 ドアを押して選ぶ：{_planSel}・向きのボタン {PlanTurnRow.IsVisible}・蝶番のチップ {DoorHingeChips.IsVisible}");

            // With the door selected, this tap is the move; the check below expects the door to
            // end on the -x wall at along -0.5 m.
            PlanTapWorldForCheck(-2.3f, -0.5f);

            SelectPlan(FloorPlan.PropId("window"));
            // The window is moved the same way and its sill set to 1 m; the check below expects
            // the +z wall, along 1.0 m and sill 1.0 m, each within 1 mm.
            PlanTapWorldForCheck(1.0f, 1.8f);
            SetWallOption("sill_m", "1");
            var ho = _plan.Props.First(p => p.Key == "door").Opening;
            var wo = _plan.Props.First(p => p.Key == "window").Opening;
            PcJudge(ho.Wall == "-x" && MathF.Abs(ho.AlongM + 0.5f) < 0.001f && wo.Wall == "+z" && MathF.Abs(wo.AlongM - 1.0f) < 0.001f && MathF.Abs(wo.SillM - 1.0f) < 0.001f,
                string.Format(Inv, "F12 平面図：ドア {0} {1:0.000}m・窓 {2} {3:0.000}m 高さ {4:0.00}m", ho.Wall, ho.AlongM, wo.Wall, wo.AlongM, wo.SillM));

            // ── F12：組み直して戻った後も ──
            await FloorPlanPhotoSaveAsync(dir, "dw1_plan");
            // Times the switch back to 3D.
            var sw = Stopwatch.StartNew();
            await SetPlanModeAsync(false);                       // ここで組み直す
            PcLog($"F12 3D に戻した（組み直しを含む） {sw.ElapsedMilliseconds}ms");
            await PcShot(dir, "dw1_3d");
            await SetPlanModeAsync(true);
            await Task.Delay(300);
            foreach (var want in new[] { "door", "window" })
            {
                var (ok, desc) = PcWallMatch(want);
                PcJudge(ok, $"F12 動かした後 {desc}");
            }
            var win = _scene.StageSet?.Mounts.GetValueOrDefault("window");
            // The window's base is expected at the 1.0 m sill, with the hole bottom 0.02 m higher
            // at 1.02 m.
            PcJudge(win != null && MathF.Abs(win.Placed.BaseYM - 1.0f) < 0.001f && MathF.Abs(win.Hole.BottomM - 1.02f) < 0.001f,
                $"F12 窓の高さ：下端 {win?.Placed.BaseYM:0.000}m・穴 {win?.Hole.BottomM:0.000}〜{win?.Hole.TopM:0.000}m");

            // ── F13：蝶番と開く向き ──
            SelectPlan(FloorPlan.PropId("door"));
            // Covers every hinge and swing combination once, and checks each in both views.
            var pairs = new[] { ("left", "in"), ("right", "in"), ("left", "out"), ("right", "out") };
            foreach (var (hinge, swing) in pairs)
            {
                SetWallOption("hinge", hinge);
                SetWallOption("swing", swing);
                await FloorPlanPhotoSaveAsync(dir, $"dw2_{hinge}_{swing}_plan");
                await SetPlanModeAsync(false);
                var m = _scene.StageSet!.Mounts["door"];
                // Opens the door to 60° for the 3D image only; the geometric check below
                // recomputes the swing itself.
                _scene.StageSet.SetDoorOpen("door", 60f);
                await PcShot(dir, $"dw2_{hinge}_{swing}_3d_open60");
                await SetPlanModeAsync(true);
                await Task.Delay(200);
                var (ok, desc) = PcWallMatch("door");
                // f runs from the pivot to the free edge; a is 60° in radians (about 1.047) with
                // the sign taken from OpenSign.
                var f = m.FreeEdge!.Value - m.Pivot!.Value;
                var a = m.OpenSign * 60f * MathF.PI / 180f;
                // Rotates f by a and adds it to the pivot; e.g. f (1,0) with a +60° gives the
                // offset (0.5,-0.866).
                var tip = m.Pivot.Value + new Vector2(f.X * MathF.Cos(a) + f.Y * MathF.Sin(a), -f.X * MathF.Sin(a) + f.Y * MathF.Cos(a));
                // The signed distance of the swung tip from the mount centre along Inward; a
                // positive value lies toward the room.
                var x0 = Vector2.Dot(tip - m.Center, m.Inward);
                // "in" needs the tip past PlanCopyShiftM on the inward side, while "out" needs it
                // more than 0.3 m outside.
                var openIn = swing == "in" ? x0 > PlanCopyShiftM : x0 < -0.3f;
                PcJudge(ok && PcHingeSide(m) == hinge && openIn,
                    $"F13 蝶番 {hinge}・{swing}：蝶番は {PcHingeSide(m)}・60° で部屋の中へ {x0:+0.00;-0.00}m／{desc}");
            }

            // ── F14：部屋の大きさを変えても付いた物は壁に残る ──
            foreach (var (w, l) in new[] { (3f, 3f), (8f, 6f) })
            {
                SelectPlan("room");
                // Room sizes are set through the room selection, once shrinking to 3×3 m and once
                // growing to 8×6 m.
                SetRoomSize(w, l);
                await FloorPlanPhotoSaveAsync(dir, $"dw3_room{w}x{l}_plan");
                await SetPlanModeAsync(false);
                await PcShot(dir, $"dw3_room{w}x{l}_3d");
                await SetPlanModeAsync(true);
                await Task.Delay(200);
                foreach (var key in new[] { "door", "window" })
                {
                    var (ok, desc) = PcWallMatch(key);
                    var m = _scene.StageSet!.Mounts[key];
                    // Walls on ±z run along the width w and the others along the length l.
                    var along = m.Hole.Wall is "+z" or "-z" ? w : l;
                    // The hole must fit within half the wall length each side; in the 3×3 room
                    // that is ±1.5 m, so the window at along 1.0 m needs AlongMax ≤ 1.5.
                    var inside = m.Hole.AlongMin >= -along / 2f && m.Hole.AlongMax <= along / 2f;
                    PcJudge(ok && inside, string.Format(Inv, "F14 部屋 {0}×{1}m：穴 {2:0.000}〜{3:0.000}m が壁（±{4:0.00}m）の中 {5}／{6}",
                        w, l, m.Hole.AlongMin, m.Hole.AlongMax, along / 2f, inside, desc));
                }
            }

            // ── F15：壁に付く物を持ったまま開き直す ──
            await SetPlanModeAsync(false);
            // Snapshot of the mounts before saving, used as the expected values after reopening.
            var want0 = _scene.StageSet!.Mounts.ToDictionary(x => x.Key, x => x.Value);
            // If the save click assigns _uiTask, the await waits for that work; otherwise it
            // completes at once.
            _uiTask = Task.CompletedTask;
            ((IButtonController)SaveSceneButton).SendClicked();
            await _uiTask;

            var text = await File.ReadAllTextAsync(SceneFilePath(PlanDoorScene));
            // Comments in the saved JSON are skipped, and the logged text is empty when there is
            // no set_overrides node.
            var node = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            PcLog("F15 保存した set_overrides：" + node!["set_overrides"]?.ToJsonString());

            if (!await OpenSceneAsync(PlanDoorScene))
            {
                PcLog("NG 開き直せない：" + StatusLabel.Text);
                return;
            }
            OnStopClicked(null, EventArgs.Empty);
            await Task.Delay(1200);
            foreach (var (key, m0) in want0)
            {
                var m = _scene.StageSet?.Mounts.GetValueOrDefault(key);
                // A mount passes when its hole compares equal, its XZ position is within 1 mm, its
                // normalized yaw difference is under 0.1°, and hinge and swing are unchanged.
                PcJudge(m != null && m.Hole == m0.Hole
                    && Vector2.Distance(new Vector2(m.Placed.XM, m.Placed.ZM), new Vector2(m0.Placed.XM, m0.Placed.ZM)) < 0.001f
                    && MathF.Abs(NormalizeYaw(m.Placed.YawDeg - m0.Placed.YawDeg)) < 0.1f
                    && m.Placed.Hinge == m0.Placed.Hinge && m.Placed.Swing == m0.Placed.Swing,
                    string.Format(Inv, "F15 開き直した {0}：壁 {1} 沿う {2:0.000}m・蝶番 {3}・{4}（保存の前 壁 {5} 沿う {6:0.000}m・{7}・{8}）",
                        key, m?.Hole.Wall, m?.Placed.AlongM, m?.Placed.Hinge, m?.Placed.Swing, m0.Hole.Wall, m0.Placed.AlongM, m0.Placed.Hinge, m0.Placed.Swing));
            }
            ShowTab("set");
            await SetPlanModeAsync(true);
            await Task.Delay(300);
            foreach (var want in new[] { "door", "window" })
            {
                var (ok, desc) = PcWallMatch(want);
                PcJudge(ok, $"F15 開き直した平面図 {desc}");
            }
            await SetPlanModeAsync(false);

            // ── F16：壁の無いセットでエラーが出ない ──
            if (!await OpenSceneAsync(PlanDoorOpenScene))
            {
                PcLog("NG 壁の無い場面を開けない：" + StatusLabel.Text);
                return;
            }
            OnStopClicked(null, EventArgs.Empty);
            ShowTab("set");
            await Task.Delay(1200);
            var mounts = _scene.StageSet?.Mounts;
            // In the wallless set, both mounts must still be built and every hole must report no
            // wall.
            PcJudge(_scene.StageSet != null && mounts != null && mounts.Count == 2 && mounts.Values.All(m => m.Hole.Wall == null),
                $"F16 壁の無いセット：組めた {_scene.StageSet != null}・壁に付く物 {mounts?.Count}（穴の壁 {string.Join(",", mounts?.Values.Select(m => m.Hole.Wall ?? "なし") ?? [])}）・部品 {_scene.StageSet?.Parts.Count}");
            await PcShot(dir, "dw4_open_3d");
            await SetPlanModeAsync(true);
            await Task.Delay(300);
            await FloorPlanPhotoSaveAsync(dir, "dw4_open_plan");
            var pl = _plan?.Props.FirstOrDefault(p => p.Key == "door");
            // A non-null Locked marks the plan door as view-only, and its text is logged.
            PcJudge(pl != null && pl.Locked != null, $"F16 平面図のドアは見るだけ：{pl?.Locked ?? "動かせる"}");
            await SetPlanModeAsync(false);
        }
        catch (Exception ex)
        {
            PcLog($"NG 例外：{ex}");
        }
        finally
        {
            // Leaves plan view if an early return or an exception left it open.
            if (_planShown) await SetPlanModeAsync(false);
            foreach (var name in new[] { PlanDoorScene, PlanDoorOpenScene })
            {
                try
                {
                    // Deletes the whole folder that holds each scene file; a failure is logged and
                    // does not stop the other deletion.
                    var dir2 = Path.GetDirectoryName(SceneFilePath(name))!;
                    if (Directory.Exists(dir2)) Directory.Delete(dir2, true);
                }
                catch (Exception ex) { PcLog($"確かめ用の場面 {name} を消せない：{ex.Message}"); }
            }
            // Logged whether or not the deletions succeeded.
            PcLog("確かめ用の場面 plan_door_check・plan_door_check_open を消した");
            PcLog("===== 終わり =====");
        }
    }
}
