/*
 * Builds two copies of a skirt mesh from a circular-sector pattern by bending each pattern row
 * onto a cone around a fixed center. The reference mesh uses the sector's natural half angle, and
 * the start pose uses a capped angle. Build makes both vertex grids and then edits only the start
 * grid in a fixed order: rings that cut into the body are pushed outward first, then pleat waves
 * are added on top. It then measures the waist ring, builds the shared triangle list and a
 * pattern-space UV panel, and returns everything with a fit log.
 */
namespace NorroRia.Pattern;

/// <summary>スカート：型紙の扇を円錐へ曲げ、寸法メッシュと開始姿勢を作る。</summary>
public static class SkirtBuilder
{
    /// <summary>開始姿勢の半頂角の上限（度）の既定値。</summary>
    public const double MaxHalfAngleDeg = 65.0;

    /// <summary>ひだの振幅をウエストから滑らかに立ち上げる区間（丈方向の割合）。</summary>
    private const double PleatRampFraction = 0.4;

    /// <summary>体逃がしの輪を標本化するとき、列1本あたりに取る点数。</summary>
    private const int CurveSamplesPerColumn = 8;

    /// <summary>型紙の扇を、自然値の半頂角の円錐（寸法メッシュ）と、上限付きの半頂角の円錐（開始姿勢）に曲げて置く。
    /// 開始姿勢には体逃がしとひだの種まきを加える。</summary>
    public static SkirtRestShape Build(SkirtSector sector, IReadOnlyList<(double XM, double YM)> waistRingM, int radialSegments,
        double waistZM, double centerXM, double centerYM,
        IReadOnlyList<(double ZM, (double, double)[]? RingM)>? bodySections = null, double ringClearanceM = 0.0, int pleatCount = 0, double maxHalfAngleDeg = MaxHalfAngleDeg)
    {
        // At least three waist points are needed to form a closed ring, and radialSegments of zero
        // would make the row fraction v divide by zero.
        if (waistRingM.Count < 3) throw new ArgumentOutOfRangeException(nameof(waistRingM));
        if (radialSegments < 1) throw new ArgumentOutOfRangeException(nameof(radialSegments));

        double c0 = sector.NaturalHalfAngleRad;
        double c1 = sector.HalfAngleRad(maxHalfAngleDeg);
        double slack = sector.SlackCoefficient(c1);
        double centerX = centerXM;
        double centerY = centerYM;

        // There is one extra row because row 0 is the waist and row radialSegments is the hem, so
        // v runs from 0 to 1. For example, with 4 segments, row 2 has v = 0.5 and lies halfway
        // between RInner and ROuter.
        int rows = radialSegments + 1;
        int cols = waistRingM.Count;
        // 各行の半径を円錐に載せ、列を等しい方位角で並べる（i=0 はウエストリングそのもの）。
        Vec3[] BendToCone(double halfAngle)
        {
            var vertices = new Vec3[rows * cols];
            for (int i = 0; i < rows; i++)
            {
                double v = (double)i / radialSegments;
                double r = sector.RInner + ((sector.ROuter - sector.RInner) * v);
                var (rel, depth) = sector.Cone(r, halfAngle);
                for (int j = 0; j < cols; j++)
                {
                    if (i == 0)
                    {
                        // Row 0 copies the measured waist ring in both meshes whatever the half
                        // angle, so the waist always matches the body and the waist rows of the
                        // two grids are identical.
                        vertices[(i * cols) + j] = new Vec3(waistRingM[j].XM, waistRingM[j].YM, waistZM);
                    }
                    else
                    {
                        // X takes the sine and Y the cosine of the azimuth, so an azimuth of 0
                        // points along +Y; SeedPleats uses Atan2(dx, dy) to match this convention.
                        double beta = SkirtSector.Azimuth((double)j / cols);
                        var p = new Vec3(centerX + (rel * Math.Sin(beta)), centerY + (rel * Math.Cos(beta)), waistZM - depth);
                        vertices[(i * cols) + j] = p;
                    }
                }
            }
            return vertices;
        }

        // 寸法メッシュは自然値の半頂角、開始姿勢は上限付きの半頂角で作る。
        Vec3[] vertices = BendToCone(c0);
        // The start grid is a separate array because ring clearance and pleat seeding overwrite it
        // in place, while the reference grid must keep the pattern's true dimensions.
        Vec3[] startVertices = BendToCone(c1);
        var relief = ApplyRingClearance(startVertices, rows, cols, radialSegments, sector, c1, waistZM, centerX, centerY, bodySections, ringClearanceM);

        // ひだ起こし（<paramref name="pleatCount"/>本）は開始姿勢に掛ける。
        var pleat = SeedPleats(startVertices, rows, cols, radialSegments, sector, c1, centerX, centerY, pleatCount);

        // ウエストリングの半径と真円のずれ（正=外へ、負=内へ）
        double ringR = sector.RInner * Math.Sin(c1);
        // Row 0 is the same in both grids, so measuring it in the reference grid against the
        // capped-angle circle radius still gives the waist fit of the start pose.
        double minDev = double.PositiveInfinity, maxDev = double.NegativeInfinity;
        double ringArcM = 0.0;
        for (int j = 0; j < cols; j++)
        {
            double x = vertices[j].X - centerX, y = vertices[j].Y - centerY;
            double dev = Math.Sqrt((x * x) + (y * y)) - ringR;
            minDev = Math.Min(minDev, dev);
            maxDev = Math.Max(maxDev, dev);
            // The modulo closes the loop, so the last point connects back to point 0.
            ringArcM += (vertices[(j + 1) % cols] - vertices[j]).Length();
        }

        // 面：各(層,列)に三角形2枚
        int[][] faces = new int[radialSegments * cols * 2][];
        int fi = 0;
        for (int i = 0; i < radialSegments; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                int jn = (j + 1) % cols;
                int r0 = (i * cols), r1 = ((i + 1) * cols);
                faces[fi++] = new[] { r0 + j, r0 + jn, r1 + jn };
                faces[fi++] = new[] { r0 + j, r1 + jn, r1 + j };
            }
        }

        // The waist ring is simply the first cols vertex indices, because row 0 fills that range.
        var waistRing = new int[cols];
        for (int j = 0; j < cols; j++) waistRing[j] = j;

        // 型紙座標のパネルメッシュ
        SectorPanelMesh panelMesh = BuildPanelMesh(sector, rows, cols, radialSegments);

        // Clearance and pleats keep each ring's Z, so the last vertex still lies at the cone's hem
        // height.
        double hemZ = startVertices[^1].Z;
        // As a worked example, a natural angle of 70° capped at 65° gives 1 − 0.9063/0.9397 ≈
        // 0.0355, so the start hem is 3.55% shorter around than the pattern.
        double hemSlack = 1.0 - Math.Sin(c1) / Math.Sin(c0);   // 開始姿勢が型紙より周方向に縮んでいる割合
        // The slack text appears only when the slack coefficient exceeds 1e-6; otherwise the log
        // reports no excess.
        string log = $"[Skirt3D] 中心角={sector.AngleDeg:F1}度 半頂角={c1 * 180.0 / Math.PI:F2}度" +
            $"(自然値={sector.NaturalHalfAngleRad * 180.0 / Math.PI:F2}度" +
            $"{(slack > 1e-6 ? $"・頭打ちにより余り係数={slack:F4}＝開始姿勢は周方向に{hemSlack * 100.0:F2}%縮んでいる（寸法メッシュは自然値で作るので型紙どおり）" : "・余り無し")}) " +
            $"内半径={sector.RInner * 100.0:F2}cm 外半径={sector.ROuter * 100.0:F2}cm 丈={sector.LengthM * 100.0:F1}cm " +
            $"格子={rows}行×{cols}列 ウエストZ={waistZM * 100.0:F1}cm 裾Z={hemZ * 100.0:F1}cm" +
            $"\n[Skirt3D] ウエストfit: 真円半径={ringR * 100.0:F2}cm に対する実断面の変化 {minDev * 100.0:+0.00;-0.00}〜{maxDev * 100.0:+0.00;-0.00}cm、" +
            $"リング周長={ringArcM * 100.0:F2}cm（型紙の内周弧長={sector.WaistArcM * 100.0:F2}cm、" +
            $"差={(ringArcM - sector.WaistArcM) * 100.0:+0.00;-0.00}cm）" +
            $"\n[Skirt3D] 開始姿勢の体逃がし: {relief.ReliefRings}リング/{relief.ReliefVertices}頂点" +
            $"（最大{relief.ReliefMaxDepthM * 100.0:F2}cm、弧長の誤差は最大{relief.ReliefLengthErrorM * 1000.0:F3}mm。" +
            $"布の寸法を決めるメッシュは変えていない）" +
            $"\n[Skirt3D] プリーツの種まき: {(pleat.Count > 0 ? $"{pleat.Count}本、振幅は裾で{pleat.AmplitudeAtHemM * 100.0:F2}cm" : "無し")}";

        // Both half angles are passed in degrees. The capped one is for the start pose and the
        // natural one is for the reference mesh.
        return new SkirtRestShape(vertices, startVertices, faces, waistRing, panelMesh,
            sector, c1 * 180.0 / Math.PI, c0 * 180.0 / Math.PI, centerX, centerY, waistZM, log);
    }

    /// <summary>体逃がし：体の断面を貫く開始姿勢の輪を体の外側へ押し出し、弧長で等分し直す。
    /// <paramref name="startVertices"/>（開始姿勢の格子点）だけを書き換える。</summary>
    private static (int ReliefRings, int ReliefVertices, double ReliefMaxDepthM, double ReliefLengthErrorM) ApplyRingClearance(
        Vec3[] startVertices, int rows, int cols, int radialSegments, SkirtSector sector, double halfAngle,
        double waistZM, double centerX, double centerY,
        IReadOnlyList<(double ZM, (double, double)[]? RingM)>? bodySections, double clearanceM)
    {
        // Without body sections, the start grid is left as the cone and every statistic is zero.
        if (bodySections == null || bodySections.Count == 0) return (0, 0, 0.0, 0.0);
        int reliefRings = 0, startedInBodyVertices = 0;
        double maxDepth = 0.0;
        double maxLengthError = 0.0;
        for (int i = 1; i < rows; i++)   // i=0 のウエストリングは動かさない
        {
            double v = (double)i / radialSegments;
            double r = sector.RInner + ((sector.ROuter - sector.RInner) * v);
            var (coneRadius, depth) = sector.Cone(r, halfAngle);
            double zM = waistZM - depth;
            var section = NearestSection(bodySections, zM, out double gapM);
            // Rings whose nearest section is more than 0.02 m above or below them are skipped, as
            // are rings whose nearest entry has a null loop.
            if (section == null || gapM > 0.02) continue;   // 2cmより離れた断面しか無ければ対象にしない
            var profile = BodyRadiusProfile.FromLoop(section, centerX, centerY);
            bool pierced = false;
            for (int j = 0; j < cols; j++)
            {
                // Penetration is tested only at the column azimuths, so the body poking out
                // between two columns does not trigger relief.
                if (profile.RadiusAt(SkirtSector.Azimuth((double)j / cols)) + clearanceM <= coneRadius) continue;
                pierced = true;
                break;
            }
            if (!pierced) continue;
            // 輪の半径は「体の半径＋余裕」と「内へずらした円錐半径」の大きい方。弧長が円錐の周長に合うずらし量を二分法で探す。
            double RadiusAt(double beta, double shift) => Math.Max(profile.RadiusAt(beta) + clearanceM, coneRadius - shift);
            double targetArc = Math.Tau * coneRadius;
            // The bracket runs from no shift to the full cone radius. Forty halvings shrink it by
            // a factor of about 10^12. If the body alone is longer than the target, the search
            // settles near hi and the remaining mismatch is recorded below.
            double lo = 0.0, hi = coneRadius;
            for (int it = 0; it < 40; it++)
            {
                double m = 0.5 * (lo + hi);
                if (CurveArcLength(RadiusAt, m, cols) > targetArc) lo = m; else hi = m;
            }
            double inwardShift = 0.5 * (lo + hi);
            maxLengthError = Math.Max(maxLengthError, Math.Abs(CurveArcLength(RadiusAt, inwardShift, cols) - targetArc));
            // This overwrites row i with points spaced evenly by arc length, starting at azimuth
            // −π, at the cone's height.
            ResampleByArcLength(RadiusAt, inwardShift, cols, centerX, centerY, zM, startVertices, i * cols);
            for (int j = 0; j < cols; j++)
            {
                double dx = startVertices[(i * cols) + j].X - centerX, dy = startVertices[(i * cols) + j].Y - centerY;
                double r2 = Math.Sqrt((dx * dx) + (dy * dy));
                // Only points that now lie outside the cone radius are counted, and the largest
                // outward displacement is kept as the relief depth.
                if (r2 > coneRadius + 1e-9) { startedInBodyVertices++; maxDepth = Math.Max(maxDepth, r2 - coneRadius); }
            }
            reliefRings++;
        }
        return (reliefRings, startedInBodyVertices, maxDepth, maxLengthError);
    }

    /// <summary>ひだを起こす：開始姿勢の各輪の半径を方位角に沿って <paramref name="pleatCount"/> 山で波打たせる。
    /// 振幅は余り係数から求め、ウエストから <see cref="PleatRampFraction"/> の区間で滑らかに立ち上げる。</summary>
    private static (int Count, double AmplitudeAtHemM) SeedPleats(Vec3[] startVertices, int rows, int cols, int radialSegments, SkirtSector sector,
        double startHalfAngle, double centerX, double centerY, int pleatCount)
    {
        double slack = sector.SlackCoefficient(startHalfAngle);
        // With no pleats requested or no slack, the start grid is left unchanged.
        if (pleatCount <= 0 || slack <= 1e-6) return (0, 0.0);
        int pleats = pleatCount;
        double highestAmp = 0.0;
        for (int i = 1; i < rows; i++)   // i=0 のウエストリングは動かさない
        {
            double v = (double)i / radialSegments;
            double r = sector.RInner + ((sector.ROuter - sector.RInner) * v);
            // The cone radius is computed here directly as r times the sine of the half angle.
            double coneRadius = r * Math.Sin(startHalfAngle);
            if (coneRadius <= 1e-9) continue;
            // mu is the extra circumference the pleat wave should take up on this ring.
            double mu = r * slack;

            // A wave R + a·cos(nθ) lengthens the ring by about π·n²·a²/(2R), and solving for a
            // gives this formula. For example, R = 0.3 m, mu = 0.03 m and 8 pleats give a ≈ 0.0095
            // m.
            double amp = Math.Sqrt(2.0 * coneRadius * mu / (Math.PI * pleats * pleats));
            double t = Math.Clamp(v / PleatRampFraction, 0.0, 1.0);
            // Smoothstep ramp: v = 0.2 gives t = 0.5 and a factor of 0.5. The amplitude is 0 at
            // the waist and full from 40% of the length downward.
            amp *= t * t * (3.0 - (2.0 * t));
            if (amp <= 1e-9) continue;
            highestAmp = Math.Max(highestAmp, amp);
            for (int j = 0; j < cols; j++)
            {
                int k = (i * cols) + j;
                double dx = startVertices[k].X - centerX, dy = startVertices[k].Y - centerY;
                double rad = Math.Sqrt((dx * dx) + (dy * dy));
                if (rad <= 1e-9) continue;
                double theta = Math.Atan2(dx, dy);
                // This scales the point along its current radius, so rings moved by clearance
                // receive the wave on top of their relieved shape.
                double scale = (rad + (amp * Math.Cos(pleats * theta))) / rad;
                startVertices[k] = new Vec3(centerX + (dx * scale), centerY + (dy * scale), startVertices[k].Z);
            }
        }
        // The amplitude returned is the largest one seen over all rows.
        return (pleats, highestAmp);
    }

    #region 体逃がし・ひだ起こしの補助
    /// <summary>方位角 −π〜π を列数×<see cref="CurveSamplesPerColumn"/> 点で標本化した閉曲線の弧長。</summary>
    private static double CurveArcLength(Func<double, double, double> radiusAt, double inwardShift, int cols)
    {
        // Eight samples per column keep the polyline close to the true curve. Sample 0 and the
        // last sample both sit at the seam azimuth, which closes the loop.
        int samples = cols * CurveSamplesPerColumn;
        double length = 0.0;
        double prevX = 0.0, prevY = 0.0;
        for (int s = 0; s <= samples; s++)
        {
            double beta = -Math.PI + (Math.Tau * s / samples);
            double rad = radiusAt(beta, inwardShift);
            double x = rad * Math.Sin(beta);
            double y = rad * Math.Cos(beta);
            if (s > 0) length += Math.Sqrt(((x - prevX) * (x - prevX)) + ((y - prevY) * (y - prevY)));
            prevX = x;
            prevY = y;
        }
        return length;
    }

    /// <summary>閉曲線を弧長で <paramref name="cols"/> 等分し、<paramref name="baseIndex"/> からの輪の頂点として高さ <paramref name="ringZ"/> に置く。</summary>
    private static void ResampleByArcLength(Func<double, double, double> radiusAt, double inwardShift, int cols,
        double centerX, double centerY, double ringZ, Vec3[] vertices, int baseIndex)
    {
        int samples = cols * CurveSamplesPerColumn;
        var xs = new double[samples + 1];
        var ys = new double[samples + 1];
        var cumulative = new double[samples + 1];
        for (int s = 0; s <= samples; s++)
        {
            double beta = -Math.PI + (Math.Tau * s / samples);
            double rad = radiusAt(beta, inwardShift);
            xs[s] = rad * Math.Sin(beta);
            ys[s] = rad * Math.Cos(beta);
            // Cumulative polyline length from the first sample, used to place points at equal arc
            // spacing.
            cumulative[s] = s == 0 ? 0.0 : cumulative[s - 1] + Math.Sqrt(((xs[s] - xs[s - 1]) * (xs[s] - xs[s - 1])) + ((ys[s] - ys[s - 1]) * (ys[s] - ys[s - 1])));
        }
        double step = cumulative[samples] / cols;
        int seg = 0;
        for (int j = 0; j < cols; j++)
        {
            double target = step * j;
            while (seg < samples - 1 && cumulative[seg + 1] < target) seg++;
            double segLength = cumulative[seg + 1] - cumulative[seg];
            // A zero-length segment falls back to its start point instead of dividing by zero.
            double t = segLength > 1e-12 ? (target - cumulative[seg]) / segLength : 0.0;
            vertices[baseIndex + j] = new Vec3(centerX + xs[seg] + ((xs[seg + 1] - xs[seg]) * t),
                centerY + ys[seg] + ((ys[seg + 1] - ys[seg]) * t), ringZ);
        }
    }

    /// <summary>高さ <paramref name="zM"/> に最も近い体の断面の輪を返す（<paramref name="gapM"/> は高さの差）。</summary>
    private static (double, double)[]? NearestSection(IReadOnlyList<(double ZM, (double, double)[]? RingM)> sections, double zM, out double gapM)
    {
        (double, double)[]? best = null;
        // Starting the gap at MaxValue makes the first section win; because the comparison is >=,
        // ties keep the earlier section.
        gapM = double.MaxValue;
        foreach (var (sz, ring) in sections)
        {
            double gap = Math.Abs(sz - zM);
            if (gap >= gapM) continue;
            gapM = gap;
            best = ring;
        }
        return best;
    }
    #endregion

    /// <summary>
    /// 型紙座標（UV）のパネルメッシュを作る。各行は列数＋1点の UV を持つ。
    /// </summary>
    private static SectorPanelMesh BuildPanelMesh(SkirtSector sector, int rows, int cols, int radialSegments)
    {
        var indices = new int[rows * cols];
        // UV rows hold cols + 1 points because the flat sector has two separate side edges:
        // fraction 0 and fraction 1 are different pattern points, while the 3D ring wraps onto a
        // single column.
        var us = new double[rows * (cols + 1)];
        var vs = new double[rows * (cols + 1)];
        for (int i = 0; i < rows; i++)
        {
            double v = (double)i / radialSegments;
            for (int j = 0; j < cols; j++)
            {
                // Each panel index maps directly to the 3D vertex with the same row and column.
                indices[(i * cols) + j] = (i * cols) + j;
            }
            for (int j = 0; j <= cols; j++)
            {
                var (u, verticalV) = sector.Uv((double)j / cols, v);
                us[(i * (cols + 1)) + j] = u;
                vs[(i * (cols + 1)) + j] = verticalV;
            }
        }
        return new SectorPanelMesh(PanelId.Skirt, rows, cols, indices, us, vs);
    }
}
