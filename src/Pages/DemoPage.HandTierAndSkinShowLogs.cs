/*
 * Diagnostic helpers for the demo page that measure how garment vertices sit against the body and
 * how much skin the camera sees, writing tagged lines to the log. HandTierNote finds body vertices
 * whose strongest skin weight belongs to a hand or forearm bone. It then reports, per live
 * garment, which tier and trim vertices lie near those vertices and how deep they sit. SkirtGapLog
 * and SkinShowLog rebuild the main camera's pose, field of view and aspect, and pass them to the
 * scene's screen diagnostics for the main avatar and crowd members. Both share _skinShowSeen, a
 * per-person set of body vertex indices. SkinShowWhyAsync, gated by environment variables, runs
 * these logs in order once the initial dressing work settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>手の近くにある段・縁飾りの頂点が体の中に入っていないかの要約（衣装ごと）</summary>
    private string HandTierNote()
    {
        // 手の頂点は肌の重みの最も大きい骨の名前で判定する
        var lp = _scene.LivePlan;
        // Returns null, not an empty string, when no plan, pose or skin is loaded.
        if (lp == null || _scene.BodyPose == null || _scene.BodySkin == null) return null;
        var handRe = new System.Text.RegularExpressions.Regex(
            @"^(Lower_arm|Wrist|Hand|Thumb|Index|Middle|Ring|Little|Palm)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Evaluate gives one posed position per body vertex; the skin arrays hold four bone slots
        // per vertex, so slot k of vertex v sits at v * 4 + k.
        var bodyPos = _scene.BodyPose.Evaluate();
        var handV = new List<int>();
        for (int v = 0; v < bodyPos.Length; v++)
        {
            // Picks the slot with the largest weight; strict greater-than keeps the earlier slot
            // on ties, e.g. weights 0.4, 0.4, 0.2, 0 choose slot 0.
            int best = 0;
            for (int k = 1; k < 4; k++)
                if (_scene.BodySkin.BoneWeights[v * 4 + k] > _scene.BodySkin.BoneWeights[v * 4 + best]) best = k;
            if (handRe.IsMatch(_scene.BodySkin.Bones[_scene.BodySkin.BoneIndices[v * 4 + best]].Name)) handV.Add(v);
        }
        // With no hand vertices, no garment vertex can count as near, so there is nothing to
        // report.
        if (handV.Count == 0) return null;
        var parts = new List<string>();
        foreach (var g in lp.Garments)
        {
            var tiers = g.Garment.Tiers;
            if (tiers == null || tiers.TierVertexCount == 0) continue;
            var p = _scene.LiveGarmentPositions(g.Id);
            if (p == null) continue;
            // LegReachRange is a half-open pair; an empty or inverted pair adds nothing below.
            var (reachFrom, reachTo) = tiers.LegReachRange;
            // 段と縁飾りの頂点に、脚の届く範囲の頂点を足して調べる
            var tierChecked = System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Range(tiers.BaseCount, tiers.TierVertexCount),
                reachTo > reachFrom
                    ? System.Linq.Enumerable.Range(reachFrom, reachTo - reachFrom)
                    : System.Linq.Enumerable.Empty<int>()).ToArray();
            // Garment positions are flat x, y, z triples, and X is negated before measuring, the
            // same flip this file applies before every MeasureSigned call.
            var ts = new Vector3[tierChecked.Length];
            for (int q = 0; q < tierChecked.Length; q++)
            {
                int i = tierChecked[q];
                ts[q] = new Vector3(-p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
            }
            var tSgn = _scene.MeasureSigned(ts);
            // If measuring fails for any garment, the whole note becomes null, including parts
            // already built for earlier garments.
            if (tSgn == null) return null;
            // worst is an index into tierChecked and ts, not a garment vertex number; minDepth
            // covers near points only.
            int near = 0, deep = 0, worst = -1; double minDepth = double.PositiveInfinity; string worstBone = "";
            var puffDiag = NorroRia.Bake.LightGarments.PuffDiag;
            // deepList exists only when the PuffDiag flag is on, and collects (checked index,
            // nearest hand vertex) pairs whose signed distance is negative.
            var deepList = puffDiag ? new List<(int, int)>() : null;
            for (int q = 0; q < tierChecked.Length; q++)
            {
                float d2 = float.MaxValue; int bv = -1;
                foreach (var v in handV)
                {
                    float dd = Utilities.ScalarVector3.DistanceSquared(bodyPos[v], ts[q]);
                    if (dd < d2) { d2 = dd; bv = v; }
                }
                // A squared distance above 9 means the nearest hand vertex is more than 3 units
                // away.
                if (d2 > 9f) continue;
                // 手の頂点より近い体の頂点が手以外の骨に付いているなら、手の近くとは数えない
                bool closerBody = false;
                // Only strictly closer body vertices matter, and the scan covers every body
                // vertex, so the cost grows with checked points times body size.
                for (int i2 = 0; i2 < bodyPos.Length && !closerBody; i2++)
                {
                    if (Utilities.ScalarVector3.DistanceSquared(bodyPos[i2], ts[q]) >= d2) continue;
                    int bw = 0;
                    for (int k = 1; k < 4; k++)
                        if (_scene.BodySkin.BoneWeights[i2 * 4 + k] > _scene.BodySkin.BoneWeights[i2 * 4 + bw]) bw = k;
                    if (!handRe.IsMatch(_scene.BodySkin.Bones[_scene.BodySkin.BoneIndices[i2 * 4 + bw]].Name)) closerBody = true;
                }
                if (closerBody) continue;
                near++;
                if (tSgn[q] < minDepth) minDepth = tSgn[q];
                if (deepList != null && tSgn[q] < 0) deepList.Add((q, bv));
                // Below -0.3 counts as inside; the recorded bone is the dominant bone of the
                // nearest hand vertex bv, not of the garment vertex.
                if (tSgn[q] < -0.3) { deep++; if (worst < 0 || tSgn[q] < tSgn[worst]) { worst = q;
                    int bw2 = 0;
                    for (int k = 1; k < 4; k++)
                        if (_scene.BodySkin.BoneWeights[bv * 4 + k] > _scene.BodySkin.BoneWeights[bv * 4 + bw2]) bw2 = k;
                    worstBone = $"{_scene.BodySkin.Bones[_scene.BodySkin.BoneIndices[bv * 4 + bw2]].Name}"; } }
            }
            string wN = "";
            if (worst >= 0)
            {
                int ti = tierChecked[worst];
                // Indices at or past TrimStart are trim vertices named by TrimOf, with a fixed
                // fallback label; earlier ones are tier vertices whose layer, row and column
                // arrays are indexed from BaseCount.
                string wr = ti >= tiers.TrimStart ? $"{tiers.TrimOf(ti)?.Name ?? "縁飾り"} #{ti}" : $"段{tiers.VertexLayer[ti - tiers.BaseCount]} 行{tiers.VertexRow[ti - tiers.BaseCount]} 列{tiers.VertexCol[ti - tiers.BaseCount]}";
                wN = $"・最深 {tSgn[worst]:0.00}cm（{wr}・相手の骨 {worstBone}）";
            }
            // near counts only points that passed both hand tests, while the total counts every
            // checked point; with no near points, the minimum prints as none.
            parts.Add(g.Id + " 手の近くの段・裾の縁飾りの頂点 " + near + "（" + tierChecked.Length + " 点のうち）・体の中 " + deep + " 点" + wN
                      + "・手の近くの最小の符号つき距離 " + (near > 0 ? minDepth.ToString("0.00") + "cm" : "なし"));
            if (deepList != null && deepList.Count > 0)
            {
                // 巻き数（体の内外）
                var wnd = _scene.MeasureWinding(deepList.Select(x => ts[x.Item1]).ToArray()) ?? new double[deepList.Count];
                // gIx is the garment's position in the plan, used by the evaluator queries below;
                // if MeasureWinding returns null, every winding prints as zero.
                int gIx = _scene.LivePlan.IndexOf(g.Id);
                var det = new List<string>();
                for (int q = 0; q < deepList.Count; q++)
                {
                    var (ti2, bv) = deepList[q];
                    // ti2 indexes tierChecked and ts, while gi is the garment vertex number;
                    // HandClearance is given the unflipped position straight from p.
                    int gi = tierChecked[ti2];
                    string tN = gi >= tiers.TrimStart ? (tiers.TrimOf(gi)?.Name ?? "縁飾り") : $"段{tiers.VertexLayer[gi - tiers.BaseCount]}r{tiers.VertexRow[gi - tiers.BaseCount]}c{tiers.VertexCol[gi - tiers.BaseCount]}";
                    int bwI = 0;
                    for (int k = 1; k < 4; k++)
                        if (_scene.BodySkin.BoneWeights[bv * 4 + k] > _scene.BodySkin.BoneWeights[bv * 4 + bwI]) bwI = k;
                    // 手のカプセルまでの距離
                    var row = _scene.LiveEval?.HandClearance(gIx, p[gi * 3], p[gi * 3 + 1], p[gi * 3 + 2]);
                    // 手の外へ戻したかの旗は段の頂点だけにある
                    bool? back = gi < tiers.TrimStart ? _scene.LiveEval?.TierHandMoved(gIx, gi - tiers.BaseCount) : null;
                    // Fields follow the header line's order; ? marks a missing evaluator, and -
                    // marks a trim vertex or an unavailable moved flag.
                    det.Add($"#{gi} {tN} {tSgn[ti2]:0.00} w{wnd[q]:0.00} 体#{bv} {_scene.BodySkin.Bones[_scene.BodySkin.BoneIndices[bv * 4 + bwI]].Name} {Utilities.ScalarVector3.Distance(bodyPos[bv], ts[ti2]):0.00} 殻{(row != null ? $"{row.Value.Item1:0.00} {row.Value.Item2} t{row.Value.Item3:0.00}" : "?")} 戻し{(back == null ? "-" : back.Value ? "1" : "0")}");
                }
                Log($"[HandDiag] {g.Id}：符号つき距離が負 {deepList.Count} 点（点ごと 番号 位置 距離 巻き数 体の頂点 骨 距離 殻の表面まで カプセル 軸の位置 手の外へ戻したか）");
                // Entries are logged five per line, joined by an ideographic space.
                for (int i = 0; i < det.Count; i += 5) Log("[HandDiag] " + string.Join("\u3000", det.Skip(i).Take(5)));
            }
        }
        // If no garment has tier data, the result is an empty string, not null.
        return string.Join("／", parts);
    }

    // 骨に向ける指定（太もも Thigh・下半身 Pelvis・尻 Hip・根 Root）
    static bool SkirtGapBone(string bone)
        => bone.StartsWith("Thigh", StringComparison.Ordinal)
        || bone.StartsWith("Pelvis", StringComparison.Ordinal)
        || bone.StartsWith("Hip", StringComparison.Ordinal)
        || bone.StartsWith("Root", StringComparison.Ordinal);

    // ラベル末尾の #番号 から頂点の位置（段・行・列）を書く
    static string RowNote(SceneAssembler sc, string label)
    {
        // Takes the number after the last #; a missing # or a non-numeric tail gives an empty
        // note.
        int at = label.LastIndexOf('#');
        if (at < 0 || !int.TryParse(label.Substring(at + 1), out int i)) return "";
        var lp = sc.LivePlan; if (lp == null) return "";
        foreach (var g in lp.Garments)
        {
            var tt = g.Garment.Tiers; if (tt == null) continue;
            // The first garment with tier data answers for every index at or past its BaseCount,
            // so later garments are never consulted for such indices.
            if (i >= tt.BaseCount) return i >= tt.TrimStart
                ? "(" + (tt.TrimOf(i)?.Name ?? "飾り") + ")"
                : $"(段{tt.VertexLayer[i - tt.BaseCount]}行{tt.VertexRow[i - tt.BaseCount]})";
            // Lower indices are looked up in the physics grid: position q gives row q / Cols and
            // column q % Cols, e.g. with 8 columns q = 19 is row 2, column 3.
            int q = Array.IndexOf(tt.Grid.PhysicsIndices, i);
            if (q >= 0) return $"(行{q / tt.Grid.Cols}列{q % tt.Grid.Cols})";
        }
        return "";
    }

    void SkirtGapLog(double t)
    {
        // A nonzero return from either bridge call means there is no camera pose, and nothing is
        // logged.
        if (RbfxBridge.NodeGetWorldPosition(MainCameraNodeHandle, out var camDiagP) != 0
            || RbfxBridge.NodeGetWorldRotation(MainCameraNodeHandle, out var camDiagR) != 0) return;
        // Aspect is set in layers: surface size or 1.5 first, then the viewport aspect, then
        // _frameAspectOverride, which wins last.
        float camAspect = Demo3DSurface.Width > 0 && Demo3DSurface.Height > 0
            ? (float)(Demo3DSurface.Width / Demo3DSurface.Height) : 1.5f;
        float fovDeg;
        // Falls back to 40 degrees when the query fails or returns 1 or less.
        fovDeg = RbfxBridge.CameraGetFov(MainCameraNodeHandle, out var camDiagFov) == 0 && camDiagFov > 1f
            ? camDiagFov : 40f;
        // Zoom narrows the view as fov = 2·atan(tan(fov/2)/zoom); e.g. 40° at zoom 2 gives about
        // 20.6°. A zoom within 1e-4 of 1 leaves the fov unchanged.
        if (RbfxBridge.CameraGetZoom(MainCameraNodeHandle, out var camDiagZoom) == 0 && camDiagZoom > 0f
            && MathF.Abs(camDiagZoom - 1f) > 1e-4f)
            fovDeg = 2f * MathF.Atan(MathF.Tan(fovDeg * MathF.PI / 360f) / camDiagZoom)
                     * 180f / MathF.PI;
        // 描画先の縦横比が取れればそれを使う
        if (RbfxBridge.CameraGetViewportAspect(MainCameraNodeHandle, out var camDiagAspect) == 0 && camDiagAspect > 0f)
            camAspect = camDiagAspect;
        if (_frameAspectOverride is float ovA) camAspect = ovA;
        // Width comes from the environment or defaults to 1920; height follows the aspect, e.g.
        // 1920 / 1.5 = 1280.
        int sgW = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_SKIRT_GAP_W"), out var sgwv) ? sgwv : 1920;
        int sgH = (int)MathF.Round(sgW / camAspect);
        // 主役と群衆の全員を調べる
        var skirtGapTargets = new[] { ("a1", _scene) }.Concat(_crowd.Select(c => (c.Id, c.Scene)));
        foreach (var (sgWho, sgMesh) in skirtGapTargets)
        {
            // SkirtGapBone is passed as the bone filter; a null result skips that person.
            var sgDiag = sgMesh.SkirtGapDiag(new Vector3(camDiagP.X, camDiagP.Y, camDiagP.Z),
                new Quaternion(camDiagR.X, camDiagR.Y, camDiagR.Z, camDiagR.W),
                fovDeg, camAspect, sgW, sgH, SkirtGapBone, 2f);
            if (sgDiag == null) continue;
            var sgD = sgDiag.Value;
            // Bone entries are sorted ordinally so their order is stable, and each prints as
            // name:first/second of its pair.
            string bones = string.Join(" ", sgD.Item5.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}:{kv.Value.Item1}/{kv.Value.Item2}"));
            var skin = sgMesh.BodySkin;
            string dropped = string.Join(" ", sgD.Item4.Take(5).Select(DroppedNote));
            // なぜ見えていたかを後で調べるため、三角形の頂点を覚えておく（指定したときだけ）
            if (SkirtGapWhy)
            {
                // The entry is created on first use and shared with SkinShowLog; it keeps the
                // scene together with a set of body vertex indices.
                if (!_skinShowSeen.TryGetValue(sgWho, out var sw)) _skinShowSeen[sgWho] = sw = (sgMesh, new HashSet<int>());
                // Only entries whose second field is at least 3 are kept; each adds the three
                // vertex indices of its triangle, read from skin.Indices at w.Item1 * 3 + k.
                foreach (var w in sgD.Item4.Where(x => x.Item2 >= 3)) for (int k = 0; k < 3; k++) sw.Item2.Add((int)skin.Indices[w.Item1 * 3 + k]);
            }
            // When the variable parses as a number, that vertex index is measured in every tiered
            // garment; the bounds check skips garments too small to hold it.
            if (int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_HANG_TRACEV"), out int tv))
            {
                var lpL = sgMesh.LivePlan;
                if (lpL != null) foreach (var g in lpL.Garments) { if (g.Garment.Tiers == null) continue;
                    var p = sgMesh.LiveGarmentPositions(g.Id);
                    if (p == null || tv * 3 + 2 >= p.Length) continue;
                    var sg = sgMesh.MeasureSigned(new[] { new Vector3(-p[tv * 3], p[tv * 3 + 1], p[tv * 3 + 2]) });
                    if (sg != null) Log($"[SkirtV] t={t:0.000} {sgWho} #{tv} 最後に書いた位置 ({p[tv*3]:0.00},{p[tv*3+1]:0.00},{p[tv*3+2]:0.00})・体まで {sg[0]:0.00}cm");
                }
            }
            // 裾の布の下の行が体の中に入っていないか
            if (SkirtGapCloth)
            {
                var lpCl = sgMesh.LivePlan;
                if (lpCl != null) foreach (var g in lpCl.Garments)
                {
                    var tt = g.Garment.Tiers; if (tt == null) continue;
                    var p = sgMesh.LiveGarmentPositions(g.Id);
                    if (p == null) continue;
                    var grid = tt.Grid;
                    var bottom = new Dictionary<int, int>();
                    // Maps each physics vertex to its grid row q / Cols; a vertex listed twice
                    // keeps the last row.
                    for (int q = 0; q < grid.PhysicsIndices.Length; q++) bottom[grid.PhysicsIndices[q]] = q / grid.Cols;
                    // Vertices are measured in ascending index order, and winVi ties each signed
                    // distance back to its vertex.
                    var winVi = bottom.Keys.OrderBy(v => v).ToArray();
                    var winPp = winVi.Select(v => new Vector3(-p[v * 3], p[v * 3 + 1], p[v * 3 + 2])).ToArray();
                    var winSgn = sgMesh.MeasureSigned(winPp);
                    if (winSgn != null)
                    {
                        int deepW = 0, worstW = 0;
                        var rowsW = new System.Collections.Generic.SortedDictionary<int, int>();
                        for (int i = 0; i < winSgn.Length; i++)
                        {
                            // Depths below -0.1 count as inside and are tallied per row in a
                            // sorted map, so rows print in ascending order; worstW tracks the
                            // minimum over all points, inside or not.
                            if (winSgn[i] < -0.1) { deepW++;
                                int ww = bottom[winVi[i]];
                                rowsW[ww] = rowsW.GetValueOrDefault(ww) + 1; }
                            if (winSgn[i] < winSgn[worstW]) worstW = i;
                        }
                        Log($"[SkirtCloth] t={t:0.000} {sgWho} 下の段 {winVi.Length} 点（行 {grid.Rows - 1} まで）のうち体の中（−0.1cm より深い）{deepW}・最深 {winSgn[worstW]:0.00}cm（#{winVi[worstW]} 行 {bottom[winVi[worstW]]}）・行ごと {string.Join(" ", rowsW.Select(kv => $"{kv.Key}:{kv.Value}"))}");
                    }
                }
            }
            // Written for every person with a result, after any optional cloth lines.
            Log($"[SkirtGap] t={t:0.000} {sgWho}（{sgW}×{sgH}・画角 {fovDeg:0.0}°）" +
                $"貫通 {sgD.Item1}・割れ目 {sgD.Item2}（裏も {sgD.Item3}）・囲み {sgD.Item6.Item1},{sgD.Item6.Item2}〜{sgD.Item6.Item3},{sgD.Item6.Item4}　" +
                $"骨 {bones}　{dropped}");
        }
    }

    /// <summary>
    /// Unlike SkirtGapLog, this uses a fixed 40-degree field of view with no zoom, no viewport
    /// aspect, and a width of 1280.
    /// </summary>
    void SkinShowLog(double t, SceneAssembler sc, string who)
    {
        var skin = sc.BodySkin; if (skin == null) return;
        if (RbfxBridge.NodeGetWorldPosition(MainCameraNodeHandle, out var camP) != 0
            || RbfxBridge.NodeGetWorldRotation(MainCameraNodeHandle, out var camR) != 0) return;
        float aspect = Demo3DSurface.Width > 0 && Demo3DSurface.Height > 0
            ? (float)(Demo3DSurface.Width / Demo3DSurface.Height) : 1.5f;
        // Height is truncated and kept at least 1, e.g. 1280 / 1.5 gives 853.
        int w = 1280, h = Math.Max(1, (int)(w / aspect));
        var d = sc.SkinShowDiag(new Vector3(camP.X, camP.Y, camP.Z),
            new Quaternion(camR.X, camR.Y, camR.Z, camR.W), 40f, aspect, w, h, 2f);
        if (d == null) return;
        // Ensures a seen-set exists for this person, although nothing is added to it here.
        if (!_skinShowSeen.TryGetValue(who, out var seen)) _skinShowSeen[who] = seen = (sc, new HashSet<int>());
        // At most twelve triangles are described through ShownNote, while the full count is still
        // logged.
        var fr = d.Value.Item2.Take(12).Select(ShownNote);
        Log($"[SkinShow] t={t:0.00} {who}：露出 {d.Value.Item1} 画素（{w}×{h}）・三角形 {d.Value.Item2.Count}・囲み x {d.Value.Item3.Item1:0.000}〜{d.Value.Item3.Item3:0.000} y {d.Value.Item3.Item2:0.000}〜{d.Value.Item3.Item4:0.000}　{string.Join(" ", fr)}");
    }

    // 肌の露出の記録（SKIN_SHOW_WHY=1 のときだけ）
    async Task SkinShowWhyAsync()
    {
        // Runs only when SKIN_SHOW_WHY parses to a nonzero number.
        if (!int.TryParse(Environment.GetEnvironmentVariable("SKIN_SHOW_WHY"), out var why) || why == 0) return;
        await Task.Delay(3000); // 仮着せの非同期を待つ
        // All logging runs on the main thread; task30Started is set in the same call as the t=0
        // log.
        await MainThread.InvokeOnMainThreadAsync(() => { task30Started = true; SkinShowLog(0, _scene, "a1"); });
        while (WorkInFlight) await Task.Delay(300);
        // After nothing is busy (polled every 300 ms), waits another 3 seconds before the t=2 log.
        await Task.Delay(3000);
        await MainThread.InvokeOnMainThreadAsync(() => SkinShowLog(2, _scene, "a1"));
        // Only crowd members e8 and e15 are logged; qq increments inside each awaited call, so
        // they get t=3 and t=4 in turn.
        int qq = 0; foreach (var c in _crowd.Where(c => c.Id is "e8" or "e15"))
            await MainThread.InvokeOnMainThreadAsync(() => SkinShowLog(3 + qq++, c.Scene, c.Id));
        // 切れ方の記録（SKIN_SHOW_CUT=1）：仮着せで張った徴を木端と切って読む
        if (int.TryParse(Environment.GetEnvironmentVariable("SKIN_SHOW_CUT"), out var cut) && cut != 0)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var (who, sc) in new[] { ("a1", _scene) }.Concat(_crowd.Select(c => (c.Id, c.Scene))))
                {
                    // HemClaim is asked for the range 0 to 1000000, and each key is logged with
                    // its claim and inward values.
                    var r = sc.HemClaim(0, 1000000);
                    Log($"[SkinClaim] {who} hem 出張る／省ける {string.Join(" ", r.Select(kv => $"{kv.Key}:{kv.Value.claim}/{kv.Value.inward}"))}");
                }
            });
        }
    }
}
