/*
 * Builds a horizontal frame for each foot from two landmarks and the body's skinning, then maps
 * points into and out of that frame. Build takes the direction from the heel landmark toward the
 * toe landmark, flattened to the floor. It selects body vertices weighted at least half to the
 * foot bone's subtree and measures their extent along that direction and their lowest height.
 * Local and World convert between world points and (along, lateral, height). TNorm, DistanceSq and
 * Nearest use those coordinates to place body points relative to a foot.
 */
using System.Numerics;
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 足ごとの枠 ― 原点（かかと側の目印を床に落とした点）、向きと外への向き（水平）、
/// 向きでの足の範囲、足の骨に乗る頂点を持つ。
/// </summary>
public sealed class FootFrame {
    /// <summary>足（'L' か 'R'）。</summary>
    public required string Side { get; init; }
    /// <summary>かかと側の目印（Foot_back）を床（y=0）に落とした点（cm）。</summary>
    public required Vec3 Origin { get; init; }
    /// <summary>足の向き（かかと → つま先。水平の単位ベクトル）。</summary>
    public required Vec3 Dir { get; init; }
    /// <summary>足の外への向き（足の向き × 上。水平の単位ベクトル）。</summary>
    public required Vec3 Lateral { get; init; }
    /// <summary>かかと側の端（足の向きでの位置 cm）。</summary>
    public required double T0 { get; init; }
    /// <summary>つま先側の端（足の向きでの位置 cm）。</summary>
    public required double T1 { get; init; }
    /// <summary>かかと側の目印（Foot_back）の高さ（cm）。</summary>
    public required double AnkleCm { get; init; }
    /// <summary>足の頂点の一番低い高さ（cm）。</summary>
    public required double FloorCm { get; init; }
    /// <summary>足の骨に重みが半分以上乗る体の頂点。<see cref="BodyShellBuilder.WeldedBody"/> の Positions のインデックス。</summary>
    public required HashSet<int> FootVertices { get; init; }

    /// <summary>足の向きでの長さ（cm）＝かかと側の端からつま先側の端まで。</summary>
    public double Length { get { return T1 - T0; } }

    /// <summary>体の点を、足の枠（足の向き・外への向き・高さ）に直したもの。</summary>
    public (double t, double u, double y) Local(Vec3 p) {
        // Height is dropped before projecting, so t and u are purely horizontal. y passes through
        // unchanged.
        var d = new Vec3(p.X - Origin.X, 0, p.Z - Origin.Z);
        return (d.Dot(Dir), d.Dot(Lateral), p.Y);
    }

    /// <summary>（足の向き、外への向き、高さ）から戻す。</summary>
    public Vec3 World(double t, double u, double y) {
        // This is the inverse of Local, because Dir and Lateral are orthogonal horizontal unit
        // vectors.
        return new Vec3(Origin.X + Dir.X * t + Lateral.X * u, y,
                        Origin.Z + Dir.Z * t + Lateral.Z * u);
    }

    /// <summary>足の向きでの位置（0＝かかと・1＝つま先。枠の外でも連続）。</summary>
    public double TNorm(Vec3 p) { return (Local(p).t - T0) / Math.Max(1e-6, Length); }
    /// <summary>体の点と足の枠との水平の距離（2 乗・cm²）。</summary>
    public double DistanceSq(Vec3 p) {
        // This is the squared distance to the strip between T0 and T1 along the foot's centre
        // line. Example: T0=0, T1=25, t=28, u=3 gives 9+9=18.
        var (t, u, _) = Local(p);
        double dt = t < T0 ? T0 - t : (t > T1 ? t - T1 : 0);
        return u * u + dt * dt;
    }

    /// <summary>体の形から左右の足の枠を作る。
    /// <para>向き = Foot_back から Toe（床に平ら）、足の頂点 = 骨 Foot1_L / Foot1_R の子孫に重みが半分以上乗る頂点。</para>
    /// </summary>
    public static FootFrame[] Build(BodyShellBuilder.WeldedBody body,
                                    IReadOnlyDictionary<string, Vec3> landmarks) {
        var frames = new List<FootFrame>(2);
        var seed = body.Seed;
        foreach (var s in new[] { "L", "R" }) {
            if (!landmarks.TryGetValue("Foot_back_" + s, out var back))
                throw new KeyNotFoundException("目印「Foot_back_" + s + "」が無い");
            if (!landmarks.TryGetValue("Toe_" + s, out var toe))
                throw new KeyNotFoundException("目印「Toe_" + s + "」が無い");
            // The direction ignores height, so a raised heel landmark does not tilt the frame.
            var dir = new Vec3(toe.X - back.X, 0, toe.Z - back.Z);
            if (dir.Length() < 1e-6)
                throw new InvalidOperationException($"足 {s} の向きが決まらない（Foot_back と Toe が同じ所）");
            dir = dir.Normalized();
            // For dir (0,0,1), the cross product with up gives (-1,0,0).
            var lat = dir.Cross(new Vec3(0, 1, 0)).Normalized();
            var origin = new Vec3(back.X, 0, back.Z);

            // 足の頂点 ＝ 足の骨の子孫に重みが半分以上乗る頂点。
            var subtree = seed.Subtree(s == "L" ? "Foot1_L" : "Foot1_R");
            var foot = new HashSet<int>();
            var tMin = double.PositiveInfinity; var tMax = double.NegativeInfinity;
            var yMin = double.PositiveInfinity;
            for (int vi = 0; vi < body.Positions.Length; vi++) {
                // Bone weights come from the seed vertex that Representative maps this welded
                // vertex to.
                int i = body.Representative[vi];
                float mine = 0f;
                for (int k = 0; k < 4; k++)
                    if (subtree.Contains(seed.BoneIndices[i * 4 + k])) mine += seed.BoneWeights[i * 4 + k];
                // Exactly 0.5 counts as a foot vertex. Anything lower is skipped.
                if (mine < 0.5f) continue;
                foot.Add(vi);
                var p = body.Positions[vi];
                // This is the same t as Local, so T0 and T1 bound every foot vertex along Dir.
                double t = (p.X - origin.X) * dir.X + (p.Z - origin.Z) * dir.Z;
                tMin = Math.Min(tMin, t); tMax = Math.Max(tMax, t);
                yMin = Math.Min(yMin, p.Y);
            }
            if (foot.Count == 0)
                throw new InvalidOperationException($"足 {s} の頂点が無い（骨 Foot1_{s} の重み）");

            frames.Add(new FootFrame {
                Side = s,
                Origin = origin,
                Dir = dir,
                Lateral = lat,
                T0 = tMin, T1 = tMax,
                AnkleCm = back.Y,
                FloorCm = yMin,
                FootVertices = foot,
            });
        }
        return frames.ToArray();
    }

    /// <summary>体の点に一番近い足の枠（全部見る）。</summary>
    public static FootFrame Nearest(FootFrame[] frames, Vec3 p) {
        // frames must not be empty. On equal distances the earlier frame wins, because the
        // comparison is strict.
        var best = frames[0];
        double bestD = double.PositiveInfinity;
        foreach (var f in frames) {
            double d = f.DistanceSq(p);
            if (d < bestD) { bestD = d; best = f; }
        }
        return best;
    }

    public override string ToString()
        => $"足 {Side}: 向き ({Dir.X:F2},{Dir.Z:F2})・長さ {Length:F1}cm（t {T0:F1}〜{T1:F1}）・足首 {AnkleCm:F1}cm・足裏 y{FloorCm:F2}・頂点 {FootVertices.Count}";
}
