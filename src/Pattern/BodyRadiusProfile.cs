/*
 * Turns one closed horizontal body outline into a lookup of distance from a center by angle, where
 * angle 0 points along +Y and π/2 along +X, as Atan2(dx, dy) gives. The one-argument FromLoop
 * takes the length-weighted centroid of the outline as the center and passes it to the
 * two-argument FromLoop. That overload sorts the points by angle and pads both ends by one turn,
 * and RadiusAt then interpolates linearly in the table. PerimeterM works on the raw outline alone.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 断面（高さで水平に切った身体の輪郭）について、中心から外周までの距離を
/// 角度の関数として答える内挿表を1枚ぶん保持する。
/// </summary>
public sealed class BodyRadiusProfile
{
    /// <summary>
    /// _angles ascends and spans a little more than one full turn thanks to the two wrapped copies;
    /// _radii holds the matching distances.
    /// </summary>
    private readonly double[] _angles;
    private readonly double[] _radii;

    public double CenterXM { get; }
    public double CenterYM { get; }

    private BodyRadiusProfile(double centerXM, double centerYM, double[] angles, double[] radii)
    {
        CenterXM = centerXM;
        CenterYM = centerYM;
        _angles = angles;
        _radii = radii;
    }

    /// <summary>
    /// 断面輪郭の中心を重心から決めて内挿表を作る。
    /// </summary>
    public static BodyRadiusProfile FromLoop(IReadOnlyList<(double X, double Y)> loopM)
    {
        if (loopM.Count < 3)
            throw new ArgumentException("断面の輪郭が3点未満です。", nameof(loopM));
        // 線積分による重心（閉じた折れ線）
        double sumLen = 0, cx = 0, cy = 0;
        // Each segment adds its midpoint weighted by its length, so densely sampled stretches do
        // not pull the center toward themselves the way a plain vertex average would.
        for (int i = 0; i < loopM.Count; i++)
        {
            var (x0, y0) = loopM[i];
            var (x1, y1) = loopM[(i + 1) % loopM.Count];
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            sumLen += len;
            cx += len * 0.5 * (x0 + x1);
            cy += len * 0.5 * (y0 + y1);
        }
        // A zero perimeter means every point coincides, and dividing by it would fail.
        if (sumLen < 1e-9)
            throw new ArgumentException("断面の輪郭の周長が0です。", nameof(loopM));
        return FromLoop(loopM, cx / sumLen, cy / sumLen);
    }

    /// <summary>断面の輪郭頂点列（XY）と中心から内挿表を作る。</summary>
    public static BodyRadiusProfile FromLoop(IReadOnlyList<(double X, double Y)> loopM, double centerXM, double centerYM)
    {
        if (loopM.Count < 3)
            throw new ArgumentException("断面の輪郭が3点未満です。", nameof(loopM));

        var pairs = new List<(double Angle, double Radius)>(loopM.Count);
        foreach (var (x, y) in loopM)
        {
            double dx = x - centerXM;
            double dy = y - centerYM;
            double a = Math.Atan2(dx, dy);
            double r = Math.Sqrt(dx * dx + dy * dy);
            pairs.Add((a, r));
        }
        // Sorting makes the table searchable; where a ray from the center crosses the outline more
        // than once, points from different crossings become neighbours and are blended.
        pairs.Sort((p, q) => p.Angle.CompareTo(q.Angle));
        // 周の両端で内挿できるよう、最大角を1周前へ、最小角を1周後ろへ送った写しを足す
        int n = pairs.Count;
        var angles = new double[n + 2];
        var radii = new double[n + 2];
        // Sorted angles -3.0 … 3.0 become -3.283 (3.0 minus 2π), -3.0 … 3.0, 3.283.
        angles[0] = pairs[n - 1].Angle - 2 * Math.PI;
        radii[0] = pairs[n - 1].Radius;
        for (int i = 0; i < n; i++)
        {
            angles[i + 1] = pairs[i].Angle;
            radii[i + 1] = pairs[i].Radius;
        }
        angles[n + 1] = pairs[0].Angle + 2 * Math.PI;
        radii[n + 1] = pairs[0].Radius;
        return new BodyRadiusProfile(centerXM, centerYM, angles, radii);
    }

    /// <summary>角度（ラジアン）での中心からの距離を線形補間で返す。</summary>
    public double RadiusAt(double angleRad)
    {
        // The input is shifted by whole turns into the table's range, so an angle such as 7 rad
        // still resolves.
        double a = angleRad;
        while (a < _angles[0]) a += 2 * Math.PI;
        while (a > _angles[^1]) a -= 2 * Math.PI;

        // The search keeps _angles[lo] <= a and ends with hi = lo + 1, the bracketing pair.
        int lo = 0, hi = _angles.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_angles[mid] <= a) lo = mid;
            else hi = mid;
        }
        double span = _angles[hi] - _angles[lo];
        // Two points at the same angle give a zero span, so the lower entry's radius is returned
        // instead of dividing by it.
        if (span < 1e-12) return _radii[lo];
        double t = (a - _angles[lo]) / span;
        return _radii[lo] + (_radii[hi] - _radii[lo]) * t;
    }

    /// <summary>断面の外周長（閉じた折れ線の長さ）。</summary>
    public static double PerimeterM(IReadOnlyList<(double X, double Y)> loopM)
    {
        // Includes the closing segment from the last point back to the first; fewer than two
        // points give 0.
        double p = 0;
        for (int i = 0; i < loopM.Count; i++)
        {
            var (x0, y0) = loopM[i];
            var (x1, y1) = loopM[(i + 1) % loopM.Count];
            p += Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        }
        return p;
    }
}
