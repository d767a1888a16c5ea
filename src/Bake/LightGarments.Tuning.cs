/*
 * The tuning values of the light garment steps. The static constructor in LightGarments.RepeatCheck.cs reads
 * each one once from its EVSALIA_* environment variable, or takes its default; the profile
 * counters are arrays that the steps add their elapsed ticks to.
 */
namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>
    /// Every field here is static readonly, so only a static initializer or the static constructor
    /// of LightGarments can assign it; once the type is initialized the values stay fixed for the
    /// process, and changing an environment variable afterwards has no effect.
    /// </summary>
    internal static readonly bool KeepSleevesUnderVest;
    internal static readonly float HemMarginCm;
    /// <summary>
    /// Unlike the other centimetre values this one is nullable, so it can hold "no value" as a
    /// state distinct from every number, including 0.
    /// </summary>
    internal static readonly float? BodyGapCm;
    internal static readonly int HemRings;
    internal static readonly float HemBlendCm;
    internal static readonly int NecklineSmoothRounds;
    internal static readonly float NecklineInnerFollow;
    internal static readonly bool NecklineOneSided;
    internal static readonly float NecklineMaxMoveCm;
    internal static readonly bool NecklineTangential;
    internal static readonly float SleeveFitGapCm;
    internal static readonly bool LightCuffWithFit;
    /// <summary>
    /// Readonly fixes only the array reference: internal code can still change the elements of this
    /// and the other array fields.
    /// </summary>
    internal static readonly float[] SleeveFitDeg;
    internal static readonly float ArmReachCm;
    internal static readonly float ArmPushCm;
    internal static readonly bool LapHideUnder;
    internal static readonly float LapHideBeyondCm;
    internal static readonly float DressAboveCm;
    internal static readonly bool DressRadial;
    internal static readonly float CuffNearCm;
    internal static readonly float CuffPullMaxCm;
    internal static readonly bool TuckUnderForearm;
    internal static readonly bool CloseCuff;
    internal static readonly bool FrameRadial;
    internal static readonly int SkirtWeightSmooth;
    internal static readonly float PitRadiusCm;
    internal static readonly int PitRounds;
    internal static readonly float CreaseOnDeg;
    internal static readonly int CreaseIters;
    internal static readonly int HemIters;
    internal static readonly int UntangleRounds;
    internal static readonly bool RestoreFoldedPairs;
    internal static readonly bool RestoreFlipped;
    internal static readonly float UntangleSkipPitCm;
    internal static readonly int HangRepeat;
    internal static readonly bool PuffPushOnBodice;
    internal static readonly float PuffPushCm;
    internal static readonly float PuffBodiceRadiusCm;
    internal static readonly float PuffReachCm;
    internal static readonly bool PuffPushTrims;
    internal static readonly string PuffPushBones;
    internal static readonly bool TierSkinAll;
    internal static readonly int PuffSmoothRounds;
    internal static readonly float PuffSquashReachCm;
    internal static readonly float PuffTrimReachCm;
    internal static readonly float[] PuffReachRows;
    /// <summary>
    /// This and the other long[] profile arrays keep one shared instance for the process, and the
    /// steps add their ticks into its elements in place.
    /// </summary>
    internal static readonly long[] PuffProf;
    internal static readonly bool StageProfOn;
    internal static readonly string[] StageNames;
    internal static readonly long[] StageProf;
    internal static readonly long[] ArmFrameProf;
    internal static readonly long[] ChestFrameProf;
    internal static readonly int PuffFoldGuard;
    internal static readonly bool PuffFoldGuardNewOnly;
    internal static readonly float PuffFoldGuardOldReachCm;
    internal static readonly int PuffFoldGuardRing;
    internal static readonly float PuffFoldGuardMarginDeg;
    internal static readonly float PuffArmCm;
    internal static readonly float PuffArmThetaDeg;
    internal static readonly float PuffArmReachCm;
    internal static readonly float PuffArmNearCm;
    internal static readonly float PuffCellCm;
    internal static readonly int PuffArmSpread;
    internal static readonly int PuffArmFirstRow;
    internal static readonly string PuffArmBones;
    internal static readonly int PuffSquashRounds;
    internal static readonly float PuffSquashLambda;
    internal static readonly bool PuffDiag;
    internal static readonly float BodiceSpikeCm;
    internal static readonly bool PuffRadialPush;
    internal static readonly float PuffSmoothLambda;
    internal static readonly int PuffSmoothRing;
    internal static readonly bool OrnHands;
    internal static readonly float TrimLegMarginCm;
    internal static readonly int LiveRepeat;
    internal static readonly int PrepRepeat;
    internal static readonly string? LiveFpMode;
    internal static readonly bool LiveFp;

    /// <summary>整数の環境変数。無いか読めなければ 0。</summary>
    private static int EnvInt(string name) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : 0;
}
