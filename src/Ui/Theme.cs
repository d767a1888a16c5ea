/*
 * Supplies one fixed dark palette, parsed from hex strings once when the class initialises, plus
 * font names, so every view shares the same static tokens; the chip helpers turn a selected flag
 * into a matching pair of those tokens.
 */
using Microsoft.Maui.Graphics;

namespace NorroRia.Ui;

/// <summary>デザイン「Broadcast Sports Desk」= ダーク専用。トークンはイメージ通りの hex 値。</summary>
public static class Theme
{
    /// <summary>
    /// These are static readonly rather than const because Color is built at runtime, so each hex
    /// string is parsed only once.
    /// </summary>
    public static readonly Color Bg = Color.FromArgb("#15171C");
    public static readonly Color Surface = Color.FromArgb("#20232A");
    public static readonly Color Surface2 = Color.FromArgb("#2C3039");
    public static readonly Color Line = Color.FromArgb("#353945");
    public static readonly Color Ink = Color.FromArgb("#F3F1EC");
    public static readonly Color Muted = Color.FromArgb("#ABAEB8");
    public static readonly Color Accent = Color.FromArgb("#F5B84A");
    public static readonly Color OnAccent = Color.FromArgb("#1C1608");
    public static readonly Color Danger = Color.FromArgb("#C0392B");
    public static readonly Color DangerText = Color.FromArgb("#E57368");
    public static readonly Color Success = Color.FromArgb("#4CB782");
    public static readonly Color Disabled = Color.FromArgb("#5A5F6B");
    /// <summary>板や案内の見出しの色。</summary>
    public static readonly Color Nav = Color.FromArgb("#F3F1EC");

    /// <summary>サーフェス上テキストのフォント（MAUI フォント名 = PostScript 名）。</summary>
    public const string Font = "ZenKaku";
    /// <summary>見出し用の太字フォント。</summary>
    public const string FontBold = "ZenKakuBold";

    /// <summary>カテゴリ等のフィルタ Chip の背景色（選択中はアクセント）。</summary>
    public static Color ChipBg(bool on) => on ? Accent : Surface2;
    /// <summary>
    /// Pairs with ChipBg: true gives OnAccent text on Accent, false gives Ink on Surface2, so
    /// callers should pass the same flag to both.
    /// </summary>
    public static Color ChipText(bool on) => on ? OnAccent : Ink;
}
