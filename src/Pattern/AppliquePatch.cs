namespace NorroRia.Pattern;

/// <summary>
/// 当て布を、設計図から外さない形で焼き込んだもの。<br/>
/// <see cref="PieceId"/> は<b>生地のパーツの識別子</b> (「トップスの前胸」など)。
/// <br/>
/// 頂点の対応 (U,V →身頃の面の三角形と重み) は呼吸のアニメーションで<b>変わらない</b>
/// ので、ここで一度だけ求める。
/// </summary>
public sealed record AppliquePatch(
    string PieceId,
    int[][] Triangles,
    int[] Anchor0,
    int[] Anchor1,
    int[] Anchor2,
    double[] W0,
    double[] W1,
    double[] W2,
    double[] LiftM,
    double[] PatternU,
    double[] PatternV,
    int ClampedVertexCount,
    double MaxClampDistanceM,
    double LocalScale,
    double LocalRotationDeg,
    double AchievedScale);
