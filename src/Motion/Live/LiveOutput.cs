/*
 * Holds one frame's results as a plain mutable record. Many values come in pairs: a raw field next
 * to a final one, such as PtsRaw and Pts, GapRaw and Gap, or XRaw and X. Per-side values are
 * two-element arrays allocated up front, so indices 0 and 1 can be read without null checks.
 * LostWhy, HandRawL, HandRawR and TouchImg start null.
 */
namespace NorroRia.Motion.Live;

/// <summary>
/// 1 フレーム分の出力。
/// </summary>
public sealed class LiveOutput
{
    public double T;
    public bool Calib;

    public bool Lost;
    public string LostWhy;

    /// <summary>
    /// Every per-side bool array starts all false.
    /// </summary>
    public bool[] Held = new bool[2];
    public bool[] HeldFull = new bool[2];
    public bool[] HeldUa = new bool[2];
    public bool FaceFound;
    public double HeadDeg;

    public Dictionary<string, double> FaceRaw = new();
    public Dictionary<string, double> Face = new();
    public Dictionary<int, double[]> PtsRaw = new();
    public Dictionary<int, double[]> Pts = new();
    /// <summary>
    /// Both residuals start as NaN, so any comparison against them is false until they are
    /// assigned.
    /// </summary>
    public double Res2dRaw = double.NaN;
    public double Res2d = double.NaN;
    public double[] GapRaw = Array.Empty<double>();
    public double[] Gap = Array.Empty<double>();
    public double[] GapBeforePush = Array.Empty<double>();
    public bool[] Pushed = new bool[2];
    public string HandRawL;
    public string HandRawR;
    /// <summary>
    /// Final hand states start as "relaxed", while the raw ones start null.
    /// </summary>
    public string HandL = "relaxed";
    public string HandR = "relaxed";

    public bool[] HandOn = new bool[2];
    public Dictionary<string, double> Ms { get; } = new();

    public Dictionary<int, double[]> Joints = new();
    public double[] HeadRot = Array.Empty<double>();

    /// <summary>
    /// Both sides start as NaN.
    /// </summary>
    public double[] HandFlipCostRatio = { double.NaN, double.NaN };

    public double TouchW;
    public Dictionary<string, double[][]> TouchImg;

    /// <summary>
    /// Two separate two-element arrays declared together. They share no storage.
    /// </summary>
    public bool[] HandFlipTried = new bool[2], HandFlipTaken = new bool[2];

    /// <summary>
    /// Both start as NaN, unlike ArmW, TouchW and CrossW, which start at 0.
    /// </summary>
    public double ArmArmRaw = double.NaN;
    public double ArmArm = double.NaN;

    public int ArmFront;
    public bool ArmOverlap;
    public double ArmW;
    public bool[] HeldBelow = new bool[2];

    public double ReturnBlend = double.NaN;
    public bool HeadResetTried, HeadResetTaken;

    public double CrossW;
    public bool HiddenShape;

    /// <summary>
    /// Starts empty rather than null, so Length is 0 until assigned.
    /// </summary>
    public double[] XRaw = Array.Empty<double>();
    public double[] X = Array.Empty<double>();
}
