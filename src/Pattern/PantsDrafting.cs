/*
 * Drafts a front and a back trouser panel from a stored body model and returns them with key
 * heights, girths and a diagnostic text. FromBody turns landmark fractions into heights in
 * centimetres and derives starting widths and crotch extensions. It then loops: BuildPanel traces
 * each panel outline, and the loop compares panel widths with leg girths and torso hull
 * perimeters, widening until nothing grows or the pass limit is reached. The only state carried
 * between passes is the shared bodyLevels list of side-seam additions and the two crotch extension
 * values.
 */
namespace NorroRia.Pattern;

/// <summary>前後のズボン・パターン。</summary>
public sealed record PantsDraft(
    PantsPanel Front,
    PantsPanel Back,
    double WaistYM,
    double HipYM,
    double CrotchYM,
    double BodyCrotchYM,
    double KneeYM,
    double HemYM,
    double HipCircumferenceM,
    double ThighCircumferenceM,
    double KneeCircumferenceM,
    string Diagnostics);

/// <summary>
/// ズボン（テーパードパンツ）の前後パターン製図。
///
/// ヒップ・わたり・膝・裾の幅から輪郭を作り、脚と股ぐりの実測周長を満たすまで
/// 脇線と股ぐりの出を広げる。脇線は膝で屈曲して裾へ向かう。
/// </summary>
public static class PantsDrafting
{
    /// <summary>ズボンのパターンを製図する。</summary>
    public static PantsDraft FromBody(BasicTorsoFile body, PantsOptions? options = null)
    {
        // Null options fall back to the defaults.
        var o = options ?? new PantsOptions();

        var leg = body.LegLandmarks ?? throw
            new InvalidOperationException("基準トルソに脚のランドマークがありません。ネイティブ身長で「管理者: 基本トルソを保存」を実行してください。");
        // All four leg landmarks are indexed directly further down, so a missing one is reported
        // here by name instead of failing later as a plain key lookup.
        foreach (var name in new[] { "crotch", "thigh", "knee", "hem" })
        {
            if (!leg.ContainsKey(name))
            {
                throw new InvalidOperationException($"基準トルソの脚ランドマークに '{name}' がありません。");
            }
        }
        if (!body.Landmarks.TryGetValue("waist", out var waistLm))
        {
            throw new InvalidOperationException("基準トルソに waist ランドマークがありません。");
        }

        WarpAnchors anchors = body.WarpAnchors;

        // Maps a landmark fraction linearly between ankle and neck: t=0 gives AnkleYCm and t=1
        // gives NeckYCm; with ankle 8 and neck 150, t=0.5 gives 79.
        double WaistY(double t) => anchors.AnkleYCm + t * (anchors.NeckYCm - anchors.AnkleYCm);

        // 身体の高さ（cm）。
        double waistYCm = WaistY(waistLm.T);
        double bodyCrotchYCm = WaistY(leg["crotch"].T);
        // The drafted crotch line sits CrotchDropCm below the body crotch; the body crotch height
        // is kept only for the result and the report.
        double crotchYCm = WaistY(leg["crotch"].T) - o.CrotchDropCm;
        double kneeYCm = WaistY(leg["knee"].T);
        // The hem height is an offset from the ankle, not a landmark.
        double hemYCm = anchors.AnkleYCm + o.HemAboveAnkleCm;
        double hipYCm = WaistY(leg["crotch"].T) + o.HipAboveCrotchCm;
        // The outline runs downward from the waist through the hip, so the hip line must be
        // strictly below the waist.
        if (hipYCm >= waistYCm)
        {
            throw new InvalidOperationException(
                $"ヒップ線({hipYCm:F1}cm)がウエスト({waistYCm:F1}cm)以上になりました。HipAboveCrotchCm が大きすぎます。");
        }

        // ヒップ線に最も近い高さのトルソ断面の周長を採る。
        CrossSection hipSection = body.CrossSections
            .OrderBy(s => Math.Abs(WaistY(s.T) - hipYCm))
            .First();
        // Uses the loop of the section whose height is nearest the hip line. Ties keep the earlier
        // section, and an empty section list makes First throw.
        double hipDMm = BodyRadiusProfile.PerimeterM(
            hipSection.LoopPtsCm.Select(p => (p[0], p[1])).ToArray());

        double thighDMm = leg["thigh"].CircumferenceCm;
        double kneeDMm = leg["knee"].CircumferenceCm;

        // 脚断面を高さごとにまとめ、周長を平均する。
        (double, double)[] legCircByY = (body.LegCrossSections ?? new List<LegCrossSection>())
            .GroupBy(sec => sec.T)
            .Select(g => (WaistY(g.Key), g.Average(x => x.CircumferenceCm)))
            .OrderBy(x => x.Item1)
            .ToArray();

        // ---- 初期寸法（設計値と実測から） ----
        double hipWoMm = hipDMm / 4.0 + o.HipEaseCm / 4.0;     // ヒップ幅
        // The quarter hip width moves between front and back, so their sum stays at twice the
        // quarter width. For example, a quarter of 25 with a shift of 1 gives front 24 and back
        // 26.
        double frontHipWCm = hipWoMm - o.FrontBackHipShiftCm;
        double backHipWCm = hipWoMm + o.FrontBackHipShiftCm;
        // The knee width is half the scaled knee girth, and the hem width is a ratio of the knee
        // width.
        double kneeWCm = kneeDMm * o.KneeScale / 2.0;
        double hemWCm = kneeWCm * o.HemToKneeRatio;

        double frontExtCm = hipDMm / o.FrontCrotchExtDivisor;
        double backExtCm = hipDMm / o.BackCrotchExtDivisor;

        // 脚の高さごとの脇線の広げ量。実測の周長を満たすまで広げる。
        var bodyLevels = new List<(double yCm, double add)>();
        // Levels run every 2 cm from the hem up to the crotch line, and 1e-9 keeps the crotch line
        // itself when it lands on the grid. With a hem at 10 and a crotch at 75, this gives 10,
        // 12, …, 74. If the hem is above the crotch, the list stays empty.
        for (double y = hemYCm; y <= crotchYCm + 1e-9; y += 2.0)
        {
            bodyLevels.Add((y, 0.0));
        }
        (double t, double hCm)[] tubeCrotch = body.CrossSections
            .Select(sec => (WaistY(sec.T), BodyRadiusProfile.PerimeterM(
                sec.ConvexHullPtsCm.Select(pt => (pt[0], pt[1])).ToArray())))
            .Where(x => x.Item1 >= crotchYCm - 1e-9 && x.Item1 <= hipYCm + 1e-9)
            .ToArray();

        // Sum of the divisor reciprocals, used to split crotch growth in proportion. With divisors
        // 16 and 8, l is 0.1875, so the front takes one third and the back two thirds.
        double l = 1.0 / o.FrontCrotchExtDivisor + 1.0 / o.BackCrotchExtDivisor;
        double extendedBy = 0.0;

        PantsPanel frontP;
        PantsPanel backP;
        int it = 0;
        // Panels are rebuilt at the top of every pass, so the panels returned always include the
        // last growth; there are at most nine builds.
        while (true)
        {
            frontP = BuildPanel("pants_front", "前パンツ", o,
                frontHipWCm, frontExtCm, kneeWCm, hemWCm, waistYCm, hipYCm, crotchYCm,
                kneeYCm, hemYCm, backRiseCm: 0.0, bodyLevels);
            backP = BuildPanel("pants_back", "後ろパンツ", o,
                backHipWCm, backExtCm, kneeWCm, hemWCm, waistYCm, hipYCm, crotchYCm,
                kneeYCm, hemYCm, backRiseCm: o.BackRiseCm, bodyLevels);

            if (it >= 8)
            {
                break;
            }

            // ---- わたりの実測までに足りない分を広げる ----
            bool grew = false;
            for (int i = 0; i < bodyLevels.Count; i++)
            {
                double yCm = bodyLevels[i].yCm;
                // Widths are queried at the height converted to metres, and the result is scaled
                // back to centimetres.
                double tube = (frontP.WidthAtV(yCm / 100.0) +
                               backP.WidthAtV(yCm / 100.0)) * 100.0;
                // Need is the girth of the nearest leg section plus ease. Because bodyLevels is
                // shared by both panels, half the gap goes to each. For example, need 60 and tube
                // 56 give each panel +2.
                double need = LegCircumferenceAt(yCm) + o.ThighEaseCm;
                double gap = need - tube;
                if (gap > 0.05)
                {
                    // Additions accumulate across passes and never shrink.
                    bodyLevels[i] = (yCm, bodyLevels[i].add + gap / 2.0);
                    grew = true;
                }
            }

            // 股ぐり筒：トルソ断面の周長との差を、前後で股ぐりの出に比例して配分する。
            double crotchGap = 0.0;
            foreach (var (t, hMm) in tubeCrotch)
            {
                double needed = hMm + o.CrotchTubeEaseCm;
                // The doubled front-plus-back width is compared with the hull perimeter plus ease,
                // keeping the worst shortfall over all heights.
                double tube = 2.0 * (frontP.WidthAtV(t / 100.0) +
                                     backP.WidthAtV(t / 100.0)) * 100.0;
                crotchGap = Math.Max(crotchGap, needed - tube);
            }
            if (crotchGap > 0.05)
            {
                // Half the gap is split by the divisor shares. A gap of 6 gives add 3, which means
                // front +1 and back +2 with divisors 16 and 8.
                double add = crotchGap / 2.0;
                extendedBy += add;
                frontExtCm += add * (1.0 / o.FrontCrotchExtDivisor) / l;
                backExtCm += add * (1.0 / o.BackCrotchExtDivisor) / l;
                grew = true;
            }

            // Stops early once neither the leg check nor the crotch check widened anything.
            if (!grew)
            {
                break;
            }
            it++;
        }

        // ---- 輪郭縫合の長さ差 ----
        double seamDiffOutCm = (frontP.BoundaryLengthM("outseam") -
                                backP.BoundaryLengthM("outseam")) * 100.0;
        // Front minus back, so a positive value means the front seam is longer; the report format
        // prints the sign.
        double seamDiffInCm = (frontP.BoundaryLengthM("inseam") -
                               backP.BoundaryLengthM("inseam")) * 100.0;
        // The crotch-line width sum is compared with thigh girth plus ease, only to raise the
        // warning below.
        double gridCrotchCm = (frontP.CrotchLineWidthM +
                               backP.CrotchLineWidthM) * 100.0;
        double needCrotchCm = thighDMm + o.ThighEaseCm;
        // The factor 200 doubles the half-body widths and converts metres to centimetres.
        double bodyTotalCm = (frontP.WaistWidthM + backP.WaistWidthM) * 200.0;

        string message =
            $"[ズボン作図] ウエスト{waistYCm:F1} ヒップ{hipYCm:F1}/{hipDMm:F1} 股{crotchYCm:F1}(体{bodyCrotchYCm:F1}) " +
            $"膝{kneeYCm:F1}/{kneeDMm:F1} 裾{hemYCm:F1}\n" +
            $"  股上={waistYCm - crotchYCm:F1}cm 股下={crotchYCm - hemYCm:F1}cm\n" +
            $"  幅(前/後) ウエスト={frontP.WaistWidthM * 100:F1}/{backP.WaistWidthM * 100:F1} " +
            $"ヒップ={frontP.HipWidthM * 100:F1}/{backP.HipWidthM * 100:F1} " +
            $"わたり線={frontP.CrotchLineWidthM * 100:F1}/{backP.CrotchLineWidthM * 100:F1} " +
            $"膝={frontP.KneeWidthM * 100:F1}/{backP.KneeWidthM * 100:F1} 裾={frontP.HemWidthM * 100:F1}/{backP.HemWidthM * 100:F1}\n" +
            $"  股ぐりの出(前/後)={frontP.CrotchExtM * 100:F1}/{backP.CrotchExtM * 100:F1}cm" +
            (extendedBy > 0
                ? $"（実測を満たすため合計{extendedBy:F1}cm広げた）"
                : "（慣用値のまま）") + "\n" +
            $"  縫合 脇線 前{frontP.BoundaryLengthM("outseam") * 100:F1} " +
            $"後{backP.BoundaryLengthM("outseam") * 100:F1} 差{seamDiffOutCm:+0.0;-0.0;0.0}cm / " +
            $"内股線 前{frontP.BoundaryLengthM("inseam") * 100:F1} " +
            $"後{backP.BoundaryLengthM("inseam") * 100:F1} 差{seamDiffInCm:+0.0;-0.0;0.0}cm\n" +
            $"  わたり筒={gridCrotchCm:F1}cm (必要{needCrotchCm:F1}cm、余裕{gridCrotchCm - needCrotchCm:+0.0;-0.0;0.0}cm) " +
            $"ウエスト筒={bodyTotalCm:F1}cm (体{waistLm.CircumferenceCm:F1}cm)";
        // This is only a warning; the draft is still returned.
        if (gridCrotchCm < needCrotchCm)
        {
            message += "\n  [警告] わたりが足りません。ゆとりか股ぐりの出を増やしてください。";
        }

        // Heights and girths are divided by 100 for the result record.
        return new PantsDraft(
            frontP, backP,
            waistYCm / 100.0, hipYCm / 100.0, crotchYCm / 100.0, bodyCrotchYCm / 100.0,
            kneeYCm / 100.0, hemYCm / 100.0,
            hipDMm / 100.0, thighDMm / 100.0, kneeDMm / 100.0, message);

        // ---------------- 最も近い高さの脚断面の周長を返す ----------------
        double LegCircumferenceAt(double yCm)
        {
            // With no leg sections, the need is zero, so only ThighEaseCm drives leg widening.
            if (legCircByY.Length == 0)
            {
                return 0.0;
            }
            // On a tie between two sections, the lower one wins, because the array is sorted by
            // height.
            return legCircByY.OrderBy(x => Math.Abs(x.Item1 - yCm)).First().Item2;
        }
    }

    // 膝で屈曲する外側線。
    static double OuterUAt(double y, double hipWCm, double crotchExtCm, double kneeWCm,
                           double hemWCm, double hipYCm, double kneeYCm, double hemYCm)
    {
        // hipFB is the midpoint between the inner crotch point and the hip side, and the knee and
        // hem are centred on it. Above the knee, the line runs straight from the hip point; below,
        // from knee to hem. For example, hip 24 and extension 4 give midpoint 10, and a knee width
        // of 20 gives kneeU 20.
        double hipFB = (hipWCm - crotchExtCm) / 2.0;
        double kneeU = hipFB + kneeWCm / 2.0;
        if (y >= kneeYCm)
        {
            return hipWCm + (kneeU - hipWCm) * (hipYCm - y) / (hipYCm - kneeYCm);
        }
        double hemU = hipFB + hemWCm / 2.0;
        return kneeU + (hemU - kneeU) * (kneeYCm - y) / (kneeYCm - hemYCm);
    }

    // 股ぐりの内側点から膝を経て裾へ向かう内側線。
    static double InnerUAt(double y, double crotchExtCm, double creaseUCm,
                           double kneeWCm, double hemWCm, double crotchYCm,
                           double kneeYCm, double hemYCm)
    {
        // Mirrors OuterUAt about the same midpoint. Above the knee, the line starts at the inner
        // crotch point on the crotch line instead of the hip.
        double kneeU = creaseUCm - kneeWCm / 2.0;
        double hemU = creaseUCm - hemWCm / 2.0;
        if (y >= kneeYCm)
        {
            return -crotchExtCm + (kneeU + crotchExtCm) * (crotchYCm - y) / (crotchYCm - kneeYCm);
        }
        return kneeU + (hemU - kneeU) * (kneeYCm - y) / (kneeYCm - hemYCm);
    }

    /// <summary>前か後ろの1枚を製図する。</summary>
    static PantsPanel BuildPanel(
        string id, string label, PantsOptions o,
        double hipWCm, double crotchExtCm, double kneeWCm, double hemWCm,
        double waistYCm, double hipYCm, double crotchYCm,
        double kneeYCm, double hemYCm, double backRiseCm,
        IReadOnlyList<(double yCm, double add)> legLevels)
    {
        // The front passes zero here, so only the back waist is raised.
        double waistY = waistYCm + backRiseCm;            // 後ろ身頃の上げ幅
        double waistW = hipWCm * o.WaistRatio;

        // ---- 横座標（縦地からの距離） ----
        double hipFBPos = (hipWCm - crotchExtCm) / 2.0;
        double kneeFBPos = hipFBPos + kneeWCm / 2.0;
        double kneeIBPos = hipFBPos - kneeWCm / 2.0;
        // The inner knee and hem points mirror the outer ones about hipFBPos. The outer hem corner
        // comes from the lowest leg level instead.
        double hemIBPos = hipFBPos - hemWCm / 2.0;

        // 脇線のわたり線上の点。ヒップから膝への直線上にある。
        double crotchDartPos = hipWCm + (kneeFBPos - hipWCm) *
                               (hipYCm - crotchYCm) / (hipYCm - kneeYCm);

        // ---- 輪郭をたどる ----
        var pts = new List<(double x, double y)>();
        // Returns the index of the last point, so each boundary range includes the endpoint it
        // shares with the previous boundary.
        int Mark() => pts.Count - 1;
        var idx = new Dictionary<string, (int First, int Last)>(StringComparer.Ordinal);

        // ウエスト
        pts.Add((0, waistY));
        int s0 = Mark();
        pts.Add((waistW, waistY));
        idx["waist"] = (s0, Mark());

        // 脇線。ヒップからわたり線を経て裾へ。
        int s1 = Mark();
        pts.Add((hipWCm, hipYCm));
        pts.Add((crotchDartPos, crotchYCm));
        // Levels are walked from top to bottom. Levels on or above the crotch line are skipped
        // because crotchDartPos already covers that height.
        for (int i = legLevels.Count - 1; i >= 0; i--)
        {
            double y = legLevels[i].yCm;
            if (y < crotchYCm - 1e-9)
            {
                // わたり線より下は、膝で屈曲する外側線に広げ量を足す。
                double outU = OuterUAt(y, hipWCm, crotchExtCm, kneeWCm, hemWCm,
                                       hipYCm, kneeYCm, hemYCm);
                pts.Add((outU + legLevels[i].add, y));
            }
        }
        idx["outseam"] = (s1, Mark());

        // 裾
        int s2 = Mark();
        pts.Add((hemIBPos, hemYCm));
        idx["hem"] = (s2, Mark());

        // 内股線。膝を経て股ぐりの内側点へ。
        int s3 = Mark();
        // The inseam goes straight from the hem to the knee to the crotch point; leg additions
        // never widen the inner side.
        pts.Add((kneeIBPos, kneeYCm));
        // わたり線の内側の頂点。
        pts.Add((-crotchExtCm, crotchYCm));
        idx["inseam"] = (s3, Mark());

        // 股ぐり曲線（二次ベジェ）。内側点からヒップ線上の縦地の点へ。
        int s5 = Mark();
        var p0 = (x: -crotchExtCm, y: crotchYCm);                  // 股ぐり内側点
        var p1 = (x: 0.0, y: crotchYCm);                           // わたり線と縦地の交点
        var p2 = (x: 0.0, y: hipYCm);                              // ヒップ線上の縦地の点
        // Starts at i=1 because p0 is already in the list. With 4 segments, u=0.5 gives
        // x=-0.25×extension and y=0.75×crotchY+0.25×hipY.
        for (int i = 1; i <= o.CrotchCurveSegments; i++)
        {
            double u = (double)i / o.CrotchCurveSegments;
            double inv = 1.0 - u;
            double bx = inv * inv * p0.x + 2.0 * inv * u * p1.x + u * u * p2.x;
            double by = inv * inv * p0.y + 2.0 * inv * u * p1.y + u * u * p2.y;
            pts.Add((bx, by));
        }
        // ウエストの起点へ戻って閉じる
        pts.Add((0, waistY));
        idx["crotch"] = (s5, Mark());

        // センチメートルからメートルへ
        var m = pts
            .Select(p => (x: p.x / 100.0, y: p.y / 100.0))
            .ToArray();

        // The crotch-line width spans from the inner crotch point to the side-seam point on that
        // line.
        return new PantsPanel(
            id, label, m, idx,
            waistW / 100.0,
            hipWCm / 100.0,
            (crotchDartPos + crotchExtCm) / 100.0,
            kneeWCm / 100.0,
            hemWCm / 100.0,
            crotchExtCm / 100.0,
            hipFBPos / 100.0);
    }
}
