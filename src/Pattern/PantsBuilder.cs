/*
 * Builds a rest-shape mesh for trousers by wrapping four pattern panels (front and back, left and
 * right) around body cross-sections. RowHeightsM gives each grid row a height, and PatternUvGrid
 * spreads each row's pattern span over evenly spaced columns. For each row, Build finds the
 * nearest body loop and offsets it so its perimeter equals the summed panel widths. It then walks
 * that ring by arc length to place each column. The four placed grids are welded into shared
 * vertices, triangulated, pinned along the top row and checked for vertices inside the raw body
 * outline, with the results gathered into a text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// ズボンの型紙(PantsDraft)を体の断面に巻き付け、前後左右4枚の格子からなる3D形状を作る。
/// 行は裾から股下までが脚（脚の断面）、股下からウエストまでが体幹（胴の断面）。
/// </summary>
public static class PantsBuilder
{
    public const int DefaultLegRows = 26;
    public const int DefaultRiseRows = 14;
    public const int DefaultCols = 16;
    public const double StartClearanceM = 0.002;

    /// <summary>
    /// 行ごとの高さ（前, 後）。0..legRows は裾から股下、その上はウエストまで。
    /// </summary>
    public static (double[] Left, double[] Right) RowHeightsM(PantsDraft draft, int legRows = DefaultLegRows, int riseRows = DefaultRiseRows)
    {
        var n = legRows + riseRows + 1;
        var h = new double[n]; var hR = new double[n];
        var ankleZ = draft.Front.OutlineM[0].Y;
        var waistZ = draft.Back.OutlineM[0].Y;
        // Leg rows are the same in both arrays, spaced evenly from HemYM to CrotchYM; with legRows
        // 26, row 13 sits halfway.
        for (var i = 0; i <= legRows; i++)
        {
            var t = (double)i / legRows;
            h[i] = hR[i] = draft.HemYM + t * (draft.CrotchYM - draft.HemYM);
        }
        // Starts at 1 because row legRows already holds CrotchYM. The first array (used for front
        // panels in Build) rises to the Y of the front outline's first point and the second to the
        // back outline's first point, so the two top rows can differ.
        for (var i = 1; i <= riseRows; i++)
        {
            var t = (double)i / riseRows;
            h[legRows + i] = draft.CrotchYM + t * (ankleZ - draft.CrotchYM);
            hR[legRows + i] = draft.CrotchYM + t * (waistZ - draft.CrotchYM);
        }
        return (h, hR);
    }

    /// <summary>1枚のパネルを格子状にUV化する格子。[行,列] = (幅側m, 高さm)。</summary>
    public static (double U, double V)[,] PatternUvGrid(PantsPanel panel, IReadOnlyList<double> rowHeightsM, int cols)
    {
        // Columns split each row's span evenly: with cols 16 and a span of 0.10..0.30, column 4
        // gets U 0.15.
        var uv = new (double U, double V)[rowHeightsM.Count, cols + 1];
        for (var i = 0; i < rowHeightsM.Count; i++)
        {
            var v = rowHeightsM[i];
            var (start, end) = panel.SpanAtV(v);
            for (var j = 0; j <= cols; j++)
                uv[i, j] = (start + (end - start) * j / cols, v);
        }
        return uv;
    }

    public static PantsRestShape Build(PantsDraft draft, BasicTorsoFile body, int legRows = DefaultLegRows, int riseRows = DefaultRiseRows, int cols = DefaultCols)
    {
        var legSections = body.LegCrossSections;
        if (legSections is null || legSections.Count == 0)
            throw new InvalidOperationException("基準トルソに脚の断面がありません。");
        // Rows 0..crotch (crotch = legRows) wrap one leg; the rows above wrap the torso, where a
        // single ring carries both sides.
        var rows = legRows + riseRows + 1;
        var crotch = legRows;
        var (hL, hR) = RowHeightsM(draft, legRows, riseRows);
        var uvFront = PatternUvGrid(draft.Front, hL, cols);
        var uvBack = PatternUvGrid(draft.Back, hR, cols);

        // ヒップより下は凸包、上は輪郭そのものを当てる
        var torso = body.CrossSections.Select(s => (z: s.ZMeters(body.WarpAnchors),
            loop: ToLoopM(s.ZMeters(body.WarpAnchors) <= draft.HipYM + 1e-9 ? s.ConvexHullPtsCm : s.LoopPtsCm)))
            .Where(s => s.loop.Length >= 3).OrderBy(s => s.z).ToArray();
        var ankle = body.WarpAnchors.AnkleYCm;
        var neck = body.WarpAnchors.NeckYCm;
        // Leg sections that share a T value form one height: T = 0 gives the ankle anchor and T =
        // 1 the neck anchor, and dividing by 100 turns cm into metres. Groups missing an L or R
        // section are dropped.
        var legs = legSections.GroupBy(s => s.T)
            .Select(g => (z: (ankle + g.Key * (neck - ankle)) / 100, L: g.FirstOrDefault(s => s.Side == "L"), R: g.FirstOrDefault(s => s.Side == "R")))
            .Where(g => g.L is not null && g.R is not null).OrderBy(g => g.z).ToArray();

        // Each grid holds one placed point per (row, column): the first coordinate is X and the
        // second the body's Y, and the row height is added later as Z.
        var sides = new[] { "front_L", "back_L", "front_R", "back_R" };
        var placed = sides.ToDictionary(k => k, _ => new (double U, double V)[rows, cols + 1], StringComparer.Ordinal);

        var maxArcDiff = 0.0; var minOffset = double.MaxValue; var reachable = 0;
        var anomalyRows = new List<string>();
        foreach (var side in sides)
        {
            var front = side.StartsWith("front", StringComparison.Ordinal);
            // sideSign is +1 for left and -1 for right; it picks the leg loop and mirrors the
            // start azimuth and the sweep direction.
            var sideSign = side.EndsWith("_L", StringComparison.Ordinal) ? 1 : -1;
            // 輪の周長はこの面の幅と反対側の面の幅の和（体幹の行は左右あわせて2倍）
            var otherPanel = front ? draft.Back : draft.Front;
            var rowH = front ? hL : hR;
            var otherH = front ? hR : hL;
            var uv = front ? uvFront : uvBack;
            var outGrid = placed[side];
            for (var i = 0; i < rows; i++)
            {
                var height = rowH[i];
                var loopBot = uv[i, 0].U;
                var half = uv[i, cols].U - loopBot;
                var otherWidth = otherPanel.WidthAtV(otherH[i]);
                var isLeg = i <= crotch;
                // A leg ring is one front plus one back width, and a torso ring goes round both
                // sides, so it is twice that: front 0.22 m and back 0.26 m give 0.48 m at a leg
                // row and 0.96 m at a torso row.
                var target = isLeg ? half + otherWidth : 2 * (half + otherWidth);
                var loop = isLeg ? NearestLegLoop(legs, height, sideSign) : NearestTorsoLoop(torso, height);
                var profile = BodyRadiusProfile.FromLoop(loop);
                // delta is the offset added to every radius so the ring's perimeter meets the
                // target; limited means even the smallest offset is too long, so the pattern is
                // narrower than the body here. Only the first four such rows are described.
                var (delta, limited) = SolveOffsetForPerimeter(profile, target);
                if (limited)
                {
                    reachable++;
                    if (anomalyRows.Count < 4) anomalyRows.Add($"{side} 行{i}(高さ{height * 100:F1}cm) 型紙{target * 100:F1}cm 体{BodyRadiusProfile.PerimeterM(loop) * 100:F1}cm");
                }
                minOffset = Math.Min(minOffset, delta);
                // RingPoint puts azimuth 0 at center Y + r with x = center X + r·sin, so leg rows
                // start at center X − sideSign·r. Torso fronts start at 0 and backs at ±π; with
                // opposite sweeps, both left panels head toward +X and both right panels toward
                // −X.
                var startAzimuth = isLeg ? sideSign * -Math.PI / 2 : front ? 0 : sideSign * Math.PI;
                var sweep = front ? sideSign : -sideSign;
                var ring = SampleRing(profile, delta);
                var a0 = ArcAtAzimuth(ring, startAzimuth);
                var measured = 0.0;
                var prev = (0.0, 0.0);
                for (var j = 0; j <= cols; j++)
                {
                    // Each column lands at an arc distance from the start equal to its pattern
                    // offset U − loopBot, so the ring's arc length reproduces the pattern width;
                    // PointAtArc wraps past the ring's seam.
                    var q = PointAtArc(ring, a0 + sweep * (uv[i, j].U - loopBot));
                    if (j > 0) measured += Math.Sqrt((q.Item1 - prev.Item1) * (q.Item1 - prev.Item1) + (q.Item2 - prev.Item2) * (q.Item2 - prev.Item2));
                    prev = q;
                    outGrid[i, j] = q;
                }
                maxArcDiff = Math.Max(maxArcDiff, Math.Abs(measured - half));
            }
        }
        // 股の付け根の頂点は左右の前の中点で1点にまとめる
        var crotchL = placed["front_L"][crotch, 0];
        var crotchR = placed["front_R"][crotch, 0];
        // All four grids receive the same point at [crotch, 0]. Front and back heights both equal
        // CrotchYM on that row, so welding merges them into a single vertex.
        var joined = ((crotchL.U + crotchR.U) * 0.5, (crotchL.V + crotchR.V) * 0.5);
        foreach (var grid in placed.Values) grid[crotch, 0] = joined;

        var verts = new List<Vec3>();
        var weldMap = new Dictionary<(long, long, long), int>();
        int Weld(Vec3 v)
        {
            // 0.05mm刻みで同じ位置の頂点を束ねる
            var key = ((long)Math.Round(v.X * 20000), (long)Math.Round(v.Y * 20000), (long)Math.Round(v.Z * 20000));
            if (weldMap.TryGetValue(key, out var found)) return found;
            weldMap[key] = verts.Count; verts.Add(v); return weldMap[key];
        }
        var byName = new Dictionary<string, int[,]>(StringComparer.Ordinal);
        foreach (var name in new[] { "front_L", "back_L", "front_R", "back_R" })
        {
            var rowH = name.StartsWith("front") ? hL : hR;
            var uv = placed[name];
            var idx = new int[rows, cols + 1];
            for (var i = 0; i < rows; i++)
                for (var j = 0; j <= cols; j++)
                    idx[i, j] = Weld(new Vec3(uv[i, j].U, uv[i, j].V, rowH[i]));
            byName[name] = idx;
        }
        var triangles = new List<int[]>(); var triSide = new List<string>();
        foreach (var name in new[] { "front_L", "back_L", "front_R", "back_R" })
        {
            var g = byName[name];
            var front = name.StartsWith("front");
            var sideSign = name.EndsWith("_L") ? 1 : -1;
            // Only the grids that sweep toward increasing azimuth (front_L, back_R) get the
            // reversed order, so all four panels wind alike despite their opposite sweeps.
            var outward = (front ? sideSign : -sideSign) > 0;
            for (var i = 0; i + 1 < rows; i++)
                for (var j = 0; j + 1 < cols + 1; j++)
                {
                    var a = g[i, j]; var b = g[i, j + 1]; var c = g[i + 1, j + 1]; var d = g[i + 1, j];
                    // Each quad is split along a–c; a triangle is skipped when welding has made
                    // two of its corners the same index, as at the merged crotch point.
                    if (a != b && b != c && c != a) { triangles.Add(outward ? new[] { a, c, b } : new[] { a, b, c }); triSide.Add(name); }
                    if (a != c && c != d && d != a) { triangles.Add(outward ? new[] { a, d, c } : new[] { a, c, d }); triSide.Add(name); }
                }
        }
        // Distinct is needed because seams share welded vertices on the top row.
        var waistPins = byName.Values.SelectMany(g => Enumerable.Range(0, cols + 1).Select(j => g[rows - 1, j])).Distinct().ToArray();
        // 体の生の輪郭に対するめり込みを測る
        var intrudeM = 0.0; var intrudeAt = "";
        // Unlike the loops used for wrapping, this check uses the raw outline at every height and
        // never the convex hull.
        var hull = body.CrossSections.Select(s => (z: s.ZMeters(body.WarpAnchors), loop: ToLoopM(s.LoopPtsCm)))
            .Where(x => x.loop.Length >= 3).OrderBy(x => x.z).ToArray();
        foreach (var p in verts)
        {
            (double x, double y)[] loop;
            // Below the body crotch height, a vertex is tested against its side's leg loop, with X
            // ≥ 0 taken as left; above it, against the nearest raw torso outline. Only vertices
            // inside the loop count, and their depth is the distance to its edge.
            if (p.Z < draft.BodyCrotchYM)
                loop = NearestLegLoop(legs, p.Z, p.X >= 0 ? 1 : -1);
            else
            {
                if (hull.Length == 0) continue;
                loop = hull.OrderBy(x => Math.Abs(x.z - p.Z)).First().loop;
            }
            if (!PointInPolygon(loop, p.X, p.Y)) continue;
            var d = DistanceToPolygon(loop, p.X, p.Y);
            if (d > intrudeM) { intrudeM = d; intrudeAt = $"（高さ{p.Z * 100:F1}cm, X={p.X * 100:F1}, Y={p.Y * 100:F1}）"; }
        }
        var info = $"[ズボン3D] 格子 {rows}行×{cols + 1}列×4枚（股=行{crotch}）、頂点{verts.Count}（溶接前{rows * (cols + 1) * 4}）、三角形{triangles.Count}\n" +
            $"  ウエストのピン {waistPins.Length}点\n" +
            $"  型紙の幅と3Dの弧長の差 最大{maxArcDiff * 1000:F1}mm\n" +
            $"  体（生の輪郭）へのめり込み 最大{intrudeM * 100:F2}cm{intrudeAt}、リングの寄せ 最小{minOffset * 100:F2}cm"
            + (reachable > 0 ? $"、**型紙が体より細い行が{reachable}箇所**（縫い目が開く）: {string.Join(" / ", anomalyRows)}" : "");
        // Left and right entries share the same arrays because both sides come from one front and
        // one back pattern.
        var uvOut = new Dictionary<string, (double U, double V)[,]>(StringComparer.Ordinal)
            { ["front_L"] = uvFront, ["front_R"] = uvFront, ["back_L"] = uvBack, ["back_R"] = uvBack };
        return new PantsRestShape(verts.ToArray(), triangles.ToArray(), triSide.ToArray(), waistPins, byName, uvOut, rows, cols + 1, crotch, info);
    }

    private static (double, double)[] ToLoopM(double[][] ptsCm) =>
        Densify(ptsCm.Select(p => (p[0] / 100, p[1] / 100)).ToArray());

    /// <summary>輪郭の各辺を stepM 間隔で補間して点を増やす。</summary>
    private static (double, double)[] Densify((double, double)[] loop, double stepM = 0.005)
    {
        if (loop.Length < 3) return loop;
        var pts = new List<(double, double)>(loop.Length * 4);
        for (var i = 0; i < loop.Length; i++)
        {
            var p = loop[i]; var q = loop[(i + 1) % loop.Length];
            pts.Add(p);
            // Each edge, including the closing one, keeps its start point and adds n − 1 evenly
            // spaced points, where n = floor(length / stepM). A 12 mm edge at 5 mm gives n = 2 and
            // one midpoint; edges under 10 mm get none.
            var n = (int)(Math.Sqrt((q.Item1 - p.Item1) * (q.Item1 - p.Item1) + (q.Item2 - p.Item2) * (q.Item2 - p.Item2)) / stepM);
            for (var k = 1; k < n; k++)
            {
                var t = (double)k / n;
                pts.Add((p.Item1 + (q.Item1 - p.Item1) * t, p.Item2 + (q.Item2 - p.Item2) * t));
            }
        }
        return pts.ToArray();
    }

    /// <summary>
    /// S is the cumulative chord length at each sample in Pts, and Total is the full closed
    /// perimeter.
    /// </summary>
    private sealed record Ring((double x, double z)[] Pts, double[] S, double Total);

    private static Ring SampleRing(BodyRadiusProfile profile, double delta, int n = 720)
    {
        var pts = new (double, double)[n + 1];
        var s = new double[n + 1];
        for (var i = 0; i <= n; i++)
        {
            // Azimuth runs from −π to π inclusive, so the last sample repeats the first and S[n]
            // closes the loop.
            var az = -Math.PI + 2 * Math.PI * i / n;
            pts[i] = RingPoint(profile, az, delta);
            if (i > 0) s[i] = s[i - 1] + Math.Sqrt((pts[i].Item1 - pts[i - 1].Item1) * (pts[i].Item1 - pts[i - 1].Item1) + (pts[i].Item2 - pts[i - 1].Item2) * (pts[i].Item2 - pts[i - 1].Item2));
        }
        return new Ring(pts, s, s[n]);
    }

    private static double ArcAtAzimuth(Ring ring, double azimuth)
    {
        var z = azimuth;
        while (z < -Math.PI) z += 2 * Math.PI;
        while (z > Math.PI) z -= 2 * Math.PI;
        // The wrapped azimuth maps linearly onto the sample index: azimuth 0 with 721 points gives
        // f = 360 and the arc S[360]. The clamp lets azimuth π use the last segment with u = 1,
        // which returns Total.
        var f = (z + Math.PI) / (2 * Math.PI) * (ring.Pts.Length - 1);
        var i = Math.Clamp((int)f, 0, ring.Pts.Length - 2);
        var u = f - i;
        return ring.S[i] + (ring.S[i + 1] - ring.S[i]) * u;
    }

    private static (double x, double z) PointAtArc(Ring ring, double s)
    {
        var total = ring.Total;
        // Arc positions outside [0, Total) wrap around, so a negative position from a backward
        // sweep counts back from the end.
        var x = s % total;
        if (x < 0) x += total;
        var lo = 0; var hi = ring.S.Length - 1;
        // The search keeps S[lo] ≤ x < S[hi] until hi = lo + 1, then interpolates inside that
        // segment; a zero-length segment returns the lo point.
        while (lo + 1 < hi) { var mid = (lo + hi) / 2; if (ring.S[mid] <= x) lo = mid; else hi = mid; }
        var seg = ring.S[hi] - ring.S[lo];
        var u = seg > 1e-12 ? (x - ring.S[lo]) / seg : 0;
        return (ring.Pts[lo].Item1 + (ring.Pts[hi].Item1 - ring.Pts[lo].Item1) * u, ring.Pts[lo].Item2 + (ring.Pts[hi].Item2 - ring.Pts[lo].Item2) * u);
    }

    private static (double x, double z) RingPoint(BodyRadiusProfile profile, double azimuth, double delta)
    {
        var r = profile.RadiusAt(azimuth) + delta;
        var s = Math.Sin(azimuth); var c = Math.Cos(azimuth);
        return (profile.CenterXM + r * s, profile.CenterYM + r * c);
    }

    /// <summary>
    /// 輪の周長が目標になるオフセットを二分探索で求める。
    /// 最小のオフセットでも周長が目標以上なら、届かない印を付けて返す。
    /// </summary>
    private static (double delta, bool limited) SolveOffsetForPerimeter(BodyRadiusProfile profile, double targetM)
    {
        // Each probe samples a full 720-segment ring, so one solve costs 41 samplings. The
        // bisection relies on the perimeter growing with the offset.
        double Perimeter(double f) => SampleRing(profile, f).Total;
        var lo = -0.05; var hi = 0.3;
        // If the ring at −5 cm already reaches the target, the lowest offset is returned with the
        // flag set. A target beyond the ring at +30 cm ends near 0.3 without the flag.
        if (Perimeter(lo) >= targetM) return (lo, true);
        // Forty halvings shrink the 0.35 m bracket to about 3e-13 m.
        for (var iter = 0; iter < 40; iter++)
        {
            var mid = 0.5 * (lo + hi);
            if (Perimeter(mid) < targetM) lo = mid; else hi = mid;
        }
        return (0.5 * (lo + hi), false);
    }

    /// <summary>点が輪郭の内側にあるか。</summary>
    private static bool PointInPolygon((double x, double y)[] loop, double x, double y)
    {
        var inside = false;
        // Even-odd ray cast toward +x: each edge that straddles y and crosses to the right of the
        // point flips the result. The straddle test keeps the division's denominator non-zero.
        for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
            if ((loop[i].y > y) != (loop[j].y > y) &&
                x < (loop[j].x - loop[i].x) * (y - loop[i].y) / (loop[j].y - loop[i].y) + loop[i].x)
                inside = !inside;
        return inside;
    }

    private static double DistanceToPolygon((double x, double y)[] loop, double x, double y)
    {
        var best = double.MaxValue;
        for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
        {
            var (ax, ay) = loop[j]; var (bx, by) = loop[i];
            var dx = bx - ax; var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            // The point is projected onto each edge and clamped to its endpoints; zero-length
            // edges use their start point.
            var t = len2 > 1e-18 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len2, 0.0, 1.0) : 0.0;
            var (px, py) = (ax + dx * t - x, ay + dy * t - y);
            best = Math.Min(best, Math.Sqrt(px * px + py * py));
        }
        return best;
    }

    /// <summary>
    /// First throws on an empty list, so Build needs at least one torso section with three or more
    /// points.
    /// </summary>
    private static (double x, double y)[] NearestTorsoLoop(IReadOnlyList<(double z, (double x, double y)[] loop)> sections, double z) =>
        sections.OrderBy(s => Math.Abs(s.z - z)).First().loop;

    private static (double x, double y)[] NearestLegLoop(IReadOnlyList<(double z, LegCrossSection L, LegCrossSection R)> sections, double z, int sideSign)
    {
        // The nearest pair is chosen by height, and the chosen side's loop is converted and
        // densified again on every call.
        var s = sections.OrderBy(x => Math.Abs(x.z - z)).First();
        return ToLoopM((sideSign > 0 ? s.L : s.R).LoopPtsCm);
    }
}
