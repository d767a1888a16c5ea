namespace NorroRia.Pattern;

/// <summary>
/// 襟の喉もとの位置。パネル・行・三角形と、その三角形内の重心座標 (W0, W1, W2) で示す。
/// </summary>
public sealed record CollarGorgeAnchor(PanelId Panel, int Row, int Tri, double W0, double W1, double W2);
