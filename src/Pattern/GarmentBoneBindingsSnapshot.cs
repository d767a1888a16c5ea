/*
 * Holds a garment's bone bindings as flat arrays with four bone slots per vertex, and maps them to
 * snake_case JSON names. From fills a snapshot from a body's bone list and a weight-transfer
 * result. IsUsable checks it against the draped mesh and gives the reason for the first failed
 * check. DiffAgainst reports the first structural difference between two snapshots, or else a
 * one-line summary of index mismatches and the largest weight gap.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroRia.Pattern;

/// <summary>
/// 衣服メッシュの各頂点を体の骨に結びつける bone_bindings のスナップショット。
/// 1 頂点あたり 4 本の骨番号と重みを持つ。
/// </summary>
public sealed class GarmentBoneBindingsSnapshot
{
    public const int CurrentSchemaVersion = 1;
    public const string NearestSurfaceMethod = "nearest_surface_barycentric";

    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    [JsonPropertyName("method")] public string Method { get; init; } = NearestSurfaceMethod;
    [JsonPropertyName("body_id")] public string BodyId { get; init; } = string.Empty;
    [JsonPropertyName("target_height_cm")] public float TargetHeightCm { get; init; }
    [JsonPropertyName("bones_per_vertex")] public int BonesPerVertex { get; init; } = 4;
    [JsonPropertyName("vertex_count")] public int VertexCount { get; init; }
    [JsonPropertyName("bone_names")] public string[] BoneNames { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Parallel to BoneNames: entry k is the parent of bone k.
    /// </summary>
    [JsonPropertyName("bone_parents")] public string[] BoneParents { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Vertex v uses slots v*4 to v*4+3, and each slot holds a position in BoneNames; for example,
    /// vertex 2 uses entries 8 to 11.
    /// </summary>
    [JsonPropertyName("indices")] public int[] Indices { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Each weight lines up slot for slot with Indices.
    /// </summary>
    [JsonPropertyName("weights")] public float[] Weights { get; init; } = Array.Empty<float>();
    /// <summary>転写元の体表面までの距離の最大値 (cm)。</summary>
    [JsonPropertyName("max_source_distance_cm")] public float MaxSourceDistanceCm { get; init; }

    /// <summary>体の骨と重み転写の結果からスナップショットを作る。</summary>
    public static GarmentBoneBindingsSnapshot From(BodySeedSkin.Result body, BoneWeightTransfer.Result transfer, string bodyId, float targetHeightCm)
        => new()
        {
            SchemaVersion = CurrentSchemaVersion,
            Method = NearestSurfaceMethod,
            BodyId = bodyId,
            TargetHeightCm = targetHeightCm,
            BonesPerVertex = 4,
            VertexCount = transfer.VertexCount,
            BoneNames = body.Bones.Select(b => b.Name).ToArray(),
            BoneParents = body.Bones.Select(b => b.Parent).ToArray(),
            Indices = transfer.BoneIndices,
            Weights = transfer.BoneWeights,
            MaxSourceDistanceCm = transfer.DistanceCm.Length == 0 ? 0f : (float)transfer.DistanceCm.Max(),
        };

    /// <summary>使えない内容なら、その理由で InvalidDataException を投げる。</summary>
    public void Validate(int expectedVertexCount)
    {
        if (!IsUsable(expectedVertexCount, out string reason)) throw new System.IO.InvalidDataException(reason);
    }

    /// <summary>使える内容かを確かめる。使えなければ reason に理由を入れて false を返す。</summary>
    public bool IsUsable(int expectedVertexCount, out string reason)
    {
        // The checks run in a fixed order and return at the first failure, so reason only ever
        // names one problem.
        if (SchemaVersion != CurrentSchemaVersion)
        {
            reason = $"bone_bindings の版が違う（{SchemaVersion}）"; return false;
        }

        if (BonesPerVertex != 4)
        {
            reason = $"1頂点あたりの骨が4本でない（{BonesPerVertex}）"; return false;
        }

        // 頂点数は使う側の draped_mesh と比べる。
        if (VertexCount != expectedVertexCount)
        {
            reason = $"頂点数が draped_mesh と違う（{VertexCount} 対 {expectedVertexCount}）"; return false;
        }

        // With VertexCount 100, both arrays must hold exactly 400 entries.
        if (Indices.Length != VertexCount * BonesPerVertex || Weights.Length != VertexCount * BonesPerVertex)
        {
            reason = $"配列の長さが頂点数×4と合わない（番号{Indices.Length} 重み{Weights.Length}）"; return false;
        }

        if (BoneNames.Length == 0)
        {
            reason = "bone_names が空"; return false;
        }
        // This runs after the empty check, so every index must fall in the range from 0 up to
        // BoneNames.Length minus one.
        if (Indices.Any(i => i < 0 || i >= BoneNames.Length))
        {
            reason = "bone_names の範囲外を指す骨番号がある"; return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>別のスナップショットと突き合わせ、食い違いを人が読める一行で返す。完全に一致していれば空文字。</summary>
    public string DiffAgainst(GarmentBoneBindingsSnapshot other)
    {
        // Each structural difference returns at once, so any later differences go unreported.
        if (VertexCount != other.VertexCount)
        {
            return $"頂点数が違う（{VertexCount} 対 {other.VertexCount}）";
        }

        // The names are compared in order, because indices refer to positions: the same names in a
        // different order count as a difference.
        if (!BoneNames.AsSpan().SequenceEqual(other.BoneNames))
        {
            return "bone_names が違う";
        }

        if (!BoneParents.AsSpan().SequenceEqual(other.BoneParents))
        {
            return "bone_parents が違う";
        }

        // 骨番号の食い違いは件数、重みの食い違いは最も離れているものを挙げる。
        var maxWeightDiff = 0d;
        // This stays -1 when no weight differs.
        var worstVertex = -1;
        var indexMismatches = 0;
        for (var i = 0; i < Indices.Length; i++)
        {
            if (Indices[i] != other.Indices[i]) { indexMismatches++; }
            var diff = Math.Abs(Weights[i] - other.Weights[i]);
            // The strict comparison keeps the first slot when differences tie; a largest gap at
            // slot 9 reports vertex 9/4 = 2.
            if (diff > maxWeightDiff) { maxWeightDiff = diff; worstVertex = i / BonesPerVertex; }
        }

        // The R format prints the difference so that it reads back as the same value.
        return indexMismatches == 0 && maxWeightDiff == 0
            ? string.Empty
            : $"骨番号の食い違い {indexMismatches}件／重みの差 最大 {maxWeightDiff:R}（頂点{worstVertex}）";
    }

}
