/*
 * Defines an immutable bundle of sewing-pattern drafting inputs. Thirteen required constructor
 * values cover the base and sleeve geometry, and optional init-only members cover length, cuffs,
 * per-band clearance, front opening, collar and lapels. Callers take Default and adjust it with a
 * `with` expression, which leaves every unnamed value unchanged.
 */
namespace NorroRia.Pattern;

/// <summary>
/// As a record, two instances compare equal when all their values match, and every positional
/// parameter must be supplied at construction.
/// </summary>
public sealed record PatternParams(
    // ----- 基礎 (A群) -----
    double ClearanceM,             // 全周ゆとり量 [m]
    double ShoulderAngleDeg,       // 肩傾斜角 [度]
    double ShoulderLengthM,        // 肩線長さ [m]
    double NecklineOffsetM,        // 首回りオフセット [m]
    double TargetEdgeM,            // 目標エッジ長 [m]
    double XBandStabilityMarginM,  // X バンド安定化パディング [m]

    // ----- 避け/拡張 (B群) -----
    double FrontNecklineDropRatio, // 前ネックライン下がり比
    double BackNecklineDropRatio,  // 後ネックライン下がり比
    double SleeveLengthM,          // 袖長 [m]
    double SleeveCapHeightM,       // 袖山高さ [m]
    double SleeveOffUpperM,        // 袖オフセット 上側 [m]
    double SleeveOffLowerFrontM,   // 袖オフセット 下側 前 [m]
    double SleeveOffLowerBackM)    // 袖オフセット 下側 後 [m]
{
    // ----- 拡張（丈 / 袖口）-----
    public double GarmentLengthM { get; init; }                  // 着丈 [m]
    public bool SleeveFullLength { get; init; }
    public double SleeveCuffCircumferenceM { get; init; }        // 袖口円周 [m]
    public double SleeveCuffBeyondWristM { get; init; }          // 袖口高さ [m]
    public Vec3? SleeveElbowM { get; init; }                     // 袖コーナー位置（肘）
    public Vec3? SleeveWristM { get; init; }                     // 袖コーナー位置（手首）
    /// <summary>
    /// Nullable so that "not set" (null) is kept apart from a real offset of 0.
    /// </summary>
    public double? HemBelowWaistM { get; init; }                 // ウエスト基準の裾オフセット [m]

    // ----- 帯ごとのクリアランス -----
    public double ClearanceUpperM { get; init; }                 // 上半身
    /// <summary>
    /// These band values start at 0 unless set, including in Default, and are stored separately
    /// from ClearanceM.
    /// </summary>
    public double ClearanceUnderbustM { get; init; }             // アンダーバスト
    public double ClearanceWaistM { get; init; }                 // ウエスト
    public double ClearanceHipM { get; init; }                   // ヒップ
    public double ClearanceHemM { get; init; }                   // ヘム

    public bool UseArapUnwrap { get; init; }

    // ----- Expanded / Structured Pattern Description -----
    public double FrontOpeningWidthM { get; init; }
    public double FrontOpeningLapM { get; init; }
    /// <summary>
    /// This is one of only two init-only members with a non-zero default, so a fresh instance
    /// already has a 4 mm lap separation.
    /// </summary>
    public double FrontOpeningLapSeparationM { get; init; } = 0.004;
    public double FrontOpeningLapOpenTopM { get; init; }
    public double FrontOpeningLapNeckGapM { get; init; }
    public double CollarFallWidthM { get; init; }
    public double CollarGorgeAngleDeg { get; init; }
    public double FrontOpeningNotchDepthM { get; init; }
    public double CollarNotchWidthM { get; init; }
    public double CollarFrontNeckM { get; init; }
    public double CollarGorgeM { get; init; }
    public double LapelWidthM { get; init; }
    public double LapelBulgeM { get; init; }
    public bool DrapeFallOverBody { get; init; }
    public int FrontOpeningButtons { get; init; }
    public double LapelDropM { get; init; }
    /// <summary>
    /// Defaults to true, so sleeves are on unless a caller sets this to false.
    /// </summary>
    public bool HasSleeves { get; init; } = true;

    /// <summary>
    /// Each read builds a new instance that sets only the positional values. Other members keep
    /// their defaults: 0, false or null, except the 0.004 lap separation and HasSleeves true.
    /// </summary>
    public static PatternParams Default => new(
        ClearanceM: 0.020,
        ShoulderAngleDeg: 25.0,
        ShoulderLengthM: 0.100,
        NecklineOffsetM: 0.020,
        TargetEdgeM: 0.015,
        XBandStabilityMarginM: 0.005,

        FrontNecklineDropRatio: 0.341,
        BackNecklineDropRatio: 0.121,
        SleeveLengthM: 0.2,
        SleeveCapHeightM: 0.08,
        SleeveOffUpperM: 0.0135,
        SleeveOffLowerFrontM: 0.009,
        SleeveOffLowerBackM: 0.005);
}
