/*
 * Drafts front and back panels from the body and sheet, then flattens each panel into a
 * triangulated UV grid as a 2D pattern piece. Left and right pieces share one panel. Front pieces
 * use leg row heights and back pieces use rise row heights.
 */
using NorroRia.Pattern;

namespace NorroRia.Pattern;

/// <summary>
/// <see cref="IPatternComponent"/> 実装。パンツの前後左右 4 枚を 2D 型紙(UV 格子)として返す。
/// </summary>
internal sealed class PantsComponent : IPatternComponent
{
    public string Id => "pants";

    public PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        var draft = PantsDrafting.FromBody(body, PantsParameterAdapter.ToOptions(parameters));
        var (legRows, riseRows, columns) = PantsParameterAdapter.ToGrid(parameters);
        // The draft is stored in the shared context so other code reading this build context can
        // reuse it.
        context.Set("pants.draft", draft);

        var (legRowH, riseRowH) = PantsBuilder.RowHeightsM(draft, legRows, riseRows);
        return new PatternBuildResult(new[]
        {
            BuildPiece("pants_front_left", draft.Front, legRowH, columns),
            BuildPiece("pants_front_right", draft.Front, legRowH, columns),
            BuildPiece("pants_back_left", draft.Back, riseRowH, columns),
            BuildPiece("pants_back_right", draft.Back, riseRowH, columns),
        });
    }

    private static PatternPiece BuildPiece(
        string id, PantsPanel panel, double[] rowHeightsM, int cols)
    {
        var grid = PantsBuilder.PatternUvGrid(panel, rowHeightsM, cols);
        int rows = rowHeightsM.Length;
        // Each row holds cols + 1 vertices, so vertex (a, i) sits at a * stride + i; with 4
        // columns, row 2 column 3 is index 13.
        int stride = cols + 1;
        var u = new double[rows * stride];
        var v = new double[rows * stride];
        for (int a = 0; a < rows; a++)
        {
            for (int i = 0; i <= cols; i++)
            {
                u[(a * stride) + i] = grid[a, i].U;
                v[(a * stride) + i] = grid[a, i].V;
            }
        }

        // Each of the (rows - 1) × cols quads is split along its q00–q11 diagonal into two
        // triangles, so 3 rows and 4 columns give 16 triangles.
        var triangles = new int[(rows - 1) * cols * 2][];
        int k = 0;
        for (int a = 0; a < rows - 1; a++)
        {
            for (int i = 0; i < stride - 1; i++)
            {
                int q00 = (a * stride) + i;
                int q10 = (a * stride) + i + 1;
                int q11 = ((a + 1) * stride) + i + 1;
                int q01 = ((a + 1) * stride) + i;
                triangles[k++] = new[] { q00, q10, q11 };
                triangles[k++] = new[] { q00, q11, q01 };
            }
        }

        // No 3D positions are given, so the piece carries only UV coordinates, triangles and an
        // empty named index map.
        return new PatternPiece(
            id,
            panel.Label,
            Array.Empty<Vec3>(),
            triangles,
            u,
            v,
            new Dictionary<string, int[]>(StringComparer.Ordinal));
    }
}
