/*
 * Holds fixed distances, durations and angles for motion generation, and maps a speed name
 * ("slow", "fast", or any other) to a walk rate, turn-clip speed and stand time. TurnRate picks a
 * turn rate from a walk rate, and Ease shapes progress values between 0 and 1.
 */
namespace NorroRia.Motion;

public static partial class Blocking
{
    public const string ScreenAnchor = "screen";

    public const double TurnClipMinDeg = 10;

    public const double SitSeconds = 1.2;

    public const float BodyRadiusM = 0.28f;

    public const float SitFeetForwardM165 = 0.36f;

    public const float ApproachLegM = 0.45f;

    public const float DeskHandMarginM = 0.08f;

    public const float DeskTopM = 0.72f;

    public const float DeskTopToleranceM = 0.03f;

    public const double FallSeconds = 0.6;

    public const double BounceSeconds = 0.25;

    public const double BounceDeg = 4;

    public const double DoorOpenPeak = 0.4;

    public const double DoorClosePeak = 0.25;

    public const float OutsideM = 0.05f;

    public const float DoorAtM = 0.02f;

    public const float DoorAtDeg = 2;

    public const float WallSpotM = 0.8f;

    public const float PropSpotGapM = 0.15f;

    public const float SpotNearM = 0.3f;

    /// <summary>
    /// Unknown or null names fall to the default 1.1; "slow" gives 0.6.
    /// </summary>
    public static double SpeedOf(string name) => name switch
    {
        "slow" => 0.6,

        "fast" => 1.9,

        _ => 1.1,
    };

    /// <summary>
    /// Feeding SpeedOf results through gives 0.6 → 180, 1.1 → 240 and 1.9 → 360; exactly 0.8 or 1.5
    /// still get 240.
    /// </summary>
    public static double TurnRate(double mps) => mps < 0.8 ? 180 : mps > 1.5 ? 360 : 240;

    public static double TurnClipSpeed(string speedName) => speedName switch
    {
        "slow" => 0.85,

        "fast" => 1.2,

        _ => 1,
    };

    public static double StandSeconds(string speed) => speed switch
    {
        "slow" => 1,

        "fast" => 0.6,

        _ => 0.8,
    };

    // Ease-in up to the peak, ease-out after it; both halves meet at the peak with slope 2.
    public static double Ease(double u, double peak)
    {
        // Clamping keeps an out-of-range u from pushing the result past 0 or 1.
        u = Math.Clamp(u, 0, 1);
        // With peak 0.4, u = 0.2 gives 0.04 / 0.4 = 0.1, and u = 0.7 gives 1 - 0.09 / 0.6 = 0.85.
        return u < peak ? u * u / peak : 1 - ((1 - u) * (1 - u) / (1 - peak));
    }

    public const float FlowWalkAlignDeg = 2;

    public const double WalkTurnBlend = 0.04;

    public const double MaxStrideScale = 0.15;

    public const double GoSpeedAdjust = 0.15;

    public const double GoMinRestM = 0.1;

    public const double GoWalkBlend = 0.04;
}
