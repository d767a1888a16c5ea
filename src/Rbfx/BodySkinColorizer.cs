/*
 * Writes the seed a faced body is built from. The skin tone is read from the face picture (the
 * lit mid-tones of its opaque pixels, in linear light) and written as the body's vertex colours,
 * eased from the chin's tone into the body tone down the neck; the captured face shape replaces
 * the face mesh through FaceShapeReplacer; every expression becomes a face_mesh_deltas morph
 * through FaceMorphBuilder; and the head-width scale is recorded. BuildTone lays a makeup setting
 * over the resized face picture so the body takes the made-up tone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Morph;
using NorroRia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Rbfx;

public static class BodySkinColorizer
{
    /// <summary>
    /// TrimPercent：明るさの上下から捨てる割合（％）。Bins：明るさの区分の数。MinAlpha：数える画素の不透明さの下限。
    /// KeepShading：元のシードの頂点色の濃淡を残す。NeckBlendCm：顎の色から体の色へ移す首の長さ。
    /// SmoothPasses：濃淡をならす回数。
    /// </summary>
    public sealed record Options(float TrimPercent, int Bins, float MinAlpha, bool KeepShading, float NeckBlendCm, int SmoothPasses);

    /// <summary>書いたシードと報告、体の肌の色（線形）、顔の形を入れたならその結果。</summary>
    public sealed record Result(string SeedPath, string Note, Vector3 SkinLinear, FaceShapeReplacer.Result? FaceShape = null);

    /// <summary>メイクの設定を顔の絵に重ねた絵（体の色の元）。層が無ければ null。</summary>
    public static Image<Rgba32>? BuildTone(Image<Rgba32> basis, FaceRegionTable table, MakeupSetting setting,
        IReadOnlyDictionary<string, byte[]>? strokes)
    {
        if (setting.Layers.Count == 0) return null;
        var result = MakeupComposer.Compose(basis, table, setting, strokes);
        result.Specular?.Dispose();
        return result.Composite;
    }

    /// <summary>シードを読み、顔の形・表情・肌の色・頭幅を入れて outputSeedPath に書く。</summary>
    public static async Task<Result> WriteColoredSeedAsync(
        string sourceSeedPath, Image<Rgba32> texture, string outputSeedPath, Options options,
        CancellationToken ct, Image<Rgba32>? tone,
        (Vector3[] Original, FaceShapeReplacer.Options Options)? shape,
        List<(string Name, Vector3[] Neutral, Vector3[] Face, FaceMorphBuilder.ExpressionExtras? Extras)> expressions,
        MouthInterior? mouth, float headWidthScale)
    {
        var notes = new List<string>();
        var root = JsonNode.Parse(await File.ReadAllTextAsync(sourceSeedPath, ct))?.AsObject()
                   ?? throw new InvalidDataException("シードを読めない");
        ct.ThrowIfCancellationRequested();

        // 顔の形
        var face = root["face_mesh"] as JsonObject;
        float[]? facePositions = face is null ? null : Floats(face["positions"]);
        int[] faceIndices = face?["indices"] is JsonArray fi
            ? fi.Select(x => (int)x!.GetValue<double>()).ToArray()
            : Enumerable.Range(0, (facePositions?.Length ?? 0) / 3).ToArray();
        FaceShapeReplacer.Result? faceShape = null;
        if (face is not null && facePositions is not null && shape is { } s)
        {
            var normals = Floats(face["normals"]) ?? new float[facePositions.Length];
            var built = FaceShapeReplacer.Build(facePositions, normals, faceIndices, s.Original, s.Options);
            faceShape = built;
            facePositions = built.Positions;
            face["positions"] = Array(built.Positions);
            face["normals"] = Array(built.Normals);
            notes.Add($"顔の形（動いた量 中央 {built.MovedMedianMm:0.0}mm・最大 {built.MovedMaxMm:0.0}mm）");
        }
        ct.ThrowIfCancellationRequested();

        // 表情
        if (facePositions is not null && expressions.Count > 0)
        {
            var morphs = root["morphs"] as JsonArray ?? new JsonArray();
            root["morphs"] = morphs;
            var morphOptions = new FaceMorphBuilder.FaceMorphOptions(DepthScale: shape?.Options.DepthScale ?? 0.9f);
            int made = 0;
            foreach (var (name, neutral, expression, extras) in expressions)
            {
                ct.ThrowIfCancellationRequested();
                var m = FaceMorphBuilder.BuildOnFace(name, neutral, expression, facePositions, faceIndices, morphOptions, extras);
                for (int i = morphs.Count - 1; i >= 0; i--)
                    if (morphs[i]?["name"]?.GetValue<string>() == name) morphs.RemoveAt(i);
                var deltas = new JsonArray();
                foreach (var d in m.FaceMeshDeltas) deltas.Add(new JsonArray(d[0], d[1], d[2]));
                morphs.Add(new JsonObject { ["name"] = name, ["face_mesh_deltas"] = deltas });
                made++;
            }
            notes.Add($"表情 {made}");
        }

        // 肌の色
        var source = tone ?? texture;
        var skin = SkinTone(source, options, 0f, 1f);
        var chin = SkinTone(source, options, 0.8f, 1f);
        if (root["body_mesh"] is JsonObject body && Floats(body["positions"]) is { } bodyPositions)
        {
            int n = bodyPositions.Length / 3;
            var shading = new float[n];
            System.Array.Fill(shading, 1f);
            if (options.KeepShading && Floats(body["colors"]) is { } old && old.Length == n * 3)
            {
                for (int i = 0; i < n; i++) shading[i] = (old[i * 3] + old[i * 3 + 1] + old[i * 3 + 2]) / 3f;
                var mean = shading.Average();
                if (mean > 1e-4f) for (int i = 0; i < n; i++) shading[i] /= mean;
                if (Floats(body["indices"]) is { } idx) Smooth(shading, idx, options.SmoothPasses);
            }
            // The neck eases from the chin's tone at the face's lowest point into the body tone.
            float chinY = facePositions is { Length: > 0 } fp ? Enumerable.Range(0, fp.Length / 3).Min(i => fp[i * 3 + 1]) : float.NaN;
            var colors = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                float t = float.IsNaN(chinY) || options.NeckBlendCm <= 0f ? 0f
                    : Math.Clamp(1f - (chinY - bodyPositions[i * 3 + 1]) / options.NeckBlendCm, 0f, 1f);
                var c = Vector3.Lerp(skin, chin, t) * shading[i];
                colors[i * 3] = c.X; colors[i * 3 + 1] = c.Y; colors[i * 3 + 2] = c.Z;
            }
            body["colors"] = Array(colors);
            notes.Add($"肌の色 ({skin.X:0.000}, {skin.Y:0.000}, {skin.Z:0.000})");
        }

        root["head_width_scale"] = headWidthScale;
        if (mouth is not null) notes.Add("口の中あり");
        ct.ThrowIfCancellationRequested();
        var tmp = AtomicFile.TempPath(outputSeedPath, ".tmp");
        await File.WriteAllTextAsync(tmp, root.ToJsonString(), ct);
        AtomicFile.Commit(tmp, outputSeedPath);
        return new Result(outputSeedPath, string.Join("・", notes), skin, faceShape);
    }

    /// <summary>
    /// 絵の行の範囲 [rowFrom, rowTo)（高さの割合）にある不透明な画素の、明るさの上下を捨てた平均（線形）。
    /// </summary>
    private static Vector3 SkinTone(Image<Rgba32> image, Options options, float rowFrom, float rowTo)
    {
        var bins = Math.Max(1, options.Bins);
        var sums = new Vector3[bins];
        var counts = new int[bins];
        int y0 = (int)(rowFrom * image.Height), y1 = Math.Max(y0 + 1, (int)(rowTo * image.Height));
        for (int y = y0; y < Math.Min(y1, image.Height); y++)
            for (int x = 0; x < image.Width; x++)
            {
                var p = image[x, y];
                if (p.A / 255f <= options.MinAlpha) continue;
                var lin = new Vector3(MakeupComposer.SrgbToLinear(p.R / 255f), MakeupComposer.SrgbToLinear(p.G / 255f),
                    MakeupComposer.SrgbToLinear(p.B / 255f));
                var luma = 0.2126f * lin.X + 0.7152f * lin.Y + 0.0722f * lin.Z;
                var b = Math.Min(bins - 1, (int)(luma * bins));
                sums[b] += lin;
                counts[b]++;
            }
        int total = counts.Sum();
        if (total == 0) return new Vector3(0.6f, 0.45f, 0.38f);
        // Shadows and highlights are trimmed from both ends of the brightness histogram.
        int trim = (int)(total * options.TrimPercent / 100f), low = trim, high = total - trim;
        var sum = Vector3.Zero;
        int seen = 0, used = 0;
        for (int b = 0; b < bins; b++)
        {
            int from = seen, to = seen + counts[b];
            seen = to;
            int keep = Math.Max(0, Math.Min(to, high) - Math.Max(from, low));
            if (keep == 0 || counts[b] == 0) continue;
            sum += sums[b] * (keep / (float)counts[b]);
            used += keep;
        }
        return used > 0 ? sum / used : sums.Aggregate(Vector3.Zero, (a, v) => a + v) / total;
    }

    /// <summary>三角形でつながる頂点どうしで値をならす。</summary>
    private static void Smooth(float[] v, float[] indices, int passes)
    {
        var next = new float[v.Length];
        var count = new int[v.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            System.Array.Copy(v, next, v.Length);
            System.Array.Fill(count, 1);
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = (int)indices[t], b = (int)indices[t + 1], c = (int)indices[t + 2];
                next[a] += v[b] + v[c]; count[a] += 2;
                next[b] += v[a] + v[c]; count[b] += 2;
                next[c] += v[a] + v[b]; count[c] += 2;
            }
            for (int i = 0; i < v.Length; i++) v[i] = next[i] / count[i];
        }
    }

    private static float[]? Floats(JsonNode? node) =>
        node is JsonArray a ? a.Select(x => (float)x!.GetValue<double>()).ToArray() : null;

    private static JsonArray Array(float[] values) => new(values.Select(v => (JsonNode)MathF.Round(v, 6)).ToArray());
}
