/*
 * Debug routines on the demo page drive the live scene and write evidence to disk or the log. The
 * sweep sets a full-body cut for each angle. For each time it then sets the shared clock, shoots a
 * plain frame, turns garment back tinting on, counts magenta pixels in a saved proof image, and
 * turns tinting off again. The snapshot helper forces a 16:9 frame aspect while it places a UI
 * camera and records poses. The skin report rebakes garment layers twice per actor and compares
 * the new hidden-triangle mask with the assembler's current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Bake;
using static NorroRia.Bake.LightGarments;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// 向きと時刻ごとに、普通の画と裏面を色付けした画を撮り、裏の画素がどれだけ増えるかを数える。
    /// 差の大きい画は小さく残し、最大・合計・撮れなかった数を返す。
    /// </summary>
    public async Task<(int worst, string note)> RunSighthideSearch(string shotDir, float[] azs, double[] times, IReadOnlyList<(string id, double t)>? worstTimes)
    {
        // The output folder must exist before any shot or small copy is written into it.
        Directory.CreateDirectory(shotDir);
        string source = RbfxHostPage.VisualProofPath;
        int total = 0, worst = 0, countLost = 0;
        string worstId = "-";

        (float, float, float) color(string id) => ColorFor(id, _primaryColors);
        foreach (float az in azs)
        {
            FrameCut("full_body", az, 0f);
            await Task.Delay(512);       // 設定が届いたあとに撮る
            foreach (double cut in times)
            {
                _clock = cut;
                await Task.Delay(200);
                // Names join time and angle with invariant formatting, so they read the same on
                // any locale; for example, time 3.5 and angle 90 give t03.5_az90.
                string view = "t" + cut.ToString("00.0", System.Globalization.CultureInfo.InvariantCulture)
                            + "_az" + az.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                string before = Path.Combine(shotDir, view + ".png");
                int? bBefore = await ProofVisibleAsync(before, true);

                // 裏面を色付けして撮り、差が大きいときだけ小さく残す
                int? cBefore = null;
                string cPath = Path.Combine(shotDir, view + "_back.png");
                // The finally block turns tinting off even if the save or count throws, so later
                // plain shots are not taken with tinted backs.
                try
                {
                    _scene.SetGarmentBackDebug(true, color);
                    await Task.Delay(150);
                    // The proof is read only when the native save returns zero and the file
                    // exists; otherwise cBefore stays null and the view counts as lost.
                    if ((int)RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() == 0 && File.Exists(source))
                    {
                        cBefore = NorroRia.Bake.GarmentMetrics.CountMagenta(source);
                        // A missing plain count is treated as zero here, so a tinted count of 80
                        // with no plain count still meets the 50 threshold and gets a small copy.
                        int d = (cBefore ?? 0) - (bBefore ?? 0);
                        if (d >= 50) SaveSmall(source, cPath);
                        // Deleting the proof keeps the next File.Exists check from passing on a
                        // stale image.
                        File.Delete(source);
                    }
                }
                finally
                {
                    _scene.SetGarmentBackDebug(false, color); await Task.Delay(100);
                }

                if (bBefore == null || cBefore == null) { countLost++; continue; }
                // Negative differences are clamped, so a view with 120 plain and 100 tinted pixels
                // adds nothing.
                int delta = Math.Max(0, cBefore.Value - bBefore.Value);
                total += delta;
                if (delta > worst) { worst = delta; worstId = view; }
            }
        }

        // Worst-time replays only take plain shots at every angle, and their results do not enter
        // the totals.
        foreach (var (id, t) in worstTimes ?? Array.Empty<(string, double)>())
        {
            foreach (float az in azs)
            {
                FrameCut("full_body", az, 0f);
                _clock = t;
                await Task.Delay(450);
                string file = Path.Combine(shotDir, $"w{id}_az{az.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}.png");
                await ProofVisibleAsync(file, true);
            }
        }
        await Task.Delay(150);

        // The frame count is times multiplied by angles, not the number actually measured; lost
        // views are reported separately and only when nonzero.
        string note = $"裏の画素 最大 {worst}（{worstId}）・合計 {total}・{times.Length * azs.Length} 画{(countLost > 0 ? $"・撮れなかった {countLost}" : "")}";
        return (worst, note);
    }

    /// <summary>
    /// 撮影の記録に、指定した UI 視点でのカメラの位置と、いくつかの時刻で計算した位置を加える。
    /// </summary>
    private async Task<JsonObject> UiViewSnapshotAsync(string? uiView)
    {
        // With no UI view the plain snapshot is returned without camera fields.
        if (uiView == null) return await ShootingSnapshotAsync();

        JsonObject snap = await ShootingSnapshotAsync();
        _frameAspectOverride = 16f / 9f;
        PlaceUiOrSceneCamera(uiView);
        var pose = CurrentPose();
        snap["camera_t0"] = new JsonArray(pose.Position.X, pose.Position.Y, pose.Position.Z,
                                          pose.Look.X, pose.Look.Y, pose.Look.Z);

        var calc = new JsonArray();
        var anchors = _camAnchors;
        // Without anchors, camera_calc is written as an empty array; otherwise each row holds the
        // listed time followed by position and look, seven numbers in all.
        if (anchors != null)
        {
            foreach (double t in new double[] { 0, 5, ReachChunkMs, 25 })
            {
                var cameraCut = new NorroRia.Motion.ScenePlayer.CameraCut(0d, null, null, uiView, null, 0d, null, null, false, null, 0d, null, null, null, null, null, null, 0d);
                SceneCamera.Pose p = SceneCamera.Resolve(cameraCut, 0d, anchors, _views, 16f / 9f, CurrentBackdrop());
                calc.Add(new JsonArray(t, p.Position.X, p.Position.Y, p.Position.Z, p.Look.X, p.Look.Y, p.Look.Z));
            }
        }
        snap["camera_calc"] = calc;
        snap["camera_cuts"] = new JsonArray("0 視点 " + uiView);
        _frameAspectOverride = null;
        _uiView = uiView;
        return snap;
    }

    /// <summary>
    /// 露出として見えた体の頂点について、衣服で隠れるかどうかの判定の理由を二通りの判定で書き出す。
    /// </summary>
    private async Task LogSkinWhyAsync()
    {
        foreach (var (actor, (assembler, verts)) in _skinShowSeen)
        {
            if (verts.Count == 0) continue;
            LivePlan? plan = assembler.LivePlan;
            if (plan == null) continue;
            var skin = assembler.BodySkin;
            if (skin == null) continue;
            // A comma-separated actor list in this variable limits the report; an unset or empty
            // value means every actor.
            string? only = Environment.GetEnvironmentVariable("EVSALIA_SKIN_WHY_ACTOR");
            if (!string.IsNullOrEmpty(only) && !only.Split(',').Contains(actor)) continue;

            // Only the lowest-numbered vertices, up to LoadFramesTail of them, go into the debug
            // variable, while the triangle checks below use the full seen set.
            List<int> sample = verts.OrderBy(v => v).Take(LoadFramesTail).ToList();
            foreach (bool noPuffRim in new[] { false, true })
            {
                // The variable is set just around the bake and explain calls and cleared right
                // after, so it holds the sample only during this pass.
                Environment.SetEnvironmentVariable("EVSALIA_DEBUG_BODYVERT", string.Join(",", sample));
                var layers = BakeLayers(plan.Garments.Select(g => g.Id), plan.APoseBakes(), plan, noPuffRim);
                var (hidden, why) = await Task.Run(() => BakeCheck.HiddenBody(skin, layers));
                Environment.SetEnvironmentVariable("EVSALIA_DEBUG_BODYVERT", null);

                int diff = 0;
                bool[]? current = assembler.HiddenBodyTriangles;
                // The difference is counted only when both masks have the same length; otherwise
                // it stays 0.
                if (current != null && current.Length == hidden.Length)
                {
                    for (int i = 0; i < current.Length; i++)
                    {
                        if (current[i] != hidden[i]) diff++;
                    }
                }

                var shown = new List<int>();
                // A triangle counts as shown only when all three of its corners are in the seen
                // set.
                for (int tri = 0; tri < skin.Indices.Length / 3; tri++)
                {
                    if (verts.Contains((int)skin.Indices[tri * 3])
                        && verts.Contains((int)skin.Indices[tri * 3 + 1])
                        && verts.Contains((int)skin.Indices[tri * 3 + 2]))
                    {
                        shown.Add(tri);
                    }
                }

                string label = noPuffRim ? "パフの付け根を縁としない" : "D8 の判定";
                Log($"[SkinWhy] {actor} {label}：頂点 {sample.Count} 個（{verts.Count} 個のうち）・露出に出た三角形 {shown.Count} のうち隠れる {shown.Count(tri => hidden[tri])}（{string.Join(",", shown.Where(tri => !hidden[tri]))} は隠れない）・いま使っている物との違い {diff}");
                string[] parts = why.Split('・');
                for (int s = 0; s < parts.Length; s += 20)
                {
                    Log($"[SkinWhy] {actor} {label} {s / 20 + 1}：{string.Join("・", parts.Skip(s).Take(20))}");
                }
            }
        }
    }
}
