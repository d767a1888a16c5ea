/*
 * Reads the shirt-family sheet values by fixed key and turns them into PatternParams. Lengths on
 * the sheet are in centimetres and become metres; angles stay in degrees; ratios and switches pass
 * through. A key the recipe does not carry keeps the PatternParams.Default value (or the init
 * default), so every shirt recipe can share this one adapter.
 */
namespace NorroRia.Pattern;

/// <summary>ResolvedParameters（シャツ系のシート値）→ PatternParams。</summary>
public static class TShirtPatternParamsAdapter
{
    /// <summary>
    /// Every value falls back when its key is absent. Constructor arguments fall back to
    /// PatternParams.Default, and init properties fall back to the literal written here: mostly 0
    /// or false, sleeves on, lap separation 0.4 cm. Sleeve length takes SleeveArmPath.FullLengthM
    /// first and reads sleeve.length only when that returns null.
    /// </summary>
    public static PatternParams ToPatternParams(ResolvedParameters parameters)
    {
        // Supplies fallbacks for the positional arguments only; the init block below uses its own
        // literals instead.
        var d = PatternParams.Default;
        // The metre fallback is scaled to centimetres so GetNumber can return it as if the sheet
        // held it, and the result is divided back. A sheet value of 52 becomes 0.52 m, and a
        // missing key with fallback 0.004 passes through as 0.4 and comes back as 0.004.
        double Cm(string key, double fallbackM) => parameters.GetNumber(key, fallbackM * 100.0) / 100.0;
        // Used for degrees, ratios and counts, which the sheet already holds in their final unit.
        double Num(string key, double fallback) => parameters.GetNumber(key, fallback);

        // HemBelowWaistM is guarded by ContainsKey, so an absent key gives null; for the other
        // lengths an absent key and 0 both read as 0. FrontOpeningButtons uses Math.Round's
        // default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
        var p = new PatternParams(
            ClearanceM: Cm("fit.clearance", d.ClearanceM),
            ShoulderAngleDeg: Num("shoulder.angleDeg", d.ShoulderAngleDeg),
            ShoulderLengthM: Cm("shoulder.length", d.ShoulderLengthM),
            NecklineOffsetM: Cm("neckline.offset", d.NecklineOffsetM),
            TargetEdgeM: Cm("mesh.targetEdge", d.TargetEdgeM),
            XBandStabilityMarginM: Cm("mesh.xBandMargin", d.XBandStabilityMarginM),
            FrontNecklineDropRatio: Num("neckline.dropFront", d.FrontNecklineDropRatio),
            BackNecklineDropRatio: Num("neckline.dropBack", d.BackNecklineDropRatio),
            SleeveLengthM: SleeveArmPath.FullLengthM(parameters) ?? Cm("sleeve.length", d.SleeveLengthM),
            SleeveCapHeightM: Cm("sleeve.capHeight", d.SleeveCapHeightM),
            SleeveOffUpperM: Cm("sleeve.offUpper", d.SleeveOffUpperM),
            SleeveOffLowerFrontM: Cm("sleeve.offLowerFront", d.SleeveOffLowerFrontM),
            SleeveOffLowerBackM: Cm("sleeve.offLowerBack", d.SleeveOffLowerBackM))
        {
            GarmentLengthM = Cm("garment.length", 0.0),
            SleeveFullLength = parameters.GetBool("sleeve.fullLength", false),
            SleeveCuffCircumferenceM = Cm("sleeve.cuffCircumference", 0.0),
            SleeveCuffBeyondWristM = Cm("sleeve.cuffBeyondWrist", 0.0),
            SleeveElbowM = SleeveArmPath.Read(parameters, "elbow"),
            SleeveWristM = SleeveArmPath.Read(parameters, "wrist"),
            HemBelowWaistM = parameters.Values.ContainsKey("garment.hemBelowWaist") ? Cm("garment.hemBelowWaist", 0.0) : null,
            ClearanceUpperM = Cm("fit.clearanceUpper", 0.0),
            ClearanceUnderbustM = Cm("fit.clearanceUnderbust", 0.0),
            ClearanceWaistM = Cm("fit.clearanceWaist", 0.0),
            ClearanceHipM = Cm("fit.clearanceHip", 0.0),
            ClearanceHemM = Cm("fit.clearanceHem", 0.0),
            UseArapUnwrap = parameters.GetBool("pattern.arap", false),
            FrontOpeningWidthM = Cm("frontOpening.width", 0.0),
            FrontOpeningLapM = Cm("frontOpening.lap", 0.0),
            FrontOpeningLapSeparationM = Cm("frontOpening.lapSeparation", 0.004),
            FrontOpeningLapOpenTopM = Cm("frontOpening.lapOpenTop", 0.0),
            FrontOpeningLapNeckGapM = Cm("frontOpening.lapNeckGap", 0.0),
            FrontOpeningNotchDepthM = Cm("frontOpening.notchDepth", 0.0),
            FrontOpeningButtons = (int)Math.Round(Num("frontOpening.buttons", 0)),
            CollarFallWidthM = Cm("collar.fallWidthCm", 0.0),
            CollarGorgeAngleDeg = Num("collar.gorgeAngleDeg", 0.0),
            CollarNotchWidthM = Cm("collar.notchWidthCm", 0.0),
            CollarFrontNeckM = Cm("collar.frontNeckCm", 0.0),
            CollarGorgeM = Cm("collar.gorgeCm", 0.0),
            LapelWidthM = Cm("lapel.width", 0.0),
            LapelBulgeM = Cm("lapel.bulge", 0.0),
            LapelDropM = Cm("lapel.drop", 0.0),
            DrapeFallOverBody = parameters.GetBool("collar.fallOverBody", false),
            HasSleeves = parameters.GetBool("sleeve.enabled", true),
        };
        return p;
    }
}
