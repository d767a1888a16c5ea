/*
 * Measures how uneven the collar's rows are: for every row of the stand and then of the fall
 * (attach line, fold, outer edge), each point's horizontal distance from the collar axis is
 * compared with that row's mean, and the median and largest of those differences are returned
 * (in the units of world). The axis is the mean X and Z of the stand's row 0, as in Apply.
 */
namespace NorroRia.Pattern;

public static partial class CollarExposureFixer
{
    public sealed record RowSpans(double Center, double Max);

    /// <summary>襟の行のずれ（中央値と最大）。格子が小さすぎれば null。</summary>
    public static RowSpans? Measure(SectorPanelMesh stand, SectorPanelMesh fall, Vec3[] world, IReadOnlyList<Vec3> bodyVertices)
    {
        if (stand is null || fall is null || world.Length == 0) return null;
        if (stand.Rows < 1 || fall.Rows < 1 || stand.Cols < 2 || fall.Cols < 2) return null;
        double cx = 0, cz = 0;
        for (int c = 0; c < stand.Cols; c++)
        {
            var p = world[stand.PhysicsIndices[c]];
            cx += p.X; cz += p.Z;
        }
        cx /= stand.Cols; cz /= stand.Cols;
        var spans = new List<double>();
        foreach (var mesh in new[] { stand, fall })
            for (int r = 0; r < mesh.Rows; r++)
            {
                var radii = new double[mesh.Cols];
                for (int c = 0; c < mesh.Cols; c++)
                {
                    int k = mesh.PhysicsIndices[r * mesh.Cols + c];
                    if (k < 0 || k >= world.Length) return null;
                    radii[c] = Math.Sqrt((world[k].X - cx) * (world[k].X - cx) + (world[k].Z - cz) * (world[k].Z - cz));
                }
                double mean = radii.Average();
                spans.AddRange(radii.Select(x => Math.Abs(x - mean)));
            }
        if (spans.Count == 0) return null;
        spans.Sort();
        return new RowSpans(spans[spans.Count / 2], spans[^1]);
    }
}
