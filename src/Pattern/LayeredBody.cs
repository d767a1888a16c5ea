/*
 * Enlarges a body's torso and leg cross-sections so no loop point sits inside the inner layer's
 * vertices at the same height and direction. Inflate runs GrowLoop on every section, rebuilds each
 * torso convex hull, and re-derives landmark circumferences and leg measurements from the new
 * loops. It returns a summary note. GrowLoop works per loop around its vertex centroid, matching
 * layer vertices by height band and azimuth window. TorsoVertexFilter selects which garment
 * vertices serve as that layer.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 下着に覆われた上の層の形で体の断面を内側から押し上げる。
/// </summary>
public static class LayeredBody
{
    /// <summary>層の頂点を断面と同じ高さとみなす上下の幅。</summary>
    public const double HeightBandM = 2.0 / 100.0;

    /// <summary>断面の頂点の方角から、層の頂点を拾う角度の窓。</summary>
    public const double AzimuthWindowRad = 0.18;

    /// <summary>
    /// 体を下着が覆った分だけ膨らませる。
    ///
    /// 返し値の<c>Note</c>は膨らませた断面と点の数をまとめた文。
    /// </summary>
    public static (BasicTorsoFile Torso, string Note) Inflate(BasicTorsoFile body, IReadOnlyList<Vec3> layerVerticesM,
                                                              double extraClearanceM = 0,
                                                              double? maxInflateZM = null)
    {
        // An empty layer returns the same body object unchanged.
        if (layerVerticesM.Count == 0)
        {
            return (body, "[LayeredBody] 内側の層が空なので、体をそのまま使います。");
        }

        var anchors = body.WarpAnchors;
        // With no limit given, every torso section is eligible for inflation.
        var maxZ = maxInflateZM ?? double.MaxValue;
        var biggest = 0.0;
        var biggestAt = string.Empty;
        var touched = 0;
        var vertexMoved = 0;
        var vertexTotal = 0;

        var sections = new List<CrossSection>(body.CrossSections.Count);
        foreach (var s in body.CrossSections)
        {
            var z = s.ZMeters(anchors);

            // 上限より上（肩）は膨らませず、そのまま残す
            var (loop, grew, n) = z > maxZ
                ? (s.LoopPtsCm, 0.0, 0)
                : GrowLoop(s.LoopPtsCm, layerVerticesM, z, extraClearanceM, 0);
            // The total counts every torso vertex, including sections skipped above the limit. Leg
            // vertices are counted in neither the total nor the moved count.
            vertexTotal += s.LoopPtsCm.Length;
            vertexMoved += n;
            if (n > 0)
            {
                touched++;
                if (grew > biggest)
                {
                    biggest = grew;
                    biggestAt = $"高さ{z * 100:F1}cm";
                }
            }

            // 凸包は膨らませた輪から作り直す
            sections.Add(new CrossSection { T = s.T, LoopPtsCm = loop, ConvexHullPtsCm = ConvexHull2D(loop) });
        }

        // ランドマークの周長は、T がいちばん近い断面から取り直す
        var landmarks = new Dictionary<string, Landmark>(body.Landmarks.Count, StringComparer.Ordinal);
        foreach (var (key, mark) in body.Landmarks)
        {
            // If two sections are equally close, OrderBy is stable, so the earlier one in the list
            // is used.
            var section = sections.OrderBy(s => Math.Abs(s.T - mark.T)).First();
            landmarks[key] = new Landmark { T = mark.T, CircumferenceCm = PerimeterCm(section.LoopPtsCm) };
        }

        // 脚の断面も同じように膨らませる（左脚は x≥0 側、右脚は x≤0 側の層だけを見る）
        List<LegCrossSection>? legSections = null;
        int legTouched = 0;
        if (body.LegCrossSections is { } legs)
        {
            legSections = new List<LegCrossSection>(legs.Count);
            foreach (var s in legs)
            {
                // Leg height is interpolated linearly from ankle to neck and converted from cm to
                // m. For example, ankle 8, neck 148 and T=0.25 give 43 cm, which is 0.43 m. The
                // shoulder limit is not applied to legs.
                double z = (anchors.AnkleYCm + s.T * (anchors.NeckYCm - anchors.AnkleYCm)) / 100.0;
                // Any side other than "L" is treated as the right leg.
                int hand = s.Side == "L" ? 1 : -1;
                var (loop, grew, n) = GrowLoop(s.LoopPtsCm, layerVerticesM, z, extraClearanceM, hand);
                if (n > 0)
                {
                    legTouched++;
                    if (grew > biggest)
                    {
                        biggest = grew;
                        biggestAt = $"脚 高さ{z * 100:F1}cm";
                    }
                }

                legSections.Add(new LegCrossSection
                {
                    T = s.T,
                    Side = s.Side,
                    CircumferenceCm = PerimeterCm(loop),
                    WidthCm = loop.Max(p => p[0]) - loop.Min(p => p[0]),
                    DepthCm = loop.Max(p => p[1]) - loop.Min(p => p[1]),
                    LoopPtsCm = loop,
                });
            }
        }

        // Anchors and leg landmarks carry over unchanged. Leg sections stay null when the input
        // had none.
        var torso = new BasicTorsoFile
        {
            WarpAnchors = anchors,
            Landmarks = landmarks,
            CrossSections = sections,
            LegLandmarks = body.LegLandmarks,
            LegCrossSections = legSections,
        };
        var note = $"[LayeredBody] 内側の層{layerVerticesM.Count}頂点で膨らませた: " +
                   $"胴の断面{touched}/{body.CrossSections.Count}段" +
                   (legSections != null ? $"、脚の断面{legTouched}/{legSections.Count}段" : string.Empty) +
                   $"、動いた点{vertexMoved}/{vertexTotal}、最大{biggest:F2}cm" +
                   (biggestAt.Length > 0 ? "（" + biggestAt + "）" : string.Empty) +
                   (extraClearanceM > 0 ? $"、層からさらに{extraClearanceM * 100:F2}cm離した" : string.Empty) +
                   (maxZ < double.MaxValue ? $"、高さ{maxZ * 100:F1}cmより上は膨らませない（肩）" : string.Empty);
        return (torso, note);
    }

    /// <summary>
    /// 断面の1輪を、同じ高さの層の頂点より内側に来ないよう重心から外へ押し出す。
    ///
    /// 返し値は新しい輪・いちばん大きく動いた量（cm）・動いた点の数。
    /// </summary>
    private static (double[][] Loop, double Grew, int Moved) GrowLoop(double[][] loopCm, IReadOnlyList<Vec3> layerVerticesM,
                                                                     double zM, double extraClearanceM, int side)
    {
        // Loops with fewer than three points come back as the same array with nothing moved.
        if (loopCm.Length < 3)
        {
            return (loopCm, 0, 0);
        }

        // 輪の重心
        double cx = 0, cy = 0;
        // The centre is the mean of the loop vertices, not the area centroid.
        foreach (var q in loopCm)
        {
            cx += q[0];
            cy += q[1];
        }

        cx /= loopCm.Length;
        cy /= loopCm.Length;

        // 高さの窓に入る層の頂点を、重心からの方角と距離にする
        var sel = new List<(double Az, double R)>();
        foreach (var v in layerVerticesM)
        {
            if (Math.Abs(v.Z - zM) > HeightBandM)
            {
                continue;
            }

            // Layer positions are in metres and loops are in cm, so X and Y are scaled by 100.
            var x = v.X * 100.0;
            var y = v.Y * 100.0;
            // For legs, the layer is limited to one half. A vertex at exactly x = 0 is kept for
            // both sides.
            if (side > 0 && x < 0)
            {
                continue;
            }

            if (side < 0 && x > 0)
            {
                continue;
            }

            var dx = x - cx;
            var dy = y - cy;
            // Atan2(dx, dy) measures the azimuth from the +y axis, and the loop points use the
            // same convention. The clearance is added to the radius in cm.
            sel.Add((Math.Atan2(dx, dy), Math.Sqrt((dx * dx) + (dy * dy)) + (extraClearanceM * 100.0)));
        }

        if (sel.Count == 0)
        {
            return (loopCm, 0, 0);
        }

        // The azimuths are sorted so LowerBound can find the start of each window.
        sel.Sort((a, b) => a.Az.CompareTo(b.Az));
        var azs = sel.Select(s => s.Az).ToArray();

        var newLoop = new double[loopCm.Length][];
        var grew = 0.0;
        var moved = 0;
        for (int i = 0; i < loopCm.Length; i++)
        {
            double dx = loopCm[i][0] - cx, dy = loopCm[i][1] - cy;
            var dist = Math.Sqrt((dx * dx) + (dy * dy));
            var az = Math.Atan2(dx, dy);

            // 方角の窓は ±2π の折り返しも見る
            double need = 0;
            // Shifting by ±2π lets a point near ±π also see layer vertices just across the seam.
            foreach (var wrap in new[] { 0.0, Math.PI * 2, -Math.PI * 2 })
            {
                for (int k = LowerBound(azs, az + wrap - AzimuthWindowRad);
                     k < sel.Count && sel[k].Az <= az + wrap + AzimuthWindowRad; k++)
                {
                    need = Math.Max(need, sel[k].R);
                }
            }

            // A point moves only when some layer vertex in its window lies farther out. A point
            // sitting on the centre has no direction, so it stays put.
            if (need > dist && dist > 1e-9)
            {
                // The point is scaled along its ray from the centre. For example, dist 10 cm and
                // need 11.5 cm give f = 1.15, and the point moves 1.5 cm.
                var f = need / dist;
                newLoop[i] = new[] { cx + (dx * f), cy + (dy * f) };
                moved++;
                if (need - dist > grew)
                {
                    grew = need - dist;
                }
            }
            else
            {
                newLoop[i] = new[] { loopCm[i][0], loopCm[i][1] };
            }
        }

        return (newLoop, grew, moved);
    }

    /// <summary>胴の層として使う頂点だけを残す（リブと襟の一部の三角形にしか乗らない頂点は除く）。</summary>
    public static Vec3[] TorsoVertexFilter(WeldedGarment garment, IReadOnlyList<Vec3> positionsM)
    {
        // A vertex is kept if at least one triangle outside the listed panels uses it.
        // Out-of-range indices are ignored.
        var keep = new bool[positionsM.Count];
        for (int t = 0; t < garment.Triangles.Length; t++)
        {
            var p = garment.TrianglePanels[t];
            if (p is PanelId.FrontRibT0 or PanelId.FrontRibT1 or PanelId.FrontRibSoraT
                   or PanelId.FrontRibSoraPeel or PanelId.CollarFallRight)
            {
                continue;
            }

            foreach (var k in garment.Triangles[t])
            {
                if (k >= 0 && k < keep.Length)
                {
                    keep[k] = true;
                }
            }
        }

        return Enumerable.Range(0, positionsM.Count).Where(i => keep[i]).Select(i => positionsM[i]).ToArray();
    }

    private static int LowerBound(double[] sorted, double value)
    {
        // Returns the first index whose value is ≥ value, or the array length if there is none.
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (sorted[mid] < value)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>閉じた折れ線の長さ（cm）。</summary>
    private static double PerimeterCm(double[][] loopCm)
    {
        // The closing edge from the last point back to the first is included. An empty loop gives
        // 0.
        double len = 0;
        for (int i = 0; i < loopCm.Length; i++)
        {
            var a = loopCm[i];
            var b = loopCm[(i + 1) % loopCm.Length];
            len += Math.Sqrt(((b[0] - a[0]) * (b[0] - a[0])) + ((b[1] - a[1]) * (b[1] - a[1])));
        }

        return len;
    }

    /// <summary>点の凸包（モノトーンチェーン）。</summary>
    private static double[][] ConvexHull2D(double[][] ptsCm)
    {
        // Duplicates are removed and points are sorted by X, then Y. Fewer than three distinct
        // points are returned as they are.
        var pts = ptsCm.Select(p => (X: p[0], Y: p[1])).Distinct()
                       .OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (pts.Length < 3)
        {
            return pts.Select(p => new[] { p.X, p.Y }).ToArray();
        }

        var h = new List<(double X, double Y)>();
        foreach (var p in pts)
        {
            // A cross product of zero or less pops the point, so collinear points are dropped from
            // the hull.
            while (h.Count >= 2 && Cross(h[^2], h[^1], p) <= 0)
            {
                h.RemoveAt(h.Count - 1);
            }

            h.Add(p);
        }

        // hi stops the upper pass from popping into the finished lower hull.
        var hi = h.Count + 1;
        for (int i = pts.Length - 2; i >= 0; i--)
        {
            while (h.Count >= hi && Cross(h[^2], h[^1], pts[i]) <= 0)
            {
                h.RemoveAt(h.Count - 1);
            }

            h.Add(pts[i]);
        }

        // The upper pass ends on the first point again, so that repeat is removed.
        h.RemoveAt(h.Count - 1);
        return h.Select(p => new[] { p.X, p.Y }).ToArray();
    }

    /// <summary>o→a と o→b の外積（正なら左回り）。</summary>
    internal static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
                                => ((a.X - o.X) * (b.Y - o.Y)) - ((a.Y - o.Y) * (b.X - o.X));
}
