/*
 * Finds the similarity transform (scale, rotation, translation) that maps one list of 3D points
 * onto the matching list with the least squared error, and reports how well it fits. Fit centres
 * both point sets. It then builds Horn's 4×4 matrix from their cross-covariance and takes the
 * quaternion for the largest eigenvalue, found by Jacobi rotations. From that quaternion it
 * derives the rotation, then the scale and the translation. Residual, Inverse and AxisAngle then
 * evaluate, invert or describe the resulting transform. Matrix3 stores columns, so Mul adds up
 * each column scaled by the matching vector component.
 */
using System;
using System.Linq;
using System.Numerics;

namespace NorroRia;

/// <summary>
/// 3×3行列（列ベクトルで保持する）。回転行列として使う。
/// </summary>
/// <param name="C0">x軸の行き先</param>
/// <param name="C1">y軸の行き先</param>
/// <param name="C2">z軸の行き先</param>
// 不変の値。列ベクトルをそのまま手で並べて構築する。
public readonly record struct Matrix3(Vector3 C0, Vector3 C1, Vector3 C2)
{
    /// <summary>行列をベクトルに適用する。</summary>
    public Vector3 Mul(Vector3 v) => C0 * v.X + C1 * v.Y + C2 * v.Z;

    /// <summary>転置を返す（回転行列なので逆回転になる）。</summary>
    public Matrix3 Transpose() => new(new(C0.X, C1.X, C2.X), new(C0.Y, C1.Y, C2.Y), new(C0.Z, C1.Z, C2.Z));
}

/// <summary>
/// 相似変換（縮尺・回転・並進）。<br/>
/// 回転はHorn法の4×4対称行列の最大固有ベクトル（クォータニオン）をJacobi法で求めて得る。
/// </summary>
/// <param name="Scale">縮尺</param>
/// <param name="Rotation">右手系の直交行列（回転）</param>
/// <param name="Translation">並進</param>
public readonly record struct Similarity(float Scale, Matrix3 Rotation, Vector3 Translation)
{
    /// <summary>
    /// 点に変換を適用する: <c>s R a + t</c>。
    /// </summary>
    public Vector3 Apply(Vector3 a) => Scale * Rotation.Mul(a) + Translation;

    /// <summary>
    /// 逆変換。<c>a = Rᵀ〔(b - t) / s〕</c>。
    /// </summary>
    public Similarity Inverse()
    {
        var rT = Rotation.Transpose();
        // Solving b = sRa + t for a gives (1/s)Rᵀb − Rᵀt/s, which is again a similarity transform.
        return new(1f / Scale, rT, -rT.Mul(Translation) / Scale);
    }

    /// <summary>変換の残差（平均と最大）。</summary>
    public (float Rms, float Max) Residual(Vector3[] a, Vector3[] b)
    {
        double sum = 0;
        var max = 0f;
        // The a and b arrays are paired by index; with empty arrays the mean is 0/0, so the RMS
        // comes out as NaN.
        for (var i = 0; i < a.Length; i++)
        {
            var d = Vector3.Distance(Apply(a[i]), b[i]);
            sum += d * d;
            max = MathF.Max(max, d);
        }
        return ((float)Math.Sqrt(sum / a.Length), max);
    }

    /// <summary>
    /// 回転の軸と角度（度）——その変換がどんな回転をしたか。
    /// </summary>
    public (float AngleDegree, Vector3 Axis) AxisAngle()
    {
        var m = Rotation;
        // The trace of a rotation is 1 + 2cosθ; clamping keeps rounding error from pushing Acos
        // outside its domain.
        var angle = MathF.Acos(Math.Clamp((m.C0.X + m.C1.Y + m.C2.Z - 1f) / 2f, -1f, 1f));
        // The antisymmetric part of R gives a vector along the axis with length 2sinθ.
        var axis = new Vector3(m.C1.Z - m.C2.Y, m.C2.X - m.C0.Z, m.C0.Y - m.C1.X);
        // 角度が0や180度のときは差分ベクトルが消えるので、R + I の最も長い列を軸に使う。
        if (axis.Length() < 1e-6f)
            axis = new[] { m.C0 + Vector3.UnitX, m.C1 + Vector3.UnitY, m.C2 + Vector3.UnitZ }.
                MaxBy(c => c.Length());
        return (angle * 180 / MathF.PI, Vector3.Normalize(axis));
    }

    /// <summary>ソース点をターゲット点へ重ね合わせる相似変換を求める。</summary>
    public static Similarity Fit(Vector3[] a, Vector3[] b)
    {
        var n = a.Length;
        var eigen = Vector3.Zero;
        var target = Vector3.Zero;
        // The variable eigen holds the centroid of a, and target holds the centroid of b; with no
        // points both become NaN.
        for (var c = 0; c < n; c++) { eigen += a[c]; target += b[c]; }
        eigen /= n; target /= n;

        // 相関行列と各点の二乗ノルムの和
        double xx = 0, xy = 0, xz = 0, yx = 0, yy = 0, yz = 0, zx = 0, zy = 0, zz = 0;
        var powSum = 0.0;
        var ssSum = 0.0;
        for (var i = 0; i < n; i++)
        {
            // The nine sums form the cross-covariance matrix of the centred points, with rows
            // taken from a and columns from b.
            var p = a[i] - eigen;
            var t = b[i] - target;
            xx += p.X * t.X; xy += p.X * t.Y; xz += p.X * t.Z;
            yx += p.Y * t.X; yy += p.Y * t.Y; yz += p.Y * t.Z;
            zx += p.Z * t.X; zy += p.Z * t.Y; zz += p.Z * t.Z;
            powSum += p.LengthSquared();
            ssSum += t.LengthSquared();
        }

        // Horn法行列（最大固有ベクトル = 最適回転のクォータニオン）
        var (w, x, y, z) = LargestEigenvector(new[,]
        {
            { xx + yy + zz, yz - zy,       zx - xz,       xy - yx       },
            { yz - zy,      xx - yy - zz,  xy + yx,       zx + xz       },
            { zx - xz,      xy + yx,       yy - xx - zz,  yz + zy       },
            { xy - yx,      zx + xz,       yz + zy,       zz - yy - xx  },
        });

        // Converts the unit quaternion (w, x, y, z) into a rotation matrix, one column at a time;
        // q and −q give the same matrix, because every term is quadratic.
        var rotation = new Matrix3(
            new Vector3((float)(w * w + x * x - y * y - z * z), (float)(2 * (x * y + w * z)), (float)(2 * (x * z - w * y))),
            new Vector3((float)(2 * (x * y - w * z)), (float)(w * w - x * x + y * y - z * z), (float)(2 * (y * z + w * x))),
            new Vector3((float)(2 * (x * z + w * y)), (float)(2 * (y * z - w * x)), (float)(w * w - x * x - y * y + z * z)));

        double trSP = 0;
        for (var i = 0; i < n; i++) trSP += Vector3.Dot(rotation.Mul(a[i] - eigen), b[i] - target);
        // Least-squares scale: if b = 2a + (1,0,0), the rotation is the identity, and every dot
        // product is twice |p|², so the scale is 2; when all points in a coincide, powSum is 0.
        var scale = (float)(trSP / powSum);

        // Places the centroid of a exactly onto the centroid of b.
        return new(scale, rotation, target - scale * rotation.Mul(eigen));
    }

    /// <summary>
    /// 対称4×4行列をJacobi法で対角化し、最大の固有値に対応する固有ベクトルを返す。
    /// </summary>
    private static (double W, double X, double Y, double Z) LargestEigenvector(double[,] m)
    {
        // Works on a copy, so the matrix passed in stays unchanged.
        var a = (double[,])m.Clone();
        var vec = new double[4, 4]; // 蓄積する回転行列（初期は恒等）
        for (var i = 0; i < 4; i++) vec[i, i] = 1;

        for (var iteration = 0; iteration < 100; iteration++)
        {
            // 上三角の非対角成分の二乗和
            double off = 0;
            for (var row = 0; row < 4; row++)
                for (var column = row + 1; column < 4; column++)
                    off += a[row, column] * a[row, column];
            // Stops once the off-diagonal part is negligible, or after at most 100 sweeps.
            if (off < 1e-24) break;
            for (var p = 0; p < 4; p++)
                for (var q = p + 1; q < 4; q++)
                {
                    var apq = a[p, q];
                    if (Math.Abs(apq) < 1e-300) continue;
                    var theta = (a[q, q] - a[p, p]) / (2 * apq);
                    // Picks the smaller root of t² + 2θt − 1 = 0, giving a rotation of at most
                    // 45°.
                    var tan = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    if (theta == 0) tan = 1; // sign(0)=0では回転しないので45度回転にする
                    var cos = 1 / Math.Sqrt(tan * tan + 1);
                    var sin = tan * cos;
                    // The column pass and then the row pass apply JᵀAJ, which zeroes a[p,q] and
                    // keeps the matrix symmetric.
                    for (var k = 0; k < 4; k++)
                    {
                        var akp = a[k, p];
                        var akq = a[k, q];
                        a[k, p] = cos * akp - sin * akq;
                        a[k, q] = sin * akp + cos * akq;
                    }
                    for (var k = 0; k < 4; k++)
                    {
                        var apk = a[p, k];
                        var aqk = a[q, k];
                        a[p, k] = cos * apk - sin * aqk;
                        a[q, k] = sin * apk + cos * aqk;
                    }
                    for (var k = 0; k < 4; k++)
                    {
                        var vkp = vec[k, p];
                        var vkq = vec[k, q];
                        // Every rotation is multiplied into vec, so its columns become the
                        // eigenvectors that match the diagonal of a.
                        vec[k, p] = cos * vkp - sin * vkq;
                        vec[k, q] = sin * vkp + cos * vkq;
                    }
                }
        }

        // The diagonal now holds the eigenvalues, and the largest one marks the best rotation.
        int best = 0; // 対角項が最大
        for (var i = 1; i < 4; i++)
            if (a[i, i] > a[best, best]) best = i;

        // vec is orthogonal, so this column is already a unit quaternion, as the rotation formula
        // in Fit requires.
        return (vec[0, best], vec[1, best], vec[2, best], vec[3, best]);
    }
}
