/*
 * Builds a collar as two ring-shaped bands of triangles stacked on a neck loop, appending
 * vertices, triangles and panel tags to the caller's shared lists. Append first measures the loop
 * by arc length. Every later row is then placed by fractions of that length. The stand rows rise
 * from the loop to a fold. The fall rows then spread outward and down from the top stand row. Each
 * row is resampled to fixed fractions, spaced apart and, for the fall, pushed off the body and
 * clear of the stand. Finally each band is wrapped in a SectorPanelMesh whose UVs come from the
 * sector's flat fan.
 */
using System;
using System.Collections.Generic;

namespace NorroRia.Pattern;

public static class CollarBuilder
{
    /// <summary>
    /// When positive, this fixes the number of stand rows instead of deriving it from stand width
    /// and target edge length.
    /// </summary>
    public static int StandRowsOverride = 0;
    public static bool DrapeFallOverBody = false;
    public static bool PerpendicularBand = true;
    /// <summary>
    /// Threshold on the vertical part of the neck tangent. Above it, PerpendicularTo starts bending
    /// band offsets square to the neckline. At 1.0 or more that bend never happens.
    /// </summary>
    public static double PerpendicularBandVerticality = 0.85;
    /// <summary>
    /// Minimum radial clearance, in metres, that ClearOfStand keeps between a fall vertex and the
    /// stand surface at the same height. Zero or less turns the check off.
    /// </summary>
    public static double StandFallGapM = 0.002;
    const bool AttachFall = true;
    /// <summary>
    /// Minimum spacing between neighbouring columns, as a share of the row's mean segment length.
    /// ResampleAlong and SeparateNeighbours both use it.
    /// </summary>
    const double MinColumnSpacingRatio = 0.6;

    /// <summary>
    /// Appends stand and fall geometry to verts, tris and panels and returns the stand mesh
    /// followed by one or two fall meshes. It returns an empty array, with nothing added, for loops
    /// under six vertices or of near-zero length.
    /// </summary>
    public static SectorPanelMesh[] Append(
        List<Vec3> verts, List<int[]> tris, List<PanelId> panels, IReadOnlyList<int> neckLoop,
        CollarSpec spec, double targetEdgeM, bool neckClosed = true)
    {
        if (neckLoop.Count < 6) return Array.Empty<SectorPanelMesh>();
        // A closed loop starts at the vertex picked by RotateToFrontCenter, so column 0 and the
        // wrap seam sit there. An open loop keeps its given order.
        int[] loop = neckClosed ? RotateToFrontCenter(neckLoop, verts) : System.Linq.Enumerable.ToArray(neckLoop);
        int n = loop.Length;
        // A closed loop counts the segment from its last vertex back to its first. That is why arc
        // has one entry past the last column.
        int segments = neckClosed ? n : n - 1;
        var arc = new double[segments + 1];
        for (int i = 1; i <= segments; i++) arc[i] = arc[i - 1] + (verts[loop[i % n]] - verts[loop[i - 1]]).Length();
        double attach3DM = arc[segments];
        if (attach3DM < 1e-6) return Array.Empty<SectorPanelMesh>();

        double opening = Math.Max(0.0, spec.FrontOpeningM);
        double standOpening = Math.Clamp(spec.StandFrontOpeningM, 0.0, opening);

        bool closed = neckClosed && opening < 1e-6;
        bool standClosed = neckClosed && standOpening < 1e-6;

        int cols = n;
        var columnFraction = new double[n];
        // On a closed loop the last column's fraction stays below 1 because the closing segment is
        // excluded. For four equal segments of 0.1 m, the fractions are 0, 0.25, 0.5 and 0.75.
        for (int j = 0; j < n; j++) columnFraction[j] = arc[j] / attach3DM;

        var rowFClosed = new double[cols];
        var rowFOpen = new double[cols];
        double rightFraction = columnFraction[cols - 1];
        for (int j = 0; j < cols; j++)
        {
            rowFClosed[j] = columnFraction[j];
            // Open rows stretch the fractions so the last column lands at 1. In the four-segment
            // example this gives 0, 1/3, 2/3 and 1.
            rowFOpen[j] = rightFraction > 1e-9 ? columnFraction[j] / rightFraction : 0.0;
        }

        // The XY centroid and the mean radius of the loop are the axis and scale that all radial
        // moves below are measured against.
        double cx = 0, cy = 0;
        foreach (int i in loop) { cx += verts[i].X; cy += verts[i].Y; }
        cx /= n;
        cy /= n;
        double neckOuterR = 0;
        foreach (int i in loop) neckOuterR += Math.Sqrt((verts[i].X - cx) * (verts[i].X - cx) + (verts[i].Y - cy) * (verts[i].Y - cy));
        neckOuterR /= n;

        double ru = spec.Stand.WidthM, rg = spec.Fall.WidthM;
        double foldRatio = spec.FoldRatio, edgeRatio = spec.EdgeRatio;
        var standTaper = spec.Stand.Taper;
        var fallTaper = spec.Fall.Taper;
        double gap = Math.Abs(1.0 - foldRatio) * neckOuterR;
        // Rise of the stand, chosen so a slanted edge of length ru covers the radial change gap.
        // For example, ru 0.03, radius 0.06 and foldRatio 1.25 give gap 0.015 and hStand about
        // 0.026. The floor of 0.0625·ru² keeps the rise at least ru/4 when gap nears or exceeds
        // ru.
        double hStand = Math.Sqrt(Math.Max(ru * ru - gap * gap, 0.0625 * ru * ru));
        double gapFall = Math.Abs(edgeRatio - foldRatio) * neckOuterR;
        double hFall = Math.Sqrt(Math.Max(rg * rg - gapFall * gapFall, 0.0625 * rg * rg));

        // The row pitch is derived from the same target as the column pitch.
        int standRows = StandRowsOverride > 0 ? StandRowsOverride : StandRowCount(ru);
        // The fall always derives its row count, so StandRowsOverride does not affect it.
        int fallRows = StandRowCount(rg);

        // A split puts the columns from cols/2 onward in the right-hand fall panel. It is used
        // only on open collars with at least four columns. Otherwise splitFallCol equals cols, so
        // no column reaches it.
        int splitFallCol = spec.SplitFall && !closed && cols >= 4 ? cols / 2 : cols;

        var standRows_ = new List<int[]> { System.Linq.Enumerable.ToArray(loop) };
        var standUv = new List<double[]> { BuildFRow(0.0) };
        for (int i = 1; i <= standRows; i++)
        {
            double t = (double)i / standRows;
            // Stand rows all use opening height 0, so every stand row shares the fraction row of
            // the loop.
            standRows_.Add(BuildStandRow(t, 0.0, standClosed));
            standUv.Add(BuildFRow(0.0));
            Connect(standRows_[i - 1], standRows_[i], PanelId.CollarStand,
                standClosed, int.MaxValue, PanelId.CollarFallRight);
        }
        var standMesh = BuildPanelMesh(PanelId.CollarStand, standRows_, standUv.ToArray(), spec.Stand, standClosed);

        // The first fall row reuses the top stand row's vertex indices, so the two bands share
        // that seam without duplicate vertices.
        var fallRows_ = new List<int[]> { standRows_[standRows_.Count - 1] };
        var fallUv = new List<double[]> { standUv[standUv.Count - 1] };
        BodyPanelSurface bodySurface = BodyPanelSurface.Build(
            verts, tris, panels, cx, cy, null);
        int clippedPoints = 0;
        for (int i = 1; i <= fallRows; i++)
        {
            double t = (double)i / fallRows;
            double tA = (double)(i - 1) / fallRows;
            // The opening fraction grows with t, so lower fall rows are trimmed further back at
            // the front ends than rows near the fold.
            double[] f = BuildFRow(t);
            double[] fA = BuildFRow(tA);
            var row = new Vec3[cols];
            for (int j = 0; j < cols; j++)
            {
                Vec3 fallBase = NeckSurfacePoint(f[j]);
                double localScale = HorizontalScaleAt(f[j]);
                double localScaleA = HorizontalScaleAt(fA[j]);
                Vec3 tracked = PerpendicularTo(fallBase, TrackByDihedral(fallBase,
                    BandScale(t, localScale), BandLift(t, localScale)), f[j]);
                // With draping on, March walks from the previous row's vertex toward the tracked
                // target. It uses the distance between this row's and the previous row's tracked
                // points as its step length.
                Vec3 prevP = verts[fallRows_[i - 1][j]];
                Vec3 baseA = NeckSurfacePoint(fA[j]);
                Vec3 trackedA = PerpendicularTo(baseA, TrackByDihedral(baseA,
                    BandScale(tA, localScaleA), BandLift(tA, localScaleA)), fA[j]);
                Vec3 travel = tracked - trackedA;
                double travelLen = travel.Length();
                bool onCloth;
                row[j] = DrapeFallOverBody
                    ? bodySurface.March(prevP, tracked, travelLen, out onCloth)
                    : DrapeToCloth(tracked, out onCloth);
                if (onCloth) clippedPoints++;
            }
            // The row is resampled, pushed outside the body, then resampled again, because pushing
            // can bunch columns together. Clearing from the stand runs last so spacing cannot pull
            // a vertex back into the stand.
            ResampleAlong(row, closed ? rowFClosed : rowFOpen, closed);
            if (DrapeFallOverBody) for (int j = 0; j < cols; j++) row[j] = bodySurface.PushOutside(row[j]);
            ResampleAlong(row, closed ? rowFClosed : rowFOpen, closed);
            SeparateNeighbours(row, DrapeFallOverBody ? bodySurface : null, closed);
            for (int j = 0; j < cols; j++) row[j] = ClearOfStand(row[j], j, standRows_);
            var idx = new int[cols];
            for (int j = 0; j < cols; j++) { idx[j] = verts.Count; verts.Add(row[j]); }
            fallRows_.Add(idx);
            fallUv.Add(f);
            Connect(fallRows_[i - 1], fallRows_[i], PanelId.CollarFall, closed, splitFallCol, PanelId.CollarFallRight);
        }
        SectorPanelMesh[] fallMeshes;
        if (splitFallCol < cols)
        {
            // The right panel's UVs are shifted by twice the larger sector radius, or the longer
            // arc when that is shorter (a flat sector's radius is huge), plus 2 cm, so the two
            // flat pieces lie side by side. The panels share column splitFallCol.
            double fallWrap = Math.Min(2.0 * Math.Max(spec.Fall.RInner, spec.Fall.ROuter), Math.Max(spec.Fall.OuterArcM, spec.Fall.InnerArcM)) + 0.02;
            fallMeshes = new[]
            {
                BuildPanelMesh(PanelId.CollarFall, fallRows_, fallUv.ToArray(), spec.Fall, false, 0, splitFallCol),
                BuildPanelMesh(PanelId.CollarFallRight, fallRows_, fallUv.ToArray(), spec.Fall, false, splitFallCol, cols - 1, fallWrap),
            };
        }
        else
        {
            fallMeshes = new[]
            {
                BuildPanelMesh(PanelId.CollarFall, fallRows_, fallUv.ToArray(), spec.Fall, closed),
            };
        }

        double standDeg = spec.Stand.Theta * 180.0 / Math.PI;
        double fallDeg = spec.Fall.Theta * 180.0 / Math.PI;
        // The wrap angle is the attachment length over the mean radius, in degrees. The log adds a
        // marker when the stand or one fall strip would need more than 360 degrees in the flat.
        double wrapDeg = neckOuterR > 1e-9 ? attach3DM / neckOuterR * 180.0 / Math.PI : 0;
        bool fallSplit = splitFallCol < cols;
        double fallStripDeg = fallSplit ? fallDeg / 2.0 : fallDeg;
        Console.WriteLine(
            $"  襟の型紙の扇: 台襟{standDeg:F0}度 " +
            (fallSplit ? $"上襟{fallDeg:F0}度→左右2枚で各{fallStripDeg:F0}度" : $"上襟{fallDeg:F0}度") +
            (Math.Max(standDeg, fallStripDeg) > 360.0 ? "（**360度超＝型紙が自分に重なる**）" : "") +
            $" ｜ 3Dの回り込み{wrapDeg:F0}度（首を一周して前を下るので360度超は正常）" +
            $" 付け線{attach3DM * 100:F1}cm 列{cols}" +
            $" ｜ 行 台襟{standRows}/上襟{fallRows}" +
            $"（台襟幅{ru * 100:F2}cm÷メッシュ間隔{targetEdgeM * 100:F2}cm＝{ru / Math.Max(targetEdgeM, 1e-6):R}" +
            (StandRowsOverride > 0 ? "／BENCH_STANDROWSで固定" : "") + "）");
        return [standMesh, ..fallMeshes];

        // Maps a length fraction, clamped to 0–1, to a point on the loop. It scans for the segment
        // holding that length and interpolates linearly inside it.
        Vec3 NeckSurfacePoint(double fraction)
        {
            double s = Math.Clamp(fraction, 0.0, 1.0) * attach3DM;
            int k = 0;
            while (k < segments - 1 && arc[k + 1] < s) k++;
            double len = arc[k + 1] - arc[k];
            double u = len > 1e-12 ? (s - arc[k]) / len : 0.0;
            Vec3 a = verts[loop[k]];
            Vec3 b = verts[loop[(k + 1) % n]];
            return new Vec3(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u);
        }

        double EndCutFraction(double h)
        {
            if (!(attach3DM > 1e-9)) return 0.0;
            double notch = spec.NotchWidthM > 1e-9 ? spec.NotchWidthM : spec.Fall.WidthM;
            // The notch width falls back to the fall width when unset. The cut is turned into a
            // fraction of the attachment length and capped at 0.45.
            return Math.Min(0.45, CollarSpec.EndCutM(h, notch, spec.GorgeAngleRad) / attach3DM);
        }

        double OpeningFraction(double h)
        {
            if (closed) return 0.0;
            // The opening runs from the stand's opening at h = 0 to the full opening at h = 1.
            // Half of it is taken at each end, and the total is capped at 0.45 so at least a tenth
            // of the loop stays.
            return Math.Min(0.45,
                0.5 * (standOpening + (opening - standOpening) * Math.Clamp(h, 0.0, 1.0)) / attach3DM + EndCutFraction(h));
        }

        double[] BuildFRow(double h)
        {
            double cut = OpeningFraction(h);
            var f = new double[cols];
            // Squeezes the columns into [cut, 1 − cut]. With cut 0.05, column fraction 0 becomes
            // 0.05 and 0.5 stays 0.5.
            for (int j = 0; j < cols; j++) f[j] = cut + (1.0 - 2.0 * cut) * columnFraction[j];
            return f;
        }

        double HorizontalScaleAt(double fraction)
        {
            // The stand taper is used whenever it exists, and the fall taper only when it is null.
            // Without either, the scale is 1.
            var taper = standTaper ?? fallTaper;
            if (taper is null) return 1.0;
            return taper.ScaleAt(fraction);
        }

        int StandRowCount(double widthM)
        {
            // Rounds width over pitch to the nearest whole number, with exact halves rounded down,
            // and keeps at least 1. For a 0.03 m width, a 0.01 m pitch gives 3 rows, and a 0.012 m
            // pitch gives 2.5, which rounds down to 2.
            return Math.Max(1, (int)Math.Ceiling(widthM / Math.Max(targetEdgeM, 1e-6) - 0.5 - 1e-9));
        }

        static Vec3 DrapeToCloth(Vec3 target, out bool draped)
        {
            draped = false;
            return target;
        }

        Vec3 TrackByDihedral(Vec3 p, double scale, double dz)
        {
            // Scales a point radially about the centroid in XY and lifts it by dz. Z is never
            // scaled.
            return new Vec3(cx + (p.X - cx) * scale, cy + (p.Y - cy) * scale, p.Z + dz);
        }

        Vec3 AttachTangent(double fraction)
        {
            double s = Math.Clamp(fraction, 0.0, 1.0) * attach3DM;
            int k = 0;
            while (k < segments - 1 && arc[k + 1] < s) k++;
            Vec3 a = verts[loop[k]];
            Vec3 d = verts[loop[(k + 1) % n]] - a;
            double len = d.Length();
            // Returns the unit direction of the loop segment at that fraction, or a zero vector
            // for a degenerate segment.
            if (!(len > 1e-12)) return new Vec3(0.0, 0.0, 0.0);
            return new Vec3(d.X / len, d.Y / len, d.Z / len);
        }

        Vec3 PerpendicularTo(Vec3 basePoint, Vec3 target, double fraction)
        {
            if (!PerpendicularBand) return target;
            Vec3 d = target - basePoint;
            double len = d.Length();
            if (len < 1e-12) return target;
            Vec3 tangent = AttachTangent(fraction);
            double dot = d.X * tangent.X + d.Y * tangent.Y + d.Z * tangent.Z;
            var perp = new Vec3(d.X - tangent.X * dot, d.Y - tangent.Y * dot, d.Z - tangent.Z * dot);
            double perpLen = perp.Length();
            if (perpLen < 1e-9) return target;
            double k = len / perpLen;
            var straight = new Vec3(basePoint.X + perp.X * k, basePoint.Y + perp.Y * k, basePoint.Z + perp.Z * k);
            double w = Math.Clamp(
                (Math.Abs(tangent.Z) - PerpendicularBandVerticality) / Math.Max(1e-6, 1.0 - PerpendicularBandVerticality),
                0.0, 1.0);
            return new Vec3(
                target.X + (straight.X - target.X) * w,
                target.Y + (straight.Y - target.Y) * w,
                target.Z + (straight.Z - target.Z) * w);
        }

        int[] BuildStandRow(double t, double h, bool rowClosed)
        {
            double[] f = BuildFRow(h);
            var p = new Vec3[cols];
            for (int j = 0; j < cols; j++)
            {
                Vec3 b = NeckSurfacePoint(f[j]);
                double g = t * HorizontalScaleAt(f[j]);
                // At t = 1 and taper 1, the point sits at foldRatio times its loop radius and
                // hStand higher. t = 0 gives back the loop point itself.
                p[j] = PerpendicularTo(b, TrackByDihedral(b, 1.0 + (foldRatio - 1.0) * g, hStand * g), f[j]);
            }
            ResampleAlong(p, rowClosed ? rowFClosed : rowFOpen, rowClosed);
            SeparateNeighbours(p, null, rowClosed);
            var idx = new int[cols];
            for (int j = 0; j < cols; j++) { idx[j] = verts.Count; verts.Add(p[j]); }
            return idx;
        }

        double BandScale(double t, double w)
        {
            if (w >= 1.0) return foldRatio + (edgeRatio - foldRatio) * t;
            return 1.0 + (foldRatio - 1.0) * w + (edgeRatio - foldRatio) * t;
        }

        double BandLift(double t, double w)
        {
            // The fall starts at the stand's lift, scaled by taper, and drops by hFall at the
            // outer edge.
            if (w >= 1.0) return hStand - hFall * t;
            return hStand * w - hFall * t;
        }

        void Connect(int[] lower, int[] upper, PanelId panel, bool rowClosed,
            int splitCol = int.MaxValue, PanelId rightPanel = PanelId.CollarFallRight)
        {
            int count = rowClosed ? cols : cols - 1;
            for (int j = 0; j < count; j++)
            {
                int next = (j + 1) % cols;
                PanelId id = j >= splitCol ? rightPanel : panel;
                tris.Add(new[] { lower[j], lower[next], upper[next] });
                panels.Add(id);
                tris.Add(new[] { lower[j], upper[next], upper[j] });
                panels.Add(id);
            }
        }

        Vec3 ClearOfStand(Vec3 p, int column, List<int[]> standRowsSoFar)
        {
            // The point is left unchanged when the gap is off, when fewer than two stand rows
            // exist, when it sits on the axis, or when no stand segment in its column spans its
            // height.
            if (StandFallGapM <= 0.0 || standRowsSoFar.Count < 2) return p;
            double dx = p.X - cx;
            double dy = p.Y - cy;
            double r = Math.Sqrt(dx * dx + dy * dy);
            if (r < 1e-9) return p;
            double standR = double.NaN;
            for (int k = 0; k + 1 < standRowsSoFar.Count; k++)
            {
                Vec3 lo = verts[standRowsSoFar[k][column]];
                Vec3 hi = verts[standRowsSoFar[k + 1][column]];
                double zMin = Math.Min(lo.Z, hi.Z);
                double zMax = Math.Max(lo.Z, hi.Z);
                if (p.Z < zMin - 1e-9 || p.Z > zMax + 1e-9) continue;
                double u = Math.Abs(hi.Z - lo.Z) < 1e-12 ? 0.0 : (p.Z - lo.Z) / (hi.Z - lo.Z);
                double rLo = Math.Sqrt((lo.X - cx) * (lo.X - cx) + (lo.Y - cy) * (lo.Y - cy));
                double rHi = Math.Sqrt((hi.X - cx) * (hi.X - cx) + (hi.Y - cy) * (hi.Y - cy));
                double rAt = rLo + (rHi - rLo) * u;
                // Where several stand segments span the point's height, the largest radius among
                // them is kept.
                if (double.IsNaN(standR) || rAt > standR) standR = rAt;
            }
            if (double.IsNaN(standR)) return p;
            double minR = standR + StandFallGapM;
            if (r >= minR) return p;
            double scale = minR / r;
            // Pushes the point straight out from the axis in XY to the stand radius plus the gap,
            // keeping its height.
            return new Vec3(cx + dx * scale, cy + dy * scale, p.Z);
        }
    }

    /// <summary>
    /// Gathers a rectangle of vertex indices and builds UVs from each row's fractions, with the
    /// radial coordinate running over the rows. A closed panel gets one extra UV column at fraction
    /// 1.0, so the seam has its own flat coordinates while the indices wrap.
    /// </summary>
    private static SectorPanelMesh BuildPanelMesh(PanelId id, List<int[]> rows, double[][] f, CollarSector sector,
        bool closed, int colFrom = 0, int colTo = -1, double offsetU = 0.0)
    {
        int rowCount = rows.Count;
        int width = rows[0].Length;
        if (colTo < 0) colTo = width - 1;
        int cols = colTo - colFrom + 1;
        int uvCols = closed ? cols + 1 : cols;
        var indices = new int[rowCount * cols];
        var us = new double[rowCount * uvCols];
        var vs = new double[rowCount * uvCols];
        for (int i = 0; i < rowCount; i++)
        {
            double rowT = rowCount <= 1 ? 0.0 : (double)i / (rowCount - 1);
            // PoleAtTop flips the radial coordinate so the last row maps to 0.
            double radial = sector.PoleAtTop ? 1.0 - rowT : rowT;
            for (int j = 0; j < cols; j++) indices[i * cols + j] = rows[i][colFrom + j];
            for (int j = 0; j < uvCols; j++)
            {
                var (u, v) = sector.Uv(j < cols ? f[i][colFrom + j] : 1.0, radial);
                us[i * uvCols + j] = u + offsetU;
                vs[i * uvCols + j] = v;
            }
        }
        return new SectorPanelMesh(id, rowCount, cols, indices, us, vs) { IsClosed = closed };
    }

    private static void ResampleAlong(Vec3[] points, double[] f, bool closed)
    {
        int n = points.Length;
        if (n < 3) return;
        int segs = closed ? n : n - 1;
        var cum = new double[segs + 1];
        for (int j = 0; j < segs; j++) cum[j + 1] = cum[j] + (points[(j + 1) % n] - points[j]).Length();
        double total = cum[segs];
        if (total < 1e-9) return;

        var target = new double[n];
        // Target arc positions come from the fractions before any spacing is enforced. Column 0 is
        // never moved, and neither is the last column of an open row.
        for (int j = 0; j < n; j++) target[j] = total * Math.Clamp(f[j], 0.0, 1.0);

        // For example, an open row of three points, 0.2 m long, has minGap 0.06. Fractions 0, 0.98
        // and 1 pull the middle point back from 0.196 to 0.14.
        double minGap = Math.Min(MinColumnSpacingRatio * total / segs, total / segs);
        for (int iter = 0; iter < 64; iter++)
        {
            bool moved = false;
            for (int j = 0; j < segs; j++)
            {
                int next = (j + 1) % n;
                double gap = next == 0 ? total - target[j] : target[next] - target[j];
                if (gap >= minGap - 1e-12) continue;
                double half = (minGap - gap) * 0.5;
                bool lowFixed = j == 0 || !closed && j == n - 1;
                bool highFixed = next == 0 || !closed && next == n - 1;
                if (lowFixed && highFixed) continue;
                if (lowFixed) target[next] += half * 2.0;
                else if (highFixed) target[j] -= half * 2.0;
                else
                {
                    target[j] -= half;
                    target[next] += half;
                }
                moved = true;
            }
            // The forward pass keeps targets in order, at least half a gap apart. The backward
            // clamp keeps them within the row's length, and an open row's end is pinned to it.
            for (int j = 1; j < n; j++) target[j] = Math.Max(target[j], target[j - 1] + minGap * 0.5);
            for (int j = n - 1; j >= 1; j--) target[j] = Math.Min(target[j], total - minGap * 0.5 * (closed ? 1 : 0));
            if (!closed) target[n - 1] = total;
            if (!moved) break;
        }

        // Points are overwritten in place, so interpolation reads from a copy. The segment cursor
        // can step back as well as forward.
        var source = (Vec3[])points.Clone();
        int seg = 0;
        for (int j = 0; j < n; j++)
        {
            double s = Math.Clamp(target[j], 0.0, total);
            while (seg < segs - 1 && cum[seg + 1] < s) seg++;
            while (seg > 0 && cum[seg] > s) seg--;
            double len = cum[seg + 1] - cum[seg];
            double u = len > 1e-12 ? (s - cum[seg]) / len : 0.0;
            Vec3 a = source[seg];
            Vec3 b = source[(seg + 1) % n];
            points[j] = new Vec3(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u);
        }
    }

    private static void SeparateNeighbours(Vec3[] points, BodyPanelSurface? surface, bool closed)
    {
        int n = points.Length;
        if (n < 3) return;
        int segs = closed ? n : n - 1;
        double total = 0.0;
        for (int j = 0; j < segs; j++) total += (points[(j + 1) % n] - points[j]).Length();
        // The gap is 0.6 of the mean segment length. Unlike ResampleAlong, this step may move the
        // end points of open rows too.
        double minGap = MinColumnSpacingRatio * total / segs;
        if (minGap < 1e-9) return;

        for (int iter = 0; iter < 32; iter++)
        {
            bool moved = false;
            for (int i = 0; i < segs; i++)
            {
                int j = (i + 1) % n;
                Vec3 d = points[j] - points[i];
                double len = d.Length();
                if (len >= minGap) continue;
                Vec3 dir = len > 1e-9
                    ? new Vec3(d.X / len, d.Y / len, d.Z / len)
                    : points[(j + 1) % n] - points[(i - 1 + n) % n];
                double dirLen = dir.Length();
                if (dirLen < 1e-9) continue;
                dir = new Vec3(dir.X / dirLen, dir.Y / dirLen, dir.Z / dirLen);
                double push = (minGap - len) * 0.5;
                points[i] = new Vec3(points[i].X - dir.X * push, points[i].Y - dir.Y * push, points[i].Z - dir.Z * push);
                points[j] = new Vec3(points[j].X + dir.X * push, points[j].Y + dir.Y * push, points[j].Z + dir.Z * push);
                moved = true;
            }
            if (!moved) break;
            if (surface != null)
            {
                // After each pass that moved points, all points are pushed back outside the body,
                // because separating may have pulled some inside.
                for (int k = 0; k < n; k++) points[k] = surface.PushOutside(points[k]);
            }
        }
    }

    private static int[] RotateToFrontCenter(IReadOnlyList<int> loop, List<Vec3> verts)
    {
        int n = loop.Count;
        int best = 0;
        double bestScore = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            Vec3 v = verts[loop[i]];
            // Favours vertices with large Y and small |X|. A later vertex must score strictly
            // higher to win, so ties keep the first.
            double score = v.Y - 2.0 * Math.Abs(v.X);
            if (score <= bestScore) continue;
            bestScore = score;
            best = i;
        }
        var rotated = new int[n];
        for (int i = 0; i < n; i++) rotated[i] = loop[(best + i) % n];
        return rotated;
    }
}
