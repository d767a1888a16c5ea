/*
 * Holds the mutable tuning settings for the live pose step. Field initializers are the defaults.
 * Calling WithL3Env overwrites a chosen subset from ATOI_LIVE_* environment variables on the same
 * instance and returns that instance, so it can be chained after construction. Get treats unset
 * and empty variables alike as absent, so only variables holding text change anything. Numbers are
 * parsed with the invariant culture, so the decimal separator is always '.', and malformed text
 * throws instead of keeping the default.
 */
using System.Globalization;

namespace NorroRia.Motion.Live;

/// <summary>
/// 解析オプション。一部は ATOI_LIVE_* 環境変数で上書きできる（WithL3Env）。
/// </summary>
public sealed class LiveOptions
{
    public const string DefaultArmMode = "1";

    /// <summary>
    /// Fields without initializers start as false, null or 0. MeshUaClearCm therefore stays 0
    /// unless ATOI_LIVE_MESHUA sets it, and that variable also accepts "nan".
    /// </summary>
    public bool WorldDirect;
    public bool UseHips;
    public double[] Intrinsics;
    public double MeshUaClearCm;             // ATOI_LIVE_MESHUA
    public bool CrossPose;
    public Dictionary<string, double[]> CrossTemplate;

    public double CalibSeconds = 1.0;
    public double HeadSplit = 0.4;
    public int Iters = 40;
    public double LmRelTol = 1e-3;
    public double WSmooth = 1.0;
    public bool UseTilt = true;              // ATOI_LIVE_TILT=0 で切る
    public bool UseGravity = true;
    public bool UseRay = true;
    public bool UseFace = true;
    public bool UpperWorld = true;
    public bool HandFlip = true;
    public double HandFlipDot = -0.2;
    public double HandFlipView = 0.3;
    public int HandFlipFrames = 3;
    public double HeadSigma = 0.05;
    public double HeadLimitDeg = 80.0;
    public double HeadLimitSigmaDeg = 2.0;
    public double HeadResetDeg = 2.0;
    public bool NeutralHands = true;         // ATOI_LIVE_NEUTRALHANDS
    public bool ChestLevel = true;           // ATOI_LIVE_CHESTLEVEL
    public double ChestLevelMaxDeg = 30.0;
    public double ChestLevelWindow = 10.0;
    public bool ChestLevelKeepArms = true;   // ATOI_LIVE_CHESTKEEP
    public bool CalibMedian = false;         // ATOI_LIVE_CALIBMED=1
    public bool TouchClose = false;
    public bool ArmOrder = false;
    public bool HandOnArm = false;
    public double ArmArmCm = 0.0;
    public double ArmBehindCm = 5.0;         // ATOI_LIVE_ARMBEHIND（nan も可）
    public bool SpineTwistLow = true;        // ATOI_LIVE_SPINETWIST
    public double HeadPitchMarginDeg = 20.0; // ATOI_LIVE_HEADPITCH（nan も可）
    public bool HeadPitchFull = true;
    public bool ShoulderFreeze = true;       // ATOI_LIVE_SHOULDERFREEZE
    public double ArmPriorBoost = 3.0;       // ATOI_LIVE_ARMPRIOR
    public bool HoldOutArms = true;          // ATOI_LIVE_HOLDOUT=0 で切る
    public double HoldOutReleaseSeconds = 0.30;
    public double HoldOutInsetPct = 0.0;
    public bool HoldOutDropPrior = true;
    public string HoldOutBottom = "below";   // ATOI_LIVE_HOLDBOTTOM
    public string HoldOutSide = "edge";      // ATOI_LIVE_HOLDSIDE
    public bool HoldOutEdgeDrop = true;
    public double HoldOutEdgeW = 1.0;
    public double HoldOutEdgeFaPriorW;
    public bool HoldOutKeepWrist = false;
    public bool HoldOutTwist = true;
    public bool LostNoseOut = true;          // ATOI_LIVE_NOSEOUT=0 で切る
    public double ReturnWaitSeconds = 0.50;  // ATOI_LIVE_RETURNWAIT
    public double ReturnBlendSeconds = 0.30; // ATOI_LIVE_RETURNBLEND
    public bool ReturnNeedFace = true;       // ATOI_LIVE_RETURNFACE=0 で切る
    public bool ReturnRestart = true;        // ATOI_LIVE_RETURNRESTART=0 で切る
    public bool NeutralAfter = false;        // ATOI_LIVE_NEUTRALAFTER（0|1|<frac>）
    public double NeutralAfterMaxDeg = 50.0;
    public double NeutralAfterFrac = 1.0;    // ATOI_LIVE_NEUTRALAFTER
    public bool Smooth = true;

    /// <summary>
    /// guid -> (min_cutoff, beta)。
    /// </summary>
    public Dictionary<string, (double MinCutoff, double Beta)> Euro { get; } = new()
    {
        ["root_t"] = (1.0, 2.0),
        ["spine"]  = (1.0, 1.0),
        ["head"]   = (1.2, 1.0),
        ["ua"]     = (1.2, 2.0),
        ["el"]     = (1.2, 2.0),
        ["hand"]   = (1.2, 1.0),
    };

    public double PushOutCm = -1.0;
    public double PushMarginCm = 3.0;
    public int HandHold = 3;
    public double StrayHandPct = 25.0;
    public double StrayHandElbow = 0.25;
    public double[] PriorWeights = { 1.0, 0.6065, 0.1353 };

    /// <summary>
    /// 腕の長さの倍率。null＝掛けない。ATOI_LIVE_ARMSCALE で指定できる。
    /// </summary>
    public double[] ArmScale = null;

    // --- 近接＝逆運動学を緩める ---
    public bool Touch = true;
    public double TouchOn = 0.25;
    public double TouchOff = 0.4;
    public int TouchEnter = 2;
    public int TouchExit = 3;
    public int TouchRamp = 3;
    public double TouchAlpha = 0.3;
    public bool TouchFront = true;

    public int ArmOrderPad = 3;

    // --- 手の側の電極 ---
    public double HandOnArmPx = 0.25;
    public double HandOnSigma = 0.01;

    // --- 交差 ---
    public int CrossMode = 1;
    public double CrossSigma = 0.15;
    public double CrossWrist = 0.9;
    public double CrossWristOff = 1.05;
    public double CrossDrop = 0.32;
    public double CrossDropOff = 0.25;
    public double CrossSlope = 0.66;
    public double CrossSlopeOff = 0.80;
    public int CrossEnter = 3;
    public int CrossExit = 3;
    public int CrossRamp = 3;

    /// <summary>
    /// Splits on commas and parses every part, so an empty part such as the one a trailing comma
    /// leaves makes double.Parse throw FormatException. One value fills all four slots: "1.1" gives
    /// [1.1, 1.1, 1.1, 1.1]. Two values alternate: "1.1,0.9" gives [1.1, 0.9, 1.1, 0.9]. Four
    /// values are returned as parsed. Three values, or five or more, throw.
    /// </summary>
    public static double[] ParseArmScale(string v)
    {
        var p = v.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        // いずれの書式でも 4 スロットにする。
        double[] s = p.Length switch
        {
            1 => new[] { p[0], p[0], p[0], p[0] },
            2 => new[] { p[0], p[1], p[0], p[1] },
            4 => p,
            _ => throw new FormatException($"腕の長さの倍率は 1・2・4 個：{v}"),
        };
        // Null stands for no scaling. "1", "1,1" and "1,1,1,1" all give null. A single "0" also
        // gives null, but "0,0" does not: it returns [0, 0, 0, 0].
        return s.All(x => x == 1.0) || (p.Length == 1 && p[0] == 0) ? null : s;
    }

    /// <summary>
    /// 環境変数（ATOI_LIVE_*）で指定されたものだけ上書きする。
    /// </summary>
    public LiveOptions WithL3Env()
    {
        // Each override runs only when its variable holds text. Overrides apply in this order, so
        // if a later parse throws, the fields set before it keep their new values.
        var e1 = Get("ATOI_LIVE_CALIBMED");
        // Only the exact text "1" turns this on. Any other text, "true" included, turns it off.
        if (e1 != null) CalibMedian = e1 == "1";
        var e1b = Get("ATOI_LIVE_CHESTLEVEL");
        // Most flags use the opposite rule: only "0" turns them off, and any other text, such as
        // "no", turns them on.
        if (e1b != null) ChestLevel = e1b != "0";
        var e2 = Get("ATOI_LIVE_ARMBEHIND");
        // Only the exact lowercase "nan" is caught here. Every other text goes to double.Parse.
        if (e2 != null) ArmBehindCm = e2 == "nan" ? double.NaN : double.Parse(e2, CultureInfo.InvariantCulture);
        var e3 = Get("ATOI_LIVE_NEUTRALHANDS");
        if (e3 != null) NeutralHands = e3 != "0";
        var e4 = Get("ATOI_LIVE_SPINETWIST");
        if (e4 != null) SpineTwistLow = e4 != "0";
        var e5 = Get("ATOI_LIVE_HEADPITCH");
        if (e5 != null) HeadPitchMarginDeg = e5 == "nan" ? double.NaN : double.Parse(e5, CultureInfo.InvariantCulture);
        var e6 = Get("ATOI_LIVE_SHOULDERFREEZE");
        if (e6 != null) ShoulderFreeze = e6 != "0";
        var e7 = Get("ATOI_LIVE_ARMPRIOR");
        if (e7 != null) ArmPriorBoost = double.Parse(e7, CultureInfo.InvariantCulture);
        var e8 = Get("ATOI_LIVE_MESHUA");
        if (e8 != null) MeshUaClearCm = e8 == "nan" ? double.NaN : double.Parse(e8, CultureInfo.InvariantCulture);
        var e9 = Get("ATOI_LIVE_HOLDOUT");
        if (e9 != null) HoldOutArms = e9 != "0";
        // A malformed ArmScale value throws from ParseArmScale and stops the remaining overrides.
        var eA = Get("ATOI_LIVE_ARMSCALE");
        if (eA != null) ArmScale = ParseArmScale(eA);
        var eB = Get("ATOI_LIVE_HOLDBOTTOM");
        // Both strings are taken as given, so any text replaces "below" or "edge".
        if (eB != null) HoldOutBottom = eB;
        var eC = Get("ATOI_LIVE_HOLDSIDE");
        if (eC != null) HoldOutSide = eC;
        var eD = Get("ATOI_LIVE_TILT");
        if (eD != null) UseTilt = eD != "0";
        var eE = Get("ATOI_LIVE_NEUTRALAFTER");
        if (eE != null)
        {
            // "0" turns the step off and leaves NeutralAfterFrac unchanged. "1" turns it on and
            // keeps the current fraction, which defaults to 1.0.
            NeutralAfter = eE != "0";
            // Any other text turns it on and is parsed as the fraction: "0.5" gives NeutralAfter
            // true and NeutralAfterFrac 0.5. Text that is not a number throws after NeutralAfter
            // has already been set to true.
            if (NeutralAfter && eE != "1") NeutralAfterFrac = double.Parse(eE, CultureInfo.InvariantCulture);
        }
        var eF = Get("ATOI_LIVE_NOSEOUT");
        if (eF != null) LostNoseOut = eF != "0";
        var e10 = Get("ATOI_LIVE_RETURNWAIT");
        if (e10 != null) ReturnWaitSeconds = double.Parse(e10, CultureInfo.InvariantCulture);
        var e11 = Get("ATOI_LIVE_RETURNFACE");
        if (e11 != null) ReturnNeedFace = e11 != "0";
        var e12 = Get("ATOI_LIVE_RETURNRESTART");
        if (e12 != null) ReturnRestart = e12 != "0";
        var e13 = Get("ATOI_LIVE_RETURNBLEND");
        if (e13 != null) ReturnBlendSeconds = double.Parse(e13, CultureInfo.InvariantCulture);
        var e14 = Get("ATOI_LIVE_CHESTKEEP");
        if (e14 != null) ChestLevelKeepArms = e14 != "0";
        return this;
    }

    /// <summary>
    /// Returns null both when the variable is unset and when it is empty, so setting a variable to
    /// an empty string leaves the default in place.
    /// </summary>
    internal static string Get(string n) =>
        Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : null;
}
