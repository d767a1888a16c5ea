/*
 * Plans how a prop tips over and how a person walks around props, working mostly in a top-down 2D
 * view where 3D X and Z become the Vector2 X and Y. PlanFall builds corner points with Hull and
 * turns each candidate direction into a pivot and landing angle with MakeFall. It then measures
 * the resulting footprint from FallenFootprint against the other props with OverlapDepth and
 * against the floor rectangle. RouteFrom and Route grow obstacles by the body radius with Inflate,
 * test segments with SegmentHits and run a shortest-path search over obstacle corners. Polygon
 * helpers assume convex polygons and use the vertex average as the centre, and every decision is
 * written as invariant-culture text to a caller-supplied log.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

/// <summary>
/// 動き（10 章）。人（歩く・物を動かす・倒れたものの上を歩く）と物（倒れる・滑る・斜めになる）を、
/// コマ END の質問票（BLOCKING.md）どおりに動かし、走らせた後で当たり判定と床の上に残るかを調べて、
/// 前にずらして、clips.json と trajectories.json の下地ができているところまで作る。
/// </summary>
public static partial class Blocking
{
    /// <summary>
    /// 倒れる物の、倒れる向きを決める。
    /// 望みの向き（away・auto なら、人から見て向こうにいちばん近い向き）から順に試し、
    /// ほかの物に当たらず、床の外へも出ない最初の向きを取る。
    /// どの向きも当たるときは、重なり（床の外へ出るときは 1 を足す）の最も小さい向きを取り、log に分かるように書く。
    /// </summary>
    static Fall PlanFall(PropShape shape, string want, double start, Vector2 actorP, Input input, List<string> log)
    {
        var hull = Hull(shape);
        // Hull is empty only when the shape has no boxes and no footprint points; then no fall is
        // planned and null is returned.
        if (hull.Count == 0) { return null; }
        // The FallDirs degree offsets are applied to this back vector with Rotate, so every
        // candidate direction is relative to the seat's rear.
        var back = -Facing(shape.SitYawDeg);          // 座る物の向き（back）
        Vector2 center = shape.Footprint.Aggregate(Vector2.Zero, (s, v) => s + v) / shape.Footprint.Length;
        var away = center - actorP;
        // If the actor stands within 1 mm of the centre, away would be zero and Normalize would
        // give NaN, so the rear direction is used instead.
        if (away.LengthSquared() < 1e-6) { away = back; }
        away = Vector2.Normalize(away);
        // For away or auto, the FallDirs entry whose rotated direction has the largest dot product
        // with away wins, meaning the one pointing most directly away from the actor.
        var prefer = want is "away" or "auto" ? FallDirs.OrderByDescending(d => Vector2.Dot(Rotate(back, d.Item2), away)).First().Item1 : want;
        // An unknown name falls back to "back", and the lookup on the next line needs that name to
        // be present in FallDirs.
        if (!FallDirs.Any(d => d.Item1 == prefer)) { log.Add($"倒れる向き「{want}」は分からない（away・back・front・left・right）。back（後ろ）にする"); prefer = "back"; }
        var preferDeg = FallDirs.First(d => d.Item1 == prefer).Item2;
        // The falling prop is excluded by Key so it is never tested against itself.
        var others = input.Props.Where(p => p.Key != shape.Key).ToList();

        var outcomes = new List<string>();
        Fall chosen = null; Fall best = null; float bestOverlap = float.MaxValue;
        // OrderBy is stable, so the preferred direction is tried first and the others keep their
        // FallDirs order.
        foreach (var (name, deg) in FallDirs.OrderBy(d => d.Item1 == prefer ? 0 : 1))
        {
            var dir = Rotate(back, deg);
            var fall = MakeFall(shape, hull, dir, start, name);
            var foot = FallenFootprint(shape, fall);
            // Each term is the SAT penetration depth in metres against one other prop, and the
            // terms are summed.
            var overlap = others.Sum(o => OverlapDepth(foot, o.Footprint));
            // A direction is off the floor when any corner of the fallen rectangle lies outside
            // FloorMin..FloorMax.
            var offStage = foot.Any(p => p.X < input.FloorMin.X || p.X > input.FloorMax.X || p.Y < input.FloorMin.Y || p.Y > input.FloorMax.Y);
            outcomes.Add(F($"{name} は ") + (offStage ? "床の外へ出る" : overlap > 0.005f ? F($"{string.Join("・", others.Where(o => OverlapDepth(foot, o.Footprint) > 0.005f).Select(o => o.Key))} に当たる（重なり {overlap * 100:0.0}cm）") : F($"当たらない（{fall.AngleDeg:0.0}°で床に着く）")));
            // Leaving the floor adds 1 to the score. Example: an in-floor fall with 0.3 m overlap
            // scores 0.3, while an off-floor fall with no overlap scores 1, so the in-floor one is
            // kept as best.
            var score = overlap + (offStage ? 1 : 0);
            // The strict less-than keeps the earlier direction on ties; the first finite score
            // always beats float.MaxValue, so best is set on the first pass.
            if (score < bestOverlap) { bestOverlap = score; best = fall; }
            // A score within 5 mm counts as clear and stops the search, so the preferred direction
            // wins whenever it is clear.
            if (score <= 0.005f) { chosen = fall; break; }
        }
        var pick = chosen ?? best;
        var reason = $"望み {want}（{prefer}）：" + string.Join("／", outcomes) + " → " + pick.DirName + (chosen == null ? "（どの向きも当たるので、重なりの最も小さい向き）" : "");
        log.Add(F($"{start:0.00} 秒 物 {shape.Key} が倒れる：{reason}・軸の点 ({pick.Pivot.X:0.000}, {pick.Pivot.Z:0.000})・{pick.AngleDeg:0.0}°"));
        // The `with` expression returns the chosen Fall with Reason filled in, since MakeFall
        // leaves it empty.
        return pick with { Reason = reason };
    }

    /// <summary>物の形のふちの点。boxes の箱の角を使う（boxes の無い物は、足もとの形を高さ TopM まで立てた柱）。</summary>
    static List<Vector3> Hull(PropShape shape)
    {
        var points = new List<Vector3>();
        var boxes = shape.Boxes;
        // Only the corner offsets are turned by BoxYawDeg about the vertical axis; each box centre
        // (local) is used unturned.
        var yaw = shape.BoxYawDeg * MathF.PI / 180f;
        var cosY = MathF.Cos(yaw);
        var sinY = MathF.Sin(yaw);
        foreach (var (_, local, size) in boxes)
        {
            // 箱の角の点（上下の軸のまわりに回し、高さはそのまま）
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, so i = 0 is the (-,-,-) corner
                // and i = 7 is (+,+,+).
                var sx = ((i & 1) != 0 ? 0.5f : -0.5f) * size.X;
                var sy = ((i & 2) != 0 ? 0.5f : -0.5f) * size.Y;
                var sz = ((i & 4) != 0 ? 0.5f : -0.5f) * size.Z;
                // This applies the yaw turn x' = sx·cos + sz·sin, z' = −sx·sin + sz·cos, with the
                // height left as is.
                points.Add(new Vector3(local.X + sx * cosY + sz * sinY, local.Y + sy, local.Z - sx * sinY + sz * cosY));
            }
        }
        if (points.Count == 0)
        {
            // A footprint point (x, y) becomes two 3D points, (x, 0, y) and (x, TopM, y), which
            // forms an upright prism.
            foreach (var p in shape.Footprint) { points.Add(new Vector3(p.X, 0, p.Y)); points.Add(new Vector3(p.X, shape.TopM, p.Y)); }
        }
        return points;
    }

    /// <summary>
    /// 向き（dir）に倒したときの軸の点・軸・床に着く角度。軸の点は、床の近く（DoorAtM 以内）のふちの点のうち、
    /// 倒す向きにいちばん先にあるもの。
    /// </summary>
    static Fall MakeFall(PropShape shape, List<Vector3> hull, Vector2 dir, double start, string name)
    {
        var floorY = hull.Min(p => p.Y);
        // Among points within DoorAtM of the lowest height, the one furthest along dir becomes the
        // edge the prop rolls over. Example: box corners at x = ±0.2 with dir (1, 0) give a pivot
        // at x = 0.2.
        var rear = hull.Where(p => p.Y < floorY + DoorAtM).OrderByDescending(p => p.X * dir.X + p.Z * dir.Y).First();
        var pivot = new Vector3(rear.X, floorY, rear.Z);
        // The axis is horizontal and perpendicular to dir; dir (1, 0) gives (0, 0, −1).
        var axisDir = Vector3.Normalize(new Vector3(dir.Y, 0, -dir.X));         // 倒す向き（dir）に見た横
        // 残るふちの点を、軸の点から見た倒す向き（dir）の長さと、床からの高さに分ける
        var rel = hull.Select(p => ((p.X - pivot.X) * dir.X + (p.Z - pivot.Z) * dir.Y, p.Y - floorY))
            .Where(q => q.Item1 * q.Item1 + q.Item2 * q.Item2 > 0.03f * 0.03f).ToList();
        // 床に着くまでの角度（ふちの点のどれかが床より下へ入る最初の角度）
        double guess = 90;
        // Turned by a about the pivot, a point at forward distance q1 and height q2 reaches height
        // −q1·sin a + q2·cos a. Example: a point 0.3 m ahead and 1 m up goes below the floor once
        // tan a > 1/0.3, at about 73.3°. Points within 3 mm of the pivot were dropped so they
        // cannot trip this test, and the angle stays 90 when nothing dips below the floor by 120°.
        for (double a = 0.5; a <= 120; a += GoMinRestM)
        {
            var th = a * Math.PI / 180.0;
            var cs = Math.Cos(th);
            var sn = Math.Sin(th);
            if (rel.Any(q => -q.Item1 * sn + q.Item2 * cs < -1e-4)) { guess = a; break; }
        }
        return new Fall(shape.Key, start, dir, pivot, axisDir, guess, name, "");
    }

    /// <summary>倒れ終わった物の、床の上の範囲（倒す向きにそろえた四角、上から見たとき、メートル）。</summary>
    public static Vector2[] FallenFootprint(PropShape shape, Fall fall)
    {
        // Hull points are mapped through fall.MoveFallen and then projected to the floor as (X,
        // Z).
        var hull = Hull(shape).Select(fall.MoveFallen).Select(p => new Vector2(p.X, p.Z)).ToList();
        var d = fall.Dir;
        // s is d turned a quarter turn, giving the second axis of the rectangle.
        var s = new Vector2(-d.Y, d.X);
        var t0 = hull.Min(p => Vector2.Dot(p, d));
        var t1 = hull.Max(p => Vector2.Dot(p, d));
        var s0 = hull.Min(p => Vector2.Dot(p, s));
        var s1 = hull.Max(p => Vector2.Dot(p, s));
        // The result is the bounding rectangle aligned to d and s, listed in order around the
        // rectangle, so it stays convex as OverlapDepth and InsideDepth require. Example: d = (1,
        // 0) gives corners (t0, s0), (t1, s0), (t1, s1), (t0, s1).
        return [d * t0 + s * s0, d * t1 + s * s0, d * t1 + s * s1, d * t0 + s * s1];
    }

    // ---- 道 ----

    static List<Vector2[]> Obstacles(Input input, string except) =>
        input.Props.Where(p => p.Key != except).Where(p => p.TopM > OutsideM).Select(p => p.Footprint).ToList();

    /// <summary>
    /// from（胴の中心、床の上）から goal への道。
    /// from がからだの半径ぶん広げた物の中にいるときは、まず前から決まった向きのどれかへ ApproachLegM だけ出てから
    /// 道を探し、いちばん短いもの（向きを大きく変えるほど少し長く数える）を取る。
    /// </summary>
    static Vector2[] RouteFrom(Vector2 from, Vector2 goal, List<Vector2[]> obstacles, Input input,
        List<string> log, Timeline tl, double t)
    {
        var start = from;
        // からだの半径ぶん広げると、from を中に含む物
        var inObst = obstacles.Where(o => Inside(from, Inflate(o, BodyRadiusM))).ToList();
        // When the start is not inside any grown obstacle, the ordinary route is used, and
        // Fallback is used if that route is null.
        if (inObst.Count == 0) { return Route(start, goal, obstacles, input) ?? Fallback(start, goal, log); }

        // The escape directions are measured from the facing stored on the timeline at time t.
        var yaw = tl.At(t).Item2;
        const double leg = ApproachLegM;
        Vector2[] best = null; double bestLen = double.MaxValue; int bestDeg = 0;
        // The candidates are ordered by growing deviation from straight ahead, with a full
        // turn-around last.
        foreach (var deg in new[] { 0, 30, -30, 60, -60, 90, -90, 120, -120, 180 })
        {
            var outside = from + Rotate(Facing(yaw), deg) * (float)leg;
            if (!InFloor(outside, input)) { continue; }
            if (obstacles.Any(o => Inside(outside, Inflate(o, BodyRadiusM)))) { continue; }        // 出た先も物にかぶっていたら出られない
            // 出る点までまっすぐ行けるか。いま中にいる物は、この判定から外す
            var others = obstacles.Except(inObst).ToList();
            // Except matches by reference, which works because inObst holds the same arrays. The
            // exit segment is checked against a 0.224 m growth rather than BodyRadiusM.
            if (others.Any(o => SegmentHits(from, outside, Inflate(o, 0.224f)))) { continue; }     // 出るときのからだの幅
            var rest = Route(outside, goal, obstacles, input);
            if (rest == null) { continue; }
            // The turn penalty is 0.002 m per degree. Example: a 90° exit adds 0.18 m, so it wins
            // only if its route is at least that much shorter.
            var len = leg + PathLength(rest) + Math.Abs(deg) * 0.002;
            // rest already starts at the exit point, so only from is added in front.
            if (len < bestLen) { bestLen = len; best = new[] { from }.Concat(rest).ToArray(); bestDeg = deg; }
        }
        if (best == null) { return Fallback(start, goal, log); }
        log.Add(F($"物のそばから抜ける：前から {bestDeg:+0;-0}° の向きへ {ApproachLegM:0.00}m 出てから"));
        return best;
    }

    /// <summary>道が見つからないときの、まっすぐな道。</summary>
    static Vector2[] Fallback(Vector2 from, Vector2 goal, List<string> log)
    {
        log.Add("道が見つからないので、まっすぐ歩く（物を通り抜けるかもしれない）");
        return [from, goal];
    }

    /// <summary>からだの半径ぶん広げた物をよけて from から to へ行く道（広げた物の角をつなぐ最短の道）。返すのは始めから終わりまでの点の列。見つからないときは <c>null</c>。</summary>
    public static Vector2[] Route(Vector2 from, Vector2 to, List<Vector2[]> obstacles, Input input)
    {
        // A grown obstacle that contains the start or the goal is left out of the blocking set, so
        // the path can leave or enter it.
        var infl = obstacles.Select(o => Inflate(o, BodyRadiusM)).Where(o => !Inside(from, o) && !Inside(to, o)).ToList();   // 始めや終わりを中に含む物はよけない
        bool Clear(Vector2 p, Vector2 q) => !infl.Any(o => SegmentHits(p, q, o));
        if (Clear(from, to)) { return [from, to]; }   // まっすぐ行ける
        // Index 0 is the start and index 1 is the goal; the search below depends on these fixed
        // positions.
        var corners = new List<Vector2> { from, to };
        // Candidate corners come from a 0.32 m growth, separate from the BodyRadiusM growth used
        // for blocking.
        foreach (var o in obstacles.Select(o => Inflate(o, 0.32f)))
        {
            for (var k = 0; k < o.Length; k++)
            {
                var c = o[k];
                if (!InFloor(c, input)) { continue; }          // 太らせた物の、床の外の角は道にならない
                if (infl.Any(x => Inside(c, x))) { continue; } // 太らせた物のなかの角も、道にならない
                corners.Add(c);
            }
        }
        var n = corners.Count;
        var dist = Enumerable.Repeat(double.MaxValue, n).ToArray();
        var prev = Enumerable.Repeat(-1, n).ToArray();
        var done = new bool[n];
        dist[0] = 0;
        for (var step = 0; step < n; step++)
        {
            var u = -1;
            // The unvisited node with the smallest distance is found by a linear scan, so each
            // step costs O(n) and the whole search costs O(n²).
            for (var i = 0; i < n; i++) { if (!done[i] && (u < 0 || dist[i] < dist[u])) { u = i; } }
            // The search stops once every remaining node is unreachable.
            if (u < 0 || dist[u] == double.MaxValue) { break; }
            done[u] = true;
            // The search stops as soon as the goal is settled, because its distance is then final.
            if (u == 1) { break; }
            for (var v = 0; v < n; v++)
            {
                if (done[v] || v == u) { continue; }
                var d = dist[u] + Vector2.Distance(corners[u], corners[v]);
                if (d >= dist[v]) { continue; }
                // Visibility is tested only when the edge would improve dist[v], which skips most
                // SegmentHits calls.
                if (Clear(corners[u], corners[v])) { dist[v] = d; prev[v] = u; }   // 物を横切らずに行けるときだけ
            }
        }
        // The goal is not the start and the direct segment was blocked, so a prev of −1 means the
        // goal was never reached.
        if (prev[1] < 0) { return null; }                       // 道が見つからない
        var path = new List<Vector2>();
        // The path is built by following prev back from the goal to index 0 and is then reversed.
        for (var v = 1; ; v = prev[v]) { path.Add(corners[v]); if (v == 0) { break; } }
        path.Reverse();
        return path.ToArray();
    }

    // ---- 向き・長さ ----

    /// <summary>向き（度）のときの、床の上の向きの単位ベクトル。</summary>
    public static Vector2 Facing(float yawDeg)
    {
        var a = yawDeg * MathF.PI / 180f;
        // A yaw of 0 gives (0, −1) and a yaw of 90 gives (−1, 0); YawOf is its inverse, returning
        // degrees in (−180, 180].
        return new Vector2(-MathF.Sin(a), -MathF.Cos(a));
    }

    public static float YawOf(Vector2 d) => MathF.Atan2(-d.X, -d.Y) * 180f / MathF.PI;

    public static float DeltaYaw(float a, float b)
    {
        // C# % keeps the sign of the dividend, so d starts in (−360, 360) and is then folded into
        // [−180, 180]. Example: a = 350 and b = 10 give −340, which becomes +20.
        var d = (b - a) % 360f;
        if (d > 180f) { d -= 360f; }
        if (d < -180f) { d += 360f; }
        return d;
    }

    /// <summary>
    /// The turn takes the short way round without wrapping the result. Example: 350 to 10 at u =
    /// 0.5 gives 360.
    /// </summary>
    public static float LerpYaw(float a, float b, double u) => a + DeltaYaw(a, b) * (float)u;

    /// <summary>
    /// The vector's length is kept and deg is added to its yaw. Example: (0, −1) turned by 90 gives
    /// (−1, 0).
    /// </summary>
    public static Vector2 Rotate(Vector2 v, float deg) => Facing(YawOf(v) + deg) * v.Length();

    /// <summary>0→1 をなめらかに（ease-in-out）。</summary>
    public static double Smooth(double x)
    {
        x = Math.Clamp(x, 0.0, 1.0);
        // This is the smoothstep cubic, with zero slope at both ends. Example: x = 0.25 gives
        // 0.15625.
        return x * x * (3.0 - 2.0 * x);
    }

    public static double PathLength(IReadOnlyList<Vector2> p)
    {
        double s = 0;
        // A path of zero or one point has length 0.
        for (var i = 0; i + 1 < p.Count; i++) { s += Vector2.Distance(p[i], p[i + 1]); }
        return s;
    }

    /// <summary>道（path）の始めから s だけ進んだ点と、その点のある区間の番号。</summary>
    static (Vector2 P, int I) PointAt(Vector2[] path, double s)
    {
        for (var i = 0; i + 1 < path.Length; i++)
        {
            var d = Vector2.Distance(path[i], path[i + 1]);
            // The last segment takes whatever s is left. The ratio is clamped only from below at
            // 0, and a zero-length segment uses a ratio of 1.
            if (s <= d || i + 2 == path.Length)
            {
                return (path[i] + (path[i + 1] - path[i]) * (float)Math.Max(0.0, d > 1e-9 ? s / d : 1.0), i);
            }
            s -= d;
        }
        // This line is reached only when the path has fewer than two points.
        return (path[^1], Math.Max(0, path.Length - 2));
    }

    // ---- 図形 ----

    static bool InFloor(Vector2 p, Input input, float margin = 0f)
    {
        // The bounds are inclusive, and margin widens the floor on every side.
        return p.X >= input.FloorMin.X - margin && p.X <= input.FloorMax.X + margin
            && p.Y >= input.FloorMin.Y - margin && p.Y <= input.FloorMax.Y + margin;
    }

    /// <summary>多角形のふちを、ちょうど r だけ外へずらす（上から見る面）。</summary>
    public static Vector2[] Inflate(Vector2[] poly, float r)
    {
        var center = poly.Aggregate(Vector2.Zero, (s, v) => s + v) / poly.Length;
        var n = poly.Length;
        var outer = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            var prev = poly[(i + n - 1) % n];
            var a = poly[i];
            var b = poly[(i + 1) % n];
            var e0 = Vector2.Normalize(a - prev);
            var e1 = Vector2.Normalize(b - a);
            var n0 = new Vector2(e0.Y, -e0.X);
            var n1 = new Vector2(e1.Y, -e1.X);
            // Each edge normal is flipped to point away from the vertex average, which assumes a
            // convex polygon around that centre.
            if (Vector2.Dot(n0, a - center) < 0) { n0 = -n0; }
            if (Vector2.Dot(n1, a - center) < 0) { n1 = -n1; }
            var bis = Vector2.Normalize(n0 + n1);
            var denom = Vector2.Dot(bis, n0);
            // Moving along the bisector by r divided by the cosine of the half-angle keeps both
            // neighbouring edges exactly r out, and the 0.2 floor limits sharp spikes to 5r.
            // Example: a square corner with normals (1, 0) and (0, 1) moves by (r, r).
            outer[i] = a + bis * (r / Math.Max(0.2f, denom));
        }
        return outer;
    }

    static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>点が、凸多角形の中か（ふちより少しでも内側）。</summary>
    public static bool Inside(Vector2 p, Vector2[] poly) => InsideDepth(p, poly) > 1e-4f;

    /// <summary>点が凸多角形の中にいるとき、いちばん近いふちまでの距離（メートル、正の数）。
    /// 外にいるときは、ふちまでの距離に負の符号を付けたもの。</summary>
    public static float InsideDepth(Vector2 p, Vector2[] poly)
    {
        var center = poly.Aggregate(Vector2.Zero, (s, v) => s + v) / poly.Length;
        var best = float.MaxValue;
        var dist = float.MaxValue;
        for (var i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Length];
            var n = Vector2.Normalize(new Vector2(b.Y - a.Y, a.X - b.X));
            if (Vector2.Dot(n, center - a) > 0) { n = -n; }
            // This is the signed distance to the line of each edge. Inside a convex polygon it is
            // positive for every edge, and the minimum is the distance to the nearest edge.
            best = Math.Min(best, -Vector2.Dot(n, p - a));            // 中にいるときは正の数（ふちまでのきょり）
            var ab = b - a;
            // Clamping the projection to [0, 1] gives the distance to the segment rather than to
            // its infinite line.
            var u = Math.Clamp(Vector2.Dot(p - a, ab) / Math.Max(1e-9f, ab.LengthSquared()), 0f, 1f);
            dist = Math.Min(dist, Vector2.Distance(p, a + ab * u));   // ふちまでの距離
        }
        return best > 0 ? best : -dist;
    }

    /// <summary>線分 a→b が多角形の中を通るか（1cm ごとに調べる）。</summary>
    public static bool SegmentHits(Vector2 a, Vector2 b, Vector2[] poly)
    {
        if (Inside(a, poly) || Inside(b, poly)) { return true; }
        // Sampling is about every centimetre with at least two steps. Example: a 0.5 m segment
        // gives 50 steps, meaning 49 interior samples plus the two ends.
        var steps = Math.Max(2, (int)(Vector2.Distance(a, b) / 0.01f));
        for (var k = 1; k < steps; k++)
        {
            if (Inside(a + (b - a) * ((float)k / steps), poly)) { return true; }
        }
        return false;
    }

    /// <summary>凸多角形どうしがどれだけ重なっているか（分離軸定理。重なっていないときは <c>0</c>）。</summary>
    public static float OverlapDepth(Vector2[] p, Vector2[] q)
    {
        var depth = float.MaxValue;
        foreach (var shape in new[] { p, q })
        {
            for (var i = 0; i < shape.Length; i++)
            {
                var e = shape[(i + 1) % shape.Length] - shape[i];
                // Both polygons' edge normals are tried; any axis with no overlap separates them.
                // Otherwise the smallest overlap is the depth. Example: two unit squares 0.3 m
                // apart in x overlap by 0.7 on x and 1 on y, giving 0.7.
                var axis = Vector2.Normalize(new Vector2(-e.Y, e.X));
                var ap = p.Min(v => Vector2.Dot(v, axis));
                var ap1 = p.Max(v => Vector2.Dot(v, axis));
                var aq = q.Min(v => Vector2.Dot(v, axis));
                var aq1 = q.Max(v => Vector2.Dot(v, axis));
                var overlap = Math.Min(ap1, aq1) - Math.Max(ap, aq);
                if (overlap <= 0) { return 0; }
                depth = Math.Min(depth, overlap);
            }
        }
        return depth;
    }

    /// <summary>at（秒・目印・前の項目の後）を時刻に直す。目印が無く、notes も無いときは <c>null</c>。</summary>
    static double? ResolveAt(JsonNode at, Func<string, double?> lookup, double after, List<string> notes, string where)
    {
        switch (at)
        {
            // A missing at means right after the previous item.
            case null:
                return after;
            case JsonValue v when v.TryGetValue<double>(out var d):
                return d;
            case JsonObject o:
            {
                // offset_s is optional and defaults to 0, and it adds to both the after and the
                // marker forms.
                var offset = (o["offset_s"] as JsonValue)?.TryGetValue<double>(out var ov) == true ? ov : 0.0;
                if (o["after"]?.GetValue<string>() == "previous") { return after + offset; }
                if (o["marker"]?.GetValue<string>() is { } marker)
                {
                    if (lookup(marker) is { } m) { return m + offset; }
                    // With no notes list, an unknown marker returns null so the caller can tell it
                    // apart.
                    if (notes == null) { return null; }
                    notes.Add($"{where}：目印「{marker}」が無い（前の項目の後にする）");
                    return after + offset;
                }
                // An object with neither after nor marker falls through to the note below.
                break;
            }
        }
        // Any other shape, such as a string, an array or a non-numeric value, is placed right
        // after the previous item.
        notes?.Add($"{where}：at の形が分からない（前の項目の後にする）");
        return after;
    }

    /// <summary>
    /// The value is rounded to the given number of digits, 3 by default, and wrapped as a JSON
    /// value.
    /// </summary>
    static JsonNode R(double v, int digits = 3) => JsonValue.Create(Math.Round(v, digits));
    /// <summary>
    /// The invariant culture keeps the decimal point as '.' in log text whatever the machine locale
    /// is.
    /// </summary>
    static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
