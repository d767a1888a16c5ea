/*
 * Pushes the vertices near both ends of the collar fall grid outward, in place, and returns a
 * summary, or null when nothing moved. Each affected vertex moves along the direction away from
 * its nearest body point. Without a body, it moves horizontally away from the centre of row 0. The
 * distance is amountCm scaled by the vertex's column weight.
 */
using System;
using System.Collections.Generic;

namespace NorroRia.Pattern;

/// <summary>
/// 上襟の両端の数列を、外へ押し出す。向きは人体の最寄り点から外向き
/// （人体が無ければ折り目の中心から水平に外向き）。
/// </summary>
/// <remarks>
/// 押す量は終端で<c>amountCm</c>、そこから<see cref="BlendCols"/>列かけて0へ戻す。
/// </remarks>
public static class CollarOverLapelFixer
{
    public static int BlendCols = 4;

    public static string? Apply(SectorPanelMesh fall, Vec3[] world, double amountCm,
                                IReadOnlyList<Vec3>? bodyVertices = null)
    {
        if (fall is null || amountCm <= 1e-9 || world.Length == 0) return null;
        // Three columns are the minimum for running the end blend.
        if (fall.Rows < 2 || fall.Cols < 3) return null;

        Vec3 At(int row, int col) => world[fall.PhysicsIndices[row * fall.Cols + col]];

        // 行0（折り目）の中心。
        double centerX = 0, centerZ = 0;
        for (int c = 0; c < fall.Cols; c++) { centerX += At(0, c).X; centerZ += At(0, c).Z; }
        centerX /= fall.Cols; centerZ /= fall.Cols;

        // The blend never exceeds half the columns, so each end zone reaches at most the middle; 4
        // columns with BlendCols 4 give a blend of 2.
        int blend = Math.Max(1, Math.Min(BlendCols, fall.Cols / 2));
        double maxMove = 0;
        int moved = 0;
        for (int c = 0; c < fall.Cols; c++)
        {
            // fromEnd counts columns from the nearer end. With blend 4 the weights run 1, 0.75,
            // 0.5 and 0.25, and columns from the fourth inward are untouched.
            int fromEnd = Math.Min(c, fall.Cols - 1 - c);
            if (fromEnd >= blend) continue;
            double w = 1.0 - (double)fromEnd / blend;
            for (int r = 0; r < fall.Rows; r++)
            {
                int idx = fall.PhysicsIndices[r * fall.Cols + c];
                var p = world[idx];
                // dy stays zero in the fallback, so the push lies only in X and Z.
                double dx = p.X - centerX, dy = 0, dz = p.Z - centerZ;
                if (bodyVertices is not null && bodyVertices.Count > 0)
                {
                    double best = double.MaxValue; Vec3 nb = p;
                    foreach (var bv in bodyVertices)
                    {
                        double d2 = (bv.X - p.X) * (bv.X - p.X) + (bv.Y - p.Y) * (bv.Y - p.Y)
                                  + (bv.Z - p.Z) * (bv.Z - p.Z);
                        if (d2 < best) { best = d2; nb = bv; }
                    }
                    dx = p.X - nb.X; dy = p.Y - nb.Y; dz = p.Z - nb.Z;   // 身体からの外向き
                }
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // A vertex sitting on its nearest body point, or on the fold centre, has no
                // direction and is left where it is.
                if (len < 1e-6) continue;
                double step = amountCm * w;
                world[idx] = new Vec3(p.X + dx / len * step, p.Y + dy / len * step, p.Z + dz / len * step);
                maxMove = Math.Max(maxMove, step);
                moved++;
            }
        }
        return moved == 0 ? null
            : $"上襟の終端をラペルの外へ押した: {moved}点、最大{maxMove:F2}cm（{blend}列かけて戻す）";
    }
}
