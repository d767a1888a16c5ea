/*
 * Fingerprints of baked positions for the resume files of the post passes: ShaderHashes gives one
 * hash of the triangles, then one per frame of the first hashed vertices (stride floats a frame),
 * so a later run can tell from which frame its input changed.
 */
using System.Runtime.InteropServices;

namespace NorroRia.Bake;

public static class Catalog
{
    /// <summary>[0] は三角形、[1 + f] は f コマ目の先頭 hashedVerts 点の位置の指紋（FNV-1a）。</summary>
    public static ulong[] ShaderHashes(ReadOnlySpan<float> positions, int frames, int verts, IReadOnlyList<uint> tris, int hashedVerts, int stride)
    {
        var hashes = new ulong[frames + 1];
        hashes[0] = Fnv(MemoryMarshal.AsBytes(tris.ToArray().AsSpan()));
        for (int f = 0; f < frames; f++)
            hashes[f + 1] = Fnv(MemoryMarshal.AsBytes(positions.Slice(f * stride, Math.Min(hashedVerts, verts) * 3)));
        return hashes;
    }

    static ulong Fnv(ReadOnlySpan<byte> data)
    {
        ulong h = 14695981039346656037UL;
        foreach (byte b in data) { h ^= b; h *= 1099511628211UL; }
        return h;
    }
}
