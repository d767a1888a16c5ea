/*
 * Runs a self-check on the room builder. It places a fixed table of furniture in the floor plan
 * and checks where each piece landed. The plan snapshot is then compared with the props built in
 * 3D, and the frame rate is logged and screenshots are saved. It then leaves the builder and
 * writes a saved scene, which it reopens through the work screen to check its prop set. Last, it
 * captures that room and deletes the written scene. Each step relies on the page state left by the
 * step before it, so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.Utilities;

namespace NorroRia.Pages
{
    public sealed partial class AssetHubPage
    {
        private async Task CheckFirstTwelveAsync(string dir)
        {
            // If the builder fails to open, the method returns without recording any pass or
            // failure.
            DemoPage? w = await OpenBuilderAsync("set:new:room_plain");
            if (w == null) return;

            w.PlanSelectForCheck("prop:chair");   // 椅子の飾りを消しておく
            w.PlanDelete();

            (string kind, float px, float py, string want)[] items = new[]
            {
                ("sofa",                  -0.6f,  1.45f, "floor"),
                ("frame_painting",        -0.6f,  1.95f, "wall:+z"),
                ("bookshelf",             1.6f,    1.5f, "floor"),
                ("floor_lamp",           -1.9f,    1.5f, "floor"),
                ("wall_clock",            2.45f,   0.2f, "wall:+x"),
                ("plant_large",           2f,    -1.4f, "floor"),
                ("sculpture_abstract",   -2,      -0.4f, "floor"),
                ("rug",                   0.6f,  -0.75f, "floor"),
                ("ikebana",               2,       0.6f, "floor"),
                ("vase_white",           -1.5f,    0.3f, "desk"),
                ("plant_small",          -1.25f,  0.3f, "desk"),
                ("bust_marble",          -0.95f,  0.3f, "desk"),
                ("vase_blue",            -0.7f,   0.3f, "desk"),
            };

            int ok = 0;
            foreach (var it in items)
            {
                string? id = Add(w, it.kind, it.px, it.py);
                // A failed Add skips the entry without counting it, so the total check below falls
                // short and fails.
                if (id == null) continue;
                // The turn and resize happen before the snapshot is read, so the check sees the
                // rug after these changes.
                if (it.kind == "rug") { w.PlanTurn(90f); w.PlanSetSize("small"); }
                var snap = w.PlanPropsMapForCheck();
                (float px, float py, float rotDeg, string? on) p = snap[id];
                string? wall = w.PlanWallForCheck(id);
                bool ok2;
                switch (it.want)
                {
                    case "desk":  ok2 = p.on == "desk/top"; break;
                    // A floor piece passes when it sits on no surface and lies within 0.6 of the
                    // requested point on each axis. For example, a sofa asked for at (-0.6, 1.45)
                    // still passes at (-0.2, 1.8).
                    case "floor": ok2 = p.on == null && MathF.Abs(p.px - it.px) < 0.6f
                                        && MathF.Abs(p.py - it.py) < 0.6f; break;
                    // Wall targets look like "wall:+z". Slicing from index 5 drops "wall:", so the
                    // result "+z" is compared with the wall the plan reports.
                    default:      ok2 = p.on == null && wall == it.want[5..]; break;
                }
                SOk(ok2, $"最初の 12：{it.kind} → {id}（{it.want}）：({p.px:0.00},{p.py:0.00}) {p.rotDeg:0}° 上 {p.on ?? "なし"}・壁 {wall ?? "なし"}");
                if (ok2) ok++;
            }
            SOk(ok == items.Length, $"最初の 12 を置いた：{ok}／{items.Length}");

            w.PlanSelectNone();             // 絨毯を選んだままだと絨毯の画になる
            await Task.Delay(800);
            await Shot(w, dir, "set_first12_plan");

            // This snapshot is taken while the plan is still open. It is the reference for both
            // the 3D comparison and the reopened room.
            Dictionary<string, (float px, float py, float rotDeg, string? on)> expect
                = w.PlanPropsMapForCheck();

            await w.PlanShowForCheckAsync(false); // 平面図を閉じて 3D を描かせる
            await Task.Delay(1500);

            Dictionary<string, (float px, float py, float rotDeg, string? on)> built
                = w.BuiltPropsForCheck();

            // A match needs the same id, position and rotation within 0.001, and the same
            // supporting surface. The check below also fails if 3D has extra props.
            int match = expect.Count(p => built.TryGetValue(p.Key, out var b)
                && MathF.Abs(b.px - p.Value.px) < 0.001f && MathF.Abs(b.py - p.Value.py) < 0.001f
                && MathF.Abs(b.rotDeg - p.Value.rotDeg) < 0.001f
                && b.on == p.Value.on);
            SOk(match == expect.Count && built.Count == expect.Count,
                $"最初の 12：平面図と 3D が同じ {match}／{expect.Count}（3D {built.Count}）・3D に戻すまで {w.PlanHideMsForCheck.LastOrDefault():0} ms");

            // This loop names each prop that is missing from 3D or has moved. Rotation or surface
            // mismatches show only in the match count above.
            foreach (var p in expect)
            {
                if (!built.TryGetValue(p.Key, out var b))
                {
                    SNg($"最初の 12：3D に {p.Key} が無い");
                    continue;
                }
                if (MathF.Abs(b.px - p.Value.px) > 0.001f || MathF.Abs(b.py - p.Value.py) > 0.001f)
                    SNg($"最初の 12：{p.Key} 平面図 ({p.Value.px:0.000},{p.Value.py:0.000}) と 3D ({b.px:0.000},{b.py:0.000})");
            }

            long fa = w.FramesForCheck;
            var swa = Stopwatch.StartNew();
            await Task.Delay(3000);
            // The frame rate is frames counted divided by elapsed seconds. For example, 180 frames
            // over 3.0 s logs 60.0 fps.
            Log($"[SetCheck] 最初の 12 を置いた部屋の刻み：{(w.FramesForCheck - fa) / swa.Elapsed.TotalSeconds:0.0} fps（3 秒）・{ProcessMemory.Describe()}");

            await Shot(w, dir, "set_first12_3d");
            byte[]? tw = await w.Capture3DWideForCheckAsync();
            if (tw != null)
            {
                await File.WriteAllBytesAsync(Path.Combine(dir, "set_first12_3d_wide.png"), tw);
                Log($"[SetCheck] 最初の 12 の 3D の画：set_first12_3d_wide.png {tw.Length / 1024} KB");
            }
            else SNg("最初の 12：3D の画を撮れない");

            // The static set name is set only while leaving the builder, then cleared so later
            // checks don't inherit it.
            DemoPage.MySetNameForCheck = "check";
            await BackFromBuilderAsync(w, "最初の 12");
            DemoPage.MySetNameForCheck = null;

            await DemoPage.WriteFirstTwelveCheckSceneAsync();

            // The timer starts before the work opens, so the logged seconds include loading and
            // the wait for built props.
            var swb = Stopwatch.StartNew();
            DemoPage? w2 = await OpenWorkAsync("first12_room");
            if (w2 != null)
            {
                await WaitAsync(() => w2.BuiltPropsForCheck().Count >= 14, 60);
                await Task.Delay(1500);
                var rm = w2.BuiltPropsForCheck();
                // The set check runs even if the wait timed out. It requires exactly 14 built
                // props and every id from the plan snapshot.
                bool sameSet = rm.Count == 14 && expect.Keys.All(rm.ContainsKey);
                SOk(sameSet, $"最初の 12 の作品を開いた：{swb.Elapsed.TotalSeconds:0.0} 秒・物 {rm.Count}（{string.Join(",", rm.Keys)}）");
                long fb = w2.FramesForCheck;
                var sw2 = Stopwatch.StartNew();
                await Task.Delay(3000);
                Log($"[SetCheck] 最初の 12 の作品の刻み：{(w2.FramesForCheck - fb) / sw2.Elapsed.TotalSeconds:0.0} fps（3 秒）・{ProcessMemory.Describe()}");

                byte[]? tw2 = await w2.Capture3DWideForCheckAsync();
                if (tw2 != null)
                {
                    await File.WriteAllBytesAsync(Path.Combine(dir, "set_first12_room.png"), tw2);
                    Log($"[SetCheck] 最初の 12 の部屋の画：set_first12_room.png {tw2.Length / 1024} KB");
                }
                else SNg("最初の 12：部屋の画を撮れない");

                // 作品画面を離す。直ちに戻ると作品画面を繋いだビューがまだ画面に
                // 出ているうちに繋ぎ替わり、ビューが空のまま残って `new` が出てこない。
                w2.PressBackHome();
                await WaitAsync(() => !Where.Contains("demo"), 20);
                await Task.Delay(1200);
                // 書き出した作品を消す（残ると次の起動で読みに行く）。
                try
                {
                    string? wd = Path.GetDirectoryName(DemoPage.ScenePathForCheck("first12_room"));
                    // Directory.Exists returns false for a null path. The folder is deleted
                    // recursively, and any error is swallowed so cleanup can't end the check.
                    if (Directory.Exists(wd)) Directory.Delete(wd, true);
                }
                catch { }
                // Go back to the assets page, then pause so it has time to show before the next
                // check.
                await Shell.Current.GoToAsync("//assets");
                await Task.Delay(1500);
            }
        }
    }
}
