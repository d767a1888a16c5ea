/*
 * HemClaim reads the body triangles a garment's cut has taken out of the drawn body: for the
 * triangle indices in [from, to), how many the hem claims (hidden under the cloth) and how many
 * stay drawn inside it. The keys name what was cut: the body, or nothing when no cut was made.
 */
namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>[from, to) の体の三角形のうち、裾が取った数（claim）と描いたまま残る数（inward）。</summary>
    public IReadOnlyDictionary<string, (int claim, int inward)> HemClaim(int from, int to)
    {
        var result = new Dictionary<string, (int claim, int inward)>(StringComparer.Ordinal);
        if (HiddenBodyTriangles is not { } hidden) return result;
        int end = Math.Min(to, hidden.Length), claim = 0, inward = 0;
        for (int i = Math.Max(0, from); i < end; i++)
            if (hidden[i]) claim++; else inward++;
        result["body"] = (claim, inward);
        return result;
    }
}
