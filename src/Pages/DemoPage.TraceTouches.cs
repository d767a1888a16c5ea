/*
 * Steps the player through every 1/30 s frame and, for frames inside the window w0..w1, poses the
 * body and evaluates its vertices. For each hand it finds the deepest signed gap between hand
 * vertices and the opposite-side triangles. It records that gap as a tab-separated row, together
 * with the active segments and whether they are meant to touch. Per-segment minima and hand
 * extents are keyed by the segment's index in the sorted list. The live frame loop is paused for
 * the whole scan and resumed afterwards.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;
using System.Numerics;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Returns null when the body pose or skin is missing; otherwise the PathCount built from the
    /// scan.
    /// </summary>
    async Task<PathCount?> TraceTouches(double w0, double w1)
    {
        var inv = CultureInfo.InvariantCulture;
        var pose = _scene.BodyPose;
        var skin = _scene.BodySkin;
        if (pose == null || skin is null)
        { Log("[Path] 体の網が無い"); return null; }
        var names = pose.RbfxBoneNames;
        int nv = pose.VertexCount;
        var idx = skin.Indices;
        // 各側の手の点（頂点）と、その手が触れる相手の三角形
        var sides = new[] { ("right", "_L"), ("left", "_R") }.Select(s =>
        {
            var (hand, tris) = HandAndTargets(skin, names, nv, idx, s.Item2);
            return (s.Item1, s.Item2, hand, tris);
        }).ToList();
        Log($"[Path] 体 {_scene.BodyTag}・頂点 {nv}：" + string.Join("・", sides.Select(s =>
            $"{s.Item1} 手の点 {s.hand.Length}・相手の三角形 {s.tris.Length}")));
        // 手の点ごとに、その点が属する三角の番号を表に起こす
        var incident = new Dictionary<int, List<int>>();
        var handIdx = sides.SelectMany(s => s.hand).ToHashSet();
        for (int k = 0; k + 2 < idx.Length; k += 3)
            for (int a = 0; a < 3; a++)
                if (handIdx.Contains((int)idx[k + a]))
                {
                    if (!incident.TryGetValue((int)idx[k + a], out var lst))
                        incident[(int)idx[k + a]] = lst = new List<int>();
                    lst.Add(k);
                }
        // Holds the start offset of every triangle, so the column grid covers the whole body; for
        // example, 9 indices give 0, 3, 6.
        int[] refs = Enumerable.Range(0, idx.Length / 3).Select(k => k * 3).ToArray();
        int disTotal = 0;
        var byDef = _motions.ToDictionary(m => m.Name, StringComparer.Ordinal);
        // Counts frames at 30 fps, including both ends; for example, a length of 2.0 s gives
        // floor(60)+1 = 61.
        int tot = (int)Math.Floor(_player.LengthSeconds / 0.03333333333333333) + 1;
        var rows = new List<string> { "t_s\tside\tdepth_cm\tvertex\tmotions\ttouch" };
        // A segment's position in this order is the k used as part of the armMin and armDo keys.
        var playing = _player.Segments.OrderBy(s => s.Layer).ThenBy(s => s.Start).ToList();
        var armMin = new Dictionary<(int, string), (double d, double t, int v)>();   // いちばん深い点
        var armDo = new Dictionary<(int, string), (Vector3 lo, Vector3 hi)>();        // 手の点の広がり
        var frameSrc = new ExportFrameSource(this);
        long tA = 0, tV = 0, tC = 0;
        int counted = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Stops the frame loop so only frameSrc drives the pose; the finally block restarts it
        // even if a step throws.
        PauseFrameLoop();
        try {
        for (int n = 0; n < tot; n++)
        {
            double tt = n * (1.0 / 30);
            // The 1e-9 tolerance keeps frames that land exactly on w0 or w1 despite rounding;
            // skipped frames are not counted.
            if (tt < w0 - 1e-9 || tt > w1 + 1e-9) continue;
            counted++;
            long a0 = System.Diagnostics.Stopwatch.GetTimestamp();
            frameSrc.Apply(tt);
            frameSrc.Tick(1.0 / 30);
            long a1 = System.Diagnostics.Stopwatch.GetTimestamp();
            var bv = pose.Evaluate();
            long a2 = System.Diagnostics.Stopwatch.GetTimestamp();
            // tA times Apply+Tick and tV times vertex evaluation; everything after a2 goes to tC.
            tA += a1 - a0; tV += a2 - a1;
            // Rebuilt every frame because it indexes this frame's vertex positions.
            var cols = new ColumnGrid(bv, idx, refs, 2f);
            // A segment is active with both ends inclusive; k keeps its index in playing.
            var segs = playing.Select((s, k) => (s, k)).Where(a =>
                a.s.Start <= tt && tt <= a.s.End).ToList();
            // 触れるはずの手
            var touchers = new HashSet<string>(StringComparer.Ordinal);
            // A mirrored segment swaps right and left; motions not found in byDef, or without
            // HandTouch, add no toucher.
            foreach (var (s, _) in segs)
                if (byDef.TryGetValue(s.Motion, out var m) && m.HandTouch != null)
                    foreach (var v in m.HandTouch)
                        touchers.Add(s.Mirror ? (v == "right" ? "left" : "right") : v);
            foreach (var sd in sides)
            {
                var G = new TriGrid(bv, idx, sd.tris, 3f);
                var near = new List<(int v, double r)>();
                foreach (int v in sd.hand)
                {
                    // Only hand vertices within 1 of a target triangle go on to the costlier
                    // signed-gap test.
                    double r = G.Nearest(bv[v], 1f);
                    if (r <= 1)
                        near.Add((v, r));
                }
                var signedD = new double[near.Count];
                int dis = 0;
                // Each iteration writes only its own slot of signedD, indexed like near.
                Parallel.For(0, near.Count, j =>
                {
                    signedD[j] = HandAnimationWindow.SignedGap(cols, bv[near[j].v],
                        HandAnimationWindow.Normal(bv, idx, near[j].v), 1f);
                });
                dis = near.Count(h => bv[h.v] is var p && (cols.Crossings(p.X, p.Y, p.Z, +1) != 0) != (cols.Crossings(p.X, p.Y, p.Z, -1) != 0));
                disTotal += dis;
                string dbgT = Environment.GetEnvironmentVariable("ATOI_PATH_DEBUG_T");
                // Runs only when the variable is set and this frame lies within half a frame (1/60
                // s) of the given time.
                if (dbgT != null && dbgT.Length > 0 && Math.Abs(tt - double.Parse(dbgT, CultureInfo.InvariantCulture)) < 1.0 / 60)
                {
                    var hits = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    foreach (int v in sd.hand)
                    {
                        var p = bv[v];
                        string k = $"{cols.Crossings(p.X, p.Y, p.Z + 0.2, +1)},{cols.Crossings(p.X, p.Y, p.Z - 0.2, -1)}";
                        hits[k] = hits.GetValueOrDefault(k) + 1;
                    }
                    Log($"[PathDbg] t={tt:0.000} {sd.Item1} 全部の手の点 {sd.hand.Length} の (+Z,−Z) の数：{string.Join("・", hits.Select(h => $"{h.Key}={h.Value}"))}");
                    Log($"[PathDbg] 近い点 {near.Count}（1cm 以内）、中と出た {signedD.Count(x => x < 0)}。例：" +
                        string.Join("・", near.Take(8).Select((h, j) => $"#{h.v}({h.r:0.00}→{signedD[j]:0.00})")));
                }
                // minimum と出た点
                double best = double.PositiveInfinity; int bestV = -1;
                // With no near vertices, best stays infinite and bestV stays -1, so no row or
                // minimum is recorded for this side.
                for (int j = 0; j < near.Count; j++)
                    if (signedD[j] < best) { best = signedD[j]; bestV = near[j].v; }
                // 手の点の広がり
                Vector3 lo = new(float.MaxValue); Vector3 hi = new(float.MinValue);
                // The extent spans every hand vertex, not only the near ones.
                foreach (int v in sd.hand) { lo = Vector3.Min(lo, bv[v]); hi = Vector3.Max(hi, bv[v]); }
                string who = string.Join("+", segs.Select(a => a.s.Motion + (a.s.Mirror ? "(反転)" : "")));
                // Sets the touch column to 1 when any active segment lists this side as a toucher.
                bool deadStart = touchers.Contains(sd.Item1);
                if (double.IsFinite(best))
                    rows.Add(string.Create(inv, $"{tt:0.000}\t{sd.Item1}\t{best:0.000}\t{bestV}\t{who}\t{(deadStart ? 1 : 0)}"));
                foreach (var (s, k) in segs)
                {
                    var key = (k, sd.Item1);
                    // Keeps the smallest gap over all frames for each segment and side, along with
                    // its time and vertex.
                    if (double.IsFinite(best) && (!armMin.TryGetValue(key, out var am) || best < am.d))
                        armMin[key] = (best, tt, bestV);
                    // The extent skips frames still in the segment's fade-in, while the minimum
                    // above includes them.
                    if (tt < s.Start + s.FadeIn - 1E-9) continue;
                    armDo[key] = armDo.TryGetValue(key, out var o) ? (Vector3.Min(o.lo, lo), Vector3.Max(o.hi, hi)) : (lo, hi);
                }
            }
            tC += System.Diagnostics.Stopwatch.GetTimestamp() - a2;
            // n counts every frame, including skipped ones, so this yields every 30
            // frames of the whole timeline.
            if (n % 30 == 0) await Task.Yield();
        }
        } finally { ResumeFrameLoop(); }   // ここだけ再生に戻す（正常な終りでも倒れるでも）
        // Converts ticks to milliseconds per counted frame; for example, tA equal to Frequency/2
        // over 10 frames gives 50 ms. It returns 0 when no frame was counted.
        double avg(long t) => counted > 0 ? t * 1000.0 / System.Diagnostics.Stopwatch.Frequency / counted : 0;
        Log(string.Create(inv, $"[Path] 時間：数えたコマ {counted}・計 {sw.Elapsed.TotalSeconds:0.00} 秒・1 コマ平均 Apply+Tick {avg(tA):0.00} ms・頂点 {avg(tV):0.00} ms・距離と巻き数 {avg(tC):0.00} ms"));
        return new PathCount(playing, armMin, armDo, rows, disTotal, tot, counted);
    }
}
