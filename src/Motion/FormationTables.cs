/*
 * Looks up fixed position offsets for an arrangement name and a group size of one to three
 * singers, and returns null for anything else so the caller applies its own placement rules. Name
 * lookup is ordinal and case-sensitive. SingerOrder separately lists the singer ids in the order
 * they are placed, and any count other than 1–3 gets the four-id order.
 */
namespace NorroRia.Motion;

/// <summary>
/// Named group-position tables for structured formations.
/// Offsets are (x,y) in stage-widths from the group's center.
///
/// Only counts of one to three singers have an authored table; for four or
/// more singers the caller must fall through to its own per-count rules.
/// </summary>
public static class FormationTables
{
    // ── Table form (authored) ────────────────────────────────────────────
    // Each name maps to three offset sets, indexed by singer count [0]=1
    // singer, [1]=2 singers, [2]=3 singers.
    private static readonly Dictionary<string, (float X, float Y)[][]> Small = new(StringComparer.Ordinal)
    {
        ["line"] = new[]
        {
            new[] { (0f, 0f) },
            new[] { (-0.45f, 0f), (0.45f, 0f) },
            new[] { (-0.9f, 0f), (0f, 0f), (0.9f, 0f) },
        },
        ["v"] = new[]
        {
            new[] { (0f, 0f) },
            new[] { (-0.6f, 0f), (0.6f, 0f) },
            new[] { (-1f, 0.4f), (0f, -0.4f), (1f, 0.4f) },
        },
        ["v_wide"] = new[]
        {
            new[] { (0f, 0f) },
            new[] { (-0.9f, 0f), (0.9f, 0f) },
            new[] { (-1.3f, 0.4f), (0f, -0.4f), (1.3f, 0.4f) },
        },
        ["diamond"] = new[]
        {
            new[] { (0f, 0f) },
            new[] { (-0.6f, 0f), (0.6f, 0f) },
            new[] { (0f, -0.6f), (-0.9f, 0.4f), (0.9f, 0.4f) },
        },
        ["two_rows"] = new[]
        {
            new[] { (0f, 0f) },
            new[] { (-0.6f, 0f), (0.6f, 0f) },
            new[] { (-0.45f, -0.45f), (0.45f, -0.45f), (0f, 0.45f) },
        },
    };

    /// <summary>
    /// Offsets for <paramref name="name"/> with <paramref name="count"/>
    /// singers, or null when there is no table (count &lt; 1, count &gt; 3,
    /// or an unknown name) and the engine must fall through to the
    /// per-count rules.
    /// </summary>
    public static (float X, float Y)[] ForCount(string name, int count)
    {
        // Each name holds exactly three offset sets, so this range check keeps the index below in
        // bounds: count 0 would index -1 and count 4 would index 3.
        if (count < 1 || count > 3)
            return null;
        // Keys match only with exact case, so "V" or "Line" returns null; a null name throws from
        // TryGetValue.
        if (!Small.TryGetValue(name, out var byCount))
            return null;
        // The count maps to a zero-based index, so "v" with 3 singers reads index 2: (-1, 0.4),
        // (0, -0.4), (1, 0.4). The stored array itself is returned, so writes into it change later
        // results.
        return byCount[count - 1];
    }

    /// <summary>
    /// Placement order of the singer ids for a group of
    /// <paramref name="count"/> singers; counts of four or more (and any
    /// other count not listed) use the four-singer order.
    /// </summary>
    public static string[] SingerOrder(int count) => count switch
    {
        1 => new[] { "a1" },
        2 => new[] { "a1", "a2" },
        3 => new[] { "a2", "a1", "a3" },
        _ => new[] { "a2", "a1", "a4", "a3" },
    };
}
