/*
 * Exposes the skirt as a pattern component. Build drafts the skirt, stores the draft in the shared
 * build context under "skirt.draft", and emits one flat piece meshed over the fan.
 * BuildSectorPiece lays out an (nt+1)×(nr+1) grid of fan coordinates and splits each cell into two
 * triangles.
 */
using System.Collections.Generic;

namespace NorroRia.Pattern;

/// <summary>
/// 裾広がりスカートの部品。左右対称な扇形の裁片1枚をそのまま出す。
///</summary>
internal sealed class SkirtComponent : IPatternComponent
{
    public string Id => "skirt";

    public PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        var draft = SkirtDrafting.FromBody(body, parameters);
        context.Set("skirt.draft", draft);

        var sector = draft.Sector;
        int nt = draft.AngularSegments;
        int nr = draft.RadialSegments;
        var piece = BuildSectorPiece(sector, nt, nr);
        return new PatternBuildResult(new[] { piece });
    }

    /// <summary>
    /// 扇形裁片から PatternPiece を作る。UV は扇の展開座標そのもので、ミラーリングは行わない。
    /// </summary>
    internal static PatternPiece BuildSectorPiece(SkirtSector sector, int nt, int nr)
    {
        // Vertices are stored row by row, with the radial index outermost. Each row of nt+1 points
        // spans the full fan angle.
        int Idx(int ti, int ri) => ri * (nt + 1) + ti;

        var U = new double[(nt + 1) * (nr + 1)];
        var V = new double[(nt + 1) * (nr + 1)];
        for (int ri = 0; ri <= nr; ri++)
        {
            // s runs from 0 at the waist to 1 at the hem, and f runs across the fan from 0 to 1,
            // so the first and last columns are the two straight edges.
            double s = ri / (double)nr;
            for (int ti = 0; ti <= nt; ti++)
            {
                double f = ti / (double)nt;
                var (u, v) = sector.Uv(f, s);
                U[Idx(ti, ri)] = u;
                V[Idx(ti, ri)] = v;
            }
        }

        // Every cell makes exactly two triangles, so the array holds nt·nr·2 entries and t ends
        // exactly at its length.
        var triangles = new int[nt * nr * 2][];
        int t = 0;
        for (int ri = 0; ri < nr; ri++)
        {
            for (int ti = 0; ti < nt; ti++)
            {
                int a = Idx(ti, ri), b = Idx(ti + 1, ri);
                int c = Idx(ti, ri + 1), d = Idx(ti + 1, ri + 1);
                // Both triangles share the a–d diagonal and keep the same winding, a→b→d and
                // a→d→c.
                triangles[t++] = new[] { a, b, d };
                triangles[t++] = new[] { a, d, c };
            }
        }

        // The piece has no 3D positions and no named edge groups, only UV coordinates and
        // triangles.
        return new PatternPiece(
            "skirt", "スカート",
            Array.Empty<Vec3>(),
            triangles,
            U, V,
            new Dictionary<string, int[]>(StringComparer.Ordinal),
            null,
            null);
    }
}
