/*
 * Nested records of ScenePlayer describe a video clip on a slide, a slide transition, the
 * presentation's advance settings and the pair of slide layers on screen. SlideVideo answers
 * timing questions from Start and Duration, and the other records format themselves with invariant
 * culture.
 */
using System.Collections.Generic;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>
    /// スライドに差した動画．
    ///
    /// 何秒目から始めて何秒つかうかは <paramref name="Start"/> と
    /// <paramref name="Duration"/> で読む．
    /// </summary>
    public sealed record SlideVideo(
        string File,             // 差した動画のファイル
        ScenePlayer.At At,       // どこのスライドに差したか
        double? Start,           // 何秒目から
        double Duration,         // 何秒つかうか
        bool Audio,              // 音を出すか
        double Volume,           // 声に重ねる倍率
        string Error)            // 読めない等の誤り
    {
        /// <summary>
        /// A null Start counts as 0 here, so Start null with Duration 3 gives End 3.
        /// </summary>
        public double End => Start.GetValueOrDefault() + Duration;

        /// <summary>
        /// The window is half-open and both bounds shift down by 1e-9. With Start 2 and Duration 3,
        /// t = 1.9999999999 counts and t = 5 does not. A null Start never matches.
        /// </summary>
        public bool Contains(double t) =>
            Start is double s && t >= s - 1e-9 && t < s + Duration - 1e-9;
    }

    /// <summary>
    /// スライドの切り替え方．
    /// </summary>
    public sealed record SlideTransition(string Type, double DurationSeconds)
    {
        /// <summary>ぱっときりかわる。</summary>
        public static readonly SlideTransition Cut = new("cut", 0.0);

        /// <summary>
        /// Cut prints only its type. Others add up to two decimals, e.g. "fade 0.5 秒".
        /// </summary>
        public override string ToString() =>
            Type == TransitionCut
                ? Type
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{Type} {DurationSeconds:0.##} 秒");
    }

    /// <summary>
    /// 発表の進め方（PresentationSpec）．
    /// </summary>
    public sealed record PresentationSpec(
        string Advance,                                 // auto / manual
        SlideTransition Transition,                     // 切り替え方
        IReadOnlyList<string> Notes)                    // 発表者ノート
    {
        /// <summary><paramref name="Advance"/> が manual か</summary>
        public bool Manual => Advance == AdvanceManual;
    }

    /// <summary>写っているもの（下の一枚と，重ねる上の一枚）．</summary>
    public readonly record struct SlideVisual(int Bottom, int Top, double TopAlpha)
    {
        /// <summary>
        /// TopNone means there is no upper layer. TopBack means the upper layer is the background
        /// colour rather than a slide index.
        /// </summary>
        public const int TopNone = -1, TopBack = -2;
        /// <summary>
        /// An upper layer with alpha at or below 0.0001 counts as absent.
        /// </summary>
        public bool HasTop => Top != TopNone && TopAlpha > 0.0001;
        /// <summary>
        /// TopBack prints as 地の色, and the alpha is shown with two decimals.
        /// </summary>
        public override string ToString() => Top != TopNone
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"下 {Bottom}・上 {(Top == TopBack ? "地の色" : Top.ToString(System.Globalization.CultureInfo.InvariantCulture))} {TopAlpha:0.00}")
            : $"下 {Bottom}";
    }
}
