/*
 * Collects the body triangles of a mesh, plus one optional extra panel, buckets them in a uniform
 * 3D grid, and answers nearest-surface queries against them. Build picks one outward sign for all
 * face normals by comparing them with horizontal directions away from a vertical axis, and sizes
 * grid cells from the mean edge length. TryQuery searches only the grid cells around a point and
 * reports the nearest triangle's oriented normal and a signed distance. PushOutside and March both
 * build on TryQuery to lift points to GapM outside the surface, and March also turns inward motion
 * into sliding along it.
 */
using System.Runtime.CompilerServices;

namespace NorroRia.Pattern;

/// <summary>身体面(body_* パネル + 指定した追加パネル)への近傍問い合わせ。</summary>
public sealed class BodyPanelSurface {
    /// <summary>身体面と布の法線方向の隙間。</summary>
    public const double GapM = 0.002;

    private readonly Vec3[] _vertices;
    private readonly int[][] _triangles;
    /// <summary>
    /// Maps a cell coordinate to indices into _triangles; a triangle is listed in every cell its
    /// bounding box overlaps.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), List<int>> _grid;
    private readonly double _cell;
    /// <summary>
    /// Either +1 or -1, multiplied into every face normal so that normals point away from the
    /// vertical axis through (_centerX, _centerY).
    /// </summary>
    private readonly double _outwardSign;
    private readonly double _centerX;
    private readonly double _centerY;

    private BodyPanelSurface(
        Vec3[] vertices, int[][] triangles,
        Dictionary<(int, int, int), List<int>> grid,
        double cell, double outwardSign, double centerX, double centerY) {
        _vertices = vertices;
        _triangles = triangles;
        _grid = grid;
        _cell = cell;
        _outwardSign = outwardSign;
        _centerX = centerX;
        _centerY = centerY;
    }

    /// <summary>
    /// True when no triangle was selected; TryQuery then always returns false.
    /// </summary>
    public bool IsEmpty => _triangles.Length == 0;

    /// <summary>3Dの点群と面から本体面を組み立てる。</summary>
    public static BodyPanelSurface Build(
        IReadOnlyList<Vec3> verts, IReadOnlyList<int[]> tris,
        IReadOnlyList<PanelId> panels, double centerX, double centerY,
        PanelId? alsoAvoid = null) {
        var points = verts.ToArray();
        var bodyTris = new List<int[]>();
        // Only indices present in both tris and panels are considered, so extra entries in the
        // longer list are ignored.
        for (var i = 0; i < tris.Count && i < panels.Count; i++) {
            if (!PanelIds.IsBody(panels[i]) && !(alsoAvoid.HasValue && panels[i] == alsoAvoid.Value)) {
                continue;
            }
            bodyTris.Add(tris[i]);
        }
        if (bodyTris.Count == 0) {
            // The cell size 1 and sign 1 here are never read, because TryQuery returns before
            // touching the grid when there are no triangles.
            return new BodyPanelSurface(points, [], [], 1, 1, centerX, centerY);
        }

        // 法線の外向きの符号を面全体で1つに揃える。
        double normalSum = 0;
        // Each face adds its normal's component along the horizontal direction from the axis to
        // its centroid; the cross product is not normalized, so larger faces weigh more, and a
        // positive sum means the winding mostly faces outward.
        foreach (var tri in bodyTris) {
            var v0 = points[tri[0]];
            var v1 = points[tri[1]];
            var v2 = points[tri[2]];
            var faceNormal = (v1 - v0).Cross(v2 - v0);
            var centroid = new Vec3((v0.X + v1.X + v2.X) / 3, (v0.Y + v1.Y + v2.Y) / 3, (v0.Z + v1.Z + v2.Z) / 3);
            var radial = new Vec3(centroid.X - centerX, centroid.Y - centerY, 0);
            var radialLength = radial.Length();
            // A centroid on the axis has no horizontal direction, so that face casts no vote.
            if (radialLength < 1e-6) {
                continue;
            }
            normalSum += faceNormal.Dot(radial) / radialLength;
        }
        var outwardSign = normalSum >= 0 ? 1.0 : -1.0;

        double edgeSum = 0;
        var edgeCount = 0;
        foreach (var tri in bodyTris) {
            for (var k = 0; k < 3; k++) {
                edgeSum += (points[tri[(k + 1) % 3]] - points[tri[k]]).Length();
                edgeCount++;
            }
        }
        // The cell is twice the mean edge length with a floor of 0.005, for example a mean of 0.01
        // gives 0.02 and a mean of 0.002 gives 0.004, raised to 0.005.
        var cell = Math.Max(edgeCount > 0 ? edgeSum / edgeCount * 2 : 0.03, 0.005);

        var grid = new Dictionary<(int, int, int), List<int>>();
        for (var ti = 0; ti < bodyTris.Count; ti++) {
            var tri = bodyTris[ti];
            var v0 = points[tri[0]];
            var v1 = points[tri[1]];
            var v2 = points[tri[2]];
            var minX = Math.Min(v0.X, Math.Min(v1.X, v2.X));
            var minY = Math.Min(v0.Y, Math.Min(v1.Y, v2.Y));
            var minZ = Math.Min(v0.Z, Math.Min(v1.Z, v2.Z));
            var maxX = Math.Max(v0.X, Math.Max(v1.X, v2.X));
            var maxY = Math.Max(v0.Y, Math.Max(v1.Y, v2.Y));
            var maxZ = Math.Max(v0.Z, Math.Max(v1.Z, v2.Z));
            // Registering the triangle in every cell its bounding box touches keeps lookups
            // conservative: a cell can list triangles that do not actually cross it, but never
            // misses one that does.
            var lo = CellOf(new Vec3(minX, minY, minZ), cell);
            var hi = CellOf(new Vec3(maxX, maxY, maxZ), cell);
            for (var z = lo.Z; z <= hi.Z; z++) {
                for (var y = lo.Y; y <= hi.Y; y++) {
                    for (var x = lo.X; x <= hi.X; x++) {
                        if (!grid.TryGetValue((x, y, z), out var bucket)) {
                            grid[(x, y, z)] = bucket = [];
                        }
                        bucket.Add(ti);
                    }
                }
            }
        }
        return new BodyPanelSurface(points, bodyTris.ToArray(), grid, cell, outwardSign, centerX, centerY);
    }

    /// <summary>
    /// Floor rather than truncation sends x = -0.001 with cell 0.02 to cell -1 instead of sharing
    /// cell 0 with small positive values.
    /// </summary>
    private static (int X, int Y, int Z) CellOf(Vec3 v, double cell) =>
        ((int)Math.Floor(v.X / cell), (int)Math.Floor(v.Y / cell), (int)Math.Floor(v.Z / cell));

    /// <summary>最寄りの面の位置・外向き法線・符号付き距離(外側が正)。</summary>
    public bool TryQuery(Vec3 point, out Vec3 closest, out Vec3 outwardNormal, out double signedDistance) {
        closest = point;
        outwardNormal = new Vec3(0, 0, 1);
        signedDistance = double.PositiveInfinity;
        if (_triangles.Length == 0) {
            return false;
        }
        var (cx, cy, cz) = CellOf(point, _cell);
        var best = double.PositiveInfinity;
        var bestTri = -1;
        var bestPoint = point;
        // Only the point's own cell and its 26 neighbours are searched, so a point more than about
        // one cell from every triangle finds nothing and the query fails.
        for (var dx = -1; dx <= 1; dx++) {
            for (var dy = -1; dy <= 1; dy++) {
                for (var dz = -1; dz <= 1; dz++) {
                    if (!_grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var bucket)) {
                        continue;
                    }
                    foreach (var ti in bucket) {
                        var tri = _triangles[ti];
                        var candidate = SelfCollisionHeadroom.ClosestPointOnTriangle(
                            point, _vertices[tri[0]], _vertices[tri[1]], _vertices[tri[2]]);
                        var distance = (candidate - point).Length();
                        if (distance < best) {
                            best = distance;
                            bestTri = ti;
                            bestPoint = candidate;
                        }
                    }
                }
            }
        }
        if (bestTri < 0) {
            return false;
        }
        var t = _triangles[bestTri];
        var v0 = _vertices[t[0]];
        var faceNormal = (_vertices[t[1]] - v0).Cross(_vertices[t[2]] - v0);
        var faceArea = faceNormal.Length();
        // A zero-area nearest face has no usable normal, so the query fails even though a closest
        // point was found.
        if (faceArea < 1e-12) {
            return false;
        }
        faceNormal = new Vec3(faceNormal.X / faceArea * _outwardSign, faceNormal.Y / faceArea * _outwardSign, faceNormal.Z / faceArea * _outwardSign);
        closest = bestPoint;
        outwardNormal = faceNormal;
        // The distance is measured to the plane of the nearest triangle along its oriented normal,
        // positive outside, not to the closest point itself.
        signedDistance = (point - v0).Dot(faceNormal);
        return true;
    }

    /// <summary>食い込んでいたら外側へ押し戻す。</summary>
    public Vec3 PushOutside(Vec3 point) {
        // The point is returned unchanged when no surface is near or it already sits at least GapM
        // outside.
        if (!TryQuery(point, out _, out var normal, out var signed) || signed >= GapM) {
            return point;
        }
        // Moves along the normal by GapM - signed: with signed = -0.003 it moves 0.005 and ends
        // 0.002 outside the plane.
        return new Vec3(
            point.X + normal.X * (GapM - signed),
            point.Y + normal.Y * (GapM - signed),
            point.Z + normal.Z * (GapM - signed));
    }

    /// <summary>面へ沿わせながら目標まで進める。面に沿わせたら draped が true。</summary>
    public Vec3 March(Vec3 from, Vec3 target, double step, out bool draped) {
        draped = false;
        var direction = target - from;
        var length = direction.Length();
        // A zero-length move or step returns from unchanged with draped left false.
        if (length < 1e-12 || step < 1e-12) {
            return from;
        }
        direction = new Vec3(direction.X / length, direction.Y / length, direction.Z / length);
        // Sliding applies only when the start is inside or within 0.008 outside the surface.
        if (TryQuery(from, out _, out var normal, out var signed) && signed < 0.008) {
            // 面に近づいて向かう成分を落とす(面に沿わせる)。
            var approach = direction.Dot(normal);
            // Only a heading into the surface is bent; removing the normal component leaves the
            // tangent, and if the heading is almost along the normal the tangent vanishes and the
            // original direction is kept.
            if (approach < 0) {
                var tangential = new Vec3(direction.X - normal.X * approach, direction.Y - normal.Y * approach, direction.Z - normal.Z * approach);
                var tangentialLength = tangential.Length();
                if (tangentialLength > 1e-9) {
                    direction = new Vec3(tangential.X / tangentialLength, tangential.Y / tangentialLength, tangential.Z / tangentialLength);
                    draped = true;
                }
            }
        }
        var proposed = new Vec3(from.X + direction.X * step, from.Y + direction.Y * step, from.Z + direction.Z * step);
        // Up to four passes: each lifts the proposal to GapM outside the nearest face, then
        // rescales its offset from `from` back to length step, which can sink it again, so the
        // result may still be under the gap after the last pass.
        for (var i = 0; i < 4; i++) {
            if (!TryQuery(proposed, out _, out var push, out var pushed) || pushed >= GapM) {
                break;
            }
            draped = true;
            proposed = new Vec3(
                proposed.X + push.X * (GapM - pushed),
                proposed.Y + push.Y * (GapM - pushed),
                proposed.Z + push.Z * (GapM - pushed));
            // 押し戻しで進む向きがずれても、歩幅は崩さない。
            var offset = proposed - from;
            var back = offset.Length();
            // A proposal lying on `from` has no direction to rescale along, so the loop stops.
            if (back < 1e-12) {
                break;
            }
            proposed = new Vec3(from.X + offset.X / back * step, from.Y + offset.Y / back * step, from.Z + offset.Z / back * step);
        }
        return proposed;
    }
}
