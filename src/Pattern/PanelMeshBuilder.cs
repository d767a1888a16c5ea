/*
 * Builds the front and back body panels of a shirt as two triangle grids laid over the torso. Rows
 * run from the hem up to the underarm on the body's cross-sections pushed outward by the fitted
 * clearance, and from the underarm to the shoulder line as a yoke that narrows to the shoulder
 * points and never sinks into the body. The front is the −Y half and the back the +Y half; +X is
 * the wearer's right. The top row holds the neckline between the two side neck points and the
 * sloped shoulder seam outside them, where front and back meet on the body's mid plane.
 */
namespace NorroRia.Pattern;

public static class PanelMeshBuilder
{
    /// <summary>脇の下の上側で体の輪郭から外へ取る余白 [m]。</summary>
    private const double ShoulderClearM = 0.004;

    public static BuiltPanels Build(BasicTorsoFile body, PatternParams p)
    {
        var anchors = body.WarpAnchors;
        // Sections with fewer than three loop points are dropped, loop points go from cm to
        // metres, and sorting by Z ascending makes sections[0] the lowest one, which later clamps
        // the hem.
        var sections = body.CrossSections
            .Where(s => s.LoopPtsCm.Length >= 3)
            .Select(s => (Z: s.ZMeters(anchors), Ring: BodyRadiusProfile.FromLoop(
                s.LoopPtsCm.Select(q => (q[0] / 100.0, q[1] / 100.0)).ToArray())))
            .OrderBy(s => s.Z)
            .ToArray();
        if (sections.Length == 0) throw new InvalidOperationException("基準トルソに断面がありません。");

        // A landmark's T is a fraction of the ankle-to-neck span; for example, ankle 5 cm, neck
        // 150 cm and T 0.5 give (5 + 72.5) / 100 = 0.775 m. A missing landmark yields the fallback
        // height.
        double Height(string name, double fallback) => body.Landmarks.TryGetValue(name, out var l)
            ? (anchors.AnkleYCm + l.T * (anchors.NeckYCm - anchors.AnkleYCm)) / 100.0
            : fallback;
        double neckZ = anchors.NeckYCm / 100.0;
        double lowZ = sections[0].Z;
        // Keeping the underarm at least 2 cm below the neck gives the yoke rows a positive height.
        double underarmZ = Math.Min(Height("underarm", neckZ - 0.15), neckZ - 0.02);
        double waistZ = Height("waist", underarmZ - 0.2);
        double hipZ = Height("hip", waistZ - 0.18);
        // The hem comes from the first source that is set: a distance below the waist, then a
        // garment length measured down from the underarm, and otherwise the hip.
        double hemZ = p.HemBelowWaistM is { } below ? waistZ - below
            : p.GarmentLengthM > 0 ? underarmZ - p.GarmentLengthM
            : hipZ;
        // Math.Clamp throws when its minimum exceeds its maximum, so the lowest section must sit
        // at least 5 cm below the underarm.
        hemZ = Math.Clamp(hemZ, lowZ, underarmZ - 0.05);

        // Picks the nearest section without interpolating between sections; on a tie, the stable
        // OrderBy keeps the lower section.
        var ring = (double z) => sections.OrderBy(s => Math.Abs(s.Z - z)).First().Ring;
        double bandClearance(double z)
        {
            // 帯ごとのゆとりを、高さの間で線形に補間して全周ゆとりに足す。
            var bands = new (double Z, double C)[]
            {
                (hemZ, p.ClearanceHemM), (hipZ, p.ClearanceHipM), (waistZ, p.ClearanceWaistM),
                (Height("underbust", (waistZ + underarmZ) / 2), p.ClearanceUnderbustM), (underarmZ, p.ClearanceUpperM),
            };
            // Sorting is needed because landmark heights, or the underbust fallback, need not
            // arrive in height order.
            Array.Sort(bands, (a, b) => a.Z.CompareTo(b.Z));
            if (z <= bands[0].Z) return p.ClearanceM + bands[0].C;
            for (int i = 1; i < bands.Length; i++)
            {
                if (z > bands[i].Z) continue;
                // Example: waist at 1.00 m with 0.02 and underbust at 1.15 m with 0.04; z = 1.05
                // gives t = 1/3 and a band value of 0.0267, plus ClearanceM. Heights outside the
                // bands take the end values, and the 1e-9 floor guards coinciding heights.
                double t = (z - bands[i - 1].Z) / Math.Max(1e-9, bands[i].Z - bands[i - 1].Z);
                return p.ClearanceM + bands[i - 1].C + t * (bands[i].C - bands[i - 1].C);
            }
            return p.ClearanceM + bands[^1].C;
        }

        var neckRing = ring(neckZ);
        double cx = neckRing.CenterXM, cy = ring(underarmZ).CenterYM;
        // OnBody places X with sin θ and Y with cos θ, so π/2 and −π/2 are the two sides, π is the
        // front (−Y) and 0 is the back (+Y). The wider side sets a symmetric neck width.
        double neckHalfX = Math.Max(neckRing.RadiusAt(Math.PI / 2), neckRing.RadiusAt(-Math.PI / 2)) + p.NecklineOffsetM;
        double neckHalfYFront = neckRing.RadiusAt(Math.PI) + p.NecklineOffsetM;
        double neckHalfYBack = neckRing.RadiusAt(0) + p.NecklineOffsetM;
        double slope = Math.Tan(p.ShoulderAngleDeg * Math.PI / 180.0);
        double shoulderHalfX = neckHalfX + p.ShoulderLengthM * Math.Cos(p.ShoulderAngleDeg * Math.PI / 180.0);
        // The top line is flat at neckZ between the side neck points and drops by slope per metre
        // outside them; at 20°, 5 cm beyond a neck point lies about 1.8 cm lower.
        double TopZ(double x) => Math.Abs(x - cx) <= neckHalfX ? neckZ : neckZ - (Math.Abs(x - cx) - neckHalfX) * slope;

        double edge = Math.Max(0.004, p.TargetEdgeM);
        var underRing = ring(underarmZ);
        // Half the circumference of a circle whose radius is the mean side radius plus clearance.
        // For radii 0.15 and 0.15, clearance 0.02 and edge 0.02: 0.534 m gives 27 columns, which
        // becomes 28 on the next line.
        double halfPerimeter = Math.PI * 0.5 * (underRing.RadiusAt(Math.PI / 2) + underRing.RadiusAt(-Math.PI / 2) + 2 * bandClearance(underarmZ));
        int cols = Math.Max(8, (int)Math.Round(halfPerimeter / edge));
        // An even count puts column cols/2 at angle π (front) or 0 (back) and at x = cx on the top
        // row, so a column lies on the centre line.
        if (cols % 2 == 1) cols++;
        int rowsBelow = Math.Max(2, (int)Math.Ceiling((underarmZ - hemZ) / edge));
        int rowsAbove = Math.Max(2, (int)Math.Ceiling((neckZ - underarmZ) / edge));
        double armholeDepth = 0.35 * Math.Min(underRing.RadiusAt(Math.PI), underRing.RadiusAt(0));

        // Holds one entry per row from hem to underarm, added only while the front panel is built;
        // each pair repeats the same clearance.
        var clearanceSections = new List<(double sectionZ, (double signed, double physicalClearance)[] clearances)>();

        Panel BuildPanel(bool front)
        {
            // Row rowsBelow is the underarm row, which ends the body part and starts the yoke
            // blend.
            int rows = rowsBelow + rowsAbove + 1;
            var grid = new Vec3[rows, cols + 1];
            // 列 j の角度：前は +X の脇（π/2）から前中心（π）を通って −X の脇（3π/2）へ、後ろは逆回り。
            double Angle(int j) => front ? Math.PI / 2 + Math.PI * j / cols : Math.PI / 2 - Math.PI * j / cols;
            Vec3 OnBody(double z, double theta, out double bodyR, out double clear)
            {
                var r = ring(z);
                bodyR = r.RadiusAt(theta);
                clear = bandClearance(z);
                double rr = bodyR + clear;
                return new Vec3(r.CenterXM + rr * Math.Sin(theta), r.CenterYM + rr * Math.Cos(theta), z);
            }
            for (int i = 0; i <= rowsBelow; i++)
            {
                double z = hemZ + (underarmZ - hemZ) * i / rowsBelow;
                var row = new (double, double)[cols + 1];
                for (int j = 0; j <= cols; j++)
                {
                    grid[i, j] = OnBody(z, Angle(j), out double bodyR, out double clear);
                    row[j] = (clear, clear);
                }
                if (front) clearanceSections.Add((z, row));
            }
            // 肩線：脇の肩先から首の脇（SNP）まで身頃の中面、首の間は衿ぐりの楕円。
            var top = new Vec3[cols + 1];
            for (int j = 0; j <= cols; j++)
            {
                // Column 0 sits at cx + shoulderHalfX and column cols at cx − shoulderHalfX,
                // matching Angle, which puts column 0 on the +X side. Outside the neck, y stays at
                // cy, so front and back top rows coincide.
                double x = cx + shoulderHalfX * (1.0 - 2.0 * j / cols);
                double dx = x - cx;
                double y = cy;
                if (Math.Abs(dx) < neckHalfX)
                {
                    // e is 1 at the centre, giving the full front or back neck depth, and falls to
                    // 0 at the side neck points.
                    double e = Math.Sqrt(Math.Max(0, 1 - dx * dx / (neckHalfX * neckHalfX)));
                    y = front ? neckRing.CenterYM - neckHalfYFront * e : neckRing.CenterYM + neckHalfYBack * e;
                }
                top[j] = new Vec3(x, y, TopZ(x));
            }
            for (int i = rowsBelow + 1; i < rows; i++)
            {
                double s = (double)(i - rowsBelow) / rowsAbove;
                for (int j = 0; j <= cols; j++)
                {
                    Vec3 a = grid[rowsBelow, j];
                    Vec3 b = top[j];
                    Vec3 q = a + (b - a) * s;
                    // The top row skips the bulge and the push-out, so the shoulder seam and
                    // neckline stay exactly where they were computed.
                    if (i < rows - 1)
                    {
                        // 袖ぐりを開く：脇の列ほど前は −Y、後ろは +Y へ膨らませ、数列かけて戻す。
                        int fromSide = Math.Min(j, cols - j);
                        // Example with 28 columns: cols/6 is 4, so column 0 gets weight 1, column
                        // 2 gets 0.5, and columns from 4 inward get 0. sin(πs) makes the bulge
                        // vanish at the underarm and top rows.
                        double w = Math.Max(0.0, 1.0 - (double)fromSide / Math.Max(1, cols / 6));
                        if (w > 0) q += new Vec3(0, (front ? -1 : 1) * armholeDepth * Math.Sin(Math.PI * s) * w, 0);
                        // 体にめり込むなら、その高さの断面から外へ押し出す。
                        var r = ring(q.Z);
                        double ddx = q.X - r.CenterXM, ddy = q.Y - r.CenterYM;
                        // Atan2(dx, dy) uses the same angle convention as OnBody, so RadiusAt is
                        // read at the matching direction.
                        double theta = Math.Atan2(ddx, ddy);
                        double need = r.RadiusAt(theta) + ShoulderClearM;
                        double have = Math.Sqrt(ddx * ddx + ddy * ddy);
                        // Points are only moved outward to the radius plus clearance, never pulled
                        // inward; a point exactly at the centre is left alone.
                        if (have < need && have > 1e-9)
                            q = new Vec3(r.CenterXM + ddx * need / have, r.CenterYM + ddy * need / have, q.Z);
                    }
                    grid[i, j] = q;
                }
            }

            var verts = new Vec3[rows * (cols + 1)];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j <= cols; j++) verts[i * (cols + 1) + j] = grid[i, j];
            var tris = new List<int[]>();
            for (int i = 0; i + 1 < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // a is the current vertex, b the next column, d the same column one row up and
                    // c the next column one row up.
                    int a = i * (cols + 1) + j, b = a + 1, c = a + cols + 2, d = a + cols + 1;
                    // 外から見て反時計回りになるよう、前と後ろで巻きを逆にする。
                    if (front) { tris.Add([a, b, c]); tris.Add([a, c, d]); }
                    else { tris.Add([a, c, b]); tris.Add([a, d, c]); }
                }
            int topRow = (rows - 1) * (cols + 1);
            // 袖ぐり：+X 側（右）の脇の列を、脇の下から肩先まで。
            var armhole = Enumerable.Range(rowsBelow, rowsAbove + 1).Select(i => i * (cols + 1)).ToArray();
            // Returns the top-row vertex closest in X; on a tie the lowest column wins.
            int Nearest(double x) => Enumerable.Range(0, cols + 1).OrderBy(j => Math.Abs(verts[topRow + j].X - x)).First() + topRow;
            int snpRight = Nearest(cx + neckHalfX), snpLeft = Nearest(cx - neckHalfX);
            var margin = Enumerable.Range(0, cols + 1).Select(j => topRow + j)
                .Where(k => Math.Abs(verts[k].X - cx) < neckHalfX - 1e-9).ToArray();
            return new Panel(verts, tris.ToArray(), armhole, snpLeft, snpRight, margin, topRow);
        }

        var frontPanel = BuildPanel(front: true);
        var backPanel = BuildPanel(front: false);
        int tr = frontPanel.TopRow;
        // Back top vertices use the same X formula as the front, so column j pairs front and back
        // points across the shoulder seam outside the neck.
        var shoulderSegments = Enumerable.Range(0, cols + 1)
            .Where(j => Math.Abs(frontPanel.Vertices[tr + j].X - cx) >= neckHalfX - 1e-9)
            .Select(j => (frontPanel.Vertices[tr + j], backPanel.Vertices[tr + j]))
            .ToArray();
        var divide = shoulderSegments.Select(s => s.Item1).ToArray();
        var diag = $"[PanelMesh] 裾z={hemZ * 100:F1}cm 脇z={underarmZ * 100:F1}cm 首z={neckZ * 100:F1}cm "
                 + $"列={cols} 行={rowsBelow}+{rowsAbove} 首幅={neckHalfX * 200:F1}cm 肩先幅={shoulderHalfX * 200:F1}cm";

        return new BuiltPanels(
            frontPanel.Vertices, frontPanel.Triangles,
            backPanel.Vertices, backPanel.Triangles,
            diag,
            frontPanel.Armhole, backPanel.Armhole,
            neckHalfX, neckZ,
            frontPanel.SnpLeft, frontPanel.SnpRight,
            backPanel.SnpLeft, backPanel.SnpRight,
            frontPanel.Margin, backPanel.Margin,
            frontPanel.Vertices[tr],
            shoulderSegments,
            clearanceSections.ToArray(),
            underarmZ,
            divide);
    }

    private sealed record Panel(Vec3[] Vertices, int[][] Triangles, int[] Armhole, int SnpLeft, int SnpRight, int[] Margin, int TopRow);
}
