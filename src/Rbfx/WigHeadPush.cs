/*
 * Keeps a wig clear of the head: PushToFiles fingerprints every input into a key, returns the
 * files named in an existing stamp for that key, and otherwise loads the meshes, runs Compute,
 * writes moved parts through WriteGlb and records the outcome in the stamp. The geometry helpers
 * share one HeadSurface passed by ref, holding head triangles in head space with outward normals,
 * a 2-unit grid over them and per-edge rim flags. ToHead and ToGlb map between GLB space and head
 * space, so offsets found against the head are written back in GLB units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using NorroRia.Appearance;
using NorroRia.Pattern;
using NorroRia.Utilities;

namespace NorroRia.Rbfx;

/// <summary>カツラの頂点を頭の面の外へ押し出し、頭へのめり込みを無くす。</summary>
internal static partial class WigHeadPush
{
    /// <summary>押す量が離れ 1cm ごとに減る量。環境変数 EVSALIA_WIG_PUSH_SLOPE で変えられる。</summary>
    private static readonly float Slope = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_WIG_PUSH_SLOPE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var envSlope) && envSlope > 0f ? envSlope : 0.2f;

    private const float NearCm = 3f;
    /// <summary>これより深く頭に入った頂点は押さない。</summary>
    private const float DeepestCm = 2f;

    /// <summary>カツラ 1 つごとの隙間（cm）。</summary>
    private static readonly Dictionary<string, float> GapCmByWig = new(StringComparer.Ordinal)
    {
        ["wig_low_ponytail_headlocal"] = 0.1f,
    };

    /// <summary>カツラ 1 つ当たりの隙間。環境変数 EVSALIA_WIG_PUSH_GAP があれば既定のまま、次がカツラ別、それが無ければ既定。</summary>
    public static float GapCmFor(string glb, float defaultGapCm)
    {
        // A non-empty EVSALIA_WIG_PUSH_GAP makes the caller's gap win over the per-wig table; an
        // unset or empty variable falls through to the table lookup.
        if (Environment.GetEnvironmentVariable("EVSALIA_WIG_PUSH_GAP")?.Length > 0)
        {
            return defaultGapCm;
        }
        return GapCmByWig.TryGetValue(Path.GetFileNameWithoutExtension(glb), out var g) ? g : defaultGapCm;
    }

    /// <summary>
    /// Stamp lines hold bare file names; "-" stands for no file and becomes null, and anything else
    /// is joined to the cache folder.
    /// </summary>
    private static string? Line(string line, ref string dir) => line == "-" ? null : Path.Combine(dir, line);

    /// <summary>押した位置を別の GLB に書き、そのパスと説明を返す。入力が同じなら前に書いたものを使う。</summary>
    public static (string MainGlb, string? BangsGlb, string Note) PushToFiles(
        string glb, string? bangsPath, string seedPath, Matrix4x4 headRest, float scale,
        float gapCm, string? headShapeKey,
        Func<BodySeedSkin.Result> loadSeed, Func<Vector3[]?> faceCorners)
    {
        // The per-wig gap is resolved before hashing, so the key reflects the gap actually used.
        gapCm = GapCmFor(glb, gapCm);
        var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "wig_push");
        Directory.CreateDirectory(dir);
        string key;
        using (var sha = SHA256.Create())
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write("wigpush-v5");
            using (OpSpans.Measure("カツラの中身の指紋"))
            {
                foreach (var path in new[] { glb, bangsPath })
                {
                    if (path != null)
                    {
                        w.Write(Path.GetFileName(path));
                        w.Write(BodySeedCache.FileHash(path));
                    }
                }
            }
            w.Write(scale);
            w.Write(gapCm);
            // The raw slope text is keyed because Slope changes the result without changing any
            // argument.
            w.Write(Environment.GetEnvironmentVariable("EVSALIA_WIG_PUSH_SLOPE") ?? "");
            foreach (var v in new[] { headRest.M11, headRest.M12, headRest.M13, headRest.M21, headRest.M22, headRest.M23, headRest.M31, headRest.M32, headRest.M33, headRest.M41, headRest.M42, headRest.M43 })
            {
                // Rounding to 1/10000 keeps float noise out of the key: 0.99996 gives 9999.6,
                // stored as 10000, the same as 1.0; only the upper 3x3 and the translation row are
                // written.
                w.Write((int)MathF.Round(v * 10000));
            }
            // A supplied head shape key replaces hashing the whole seed file, which is otherwise
            // read in full.
            w.Write(headShapeKey ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(seedPath))));
            w.Flush();
            key = Convert.ToHexString(sha.ComputeHash(ms.ToArray())).Substring(0, 16).ToLowerInvariant();
        }
        var stamp = Path.Combine(dir, key + ".txt");
        if (File.Exists(stamp))
        {
            var previous = File.ReadAllLines(stamp);
            // A stamp is used only if it has all three lines and every named output still exists,
            // since WriteGlb may have deleted older outputs.
            if (previous.Length >= 3 && (previous[0] == "-" || File.Exists(Line(previous[0], ref dir))) && (previous[1] == "-" || File.Exists(Line(previous[1], ref dir))))
            {
                // A first line of "-" means the earlier run moved nothing, so the source wig is
                // handed back.
                return (Line(previous[0], ref dir) ?? glb, Line(previous[1], ref dir), previous[2] + "（作り置き）");
            }
        }
        var body = loadSeed();
        var faces = faceCorners();
        var main = GlbMesh.Load(glb);
        var bangs = bangsPath is null ? null : GlbMesh.Load(bangsPath);
        var result = Compute(main, bangs, body, faces, headRest, scale, gapCm);
        if (!result.Moved)
        {
            // A no-move outcome is stamped too, so the next identical call skips loading and
            // Compute.
            File.WriteAllLines(stamp, new[] { "-", "-", result.Note });
            return (glb, null, result.Note);
        }
        var outMain = WriteGlb(glb, main, result.MainPositions, ref dir);
        var outBangs = bangs is not null && result.BangsPositions is { } b && b.Exists(x => x != null)
            ? WriteGlb(bangsPath!, bangs, b, ref dir)
            : null;
        var note = result.Note + (outBangs is null ? "" : "・前髪のカードも同じ量で押した");
        File.WriteAllLines(stamp, new[] { Path.GetFileName(outMain), outBangs is null ? "-" : Path.GetFileName(outBangs), note });
        return (outMain, outBangs, note);
    }

    /// <summary>
    /// Head-space state shared by Nearest, ToHead and ToGlb; as a struct it is passed by ref so
    /// onRim counts reach the caller.
    /// </summary>
    private struct HeadSurface
    {
        public Vector3 centroid;
        public List<(Vector3 A, Vector3 B, Vector3 C, Vector3 N)> tris;
        public float scale;
        public Matrix4x4 headRest;
        public Matrix4x4 inv;
        public Dictionary<(int, int, int), List<int>> grid;
        public bool[] openEdge;
        /// <summary>
        /// Count of vertices Nearest rejected because their closest point lay on an open edge.
        /// </summary>
        public int onRim;
    }

    private static string WriteGlb(string srcGlb, GlbMesh.Document src, List<Vector3[]?> positions, ref string dir)
    {
        // 押した位置から名前の指紋を作る。同じ位置なら書き直さない。
        var h = 2166136261U;
        foreach (var v in positions)
        {
            if (v != null)
            {
                foreach (var p in v)
                {
                    // Each coordinate is scaled by 100000, rounded, xored in and multiplied, so
                    // positions equal to 1e-5 yield the same file name and reuse the written GLB.
                    h = unchecked((h ^ (uint)(int)MathF.Round(p.X * 100000)) * 16777619U);
                    h = unchecked((h ^ (uint)(int)MathF.Round(p.Y * 100000)) * 16777619U);
                    h = unchecked((h ^ (uint)(int)MathF.Round(p.Z * 100000)) * 16777619U);
                }
            }
        }
        var name = Path.GetFileNameWithoutExtension(srcGlb);
        var outGlb = Path.Combine(dir, $"{name}__push_{h:x8}.glb");
        if (File.Exists(outGlb))
        {
            return outGlb;
        }
        var geoms = new List<GlbMesh.PartGeometry?>();
        for (int p = 0; p < src.Parts.Length; p++)
        {
            // Null positions mark unmoved parts; moved parts keep the source normals, UVs and
            // indices and only take new positions.
            geoms.Add(positions[p] is null ? null : new GlbMesh.PartGeometry(positions[p], src.Parts[p].Normals, src.Parts[p].Uv, src.Parts[p].Indices));
        }
        GlbMesh.WriteWithGeometry(src, outGlb, geoms);
        // 古い分は新しい 8 個だけ残して消す（.mdl も）。
        foreach (var old in new DirectoryInfo(dir).GetFiles($"{name}__push_*.glb").OrderByDescending(f => f.LastWriteTimeUtc).Skip(8))
        {
            // Delete failures are swallowed so pruning never fails the write.
            try { old.Delete(); File.Delete(Path.ChangeExtension(old.FullName, ".mdl")); } catch { }
        }
        return outGlb;
    }

    /// <summary>三角形に法線を付けて足す。重心より外を向く面が半分に満たなければ全部を裏返す。裏返したかを返す。</summary>
    private static bool AddOriented(List<(Vector3, Vector3, Vector3)> src, ref HeadSurface a)
    {
        var tris = new List<(Vector3 A, Vector3 B, Vector3 C, Vector3 N)>();
        int outOnly = 0;
        foreach (var (A, B, C) in src)
        {
            var n = ScalarVector3.Cross(B - A, C - A);
            float len = ScalarVector3.Length(n);
            // Degenerate triangles have no normal and are dropped, so they never enter tris or the
            // grid.
            if (len < 1e-9f)
            {
                continue;
            }
            n *= 1 / len;
            if (ScalarVector3.Dot(n, (A + B + C) * (1f / 3) - a.centroid) > 0)
            {
                outOnly++;
            }
            tris.Add((A, B, C, n));
        }
        bool flip = outOnly * 2 < tris.Count;
        foreach (var (A, B, C, n) in tris)
        {
            a.tris.Add(flip ? (A, B, C, -n) : (A, B, C, n));
        }
        return flip;
    }

    /// <summary>
    /// Coordinates are rounded to 1/1000 so corners of neighbouring triangles that differ only by
    /// float noise share a key; EdgeKey orders the two keys so AB and BA match.
    /// </summary>
    internal static (long, long, long) VertexKey(Vector3 p) => ((long)MathF.Round(p.X * 1000), (long)MathF.Round(p.Y * 1000), (long)MathF.Round(p.Z * 1000));
    internal static ((long, long, long) A, (long, long, long) B) EdgeKey(Vector3 u, Vector3 v)
    {
        var ku = VertexKey(u);
        var kv = VertexKey(v);
        return ku.CompareTo(kv) < 0 ? (ku, kv) : (kv, ku);
    }

    /// <summary>
    /// Floor rather than truncation, so -0.5 with size 2 lands in cell -1, not 0.
    /// </summary>
    internal static (int, int, int) Cell(Vector3 p, float size) => ((int)MathF.Floor(p.X / size), (int)MathF.Floor(p.Y / size), (int)MathF.Floor(p.Z / size));

    /// <summary>GLB の座標を頭の座標に写す（大きさ・Head の静止姿勢・X の符号）。</summary>
    private static Vector3 ToHead(Vector3 v, ref HeadSurface a)
    {
        // Scale first, then the Head rest transform, then mirror X; ToGlb undoes these in reverse
        // order.
        var p = v * a.scale;
        var t = Vector3.Transform(p, a.headRest);
        return t with { X = -t.X };
    }

    /// <summary>書く時はその逆。方向なので位置の移動は掛けずに戻す。</summary>
    private static Vector3 ToGlb(Vector3 dApp, ref HeadSurface a)
    {
        // TransformNormal drops translation, which fits an offset; X is mirrored back before the
        // inverse is applied and scale is divided out last.
        var v = Vector3.TransformNormal(dApp with { X = -dApp.X }, a.inv);
        return v * (1 / a.scale);
    }

    private static bool Nearest(Vector3 p, out float sd, out Vector3 n, ref HeadSurface a)
    {
        sd = 0;
        n = Vector3.Zero;
        // Cells match the 2-unit grid built in Compute, so the 3x3x3 block always finds a triangle
        // closer than 2 units; one 2 to 3 units away is found only if its cells fall in the block.
        var (gx, gy, gz) = Cell(p, 2);
        // Nothing farther than 3 units counts, and best stays -1 when no triangle qualifies.
        float dMax = 3f;
        float d2 = dMax * dMax;
        int best = -1;
        Vector3 bestQ = default;
        for (int x = gx - 1; x <= gx + 1; x++)
        {
            for (int y = gy - 1; y <= gy + 1; y++)
            {
                for (int z = gz - 1; z <= gz + 1; z++)
                {
                    if (!a.grid.TryGetValue((x, y, z), out var cand))
                    {
                        continue;
                    }
                    foreach (var ti in cand)
                    {
                        var q = ClosestOnTriangle(p, a.tris[ti].A, a.tris[ti].B, a.tris[ti].C);
                        float d = ScalarVector3.DistanceSquared(p, q);
                        if (d < d2)
                        {
                            d2 = d;
                            best = ti;
                            bestQ = q;
                        }
                    }
                }
            }
        }
        if (best < 0)
        {
            return false;
        }
        n = a.tris[best].N;
        // Signed distance along the outward normal: negative means the point is inside the head.
        sd = ScalarVector3.Dot(p - bestQ, n);
        var t = a.tris[best];
        // 最近点が開いた辺の上なら、面の縁で取った点なので使わない。
        if ((a.openEdge[best * 3] && OnSegment(bestQ, t.A, t.B)) ||
            (a.openEdge[best * 3 + 1] && OnSegment(bestQ, t.B, t.C)) ||
            (a.openEdge[best * 3 + 2] && OnSegment(bestQ, t.C, t.A)))
        {
            a.onRim++;
            return false;
        }

        return true;
    }

    public sealed record Result(List<Vector3[]?> MainPositions, List<Vector3[]?>? BangsPositions, string Note, bool Moved);
}
