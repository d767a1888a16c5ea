/*
 * Stores and reads the resume file of one post-processing step: the per-frame source hashes the
 * step ran on (entry 0 is the settled shape) and the frames it finished. Begin returns how many
 * leading frames still match the current sources, with their positions; a file for another vertex
 * count or an unreadable file counts as nothing done. Save replaces the file, or drops it when the
 * finished bake is already stored.
 */
namespace NorroRia.Bake;

public static class PostResume
{
    private const int Tag = 0x53455250; // "PRES"

    public static (int Done, float[]? Positions, string Note) Begin(string path, ulong[] hashes, int verts, string postRoot)
    {
        string shown = Path.GetRelativePath(postRoot, path);
        if (!File.Exists(path)) return (0, null, $"控えなし（{shown}）");
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.ReadInt32() != Tag || r.ReadInt32() != verts) return (0, null, $"控えの形が違う（{shown}）");
            ulong[] stored = BakeFile.ReadArray<ulong>(r);
            float[] positions = BakeFile.ReadArray<float>(r);
            int frames = positions.Length / Math.Max(1, verts * 3);
            // 落ち着いた形が違えば、どのフレームも使えない。
            if (stored.Length == 0 || hashes.Length == 0 || stored[0] != hashes[0]) return (0, null, $"元の形が変わった（{shown}）");
            int done = 0;
            while (done < frames && done + 1 < stored.Length && done + 1 < hashes.Length && stored[done + 1] == hashes[done + 1]) done++;
            return done == 0
                ? (0, null, $"最初のフレームから変わった（{shown}）")
                : (done, positions.AsSpan(0, done * verts * 3).ToArray(), $"{done} フレームを控えから写した（{shown}）");
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or InvalidDataException)
        {
            return (0, null, $"控えを読めなかった（{ex.Message}）");
        }
    }

    public static void Save(string path, ulong[] hashes, float[] positions, int verts, string postRoot, string bakePath)
    {
        // 仕上がった焼きがもう置いてあれば、途中の控えはいらない。
        if (File.Exists(bakePath))
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? postRoot);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Tag);
        w.Write(verts);
        BakeFile.WriteArray(w, hashes);
        BakeFile.WriteArray(w, positions);
    }
}
