/*
 * Carries the part of the placket that reaches above the neckline onto the collar stand. The stand
 * grid's columns whose pattern U lies within the placket's U range become the patch: every grid
 * point rides on its own garment vertex (weight 1 on the first anchor, its grid neighbours as the
 * other two anchors so the lift has a normal), and its texture U and V are mapped onto the
 * placket's U range and the band from the neckline up to the placket top. Fewer than two columns
 * or two rows give no patch.
 */
namespace NorroRia.Pattern;

/// <summary>前立ての襟ぐりより上の分を、台襟の格子に貼る当て布にする。</summary>
public static class PlacketOnCollarStand
{
    /// <summary>台襟から浮かせる量（当て布と同じ 2mm）。</summary>
    const double LiftM = 0.002;

    public static AppliquePatch? Build(WeldedGarment garment, SectorPanelMesh collarStand, double uWidth, double uMin, double uMax, double neckV, double vMax)
    {
        int rows = collarStand.Rows, cols = collarStand.Cols;
        if (rows < 2) return null;
        // A column belongs to the placket when its mean pattern U falls inside [uMin, uMax].
        var picked = new List<int>();
        for (int c = 0; c < cols; c++)
        {
            double u = 0;
            for (int r = 0; r < rows; r++) u += collarStand.PatternU[r * cols + c];
            u /= rows;
            if (u >= uMin - 1e-9 && u <= uMax + 1e-9) picked.Add(c);
        }
        if (picked.Count < 2) return null;

        int n = rows * picked.Count;
        var a0 = new int[n]; var a1 = new int[n]; var a2 = new int[n];
        var w0 = new double[n]; var w1 = new double[n]; var w2 = new double[n];
        var lift = new double[n];
        var pu = new double[n]; var pv = new double[n];
        double su0 = double.MaxValue, su1 = double.MinValue;
        foreach (var c in picked)
            for (int r = 0; r < rows; r++)
            {
                su0 = Math.Min(su0, collarStand.PatternU[r * cols + c]);
                su1 = Math.Max(su1, collarStand.PatternU[r * cols + c]);
            }
        var centre = new Vec3(garment.Vertices.Average(p => p.X), garment.Vertices.Average(p => p.Y), garment.Vertices.Average(p => p.Z));
        int Phys(int r, int k) => collarStand.PhysicsIndices[r * cols + picked[k]];
        for (int r = 0; r < rows; r++)
            for (int k = 0; k < picked.Count; k++)
            {
                int i = r * picked.Count + k;
                a0[i] = Phys(r, k);
                a1[i] = Phys(r, k + 1 < picked.Count ? k + 1 : k - 1);
                a2[i] = Phys(r + 1 < rows ? r + 1 : r - 1, k);
                w0[i] = 1;
                // The lift goes outward: its sign makes the anchor triangle's normal point away
                // from the garment's centre.
                var p = garment.Vertices[a0[i]];
                var normal = (garment.Vertices[a1[i]] - p).Cross(garment.Vertices[a2[i]] - p);
                lift[i] = normal.Dot(p - centre) >= 0 ? LiftM : -LiftM;
                double su = collarStand.PatternU[r * cols + picked[k]];
                pu[i] = su1 - su0 > 1e-12 ? uMin + (su - su0) / (su1 - su0) * uWidth : uMin;
                pv[i] = neckV + r / (double)(rows - 1) * (vMax - neckV);
            }

        var triangles = new List<int[]>();
        for (int r = 0; r + 1 < rows; r++)
            for (int k = 0; k + 1 < picked.Count; k++)
            {
                int i = r * picked.Count + k, right = i + 1, up = i + picked.Count, upRight = up + 1;
                triangles.Add([i, right, upRight]);
                triangles.Add([i, upRight, up]);
            }
        return new AppliquePatch("placket", triangles.ToArray(), a0, a1, a2, w0, w1, w2, lift, pu, pv,
            0, 0, 1.0, 0.0, 1.0);
    }
}
