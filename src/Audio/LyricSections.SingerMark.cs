/*
 * Reads a singer mark of headed lyric text, the part between 〈 and 〉: 全員 gives every singer,
 * otherwise the circled numbers ①–④ (or a1–a4 written out) name the singers in the order written.
 */
using System.Text.RegularExpressions;

namespace NorroRia.Audio;

public static partial class LyricSections
{
    /// <summary>〈…〉の中身を歌い手の列にする（全員は "all"）。分からない印は FormatException。</summary>
    static string[] ParseActor(string mark)
    {
        if (mark.Contains("全員") || mark.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            return new[] { "all" };
        var list = new List<string>();
        foreach (var c in mark)
            if (CircledActors.TryGetValue(c, out var a) && !list.Contains(a)) list.Add(a);
        foreach (Match m in Regex.Matches(mark, @"a[1-4]"))
            if (!list.Contains(m.Value)) list.Add(m.Value);
        if (list.Count == 0) throw new FormatException($"歌い手の印が分からない：{mark}");
        return list.ToArray();
    }
}
