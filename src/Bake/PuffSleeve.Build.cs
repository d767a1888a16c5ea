/*
 * Creates the two puff sleeves of a dress from its cloth sleeves. For each side, the cloth sleeve's
 * seam ring (sleeve points next to the bodice) and cuff ring (the sleeve's open edge) are found and
 * ordered by angle around the sleeve axis. Each grid point of the puff then sits between the cuff
 * point and the seam point of its column (rows run from the cuff at row 0 to the armhole), and each
 * lip point after the grid takes its column's row-0 weights, so Place and Fit rebuild the puff from
 * the cloth in any pose. Triangles close the grid around the sleeve, plus the lip under the cuff
 * row; UVs run around (u) and along (v) the sleeve.
 */
using System.Numerics;

namespace NorroRia.Bake;

public sealed partial class PuffSleeve
{
    /// <summary>列の数と、行の刻み [cm]。</summary>
    const int PuffCols = 24;
    const float RowStepCm = 1.5f;

    /// <summary>
    /// 左右の袖のパフを作る。頂点は first から順に足し、パフを置いた新しい位置の配列を返す。
    /// 袖が 2 本取れなければ、空の配列と理由を返す。
    /// </summary>
    public static (PuffSleeve[] Puffs, float[] Positions) Build(GarmentSimInput input, float[] pos, int first, float puffCm, float gapCm, out string why)
    {
        int n = input.VertexCount;
        var sleeve = new bool[n];
        for (int v = 0; v < n; v++) sleeve[v] = input.TorsoOrSleeveVertex[v] && !input.TorsoVertex[v];
        if (!sleeve.Any(s => s)) { why = "袖の頂点が無い"; return ([], pos); }
        var nb = new HashSet<int>[n];
        for (int v = 0; v < n; v++) nb[v] = [];
        var edgeCount = new Dictionary<(int, int), int>();
        var tris = input.SimIndices;
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                if (a >= n || b >= n) continue;
                nb[a].Add(b); nb[b].Add(a);
                var key = a < b ? (a, b) : (b, a);
                edgeCount[key] = edgeCount.GetValueOrDefault(key) + 1;
            }
        var boundary = new bool[n];
        foreach (var ((a, b), c) in edgeCount)
            if (c == 1) { boundary[a] = true; boundary[b] = true; }
        float cx = 0f;
        int torsoN = 0;
        for (int v = 0; v < n; v++) if (input.TorsoVertex[v]) { cx += pos[v * 3]; torsoN++; }
        cx /= Math.Max(1, torsoN);

        var puffs = new List<PuffSleeve>();
        int next = first;
        foreach (int side in new[] { -1, 1 })
        {
            bool OnSide(int v) => sleeve[v] && (pos[v * 3] - cx) * side > 0;
            int[] seam = Enumerable.Range(0, n).Where(v => OnSide(v) && nb[v].Any(j => input.TorsoVertex[j])).ToArray();
            int[] cuff = Enumerable.Range(0, n).Where(v => OnSide(v) && boundary[v] && !nb[v].Any(j => input.TorsoVertex[j])).ToArray();
            if (seam.Length < 3 || cuff.Length < 3) continue;
            var puff = Create(puffs.Count, side, next, seam, cuff, pos, puffCm, gapCm);
            puffs.Add(puff);
            next += puff.VertexCount;
        }
        if (puffs.Count != 2) { why = $"袖を 2 本取れなかった（{puffs.Count} 本）"; return ([], pos); }
        var outPos = new float[next * 3];
        Array.Copy(pos, outPos, Math.Min(pos.Length, first * 3));
        foreach (var p in puffs) p.Place(pos, outPos, p.First * 3);
        why = "";
        return (puffs.ToArray(), outPos);
    }

    static PuffSleeve Create(int index, int side, int first, int[] seam, int[] cuff, float[] pos, float puffCm, float gapCm)
    {
        static Vector3 P(float[] p, int v) => new(p[v * 3], p[v * 3 + 1], p[v * 3 + 2]);
        var o = seam.Aggregate(Vector3.Zero, (s, v) => s + P(pos, v)) / seam.Length;
        var e = cuff.Aggregate(Vector3.Zero, (s, v) => s + P(pos, v)) / cuff.Length;
        var axis = e - o;
        float length = axis.Length();
        axis = length > 1e-6f ? axis / length : Vector3.UnitX * side;
        // 角度は軸に垂直な面で、上（ワールドの +Y を軸から外した向き）から測る。
        var e1 = Vector3.UnitY - axis * axis.Y;
        e1 = e1.LengthSquared() > 1e-9f ? Vector3.Normalize(e1) : Vector3.UnitZ;
        var e2 = Vector3.Cross(axis, e1);
        float AngleOf(Vector3 p, Vector3 centre)
        {
            var d = p - centre;
            return MathF.Atan2(Vector3.Dot(d, e2), Vector3.Dot(d, e1));
        }
        int Nearest(int[] ring, Vector3 centre, float angle) => ring.OrderBy(v =>
        {
            float d = MathF.Abs(AngleOf(P(pos, v), centre) - angle);
            return MathF.Min(d, 2 * MathF.PI - d);
        }).First();

        int cols = PuffCols;
        int rows = Math.Max(4, (int)MathF.Round(length / RowStepCm) + 1);
        int count = rows * cols;
        var puff = new PuffSleeve(CodeBase + index, side < 0 ? "右袖のパフ" : "左袖のパフ", first, rows, cols, puffCm, gapCm, count + (LipCm > 0f ? cols : 0), seam, cuff);
        for (int c = 0; c < cols; c++)
        {
            float angle = -MathF.PI + 2 * MathF.PI * c / cols;
            puff._theta[c] = MathF.Abs(angle);
            int cv = Nearest(cuff, e, angle), sv = Nearest(seam, o, angle);
            for (int r = 0; r < rows; r++)
            {
                // 行 0 が袖口、最後の行が袖ぐり。
                float t = (float)r / (rows - 1);
                int i = r * cols + c;
                puff._ta[i] = cv; puff._wa[i] = 1f - t;
                puff._tb[i] = sv; puff._wb[i] = t;
                puff._tc[i] = sv; puff._wc[i] = 0f;
            }
            // 格子の後ろの下端の点は行 0（袖口）と同じ重み。
            if (LipCm > 0f) { puff._ta[count + c] = cv; puff._wa[count + c] = 1f; puff._tb[count + c] = sv; puff._tc[count + c] = sv; }
        }
        var triangles = new List<uint>();
        for (int r = 0; r + 1 < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                uint a = (uint)(first + r * cols + c), b = (uint)(first + r * cols + (c + 1) % cols);
                uint cc = (uint)(first + (r + 1) * cols + (c + 1) % cols), d = (uint)(first + (r + 1) * cols + c);
                triangles.AddRange([a, b, cc, a, cc, d]);
            }
        if (LipCm > 0f)
            for (int c = 0; c < cols; c++)
            {
                uint a = (uint)(first + count + c), b = (uint)(first + count + (c + 1) % cols);
                uint cc = (uint)(first + (c + 1) % cols), d = (uint)(first + c);
                triangles.AddRange([a, b, cc, a, cc, d]);
            }
        var uv = new float[puff.VertexCount * 2];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                uv[(r * cols + c) * 2] = (float)c / cols;
                uv[(r * cols + c) * 2 + 1] = (float)r / (rows - 1);
            }
        for (int c = 0; c < puff.VertexCount - count; c++) uv[(count + c) * 2] = (float)c / cols;
        puff.Triangles = [.. triangles];
        puff.Uv = uv;
        // 柄は 10cm ごとに 1 枚：袖ぐりの周の長さで割る。
        float radius = seam.Average(v => { var d = P(pos, v) - o; return (d - axis * Vector3.Dot(d, axis)).Length(); });
        puff.TilesU = MathF.Max(1f, MathF.Round(2 * MathF.PI * radius / 10f));
        puff.LengthCm = length;
        puff.Note = $"{puff.Name} {rows}×{cols}（長さ {length:0.0}cm・ふくらみ {puffCm:0.#}cm）";
        return puff;
    }
}
