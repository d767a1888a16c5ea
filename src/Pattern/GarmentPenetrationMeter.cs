/*
 * Measures how deep garment vertices sink into a body mesh and turns per-frame measurements into a
 * text report. SignedDistanceCm finds each garment vertex's closest body point through
 * MeshSurfaceGrid and signs that distance with normals from VertexNormals, which GarmentPushOut
 * also reuses. Summarize takes one signed array per frame plus a rest-pose array, drops unsynced
 * frames, and compares every frame against the rest pose so that penetration already present at
 * rest is not blamed on motion.
 */
using System.Text;
namespace NorroRia.Pattern;
public static class GarmentPenetrationMeter
{
    /// <summary>
    /// A vertex counts as penetrating only when its depth below the surface exceeds this many cm: a
    /// signed value of -0.2 is not counted, -0.5 is.
    /// </summary>
    public const double DepthThresholdCm = 0.3;
    /// <summary>
    /// SignedCm holds one signed distance per garment vertex, in the same vertex order as the rest
    /// arrays; frames with Synced false are left out of every statistic.
    /// </summary>
    public sealed record Frame(double TimeSeconds, double[] SignedCm, bool Synced = true);
    // 各頂点について、体の表面（それを載せている三角形）に対する符号付き距離。負=体の中（貫通）。
    public static double[] SignedDistanceCm(System.Collections.Generic.IReadOnlyList<Vec3> bodyVertices,
        uint[] bodyIndices, System.Collections.Generic.IReadOnlyList<Vec3> garment)
    {
        // Reuses the array when the input already is one; otherwise it copies the list so normals
        // and the grid can be built from an array.
        var body = bodyVertices as Vec3[] ?? [.. bodyVertices];
        Vec3[] normals = VertexNormals(body, bodyIndices);
        // 服の頂点は何千点あっても同じ体に当てるのだから、一度だけ索引にして引く
        var grid = new MeshSurfaceGrid(body, bodyIndices);
        var result = new double[garment.Count];
        for (int v = 0; v < garment.Count; v++)
        {
            Vec3 point = garment[v];
            grid.ClosestPoint(point, out int triangle, out Vec3 bary, out double dist);
            // When the grid reports no triangle, the distance is stored as returned, without any
            // sign test.
            if (triangle < 0) { result[v] = dist; continue; }
            // 点は体そのものでは補間できないので、三角形の法線で補間した向きに沿って符号を決める
            Vec3 na = normals[bodyIndices[triangle * 3]], nb = normals[bodyIndices[triangle * 3 + 1]], nc = normals[bodyIndices[triangle * 3 + 2]];
            // bary.X, Y and Z weight the triangle's first, second and third corners, so the normal
            // is blended across the face from the corner normals.
            Vec3 n = new Vec3(na.X * bary.X + nb.X * bary.Y + nc.X * bary.Z,
                              na.Y * bary.X + nb.Y * bary.Y + nc.Y * bary.Z,
                              na.Z * bary.X + nb.Z * bary.Y + nc.Z * bary.Z).Normalized();
            var surface = new Vec3(point.X, point.Y, point.Z); // surfaceは補間済みの値で再計算して方向判定だけに使う
            Vec3 pa = body[bodyIndices[triangle * 3]], pb = body[bodyIndices[triangle * 3 + 1]], pc = body[bodyIndices[triangle * 3 + 2]];
            surface = new Vec3(pa.X * bary.X + pb.X * bary.Y + pc.X * bary.Z,
                               pa.Y * bary.X + pb.Y * bary.Y + pc.Y * bary.Z,
                               pa.Z * bary.X + pb.Z * bary.Y + pc.Z * bary.Z);
            // The magnitude comes from the grid and only the sign comes from this test, so the
            // normal direction, set by triangle winding, decides which side counts as inside.
            result[v] = (point - surface).Dot(n) < 0 ? -dist : dist;
        }
        return result;
    }
    // 頂点法線は結果の受け渡しに使うもので、近さの探索は MeshSurfaceGrid に任せる
    public static Vec3[] VertexNormals(System.Collections.Generic.IReadOnlyList<Vec3> vertices, uint[] indices)
    {
        var normals = new Vec3[vertices.Count];
        // Only complete index triples are read; trailing indices that do not form a triangle are
        // skipped.
        for (int t = 0; t * 3 + 2 < indices.Length; t++)
        {
            Vec3 a = vertices[(int)indices[t * 3]], b = vertices[(int)indices[t * 3 + 1]], c = vertices[(int)indices[t * 3 + 2]];
            // The cross product's direction follows the triangle's winding, so every
            // inside/outside test downstream depends on the body mesh being wound consistently.
            Vec3 n = (b - a).Cross(c - a); // 面積で重みづけ
            foreach (uint k in new[] { indices[t * 3], indices[t * 3 + 1], indices[t * 3 + 2] })
                normals[k] = new Vec3(normals[k].X + n.X, normals[k].Y + n.Y, normals[k].Z + n.Z);
        }
        // Normalizing only after all triangles are summed gives each vertex the direction of the
        // combined normals of every triangle sharing it.
        for (int v = 0; v < normals.Length; v++) normals[v] = normals[v].Normalized();
        return normals;
    }
    public static string Summarize(System.Collections.Generic.IReadOnlyList<Frame> frames, double[] restSigned,
        System.Collections.Generic.IReadOnlyList<Vec3> restVertices, System.Collections.Generic.IReadOnlyList<string> panelOf,
        string title, string baselineLabel = "静止時")
    {
        var sb = new StringBuilder();
        // Unsynced frames are counted before being filtered out so the report can state how many
        // were dropped.
        int unsynced = frames.Count(f => !f.Synced);
        frames = [.. frames.Where(f => f.Synced)];
        if (frames.Count == 0) return $"[貫通] {title}: 使えるフレームが無い（体と衣服の再生がずれたフレームを {unsynced}枚 外した）";
        // restSigned sets the vertex count; frame arrays are read only up to the shorter of that
        // count and their own length.
        int count = restSigned.Length;
        int restPenetrated = restSigned.Count(d => d < -DepthThresholdCm);
        // Deepest rest penetration as a positive depth; if every rest vertex is outside, this is
        // negative and the output clamps it to 0.
        double restDeepest = restSigned.Length == 0 ? 0 : -restSigned.Min();
        sb.AppendLine($"[貫通] {title}：{frames.Count}フレーム（{frames[0].TimeSeconds:F2}〜{frames[^1].TimeSeconds:F2}秒）／" +
            $"{baselineLabel}の貫通 {restPenetrated}点・最深 {Math.Max(restDeepest, 0):F2}cm（**これが基準。増えたぶんが動きのせい**）" +
            (unsynced > 0 ? $"／**体と衣服の再生がずれたフレームを {unsynced}枚 外した**" : ""));
        // 貫通した点の数；最深（体表面の下にどれだけ潜るか）と、その頂点の身体の高さ
        var perFrame = frames.Select(f =>
        {
            // deepest starts at 0, so deepestAt stays -1 when no vertex in the frame is below the
            // surface, and a depth under the threshold can still be the deepest.
            int hit = 0; double deepest = 0; int deepestAt = -1;
            for (int v = 0; v < count && v < f.SignedCm.Length; v++)
            {
                double depth = -f.SignedCm[v];
                if (depth > DepthThresholdCm) hit++;
                if (depth > deepest) { deepest = depth; deepestAt = v; }
            }
            return (f.TimeSeconds, hit, deepest, deepestAt);
        }).ToArray();
        // OrderByDescending is stable, so ties go to the earliest frame.
        var worst = perFrame.OrderByDescending(x => x.deepest).First();
        var busiest = perFrame.OrderByDescending(x => x.hit).First();
        sb.AppendLine($"  最深 {worst.deepest:F2}cm（t={worst.TimeSeconds:F2}秒、頂点{worst.deepestAt}{PanelText(panelOf, worst.deepestAt)}、" +
            $"静止での高さ {(worst.deepestAt < 0 || worst.deepestAt >= restVertices.Count ? 0 : restVertices[worst.deepestAt].Y):F1}cm" +
            $"、{baselineLabel}の深さ {(worst.deepestAt >= 0 ? Math.Max(-restSigned[worst.deepestAt], 0) : 0):F2}cm）" +
            $"／いちばん多いとき {busiest.hit}点（t={busiest.TimeSeconds:F2}秒）");
        // 継続時間。毎フレーム数えるだけでは「一瞬だけ触れる」と「そこに食い込んだまま」が同じに見える
        double penetratedSeconds = 0, longestRun = 0, run = 0;
        // Each interval is credited to the later frame. With times 0, 0.1 and 0.2 and hits in
        // frames 1 and 2, both the total and the longest run are 0.2 s. Hits in frame 0 alone add
        // nothing.
        for (int i = 1; i < perFrame.Length; i++)
        {
            double dt = perFrame[i].TimeSeconds - perFrame[i - 1].TimeSeconds;
            if (perFrame[i].hit > 0) { penetratedSeconds += dt; run += dt; longestRun = Math.Max(longestRun, run); }
            else run = 0;
        }
        sb.AppendLine($"  継続時間: 貫通があった時間の合計 {penetratedSeconds:F2}秒／連続した最長 {longestRun:F2}秒" +
            $"（記録の長さ {frames[^1].TimeSeconds - frames[0].TimeSeconds:F2}秒）");
        // The panel breakdown needs exactly one panel name per vertex and is skipped otherwise.
        if (panelOf.Count == count)
        {
            var hitByPanel = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            var totalByPanel = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // A vertex counts once for its panel if it passed the threshold in any frame, however
            // many frames that was.
            var ever = new bool[count];
            foreach (var f in frames)
                for (int v = 0; v < count && v < f.SignedCm.Length; v++)
                    if (-f.SignedCm[v] > DepthThresholdCm) ever[v] = true;
            for (int v = 0; v < count; v++)
            {
                string name = panelOf[v];
                totalByPanel.TryGetValue(name, out int total); totalByPanel[name] = total + 1;
                if (ever[v])
                {
                    hitByPanel.TryGetValue(name, out int cnt);
                    hitByPanel[name] = cnt + 1;
                }
            }
            sb.AppendLine("  場所（一度でも貫通した頂点）: " + (hitByPanel.Count == 0 ? "なし" :
                string.Join("／", hitByPanel.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}/{totalByPanel[kv.Key]}点"))));
            // 貫通した頂点が、静止時点では身体のどのあたりにあるか（上衣か下衣かを見分ける手がかり）
            int[] penetratedVertices = [.. Enumerable.Range(0, count).Where(v => ever[v])];
            // The position range is printed only when rest positions match the vertex count.
            if (penetratedVertices.Length > 0 && restVertices.Count == count)
                sb.AppendLine($"    高さ {penetratedVertices.Min(v => restVertices[v].Y):F1}〜{penetratedVertices.Max(v => restVertices[v].Y):F1}cm" +
                    $"／X {penetratedVertices.Min(v => restVertices[v].X):F1}〜{penetratedVertices.Max(v => restVertices[v].X):F1}cm（静止時の位置）");
        }
        double restMax = restSigned.Length == 0 ? 0 : restSigned.Max();
        // This is the largest positive distance in any kept frame, read over each full frame array
        // rather than just the first count entries.
        double frameMax = frames.Max(f => f.SignedCm.Max());
        sb.AppendLine($"  離れ（体から浮いた量）: " +
            $"最大 {frameMax:F2}cm（{baselineLabel}は {restMax:F2}cm）" +
            "　※追従していなければここが跳ねる");
        // slipMax starts at 0, so slipAt stays -1 unless some vertex sinks deeper than it did at
        // rest.
        double slipMax = 0; int slipAt = -1; double slipAtTime = 0;
        foreach (var f in frames)
            for (int v = 0; v < count && v < f.SignedCm.Length; v++)
            {
                // Extra depth beyond rest, with rest depth clamped at 0: a rest value of -0.4 and
                // a frame value of -1.0 give 0.6, while a vertex resting 0.5 cm outside
                // contributes its full frame depth.
                double gap = -f.SignedCm[v] - Math.Max(-restSigned[v], 0);
                if (gap > slipMax) { slipMax = gap; slipAt = v; slipAtTime = f.TimeSeconds; }
            }
        sb.AppendLine($"  **{baselineLabel}より増えたぶん**: 最大 {slipMax:F2}cm" +
            (slipAt >= 0 ? $"（t={slipAtTime:F2}秒、頂点{slipAt}{PanelText(panelOf, slipAt)}、静止での高さ {(slipAt < restVertices.Count ? restVertices[slipAt].Y : 0):F1}cm）" : ""));
        var last = perFrame[^1];
        sb.Append($"  記録の最後のフレーム（t={last.TimeSeconds:F2}秒）: {last.hit}点・最深 {last.deepest:F2}cm" +
            $"（{baselineLabel}は {restPenetrated}点・最深 {Math.Max(restDeepest, 0):F2}cm）" +
            "　※戻ったかどうかは、このあと直立へ戻して測る行を見ること");
        return sb.ToString();
    }
    /// <summary>
    /// Returns a separator plus the panel name, or an empty string when the vertex is -1 or outside
    /// the panel list.
    /// </summary>
    static string PanelText(System.Collections.Generic.IReadOnlyList<string> panelOf, int vertex) =>
        vertex >= 0 && vertex < panelOf.Count ? "・" + panelOf[vertex] : string.Empty;
}
