namespace NorroRia.Pattern;

/// <summary>
/// スカートの型紙：扇形の定義と、3D 格子を作るためのウエストリング・体の断面などの入力。
/// </summary>
public sealed record SkirtDraft(SkirtSector Sector, int RadialSegments, double WaistZM, (double XM, double YM)[] WaistRingM,
    double CenterXM, double CenterYM, double WaistEaseM, double BodyWaistCircumferenceM, double SectionPerimeterM, (double ZM, (double, double)[]? RingM)[]? BodySections, int PleatCount)
{
    /// <summary>周方向の分割数（= <see cref="WaistRingM"/>の個数）。</summary>
    public int AngularSegments => WaistRingM.Length;
}
