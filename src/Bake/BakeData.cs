/*
 * One baked garment motion: Frames frames of Verts vertices (x, y, z in centimetres, frame after
 * frame in Positions), the first LeadIn of them the run-up before the motion proper, Dt seconds
 * apart, drawn with the triangle list Indices. Frame gives one frame's slice of Positions.
 */
namespace NorroRia.Bake;

public sealed record BakeData(float[] Positions, int Frames, int LeadIn, int Verts, float Dt, uint[] Indices)
{
    public int TriangleCount => Indices.Length / 3;

    public Span<float> Frame(int frame) => Positions.AsSpan(frame * Verts * 3, Verts * 3);
}
