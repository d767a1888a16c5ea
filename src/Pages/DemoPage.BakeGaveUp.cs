/*
 * Checks during a bake whether to abandon it, and if so flags that and logs the first reason that
 * applies.
 */
using NorroRia.Rbfx;
using NorroRia.Motion;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 焼き始めから戻るまでの間に、3D を作り直す（頁を離れて戻る・クリアする）か、
    /// 別の場面の図へ切り替わったら諦める。戻り値が true のとき、いま制御が戻っている
    /// 処理は何もせず抜ける。
    ///  - gen：受け取った世代が変わっていれば、rbfx は作り直し済み
    ///  - player：いま出ている場面が、受け取ったものと同じでもなければ、別図に切り替わった
    /// </summary>
    private bool BakeGaveUp(int gen, ScenePlayer player, string where)
    {
        // Continues only if the generation is unchanged, rbfx is still running and the very same
        // player instance is still current.
        if (!Stale(gen) && RbfxInitialized && ReferenceEquals(_player, player)) return false;
        _bakeGaveUp = true;
        // The reason follows the check order: stale generation, then rbfx stopped, then no player,
        // then a different player.
        Log($"[Bake] やめた（{where}）：開く途中で頁を離れたか、別の作品を開いた（{(Stale(gen) ? "3D を作り直した" : !RbfxInitialized ? "3D が止まった" : _player == null ? "場面が閉じた" : "別の場面になった")}）。「開けない」は出さない");
        return true;
    }
}
