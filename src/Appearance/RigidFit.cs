namespace NorroRia.Appearance;

/// <summary>
/// 動かさない前景層を合わせる目印の組：中央 Bridge，目の左右 EyeRight/EyeLeft，側方 SideRight/SideLeft。
/// </summary>
public sealed record RigidFit(
    int[] Bridge, int[] EyeRight, int[] EyeLeft, int[] SideRight, int[] SideLeft,
    /// <summary>耳の付け根の線を引く目印の組の名前</summary>
    string EarRootFrom,
    /// <summary>付け根の位置のずれ [側方, 上方, 前方] cm</summary>
    double[] EarRootOffsetCm,
    /// <summary>首まわりの当て物の目印</summary>
    int[] PadRight, int[] PadLeft);
