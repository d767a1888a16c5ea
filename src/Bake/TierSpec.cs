namespace NorroRia.Bake;

/// <summary>One tier row of a skirt stack.</summary>
public sealed record TierSpec(int Count, double Ratio1, double Ratio2,
    double GapCm, double FlarePerCm, double FrillWidthCm = 0, double CuffFrillWidthCm = 0,
    bool Ornaments = false, double PuffCm = 0, double PuffGapCm = 0.25);
