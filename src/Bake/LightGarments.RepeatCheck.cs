/*
 * Runs the light-garment preview and its plan preparation again and compares each result exactly
 * with a reference, reporting how many repeats differ. The repeats run on the calling thread, on a
 * pool thread and in four parallel groups. Plan results are captured as ordered (key, bit-pattern)
 * fingerprints, so any change in any float shows up. The static constructor reads every tuning
 * value once from environment variables and falls back to fixed defaults. Small helpers pick the
 * single garment of a role, cut frames out of bake data and add up bone weights.
 */
using System.Globalization;
using System.Text;
using NorroRia.Pattern;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>
    /// Folds the per-run comparisons into one line: the run label, how many runs had at least one
    /// differing stage out of the total, the largest difference and the first differing entry
    /// reported. For example, 2 differing runs out of 8 give the long form with "2/8"; no differing
    /// run gives only the label and "0/8".
    /// </summary>
    private static string Summary(string where, int runs, IEnumerable<StageCompare> cs)
    {
        // Materialized once, because the list is counted, searched and maximized below.
        var list = cs.ToList();
        int diffRuns = list.Count(c => c.DiffStages > 0);
        string first = list.FirstOrDefault(c => c.First != null)?.First;
        // Max throws on an empty sequence, so zero runs report a largest difference of 0.
        float maxDiff = list.Count == 0 ? 0f : list.Max(c => c.MaxDiff);
        if (diffRuns != 0)
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}/{2} 回違う（差 最大 {3:0.000000}）：{4}", where, diffRuns, runs, maxDiff, first);
        return $"{where} 0/{runs} 回違う";
    }

    /// <summary>
    /// Records one reference pass of the static frames and one of the frame sequence. It then
    /// repeats both many times, each repeat checked against its own reference. Returns a single
    /// report joined with "／" and "｜".
    /// </summary>
    private static async Task<string> LiveRepeatCheckAsync(LivePlan plan, BodyPoses samples, float[] M0, int n)
    {
        int bones = plan.BoneCount;
        // Sample matrices are used when samples exist and have frames, otherwise M0.
        float[] M = samples != null && samples.Frames > 0 ? samples.Matrices : M0;
        var mos = RepeatFrames(samples, bones, 6);
        // The sequence is capped at 24 frames and is 1 frame without samples. Samples with zero
        // frames give 0.
        int seqFrames = samples != null ? Math.Min(samples.Frames, 24) : 1;
        // The references must be fully recorded before any repeat starts, because every repeat
        // compares against them.
        var refS = new StageCompare();
        LiveStatic(plan, M, mos, refS.Record);
        var refQ = new StageCompare();
        LiveSequence(plan, M, seqFrames, bones, refQ.RecordHash);

        // The index argument is ignored. Each call makes a fresh comparer seeded with the
        // reference and repeats the same static pass.
        StageCompare StaticRun(int _)
        {
            var c = new StageCompare(refS);
            LiveStatic(plan, M, mos, c.Record);
            return c;
        }

        StageCompare SequenceRun(int _)
        {
            var c = new StageCompare(refQ);
            LiveSequence(plan, M, seqFrames, bones, c.RecordHash);
            return c;
        }

        var sb = new StringBuilder();
        sb.Append($"静的 {mos.Length} フレーム（工程 {refS.RefCount}）：");
        // n repeats on the caller's thread.
        sb.Append(Summary("同じスレッド", n, Enumerable.Range(0, n).Select(StaticRun).ToList()));
        sb.Append("／");
        // ToList inside Task.Run forces the lazy Select to run on the pool thread. Without it, the
        // repeats would run later on whichever thread enumerates the result.
        var background = await Task.Run(() => Enumerable.Range(0, n).Select(StaticRun).ToList());
        sb.Append(Summary("裏のスレッド", n, background));

        // Each parallel group and the sequence checks use half the count, at least 1. For example,
        // n = 5 gives 2 and n = 1 gives 1.
        int half = Math.Max(1, n / 2);
        var par = new List<StageCompare>[4];
        // Parallel.For blocks its calling thread, so it is wrapped in Task.Run and awaited. Each
        // iteration writes only its own slot of par, so no locking is needed. The four groups read
        // plan, M and mos at the same time.
        await Task.Run(() => Parallel.For(0, 4, g => par[g] = Enumerable.Range(0, half).Select(StaticRun).ToList()));
        for (int g = 0; g < 4; g++)
            sb.Append("／").Append(Summary($"並列{g}", half, par[g]));

        sb.Append($"｜続けて {seqFrames} フレーム：");
        // The sequence is checked on the caller's thread and in four parallel groups, each with
        // half the count.
        sb.Append(Summary("同じスレッド", half, Enumerable.Range(0, half).Select(SequenceRun).ToList()));
        var parQ = new List<StageCompare>[4];
        await Task.Run(() => Parallel.For(0, 4, g => parQ[g] = Enumerable.Range(0, half).Select(SequenceRun).ToList()));
        for (int i = 0; i < 4; i++)
            sb.Append("／").Append(Summary($"並列{i}", half, parQ[i]));
        return sb.ToString();
    }

    /// <summary>
    /// Builds an ordered list of named entries for every array the plan holds, followed by each
    /// stage output of a static pass over 4 repeated frames. Order matters: FirstFingerprintDiff
    /// compares entries by position and key.
    /// </summary>
    private static List<(string, int[])> PlanFingerprint(LivePlan plan, BodyPoses samples, float[] M0)
    {
        var fp = new List<(string, int[])>();

        // Floats are stored as raw bits, so the comparison is exact. For example, 0 and -0 count
        // as different. A null array becomes an empty entry.
        void AddFloats(string key, float[] v) =>
            fp.Add((key, (v ?? []).Select(BitConverter.SingleToInt32Bits).ToArray()));

        // The array is cloned so later writes to the plan's array cannot change the stored
        // fingerprint.
        void AddInts(string key, int[] v) =>
            fp.Add((key, (int[])(v ?? []).Clone()));

        foreach (var f in plan.Garments)
        {
            AddFloats(f.Id + " 静止形", f.Rest);
            AddInts(f.Id + " 骨の番号", f.Idx);
            AddFloats(f.Id + " 骨の重み", f.W);
            AddFloats(f.Id + " A姿勢", f.APose);
            AddInts(f.Id + " 描く三角形", f.DrawIndices.Select(x => (int)x).ToArray());
            AddFloats(f.Id + " 袖の縮め量", f.Shrink);
        }
        var arm = plan.Arm;
        if (arm != null)
        {
            AddFloats("腕 静止形", arm.Rest);
            AddInts("腕 三角形", arm.Tris.Select(x => (int)x).ToArray());
        }
        foreach (var h in plan.HandGroups)
        {
            AddFloats(h.Name + " 点", h.Pts.Rest);
            AddFloats(h.Name + " 重心", h.Center);
        }
        // The same frame choice as LiveRepeatCheckAsync. A plan rebuilt from the same inputs must
        // give the same stage outputs.
        float[] M = samples != null && samples.Frames > 0 ? samples.Matrices : M0;
        LiveStatic(plan, M, RepeatFrames(samples, plan.BoneCount, 4), (stage, v) => AddFloats(stage, v));
        return fp;
    }

    /// <summary>
    /// Fingerprints the given plan, then rebuilds it from the same inputs n times from the caller's
    /// context and n times inside Task.Run, comparing each rebuild with the first fingerprint. The
    /// report gives the entry count, the total value count and the number of differing rebuilds,
    /// with the first difference for each side.
    /// </summary>
    private static async Task<string> PrepRepeatCheckAsync(LivePlan plan, IReadOnlyList<GarmentBaker.Garment> garments, Level level, string[] boneNames, BodyMesh body, BodyPoses samples, IReadOnlyDictionary<string, (Vec3, Vec3)> boneAxes, float[] M0, int n)
    {
        var fp0 = PlanFingerprint(plan, samples, M0);

        async Task<(int diffs, string first)> RepeatAsync(int runs)
        {
            int diffs = 0;
            string first = null;
            for (int i = 0; i < runs; i++)
            {
                // Each rebuild gets exactly the same arguments, so any difference comes from the
                // build or the stage pass itself.
                var again = await BuildPlanAsync(garments, level, boneNames, body, samples, boneAxes);
                var diff = FirstFingerprintDiff(fp0, PlanFingerprint(again, samples, M0));
                if (diff != null)
                {
                    diffs++;
                    // Only the first difference is kept. Later ones are counted but not described.
                    first ??= diff;
                }
            }
            return (diffs, first);
        }

        var (mainDiffs, mainFirst) = await RepeatAsync(n);
        // Task.Run starts the loop on a pool thread with no synchronization context, so its awaits
        // resume on pool threads too.
        var (bgDiffs, bgFirst) = await Task.Run(() => RepeatAsync(n));
        // Values are summed as long to avoid overflow on large plans. N0 adds group separators.
        return $"項目 {fp0.Count}（{fp0.Sum(e => (long)e.Item2.Length):N0} 個）：主スレッドから {mainDiffs}/{n} 回違う{(mainFirst == null ? "" : "：" + mainFirst)}／裏のスレッド {bgDiffs}/{n} 回違う{(bgFirst == null ? "" : "：" + bgFirst)}";
    }

    /// <summary>
    /// Returns null when both lists match exactly. Otherwise it stops at the first mismatch: entry
    /// count, key order, array length, then element values. For an entry differing at indices 3 and
    /// 7, it reports index 3, both values read back as floats with round-trip formatting, and a
    /// count of 2. Later entries are not examined.
    /// </summary>
    private static string FirstFingerprintDiff(List<(string, int[])> a, List<(string, int[])> b)
    {
        if (a.Count != b.Count)
            return $"項目の数が違う {a.Count}/{b.Count}";
        for (int e = 0; e < a.Count; e++)
        {
            var (keyA, valA) = a[e];
            var (keyB, valB) = b[e];
            if (keyA != keyB)
                return $"項目の並びが違う（{keyA} ≠ {keyB}）";
            if (valA.Length != valB.Length)
                return $"{keyA} の長さが違う {valA.Length}/{valB.Length}";
            int count = 0;
            int firstAt = -1;
            for (int i = 0; i < valA.Length; i++)
            {
                if (valA[i] != valB[i])
                {
                    count++;
                    if (firstAt < 0) firstAt = i;
                }
            }
            if (count > 0)
                return string.Format(CultureInfo.InvariantCulture, "{0} の {1} 個目：{2:R} ≠ {3:R}（float として。{4} 個違う）",
                    keyA, firstAt, BitConverter.Int32BitsToSingle(valA[firstAt]), BitConverter.Int32BitsToSingle(valB[firstAt]), count);
        }
        return null;
    }

    /// <summary>
    /// Runs once, at first use of the type, so changing an environment variable afterwards has no
    /// effect. Floats parse with the invariant culture, so "0.5" works in any locale. Integers use
    /// the current culture. A missing or unparsable value takes the default shown after each "?".
    /// </summary>
    static LightGarments()
    {
        var inv = CultureInfo.InvariantCulture;
        // Flags compared with != "0" are on unless set to "0". Flags compared with == "1" are off
        // unless set to "1".
        KeepSleevesUnderVest = Environment.GetEnvironmentVariable("EVSALIA_KEEP_SLEEVES") != "0";
        HemMarginCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_HEMMARGIN"), inv, out var hemMargin) ? hemMargin : 0f;
        // Null unless a number greater than -100 is given. For example, "-150" or an empty value
        // gives null.
        BodyGapCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_BODYGAP"), inv, out var bodyGap) && bodyGap > -100f ? bodyGap : null;
        HemRings = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_HEMRINGS"), out var hemRings) ? hemRings : 3;
        HemBlendCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_HEMBLEND"), inv, out var hemBlend) ? hemBlend : 12f;
        NecklineSmoothRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NECKSMOOTH"), out var neckSmooth) ? neckSmooth : 2;
        NecklineInnerFollow = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NECKFOLLOW"), inv, out var neckFollow) ? neckFollow : 1f;
        NecklineOneSided = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NECKONESIDE") != "0";
        NecklineMaxMoveCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NECKMAXMOVE"), inv, out var neckMaxMove) ? neckMaxMove : 0.4f;
        NecklineTangential = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NECKTANGENT") != "0";
        SleeveFitGapCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_SLEEVEFIT"), inv, out var sleeveFit) ? sleeveFit : 0.3f;
        LightCuffWithFit = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_FIT_CUFF") == "1";
        string sleeveDeg = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_SLEEVEFIT_DEG");
        // float.Parse throws on a malformed or empty entry, such as the empty piece after a
        // trailing comma, so this value does not fall back to the default the way the TryParse
        // values do.
        SleeveFitDeg = !string.IsNullOrEmpty(sleeveDeg)
            ? sleeveDeg.Split(',', StringSplitOptions.None).Select(x => float.Parse(x, inv)).ToArray()
            : new float[] { 40f, 70f };
        ArmReachCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_ARMREACH"), inv, out var armReach) ? armReach : 3f;
        ArmPushCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_ARMPUSH"), inv, out var armPush) ? armPush : 0.3f;
        LapHideUnder = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_LAPHIDE") != "0";
        LapHideBeyondCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_LAPHIDE_BEYOND"), inv, out var lapBeyond) ? lapBeyond : 1.5f;
        DressAboveCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_DRESSABOVE"), inv, out var dressAbove) ? dressAbove : 6f;
        DressRadial = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_DRESSRADIAL") != "0";
        CuffNearCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_CUFFNEAR"), inv, out var cuffNear) ? cuffNear : 10f;
        CuffPullMaxCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_CUFFPULL"), inv, out var cuffPull) ? cuffPull : 6f;
        TuckUnderForearm = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_TUCKFOREARM") != "0";
        CloseCuff = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_CLOSECUFF") != "0";
        FrameRadial = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_FRAMERADIAL") != "0";
        SkirtWeightSmooth = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_SKIRT_WSMOOTH"), out var skirtSmooth) ? skirtSmooth : 10;
        PitRadiusCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_PIT_R"), inv, out var pitR) ? pitR : 10f;
        PitRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_PIT_ROUNDS"), out var pitRounds) ? pitRounds : 30;
        CreaseOnDeg = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_BAKE_CREASE"), inv, out var crease) ? crease : 90f;
        CreaseIters = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_BAKE_CREASE_ITERS"), out var creaseIters) ? creaseIters : 4;
        HemIters = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_BAKE_HEMSMOOTH"), out var hemIters) ? hemIters : 3;
        UntangleRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_UNTANGLE"), out var untangle) ? untangle : 30;
        RestoreFoldedPairs = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_UNTANGLE_FOLDS") == "1";
        RestoreFlipped = Environment.GetEnvironmentVariable("EVSALIA_LIGHT_UNTANGLE_FLIPS") == "1";
        UntangleSkipPitCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_UNTANGLE_SKIPPIT"), inv, out var skipPit) ? skipPit : 10f;
        HangRepeat = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_HANG_REPEAT"), out var hangRepeat) ? hangRepeat : 0;
        PuffPushOnBodice = Environment.GetEnvironmentVariable("EVSALIA_PUFF_PUSHON") == "bodice";
        // Must follow PuffPushOnBodice, since its default is 0.3 with bodice pushing and 0.6
        // otherwise.
        PuffPushCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_PUSH"), NumberStyles.Float, inv, out var puffPush) ? puffPush : PuffPushOnBodice ? 0.3f : 0.6f;
        PuffBodiceRadiusCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_BODICE_R"), NumberStyles.Float, inv, out var puffBodiceR) ? puffBodiceR : 14f;
        PuffReachCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_REACH"), NumberStyles.Float, inv, out var puffReach) ? puffReach : 2.5f;
        PuffPushTrims = Environment.GetEnvironmentVariable("EVSALIA_PUFF_PUSHTRIMS") != "0";
        string puffBones = Environment.GetEnvironmentVariable("EVSALIA_PUFF_BONES");
        PuffPushBones = !string.IsNullOrEmpty(puffBones) ? puffBones : "^(Chest|Upper_chest|Underarm|Shoulder)";
        TierSkinAll = Environment.GetEnvironmentVariable("EVSALIA_TIER_SKIN_ALL") == "1";
        PuffSmoothRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SMOOTH"), out var puffSmooth) ? puffSmooth : 2;
        PuffSquashReachCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SQUASH"), NumberStyles.Float, inv, out var puffSquash) ? puffSquash : 0f;
        PuffTrimReachCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_TRIM_REACH"), NumberStyles.Float, inv, out var puffTrimReach) ? puffTrimReach : 4f;
        // Empty pieces are dropped here, but any other malformed piece still makes float.Parse
        // throw.
        PuffReachRows = (Environment.GetEnvironmentVariable("EVSALIA_PUFF_REACH_ROWS") ?? "1.5,1.5")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => float.Parse(x, inv))
            .ToArray();
        PuffProf = new long[7];
        StageProfOn = Environment.GetEnvironmentVariable("EVSALIA_LIVE_PROF") == "1";
        StageNames = new[] { "骨で動かす", "パフを骨で", "揺れ骨", "袖", "寄せる", "段（手を含む）", "パフを体の外へ", "脚の外へ", "手の外へ", "リボン" };
        // One slot per stage name plus one more, so 11 slots.
        StageProf = new long[StageNames.Length + 1];
        ArmFrameProf = new long[16];
        ChestFrameProf = new long[16];
        PuffFoldGuard = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_FOLDGUARD"), out var foldGuard) ? foldGuard : 2;
        PuffFoldGuardNewOnly = Environment.GetEnvironmentVariable("EVSALIA_PUFF_FOLDGUARD_NEWONLY") != "0";
        // Fixed, with no environment override.
        PuffFoldGuardOldReachCm = 1.5f;
        PuffFoldGuardRing = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_FOLDGUARD_RING"), out var foldRing) ? foldRing : 1;
        PuffFoldGuardMarginDeg = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_FOLDGUARD_MARGIN"), NumberStyles.Float, inv, out var foldMargin) ? foldMargin : 15f;
        PuffArmCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM"), NumberStyles.Float, inv, out var puffArm) ? puffArm : 0.05f;
        PuffArmThetaDeg = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_THETA"), NumberStyles.Float, inv, out var puffArmTheta) ? puffArmTheta : 120f;
        PuffArmReachCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_REACH"), NumberStyles.Float, inv, out var puffArmReach) ? puffArmReach : 1f;
        PuffArmNearCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_NEAR"), NumberStyles.Float, inv, out var puffArmNear) ? puffArmNear : 6f;
        PuffCellCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_CELL"), NumberStyles.Float, inv, out var puffCell) ? puffCell : 2.5f;
        PuffArmSpread = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_SPREAD"), out var puffArmSpread) ? puffArmSpread : 2;
        PuffArmFirstRow = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_ROW"), out var puffArmRow) ? puffArmRow : 1;
        string puffArmBones = Environment.GetEnvironmentVariable("EVSALIA_PUFF_ARM_BONES");
        PuffArmBones = !string.IsNullOrEmpty(puffArmBones) ? puffArmBones : "^Upper_arm";
        PuffSquashRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SQUASH_ROUNDS"), out var squashRounds) ? squashRounds : 4;
        PuffSquashLambda = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SQUASH_LAMBDA"), NumberStyles.Float, inv, out var squashLambda) ? squashLambda : 0.85f;
        PuffDiag = Environment.GetEnvironmentVariable("EVSALIA_PUFF_DIAG") == "1";
        BodiceSpikeCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_BODICE_SPIKE"), NumberStyles.Float, inv, out var bodiceSpike) ? bodiceSpike : 3f;
        PuffRadialPush = Environment.GetEnvironmentVariable("EVSALIA_PUFF_RADIAL") == "1";
        PuffSmoothLambda = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SMOOTH_LAMBDA"), NumberStyles.Float, inv, out var smoothLambda) ? smoothLambda : 0.5f;
        PuffSmoothRing = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PUFF_SMOOTH_RING"), out var smoothRing) ? smoothRing : 2;
        OrnHands = Environment.GetEnvironmentVariable("EVSALIA_ORN_HANDS") != "0";
        TrimLegMarginCm = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_TRIM_LEGMARGIN"), NumberStyles.Float, inv, out var trimLeg) ? trimLeg : 0.8f;
        LiveRepeat = EnvInt("EVSALIA_LIVE_REPEAT");
        PrepRepeat = EnvInt("EVSALIA_PREP_REPEAT");
        LiveFpMode = Environment.GetEnvironmentVariable("EVSALIA_LIVE_FP");
        // True only for "1" or "2". Unset or any other text turns it off.
        LiveFp = LiveFpMode is "1" or "2";
    }

    /// <summary>
    /// Throws when more than one garment maps to the role. When none matches, FirstOrDefault yields
    /// the default.
    /// </summary>
    private static GarmentBaker.Garment SingleOfRole(IEnumerable<GarmentBaker.Garment> garments, GarmentBaker.Role role)
    {
        var matches = garments.Where(g => GarmentBaker.RoleOf(g.Input.GarmentId) == role).ToList();
        if (matches.Count > 1)
            throw new NotSupportedException("同じ役割の服が 2 着以上ある組み合わせはまだ作れない（焼くと同じ制限）");
        return matches.FirstOrDefault();
    }

    private static BakeData SliceFrames(BakeData b, int from, int cnt)
    {
        // Copies cnt frames starting at frame from, each frame holding Verts × 3 floats. For
        // example, Verts = 100, from = 2 and cnt = 3 copy floats 600 to 1499. A range past the end
        // makes AsSpan throw. Dt and Indices are passed through unchanged.
        return new BakeData(b.Positions.AsSpan(from * b.Verts * 3, cnt * b.Verts * 3).ToArray(), cnt, 0, b.Verts, b.Dt, b.Indices);
    }

    private static void AddMix(Dictionary<int, float> mix, int bone, float wt)
    {
        // Zero or negative weights add no entry. Repeated bones add up: adding 0.3 then 0.2 to
        // bone 5 gives 0.5.
        if (wt > 0f)
            mix[bone] = mix.GetValueOrDefault(bone) + wt;
    }

    public sealed partial record Stats(double SkinMsPerFrame, double TotalSeconds, string Note);
}
