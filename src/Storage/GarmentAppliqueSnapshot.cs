/*
 * Converts an applique patch to a snapshot that System.Text.Json can store, and back again.
 * ToSnapshot packs the patch's parallel per-vertex arrays (three anchors, three weights, U and V)
 * into small arrays, one per vertex. It also copies the triangles and the lift values, so later
 * edits to the patch do not reach the snapshot. ToPatch checks that the per-vertex lists all have
 * the same length and unpacks them into fresh parallel arrays for the AppliquePatch constructor.
 */
using System.Text.Json.Serialization;
using NorroRia.Pattern;

namespace NorroRia.Storage;

/// <summary>
/// 当て布を衣装に束縛する情報のスナップショット。
/// 貼り先の三角形と重心座標を残し、保存した衣装を再開するときに当て布を元に戻すために使う。
/// 各欄は省略されても読めるように既定値を持つ。
/// </summary>
public sealed class GarmentAppliqueSnapshot
{
    /// <summary>
    /// Taken from the patch and handed back unchanged when the patch is rebuilt; the error messages
    /// in ToPatch also name the piece by it.
    /// </summary>
    [JsonPropertyName("piece_id")]
    public string PieceId { get; init; } = string.Empty;

    /// <summary>模様テクスチャの id。</summary>
    [JsonPropertyName("texture_id")]
    public string TextureId { get; init; } = string.Empty;

    /// <summary>貼り先パネルの名。</summary>
    [JsonPropertyName("host_panel")]
    public string HostPanel { get; init; } = string.Empty;

    /// <summary>三角形ごとの頂点番号（3 値）。</summary>
    [JsonPropertyName("triangles")]
    public int[][] Triangles { get; init; } = [];

    /// <summary>頂点ごとの貼り先（3 値）。</summary>
    [JsonPropertyName("anchors")]
    public int[][] Anchors { get; init; } = [];

    /// <summary>頂点ごとの重心座標（3 値）。</summary>
    [JsonPropertyName("weights")]
    public double[][] Weights { get; init; } = [];

    /// <summary>頂点ごとの浮かせ量。</summary>
    [JsonPropertyName("lift_m")]
    public double[] LiftM { get; init; } = [];

    /// <summary>頂点ごとの、貼り先パネルでの UV（2 値）。</summary>
    [JsonPropertyName("pattern_uv")]
    public double[][] PatternUv { get; init; } = [];

    /// <summary>当て布テクスチャの作業範囲（uMin, uMax, vMin, vMax）。</summary>
    [JsonPropertyName("uv_bounds")]
    public double[] UvBounds { get; init; } = [];
}

/// <summary>当て布スナップショットと <see cref="AppliquePatch"/> の往復。</summary>
public static class GarmentAppliqueSnapshotIo
{
    public static GarmentAppliqueSnapshot ToSnapshot(
        AppliquePatch patch, string textureId, string hostPanel,
        double uMin, double uMax, double vMin, double vMax)
    {
        // The vertex count comes from PatternU alone, and every other per-vertex array is indexed
        // with the same i, so a shorter one throws IndexOutOfRangeException.
        int count = patch.PatternU.Length;
        var anchors = new int[count][];
        var weights = new double[count][];
        var patternUv = new double[count][];
        for (int i = 0; i < count; i++)
        {
            // For example, a vertex with anchors 10, 11 and 14 becomes [10, 11, 14], with its
            // three weights stored at the same index in weights.
            anchors[i] = [patch.Anchor0[i], patch.Anchor1[i], patch.Anchor2[i]];
            weights[i] = [patch.W0[i], patch.W1[i], patch.W2[i]];
            patternUv[i] = [patch.PatternU[i], patch.PatternV[i]];
        }
        // Each triangle becomes a new three-element array and LiftM is cloned, so the snapshot
        // holds no array shared with the patch; a triangle with fewer than three entries throws.
        return new GarmentAppliqueSnapshot
        {
            PieceId = patch.PieceId,
            TextureId = textureId,
            HostPanel = hostPanel,
            Triangles = patch.Triangles.Select(t => new[] { t[0], t[1], t[2] }).ToArray(),
            Anchors = anchors,
            Weights = weights,
            LiftM = (double[])patch.LiftM.Clone(),
            PatternUv = patternUv,
            UvBounds = [uMin, uMax, vMin, vMax],
        };
    }

    public static AppliquePatch ToPatch(GarmentAppliqueSnapshot snapshot)
    {
        // PatternUv sets the count and the other lists are checked against it, so a mismatched
        // file fails with one message that reports all four lengths.
        int count = snapshot.PatternUv.Length;
        if (snapshot.Anchors.Length != count || snapshot.Weights.Length != count
            || snapshot.LiftM.Length != count)
            throw new InvalidDataException(
                $"当て布 {snapshot.PieceId} の配列長が揃っていません" +
                $"（頂点{count} / 貼り先{snapshot.Anchors.Length} / 重み{snapshot.Weights.Length} / 浮かせ{snapshot.LiftM.Length}）。");

        var anchor0 = new int[count];
        var anchor1 = new int[count];
        var anchor2 = new int[count];
        var w0 = new double[count];
        var w1 = new double[count];
        var w2 = new double[count];
        var u = new double[count];
        var v = new double[count];
        for (int i = 0; i < count; i++)
        {
            var anchors = snapshot.Anchors[i];
            var weights = snapshot.Weights[i];
            // Each vertex must name exactly three anchors and three weights, matching the three
            // parallel arrays they fill.
            if (anchors.Length != 3 || weights.Length != 3)
                throw new InvalidDataException(
                    $"当て布 {snapshot.PieceId} の頂点{i}の貼り先が3つではありません。");
            anchor0[i] = anchors[0]; anchor1[i] = anchors[1]; anchor2[i] = anchors[2];
            w0[i] = weights[0]; w1[i] = weights[1]; w2[i] = weights[2];
            // A stored pair [0.25, 0.75] gives u 0.25 and v 0.75.
            u[i] = snapshot.PatternUv[i][0];
            v[i] = snapshot.PatternUv[i][1];
        }
        // The snapshot's UvBounds are not read here; the last five constructor arguments are the
        // literals 0, then 0, 1, 0, 1.
        return new AppliquePatch(
            snapshot.PieceId,
            snapshot.Triangles.Select(t => new[] { t[0], t[1], t[2] }).ToArray(),
            anchor0, anchor1, anchor2, w0, w1, w2,
            (double[])snapshot.LiftM.Clone(),
            u, v,
            0,
            0, 1, 0, 1);
    }
}
