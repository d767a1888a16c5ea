/*
 * Slices a welded triangle mesh with horizontal planes every 0.5 cm to measure a torso and its
 * legs. Extract converts landmark points from metres to centimetres and welds the vertices. It
 * then walks downward from just below the chin, rebuilding ordered outline loops at each height
 * with FindOrderedLoops, clipping arms away near and above the underarm, and keeping the longest
 * loop. Waist, bust and hip heights are chosen from those perimeters, and ExtractLegs scans upward
 * from the ankles for the crotch and collects left and right leg loops. Heights are stored as T,
 * the fraction of the ankle-to-neck span, and everything is packed into a BasicTorsoFile together
 * with diagnostic text.
 */
using NorroRia.Pattern;

namespace NorroRia.Pattern;

/// <summary>
/// 胴体の三角形メッシュを高さごとに水平スライスし、胴の断面・ランドマーク（首・バスト・脇の下・ウエスト・ヒップ）と
/// 脚の断面・ランドマーク（股・わたり・膝・裾）を抽出する。
///
/// 設計メモ:
/// - 入力メッシュは位置キーで頂点を結合（weld）してから、三角形間のトポロジを辿って
///   順序付きの断面ループを再構築する。
/// - 脇の下より上の断面は、脇の下の x から肩先（脇の下 x + マージン）へ向けて補間した幅で
///   左右を切り詰める。
/// - 単位はセンチメートル。
/// </summary>
public static class BasicTorsoExtractor
{
    /// <summary>
    /// Vertical spacing between slice planes in both the torso and the leg scans, so all stored
    /// heights lie on this grid.
    /// </summary>
    private const double YStepCm = 0.5;
    /// <summary>
    /// Lower scan bound used only when the caller passes NaN and the landmarks have no Coccyx
    /// entry.
    /// </summary>
    private const double HipBottomYCmFallback = 75.5;
    /// <summary>
    /// Added to the underarm x to get the half-width that slices at or above shoulder height are
    /// clipped to.
    /// </summary>
    private const double ShoulderCutMarginCm = 5.0;
    /// <summary>
    /// Clipping starts this far below the underarm height; from there up to the underarm the
    /// half-width is the underarm x itself.
    /// </summary>
    private const double UnderarmClipBandCm = 1.0;
    /// <summary>
    /// During crotch detection, loops shorter than this are ignored, so the crotch is the first
    /// height where exactly one loop reaches this perimeter.
    /// </summary>
    private const double CrotchDetectMinPerimeterCm = 25.0;
    /// <summary>
    /// Minimum perimeter for a loop to count as a leg section, and also the offset above the ankle
    /// where the crotch search starts.
    /// </summary>
    private const double LegSectionMinPerimeterCm = 10.0;
    /// <summary>
    /// The thigh band is measured this far below the detected crotch height.
    /// </summary>
    private const double ThighBelowCrotchCm = 3.0;
    /// <summary>
    /// The hem circumference is read this far above the ankle height.
    /// </summary>
    private const double HemAboveAnkleCm = 3.0;
    /// <summary>
    /// This value is negative, so the leg section scan starts 3 cm below the ankle height rather
    /// than above it.
    /// </summary>
    private const double LegSectionFloorAboveAnkleCm = -3.0;

    /// <summary>
    /// 三角形メッシュ（cm）と Base/MetricBodyEmpties 相当のランドマーク（m）から、あごの下〜骨盤下端を
    /// 0.5cm 間隔で平面スキャンして Torso 形相当
    /// （ランドマーク/断面/warpAnchors/legLandmarks/legCrossSections）を作る。
    /// </summary>
    public static Result Extract(
        IReadOnlyList<Vec3> rawVerts,
        IReadOnlyList<uint> rawIndices,
        IReadOnlyDictionary<string, double[]> baseEmpties,
        bool isFemale,
        double hipBottomYCm = double.NaN)
    {
        // 位置（0.001 単位で丸め）をキーに頂点を結合し、三角形間の隣接を辿れるようにする。
        (List<Vec3> verts, List<uint> indices) = WeldVertices(rawVerts, rawIndices);

        // Ankle height is the mean of the two Foot_back heights; it becomes T = 0 in every
        // normalised height below.
        double ankleY = 0.5 * (
            LandmarkPoint(baseEmpties, "Foot_back_L").Y +
            LandmarkPoint(baseEmpties, "Foot_back_R").Y);
        double neckY = LandmarkPoint(baseEmpties, "Neck").Y;
        double headTopY = LandmarkPoint(baseEmpties, "HeadTop").Y;
        double chinY = LandmarkPoint(baseEmpties, "Empty_Chin").Y;
        // NaN means the caller gave no lower bound; in that case the Coccyx height is preferred,
        // and the fixed fallback is used otherwise.
        if (double.IsNaN(hipBottomYCm))
        {
            hipBottomYCm = baseEmpties.ContainsKey("Coccyx")
                ? LandmarkPoint(baseEmpties, "Coccyx").Y
                : HipBottomYCmFallback;
        }

        // Only the left underarm and shoulder are read; ClipLoopExact applies the resulting
        // half-width symmetrically to both sides.
        double underarmX = LandmarkPoint(baseEmpties, "Underarm_L").X;
        double underarmY = LandmarkPoint(baseEmpties, "Underarm_L").Y;
        double shoulderY = LandmarkPoint(baseEmpties, "Shoulder_center_L").Y;
        double shoulderCutX = underarmX + ShoulderCutMarginCm;

        // 各高さでは周長最大のループを胴の断面として採る。

        var results = new List<(double y_, double perimeter, double width, double depth, (double X, double Z)[] loopPts)>();

        // Scans downward from half a step below the chin to half a step above the lower bound, so
        // results are ordered by descending y. For example, a chin at 150 and a bound at 80 give
        // heights 149.5, 149.0 … 80.5.
        for (double y = chinY - YStepCm; y >= hipBottomYCm + YStepCm; y -= YStepCm)
        {
            // May return several loops, such as arms, and open chains where the plane meets a mesh
            // boundary.
            var loops = FindOrderedLoops(verts, indices, y);

            // z は符号を反転して扱う。
            var zLoops = loops.Select(loop => loop.Select(p => (p.X, -p.Z)).ToArray()).ToList();
            var clipped = new List<(double X, double Z)[]>();
            // Near and above the underarm, each loop is cut to the band |x| <= ClipAtY(...), which
            // removes arm regions lying outside the torso half-width.
            foreach (var loop in zLoops)
            {
                if (loop.Length < 3)
                {
                    continue;
                }

                (double X, double Z)[] fixedLoop = y > underarmY - UnderarmClipBandCm
                    ? ClipLoopExact(loop, ClipAtY(y, underarmY, underarmX, shoulderY, shoulderCutX))
                    : loop;
                // A loop lying wholly outside the half-width clips to nothing, and fewer than
                // three points cannot form an outline, so such loops are dropped.
                if (fixedLoop.Length >= 3)
                {
                    clipped.Add(fixedLoop);
                }
            }

            // Heights with no usable loop are skipped, so results can have gaps in the 0.5 cm
            // grid.
            if (clipped.Count == 0)
            {
                continue;
            }

            // Width and depth are the bounding-box extents of the chosen loop in x and in negated
            // z.
            var primary = clipped.OrderByDescending(Perimeter).First();
            double perimeter = Perimeter(primary);
            double width = primary.Max(p => p.X) - primary.Min(p => p.X);
            double depth = primary.Max(p => p.Z) - primary.Min(p => p.Z);
            results.Add((y, perimeter, width, depth, primary));
        }

        // The exception message reports mesh size, the vertex Y range, the key heights and the
        // loop sizes at the mid height, to show why no plane met the mesh.
        if (results.Count == 0)
        {
            double airMinY = verts.Min(v => v.Y);
            double airMaxY = verts.Max(v => v.Y);
            double sampleY = 0.5 * (chinY + hipBottomYCm);
            var sampleLoops = FindOrderedLoops(verts, indices, sampleY);
            throw new InvalidOperationException(
                $"断面が1つも得られませんでした（あご〜ヒップの範囲で交差する三角形が見つかりません）。" +
                $"診断: 頂点数={verts.Count} 三角形数={indices.Count / 3} 頂点Y範囲=[{airMinY:F2},{airMaxY:F2}]cm " +
                $"chinY={chinY:F2} underarmY={underarmY:F2} shoulderY={shoulderY:F2} hipBottomY={hipBottomYCm:F2} " +
                $"サンプル高さ={sampleY:F2}cmでのループ数={sampleLoops.Count} " +
                $"[{string.Join(",", sampleLoops.Select(l => l.Length))}]");
        }

        // ウエスト探索: 骨盤下端〜脇の下の範囲で周長最小の高さ。
        var allSections = results.ToDictionary(r => r.y_, r => r.perimeter);

        // The range starts half a step above the lower bound, which the scan range already
        // ensures; an empty range throws instead of guessing a waist.
        var waistSectionRange = results
            .Where(r => r.y_ >= hipBottomYCm + YStepCm && r.y_ <= underarmY)
            .ToList();
        if (waistSectionRange.Count == 0)
        {
            throw new InvalidOperationException("ウエスト探索範囲（脚分離高さ〜脇の下）に断面がありません");
        }

        double waistY = waistSectionRange.OrderBy(r => r.perimeter).First().y_;

        // バスト探索: ウエスト〜脇の下の範囲で周長最大の高さ。
        var upperTorso = results.Where(r => r.y_ >= waistY && r.y_ <= underarmY).ToList();
        // upperTorso always contains waistY itself, so First() cannot fail here.
        double bustY = upperTorso.OrderByDescending(r => r.perimeter).First().y_;

        // The hip range includes waistY, so it is never empty; if the waist slice is also the
        // largest in this range, hip equals waist and the warning below fires.
        var hipSearchRange = results.Where(r => r.y_ >= hipBottomYCm + YStepCm && r.y_ <= waistY).ToList();

        double hipY = hipSearchRange.OrderByDescending(r => r.perimeter).First().y_;

        // Every value stored here is a y_ taken from results, either directly or through NearestY,
        // so the allSections lookups below always find their key.
        var landmarks = new Dictionary<string, double>
        {
            ["neck"] = NearestY(results, neckY),
            ["bust"] = bustY,
            ["underarm"] = NearestY(results, underarmY),
            ["waist"] = waistY,
            ["hip"] = hipY,
        };

        if (isFemale)
        {
            // Falls back to the waist height when the Underbust landmark is missing.
            landmarks["underbust"] = baseEmpties.ContainsKey("Underbust")
                ? NearestY(results, LandmarkPoint(baseEmpties, "Underbust").Y)
                : waistY;
        }

        var diagnostics = new List<string>
        {
            $"[基本トルソ抽出(C#)] 断面数={results.Count} " +
            $"neck_z={landmarks["neck"]:F2}cm bust_z={landmarks["bust"]:F2}cm underarm_z={landmarks["underarm"]:F2}cm " +
            $"waist_z={landmarks["waist"]:F2}cm hip_z={landmarks["hip"]:F2}cm",
        };
        if (isFemale)
        {
            diagnostics[0] += $" underbust_z={landmarks["underbust"]:F2}cm";
        }

        diagnostics.Add($"\n周長: bust={allSections[bustY]:F1}cm waist={allSections[waistY]:F1}cm");
        diagnostics.Add(
            $"\n抽出下端={hipBottomYCm:F2}cm({(baseEmpties.ContainsKey("Coccyx") ? "尾骨Coccyx由来" : "フォールバック固定値")})");

        // Equal heights also count as the warning case, such as when the hip search peaks at
        // waistY itself.
        if (landmarks["waist"] <= landmarks["hip"] + 1e-9)
        {
            diagnostics.Add(
                $"\n[警告] ウエスト({landmarks["waist"]:F2}cm)がヒップ({landmarks["hip"]:F2}cm)以下です。" +
                $"抽出下端({hipBottomYCm:F2}cm)が股下に入っている可能性があります。");
        }

        // The lambda maps a height to T in the same way as the torso: (y - ankleY) / (neckY -
        // ankleY). With the ankle at 8 cm and the neck at 148 cm, y = 78 gives T = 0.5.
        var legResult = ExtractLegs(
            verts,
            indices,
            baseEmpties,
            ankleY,
            hipBottomYCm,
            y => (y - ankleY) / (neckY - ankleY));
        // Leg landmarks and sections are null when no crotch height was found; the torso is still
        // returned.
        var legLandmarks = legResult.Landmarks;
        var legCrossSections = legResult.CrossSections;
        string legDiag = legResult.DiagnosticsText;

        // Each cross-section keeps its ordered loop plus its convex hull, and each landmark
        // carries T and the perimeter of its matching slice.
        var torso = new BasicTorsoFile
        {
            LegLandmarks = legLandmarks,
            LegCrossSections = legCrossSections,
            WarpAnchors = new WarpAnchors { AnkleYCm = ankleY, NeckYCm = neckY, HeadTopYCm = headTopY },
            Landmarks = landmarks.ToDictionary(kv => kv.Key, kv => new Landmark
            {
                T = (kv.Value - ankleY) / (neckY - ankleY),
                CircumferenceCm = allSections[kv.Value],
            }),
            CrossSections = results.Select(r => new CrossSection
            {
                T = (r.y_ - ankleY) / (neckY - ankleY),
                LoopPtsCm = r.loopPts.Select(p => new[] { p.X, p.Z }).ToArray(),
                ConvexHullPtsCm = ConvexHull2D(r.loopPts),
            }).ToList(),
        };

        // Leg diagnostics are appended after the torso lines.
        return new Result(torso, string.Concat(diagnostics) + legDiag);
    }

    /// <summary>
    /// Finds the crotch by scanning upward from near the ankles, collects the two largest leg loops
    /// at each height below it, and derives crotch, thigh, knee and hem circumferences from them.
    /// </summary>
    private static (
        Dictionary<string, Landmark>? Landmarks,
        List<LegCrossSection>? CrossSections,
        string DiagnosticsText
    ) ExtractLegs(
        IReadOnlyList<Vec3> verts,
        IReadOnlyList<uint> indices,
        IReadOnlyDictionary<string, double[]> baseEmpties,
        double ankleY,
        double hipBottomYCm,
        Func<double, double> TOf)
    {
        // The search runs upward from 10 cm above the ankle to 20 cm above the lower torso bound,
        // and stops at the first height where exactly one loop reaches 25 cm.
        double crotchSearchFloor = ankleY + LegSectionMinPerimeterCm;
        double crotchY = double.NaN;
        for (double y = crotchSearchFloor; y <= hipBottomYCm + 20.0; y += YStepCm)
        {
            if (SliceLocal(y, CrotchDetectMinPerimeterCm).Count == 1)
            {
                crotchY = y;
                break;
            }
        }

        // Without a crotch height, no leg data is built and the returned text says the torso alone
        // continues.
        if (double.IsNaN(crotchY))
        {
            return (null, null, "\n[脚] 股の高さが取れませんでした（脚だけの断面が見つからない）。胴のみで続行します。");
        }

        var legSections = new List<LegCrossSection>();
        // Sections are cut from 3 cm below the ankle up to, but not including, the crotch height.
        for (double y = ankleY + LegSectionFloorAboveAnkleCm; y < crotchY; y += YStepCm)
        {
            // SliceLocal sorts by perimeter, so Take(2) keeps the two largest loops. Heights with
            // fewer than two loops are skipped, which keeps entries paired per height.
            var lloops = SliceLocal(y, LegSectionMinPerimeterCm).Take(2).ToList();
            if (lloops.Count < 2)
            {
                continue;
            }

            foreach (var l in lloops)
            {
                // Side is chosen by the sign of the loop's mean x: zero or positive is L, negative
                // is R.
                double meanX = l.Average(p => p.X);
                legSections.Add(new LegCrossSection
                {
                    T = TOf(y),
                    Side = meanX >= 0.0 ? "L" : "R",
                    CircumferenceCm = Perimeter(l),
                    WidthCm = l.Max(p => p.X) - l.Min(p => p.X),
                    DepthCm = l.Max(p => p.Z) - l.Min(p => p.Z),
                    LoopPtsCm = l.Select(p => new[] { p.X, p.Z }).ToArray(),
                });
            }
        }

        // Returns the mean circumference of every section at the T nearest the requested height,
        // normally the L and R loops of one slice; for example, left 52 and right 54 give 53.
        // Returns NaN when there are no sections.
        double LegCircAt(double y)
        {
            if (legSections.Count == 0)
            {
                return double.NaN;
            }

            double target = TOf(y);
            var nearT = legSections.OrderBy(s => Math.Abs(s.T - target)).First();
            return legSections.Where(s => Math.Abs(s.T - nearT.T) < 1e-9)
                .Average(s => s.CircumferenceCm);
        }

        // The crotch landmark reuses the thigh band's circumference, while its T is the crotch
        // height itself.
        double bandCrotch = crotchY - ThighBelowCrotchCm;
        double hemY = ankleY + HemAboveAnkleCm;
        // Read from the raw metre array, where index 2 is the height, matching the axis swap in
        // LandmarkPoint. Without Knee_L, the knee landmark is left out.
        double kneeY = baseEmpties.ContainsKey("Knee_L") ? baseEmpties["Knee_L"][2] * 100.0 : double.NaN;

        var landmarksOut = new Dictionary<string, Landmark>
        {
            ["crotch"] = new Landmark { T = TOf(crotchY), CircumferenceCm = LegCircAt(bandCrotch) },
            ["thigh"] = new Landmark { T = TOf(bandCrotch), CircumferenceCm = LegCircAt(bandCrotch) },
            ["hem"] = new Landmark { T = TOf(hemY), CircumferenceCm = LegCircAt(hemY) },
        };
        if (!double.IsNaN(kneeY))
        {
            landmarksOut["knee"] = new Landmark { T = TOf(kneeY), CircumferenceCm = LegCircAt(kneeY) };
        }

        // The section count is halved because each kept height adds one L entry and one R entry.
        var legDiagnostics = new List<string>
        {
            $"\n[脚] 股の高さ={crotchY:F1}cm 股下={crotchY - ankleY:F1}cm " +
            $"わたり={landmarksOut["thigh"].CircumferenceCm:F1}cm " +
            (landmarksOut.ContainsKey("knee") ? $"膝={landmarksOut["knee"].CircumferenceCm:F1}cm " : "膝=（Knee_Lが無い）") +
            $"裾={landmarksOut["hem"].CircumferenceCm:F1}cm 断面={legSections.Count / 2}段(左右)",
        };

        return (landmarksOut, legSections, string.Concat(legDiagnostics));

        // 指定高さで切り、周長 minPerimeter 以上のループを周長の降順で返す。
        List<(double X, double Z)[]> SliceLocal(double y, double minPerimeter)
        {
            // Loops come back in x and negated z, the same orientation as the torso sections.
            var loops = FindOrderedLoops(verts, indices, y)
                .Select(loop => loop.Select(p => (p.X, -p.Z)).ToArray())
                .ToList();
            return loops
                .Where(loop => loop.Length >= 3 && Perimeter(loop) >= minPerimeter)
                .OrderByDescending(Perimeter)
                .ToList();
        }
    }

    /// <summary>
    /// Welds a mesh and returns its ordered loops at one height. Unlike the internal scans, the z
    /// values are not negated, and welding is repeated on every call.
    /// </summary>
    public static List<(double X, double Z)[]> SliceMeshAtHeight(
        IReadOnlyList<Vec3> rawVerts,
        IReadOnlyList<uint> rawIndices,
        double y)
    {
        (List<Vec3> verts, List<uint> indices) = WeldVertices(rawVerts, rawIndices);
        return FindOrderedLoops(verts, indices, y);
    }

    /// <summary>
    /// Merges vertices whose coordinates round to the same 0.001 grid point, keeping the first
    /// one's exact position, then remaps the indices. Shared edges then yield identical EdgeKey
    /// pairs, which FindOrderedLoops needs to link neighbouring triangles.
    /// </summary>
    private static (List<Vec3> Verts, List<uint> Indices) WeldVertices(
        IReadOnlyList<Vec3> rawVerts, IReadOnlyList<uint> rawIndices)
    {
        var key = new Dictionary<(long, long, long), uint>();
        var verts = new List<Vec3>();
        var map = new uint[rawVerts.Count];

        for (int i = 0; i < rawVerts.Count; i++)
        {
            Vec3 p = rawVerts[i];
            var k = ((long)Math.Round(p.X * 1000.0), (long)Math.Round(p.Y * 1000.0), (long)Math.Round(p.Z * 1000.0));
            if (!key.TryGetValue(k, out uint idx))
            {
                idx = (uint)verts.Count;
                verts.Add(p);
                key[k] = idx;
            }

            map[i] = idx;
        }

        var indices = new List<uint>(rawIndices.Count);
        foreach (uint ri in rawIndices)
        {
            indices.Add(map[ri]);
        }

        return (verts, indices);
    }

    /// <summary>
    /// Closed-polygon length, including the edge from the last point back to the first; fewer than
    /// three points give 0.
    /// </summary>
    private static double Perimeter((double X, double Z)[] pts)
    {
        if (pts.Length < 3)
        {
            return 0.0;
        }

        double total = 0.0;
        for (int i = 0; i < pts.Length; i++)
        {
            (double X, double Z) a = pts[i];
            (double X, double Z) b = pts[(i + 1) % pts.Length];
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            total += Math.Sqrt((dx * dx) + (dz * dz));
        }

        return total;
    }

    // ループを |x| <= cx の範囲に切り詰める。両脇で対称。
    private static (double X, double Z)[] ClipLoopExact(
        (double X, double Z)[] pts,
        double cx)
    {
        // Walks each edge p1→p2, keeping inside points and inserting the crossing point on x = cx
        // or x = -cx wherever an edge crosses a boundary. For example, cx = 15, p1 = (10, 0) and
        // p2 = (20, 4) give t = 0.5 and insert (15, 2).
        int n = pts.Length;
        var outPts = new List<(double X, double Z)>();
        for (int i = 0; i < n; i++)
        {
            (double X, double Z) p1 = pts[i];
            (double X, double Z) p2 = pts[(i + 1) % n];
            bool in1 = In(p1);
            bool in2 = In(p2);
            if (in1)
            {
                outPts.Add(p1);
            }

            if (in1 != in2)
            {
                // The boundary side comes from the sign of the outside endpoint's x.
                double cb = (in1 ? p2.X : p1.X) > 0 ? cx : -cx;
                double t = p2.X - p1.X != 0 ? (cb - p1.X) / (p2.X - p1.X) : 0.0;
                // Clamping keeps the inserted point on the segment.
                t = Math.Max(0.0, Math.Min(1.0, t));
                outPts.Add((p1.X + (t * (p2.X - p1.X)), p1.Z + (t * (p2.Z - p1.Z))));
            }
        }

        return outPts.ToArray();

        bool In((double X, double Z) p) => p.X >= -cx && p.X <= cx;
    }

    /// <summary>
    /// Builds a graph whose nodes are mesh edges crossing plane y and whose links are triangles
    /// crossing it, then walks that graph into ordered point loops.
    /// </summary>
    private static List<(double X, double Z)[]> FindOrderedLoops(
        IReadOnlyList<Vec3> verts,
        IReadOnlyList<uint> indices,
        double y)
    {
        var pointAtEdge = new Dictionary<(uint, uint), (double X, double Z)>();
        var adjacency = new Dictionary<(uint, uint), List<(uint, uint)>>();

        int triCount = indices.Count / 3;
        var crossings = new List<((uint, uint), (double X, double Z))>(2);
        for (int t = 0; t < triCount; t++)
        {
            uint i0 = indices[(t * 3) + 0];
            uint i1 = indices[(t * 3) + 1];
            uint i2 = indices[(t * 3) + 2];
            Vec3 v0 = verts[(int)i0];
            Vec3 v1 = verts[(int)i1];
            Vec3 v2 = verts[(int)i2];
            // These are vertex heights relative to the plane; a vertex exactly on the plane counts
            // as below, because Cross tests d > 0.
            double d0 = v0.Y - y;
            double d1 = v1.Y - y;
            double d2 = v2.Y - y;

            crossings.Clear();
            Cross(i0, i1, d0, d1, v0, v1);
            Cross(i1, i2, d1, d2, v1, v2);
            Cross(i2, i0, d2, d0, v2, v0);

            // Each such triangle links its two crossing edges in both directions, and edges shared
            // with neighbouring triangles join these segments into chains.
            if (crossings.Count == 2)
            {
                (uint Lo, uint Hi) ka = crossings[0].Item1;
                (uint Lo, uint Hi) kb = crossings[1].Item1;
                pointAtEdge[ka] = crossings[0].Item2;
                pointAtEdge[kb] = crossings[1].Item2;
                if (!adjacency.TryGetValue(ka, out var adjA))
                {
                    adjacency[ka] = adjA = new List<(uint, uint)>();
                }

                adjA.Add(kb);
                if (!adjacency.TryGetValue(kb, out var adjB))
                {
                    adjacency[kb] = adjB = new List<(uint, uint)>();
                }

                adjB.Add(ka);
            }

            continue;

            // 辺が高さ y を跨いでいれば交点を集める
            void Cross(uint ia, uint ib, double da, double db, Vec3 va, Vec3 vb)
            {
                if ((da > 0) == (db > 0))
                {
                    return;
                }

                // s is the fraction along va→vb where the height reaches y; for example, da = 2
                // and db = -2 give s = 0.5, the edge midpoint.
                double s = da / (da - db);
                double cx = va.X + (s * (vb.X - va.X));
                double cz = va.Z + (s * (vb.Z - va.Z));
                crossings.Add((EdgeKey(ia, ib), (cx, cz)));
            }
        }

        var visited = new HashSet<(uint, uint)>();
        var loops = new List<(double X, double Z)[]>();

        // Each walk starts from an unvisited edge and follows a link that is neither the previous
        // edge nor already visited. It stops on returning to the start or at a dead end, so open
        // chains along mesh boundaries are returned as loops too.
        foreach ((uint, uint) startKey in adjacency.Keys.OrderBy(k => adjacency[k].Count == 1 ? 0 : 1).ToList())
        {
            if (visited.Contains(startKey))
            {
                continue;
            }

            var loopKeys = new List<(uint, uint)> { startKey };
            visited.Add(startKey);

            (uint, uint)? prevKey = null;
            (uint, uint) currentKey = startKey;

            while (true)
            {
                (uint, uint)? nextKey = null;
                foreach ((uint, uint) candidate in adjacency[currentKey])
                {
                    if (prevKey is not null && candidate.Equals(prevKey.Value))
                    {
                        continue;
                    }

                    if (visited.Contains(candidate) && !candidate.Equals(startKey))
                    {
                        continue;
                    }

                    nextKey = candidate;
                    break;
                }

                if (nextKey is null || nextKey.Value.Equals(startKey))
                {
                    break;
                }

                loopKeys.Add(nextKey.Value);
                visited.Add(nextKey.Value);
                prevKey = currentKey;
                currentKey = nextKey.Value;
            }

            // Points follow walk order, so each outline comes back as an ordered sequence.
            loops.Add(loopKeys.Select(k => pointAtEdge[k]).ToArray());
        }

        return loops;
    }

    /// <summary>
    /// Orders the pair so both triangles sharing an edge produce the same key.
    /// </summary>
    private static (uint, uint) EdgeKey(uint a, uint b) => a < b ? (a, b) : (b, a);

    // 凸包（Monotone chain 法）。
    private static double[][] ConvexHull2D((double X, double Z)[] pts)
    {
        // Duplicates are removed and points are sorted by x, then z. Both chains then drop points
        // that do not turn left (Cross <= 0), so collinear points are excluded and the hull runs
        // counterclockwise in the x–z plane.
        if (pts.Length < 3)
        {
            return Array.Empty<double[]>();
        }

        (double X, double Z)[] sorted = pts.Select(p => (p.X, p.Z)).Distinct()
            .OrderBy(p => p.X).ThenBy(p => p.Z).ToArray();
        if (sorted.Length < 3)
        {
            return sorted.Select(p => new[] { p.X, p.Z }).ToArray();
        }

        var lower = new List<(double X, double Z)>();
        foreach ((double x, double z) in sorted)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], (x, z)) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add((x, z));
        }

        var upper = new List<(double X, double Z)>();
        for (int i = sorted.Length - 1; i >= 0; i--)
        {
            (double x, double z) = sorted[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], (x, z)) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add((x, z));
        }

        // Each chain's last point is the other chain's first point, so both are removed before the
        // chains are joined.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        (double X, double Z)[] hull = lower.Concat(upper).ToArray();
        return hull.Select(p => new[] { p.X, p.Z }).ToArray();
    }

    /// <summary>
    /// This is the z component of (a − o) × (b − o): positive when o→a→b turns counterclockwise,
    /// and zero when the points are collinear.
    /// </summary>
    internal static double Cross((double X, double Z) o, (double X, double Z) a, (double X, double Z) b) =>
        ((a.X - o.X) * (b.Z - o.Z)) - ((a.Z - o.Z) * (b.X - o.X));

    /// <summary>
    /// Throws when the landmark is missing; the returned vector has the height in Y.
    /// </summary>
    private static Vec3 LandmarkPoint(IReadOnlyDictionary<string, double[]> baseEmpties, string name)
    {
        if (!baseEmpties.TryGetValue(name, out var v))
        {
            throw new InvalidOperationException("ランドマークが見つかりません: " + name);
        }

        // Base/MetricBodyEmpties はメートル単位: cm に換算し、y と z を入れ替える。
        return new Vec3(100.0 * v[0], 100.0 * v[2], 100.0 * v[1]);
    }

    /// <summary>
    /// Gives the clipping half-width: the underarm x at or below the underarm, shoulderCutX at or
    /// above the shoulder, and a linear blend in between. For example, an underarm at y 120 with x
    /// 15 and a shoulder at y 140 with cut x 20 give 17.5 at y = 130.
    /// </summary>
    private static double ClipAtY(double y, double underarmY, double underarmX, double shoulderY, double shoulderCutX)
    {
        if (y <= underarmY)
        {
            return underarmX;
        }

        if (y >= shoulderY)
        {
            return shoulderCutX;
        }

        double t = (y - underarmY) / (shoulderY - underarmY);
        return underarmX + (t * (shoulderCutX - underarmX));
    }

    /// <summary>
    /// Picks the scanned height closest to targetY. OrderBy is stable and results run downward, so
    /// a tie resolves to the higher slice.
    /// </summary>
    private static double NearestY(
        List<(double y_, double perimeter, double width, double depth, (double X, double Z)[] loopPts)> results,
        double targetY) =>
        results.OrderBy(r => Math.Abs(r.y_ - targetY)).First().y_;

    /// <summary>
    /// Holds the torso data together with the combined torso and leg diagnostic text.
    /// </summary>
    public sealed record Result(BasicTorsoFile Torso, string DiagnosticsText);
}
