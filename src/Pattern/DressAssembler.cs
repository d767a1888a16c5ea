/*
 * Raises a skirt ring by ring outward and downward from a bodice's bottom boundary loop and joins
 * it to the bodice as one garment. The hem loop is first given a common turning direction and
 * start point, then split into columns, each with a base point, a horizontal outward normal and an
 * interpolated displacement. A bisection on the offset along those normals makes each row's
 * perimeter match the sector's arc at that radius. The vertical drop is chosen so that the spacing
 * between rows stays at the pattern's row length. Triangles, pattern coordinates, orientation and
 * a diagnostic summary are then built from the same vertex indexing.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 身頃の裾にスカートの扇を行ごとに立たせて綴じ、１つの出来合いにまとめる。
/// </summary>
/// <remarks>
/// 各行の周長が型紙の扇のその行の周長と一致するよう、裾の外向きの法線に沿ったずらし量を二分法で求める。
/// 行0は身頃の裾の点をそのまま使う。
/// </remarks>
public static class DressAssembler
{
    /// <summary>組み立てた出来合い・身頃の頂点数・診断文字列。</summary>
    public sealed record Result(WeldedGarment Garment, int BodiceVertexCount, string Diagnostics);

    /// <summary>身頃の裾にスカートの帯を立たせて綴じた出来合いを返す。</summary>
    public static Result Build(WeldedGarment bodice, Vec3[] convergedBodice, DressSkirtDraft draft)
    {
        var bodiceCount = bodice.Vertices.Length;
        // The converged positions are read with bodice vertex indices to get each column's
        // displacement, so both arrays must line up one to one.
        if (convergedBodice.Length != bodiceCount)
        {
            throw new InvalidOperationException($"収束後の身頃の頂点数が違います（{convergedBodice.Length} 対 {bodiceCount}）。");
        }

        var hem = GarmentBuilder.FindBottomBoundaryLoop(bodice.Vertices, bodice.Triangles)
            ?? throw new InvalidOperationException("身頃の裾が閉じたループになっていません。");
        var hemCount = hem.Count;
        // Column arithmetic assumes exactly AngularSegments hem segments of k columns each, so any
        // other count would misplace columns.
        if (hemCount != draft.AngularSegments)
        {
            throw new InvalidOperationException(
                $"身頃の裾の点数（{hemCount}）が型紙のスカートの区間数（{draft.AngularSegments}）と違います。" +
                "型紙を生成し直してください。");
        }

        var cx = hem.Average(i => bodice.Vertices[i].X);
        var cy = hem.Average(i => bodice.Vertices[i].Y);
        var baseHemZ = hem.Average(i => bodice.Vertices[i].Z);

        // Atan2 takes X first here, so the angle is 0 along +Y from the hem centroid and reaches
        // ±π along −Y.
        double Angle(int i)
        {
            return Math.Atan2(bodice.Vertices[i].X - cx, bodice.Vertices[i].Y - cy);
        }

        // 裾の輪の回る向きをそろえる。
        double turn = 0;
        // Wrapped angle steps sum to about +2π or −2π around the centroid. Reversing on a negative
        // total makes the angle increase along the loop. For example, points at 0, π/2, π and −π/2
        // give steps of π/2 each once −3π/2 is wrapped, for a total of 2π.
        for (var i = 0; i < hemCount; i++)
        {
            var delta = Angle(hem[(i + 1) % hemCount]) - Angle(hem[i]);
            if (delta > Math.PI)
            {
                delta -= 2 * Math.PI;
            }

            if (delta < -Math.PI)
            {
                delta += 2 * Math.PI;
            }

            turn += delta;
        }

        if (turn < 0)
        {
            hem.Reverse();
        }

        // The start is the hem point with the largest absolute angle, which is the one nearest the
        // −Y direction, so column 0 and the pattern's cut edge begin there.
        var start = 0;
        for (var i = 1; i < hemCount; i++)
        {
            if (Math.Abs(Angle(hem[i])) > Math.Abs(Angle(hem[start])))
            {
                start = i;
            }
        }

        int hemPoints(int i) => hem[(start + i) % hemCount];
        var loop = Enumerable.Range(0, hemCount).Select(hemPoints).ToArray();

        // 裾の点の3Dの累積長。
        var cum = new double[hemCount + 1];
        for (var t = 1; t <= hemCount; t++)
        {
            // Using t % hemCount closes the loop, so cum[hemCount] is the full hem length and
            // hemArc runs from 0 to exactly 1.
            cum[t] = cum[t - 1] + (bodice.Vertices[loop[t % hemCount]] - bodice.Vertices[loop[t - 1]]).Length();
        }

        var hemRestM = cum[hemCount];
        var hemArc = cum.Select(a => a / hemRestM).ToArray();

        var sector = draft.Sector;
        var radialSegments = draft.RadialSegments;
        var rows = radialSegments + 1;
        var k = draft.ColumnsPerHemSegment;
        var cols = draft.SkirtColumns;

        var half = k / 2;
        // Row 0 reuses bodice vertices, so each column snaps to a hem point. With k=3 and half=1,
        // offsets 0 and 1 take loop[s] and offset 2 takes the next point. With k=4, an exact tie
        // at 2 goes to the earlier point.
        int loopOf(int j)
        {
            var s = j / k;
            return j % k <= half ? loop[s] : loop[(s + 1) % hemCount]; // 同点→前寄せ、過半→次の裾の点
        }

        // Skirt rows from 1 on follow the bodice vertices row by row. With bodiceCount 1000 and
        // cols 96, row 2 col 5 is 1000+96+5=1101.
        int vertexIndex(int row, int j)
        {
            return row == 0 ? loopOf(j) : bodiceCount + ((row - 1) * cols) + j;
        }

        // 裾の各点の水平な外向き法線。
        var hemNormal = new (double nx, double ny)[hemCount];
        for (var i = 0; i < hemCount; i++)
        {
            var prev = bodice.Vertices[loop[(i - 1 + hemCount) % hemCount]];
            var next = bodice.Vertices[loop[(i + 1) % hemCount]];
            var tx = next.X - prev.X;
            var ty = next.Y - prev.Y;
            // A central-difference tangent is rotated a quarter turn and flipped if it points
            // toward the centroid. The 1e-12 floor avoids dividing by zero when the neighbours
            // coincide.
            var tn = Math.Max(Math.Sqrt((tx * tx) + (ty * ty)), 1e-12);
            var nnx = ty / tn;
            var nny = -tx / tn;
            var here = bodice.Vertices[loop[i]];
            if ((nnx * (here.X - cx)) + (nny * (here.Y - cy)) < 0)
            {
                nnx = -nnx;
                nny = -nny;
            }

            hemNormal[i] = (nnx, nny);
        }

        var colBase = new (double x, double y)[cols];
        var colNormal = new (double nx, double ny)[cols];
        var colOutward = new Vec3[cols];
        var colHemArc = new double[cols];
        for (var i = 0; i < cols; i++)
        {
            var s0 = i / k;
            var s1 = (s0 + 1) % hemCount;
            // Column i lies a fraction f of the way from hem point s0 to s1. The normal is
            // renormalised because blending two unit vectors shortens them.
            var f = (double)(i % k) / k;
            var hemBase0 = bodice.Vertices[loop[s0]];
            var hemBase1 = bodice.Vertices[loop[s1]];
            colBase[i] = (hemBase0.X + ((hemBase1.X - hemBase0.X) * f), hemBase0.Y + ((hemBase1.Y - hemBase0.Y) * f));
            var nx = hemNormal[s0].nx + ((hemNormal[s1].nx - hemNormal[s0].nx) * f);
            var ny = hemNormal[s0].ny + ((hemNormal[s1].ny - hemNormal[s0].ny) * f);
            var nlen = Math.Max(Math.Sqrt((nx * nx) + (ny * ny)), 1e-12);
            colNormal[i] = (nx / nlen, ny / nlen);
            var outward0 = convergedBodice[loop[s0]] - hemBase0;
            var outward1 = convergedBodice[loop[s1]] - hemBase1;
            colOutward[i] = new Vec3(outward0.X + ((outward1.X - outward0.X) * f), outward0.Y + ((outward1.Y - outward0.Y) * f), outward0.Z + ((outward1.Z - outward0.Z) * f));
            // For the last segment, s0+1 equals hemCount, so the arc reaches 1 instead of wrapping
            // to 0. This keeps the pattern coordinates increasing up to the seam.
            colHemArc[i] = hemArc[s0] + ((hemArc[s0 + 1] - hemArc[s0]) * f);
        }

        (double x, double y) columnPoint(int j, double d)
        {
            return (colBase[j].x + (colNormal[j].nx * d), colBase[j].y + (colNormal[j].ny * d));
        }

        // This is the XY perimeter of the closed polygon formed by moving every column outward by
        // d. Each call walks all columns.
        double perimeterAt(double d)
        {
            var sum = 0.0;
            for (var j = 0; j < cols; j++)
            {
                var p0 = columnPoint(j, d);
                var p1 = columnPoint((j + 1) % cols, d);
                sum += Math.Sqrt(((p1.x - p0.x) * (p1.x - p0.x)) + ((p1.y - p0.y) * (p1.y - p0.y)));
            }

            return sum;
        }

        // The first bodiceCount entries keep the rest and converged bodice positions. Skirt
        // vertices are appended after them.
        var positions = new Vec3[bodiceCount + (radialSegments * cols)];
        var startPositions = new Vec3[positions.Length];
        Array.Copy(bodice.Vertices, positions, bodiceCount);
        Array.Copy(convergedBodice, startPositions, bodiceCount);

        var rowStep = sector.LengthM / radialSegments;
        var prevOffset = 0.0;
        var z = baseHemZ;
        var maxPerimeterError = 0.0;
        var row1Offset = 0.0;
        var flattenedRows = 0;
        for (var row = 1; row < rows; row++)
        {
            // この行の周長が型紙の扇の周長に一致するずらし量を二分法で求める。
            var targetPerimeter = (sector.RInner + (rowStep * row)) * sector.AngleRad;
            // The search starts at the previous offset, so rows never move inward. If the target
            // is already met there, every midpoint moves hi down and the offset stays put.
            var lo = prevOffset;
            // An outward offset d of a closed convex loop adds about 2πd to its length. Dividing
            // the shortfall by π guesses roughly twice that, and the loop below widens the bracket
            // until it covers the target.
            var hi = prevOffset + Math.Max(rowStep, (targetPerimeter - perimeterAt(prevOffset)) / Math.PI);
            while (perimeterAt(hi) < targetPerimeter)
            {
                hi += rowStep;
            }

            // Fifty halvings shrink the bracket by a factor of 2^50.
            for (var iter = 0; iter < 50; iter++)
            {
                var mid = 0.5 * (lo + hi);
                if (perimeterAt(mid) < targetPerimeter)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            var offset = 0.5 * (lo + hi);
            maxPerimeterError = Math.Max(maxPerimeterError, Math.Abs(perimeterAt(offset) - targetPerimeter));
            var step = offset - prevOffset;
            if (step >= rowStep)
            {
                flattenedRows++;
            }

            // The drop keeps the slant between rows equal to rowStep: with rowStep 0.05 and step
            // 0.03 the drop is 0.04. When the horizontal step alone reaches rowStep, the row stays
            // level and is counted as flattened.
            z -= step < rowStep ? Math.Sqrt((rowStep * rowStep) - (step * step)) : 0;
            if (row == 1)
            {
                row1Offset = offset;
            }

            prevOffset = offset;
            for (var col = 0; col < cols; col++)
            {
                var (px, py) = columnPoint(col, offset);
                var position = new Vec3(px, py, z);
                positions[vertexIndex(row, col)] = position;
                // Start positions carry each column's interpolated bodice displacement, so the
                // skirt begins shifted with the converged bodice.
                startPositions[vertexIndex(row, col)] = new Vec3(position.X + colOutward[col].X, position.Y + colOutward[col].Y, position.Z + colOutward[col].Z);
            }
        }

        var skirtTriangles = new List<int[]>(radialSegments * cols * 2);
        void addTriangle(int a, int b, int c)
        {
            // Row 0 columns that snap to the same hem vertex make triangles with repeated corners.
            // For example, with k=3 columns 0 and 1 share loop[s], so v00 equals v01 and the first
            // triangle of that quad is dropped.
            if (a != b && b != c && a != c)
            {
                skirtTriangles.Add(new[] { a, b, c });
            }
        }

        for (var row = 0; row < radialSegments; row++)
        {
            for (var col = 0; col < cols; col++)
            {
                var nextCol = (col + 1) % cols;
                var v00 = vertexIndex(row, col);
                var v01 = vertexIndex(row, nextCol);
                var v10 = vertexIndex(row + 1, col);
                var v11 = vertexIndex(row + 1, nextCol);
                // Each quad is split along its v00–v11 diagonal, and nextCol wraps so the last
                // column joins column 0.
                addTriangle(v00, v01, v11);
                addTriangle(v00, v11, v10);
            }
        }

        var triangles = bodice.Triangles.Concat(skirtTriangles).ToArray();
        // The panel list stays parallel to triangles, with one Skirt entry per added skirt
        // triangle.
        var panels = bodice.TrianglePanels.Concat(Enumerable.Repeat(PanelId.Skirt, skirtTriangles.Count)).ToArray();

        var sectorVertices = new int[rows * cols];
        // Each row has cols+1 pattern coordinates. The extra column uses arc 1.0 while column 0
        // uses the arc at 0, so the sector's two cut edges stay apart in the pattern.
        var us = new double[rows * (cols + 1)];
        var vs = new double[rows * (cols + 1)];
        for (var row = 0; row < rows; row++)
        {
            var radial = (double)row / radialSegments;
            for (var col = 0; col < cols; col++)
            {
                sectorVertices[(row * cols) + col] = vertexIndex(row, col);
            }

            for (var col = 0; col <= cols; col++)
            {
                var (u, v) = sector.Uv(col == cols ? 1.0 : colHemArc[col], radial);
                us[(row * (cols + 1)) + col] = u;
                vs[(row * (cols + 1)) + col] = v;
            }
        }

        var skirtPanel = new SectorPanelMesh(PanelId.Skirt, rows, cols, sectorVertices, us, vs);
        var (oriented, orientReport) = MeshOrientation.Orient(positions, triangles);

        var row1Perimeter = 0.0;
        var meanDrop = 0.0;
        var maxDrop = 0.0;
        var maxSeamEdge = 0.0;
        for (var col = 0; col < cols; col++)
        {
            row1Perimeter += (positions[vertexIndex(1, (col + 1) % cols)] - positions[vertexIndex(1, col)]).Length();
        }

        for (var i = 0; i < hemCount; i++)
        {
            // Column i*k has f=0, so it sits directly outward of hem point i and measures the true
            // row 0 to row 1 spacing.
            var drop = (positions[vertexIndex(1, i * k)] - positions[loop[i]]).Length();
            meanDrop += drop;
            maxDrop = Math.Max(maxDrop, drop);
        }

        meanDrop /= hemCount;
        foreach (var triangle in skirtTriangles)
        {
            for (var e = 0; e < 3; e++)
            {
                var a = triangle[e];
                var b = triangle[(e + 1) % 3];
                // An edge with exactly one end below bodiceCount joins a hem vertex to row 1, so
                // this finds the longest seam edge.
                if (a < bodiceCount != b < bodiceCount)
                {
                    maxSeamEdge = Math.Max(maxSeamEdge, (positions[a] - positions[b]).Length());
                }
            }
        }

        var patternRow1Arc = (sector.RInner + rowStep) * sector.AngleRad;
        var diagnostics =
            $"[DressSeam] 裾{hemCount}点 3D長{hemRestM * 100:F2}cm 対 扇の内周{sector.WaistArcM * 100:F2}cm"
            + $"（{hemRestM / sector.WaistArcM * 100:F1}%＝この比でウエストが寄る）"
            + $"／縫い目 1:{k}（スカート{cols}列）"
            + $"／行0→行1の静止長 真下 平均{meanDrop * 1000:F1}mm 最大{maxDrop * 1000:F1}mm 対 型紙{rowStep * 1000:F1}mm"
            + $"（{meanDrop / rowStep * 100:F1}%）、扇の辺 最大{maxSeamEdge * 1000:F1}mm"
            + $"／行1の周長 {row1Perimeter * 100:F2}cm 対 型紙{patternRow1Arc * 100:F2}cm"
            + $"（行1のずらし{row1Offset * 100:F2}cm、全行の周長の誤差 最大{maxPerimeterError * 1000:F3}mm"
            + (flattenedRows > 0 ? $"、**水平に届かず平らにした行{flattenedRows}**" : "")
            + $"、裾の高さ {(baseHemZ - z) * 100:F1}cm 下）"
            + $"／スカート {rows}行×{cols}列 追加頂点{radialSegments * cols} 三角形{skirtTriangles.Count}"
            + $"／固定する身頃 {bodiceCount}頂点／{orientReport}";

        // The bodice record is copied with the joined geometry replacing its arrays. RingAxisM
        // records the hem centroid used for the normals.
        var result = bodice with
        {
            Vertices = positions,
            Triangles = triangles,
            TrianglePanels = panels,
            SectorPanels = bodice.SectorPanels.Append(skirtPanel).ToArray(),
            StartVertices = startPositions,
            OrientedTriangles = oriented,
            RingAxisM = (cx, cy),
        };
        // The bodice vertex count is returned so callers know which leading vertices belong to the
        // bodice.
        return new Result(result, bodiceCount, diagnostics);
    }
}
