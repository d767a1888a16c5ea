/*
 * Computes the side panel width from the window width and updates a grid column only when it
 * really changes.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

/// <summary>左パネルの幅をウィンドウ幅から決める純粋関数（Android 等の長辺 756pt 未満の端末で
/// 左 320 固定がメイン列を 0px に潰していた事の是正）。ウィンドウは回転・画面分割等で
/// いつでも変わるので、画面遷移時の一回きりではなく SizeChanged の度に呼ぶ。</summary>
internal static class AdaptiveLayout
{
    /// <summary>無効な幅（未計測の NaN、または 0 以下）は <paramref name="maxWidth"/>（未計測の
    /// 初期描画）に倒す。それ以外は幅×割合を下限と上限の間に収める。</summary>
    public static double SidebarWidth(double availableWidth, double maxWidth,
        double minWidth, double fraction)
    {
        if (double.IsNaN(availableWidth) || availableWidth <= 0) return maxWidth;
        // For example, width 600 with fraction 0.3 gives 180; with minimum 200 and maximum 320 the
        // result is 200.
        return Math.Clamp(availableWidth * fraction, minWidth, maxWidth);
    }

    /// <summary>列を変える時だけ代入する。代入が Width の値変更イベントを起こし、無条件に代入すると
    /// SizeChanged との間でフィードバックになるので、すでに同じ絶対幅なら触らない。
    /// 戻り値は代入したかどうか（呼び出し側で余分な再描画を起こさないため）。</summary>
    public static bool ApplyWidth(ColumnDefinition column, double targetWidth)
    {
        GridLength current = column.Width;
        // A star or auto width is always replaced. An absolute width within 0.5 of the target is
        // left alone.
        if (current.IsAbsolute && Math.Abs(current.Value - targetWidth) < 0.5) return false;
        column.Width = new GridLength(targetWidth);
        return true;
    }
}
