/*
 * Turns a "prop key/anchor name" sit instruction into a plan. It finds the prop's placement in the
 * resolved stage set and, when no size is written, picks a chair size from the height in the body
 * id. It then works out the anchor's world seat point in metres. After that, the plan can move
 * anchor points into the character's centimetre frame and build one box per anchor where the body
 * may be. AnchorAt and Boxes reuse the item and placement stored by Resolve.
 */
using System.Numerics;
using NorroRia.Rbfx;
using NorroRia.Studio;

namespace NorroRia.Motion;

/// <summary>
/// 人物を椅子や机に座らせる計画を、役者と物の定義から計算する
/// （「人物を物の目印に座らせる」s命令）。
///
/// 座らせる先は物の定義の目印だけ見る。目印を一つ選んで、座る点をそこに置く。
/// </summary>
public sealed record SitPlan(
    string PropKey,
    string AnchorName,
    PropItem Item,
    StageSet.PropPlacement Placement,
    Vector3 SeatWorldM)
{
    /// <summary>
    /// 人物の身長がこれ（cm）以上なら、大きさを書いていない椅子は大きい椅子にする。
    /// </summary>
    public const double LargeChairFromCm = 175;

    /// <summary>座る物の置き方の向き（度）。</summary>
    public float YawDeg => Placement.YawDeg;

    /// <summary>「物の鍵/目印の名前」を解いて、座らせる計画にする。</summary>
    /// <param name="bodyId">座る側の役者の体格記号（例：h165_g50_v1）。</param>
    public static (SitPlan? Plan, string? Error) Resolve(
        string sit, StageSet set, PropCatalog catalog, string bodyId)
    {
        // Only a text with exactly one slash gives two parts, so "chair" and "a/b/c" are both
        // rejected.
        var parts = sit.Split('/');
        if (parts.Length != 2)
            return (null, $"座る指定「{sit}」は「物の鍵/目印の名前」");
        var key = parts[0];  var anchor = parts[1];

        if (set is null) return (null, $"座る指定「{sit}」：撮影セットが無い");

        var resolved = catalog.Resolve(set).Item1;

        // If several placements share the key, the first one in resolved order is used.
        var hit = resolved.Find(r => r.Placement.Key == key);
        if (hit is null) return (null, $"座る指定「{sit}」：セットに物「{key}」が無い");
        if (!hit.Item.Anchors.TryGetValue(anchor, out var anchorRaw))
            return (null, $"座る指定「{sit}」：物「{key}」に目印「{anchor}」が無い");

        // 大きさを書かないと、座る先の椅子は人物に合わせて決める。
        var placement = hit.Placement;
        if (!placement.SizeWritten)
        {
            // The with expression makes a changed placement for this plan, and the placement held
            // by the stage set keeps its unwritten size.
            placement = placement with { Size = AutoSize(bodyId) };
        }

        return (new SitPlan(key, anchor, hit.Item, placement,
            StageSetBuilder.AnchorWorldM(placement, hit.Item, anchorRaw)), null);
    }

    /// <summary>
    /// 大きさを書いていない物の大きさを、
    /// 人物の大きさとの関係で決める。身長が <see cref="LargeChairFromCm"/> 以上の
    /// 人物は大きい椅子、それ以外は標準。
    /// </summary>
    public static string AutoSize(string bodyId)
    {
        // For "h180_g70_v1" the match gives 180, which is at least 175, so the result is "large".
        // For "h165_..." it is "standard", and an id without the leading h-number is also
        // "standard".
        var m = System.Text.RegularExpressions.Regex.Match(bodyId, @"^h(\d+)_");
        if (m.Success && double.Parse(m.Groups[1].Value) >= LargeChairFromCm) return "large";
        return "standard";
    }

    /// <summary>目印一つを、指定の大きさで置いたときのワールドの座標にする。</summary>
    public Vector3 AnchorAt(string name, string size) =>
        StageSetBuilder.AnchorWorldM(Placement with { Size = size }, Item, Item.Anchors[name]);

    /// <summary>
    /// ワールドの座標を、人物の計測位置（1 = 1 cm）に置く。
    /// </summary>
    public static Vector3 WorldToBodyCm(Vector3 worldM, ScenePlayer.Place place, float floorY)
    {
        var yaw = place.YawDeg * MathF.PI / 180;
        var cs = MathF.Cos(yaw);  var sn = MathF.Sin(yaw);
        var dx = worldM.X - place.XM;  var dz = worldM.Z - place.ZM;
        // The offset is rotated by the character's yaw. For example, yaw 0, a place at the origin
        // and a point (1, 0.5, 2) give (-100, 50 + floorY, 200). X is negated, and Y is the
        // absolute world height plus floorY rather than a height relative to the place.
        var fx = dx * cs - dz * sn;  var fz = dx * sn + dz * cs;
        return new Vector3(-fx * 100, worldM.Y * 100 + floorY, fz * 100);
    }

    /// <summary>
    /// 身体がいてよい範囲（人物の計測位置＝1 cm 単位）。<paramref name="size"/> を渡すと、
    /// その大きさで置いたものとして測る。
    /// </summary>
    public List<Box> Boxes(ScenePlayer.Place place, float floorY, string? size = null)
    {
        var list = new List<Box>();
        var anchors = Item.AnchorBoxes;
        if (anchors is null) return list;
        // MetersPerUnit times 100 gives centimetres per outline unit, so each extent turns
        // straight into a size in cm.
        var mpu = Item.MetersPerUnit(Placement with { Size = size ?? Placement.Size })
            * 100.0f;                              // 外形の単位 → cm
        foreach (var (name, extent) in anchors)
        {
            var center = WorldToBodyCm(AnchorAt(name, size ?? Placement.Size), place, floorY);
            var s = extent * mpu;
            // The seat anchor's box is moved down by half its height so that its top sits on the
            // anchor. All other boxes stay centred on their anchors.
            if (name == AnchorName)                  // 座る先の箱は目印から下へ広げる
            {
                center.Y -= s.Y * 0.5f;
            }
            list.Add(new Box(name, center, s));
        }
        return list;
    }

    public readonly record struct Box(string Name, Vector3 CenterCm, Vector3 SizeCm)
    {
        public Vector3 Min => CenterCm - SizeCm * 0.5f;
        public Vector3 Max => CenterCm + SizeCm * 0.5f;
        public float LoweredCm { get; init; }
    }
}
