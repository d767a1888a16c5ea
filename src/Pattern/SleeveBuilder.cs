/*
 * Drafts a sleeve's flat pattern. The front and back cap halves are each widened by bisection
 * until their curve length equals the matching armhole length. Each half is a Catmull-Rom curve
 * through four handles. A 41-column grid then runs from the cap line down to the sleeve length,
 * narrowing toward the cuff below the cap. Grid points are deduplicated into shared vertices and
 * the V axis is flipped in the output.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 袖原図。前後の袖ぐり長に合う袖山曲線を求め、袖丈まで延ばした格子を
/// 三角形に分けて UV と三角形を返す。
/// </summary>
public static class SleeveBuilder
{
    /// <summary>
    /// Rows is CapSamplesPerSeg + 1, so each column's t runs exactly from 0 to 1 and the 16
    /// triangle strips per column pair reach the last row.
    /// </summary>
    private const int CapSamplesPerSeg = 16;   // 曲線1区間あたりの分割数
    private const int Columns = 41;            // 横方向の列数
    private const int Rows = 17;               // 縦方向の行数

    public static (double[] U, double[] V, int[][] Triangles)
        Build(double ahFrontM, double ahBackM, PatternParams pp)
    {
        double h = pp.SleeveCapHeightM;
        double length = pp.SleeveLengthM;
        double offUpper = pp.SleeveOffUpperM;
        double offLowerFront = pp.SleeveOffLowerFrontM;
        double offLowerBack = pp.SleeveOffLowerBackM;

        // The front half extends toward +U and the back half toward -U. Each width is fitted on
        // its own, so the two halves can differ.
        double bx0 = FitHalfWidth(ahFrontM, h, offUpper, offLowerFront, +1);
        double bx1 = FitHalfWidth(ahBackM, h, offUpper, offLowerBack, -1);

        var capFront = CapHalf(bx0, h, offUpper, offLowerFront, +1); // 右
        var capBack = CapHalf(bx1, h, offUpper, offLowerBack, -1);   // 左

        // 袖山の点を中心線からの距離順に並べる
        var rightSorted = capFront.OrderBy(p => Math.Abs(p.U)).ToArray();
        var leftSorted = capBack.OrderBy(p => Math.Abs(p.U)).ToArray();

        // 袖口周長が袖幅より小さいとき、袖山より下を袖口へ向けて細くする。
        double hemFactor = pp.SleeveCuffCircumferenceM > 1e-6 && (bx0 + bx1) > 1e-6
                           ? Math.Min(1.0, pp.SleeveCuffCircumferenceM / (bx0 + bx1)) : 1.0;

        var cols = new (double Q, double V)[Columns][];
        for (int i = 0; i < Columns; i++)
        {
            // The columns are spaced evenly from -bx1 to bx0, so the first and last columns fall
            // on the underarm points.
            double x = -bx1 + (bx0 + bx1) * i / (Columns - 1d);
            double vc = VCap(x, rightSorted, leftSorted);          // 袖山線の高さ
            var rows = new (double Q, double V)[Rows];
            for (int j = 0; j < Rows; j++)
            {
                double t = j / (double)CapSamplesPerSeg;
                double q = vc + (length - vc) * t;
                // The narrowing is linear, from 1 at the cap height h to hemFactor at the full
                // length. Rows at or above h keep their width.
                double hem = q > h && length > h ? 1.0 + (hemFactor - 1.0) * (q - h) / (length - h) : 1.0;
                rows[j] = (x * hem, q);
            }
            cols[i] = rows;
        }

        // 格子の各四角形を2つの三角形に分ける
        var map = new Dictionary<(long, long), int>();
        var us = new List<double>();
        var vs = new List<double>();
        var tris = new List<int[]>();

        for (int i = 0; i < Columns - 1; i++)
        {
            var left = cols[i];
            var right = cols[i + 1];
            for (int j = 0; j < CapSamplesPerSeg; j++)
            {
                // Adjacent columns share no arrays, but Out merges points whose coordinates round
                // to the same micro-unit, so shared edges become shared vertices.
                int l0 = Out(left[j]), l1 = Out(left[j + 1]);
                int r0 = Out(right[j]), r1 = Out(right[j + 1]);
                tris.Add(new[] { l0, l1, r1 });
                tris.Add(new[] { l0, r1, r0 });
            }
        }

        return (us.ToArray(), vs.ToArray(), tris.ToArray());

        // ─── 局所ヘルパー ────────────────────────────────────────────
        // 袖山半分の曲線長が袖ぐり長に合う幅を二分法で求める。
        double FitHalfWidth(double ah, double h, double offUpper, double offLower, int sign)
        {
            // The width is searched between 1e-3 and the armhole length, on the assumption that
            // the curve length grows with the width. Sixty halvings shrink the interval far below
            // the rounding used for vertices.
            double lo = 1e-3, hi = ah;
            for (int iter = 0; iter < 60; iter++)
            {
                double mid = (lo + hi) / 2.0;
                double len = PolyLength(CapHalf(mid, h, offUpper, offLower, sign));
                if (len > ah) hi = mid; else lo = mid;
            }
            return (lo + hi) / 2.0;
        }

        // 中心から袖下点までの袖山半分を、弦から法線方向へずらした制御点で作る。
        (double U, double V)[] CapHalf(double bx, double h, double offUpper, double offLower, int sign)
        {
            var start = (0.0, 0.0);
            var end = (sign * bx, h);
            double len = Math.Sqrt(bx * bx + h * h);
            var start_tn = (sign * bx / len, h / len);
            // The normal is perpendicular to the chord. offUpper pushes the first-third handle one
            // way and offLower pulls the second-third handle the other, which gives the cap its S
            // shape.
            var normal = (sign * h / len, -bx / len);

            var out_c = (start_tn.Item1 * len / 3 + normal.Item1 * offUpper,
                         start_tn.Item2 * len / 3 + normal.Item2 * offUpper);
            var end_c = (start_tn.Item1 * 2 * len / 3 - normal.Item1 * offLower,
                         start_tn.Item2 * 2 * len / 3 - normal.Item2 * offLower);

            var handles = new[] { start, out_c, end_c, end };
            return CatmullRom(handles);
        }

        // 制御点を通る Catmull-Rom 曲線を標本化する。
        (double U, double V)[] CatmullRom((double, double)[] pts)
        {
            // Repeating the first and last handles lets the spline start and end exactly on them.
            // Four handles give 3 segments of 16 samples each, plus the final point, for 49
            // samples.
            var ext = new List<(double, double)> { pts[0] };
            ext.AddRange(pts);
            ext.Add(pts[pts.Length - 1]);
            var samples = new List<(double, double)>();
            for (int i = 1; i < ext.Count - 2; i++)
            {
                var p0 = ext[i - 1]; var p1 = ext[i]; var p2 = ext[i + 1]; var p3 = ext[i + 2];
                for (int k = 0; k < CapSamplesPerSeg; k++)
                {
                    double t = k / (double)CapSamplesPerSeg, t2 = t * t, t3 = t2 * t;
                    double u = 0.5 * (2 * p1.Item1 + (-p0.Item1 + p2.Item1) * t + (2 * p0.Item1 - 5 * p1.Item1 + 4 * p2.Item1 - p3.Item1) * t2 + (-p0.Item1 + 3 * p1.Item1 - 3 * p2.Item1 + p3.Item1) * t3);
                    double v = 0.5 * (2 * p1.Item2 + (-p0.Item2 + p2.Item2) * t + (2 * p0.Item2 - 5 * p1.Item2 + 4 * p2.Item2 - p3.Item2) * t2 + (-p0.Item2 + 3 * p1.Item2 - 3 * p2.Item2 + p3.Item2) * t3);
                    samples.Add((u, v));
                }
            }
            samples.Add(pts[pts.Length - 1]);
            return samples.ToArray();
        }

        // x における袖山線の高さを、その側の袖山から線形補間で求める。
        double VCap(double x, (double BX, double BV)[] rightSorted, (double BX, double BV)[] leftSorted)
        {
            var lst = x >= 0 ? rightSorted : leftSorted;
            double target = Math.Abs(x);
            double prevAbs = Math.Abs(lst[0].BX), prevV = lst[0].BV;
            for (int k = 1; k < lst.Length; k++)
            {
                double curAbs = Math.Abs(lst[k].BX);
                if (curAbs >= target)
                {
                    // The factor is the interpolation fraction between the two neighbouring
                    // samples. When both samples have the same distance, the factor is 0 to avoid
                    // dividing by zero. Beyond the outermost sample, the last height is returned.
                    double f = curAbs > prevAbs ? (target - prevAbs) / (curAbs - prevAbs) : 0;
                    return prevV + f * (lst[k].BV - prevV);
                }
                prevAbs = curAbs; prevV = lst[k].BV;
            }
            return lst[lst.Length - 1].BV;
        }

        double PolyLength((double U, double V)[] poly)
        {
            double len = 0;
            for (int i = 1; i < poly.Length; i++)
            {
                len += Math.Sqrt(Math.Pow(poly[i].U - poly[i - 1].U, 2) + Math.Pow(poly[i].V - poly[i - 1].V, 2));
            }
            return len;
        }

        int Out((double U, double V) p)
        {
            // Points are keyed by coordinates rounded to 1e-6. The first point to arrive with a
            // key sets its index.
            var key = ((long)Math.Round(p.Item1 * 1_000_000), (long)Math.Round(p.Item2 * 1_000_000));
            if (map.TryGetValue(key, out int id)) return id;
            id = us.Count;
            us.Add(p.Item1);
            vs.Add(-p.Item2);          // V 軸を反転して格納する
            map[key] = id;
            return id;
        }
    }
}
