/*
 * Shifts each edge of a convex polygon sideways by offset along its left normal, after putting
 * clockwise input into counter-clockwise order. Each new vertex is placed where the shifted
 * previous edge meets the shifted current edge.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 凸多角形をその内側へ uniform offset する純関数。
///
/// 数式: 多角形を CCW にそろえ、辺 i を左（内側）に offset ずらした新辺を作り、
/// 隣り合う新辺どうしの交点を新しい頂点 i' とする。各頂点は 2 辺の交点として一意に定まる。
/// offset が負なら外側へずれる。
/// </summary>
public static class ConvexPolygonOffset
{
    /// <summary>
    /// 凸多角形の点を内側へ offset（負なら外側）ずらす。点が3つ未満の場合や offset が
    /// 0 の場合は入力をそのまま返す。辺がほぼ平行で交点が求まらない場合は、ずらした辺の
    /// 始点を返す。
    /// </summary>
    public static (double X, double Y)[] Offset(
        (double X, double Y)[] convexPolygonCcw,
        double offset)
    {
        int n = convexPolygonCcw.Length;
        // Returns the same array instance, not a copy.
        if (n < 3 || offset == 0)
            return convexPolygonCcw;

        // CW で来た場合は CCW に直す。
        var p = SignedArea(convexPolygonCcw) < 0
            ? convexPolygonCcw.Reverse().ToArray()
            : convexPolygonCcw;

        // 辺 i を左に offset ずらした新辺（A'i, B'i）
        var edges = new (double Ax, double Ay, double Bx, double By)[n];
        for (int i = 0; i < n; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % n];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // A repeated point gives a zero-length edge with no direction, so it is kept
            // unshifted.
            if (len < 1e-12)
            {
                edges[i] = (a.X, a.Y, b.X, b.Y);
                continue;
            }
            // 左法線 (-dy, dx)/len
            var nx = -dy / len;
            var ny = dx / len;
            // For example, edge (0,0)→(1,0) with offset 0.1 becomes (0,0.1)→(1,0.1).
            edges[i] = (a.X + nx * offset, a.Y + ny * offset, b.X + nx * offset, b.Y + ny * offset);
        }

        var result = new (double, double)[n];
        for (int i = 0; i < n; i++)
        {
            // Vertex i joins edge i-1 and edge i, wrapping so that vertex 0 uses the last edge.
            var prev = edges[(i - 1 + n) % n];
            var curr = edges[i];
            var intersection = LineIntersection(
                prev.Ax, prev.Ay, prev.Bx, prev.By,
                curr.Ax, curr.Ay, curr.Bx, curr.By);
            // Parallel neighbours give no intersection, so the shifted start of edge i is used.
            result[i] = intersection ?? (curr.Ax, curr.Ay);
        }
        return result;
    }

    private static double SignedArea((double X, double Y)[] poly)
    {
        double area = 0;
        for (int i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Length];
            // Shoelace sum, positive for counter-clockwise order.
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    private static (double, double)? LineIntersection(
        double x1, double y1, double x2, double y2,
        double x3, double y3, double x4, double y4)
    {
        var den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        // Lines that are nearly parallel, including those from zero-length edges, return null.
        if (Math.Abs(den) < 1e-14)
            return null;
        // px is the parameter along the first line, so the point is x1 + px × (x2 − x1).
        var px = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
        return (x1 + px * (x2 - x1), y1 + px * (y2 - y1));
    }
}
