/*
 * One baked garment motion: Frames frames of Verts vertices (x, y, z in centimetres, frame after
 * frame in Positions), the first LeadIn of them the run-up before the motion proper, Dt seconds
 * apart, drawn with the triangle list Indices. Frame gives one frame's slice of Positions.
 */
namespace NorroRia.Bake;

public sealed record BakeData(float[] Positions, int Frames, int LeadIn, int Verts, float Dt, uint[] Indices)
{
    /// <summary>動かない網（位置と三角形）を、frames コマの焼きにする。法線・接線・UV は焼きに入らない。</summary>
    public BakeData(float[] xyz, uint[] indices, float[] normals, float[] tangents, float[] uvs, int leadIn, int frames, float dt)
        : this(xyz, frames, leadIn, xyz.Length / 3, dt, indices) { }

    public int TriangleCount => Indices.Length / 3;

    public Span<float> Frame(int frame) => Positions.AsSpan(frame * Verts * 3, Verts * 3);
}
