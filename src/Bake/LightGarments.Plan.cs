/*
 * The small steps and tests the live plan builder (BuildPlanAsync) calls: which garments get hang
 * bones, arm pushes, lap hiding or hand targets; the puff and puff-cuff triangles; the torso
 * spike measure and neighbours; the tuck step between an inner and an outer garment prepared on
 * the A pose; the forearm tuck of sleeves; and the repeat check of the hang bones.
 */
using System.Globalization;
using System.Numerics;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>垂れ下がる服（スカート・ワンピース）だけが揺れ骨を持つ。</summary>
    static bool WantsHangBones(LivePlan.GarmentPlan gp) => gp.Garment.Input.HangsFree;

    /// <summary>
    /// Both conditions must hold, so a sleeveless outer top gives false, and so does a sleeved
    /// garment of any other role.
    /// </summary>
    static bool IsSleevedOuter(GarmentBaker.Garment g) =>
        GarmentBaker.RoleOf(g.Input.GarmentId) == GarmentBaker.Role.OuterTop && g.Input.HasSleeves;

    /// <summary>袖を腕の外へ押すのは、袖のある外側の上か、それが無いときの袖のある服。</summary>
    static bool GetsArmPush(GarmentBaker.Garment g, GarmentBaker.Garment? sleevedOuter) =>
        g.Input.HasSleeves && (sleevedOuter is null || ReferenceEquals(g, sleevedOuter) || !KeepSleevesUnderVest);

    /// <summary>前の打ち合わせ（重なる前身頃）を持つ服。</summary>
    static bool UsesLapHide(GarmentBaker.Garment g) => g.Input.LapPairs.Length > 0;

    /// <summary>リボン・真珠の飾りを持つ服。</summary>
    static bool HasRibbon(LivePlan.GarmentPlan gp) => gp.Garment.Tiers?.Ornaments is not null;

    /// <summary>パフスリーブの袖口の縁飾り（袖口の番号 200 台）。</summary>
    static bool IsPuffTrim(HemTrim t) => t.Code >= 200 && t.Code < 300;

    static IEnumerable<uint> PuffTriangles(PuffSleeve p) => p.Triangles;

    static IEnumerable<uint> TrimTriangles(HemTrim t) => t.Triangles;

    /// <summary>胴の頂点の、胴の隣だけの隣接。</summary>
    static int[][] TorsoNeighbours(GarmentBaker.Garment g)
    {
        var torso = g.Input.TorsoVertex;
        // Non-torso vertices get an empty array rather than null, so every entry can be
        // enumerated; torso vertices keep only their torso neighbours.
        return Neighbours(g.OrientedIndices, g.Input.VertexCount)
            .Select((nb, v) => torso[v] ? nb.Where(j => torso[j]).ToArray() : Array.Empty<int>())
            .ToArray();
    }

    /// <summary>
    /// 胴の頂点ごとに、胴の隣の重心からの離れ（cm）、胴の縁（胴でない点と隣り合う）か、注記用の文字。
    /// </summary>
    static (float[] Lap, bool[] Rim, string[] Val) TorsoLaplacian(GarmentBaker.Garment g, float[] rest)
    {
        int n = g.Input.VertexCount;
        var torso = g.Input.TorsoVertex;
        var all = Neighbours(g.OrientedIndices, n);
        var lap = new float[n];
        var rim = new bool[n];
        var val = new string[n];
        for (int v = 0; v < n; v++)
        {
            // Starts every label as empty, so non-torso and isolated vertices never leave a null
            // in the result.
            val[v] = "";
            if (!torso[v]) continue;
            var nb = all[v].Where(j => torso[j]).ToArray();
            // Rim is set before the empty-neighbour check, so a torso vertex whose neighbours are
            // all non-torso still counts as rim, with a spike of 0.
            rim[v] = all[v].Any(j => !torso[j]);
            if (nb.Length == 0) continue;
            Vector3 c = Vector3.Zero;
            foreach (int j in nb) c += new Vector3(rest[j * 3], rest[j * 3 + 1], rest[j * 3 + 2]);
            c /= nb.Length;
            // Example: torso neighbours at (0,0,0) and (2,0,0) give a centroid of (1,0,0), so a
            // vertex at (1,1,0) scores 1.
            lap[v] = (new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]) - c).Length();
            // Uses the invariant culture so the label always has a '.' decimal point, for example
            // "#12 1.0cm".
            val[v] = string.Create(CultureInfo.InvariantCulture, $"#{v} {lap[v]:0.0}cm");
        }
        return (lap, rim, val);
    }

    /// <summary>
    /// 内側の服を外側の服の内へ寄せる段を、A姿勢で用意して一度当て、段の並びに足す。
    /// firstMovable より前の頂点と、innerMovable が偽の頂点は動かさない。
    /// </summary>
    static void AddTuck(List<LivePlan.TuckStep> tucks, List<string> notes, LivePlan.GarmentPlan[] gps, float[][] aPose,
        GarmentBaker.Garment inner, GarmentBaker.Garment outer, bool[] face, float rimReachCm, bool[]? innerMovable,
        float hemBelowCm, bool radial, int firstMovable, float? aboveCm)
    {
        // Garments are matched by reference, not by id, so inner and outer must be the same
        // instances held in gps.
        int ii = Array.FindIndex(gps, p => ReferenceEquals(p.Garment, inner));
        int oi = Array.FindIndex(gps, p => ReferenceEquals(p.Garment, outer));
        // If either garment is missing from the plan, the method returns without adding a step or
        // a note.
        if (ii < 0 || oi < 0) return;
        int n = inner.Input.VertexCount;
        var movable = new bool[n];
        // Vertices past the end of the mask stay fixed. Example: firstMovable=10 with a mask of
        // length 5 leaves every vertex fixed.
        for (int v = 0; v < n; v++) movable[v] = v >= firstMovable && (innerMovable is null || (v < innerMovable.Length && innerMovable[v]));
        var prep = new TuckInside.Prepared(inner.OrientedIndices, n, outer.OrientedIndices, outer.Input.VertexCount, aPose[oi], face,
            0.5f, 3, 6f, 100f, movable, 12, hemBelowCm, 0, 0.5f, 2)
        {
            RimReachCm = rimReachCm,
        };
        // Runs once on a fresh workspace against the A-pose; moved and worst only feed the note
        // below.
        var (moved, worst) = prep.Frame(aPose[oi], aPose[ii], prep.NewWorkspace(), null, null, null, null);
        // CoverTorso holds the outer garment's own torso mask array. Neighbours are built only for
        // radial steps.
        tucks.Add(new LivePlan.TuckStep
        {
            Inner = ii, Outer = oi, Prep = prep, Radial = radial, CoverTorso = outer.Input.TorsoVertex,
            FirstMovable = firstMovable, AboveCm = aboveCm, Nb = radial ? Neighbours(inner.OrientedIndices, n) : null,
        });
        notes.Add($"{inner.Input.GarmentId}→{outer.Input.GarmentId} 寄せ（A姿勢で {moved} 点・最大 {worst:F2}cm{(radial ? "・水平に縮める" : "")}）");
    }

    /// <summary>
    /// 前腕にかぶさる袖（上腕の先より肘の向こうへ出た袖の点）を、上腕の先から pushCm 手前まで戻す。戻した点の数を返す。
    /// </summary>
    static int TuckUnderForearmFrame(Span<float> cloth, sbyte[] side, float[] armAll, int ao, sbyte[] part, int[][] nbS, float pushCm)
    {
        int moved = 0;
        var back = new List<int>();
        // Only side labels 1 and 2 are processed; cloth vertices with any other side value are
        // never moved.
        for (sbyte s = 1; s <= 2; s++)
        {
            // A side with no usable upper-arm axis is skipped entirely.
            var (origin, dir, has) = UpperArmDir(armAll, ao, part, s);
            if (!has) continue;
            // 上腕の頂点の主軸の上のいちばん先（肘の側）。
            float tMax = float.MinValue;
            // Part entry i reads the point at armAll[ao+i*3], so armAll must hold part.Length
            // points starting at ao.
            for (int i = 0; i < part.Length; i++)
                if (part[i] == s)
                    tMax = MathF.Max(tMax, Vector3.Dot(new Vector3(armAll[ao + i * 3], armAll[ao + i * 3 + 1], armAll[ao + i * 3 + 2]) - origin, dir));
            if (tMax == float.MinValue) continue;
            // Example: a furthest projection of tMax=30 with pushCm=2 gives a limit of 28.
            float limit = tMax - pushCm;
            for (int v = 0; v < side.Length; v++)
            {
                if (side[v] != s) continue;
                var p = new Vector3(cloth[v * 3], cloth[v * 3 + 1], cloth[v * 3 + 2]);
                float t = Vector3.Dot(p - origin, dir);
                if (t <= limit) continue;
                // Only the component along the axis changes. A point at t=31 moves back by 3 to
                // t=28, and its offset across the axis is kept.
                p -= dir * (t - limit);
                cloth[v * 3] = p.X; cloth[v * 3 + 1] = p.Y; cloth[v * 3 + 2] = p.Z;
                back.Add(v);
                moved++;
            }
        }
        // 戻した点を、同じ袖の隣の平均へ半分ならして、戻した境目の段を消す。
        foreach (int v in back)
        {
            // Neighbours on the other sleeve are dropped, so the two sleeves never pull on each
            // other.
            var nb = nbS[v].Where(j => side[j] == side[v]).ToArray();
            if (nb.Length == 0) continue;
            for (int k = 0; k < 3; k++)
            {
                float sum = 0f;
                foreach (int j in nb) sum += cloth[j * 3 + k];
                // Example: a coordinate of 10 with a neighbour mean of 14 becomes 12.
                cloth[v * 3 + k] = 0.5f * cloth[v * 3 + k] + 0.5f * sum / nb.Length;
            }
        }
        // The count covers both sides and is taken before smoothing.
        return moved;
    }

    /// <summary>揺れ骨を、元のスレッド・裏のスレッド・並列で繰り返し、最初の回の記録と比べる。</summary>
    static async Task<string> HangRepeatCheckAsync(HangingBones hang, float[] M0, float[] before, float[] rest, HangingBones.Recorder rec0)
    {
        // Sizes the parallel results between 2 and 4 by processor count; for example, 8 processors
        // give 4.
        var f = new HangRepeatCheck
        {
            input = before, hb = hang, M0 = M0, rec0 = rec0, rest = rest,
            inv = CultureInfo.InvariantCulture, par = new string[Math.Max(2, Math.Min(4, Environment.ProcessorCount))],
        };
        string here = f.RunRepeats("元のスレッド", HangRepeat);
        // The second run is awaited on a pool thread, so it does not overlap the first run.
        string back = await Task.Run(f.RunOnPoolThread);
        await Task.Run(f.RunParallel);
        // The result order is the calling-thread run, then the pool-thread run, then each parallel
        // entry.
        return string.Join("／", new[] { here, back }.Concat(f.par));
    }

    /// <summary>
    /// Uses one flat xyz block per frame, so frame f starts at f*Verts*3, as in the BakeAll output.
    /// </summary>
    static float[] NewSampleBuffer(LivePlan.GarmentPlan gp, int frames) => new float[frames * gp.Verts * 3];

    /// <summary>ひとつの評価器で見本の姿勢を順に評価し、pos の服ごとの箱へフレームごとに写す。</summary>
    static void SkinSamples(LivePlan plan, BodyPoses samples, Dictionary<int, float[]> pos, int frames)
    {
        // A single evaluator runs the frames in order, which keeps any state between frames in
        // sequence.
        var live = plan.NewLive();
        int stride = plan.BoneCount * 12;
        for (int f = 0; f < frames; f++)
        {
            live.Evaluate(samples.Matrices, f * stride);
            // pos is keyed by garment index, and only the garments present in it are copied.
            foreach (var (g, buf) in pos)
            {
                int n = plan.Garments[g].Verts * 3;
                // Each buffer must hold frames*Verts*3 floats, as NewSampleBuffer allocates.
                Array.Copy(live.Out[g], 0, buf, f * n, n);
            }
        }
    }

    /// <summary>見本の姿勢の箱を、服の描く三角形で焼きの形にする（最初のフレームは A姿勢の助走）。</summary>
    static BakeData SampleBake(LivePlan.GarmentPlan gp, float[] pos, int frames) =>
        new(pos, frames, Math.Min(1, frames), gp.Verts, 1f / 60f, gp.DrawIndices);

    /// <summary>
    /// Both bakes are looked up by garment id, so the dress and its outer must already be in bakes.
    /// </summary>
    static HideUnder.Result HideUnderDress(string id, GarmentBaker.Garment dress, GarmentBaker.Garment outer, Dictionary<string, BakeData> bakes) =>
        HideUnder.Bake(bakes[id], outer, bakes[outer.Input.GarmentId]);

    /// <summary>
    /// waistY is passed through unchanged to BakeMany.
    /// </summary>
    static HideUnder.Result HideUnderInner(string id, GarmentBaker.Garment inner, GarmentBaker.Garment outer, Dictionary<string, BakeData> bakes, float? waistY) =>
        HideUnder.BakeMany(bakes[id], outer, bakes[outer.Input.GarmentId], waistY);

    /// <summary>
    /// count フレームを 1 スレッドで評価し、骨で動かす・袖・寄せる・全体・揺れ骨 の時間の合計（ms）を返す。
    /// 見本が無ければ最初の姿勢を繰り返す。
    /// </summary>
    static (double Skin, double Arm, double Tuck, double All, double Hang) TimeFrames(LivePlan plan, LightLive live, BodyPoses? samples, float[] M0, int count)
    {
        // The values are totals over all count frames; averaging is left to the caller.
        double skin = 0, arm = 0, tuck = 0, all = 0, hang = 0;
        int stride = plan.BoneCount * 12;
        for (int i = 0; i < count; i++)
        {
            // Cycles through the samples with a modulo. Example: count 10 over 4 frames evaluates
            // 0,1,2,3,0,1,2,3,0,1.
            if (samples is { Frames: > 0 }) live.Evaluate(samples.Matrices, (i % samples.Frames) * stride);
            else live.Evaluate(M0, 0);
            skin += live.LastSkinMs;
            arm += live.LastArmMs;
            tuck += live.LastTuckMs;
            all += live.LastMs;
            hang += live.LastHangMs;
        }
        return (skin, arm, tuck, all, hang);
    }

    /// <summary>計画の指紋の要約：項目の数・値の数と、全体の FNV-1a（64 bit）。</summary>
    static string LiveFingerprint(LivePlan plan, BodyPoses? samples, float[] M0)
    {
        var fp = PlanFingerprint(plan, samples!, M0);
        // Starts from the FNV-1a 64-bit offset basis. The hash depends on the order in which fp
        // yields its entries.
        ulong h = 1469598103934665603ul;
        long values = 0;
        foreach (var (key, v) in fp)
        {
            foreach (char c in key) { h ^= c; h *= 1099511628211ul; }
            // Each int is cast to uint before the xor, so -1 contributes 0xFFFFFFFF.
            foreach (int x in v) { h ^= (uint)x; h *= 1099511628211ul; }
            values += v.Length;
        }
        // The x16 format prints the hash as 16 zero-padded hex digits.
        return $"項目 {fp.Count}・値 {values} 個・指紋 {h:x16}";
    }

    /// <summary>パフスリーブを、袖を沿わせた後の A姿勢の布と、その骨の重みに合わせる。</summary>
    static PuffSleeve.Fitted FitPuff(PuffSleeve puff, LivePlan.GarmentPlan gp, float[] aPose, IReadOnlyList<float[]> uppers) =>
        puff.Fit(aPose, gp.Idx, gp.W, uppers);

    /// <summary>パフの付け根の近くの身頃の尖り（胴の隣の重心からの離れ）の大きい順に 3 点と、その数。</summary>
    static string BodiceSpikeNote(GarmentBaker.Garment g, float[] rest, float[] aPose, int[] seam)
    {
        // The rest-shape spikes are used only for the comparison value in parentheses.
        var (lapRest, _, _) = TorsoLaplacian(g, rest);
        var (lapPose, rim, val) = TorsoLaplacian(g, aPose);
        // The neighbourhood is the seam vertices plus their direct neighbours, with out-of-range
        // seam entries ignored.
        var near = new HashSet<int>(seam);
        var all = Neighbours(g.OrientedIndices, g.Input.VertexCount);
        foreach (int v in seam)
            if (v < all.Length) near.UnionWith(all[v]);
        // The top three are picked only among rim vertices, while the count on the next line
        // covers every nearby vertex.
        var top = near.Where(v => v < lapPose.Length && rim[v]).OrderByDescending(v => lapPose[v]).Take(3).ToArray();
        int over = near.Count(v => v < lapPose.Length && lapPose[v] > BodiceSpikeCm);
        return $"付け根の近くの身頃 {near.Count} 点・{BodiceSpikeCm:0.#}cm 超 {over} 点（A姿勢）："
            + string.Join("・", top.Select(v => $"{val[v]}（元の形 {lapRest[v]:0.0}cm）"));
    }

    /// <summary>フレームの各点の折れの強さ：その点を囲む隣り合う三角形の面の向きの差（1−cos）の最大。</summary>
    static float[] StrainVert(ArraySegment<float> frame, uint[] tris, int n)
    {
        var hot = new float[n];
        // Maps each undirected edge to the first triangle seen on it.
        var byEdge = new Dictionary<(uint, uint), int>();
        Vector3 P(uint v) => new(frame[(int)v * 3], frame[(int)v * 3 + 1], frame[(int)v * 3 + 2]);
        Vector3 Normal(int t)
        {
            var c = Vector3.Cross(P(tris[t * 3 + 1]) - P(tris[t * 3]), P(tris[t * 3 + 2]) - P(tris[t * 3]));
            float l = c.Length();
            // A degenerate triangle gets a zero normal, so any pair that includes it scores
            // exactly 1.
            return l > 1e-12f ? c / l : Vector3.Zero;
        }
        // The loop condition drops a trailing incomplete triangle.
        for (int t = 0; t * 3 + 2 < tris.Length; t++)
            for (int e = 0; e < 3; e++)
            {
                uint a = tris[t * 3 + e], b = tris[t * 3 + (e + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // Scores range from 0 (same facing) to 1 (perpendicular) to 2 (folded flat back).
                // A third triangle on the same edge is compared with the first one.
                if (byEdge.TryGetValue(key, out int other))
                {
                    float k = 1f - Vector3.Dot(Normal(t), Normal(other));
                    // Vertex ids at or above n are skipped, so hot needs only n entries.
                    if (a < n) hot[a] = MathF.Max(hot[a], k);
                    if (b < n) hot[b] = MathF.Max(hot[b], k);
                }
                else byEdge[key] = t;
            }
        return hot;
    }

    /// <summary>三角形 t の点のうち、三角形 other に無い折れた点（0.01 超）の数（0〜3）。</summary>
    static int HeatNear(float[] rest, uint[] tris, float[] hot, int n, int t, int other)
    {
        int count = 0;
        for (int k = 0; k < 3; k++)
        {
            uint v = tris[t * 3 + k];
            // Skips out-of-range vertices and any vertex whose strain is 0.01 or less.
            if (v >= n || hot[v] <= 0.01f) continue;
            // Vertices shared with other are not counted, so two triangles across an edge can add
            // at most 1.
            if (tris[other * 3] == v || tris[other * 3 + 1] == v || tris[other * 3 + 2] == v) continue;
            count++;
        }
        return count;
    }
}
