/*
 * Removes inner cloth layers that show through outer ones in a baked animation by fixing every
 * Step-th frame on its own and then blending the fixes. Apply builds sorted neighbor lists and a
 * hem mask from the triangle list, then runs Work.Frame on the samples in parallel; each thread
 * owns one Work and reuses its buffers. Frame calls View for the four directions in Dirs. View
 * rasterizes depths per cell and calls Push, which feeds Add to accumulate offsets in _d and _w.
 * Frame spreads and applies those offsets and returns the displacement of its least-overlapping
 * pose, which Apply smooths across samples and interpolates into every frame.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace NorroRia.Bake;

/// <summary>
/// 재봉층 겹침 해소: 안쪽 면이 바깥 면을 뚫고 나와 보이는 어긋남을 없앤다.
///
/// 여러 수평 방향(정면·측면·후면)으로 렌더해서 깊이 순서가 뒤집힌 곳을 찾고,
/// 그 면의 정점에 밀림을 준다.
/// </summary>
public static class LayerOrder
{
    /// <summary>픽셀 한 셀(cm). 렌더 해상도이자 판정 단위.</summary>
    const float PixelCm = 1f;

    /// <summary>가림 높이(cm). 한 박음질 코(0.76)보다 넉넉히 크게.</summary>
    const float ReachCm = 4f;

    /// <summary>밀어 올림의 여유(cm). 바닥에 파묻히지 않게.</summary>
    const float DepthCm = 0.8f;

    /// <summary>밀 수 있는 거리(cm).</summary>
    const float MaxMoveCm = 7f;

    /// <summary>
    /// 가림 넓이가 이 값(cm²) 미만인 프레임은 건드리지 않는다.
    /// </summary>
    const float MinAreaCm2 = 60f;

    /// <summary>정면/측면/후면 네 방향, 45° 간격.</summary>
    static readonly (float dx, float dz)[] Dirs =
        { (1, 0), (H, H), (0, 1), (-H, H) };

    /// <summary>적용 여부. 환경 변수가 "0"이면 끈다.</summary>
    public static readonly bool On =
        System.Environment.GetEnvironmentVariable("EVSALIA_SKIRT_LAYERORDER") != "0";

    /// <summary>프레임 사이 정점 궤적을 한 번 섞는 방식[0..6].</summary>
    static readonly float[] Smooth = { .1995f, .1761f, .121f, .0648f, .027f, .0088f, .0022f };

    // 렌더링 규모. 이터레이션당 네 방향 × 한 프레임 깊이 버퍼를 만들므로 전부 병렬.
    const int Rounds = 8;
    /// <summary>
    /// Number of neighbor-averaging passes in Frame, so an offset reaches at most this many edge
    /// rings past the pushed vertices.
    /// </summary>
    const int Spread = 8;
    const int Step = 4;
    /// <summary>
    /// Boundary vertices form ring 1 and each further ring adds their neighbors, so 2 means the
    /// boundary plus one ring.
    /// </summary>
    const int HemRings = 2;
    /// <summary>
    /// 1/√2, which keeps the diagonal entries of Dirs at unit length so View's projections stay in
    /// centimetres.
    /// </summary>
    const float H = 0.70710677f;

    /// <summary>간격(Step)만큼 떨어진 프레임마다 풀고, 사이는 궤적을 보간해 돌린다.</summary>
    public static Result Apply(BakeData cloth, int threads, System.Action? tick = null)
    {
        int n = cloth.Verts;
        int first = cloth.LeadIn;
        // One sample every Step frames from LeadIn, plus one extra clamped to the last frame:
        // Frames 20 and LeadIn 2 give (20-1-2)/4+2 = 6 samples, at frames 2, 6, 10, 14, 18 and 19.
        int ng = (cloth.Frames - 1 - first) / Step + 2;
        var tris = cloth.Indices;
        if (first >= cloth.Frames)
        {
            return new Result(cloth, 0, 0, 0, 0, 0);
        }

        // 인접과 홑변. 연부(겉감+안감 멈춤질)의 이중 변은 홑변으로 안 친다.
        var adj = new HashSet<int>[n];
        for (int i = 0; i < n; i++)
        {
            adj[i] = new HashSet<int>();
        }

        // Counts the triangles using each undirected edge, keyed (smaller, larger) so both
        // windings hit the same entry.
        var edges = new Dictionary<(int, int), int>();
        for (int t = 0; t < tris.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int u = (int)tris[t + k];
                int v = (int)tris[t + (k + 1) % 3];
                adj[u].Add(v);
                adj[v].Add(u);
                var e = u < v ? (u, v) : (v, u);
                edges[e] = edges.TryGetValue(e, out int c) ? c + 1 : 1;
            }
        }

        int[][] nb = new int[n][];
        for (int i = 0; i < n; i++)
        {
            nb[i] = new int[adj[i].Count];
            adj[i].CopyTo(nb[i]);
            System.Array.Sort(nb[i]);
        }

        var hem = new bool[n];
        // An edge used by exactly one triangle lies on an open border, so both its ends are
        // marked; edges shared by two or more triangles, such as doubled stitched seams, are not.
        foreach (var ((u, v), c) in edges)
        {
            if (c == 1)
            {
                hem[u] = hem[v] = true;
            }
        }

        for (int ring = 1; ring < HemRings; ring++)
        {
            // Writes into a copy while reading the old mask, so each pass grows the mask by
            // exactly one ring.
            var freeze = (bool[])hem.Clone();
            for (int i = 0; i < n; i++)
            {
                if (hem[i])
                {
                    foreach (int j in nb[i])
                    {
                        freeze[j] = true;
                    }
                }
            }

            hem = freeze;
        }

        // ── 대표 프레임마다 이터레이션 ──
        var move = new Vector3[ng][];
        double before = 0, after = 0;
        int fixedCount = 0;
        float worst = 0;
        var gate = new object();
        // Each worker gets its own Work and shares only read-only data (hem, tris, nb); totals go
        // through the lock, and each sample writes only its own move slot.
        Parallel.For(0, ng, new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, threads) }, () => new Work(n, hem),
            (g, _, w) =>
            {
                var (xs, xw, xb, xa) = w.Frame(
                    cloth.Frame(System.Math.Min(first + g * Step, cloth.Frames - 1)), tris, nb);
                lock (gate)
                {
                    before += xb;
                    after += xa;
                    // A null move means Frame skipped the sample as under MinAreaCm2; it still
                    // counts toward the before and after averages.
                    if (xs != null)
                    {
                        fixedCount++;
                        worst = System.Math.Max(worst, xw);
                    }
                }

                move[g] = xs;
                tick?.Invoke();
                return w;
            },
            _ => { });
        if (fixedCount == 0)
        {
            return new Result(cloth, ng, 0, 0, before / ng, after / ng);
        }

        // ── 프레임 사이 궤적을 섞고 보간해 더한다 ──
        var pos = (float[])cloth.Positions.Clone();
        // Runs per vertex, so each thread writes only its own vertex's entries in pos; s is a
        // thread-local buffer of that vertex's smoothed per-sample offsets.
        Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, threads) }, () => new Vector3[ng],
            (v, _, s) =>
            {
                bool any = false;
                for (int g = 0; g < ng; g++)
                {
                    var sum = Vector3.Zero;
                    // Convolves 13 neighboring samples with weights Smooth[|o|], which sum to
                    // about 0.9993. Indices past either end clamp to the end sample, and skipped
                    // samples add zero, which damps corrections next to untouched samples.
                    for (int o = 1 - Smooth.Length; o < Smooth.Length; o++)
                    {
                        int q = System.Math.Clamp(g + o, 0, ng - 1);
                        if (move[q] is { } m)
                        {
                            sum += m[v] * Smooth[System.Math.Abs(o)];
                        }
                    }

                    s[g] = sum;
                    any |= sum != Vector3.Zero;
                }

                if (!any)
                {
                    return s;
                }

                // Lead-in frames before first are left unchanged.
                for (int g = first; g < cloth.Frames; g++)
                {
                    // Linear interpolation between samples: with Step 4, frame first+6 gives gi 1
                    // and fr 0.5, halfway between s[1] and s[2].
                    int gi = (g - first) / Step;
                    float fr = (float)((g - first) % Step) / Step;
                    var v2 = s[gi] + (s[System.Math.Min(gi + 1, ng - 1)] - s[gi]) * fr;
                    // Positions are frame-major with xyz interleaved, so vertex v of frame g
                    // starts at (g*n+v)*3.
                    int o = (g * n + v) * 3;
                    pos[o] += v2.X;
                    pos[o + 1] += v2.Y;
                    pos[o + 2] += v2.Z;
                }

                return s;
            },
            _ => { });
        return new Result(cloth with { Positions = pos }, ng, fixedCount, worst, before / ng, after / ng);
    }

    /// <summary>한 프레임의 이터레이션과 그 작업 버퍼.</summary>
    sealed class Work
    {
        /// <summary>
        /// _x is the current pose, _x0 the input pose and _best the least-overlapping pose so far;
        /// _d and _w accumulate pushes, _off and _tmp hold spread offsets, and _u and _z are
        /// per-vertex screen coordinate and depth for the current view.
        /// </summary>
        readonly Vector3[] _x, _x0, _d, _off, _tmp, _best;
        readonly float[] _w, _u, _z;
        /// <summary>
        /// Per-cell buffers that only grow: _nf and _fb hold the nearest and farthest front-facing
        /// depths, _nb and _ff the nearest and farthest back-facing depths, and _nt and _ft the
        /// triangles behind _nb and _fb.
        /// </summary>
        float[] _nb = System.Array.Empty<float>();
        float[] _nf = System.Array.Empty<float>();
        float[] _fb = System.Array.Empty<float>();
        float[] _ff = System.Array.Empty<float>();
        int[] _nt = System.Array.Empty<int>();
        int[] _ft = System.Array.Empty<int>();
        readonly bool[] _hem;

        public Work(int n, bool[] hem)
        {
            _hem = hem;
            _x = new Vector3[n];
            _x0 = new Vector3[n];
            _d = new Vector3[n];
            _off = new Vector3[n];
            _tmp = new Vector3[n];
            _best = new Vector3[n];
            _w = new float[n];
            _u = new float[n];
            _z = new float[n];
        }

        /// <summary>
        /// 여러 방향에서 뒤집힌 면을 찾아 밀어 낸다.
        /// 마지막에는 가림 넓이가 가장 작았던 자세로 돌아간다.
        /// </summary>
        public (Vector3[]? move, float worst, double before, double after) Frame(
            System.ReadOnlySpan<float> xyz, uint[] tris, int[][] nb)
        {
            int n = _x.Length;

            // 측정도 밀림과 같은 해상도로 한다.
            float cell = PixelCm;
            for (int i = 0; i < n; i++)
            {
                _x[i] = _x0[i] = new Vector3(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
            }

            int before = -1, bestNow = int.MaxValue;
            // Measures Rounds+1 times and moves at most Rounds times, so the pose after the last
            // move is still measured.
            for (int it = 0; it <= Rounds; it++)
            {
                // Push adds into _d and _w, so both are cleared before each round's four views.
                System.Array.Clear(_d);
                System.Array.Clear(_w);
                int now = 0;
                foreach (var (dx, dz) in Dirs)
                {
                    now += View(dx, dz, tris);
                }

                if (before < 0)
                {
                    before = now;
                    // The first count is the baseline; a frame whose count times cell is below
                    // MinAreaCm2 (59 against 60, say) returns with no move.
                    if (now * cell < MinAreaCm2)
                    {
                        return (null, 0, now * cell, now * cell);
                    }
                }

                // A strict comparison keeps the earliest of tied poses, and any round that worsens
                // overlap is discarded in the end.
                if (now < bestNow)
                {
                    bestNow = now;
                    System.Array.Copy(_x, _best, n);
                }

                if (now == 0 || it == Rounds)
                {
                    break;
                }

                // (밀림) / (분포). 셀 모서리에서 튀어나온 것은 분모만 채우고 분자에 넣지 않는다.
                for (int i = 0; i < n; i++)
                {
                    // Add weights each push by barycentric share times length, so this averages
                    // pushes and favors strong ones: 1 cm and 3 cm pushes in one direction at full
                    // share give (1+9)/(1+3) = 2.5 cm, not 4.
                    _off[i] = _w[i] > 0 ? _d[i] / _w[i] : Vector3.Zero;
                }

                // 밀림이 있는 곳은 앵커가 되고, 힘이 닿지 않은 곳은 이웃으로 번진다.
                for (int s = 0; s < Spread; s++)
                {
                    // Pushed vertices keep their offset; others take the mean of their neighbors'
                    // offsets from the previous pass, staged in _tmp so one pass reads only old
                    // values, and vertices with no neighbors get zero.
                    for (int i = 0; i < n; i++)
                    {
                        if (_w[i] > 0)
                        {
                            _tmp[i] = _off[i];
                        }
                        else
                        {
                            var sum = Vector3.Zero;
                            foreach (int j in nb[i])
                            {
                                sum += _off[j];
                            }

                            _tmp[i] = nb[i].Length > 0 ? sum / nb[i].Length : Vector3.Zero;
                        }
                    }

                    System.Array.Copy(_tmp, _off, n);
                }

                for (int i = 0; i < n; i++)
                {
                    if (_off[i] == Vector3.Zero)
                    {
                        continue;
                    }

                    _x[i] += _off[i];
                    var delta = _x[i] - _x0[i];
                    float len = delta.Length();
                    // Caps total displacement from the input pose rather than the step: a vertex
                    // 10 cm away is scaled by 0.7 back to 7 cm along the same line.
                    if (len > MaxMoveCm)
                    {
                        _x[i] = _x0[i] + delta * (MaxMoveCm / len);
                    }
                }
            }

            var mv = new Vector3[n];
            float worst = 0;
            for (int i = 0; i < n; i++)
            {
                // The returned move is the displacement of the best pose, not the last one.
                mv[i] = _best[i] - _x0[i];
                worst = System.Math.Max(worst, mv[i].Length());
            }

            return (mv, worst, before * cell, bestNow * cell);
        }

        /// <summary>
        /// 한 방향에서 앞면과 뒷면의 깊이를 래스터해 순서가 뒤집힌 셀을 찾고, 그 면에 밀림을 쓴다.
        /// 깊이 차가 가림 높이(ReachCm)를 넘는 곳은 건드리지 않는다. 반환값은 민 셀의 수.
        /// </summary>
        int View(float dx, float dz, uint[] tris)
        {
            float cell = PixelCm;
            int n = _x.Length;
            // Looks along (dx, 0, dz): u is the horizontal screen axis at right angles to it, Y is
            // vertical, and _z is depth, where larger means farther.
            float u0 = float.MaxValue, u1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                var p = _x[i];
                float u = p.X * -dz + p.Z * dx;
                _u[i] = u;
                _z[i] = p.X * dx + p.Z * dz;
                u0 = System.Math.Min(u0, u);
                u1 = System.Math.Max(u1, u);
                y0 = System.Math.Min(y0, p.Y);
                y1 = System.Math.Max(y1, p.Y);
            }

            // Two spare columns and rows keep every sample inside the grid: an extent of 45.3 cm
            // gives 45 + 2 = 47 columns.
            int w = (int)((u1 - u0) / cell) + 2, h = (int)((y1 - y0) / cell) + 2;
            int cells = w * h;
            if (_nb.Length < cells)
            {
                _nb = new float[cells];
                _nf = new float[cells];
                _fb = new float[cells];
                _ff = new float[cells];
                _nt = new int[cells];
                _ft = new int[cells];
            }

            // Empty buffers start at the extreme float values, so a cell covered by only one kind
            // of face shows a huge gap and fails the ReachCm tests below.
            System.Array.Fill(_nb, float.MaxValue, 0, cells);
            System.Array.Fill(_nf, float.MaxValue, 0, cells);
            System.Array.Fill(_fb, float.MinValue, 0, cells);
            System.Array.Fill(_ff, float.MinValue, 0, cells);

            // 정사영이라 z(카메라 쪽으로 멀어지는 깊이)가 클수록 뒤다.
            for (int t = 0; t < tris.Length; t += 3)
            {
                int a = (int)tris[t], b = (int)tris[t + 1], c = (int)tris[t + 2];
                float ax = (_u[a] - u0) / cell, bx = (_u[b] - u0) / cell, cx = (_u[c] - u0) / cell;
                float ay = (_x[a].Y - y0) / cell, by = (_x[b].Y - y0) / cell, cy = (_x[c].Y - y0) / cell;
                // Twice the signed screen area in cell units; a value near zero means the face is
                // seen edge-on.
                float den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (den is < 1e-6f and > -1e-6f)
                {
                    continue;
                }

                // Samples sit at integer cell coordinates, so the box runs from the ceiling of the
                // minimum to the truncated maximum; a sliver between grid points yields an empty
                // box.
                int ix0 = System.Math.Max(0, (int)System.MathF.Ceiling(System.Math.Min(ax, System.Math.Min(bx, cx))));
                int ix1 = (int)System.Math.Max(ax, System.Math.Max(bx, cx));
                int iy0 = System.Math.Max(0, (int)System.MathF.Ceiling(System.Math.Min(ay, System.Math.Min(by, cy))));
                int iy1 = (int)System.Math.Max(ay, System.Math.Max(by, cy));
                if (ix0 > ix1 || iy0 > iy1)
                {
                    continue;
                }

                var nn = Vector3.Cross(_x[b] - _x[a], _x[c] - _x[a]);
                // Uses only the horizontal part of the normal: a face whose normal points against
                // the view direction faces the viewer.
                bool front = nn.X * dx + nn.Z * dz < 0;
                float za = _z[a], zb = _z[b], zc = _z[c];
                for (int y = iy0; y <= iy1; y++)
                {
                    for (int x = ix0; x <= ix1; x++)
                    {
                        // Barycentric weights of the grid point; a negative weight puts it outside
                        // the triangle.
                        float wa = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / den;
                        float wb = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / den;
                        float wc = 1 - wa - wb;
                        if (wa < 0 || wb < 0 || wc < 0)
                        {
                            continue;
                        }

                        float z = wa * za + wb * zb + wc * zc;
                        int i = y * w + x;
                        if (front)
                        {
                            if (z < _nf[i])
                            {
                                _nf[i] = z;
                            }

                            if (z > _fb[i]) { _fb[i] = z; _ft[i] = t; }
                        }
                        else
                        {
                            if (z < _nb[i]) { _nb[i] = z; _nt[i] = t; }
                            if (z > _ff[i]) { _ff[i] = z; }
                        }
                    }
                }
            }

            int moved = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // 가장 가까운 뒷면이 가장 가까운 앞면보다 앞에 있으면 뒷면을 뒤로, 가장 먼 앞면이
                    // 가장 먼 뒷면보다 뒤에 있으면 앞면을 앞으로 민다.
                    if (_nb[i] < _nf[i] && _nf[i] - _nb[i] <= ReachCm)
                    {
                        // Example: a nearest front face at depth 10 and a nearest back face at 8.5
                        // leave a 1.5 cm gap, within ReachCm, so the back face is pushed 1.5 + 0.8
                        // = 2.3 cm away from the viewer.
                        moved += Push(_nt[i], x, y, u0, y0, tris, new Vector3(dx, 0, dz) * (_nf[i] - _nb[i] + DepthCm));
                    }

                    if (_fb[i] > _ff[i] && _fb[i] - _ff[i] <= ReachCm)
                    {
                        // The mirror case pushes the farthest front face toward the viewer by its
                        // gap plus DepthCm.
                        moved += Push(_ft[i], x, y, u0, y0, tris, new Vector3(-dx, 0, -dz) * (_fb[i] - _ff[i] + DepthCm));
                    }
                }
            }

            // A cell can add up to two, so this counts pushes, and Frame treats the count as an
            // area.
            return moved;
        }

        /// <summary>
        /// 목표 셀을 지나는 한 면의 세 정점에 그 셀에서의 무게중심 좌표만큼 밀림을 나눠 준다.
        /// 밑단(고정된 정점)에 닿은 면은 밀지 않는다.
        /// </summary>
        int Push(int t, int x, int y, float u0, float y0, uint[] tris, Vector3 mv)
        {
            int a = (int)tris[t], b = (int)tris[t + 1], c = (int)tris[t + 2];
            float cell = PixelCm;
            // A face touching a hem vertex is never pushed, so no hem vertex becomes an anchor in
            // Frame.
            if (_hem[a] || _hem[b] || _hem[c])
            {
                return 0;
            }

            // _u and _x have not changed since View rasterized this face, so den equals the
            // nonzero value tested there.
            float ax = (_u[a] - u0) / cell, bx = (_u[b] - u0) / cell, cx = (_u[c] - u0) / cell;
            float ay = (_x[a].Y - y0) / cell, by = (_x[b].Y - y0) / cell, cy = (_x[c].Y - y0) / cell;
            float den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            float wa = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / den;
            float wb = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / den;
            Add(a, wa, mv);
            Add(b, wb, mv);
            Add(c, 1 - wa - wb, mv);
            return 1;
        }

        /// <summary>정점의 예약량. 여러 면이 누르면 강하게 누른 쪽 방향을 따른다(크기는 더하지 않는다).</summary>
        void Add(int i, float b, Vector3 mv)
        {
            // Corner weights of 0.02 or less are dropped, so a cell at a far corner does not drag
            // that vertex.
            if (b <= 0.02f)
            {
                return;
            }

            // The weight grows with both barycentric share and push length, which makes _d / _w in
            // Frame a strength-weighted average instead of a sum.
            float wt = b * mv.Length();
            _d[i] += mv * wt;
            _w[i] += wt;
        }
    }

    /// <param name="Samples">처리한 대표 프레임 수.</param>
    /// <param name="Fixed">실제로 손본 프레임 수.</param>
    /// <param name="WorstCm">어떤 정점이 가장 멀리 밀렸나.</param>
    /// <param name="BeforeCm2">손보기 전 대표 프레임당 가림 넓이(모든 방향 합).</param>
    /// <param name="AfterCm2">손본 뒤의 같은 값.</param>
    public sealed record Result(BakeData Bake, int Samples, int Fixed, float WorstCm, double BeforeCm2, double AfterCm2);
}
