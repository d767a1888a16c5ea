/*
 * Places the parts of a rigid glTF model on the avatar. Each part's vertices are scaled and offset
 * to a landmark anchor, given welded normals, and bound wholly to one bone. The scale factor fit
 * is the head width measured for that bone divided by the model's fit width. One Shell is made per
 * part: the first keeps itemId and later ones become itemId/partName. If the hair spec names a
 * crown part, a hair-hide volume is built from that part's opening.
 */
using System.Numerics;
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 部品ものの模型（item.json の model ＋ model.glb）を、アバターの上に組み付ける。
///
/// 模型は骨格の目印に置き、頭幅に合わせて拡大縮小し、一本の骨に重み 1 で載せる。
/// 髪を隠す部位が指定されていれば、その部位の開口から髪を消す範囲を作る。
/// </summary>
public static class RigidModelBuilder
{
    /// <param name="landmarks">骨格の目印（名前 → 位置 cm）。模型はそのうち model.anchor の位置に置く。</param>
    public static Result Build(string itemId, RigidSpec spec, GlbMesh.Document glb,
        BodySeedSkin.Result seed, IReadOnlyDictionary<string, Vec3> landmarks)
    {
        var ms = spec.Model ?? throw new InvalidDataException($"品目 {itemId} は model.glb を持たない");
        if (glb.Parts.Length == 0) throw new InvalidDataException($"品目 {itemId} の glb に三角形のメッシュが無い");
        if (!seed.BoneIndexByName().TryGetValue(spec.Bone, out int bone))
            throw new InvalidDataException($"骨「{spec.Bone}」がシードに無い");
        if (!landmarks.TryGetValue(ms.Anchor, out var anchor))
            throw new InvalidDataException($"骨格の目印「{ms.Anchor}」が無い（モデルを置けない）");

        double headW = RigLandmarks.HeadWidthCm(seed, bone);
        // Example: a head width of 16 and FitHeadWidthCm 15 give fit ≈ 1.0667; if either value is
        // non-positive, fit falls back to 1.
        double fit = headW > 0 && ms.FitHeadWidthCm > 0 ? headW / ms.FitHeadWidthCm : 1;
        // The offset is scaled by fit too, so it keeps its proportion to the head.
        var anchorCm = new Vector3(
            (float)(anchor.X + ms.OffsetCm[0] * fit),
            (float)(anchor.Y + ms.OffsetCm[1] * fit),
            (float)(anchor.Z + ms.OffsetCm[2] * fit));
        // toCm turns model units into cm and applies fit in one factor.
        float toCm = (float)(ms.UnitsToCm * fit);

        var shells = new List<BodyShellBuilder.Shell>();
        var sb = new System.Text.StringBuilder();
        sb.Append($"{itemId}: glb {glb.Parts.Length} 部位（{string.Join("・", glb.Parts.Select(p => $"{p.Name} {p.VertexCount}点/{p.TriangleCount}△"))}）" +
                  $"・目印 {ms.Anchor} ({anchorCm.X:F2}, {anchorCm.Y:F2}, {anchorCm.Z:F2})・頭幅 {headW:F1}cm×{fit:F3}");
        HairHideVolume? hairHide = null;
        for (int pi = 0; pi < glb.Parts.Length; pi++)
        {
            var part = glb.Parts[pi];
            var rest = new Vec3[part.VertexCount];
            for (int i = 0; i < rest.Length; i++)
            {
                var p = part.Positions[i];
                // Model axes are used unrotated; they are only scaled and translated.
                rest[i] = new Vec3(anchorCm.X + p.X * toCm, anchorCm.Y + p.Y * toCm, anchorCm.Z + p.Z * toCm);
            }
            var idx = (uint[])part.Indices.Clone();
            var nrm = WeldedNormals(rest, idx);
            var bi = new int[rest.Length * 4];
            var bw = new float[rest.Length * 4];
            // Only the first of each vertex's four influence slots is set, to this bone with
            // weight 1; the rest stay at index 0 with weight 0.
            for (int i = 0; i < rest.Length; i++) { bi[i * 4] = bone; bw[i * 4] = 1f; }
            // UVs are flattened to u,v pairs, or left null when the part has none.
            float[]? uv = part.Uv != null ? part.Uv.SelectMany(t => new[] { t.X, t.Y }).ToArray() : null;
            // A per-part material overrides the item material.
            var mat = ms.PartMaterials.GetValueOrDefault(part.Name) ?? spec.Material;
            var id = pi == 0 ? itemId : itemId + "/" + part.Name;
            shells.Add(new BodyShellBuilder.Shell(id, rest, rest, nrm, idx, bi, bw,
                new int[rest.Length],
                Array.Empty<bool>(), Array.Empty<bool>(),
                0, Array.Empty<double>(), 0,
                $"{id}: {part.Name} 頂点 {rest.Length}・三角形 {idx.Length / 3}・骨 {spec.Bone}",
                uv, Material: mat));
            if (spec.Hair is { } h && part.Name == h.CrownPart)
            {
                // 冠の部位の開口から、中の髪を消す範囲を作る
                hairHide = HairHideVolume.FromOpening(itemId, rest, idx, h.MarginCm, h.Mode);
                sb.Append("／").Append(hairHide.Note);
            }
        }
        // Records in the note when the named crown part never appeared.
        if (spec.Hair is { } want && hairHide == null)
            sb.Append($"／**hair.crown_part「{want.CrownPart}」の部位が glb に無い**（中の髪を消さない）");
        return new Result(shells, hairHide, anchorCm, fit, headW, sb.ToString());
    }

    /// <summary>位置が 0.001cm 単位で一致する頂点を、最初に現れた頂点へ寄せる写像。</summary>
    internal static int[] WeldMap(Vec3[] rest)
    {
        var map = new int[rest.Length];
        var seen = new Dictionary<(long, long, long), int>();
        for (int i = 0; i < rest.Length; i++)
        {
            // Positions are rounded to 0.001 cm, so 1.23449 and 1.2346 become keys 1234 and 1235.
            var key = ((long)Math.Round(rest[i].X * 1000), (long)Math.Round(rest[i].Y * 1000), (long)Math.Round(rest[i].Z * 1000));
            // The first index seen for a key becomes the representative for all later matches.
            if (!seen.TryGetValue(key, out int rep)) seen[key] = rep = i;
            map[i] = rep;
        }
        return map;
    }

    /// <summary>同じ位置の頂点を結合して法線を出し、結合した頂点どうしで同じ法線にする。</summary>
    private static Vec3[] WeldedNormals(Vec3[] rest, uint[] indices)
    {
        var map = WeldMap(rest);
        var wIdx = new uint[indices.Length];
        // Remapping the indices makes faces on either side of a UV or material seam share one
        // vertex.
        for (int i = 0; i < indices.Length; i++) wIdx[i] = (uint)map[indices[i]];
        var n = GarmentPenetrationMeter.VertexNormals(rest, wIdx);
        // Each duplicate copies its representative's normal, which removes shading creases along
        // seams.
        for (int i = 0; i < rest.Length; i++) n[i] = n[map[i]];
        return n;
    }


    /// <param name="AnchorCm">部位の pivot を骨格に載せた位置（cm）。</param>
    public sealed record Result(List<BodyShellBuilder.Shell> Shells, HairHideVolume? HairHide,
        Vector3 AnchorCm, double Scale, double HeadWidthCm, string Note);
}
