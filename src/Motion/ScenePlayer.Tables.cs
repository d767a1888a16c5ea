/*
 * Tab-separated tables of a choreography expansion for the developer's check folder: ChoreoTable
 * lists every block the expansion placed (actor, time, bar and beat, motion, side, the rule that
 * placed it), and ExclusionTable lists the motions it left out with the reason. Each table starts
 * with a header row; numbers are written in the invariant culture.
 */
using System.Globalization;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>展開で置いたブロックの表（1 行目は見出し。時刻の順）。</summary>
    public static List<string> ChoreoTable(ChoreoResult result)
    {
        var inv = CultureInfo.InvariantCulture;
        var rows = new List<string> { "actor\tat_s\tbar\tbeat\tmotion\tside\trule\tevent" };
        foreach (var b in result.Blocks.OrderBy(b => b.At).ThenBy(b => b.ActorId, StringComparer.Ordinal))
            rows.Add(string.Join('\t', b.ActorId, b.At.ToString("0.000", inv),
                b.Bar?.ToString(inv) ?? "", b.Beat?.ToString(inv) ?? "", b.Motion, b.Side ?? "",
                // Rule -2 is a travel move's swing and -1 a hand-placed block, as Describe tells.
                b.Rule >= 0 ? (b.Rule + 1).ToString(inv) : b.Rule == -2 ? "move" : "hand", b.Event));
        return rows;
    }

    /// <summary>展開で外した動きとそのわけの表（1 行目は見出し）。</summary>
    public static List<string> ExclusionTable(ChoreoResult result)
    {
        var rows = new List<string> { "rule\tevent\tmotion\twhy" };
        foreach (var x in result.Excluded ?? [])
            rows.Add(string.Join('\t', x.Rule >= 0 ? (x.Rule + 1).ToString(CultureInfo.InvariantCulture) : "", x.Event, x.Motion,
                x.Why.Replace('\t', ' ').Replace('\n', ' ')));
        return rows;
    }
}
