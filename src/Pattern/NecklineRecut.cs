/*
 * Recomputes a round neckline in the UV layout of a pattern mesh and trims the triangles above it.
 * Apply counts edges to find boundary vertices. It then settles the shoulder anchors from saved UV
 * anchors, from the top band of the 3D vertices, or from the upper boundary vertices, and measures
 * outward boundary slopes at those anchors. With these it classifies every triangle vertex against
 * the region above the neck curve. Triangles are kept, dropped or clipped, and clipped edges get
 * new vertices found by bisection and shared through a cache. ExtractUvAnchors and
 * BuildDisplayAnchors produce and reshape the "neck"/"leftShoulder"/"rightShoulder" dictionaries
 * that Apply reads back as uvAnchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 丸首ネックの自動再カット。
///
/// 左右の肩アンカーと drop から首まわりの曲線を決め、
/// その曲線より首側にあるメッシュ三角形を削り、曲線との交点で切り直す。
/// </summary>
public static class NecklineRecut
{
    /// <summary>
    /// Curve parameters for Apply: LeftU and RightU are absolute half-widths on each side of u=0,
    /// LeftV and RightV are the shoulder heights, and CenterV is the curve's value at u=0; the
    /// slopes are read only by the Hermite curve.
    /// </summary>
    private readonly record struct NeckAnchors(
        double LeftU,
        double LeftV,
        double RightU,
        double RightV,
        double CenterV,
        double LeftSlope,
        double RightSlope);

    /// <summary>極 (u=0, v=CenterV) から端 (u=±aHalfWidth, v=endV) への Hermite（滑らか）補間。
    /// 端点での傾きは slope で固定し、その間は3次関数で繋ぐ。低ポリ頂点での「折れ線」を防ぐ。</summary>
    internal static double HermiteNeckCurve(double absX, double aHalfWidth, double centerV, double endV, double slopeAtEnd)
    {
        // A zero half-width would divide by zero both in M and in t, so the curve collapses to the
        // shoulder height.
        if (aHalfWidth < 1e-9)
        {
            return endV;
        }

        // 端の傾きを 0 ≤ slopeAtEnd ≤ M に制限する（M = 傾き限界）。
        double M = Math.Max(0.0, 3.0 * (endV - centerV) / aHalfWidth);
        // Limiting the end slope to [0, 3·Δ/halfWidth], with zero start slope, keeps the cubic
        // monotone from centerV up to endV, so it never overshoots the shoulder; negative slopes
        // become 0, and when endV is below centerV, M is 0 and the slope is always 0.
        slopeAtEnd = Math.Clamp(slopeAtEnd, 0.0, M);

        // Points past the half-width clamp to t=1 and get endV.
        var t = Math.Clamp(absX / aHalfWidth, 0.0, 1.0);
        var t2 = t * t;
        var t3 = t2 * t;
        // Hermite basis (canonical cubic: 2*t^3 - 3*t^2 + 1, etc.)
        //   h00 →  1 at t=0  (start at centerV),  0 at t=1
        //   h01 →  0 at t=0 ... 1 at t=1 (end value = endV)
        //   h11 →  0 at both ends (end slope only)
        var h00 = 2.0 * t3 - 3.0 * t2 + 1.0;
        var h01 = -2.0 * t3 + 3.0 * t2;
        var h11 = t3 - t2;
        // There is no h10 term, so the slope at the center is zero (flat), and slopeAtEnd is in
        // dv/du, so it is scaled by aHalfWidth to become dv/dt; e.g. halfWidth 0.1, centerV 0.2,
        // endV 0.3, slope 2 (under M=3), t=0.5 gives 0.1+0.15−0.125·0.1·2 = 0.225.
        return h00 * centerV + h01 * endV + h11 * aHalfWidth * slopeAtEnd;
    }

    /// <summary>左右それぞれ楕円の四分円で立ち上がるネック曲線。首の中心で平らにつながる。</summary>
    internal static double EllipseNeckCurve(double x, double leftU, double rightU, double centerV, double leftV, double rightV)
    {
        // The sign of x picks the side, and the rise is floored at 1e-6 so a shoulder at or below
        // centerV still yields a curve.
        var leftHalf = x < 0.0 ? Math.Max(1e-6, leftV - centerV) : Math.Max(1e-6, rightV - centerV);
        var uRange = Math.Max(1e-6, x < 0.0 ? leftU : rightU);
        // px is capped at 1, which keeps the square-root argument non-negative and makes any point
        // beyond the shoulder return the shoulder V.
        var px = Math.Min(1.0, Math.Abs(x) / uRange);
        // Lower-right quarter ellipse: flat at x=0, vertical at the shoulder; e.g. leftU 0.1,
        // centerV 0.2, leftV 0.3, x=−0.05 gives px 0.5 and 0.2+0.1·(1−0.866) ≈ 0.2134.
        return centerV + leftHalf * (1.0 - Math.Sqrt(Math.Max(0.0, 1.0 - (px * px))));
    }

    /// <summary>アンカー頂点から外側へ伸びる輪郭エッジの傾き (dv/du) を実測する。</summary>
    private static double? MeasureOutwardBoundarySlope(
        IReadOnlyDictionary<(int, int), int> edgeCount,
        double[] u,
        double[] v,
        int anchorIndex)
    {
        // The search starts at the anchor's own |u|, so only a neighbor strictly farther from u=0
        // can be chosen.
        var anchorAbsU = Math.Abs(u[anchorIndex]);
        var secondIndex = -1;
        var bestAbsU = anchorAbsU;
        // This scans every edge, so each call costs time in proportion to the number of edges.
        foreach (var entry in edgeCount)
        {
            // Only edges used by exactly one triangle lie on the outline.
            if (entry.Value != 1)
            {
                continue;
            }

            var other = entry.Key.Item1 == anchorIndex ? entry.Key.Item2
                      : entry.Key.Item2 == anchorIndex ? entry.Key.Item1
                      : -1;
            if (other < 0)
            {
                continue;
            }

            var otherAbsU = Math.Abs(u[other]);
            // Among outline neighbors of the anchor, the one with the largest |u| wins; ties keep
            // the first found.
            if (otherAbsU > bestAbsU)
            {
                bestAbsU = otherAbsU;
                secondIndex = other;
            }
        }

        // There is no outward outline neighbor, so Apply falls back to the default shoulder slope.
        if (secondIndex < 0)
        {
            return null;
        }

        var dU = u[secondIndex] - u[anchorIndex];
        // Raw dv/du from anchor to neighbor, e.g. anchor (−0.10, 0.30), neighbor (−0.12, 0.29)
        // gives −0.01/−0.02 = 0.5; a near-vertical edge returns null instead of a huge value.
        return Math.Abs(dU) < 1e-9 ? null : (v[secondIndex] - v[anchorIndex]) / dU;
    }

    /// <summary>
    /// Shoulder vertices are the outermost-|X| points on each side within the top 3% of the Z
    /// range, with ties going to higher Z; the indices address vertices and are used as indices
    /// into u and v, so the arrays must be aligned.
    /// </summary>
    private static (int LeftIndex, int RightIndex)? FindShoulderVertexIndices(Vec3[] vertices)
    {
        if (vertices == null || vertices.Length == 0)
        {
            return null;
        }

        var maxZ = vertices.Max(p => p.Z);
        var minZ = vertices.Min(p => p.Z);
        // The band is at least 0.0001 thick, so a flat mesh (maxZ = minZ) still selects its
        // vertices.
        var zBand = Math.Max(0.0001, (maxZ - minZ) * 0.03);
        var top = vertices
            .Select((p, i) => new { Index = i, Point = p })
            .Where(x => x.Point.Z >= maxZ - zBand)
            .ToArray();
        if (top.Length == 0)
        {
            return null;
        }

        // Vertices within 1e-6 of X=0 belong to neither side, and a side with no candidate makes
        // the whole result null.
        var left = top.Where(x => x.Point.X < -1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        var right = top.Where(x => x.Point.X > 1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        return left == null || right == null ? null : (left.Index, right.Index);
    }
    /// <summary>
    /// メッシュ頂点の最上部の帯から首と左右肩の頂点を選び、その UV をアンカーとして返す。
    /// </summary>
    public static IReadOnlyDictionary<string, (double U, double V)> ExtractUvAnchors(
        Vec3[] vertices,
        double[] u,
        double[] v)
    {
        // All three arrays must be non-null; a length mismatch or an empty mesh returns null.
        if (vertices.Length != u.Length || vertices.Length != v.Length || vertices.Length == 0)
        {
            return null;
        }

        var maxZ = vertices.Max(p => p.Z);
        var minZ = vertices.Min(p => p.Z);
        var zBand = Math.Max(0.0001, (maxZ - minZ) * 0.03);
        var top = vertices
            .Select((p, i) => new { Index = i, Point = p })
            .Where(x => x.Point.Z >= maxZ - zBand)
            .OrderByDescending(x => x.Point.Z)
            .ThenBy(x => Math.Abs(x.Point.X))
            .ToArray();
        if (top.Length == 0)
        {
            return null;
        }

        // The neck is the top-band vertex closest to X=0, with ties going to higher Z; it may lie
        // on either side or on the axis.
        var neck = top.OrderBy(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).First();
        var left = top.Where(x => x.Point.X < -1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        var right = top.Where(x => x.Point.X > 1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        if (left == null || right == null)
        {
            return null;
        }

        // Keys are matched with ordinal comparison; Apply and BuildDisplayAnchors look up only the
        // two shoulder keys.
        return new Dictionary<string, (double, double)>(StringComparer.Ordinal)
        {
            ["neck"] = (u[neck.Index], v[neck.Index]),
            ["leftShoulder"] = (u[left.Index], v[left.Index]),
            ["rightShoulder"] = (u[right.Index], v[right.Index])
        };
    }

    /// <summary>
    /// 保存 UV アンカーから表示用のアンカーを作る。
    /// 左右肩の U はそのまま使い、首（極）は低い方の肩から drop だけ下げる。
    /// </summary>
    public static IReadOnlyDictionary<string, (double U, double V)> BuildDisplayAnchors(
        IReadOnlyDictionary<string, (double U, double V)> savedAnchors,
        double dropM,
        bool preferOuterShoulderAnchors)
    {
        // Both shoulder keys are required; the saved "neck" entry is ignored.
        if (savedAnchors == null
            || !savedAnchors.TryGetValue("leftShoulder", out var left)
            || !savedAnchors.TryGetValue("rightShoulder", out var right))
        {
            return null;
        }

        var leftU = Math.Abs(left.U);
        var rightU = Math.Abs(right.U);
        // A shoulder on the u=0 axis would give the curve zero width on that side.
        if (leftU < 1e-9 || rightU < 1e-9)
        {
            return null;
        }

        var leftV = left.V;
        var rightV = right.V;
        // The curve's center sits the drop below the lower shoulder, at least 0.0001; e.g.
        // shoulders at V 0.30 and 0.28 with drop 0.05 give centerV 0.23.
        var centerV = Math.Min(leftV, rightV) - Math.Max(0.0001, dropM);

        // Same ellipse-quarter formula as EllipseNeckCurve, returning +∞ outside the shoulder
        // span.
        double VNew(double x)
        {
            if (x < -leftU || x > rightU) return double.PositiveInfinity;
            if (Math.Abs(x) <= 1e-12) return centerV;
            var leftHalf = Math.Max(1e-6, leftV - centerV);
            var rightHalf = Math.Max(1e-6, rightV - centerV);
            var lt = Math.Min(1.0, Math.Abs(x) / Math.Max(1e-6, leftU));
            var rt = Math.Min(1.0, Math.Abs(x) / Math.Max(1e-6, rightU));
            var leftVAtX = centerV + leftHalf * (1.0 - Math.Sqrt(Math.Max(0.0, 1.0 - lt * lt)));
            var rightVAtX = centerV + rightHalf * (1.0 - Math.Sqrt(Math.Max(0.0, 1.0 - rt * rt)));
            return x < 0 ? leftVAtX : rightVAtX;
        }

        var neckV = VNew(0.0);
        // The output is signed (left U negative, right U positive); VNew at ±U evaluates to
        // exactly the saved shoulder V, and the neck is placed at (0, centerV).
        return new Dictionary<string, (double U, double V)>(StringComparer.Ordinal)
        {
            ["neck"] = (0.0, neckV),
            ["leftShoulder"] = (-leftU, VNew(-leftU)),
            ["rightShoulder"] = (rightU, VNew(rightU))
        };
    }
    /// <summary>
    /// Uses the same top-band selection as FindShoulderVertexIndices but returns UVs, a center V
    /// and the vertex indices, so Apply can measure slopes at those vertices; null vertices or
    /// length mismatch return null.
    /// </summary>
    private static (double LeftU, double LeftV, double RightU, double RightV, double CenterV, int LeftVertexIndex, int RightVertexIndex)? ResolveAnchorsFromMesh(
        double[] u,
        double[] v,
        Vec3[] vertices,
        double dropM)
    {
        if (vertices == null || vertices.Length != u.Length || vertices.Length != v.Length)
        {
            return null;
        }

        // Infer left/right shoulders: choose the highest verts near top Z (then outermost X).
        var maxZ = vertices.Max(p => p.Z);
        var minZ = vertices.Min(p => p.Z);
        var zBand = Math.Max(0.0001, (maxZ - minZ) * 0.03);
        var top = vertices
            .Select((p, i) => new { Index = i, Point = p })
            .Where(x => x.Point.Z >= maxZ - zBand)
            .OrderByDescending(x => x.Point.Z)
            .ThenBy(x => Math.Abs(x.Point.X))
            .ToArray();
        if (top.Length == 0)
        {
            return null;
        }

        var left = top.Where(x => x.Point.X < -1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        var right = top.Where(x => x.Point.X > 1e-6).OrderByDescending(x => Math.Abs(x.Point.X)).ThenByDescending(x => x.Point.Z).FirstOrDefault();
        if (left == null || right == null)
        {
            return null;
        }

        var leftU = Math.Abs(u[left.Index]);
        var leftV = v[left.Index];
        var rightU = Math.Abs(u[right.Index]);
        var rightV = v[right.Index];

        // This path lowers the center by 0.9·drop, whereas the saved-anchor and outline paths use
        // the full drop.
        var centerV = Math.Min(leftV, rightV) - Math.Max(0.0001, dropM * 0.9);
        return (leftU, leftV, rightU, rightV, centerV, left.Index, right.Index);
    }

    /// <summary>
    /// ネック曲線より首側にある三角形を削り、曲線との交点で切り直す。
    /// 肩アンカーは <paramref name="uvAnchors"/>、メッシュ頂点、輪郭頂点の順に決める。
    /// 戻り値は (u, v, triangles)。切り直し不要なら入力そのまま。
    /// </summary>
    public static (double[] U, double[] V, int[][] Triangles) Apply(
        double[] u,
        double[] v,
        int[][] triangles,
        double dropM,
        bool useHermiteCurve = false,
        Vec3[] vertices = null,
        IReadOnlyDictionary<string, (double U, double V)> uvAnchors = null,
        double shoulderAngleDeg = 25.0,
        int leftShoulderIndex = -1,
        int rightShoulderIndex = -1)
    {
        // Build boundary-edge list (edges that appear exactly once across triangles).
        var edgeCount = new Dictionary<(int, int), int>();
        // Keys are ordered (min, max), so an edge shared by two triangles counts 2 regardless of
        // winding.
        void Add(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            edgeCount[key] = edgeCount.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        foreach (var t in triangles)
        {
            Add(t[0], t[1]);
            Add(t[1], t[2]);
            Add(t[2], t[0]);
        }

        // Every vertex on an edge used only once goes into this set; it is not limited to the neck
        // opening.
        var neckBoundary = new HashSet<int>();
        foreach (var kv in edgeCount)
        {
            if (kv.Value == 1)
            {
                neckBoundary.Add(kv.Key.Item1);
                neckBoundary.Add(kv.Key.Item2);
            }
        }

        // A mesh with no open edges has no neckline to recut, so the input is returned unchanged.
        if (neckBoundary.Count == 0)
        {
            return (u, v, triangles);
        }

        // Top boundary vertex = current neckline (its v is highest near the throat).
        var topIndex = neckBoundary.OrderByDescending(i => v[i]).First();
        // The highest-v outline vertex seeds the fallback half-ellipse that is used when no anchor
        // pair is found.
        var vShoulder = v[topIndex];
        var uNeck = Math.Abs(u[topIndex]);
        NeckAnchors? anchors = null;

        // Default shoulder slope, used where no boundary slope can be measured.
        var armTanHalf = Math.Tan(shoulderAngleDeg * Math.PI / 180.0);

        // Prefer the saved shoulder anchors.
        if (uvAnchors != null
            && uvAnchors.TryGetValue("leftShoulder", out var la)
            && uvAnchors.TryGetValue("rightShoulder", out var ra))
        {
            // Saved U values may be signed; only their magnitudes are used as half-widths.
            double leftUAbs = Math.Abs(la.U);
            double leftVAbs = la.V;
            double rightUAbs = Math.Abs(ra.U);
            double rightVAbs = ra.V;
            // Like BuildDisplayAnchors, the center is the full drop (min 0.0001) below the lower
            // saved shoulder.
            double centerVAbs = Math.Min(leftVAbs, rightVAbs) - Math.Max(0.0001, dropM);

            // Explicit indices are used only when both are given; otherwise the 3D shoulder
            // vertices are found, and null vertices leave the default slopes.
            var fromAnchor = (leftShoulderIndex >= 0 && rightShoulderIndex >= 0)
                           ? (LeftIndex: leftShoulderIndex, RightIndex: rightShoulderIndex)
                           : FindShoulderVertexIndices((vertices));

            // These defaults give both sides the same slope, from the shoulder angle.
            double leftSlope = armTanHalf;
            double rightSlope = armTanHalf;

            if (fromAnchor != null)
            {
                var (li, ri) = fromAnchor.Value;
                var leftSlopeMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, li);
                if (leftSlopeMeasured is double leftM)
                {
                    // Negating the left measurement makes mirrored left and right outlines yield
                    // the same sign, e.g. 0.5 on the left becomes −0.5, matching −0.5 measured on
                    // the right.
                    leftSlope = -leftM;
                }
                var rightSlopeMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, ri);
                if (rightSlopeMeasured is double rightM)
                {
                    rightSlope = rightM;
                }
            }

            anchors = new NeckAnchors(leftUAbs, leftVAbs, rightUAbs, rightVAbs, centerVAbs, leftSlope, rightSlope);
            // These overwrite the fallback values, but they are read only when anchors stay null,
            // which this branch never leaves.
            vShoulder = (leftVAbs + rightVAbs) * 0.5;
            uNeck = Math.Max(leftUAbs, rightUAbs);
        }
        else
        {
            // Without saved anchors, the shoulders come from the top band of the 3D vertices, with
            // slopes measured at those vertices.
            var resolved = ResolveAnchorsFromMesh(u, v, vertices, dropM);
            if (resolved != null)
            {
                var tt = resolved.Value;
                var lsMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, tt.LeftVertexIndex);
                var leftS  = lsMeasured is double lsV ? -lsV : armTanHalf;
                var rsMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, tt.RightVertexIndex);
                var rightS = rsMeasured is double rsV ? rsV : armTanHalf;

                anchors = new NeckAnchors(tt.LeftU, tt.LeftV, tt.RightU, tt.RightV, tt.CenterV, leftS, rightS);
                vShoulder = (tt.LeftV + tt.RightV) * 0.5;
                uNeck = Math.Max(tt.LeftU, tt.RightU);
            }
            else
            {
                var vMax = neckBoundary.Max(i => v[i]);
                var vMin = neckBoundary.Min(i => v[i]);
                var vSpan = Math.Max(1e-6, vMax - vMin);
                // Shoulder candidates are outline vertices in the top 28% of the outline's v
                // range; e.g. v from 0.0 to 1.0 keeps vertices with v ≥ 0.72.
                var shoulderBandThreshold = vMin + vSpan * 0.72;
                var shoulderBand = neckBoundary.Where(i => v[i] >= shoulderBandThreshold).ToArray();

                if (shoulderBand.Length >= 2)
                {
                    // Per side, this picks the highest candidate and breaks ties by larger |u|; u
                    // exactly 0 belongs to neither side.
                    int ChooseShoulder(bool rightSide)
                    {
                        var candidates = shoulderBand
                            .Where(i => rightSide ? u[i] > 0 : u[i] < 0)
                            .Select(i => (Index: i, AbsU: Math.Abs(u[i]), V: v[i]))
                            .OrderByDescending(x => x.V)
                            .ThenByDescending(x => x.AbsU)
                            .ToArray();
                        if (candidates.Length == 0)
                        {
                            return -1;
                        }
                        return candidates[0].Index;
                    }

                    var chosenL = ChooseShoulder(false);
                    var chosenR = ChooseShoulder(true);
                    if (chosenL >= 0 && chosenR >= 0)
                    {
                        var chosenUL = Math.Abs(u[chosenL]);
                        var chosenUR = Math.Abs(u[chosenR]);
                        // Shoulders too close to u=0 are rejected, leaving anchors null and the
                        // half-ellipse fallback in effect.
                        if (chosenUL > 1e-6 && chosenUR > 1e-6)
                        {
                            var chosenVL = v[chosenL];
                            var chosenVR = v[chosenR];
                            var chosenDrop = Math.Max(0.0001, dropM);
                            // CenterV from the chosen shoulder heights minus the drop.
                            var centerVChosen = Math.Min(chosenVL, chosenVR) - chosenDrop;

                            var lsMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, chosenL);
                            var rsMeasured = MeasureOutwardBoundarySlope(edgeCount, u, v, chosenR);
                            var slopeL = lsMeasured is double ls2 ? -ls2 : armTanHalf;
                            var slopeR = rsMeasured is double rs2 ? rs2 : armTanHalf;

                            anchors = new NeckAnchors(chosenUL, chosenVL, chosenUR, chosenVR, centerVChosen, slopeL, slopeR);
                            vShoulder = (chosenVL + chosenVR) * 0.5;
                            uNeck = Math.Max(chosenUL, chosenUR);
                        }
                    }
                }
            }
        }

        // A zero or negative drop returns the mesh untouched even when anchors were found, and so
        // does a zero-width fallback.
        if (uNeck < 1e-9 || dropM <= 0)
        {
            return (u, v, triangles);
        }

        // Rebuild triangles: cut any triangle that straddles or falls inside the curve.
        // Process triangles one at a time so crossings are deterministic.
        var newU = new List<double>(u);
        // Copies of the inputs, so the original vertex indices stay valid and crossing vertices
        // are only appended.
        var newV = new List<double>(v);
        // Keyed by ordered (kept, removed) pair, so both triangles sharing a clipped edge reuse
        // one crossing vertex and stay connected.
        var crossCache = new Dictionary<(int Outside, int Inside), int>();

        // In every call below the first argument is the kept vertex and the second the removed
        // one, so t=0 is outside the region and t=1 inside.
        int AddCrossing(int outIdx, int inIdx)
        {
            var key = (outIdx, inIdx);
            if (crossCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            double uo = newU[outIdx], vo = newV[outIdx];
            double ui = newU[inIdx], vi = newV[inIdx];
            // Binary search along the segment for the edge of the removed region.
            double ta = 0.0, tb = 1.0;
            // Each step halves the bracket; after 40 steps it is about 1e-12 of the edge length,
            // and one crossing on the edge is returned.
            for (int iter = 0; iter < 40; iter++)
            {
                var tm = (ta + tb) / 2.0;
                var uu = uo + tm * (ui - uo);
                var vv = vo + tm * (vi - vo);
                if (InRemovedRegion(uu, vv))
                {
                    tb = tm;
                }
                else
                {
                    ta = tm;
                }
            }
            var t2 = (ta + tb) / 2.0;
            var nu = uo + t2 * (ui - uo);
            var nv = vo + t2 * (vi - vo);
            newU.Add(nu);
            newV.Add(nv);
            // The new vertex's index is its position in the grown list, after all earlier
            // additions.
            var idx = newU.Count - 1;
            crossCache[key] = idx;
            return idx;
        }

        var outTris = new List<int[]>(triangles.Length);
        foreach (var tri in triangles)
        {
            var isOut = new bool[3];
            for (var k = 0; k < 3; k++)
            {
                // Classification uses newU/newV, but original indices still hold the input values
                // there.
                isOut[k] = InRemovedRegion(newU[tri[k]], newV[tri[k]]);
            }

            var outCount = (isOut[0] ? 1 : 0) + (isOut[1] ? 1 : 0) + (isOut[2] ? 1 : 0);
            if (outCount == 0)
            {
                // Untouched triangles keep the same array instance as the input.
                outTris.Add(tri);
                continue;
            }

            if (outCount == 3)
            {
                // All three vertices lie in the removed region: drop the triangle.
                continue;
            }

            if (outCount == 1)
            {
                // One vertex in the removed region, two kept: bite it off, replacing it with two
                // crossing points on its incident edges (A-removed, B-kept, C-kept).
                var oi = isOut[0] ? 0 : (isOut[1] ? 1 : 2);
                // Rotating from the removed vertex keeps the original cyclic order A→B→C, so the
                // new triangles keep the input winding.
                var A = tri[oi];
                var B = tri[(oi + 1) % 3];
                var C = tri[(oi + 2) % 3];
                // D lies on edge AB and E on edge AC; the kept quad B-C-E-D is split along B-E.
                var D = AddCrossing(B, A);
                var E = AddCrossing(C, A);
                outTris.Add(new[] { B, C, E });
                outTris.Add(new[] { B, E, D });
            }
            else
            {
                // Two vertices in the removed region; keep only the single kept vertex and bring
                // the other two to the crossing points.
                var ii = !isOut[0] ? 0 : (!isOut[1] ? 1 : 2);
                // Again rotated from the kept vertex, so A→D→E keeps the input winding, with D on
                // AB and E on AC.
                var A = tri[ii];
                var B = tri[(ii + 1) % 3];
                var C = tri[(ii + 2) % 3];
                var D = AddCrossing(A, B);
                var E = AddCrossing(A, C);
                outTris.Add(new[] { A, D, E });
            }
        }

        // The local functions below capture anchors, uNeck, vShoulder, dropM and useHermiteCurve,
        // and read them when called, so they use the values settled above.
        return (newU.ToArray(), newV.ToArray(), outTris.ToArray());

        // Neck curve: ellipse quarters (flat at the center, steep at the shoulders) or Hermite.
        double CurveAt(double t)
        {
            // With anchors, u runs from −LeftU to RightU; negative t is the left side.
            if (anchors != null)
            {
                var anchor = anchors.Value;
                // +∞ outside the shoulder span means no point there is ever above the curve.
                if (t < -anchor.LeftU || t > anchor.RightU)
                {
                    return double.PositiveInfinity;
                }

                if (useHermiteCurve)
                {
                    // Hermite is evaluated with |t| on each side, using that side's half-width,
                    // height and slope.
                    return t < 0
                        ? NecklineRecut.HermiteNeckCurve(-t, anchor.LeftU, anchor.CenterV, anchor.LeftV, anchor.LeftSlope)
                        : NecklineRecut.HermiteNeckCurve(t, anchor.RightU, anchor.CenterV, anchor.RightV, anchor.RightSlope);
                }

                // Default: ellipse quarters.
                return NecklineRecut.EllipseNeckCurve(t, anchor.LeftU, anchor.RightU, anchor.CenterV, anchor.LeftV, anchor.RightV);
            }

            // Without anchors the curve spans |t| < uNeck, symmetric about u=0.
            if (Math.Abs(t) >= uNeck)
            {
                return double.PositiveInfinity;
            }

            // Lower half-ellipse: dropM below vShoulder at t=0, rising to vShoulder at ±uNeck;
            // e.g. vShoulder 0.3, drop 0.05, uNeck 0.1, t=0.05 gives 0.3−0.05·0.866 ≈ 0.2567.
            return vShoulder - dropM * Math.Sqrt(Math.Max(0.0, 1.0 - ((t / uNeck) * (t / uNeck))));
        }

        // The removed region is the neck side: points inside the curve's u span with v above the
        // curve.
        bool InRemovedRegion(double x, double y)
        {
            if (anchors != null)
            {
                var anchor = anchors.Value;
                // Points within 1e-12 above the curve count as kept, so vertices landing on the
                // curve are not removed.
                return x >= -anchor.LeftU && x <= anchor.RightU && y > CurveAt(x) + 1e-12;
            }

            return Math.Abs(x) < uNeck && y > CurveAt(x) + 1e-12;
        }
    }
}
