/*
 * Small shared helpers of the light garment steps: the arm groups of the body (upper arm parts 1
 * and 2, forearm parts 3 and 4) as a mean, a principal axis and a direction from shoulder toward
 * elbow; which garment vertices are sleeve; facet angles; bit-exact float comparison; the frames
 * the repeat checks replay; and the counters of running and finished live evaluations.
 */
using System.Numerics;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>いま評価している数と、評価し終えた数（検査用）。</summary>
    internal static int LiveEvalsRunning;
    /// <summary>
    /// Both counters change only through Interlocked in LightLive.Evaluate, so parallel lanes can
    /// update them at once, and LiveEvalsRunning returns to its earlier value after each call.
    /// </summary>
    internal static long LiveEvalsDone;

    /// <summary>袖の頂点：胴か袖の頂点のうち、胴の頂点でないもの。</summary>
    static bool[] SleeveVertex(GarmentSimInput input)
    {
        // The result has one entry per vertex, and each index reads both TorsoOrSleeveVertex and
        // TorsoVertex, so both arrays must be at least VertexCount long.
        var sleeve = new bool[input.VertexCount];
        for (int v = 0; v < sleeve.Length; v++)
            sleeve[v] = input.TorsoOrSleeveVertex[v] && !input.TorsoVertex[v];
        return sleeve;
    }

    /// <summary>部位 s の腕の頂点の重心と数。</summary>
    static void ArmMean(float[] armAll, int ao, sbyte[] part, sbyte s, out float x, out float y, out float z, out int n)
    {
        // When no vertex has part s, n stays 0 and the mean stays at the origin, so callers must
        // check n, as UpperArmDir does.
        x = y = z = 0f; n = 0;
        for (int i = 0; i < part.Length; i++)
        {
            // part has one entry per arm vertex, and vertex i's xyz sits at ao + i*3 in armAll, so
            // armAll needs at least ao + 3*part.Length floats.
            if (part[i] != s) continue;
            x += armAll[ao + i * 3]; y += armAll[ao + i * 3 + 1]; z += armAll[ao + i * 3 + 2];
            n++;
        }
        // Example: vertices (0,0,0), (2,0,0) and (4,3,0) of part s sum to (6,3,0) with n=3, giving
        // the mean (2,1,0).
        if (n > 0) { x /= n; y /= n; z /= n; }
    }

    /// <summary>部位 s の腕の頂点の主軸（重心まわりの散らばりが一番大きい向き、長さ 1）。</summary>
    static void ArmAxis(float[] armAll, int ao, sbyte[] part, sbyte s, float mx, float my, float mz, out float bx, out float by, out float bz)
    {
        // The six sums are the upper triangle of the symmetric scatter matrix about the given
        // mean; the other three entries mirror them.
        float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        for (int i = 0; i < part.Length; i++)
        {
            if (part[i] != s) continue;
            float dx = armAll[ao + i * 3] - mx, dy = armAll[ao + i * 3 + 1] - my, dz = armAll[ao + i * 3 + 2] - mz;
            xx += dx * dx; xy += dx * dy; xz += dx * dz; yy += dy * dy; yz += dy * dz; zz += dz * dz;
        }
        // べき乗法。始めの向きは対角の一番大きい軸。
        var v = xx >= yy && xx >= zz ? Vector3.UnitX : yy >= zz ? Vector3.UnitY : Vector3.UnitZ;
        // Each pass multiplies v by the scatter matrix and renormalizes, which moves v toward the
        // direction of largest spread; the pass count is fixed with no convergence test. Example:
        // with only xx=8 nonzero, starting at UnitX gives w=(8,0,0), so v stays UnitX.
        for (int it = 0; it < 32; it++)
        {
            var w = new Vector3(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z, xz * v.X + yz * v.Y + zz * v.Z);
            float len = w.Length();
            // If every vertex sits at the mean, or none has part s, all sums are 0, so the loop
            // stops at once and returns the starting UnitX.
            if (len < 1e-12f) break;
            v = w / len;
        }
        // The sign of this axis is arbitrary; UpperArmDir turns it toward the forearm.
        bx = v.X; by = v.Y; bz = v.Z;
    }

    /// <summary>
    /// 上腕（部位 s）の重心と、前腕（部位 s+2）へ向かう主軸。腕の頂点が足りなければ has は偽。
    /// </summary>
    static (Vector3 Origin, Vector3 Dir, bool Has) UpperArmDir(float[] armAll, int ao, sbyte[] part, sbyte s)
    {
        ArmMean(armAll, ao, part, s, out var ux, out var uy, out var uz, out var un);
        ArmMean(armAll, ao, part, (sbyte)(s + 2), out var fx, out var fy, out var fz, out var fn);
        // It needs at least three upper-arm vertices and one forearm vertex; otherwise Origin and
        // Dir are zero vectors.
        if (un < 3 || fn < 1) return (default, default, false);
        ArmAxis(armAll, ao, part, s, ux, uy, uz, out var bx, out var by, out var bz);
        var dir = new Vector3(bx, by, bz);
        var toFore = new Vector3(fx - ux, fy - uy, fz - uz);
        // This flips the axis so it points from the upper-arm mean toward the mean of part s+2.
        if (Vector3.Dot(dir, toFore) < 0f) dir = -dir;
        // Has also requires Dir to be near unit length, meaning a squared length above 0.5.
        return (new Vector3(ux, uy, uz), dir, dir.LengthSquared() > 0.5f);
    }

    /// <summary>三角形 (a0,a1,a2) と (b0,b1,b2) の面の向きのなす角の余弦。</summary>
    static float FacetCos(float[] a0, float[] a1, float[] a2, float[] b0, float[] b1, float[] b2)
    {
        static Vector3 P(float[] p) => new(p[0], p[1], p[2]);
        var na = Vector3.Cross(P(a1) - P(a0), P(a2) - P(a0));
        var nb = Vector3.Cross(P(b1) - P(b0), P(b2) - P(b0));
        float l = na.Length() * nb.Length();
        // If either triangle is degenerate (the product of the normal lengths is below 1e-20),
        // this returns 1, as for parallel facets. A triangle and its reversed-winding copy give
        // -1.
        return l < 1e-20f ? 1f : Vector3.Dot(na, nb) / l;
    }

    /// <summary>骨ごとに単位の 3×4 行列（3 本の軸の列と移動）を並べたもの。</summary>
    static float[] IdentityMatrices(int bones)
    {
        // Each bone uses 12 floats. Offsets 0, 4 and 8 form the diagonal whether the layout is
        // three rows of four or four columns of three, and the translation stays zero.
        var m = new float[bones * 12];
        for (int b = 0; b < bones; b++)
        {
            m[b * 12] = 1f;
            m[b * 12 + 4] = 1f;
            m[b * 12 + 8] = 1f;
        }
        return m;
    }

    /// <summary>
    /// This compares raw bits, so 0f and -0f differ, unlike ==.
    /// </summary>
    static int FloatBits(float v) => BitConverter.SingleToInt32Bits(v);

    /// <summary>二つの配列の要素ごとの差の最大（長さが違えば無限大）。</summary>
    static float MaxAbsDiff(float[] a, float[] b)
    {
        // Two empty arrays give 0.
        if (a.Length != b.Length) return float.PositiveInfinity;
        float m = 0f;
        for (int i = 0; i < a.Length; i++) m = MathF.Max(m, MathF.Abs(a[i] - b[i]));
        return m;
    }

    /// <summary>繰り返しの検査で見るフレーム：見本の姿勢から等間隔に count 個（見本が無ければ 0 だけ）。</summary>
    static int[] RepeatFrames(BodyPoses? samples, int bones, int count)
    {
        // Samples count as absent when Matrices is shorter than Frames*bones*12 floats; then only
        // frame 0 is replayed.
        if (samples == null || samples.Frames <= 0 || samples.Matrices.Length < samples.Frames * bones * 12) return [0];
        int n = Math.Min(count, samples.Frames);
        // This spreads n indices over 0..Frames-1 by integer division. For example, Frames=10 and
        // count=4 give i*9/3, which is 0, 3, 6 and 9. The long cast keeps the product from
        // overflowing, Distinct drops repeats, and count 0 yields an empty array.
        return Enumerable.Range(0, n).Select(i => n == 1 ? 0 : (int)((long)i * (samples.Frames - 1) / (n - 1))).Distinct().ToArray();
    }

    /// <summary>各フレームを、まっさらな評価器で 1 回ずつ評価し、工程ごとの出力を record へ渡す。</summary>
    static void LiveStatic(LivePlan plan, float[] M, int[] frames, Action<string, float[]> record)
    {
        foreach (int f in frames)
        {
            // A fresh LightLive per frame carries no hints or hanging state from earlier frames,
            // so each output depends only on that frame's matrices.
            var live = new LightLive(plan) { StageHook = record };
            // Frame f's matrices start f blocks of BoneCount*12 floats into M.
            live.Evaluate(M, f * plan.BoneCount * 12);
        }
    }

    /// <summary>ひとつの評価器で 0 から frames フレームを順に評価し、工程ごとの出力を record へ渡す。</summary>
    static void LiveSequence(LivePlan plan, float[] M, int frames, int bones, Action<string, float[]> record)
    {
        // A single evaluator keeps its hints and hanging state between calls, so each frame's
        // output can depend on the frames evaluated before it, unlike LiveStatic.
        var live = new LightLive(plan) { StageHook = record };
        for (int f = 0; f < frames; f++) live.Evaluate(M, f * bones * 12);
    }

    /// <summary>パフスリーブの付け根の縁の、布の頂点。</summary>
    static IEnumerable<int> PuffSeamVertices(PuffSleeve puff) => puff.SeamVertices;

    /// <summary>毎フレーム方式の計画を立てる（BuildLivePlan）。log があれば途中の所見を渡す。</summary>
    public static Task<LivePlan> BuildPlanAsync(IReadOnlyList<GarmentBaker.Garment> garments, Level level, string[] boneNames, BodyMesh? body,
        BodyPoses? samples, Action<string>? log, IReadOnlyDictionary<string, (NorroRia.Pattern.Vec3 A, NorroRia.Pattern.Vec3 B)>? boneAxes) =>
        BuildLivePlan(garments, level, boneNames, body, samples, boneAxes, log);

    /// <summary>計画を、記録なしで立てる。</summary>
    static Task<LivePlan> BuildPlanAsync(IReadOnlyList<GarmentBaker.Garment> garments, Level level, string[] boneNames, BodyMesh? body,
        BodyPoses? samples, IReadOnlyDictionary<string, (NorroRia.Pattern.Vec3 A, NorroRia.Pattern.Vec3 B)>? boneAxes) =>
        BuildLivePlan(garments, level, boneNames, body, samples, boneAxes, null);

    /// <summary>元の形・骨番号・重みの段を、水準・骨の名前・体の順で受けて作る。</summary>
    static Task<RestStage> BuildRestAsync(IReadOnlyList<GarmentBaker.Garment> garments, Level level, string[] boneNames, BodyMesh? body) =>
        BuildRestStageAsync(garments, body, level, boneNames);

    /// <summary>RadialAll を、最初の点から動かしてよいとして掛ける。</summary>
    static Task<BakeData> RadialAll(BakeData pre, BakeData tucked, BakeData cover, bool[] coverTorso, GarmentBaker.Garment g) =>
        RadialAll(pre, tucked, cover, coverTorso, g, 0);

    /// <summary>焼きそのもの、または window（最初のフレーム・数）で切ったフレームの写し。</summary>
    static BakeData BlendInput(BakeData bake, (int from, int cnt)? window = null)
    {
        // Without a window, the same instance is returned rather than a copy.
        if (window is not { } w) return bake;
        // Clamping keeps the slice inside the bake. For example, Frames=10 and window (8,5) give
        // from=8 and cnt=2.
        int from = Math.Clamp(w.from, 0, bake.Frames), cnt = Math.Clamp(w.cnt, 0, bake.Frames - from);
        // Only Positions is a new array; the other fields come from bake, with Frames set to cnt
        // and LeadIn set to 0.
        return bake with { Positions = bake.Positions.AsSpan(from * bake.Verts * 3, cnt * bake.Verts * 3).ToArray(), Frames = cnt, LeadIn = 0 };
    }

    /// <summary>工程ごとの時間と、腕・胸の 1 フレームの時間を 0 に戻す。</summary>
    public static void ResetStageProf()
    {
        // StageProfText and PuffProfText read these arrays as Stopwatch ticks.
        Array.Clear(StageProf);
        Array.Clear(ArmFrameProf);
        Array.Clear(ChestFrameProf);
        Array.Clear(PuffProf);
    }

    /// <summary>工程ごとの時間（ms）の一覧。</summary>
    public static string StageProfText() => "工程の時間 " + string.Join("・", StageNames.Select((name, i) =>
        $"{name} {StageProf[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.0}ms"))
        + $"・その他 {StageProf[^1] * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.0}ms";

    /// <summary>パフの工程の時間（ms）の一覧。</summary>
    public static string PuffProfText() => "パフの時間 " + string.Join("・", PuffProf.Select((t, i) =>
        $"{i} {t * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.0}ms"));

    /// <summary>
    /// 二つの計画の A姿勢の服の形を頂点ごとに比べる。違う値の数と、差の最大（cm）を返し、文にまとめる。
    /// </summary>
    public static string ComparePlans(LivePlan a, LivePlan b, BodyPoses? samples, out int bad, out float biggest)
    {
        bad = 0;
        biggest = 0f;
        // Only garments in a are walked, so a garment present only in b adds nothing to bad or
        // points.
        var pa = a.APoseBakes();
        var pb = b.APoseBakes();
        int points = 0;
        foreach (var (id, ba) in pa)
        {
            if (!pb.TryGetValue(id, out var bb) || bb.Positions.Length != ba.Positions.Length)
            {
                // A missing or differently sized garment counts all its floats as bad and adds
                // nothing to points or biggest.
                bad += ba.Positions.Length;
                continue;
            }
            // points counts vertices while bad counts floats (three per vertex), so bad can exceed
            // points.
            points += ba.Verts;
            for (int i = 0; i < ba.Positions.Length; i++)
            {
                float d = MathF.Abs(ba.Positions[i] - bb.Positions[i]);
                // Bit comparison flags 0 against -0 even though d is 0, so bad can be nonzero
                // while biggest stays 0.
                if (FloatBits(ba.Positions[i]) != FloatBits(bb.Positions[i])) bad++;
                if (d > biggest) biggest = d;
            }
        }
        string frames = samples is { Frames: > 0 } ? $"（見本 {samples.Frames} フレームの計画）" : "";
        return bad == 0 ? $"{points} 点 一致{frames}" : $"{points} 点のうち {bad} 個の値が違う（最大 {biggest:0.000000}cm）{frames}";
    }
}
