/*
 * One flat pattern piece: its 3D vertices, triangles, the flattened U/V of each vertex, named
 * vertex runs where it joins other pieces, optional named UV anchors and, for collar pieces, the
 * sector it was cut from.
 */
namespace NorroRia.Pattern;

public sealed record PatternPiece(
    string Id,
    string Label,
    Vec3[] Vertices,
    int[][] Triangles,
    double[] U,
    double[] V,
    IReadOnlyDictionary<string, int[]> Connections,
    IReadOnlyDictionary<string, (double U, double V)>? UvAnchors = null,
    CollarSector? Sector = null);
