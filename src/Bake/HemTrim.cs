/*
 * Builds a flared, wavy ruffle band around each sleeve cuff and appends its vertices, texture
 * coordinates and triangles to a shared mesh. SleeveCuffLoops first walks the triangle list to
 * find open edge chains on sleeve vertices, and pairs each loop point with its neighbours off the
 * edge. Create then samples columns along a loop and fixes the texture coordinates. Finish must be
 * called next: it picks the winding sign, places the band through Frame, builds the triangles and
 * flips their winding if most face inward. Frame can be called again later to re-place the band on
 * new positions, and MaxRootGapCm measures how far the root row sits from the loop.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace NorroRia.Bake;

/// <summary>袖口フリル。輪は袖口の縫い目で、巻き外向きへ開いた帯を波板にし、
/// 付け根を少し輪より奥へ落として帯の根本を隠す。</summary>
public sealed class HemTrim
{
    /// <summary>
    /// Lengths are in cm and FlareDeg is in degrees. The code assumes Rows is at least 2, because
    /// the row fraction divides by Rows - 1.
    /// </summary>
    public sealed record Spec(float WidthCm, float PeriodCm, float AmpCm,
                              float FlareDeg, float RepeatCm = 4f,
                              float StepCm = 0.5f, int Rows = 4,
                              float OverlapCm = 0.5f, float InsetCm = 0.15f);

    /// <summary>
    /// Vertices are stored column by column, so column c, row r is vertex First + c * Rows + r.
    /// </summary>
    public int VertexCount => Cols * Rows;

    public int Code { get; }
    public string Name { get; }
    /// <summary>
    /// Index of the band's first vertex in the shared position array; Frame, the triangles and
    /// MaxRootGapCm all address band vertices from here.
    /// </summary>
    public int First { get; }
    public Spec S { get; }
    /// <summary>輪の周をたどった全長（cm）。模様のリピート数と診断の一行に使う。</summary>
    public float LoopLengthCm { get; }
    /// <summary>焼いた帯の診断の一行（輪の点数・寸法・巻きの向き）。</summary>
    public string Note { get; private set; } = "";
    /// <summary>
    /// Number of sample columns around the loop, summed over every loop edge including the closing
    /// one.
    /// </summary>
    public int Cols { get; }
    public int Rows { get; }
    /// <summary>
    /// Two floats per band vertex, in vertex order: U follows arc length scaled by TilesU, and V is
    /// the row fraction from 0 at the root to 1 at the tip.
    /// </summary>
    public float[] Uv { get; }
    /// <summary>
    /// Arc length divided by RepeatCm, rounded, and at least 1. For example, 18 cm with RepeatCm 4
    /// gives 4.5, which MathF.Round takes to the even value 4.
    /// </summary>
    public float TilesU { get; }

    public uint[] Triangles { get; private set; } = [];

    /// <summary>
    /// Vertex indices of the loop, in walk order.
    /// </summary>
    private readonly int[] _loop;
    /// <summary>
    /// For each loop position, neighbour vertices that are not on any open edge; used to find the
    /// direction from the sleeve toward the edge.
    /// </summary>
    private readonly int[][] _up;
    /// <summary>
    /// For each column, the loop positions (not vertex ids) of its edge's two ends.
    /// </summary>
    private readonly int[] _i0, _i1;
    /// <summary>
    /// _t is the column's fraction along its edge; _s is the arc length from loop start to the
    /// column.
    /// </summary>
    private readonly float[] _t, _s;
    private readonly float _cosF, _sinF;
    /// <summary>
    /// Multiplies the cross product in LoopFrames so the normal points away from the loop's centre;
    /// Finish chooses it.
    /// </summary>
    private float _sign = 1f;

    // Frame が使うフレームの作業域（スレッドごとに使い回す）。
    [ThreadStatic] private static float[]? _ts;

    /// <summary>
    /// Uses the rest pose only to measure edge lengths; no band position is written until Finish.
    /// </summary>
    private HemTrim(int code, string name, int first, int[] loop, int[][] up,
                    float[] apose, Spec spec)
    {
        Code = code; Name = name; First = first; S = spec;
        _loop = loop; _up = up;
        Rows = spec.Rows;
        _cosF = MathF.Cos(spec.FlareDeg * MathF.PI / 180f);
        _sinF = MathF.Sin(spec.FlareDeg * MathF.PI / 180f);

        int L = loop.Length;
        float[] len = new float[L];
        float total = 0f;
        for (int i = 0; i < L; i++) { len[i] = Dist(apose, loop[i], loop[(i + 1) % L]); total += len[i]; }
        LoopLengthCm = total;

        var i0 = new List<int>(); var i1 = new List<int>();
        var tt = new List<float>(); var ss = new List<float>();
        float s = 0f;
        for (int e = 0; e < L; e++)
        {
            // An edge of 1.2 cm with StepCm 0.5 gives ceil(2.4) = 3 columns at t = 0, 1/3 and 2/3.
            // The t = 1 end is the next edge's first column, so no column is repeated around the
            // loop.
            int n = Math.Max(1, (int)MathF.Ceiling(len[e] / spec.StepCm));
            for (int j = 0; j < n; j++)
            {
                i0.Add(e); i1.Add((e + 1) % L);
                tt.Add((float)j / n); ss.Add(s + len[e] * j / n);
            }
            s += len[e];
        }
        _i0 = [.. i0]; _i1 = [.. i1]; _t = [.. tt]; _s = [.. ss];
        Cols = _i0.Length;

        TilesU = MathF.Max(1f, MathF.Round(total / spec.RepeatCm));
        Uv = new float[Cols * Rows * 2];
        for (int c = 0; c < Cols; c++)
            for (int r = 0; r < Rows; r++)
            {
                int p = c * Rows + r;
                // _s stays below total, so U runs over [0, TilesU) and the pattern seam falls at
                // the loop start.
                Uv[p * 2] = _s[c] / total * TilesU;
                Uv[p * 2 + 1] = (float)r / (Rows - 1);
            }
    }

    public static HemTrim Create(int code, string name, int first, int[] loop, int[][] up,
                                 float[] apose, Spec spec)
        => new(code, name, first, loop, up, apose, spec);

    /// <summary>
    /// apose must hold the loop vertices and have room for VertexCount band vertices starting at
    /// First, because Frame writes them there.
    /// </summary>
    public void Finish(float[] apose)
    {
        int L = _loop.Length;
        float cx = 0, cy = 0, cz = 0;
        foreach (int v in _loop) { cx += apose[v * 3]; cy += apose[v * 3 + 1]; cz += apose[v * 3 + 2]; }
        cx /= L; cy /= L; cz /= L;

        // The first frames use sign +1 so the raw cross product can be tested against the
        // centroid.
        float[] fr = new float[L * 9];
        _sign = 1f;
        LoopFrames(apose, fr);

        int outward = 0, inward = 0;
        for (int i = 0; i < L; i++)
        {
            float dx = apose[_loop[i] * 3] - cx;
            float dy = apose[_loop[i] * 3 + 1] - cy;
            float dz = apose[_loop[i] * 3 + 2] - cz;
            // Counts loop points whose normal points away from the centroid; the majority sets
            // _sign, and a tie counts as outward.
            if (fr[i * 9 + 6] * dx + fr[i * 9 + 7] * dy + fr[i * 9 + 8] * dz >= 0f) outward++;
            else inward++;
        }
        _sign = outward >= inward ? 1f : -1f;

        // Frame writes the band into apose, so the triangle normals below are taken from the
        // band's own placed vertices.
        Frame(apose);

        var tris = new List<uint>();
        int rows = Rows;
        for (int c = 0; c < Cols; c++)
            for (int r = 0; r + 1 < rows; r++)
            {
                // The last column joins back to column 0, which closes the band.
                int c1 = (c + 1) % Cols;
                // Each quad between columns c and c1 and rows r and r+1 is split into triangles
                // a-b-d and a-d-e.
                uint a = (uint)(First + c * rows + r), b = (uint)(First + c1 * rows + r),
                     d = (uint)(First + c1 * rows + r + 1), e = (uint)(First + c * rows + r + 1);
                tris.Add(a); tris.Add(b); tris.Add(d); tris.Add(a); tris.Add(d); tris.Add(e);
            }

        LoopFrames(apose, fr);
        int outT = 0, inT = 0;
        for (int t = 0; t < tris.Count; t += 3)
        {
            // Both triangles of a quad start at vertex a, so the column comes from the first index
            // alone.
            int column = ((int)tris[t] - First) / rows;
            int loopEdge = _i0[column];
            TriNormal(apose, tris[t], tris[t + 1], tris[t + 2], out float nx, out float ny, out float nz);
            if (nx * fr[loopEdge * 9 + 6] + ny * fr[loopEdge * 9 + 7]
              + nz * fr[loopEdge * 9 + 8] >= 0f) outT++;
            else inT++;
        }
        var tri = tris.ToArray();
        // If most triangles face against the outward normal, swapping the second and third index
        // flips the winding of every triangle.
        if (inT > outT)
            for (int t = 0; t < tri.Length; t += 3) { (tri[t + 1], tri[t + 2]) = (tri[t + 2], tri[t + 1]); }
        Triangles = tri;

        Note = string.Format(CultureInfo.InvariantCulture,
            "{0}：輪 {1} 点・{2:0.0}cm・帯 {3} 列×{4} 行（幅 {5:0.#}cm・波 {6:0.#}cm 周期・振幅 {7:0.##}cm・開き {8:0}°）・巻き {9}・外向きの符号 {10}",
            Name, L, LoopLengthCm, Cols, Rows, S.WidthCm, S.PeriodCm, S.AmpCm, S.FlareDeg,
            inT > outT ? "逆にした" : "そのまま",
            _sign > 0 ? "+" : "−");
    }

    /// <summary>輪の各点のフレーム（位置・袖から縁への向き・外向きの法線）を fr へ
    /// 9 個ずつ書く。法線には巻き向き _sign を掛ける。</summary>
    private void LoopFrames(float[] pos, float[] fr)
    {
        int L = _loop.Length;
        for (int i = 0; i < L; i++)
        {
            int v = _loop[i] * 3;
            float vx = pos[v], vy = pos[v + 1], vz = pos[v + 2];
            float dx = 0f, dy = 0f, dz = 0f;
            // Sums vectors from each off-edge neighbour to the loop point, giving the direction
            // from the sleeve body toward the edge; it falls back to -Y if the sum is degenerate.
            foreach (int n in _up[i]) { dx += vx - pos[n * 3]; dy += vy - pos[n * 3 + 1]; dz += vz - pos[n * 3 + 2]; }
            float dl = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dl > 1e-6f) { dx /= dl; dy /= dl; dz /= dl; }
            else { dx = 0f; dy = -1f; dz = 0f; }

            int nx1 = _loop[(i + 1) % L] * 3, nx0 = _loop[(i + L - 1) % L] * 3;
            // A central difference between the next and previous loop points gives the tangent,
            // and it wraps at both ends.
            float gx = pos[nx1] - pos[nx0], gy = pos[nx1 + 1] - pos[nx0 + 1], gz = pos[nx1 + 2] - pos[nx0 + 2];
            // The normal is d × g times _sign, which makes it perpendicular to both the edge
            // direction and the loop tangent.
            float sx = (dy * gz - dz * gy) * _sign, sy = (dz * gx - dx * gz) * _sign, sz = (dx * gy - dy * gx) * _sign;
            float sl = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
            if (sl > 1e-6f) { sx /= sl; sy /= sl; sz /= sl; }

            int o = i * 9;
            fr[o] = vx; fr[o + 1] = vy; fr[o + 2] = vz;
            fr[o + 3] = dx; fr[o + 4] = dy; fr[o + 5] = dz;
            fr[o + 6] = sx; fr[o + 7] = sy; fr[o + 8] = sz;
        }
    }

    /// <summary>帯の頂点を pos へ置く。付け根は輪から袖の奥へ OverlapCm・内へ InsetCm
    /// 引き、縁への向きを FlareDeg だけ外へ倒した方向へ幅を伸ばし、周に沿った正弦の
    /// 波を外向きの法線方向へ行ごとに大きくしてつける。</summary>
    public void Frame(float[] pos)
    {
        int L = _loop.Length;
        float[]? fr = _ts;
        // Thread-local scratch buffer, grown to at least L * 9 floats (minimum 1024) and reused
        // across calls.
        if (fr == null || fr.Length < L * 9) { fr = new float[Math.Max(L * 9, 1024)]; _ts = fr; }
        LoopFrames(pos, fr);

        int rows = Rows;
        // The root is pulled back by OverlapCm, so the band is extended by the width plus that
        // overlap.
        float reach = S.WidthCm + S.OverlapCm;
        for (int c = 0; c < Cols; c++)
        {
            int a = _i0[c] * 9, b = _i1[c] * 9;
            // Linear blend between the frames at the two ends of the column's edge.
            float w = _t[c], o = 1f - w;
            float px = fr[a] * o + fr[b] * w, py = fr[a + 1] * o + fr[b + 1] * w, pz = fr[a + 2] * o + fr[b + 2] * w;

            float dx = fr[a + 3] * o + fr[b + 3] * w, dy = fr[a + 4] * o + fr[b + 4] * w, dz = fr[a + 5] * o + fr[b + 5] * w;
            float dl = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dl > 1e-6f) { dx /= dl; dy /= dl; dz /= dl; }

            float sx = fr[a + 6] * o + fr[b + 6] * w, sy = fr[a + 7] * o + fr[b + 7] * w, sz = fr[a + 8] * o + fr[b + 8] * w;
            // Removes the edge-direction component so the normal is perpendicular to d again after
            // blending.
            float dot = sx * dx + sy * dy + sz * dz;
            sx -= dx * dot; sy -= dy * dot; sz -= dz * dot;
            float sl = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
            if (sl > 1e-6f) { sx /= sl; sy /= sl; sz /= sl; }

            // Tilts the edge direction toward the normal by FlareDeg; at 30° this is 0.866 d + 0.5
            // s.
            float ox = dx * _cosF + sx * _sinF, oy = dy * _cosF + sy * _sinF, oz = dz * _cosF + sz * _sinF;
            float bx = px - dx * S.OverlapCm - sx * S.InsetCm;
            float by = py - dy * S.OverlapCm - sy * S.InsetCm;
            float bz = pz - dz * S.OverlapCm - sz * S.InsetCm;
            // The phase comes from arc length. For example, PeriodCm 2 at s = 0.5 gives sin(π/2) =
            // 1, the full crest.
            float wave = MathF.Sin(2f * MathF.PI * _s[c] / S.PeriodCm);

            for (int r = 0; r < rows; r++)
            {
                // k runs from 0 at the root, which has no wave and sits exactly at b, up to 1 at
                // the tip, which gets the full AmpCm.
                float k = (float)r / (rows - 1);
                float amp = S.AmpCm * k * wave;
                float along = k * reach;
                int v = (First + c * rows + r) * 3;
                pos[v] = bx + ox * along + sx * amp;
                pos[v + 1] = by + oy * along + sy * amp;
                pos[v + 2] = bz + oz * along + sz * amp;
            }
        }
    }

    /// <summary>帯の付け根と、輪の上の対応する点との離れの最大値（cm）。</summary>
    public float MaxRootGapCm(float[] pos)
    {
        // With orthonormal frames the gap equals sqrt(OverlapCm² + InsetCm²), about 0.52 cm with
        // the defaults.
        float worst = 0f;
        int rows = Rows;
        for (int c = 0; c < Cols; c++)
        {
            int a = _loop[_i0[c]] * 3, b = _loop[_i1[c]] * 3;
            float w = _t[c], o = 1f - w;
            float bx = pos[a] * o + pos[b] * w;
            float by = pos[a + 1] * o + pos[b + 1] * w;
            float bz = pos[a + 2] * o + pos[b + 2] * w;
            int root = (First + c * rows) * 3;
            float dx = pos[root] - bx, dy = pos[root + 1] - by, dz = pos[root + 2] - bz;
            worst = MathF.Max(worst, MathF.Sqrt(dx * dx + dy * dy + dz * dz));
        }
        return worst;
    }

    /// <summary>袖だけに接する自由縁をたどって閉じた輪（8 点以上）を集め、輪の各点に
    /// 境の上にない隣の点を添えて返す。</summary>
    public static List<(int[] Loop, int[][] Up)> SleeveCuffLoops(uint[] tris, int triCount,
        int vertexCount, bool[] sleeve)
    {
        // Counts how many triangles use each undirected edge, and gathers every vertex's
        // neighbours.
        var edgeUse = new Dictionary<(int, int), int>();
        var nb = new HashSet<int>[vertexCount];
        for (int t = 0; t < triCount * 3; t += 3)
            for (int k = 0; k < 3; k++)
            {
                int a = (int)tris[t + k], b = (int)tris[t + (k + 1) % 3];
                var e = a < b ? (a, b) : (b, a);
                edgeUse[e] = edgeUse.TryGetValue(e, out int u) ? u + 1 : 1;
                (nb[a] ??= []).Add(b);
                (nb[b] ??= []).Add(a);
            }

        // 自由縁の辺のうち、両端が袖のものだけを隣接に入れる。
        var succ = new Dictionary<int, List<int>>();
        var onBoundary = new HashSet<int>();
        foreach (var (e, cnt) in edgeUse)
        {
            // An edge used by exactly one triangle is an open edge.
            if (cnt != 1) continue;
            int a = e.Item1, b = e.Item2;
            // Every vertex on an open edge is recorded, sleeve or not, so that off-edge neighbours
            // can be told apart below.
            onBoundary.Add(a); onBoundary.Add(b);
            if (!sleeve[a] || !sleeve[b]) continue;
            if (!succ.TryGetValue(a, out var sa)) succ[a] = sa = [];
            sa.Add(b);
            if (!succ.TryGetValue(b, out var sb)) succ[b] = sb = [];
            sb.Add(a);
        }

        var used = new HashSet<int>();
        var result = new List<(int[] Loop, int[][] Up)>();
        // Starting points are visited in ascending order, so the loops come out in a fixed order.
        foreach (var start in succ.Keys.OrderBy(x => x))
        {
            // A start needs exactly two sleeve open-edge neighbours.
            if (used.Contains(start) || succ[start].Count != 2) continue;
            var loop = new List<int> { start };
            used.Add(start);
            int prev = -1, cur = start;
            while (true)
            {
                // Takes a neighbour other than the one just left, either unused or the start once
                // the loop has more than two points. The walk stops when no neighbour is left or
                // when it is back at the start.
                int nx = succ[cur].FirstOrDefault(x => x != prev && (!used.Contains(x) || (x == start && loop.Count > 2)), -1);
                if (nx < 0 || nx == start) break;
                // 分岐したら輪としない。
                if (succ[nx].Count != 2) { loop.Clear(); break; }
                loop.Add(nx); used.Add(nx);
                prev = cur; cur = nx;
            }
            // Chains of fewer than 8 points are discarded.
            if (loop.Count < 8) continue;
            // 輪の各点の、境の上にない隣。一つも無い点があれば輪として使わない。
            var up = loop.Select(v => (nb[v] ?? []).Where(x => !onBoundary.Contains(x)).DefaultIfEmpty(-1)
                .Where(x => x >= 0).ToArray()).ToArray();
            if (up.Any(u => u.Length == 0)) continue;
            result.Add((loop.ToArray(), up));
        }
        return result;
    }

    /// <summary>
    /// Straight-line distance between vertices a and b in a packed xyz array.
    /// </summary>
    private static float Dist(float[] p, int a, int b)
    {
        float dx = p[a * 3] - p[b * 3], dy = p[a * 3 + 1] - p[b * 3 + 1], dz = p[a * 3 + 2] - p[b * 3 + 2];
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// An unnormalized cross product (b - a) × (c - a). Its length is twice the triangle's area,
    /// and only its sign against the frame normal is used.
    /// </summary>
    private static void TriNormal(float[] p, uint a, uint b, uint c,
                                  out float nx, out float ny, out float nz)
    {
        float ux = p[b * 3] - p[a * 3], uy = p[b * 3 + 1] - p[a * 3 + 1], uz = p[b * 3 + 2] - p[a * 3 + 2];
        float vx = p[c * 3] - p[a * 3], vy = p[c * 3 + 1] - p[a * 3 + 1], vz = p[c * 3 + 2] - p[a * 3 + 2];
        nx = uy * vz - uz * vy; ny = uz * vx - ux * vz; nz = ux * vy - uy * vx;
    }
}
