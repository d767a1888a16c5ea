/*
 * Moves garment vertices that are inside the body, or nearer to it than marginCm, out along the
 * body's interpolated normal until they sit marginCm outside, then lets neighbouring garment
 * vertices follow part of the way. Closest points come from MeshSurfaceGrid and normals from
 * GarmentPenetrationMeter.VertexNormals, with the same sign test the meter uses. Displacements are
 * collected first and added to the original positions only at the end, so the input list is not
 * modified.
 */
using System.Linq;
namespace NorroRia.Pattern;
// 衣服の頂点を体の表面へ押し戻す。
public static class GarmentPushOut
{
    /// <summary>
    /// Pushed and MaxPushCm cover only directly pushed vertices, not the ones moved by the rings.
    /// </summary>
    public sealed record Result(Vec3[] Positions, int Pushed, double MaxPushCm);
    // marginCm: 体表面からこれだけ外側まで押し出す
    public static Result Apply(Vec3[] body, uint[] bodyIndices, System.Collections.Generic.IReadOnlyList<Vec3> garment,
        System.Collections.Generic.IReadOnlyList<int[]> garmentTriangles, double marginCm = 0.5, int rings = 2)
    {
        Vec3[] normals = GarmentPenetrationMeter.VertexNormals(body, bodyIndices);
        // 点の位置を何千回も探す処理なので、1回ずつ全体を調べず、索引で引く
        var grid = new MeshSurfaceGrid(body, bodyIndices);
        int count = garment.Count;
        var displacement = new Vec3[count];
        var moved = new bool[count];
        int pushed = 0; double maxPush = 0;
        for (int v = 0; v < count; v++)
        {
            Vec3 point = garment[v];
            grid.ClosestPoint(point, out int triangle, out Vec3 bary, out double dist);
            if (triangle < 0) continue; // 最近点が見つからないものには手を出さない
            Vec3 pa = body[bodyIndices[triangle * 3]], pb = body[bodyIndices[triangle * 3 + 1]], pc = body[bodyIndices[triangle * 3 + 2]];
            Vec3 surface = new Vec3(pa.X * bary.X + pb.X * bary.Y + pc.X * bary.Z, pa.Y * bary.X + pb.Y * bary.Y + pc.Y * bary.Z, pa.Z * bary.X + pb.Z * bary.Y + pc.Z * bary.Z);
            Vec3 na = normals[bodyIndices[triangle * 3]], nb = normals[bodyIndices[triangle * 3 + 1]], nc = normals[bodyIndices[triangle * 3 + 2]];
            Vec3 n = new Vec3(na.X * bary.X + nb.X * bary.Y + nc.X * bary.Z, na.Y * bary.X + nb.Y * bary.Y + nc.Y * bary.Z, na.Z * bary.X + nb.Z * bary.Y + nc.Z * bary.Z).Normalized();
            double signed = (point - surface).Dot(n) < 0 ? -dist : dist;
            // With a margin of 0.5, a vertex at -0.3 is pushed 0.8 cm, one at +0.2 is pushed 0.3
            // cm, and one at exactly +0.5 is left alone.
            double pushNeeded = marginCm - signed; // signed が負なら体の中
            if (pushNeeded <= 0) continue;
            displacement[v] = new Vec3(n.X * pushNeeded, n.Y * pushNeeded, n.Z * pushNeeded);
            moved[v] = true; pushed++; maxPush = Math.Max(maxPush, pushNeeded);
        }
        if (rings > 0 && pushed > 0)
        {
            // 近傍の頂点。動かした頂点に巻き込まれるように少しずつ伴う
            var adjacency = System.Linq.Enumerable.Range(0, count).Select(_ => new System.Collections.Generic.HashSet<int>()).ToArray();
            // Adjacency is undirected and built from each triangle's three edges, so triangle
            // indices must lie within the garment vertex range.
            foreach (var tri in garmentTriangles)
                for (int k = 0; k < 3; k++) { adjacency[tri[k]].Add(tri[(k + 1) % 3]); adjacency[tri[k]].Add(tri[(k + 2) % 3]); }
            // This is a copy, so moved keeps marking only the directly pushed vertices.
            bool[] moveMask = (bool[])moved.Clone();
            for (int ring = 1; ring <= rings; ring++)
            {
                // With rings = 2 the scales are 2/3 and then 1/3. Each ring averages the already
                // scaled displacements of its neighbours, so a 0.8 cm push becomes about 0.53 cm
                // one ring out and about 0.18 cm two rings out.
                double scale = 1.0 - ring / (double)(rings + 1);
                var additions = new System.Collections.Generic.List<(int i, Vec3 d)>();
                for (int v = 0; v < count; v++)
                {
                    if (moveMask[v]) continue;
                    Vec3 sum = default; int n = 0;
                    foreach (int u in adjacency[v]) if (moveMask[u]) { sum = new Vec3(sum.X + displacement[u].X, sum.Y + displacement[u].Y, sum.Z + displacement[u].Z); n++; }
                    if (n > 0) additions.Add((v, new Vec3(sum.X * scale / n, sum.Y * scale / n, sum.Z * scale / n)));
                }
                // Additions are applied after the scan, so a ring only reads vertices from earlier
                // rings and never ones added in the same pass.
                foreach (var (i, d) in additions) { displacement[i] = d; moveMask[i] = true; }
            }
        }
        var positions = new Vec3[count];
        for (int v = 0; v < count; v++)
            positions[v] = new Vec3(garment[v].X + displacement[v].X, garment[v].Y + displacement[v].Y, garment[v].Z + displacement[v].Z);
        return new Result(positions, pushed, maxPush);
    }
}
