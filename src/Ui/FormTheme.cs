/*
 * Spacing shared by the form-like screens that build their layout in code: the side margin of the
 * page and the gap between the stacked cards.
 */
namespace NorroRia.Ui;

public static class FormTheme
{
    /// <summary>頁の左右の余白（論理ポイント）。</summary>
    public const double PageMargin = 16;

    /// <summary>縦に積んだ箱の間。</summary>
    public const double StackSpacing = 10;
}
