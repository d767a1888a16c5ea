/*
 * Records that polo piece components pass to each other through the build context, all expressed
 * in U/V pattern coordinates.
 */
namespace NorroRia.Pattern;

// ポロシャツ定型（ブラウス準拠）のピースコンポーネント間で受け渡す共有レイアウト値。

// 襟の配置レイアウト
internal sealed record PoloCollarLayout(
    double CenterU,
    double ShoulderTopV,
    double LeftU,
    double RightU,
    double BottomV,
    double TopV);

// 前立て / ポケットで保存する矩形配置レイアウト
internal sealed record PoloPlacketLayout(
    double CenterU,
    double NeckTopV,
    double LeftU,
    double RightU,
    double TopV,
    double BottomV);

/// <summary>
/// The pocket component sets these fields by name, so their interleaved order does not matter
/// there.
/// </summary>
internal sealed record PoloPocketLayout(
    double CenterFrontU,
    double PocketLeftU,
    double PocketTopV,
    double PocketRightU,
    double PocketBottomV);
