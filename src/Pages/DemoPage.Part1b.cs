/*
 * Members of the page's files 20 to 37 that the first commit lost: the singers a song starts
 * with, the floor-plan edits laid over the effective set, where a check's input file is found,
 * the Japanese marks a wording check looks for, the width of a reading line, and the makeup and
 * wig numbers a switching check is given.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>歌い手の枠の初めの人（A〜E）。居なければ同じ番の人に替える。</summary>
    private static readonly string[] DefaultSingers = ["sample_a1", "sample_a2", "sample_a3", "sample_a4", "sample_a1"];

    /// <summary>日本語の句読点・かっこ・長音など（かなや漢字が無くても日本語と分かる印）。</summary>
    private static readonly Regex JapaneseMarks = new("[、。「」『』【】・ー〜！？（）：；]", RegexOptions.Compiled);

    /// <summary>平面図で直した分を組の参照の上書きに重ねる（直していなければそのまま）。</summary>
    private StageSet.Ref? WithPlanOverrides(StageSet.Ref? set)
    {
        if (set == null || _planOverrides == null || _planOverrides.Count == 0) return set;
        var merged = set.Overrides?.DeepClone() as JsonObject ?? new JsonObject();
        StageSet.MergeOverrides(merged, _planOverrides);
        return set with { Overrides = merged };
    }

    /// <summary>確かめの入力ファイル：~ は家の置き場、相対の名は撮影の置き場（ShotRoot）から。空はそのまま。</summary>
    private static string ResolveInputPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path[2..] : "");
        return Path.IsPathRooted(path) ? path : Path.Combine(ShotRoot, path);
    }

    /// <summary>読み上げの一行の幅（全角は字の大きさ、半角はその 0.55 倍）。</summary>
    private static float MeasureReadingWidth(string text, double size)
    {
        double w = 0;
        foreach (char c in text)
            w += c >= '\u1100' && !(c >= '\uff61' && c <= '\uffdc') ? size : size * 0.55;
        return (float)w;
    }

    /// <summary>ATOI_SWITCH_MAKEUPS の一つ（1 から数える）。読めなければ 0。</summary>
    private static int ParseMakeupIndex(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    /// <summary>ATOI_SWITCH_WIGS の一つ（1 から数える）。読めなければ 0。</summary>
    private static int ParseWigIndex(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;
}
