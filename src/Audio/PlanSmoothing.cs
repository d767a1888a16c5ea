/*
 * Counts the mouth groups in an analysed line: a group is a run of consecutive frames that carry a
 * mouth shape (not silence, not breath, some vowel weight). The plan's smoothing works on these
 * groups, so their count tells how much a change of the analysis removes or adds.
 */
namespace NorroRia.Audio;

/// <summary>口の形の計画をならすときの数え方。</summary>
public static class PlanSmoothing
{
    /// <summary>口のある組（続いた口の形の並び）の数。</summary>
    public static int CountLips(IReadOnlyList<SpeechAnalysis.Frame> frames)
    {
        int groups = 0;
        bool inside = false;
        foreach (var f in frames)
        {
            bool lips = !f.Silence && !f.Breath && f.A + f.I + f.U + f.E + f.O > 0;
            if (lips && !inside) groups++;
            inside = lips;
        }
        return groups;
    }
}
