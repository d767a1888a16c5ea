/*
 * What one pattern component (or a whole recipe run) produced: the flat pieces in order and,
 * when a component also built one, the welded 3D garment.
 */
namespace NorroRia.Pattern;

public sealed record PatternBuildResult(IReadOnlyList<PatternPiece> Pieces)
{
    public WeldedGarment? Garment { get; init; }
}
