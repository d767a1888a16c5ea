/*
 * Reads and writes one BakeData as a small binary file: the tag "BAKE", a format version, the
 * frame, lead-in and vertex counts, the frame step, then the positions and the triangle indices,
 * each as a length followed by the raw values.
 */
using System.Runtime.InteropServices;

namespace NorroRia.Bake;

public static class BakeFile
{
    private const int Tag = 0x454B4142; // "BAKE"
    private const int Version = 1;

    public static void Write(string path, BakeData bake)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Tag);
        w.Write(Version);
        w.Write(bake.Frames);
        w.Write(bake.LeadIn);
        w.Write(bake.Verts);
        w.Write(bake.Dt);
        WriteArray(w, bake.Positions);
        WriteArray(w, bake.Indices);
    }

    public static BakeData Read(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.ReadInt32() != Tag) throw new InvalidDataException("焼いた服のファイルではありません: " + path);
        int version = r.ReadInt32();
        if (version != Version) throw new InvalidDataException($"焼いた服のファイルの版が違います（{version}）: " + path);
        int frames = r.ReadInt32(), leadIn = r.ReadInt32(), verts = r.ReadInt32();
        float dt = r.ReadSingle();
        float[] positions = ReadArray<float>(r);
        uint[] indices = ReadArray<uint>(r);
        if (positions.Length != frames * verts * 3)
            throw new InvalidDataException($"焼いた服の点の数が合いません（{positions.Length} ≠ {frames}×{verts}×3）: " + path);
        return new BakeData(positions, frames, leadIn, verts, dt, indices);
    }

    internal static void WriteArray<T>(BinaryWriter w, T[] values) where T : unmanaged
    {
        w.Write(values.Length);
        w.Write(MemoryMarshal.AsBytes(values.AsSpan()));
    }

    internal static T[] ReadArray<T>(BinaryReader r) where T : unmanaged
    {
        int n = r.ReadInt32();
        var values = new T[n];
        var bytes = MemoryMarshal.AsBytes(values.AsSpan());
        if (r.Read(bytes) != bytes.Length) throw new EndOfStreamException();
        return values;
    }
}
