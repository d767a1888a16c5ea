/*
 * Copies a skirt bake and, frame by frame, moves its vertices relative to the matching top bake's
 * surface. Apply builds a sorted, deduplicated edge list and a used-vertex mask once, then runs
 * frames in parallel, with each worker thread reusing one Work instance. Work.Frame buckets the
 * top frame's triangles into height bands and angular sectors around each band's centroid axis. It
 * then casts horizontal rays from skirt vertices, edge samples and triangle centres, collecting
 * per-vertex offsets over several rounds. A final round restores any sample still caught, and
 * per-frame counts are merged under a lock into the Result.
 */
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>
/// Pushes skirt bake vertices that lie just inside the top (bodice) bake
/// outward, radially away from a per-band axis of the bodice, until they sit
/// <see cref="DepthCm"/> outside its surface.
/// </summary>
public static class OuterLayerTuck
{
    /// <summary>Points deeper than this behind the bodice are left alone.</summary>
    private const float BehindCm = 3.0f;

    /// <summary>Clearance just outside the bodice.</summary>
    private const float DepthCm = 0.5f;
    /// <summary>
    /// Cap on a vertex's total travel from its input position, summed over all rounds of one frame.
    /// </summary>
    private const float MaxMoveCm = 4.0f;

    /// <summary>Height of one band of the bodice.</summary>
    private const float BandCm = 2.0f;

    /// <summary>How far below the bodice's lowest point samples are still considered.</summary>
    private const float BelowHemCm = 0.3f;
    /// <summary>How far above the bodice's lowest point samples are still considered.</summary>
    private const float AboveHemCm = 26.0f;

    /// <summary>Samples this close to a band's axis have no usable ray direction.</summary>
    private const float MinAxisCm = 3.0f;

    /// <summary>A point this close behind the surface, or in front of it, counts as cleared.</summary>
    private const float SkinCm = 0.02f;

    /// <summary>Push rounds per frame; one more round reverts what is still inside.</summary>
    private const int Rounds = 8;

    /// <summary>Angular cells per band.</summary>
    private const int Sectors = 72;

    /// <summary>
    /// Enabled unless the variable is exactly "0", so leaving it unset means on.
    /// </summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("ATOI_TUCK_OUTERLAYER") != "0";

    /// <summary>Returns a copy of the skirt bake with its vertices pushed out of the
    /// top bake, plus how many vertex moves and reverts were made, on how many
    /// frames, and the largest move. <paramref name="top"/> is never modified.
    /// <paramref name="tick"/> is called once per frame processed, for the caller's
    /// progress indicator.</summary>
    public static Result Apply(BakeData skirt, BakeData top, int threads = 0, Action? tick = null)
    {
        // Positions are frame-major with n vertices of xyz per frame, so frame f occupies floats
        // f*n*3 up to (f+1)*n*3. Only this copy is ever written.
        var pos = (float[])skirt.Positions.Clone();
        int n = skirt.Verts;
        var tris = skirt.Indices;

        // Each undirected edge is stored once as (smaller, larger) index, so an edge shared by two
        // triangles is sampled once per round.
        var seen = new HashSet<(int, int)>();
        for (int t = 0; t < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                seen.Add(a < b ? (a, b) : (b, a));
            }
        var edgeList = new (int A, int B)[seen.Count];
        seen.CopyTo(edgeList);
        // HashSet order is unspecified, and each frame projects its work
        // vertices sequentially — reruns must reproduce the same bake.
        Array.Sort(edgeList);

        // Vertices that no triangle references are never sampled as points.
        var used = new bool[n];
        foreach (uint i in tris) used[(int)i] = true;

        long moved = 0, reverted = 0;
        int touched = 0;
        float worst = 0;
        var gate = new object();

        // Zero or a negative count means automatic: the processor count clamped to the range 1 to
        // 8.
        threads = threads > 0 ? threads : Math.Max(1, Math.Min(8, Environment.ProcessorCount));
        // localInit gives each worker thread its own Work, sized for n vertices, three samples per
        // edge and one centre per triangle. Frames write disjoint slices of pos, so only the
        // totals need the lock.
        Parallel.For(0, skirt.Frames, new ParallelOptions { MaxDegreeOfParallelism = threads },
            () => new Work(n, edgeList.Length * 3, tris.Length / 3), (f, _, w) =>
            {
                // When the top bake has fewer frames than the skirt, its last frame is reused for
                // the remaining skirt frames.
                var (m, r, worstF) = w.Frame(top.Frame(Math.Min(f, top.Frames - 1)), top.Indices,
                    pos.AsSpan(f * n * 3, n * 3), tris, edgeList, used);
                // touched counts frames with at least one moved vertex; a frame with only reverts
                // adds to reverted but not to touched.
                if (m > 0 || r > 0)
                    lock (gate) { moved += m; reverted += r; if (m > 0)
                    touched++; worst = Math.Max(worst, worstF); }
                // Once per frame, for the caller's progress indicator.
                tick?.Invoke();
                return w;
            }, _ => { });

        // The with-expression keeps every other field of the skirt bake, and touched fills the
        // Result's Frames slot.
        return new Result(skirt with { Positions = pos }, moved, reverted, touched, worst);
    }

    /// <summary>Per-frame working set, reused across frames on one worker thread.</summary>
    private sealed class Work(int n, int edgeSamples, int nt)
    {
        /// <summary>
        /// _x is the working position, _x0 the input position, and _d the offset chosen this round
        /// for each vertex, with _best holding its length.
        /// </summary>
        private readonly Vector3[] _x = new Vector3[n], _x0 = new Vector3[n], _d = new Vector3[n];
        private readonly float[] _best = new float[n];
        // Lowest y of the top bake in the current frame.
        private float _y0;
        private int _bands;
        /// <summary>
        /// Stamps: _chg records a vertex's last move, and _okV/_okE/_okT record when a sample last
        /// tested clear. Starting clears at -2 and moves at -1 makes every sample due on the first
        /// round.
        /// </summary>
        private readonly int[] _chg = new int[n], _okV = new int[n],
            _okE = new int[edgeSamples], _okT = new int[nt];
        /// <summary>
        /// Current round stamp, equal to round*2. A move in that round is stamped _now+1, which
        /// exceeds the clear stamp given in the same round, so samples touching the moved vertex
        /// are rechecked next round.
        /// </summary>
        private int _now;
        /// <summary>
        /// _q holds the top frame's positions, _ax/_az hold each band's centroid axis in x and z,
        /// and _bins lists top triangles per cell at index band*Sectors+sector.
        /// </summary>
        private Vector3[] _q = [];
        private float[] _ax = [], _az = [];
        private int[] _cnt = [];
        private readonly List<List<int>> _bins = [];
        private uint[] _topTris = [];

        public (int Moved, int Reverted, float WorstCm) Frame(ReadOnlySpan<float> top, uint[] topTris,
            Span<float> skirt, uint[] tris, (int A, int B)[] edges, bool[] used)
        {
            int n = _x.Length;
            for (int v = 0; v < n; v++)
                _x[v] = _x0[v] = new(skirt[v * 3], skirt[v * 3 + 1], skirt[v * 3 + 2]);
            // The band axes and bins must be rebuilt from this frame's top positions before any
            // sampling.
            Build(top, topTris);
            int reverted = 0;
            Array.Fill(_chg, -1); Array.Fill(_okV, -2); Array.Fill(_okE, -2); Array.Fill(_okT, -2);

            // Rounds 0 to Rounds-1 push; the extra round numbered Rounds only reverts.
            for (int round = 0; round <= Rounds; round++)
            {
                bool back = round == Rounds;
                Array.Clear(_d); Array.Clear(_best);
                _now = round * 2;
                int still = 0;
                Span<int> id = stackalloc int[3];
                Span<float> w = stackalloc float[3];

                // Vertices, edge samples and triangle centres are only sampled again
                // once one of their vertices has moved since they were last cleared.
                for (int v = 0; v < n; v++)
                    if (used[v] && _okV[v] <= _chg[v])
                    {
                        id[0] = v; w[0] = 1;
                        // Sample returns 0 for a clear point, which stamps it as clear; a return
                        // of 1 counts it as still caught.
                        if (Sample(id[..1], w[..1], back) == 0) _okV[v] = _now;
                        else still++;
                    }
                for (int e = 0; e < edges.Length; e++)
                {
                    var (a, b) = edges[e];
                    // An edge is skipped only when all three of its samples have been clear since
                    // the later move of its endpoints, or when it lies wholly outside the hem
                    // band.
                    int latest = Math.Max(_chg[a], _chg[b]);
                    int e3 = e * 3;
                    if (_okE[e3] > latest && _okE[e3 + 1] > latest && _okE[e3 + 2] > latest
                        || OutOfBand(_x[a].Y, _x[b].Y)) continue;
                    id[0] = a; id[1] = b;
                    for (int k2 = 1; k2 <= 3; k2++)
                    {
                        if (_okE[e3 + k2 - 1] > Math.Max(_chg[a], _chg[b])) continue;
                        // The three samples sit at 1/4, 1/2 and 3/4 along the edge; k2=1 puts
                        // weight 0.25 on a and 0.75 on b.
                        w[0] = k2 / 4f; w[1] = 1 - k2 / 4f;
                        if (Sample(id[..2], w[..2], back) == 0) _okE[e3 + k2 - 1] = _now;
                        else still++;
                    }
                }
                for (int t = 0; t < tris.Length; t += 3)
                {
                    id[0] = (int)tris[t]; id[1] = (int)tris[t + 1]; id[2] = (int)tris[t + 2];
                    if (_okT[t / 3] > Math.Max(_chg[id[0]], Math.Max(_chg[id[1]], _chg[id[2]]))
                        || OutOfBand(Math.Min(_x[id[0]].Y, Math.Min(_x[id[1]].Y, _x[id[2]].Y)),
                                     Math.Max(_x[id[0]].Y, Math.Max(_x[id[1]].Y, _x[id[2]].Y))))
                        continue;
                    w[0] = w[1] = w[2] = 1f / 3;
                    if (Sample(id, w, back) == 0) _okT[t / 3] = _now;
                    else still++;
                }

                // On the revert round, still counts the samples whose vertices were restored, and
                // no push is applied.
                if (back) { reverted = still; break; }
                // Every sample tested clear, so later rounds would find nothing to do.
                if (still == 0) break;
                for (int v = 0; v < n; v++)
                {
                    // Only vertices that received an offset this round move. The largest offset
                    // proposed by any sample wins; offsets are not summed.
                    if (_best[v] <= 0) continue;
                    _x[v] += _d[v];
                    _chg[v] = _now + 1;
                    // Total travel from the input position is capped at MaxMoveCm.
                    Vector3 rel = _x[v] - _x0[v];
                    float m = rel.Length();
                    // For example, a vertex already 3.5 cm from its input that takes a 1 cm push
                    // ends about 4.5 cm out, and is scaled back to 4 cm along its total
                    // displacement.
                    if (m > MaxMoveCm) _x[v] = _x0[v] + rel * (MaxMoveCm / m);
                }
            }

            int movedN = 0;
            float worst = 0;
            for (int v = 0; v < n; v++)
            {
                Vector3 dX = _x[v] - _x0[v];
                float len = dX.Length();
                // Displacements of 0.01 cm or less, including reverted vertices, are neither
                // counted nor written, so the slice keeps its input values there.
                if (len <= 0.01f) continue;
                movedN++; worst = Math.Max(worst, len);
                skirt[v * 3] = _x[v].X;
                skirt[v * 3 + 1] = _x[v].Y;
                skirt[v * 3 + 2] = _x[v].Z;
            }
            return (movedN, reverted, worst);
        }

        /// <summary>True when the span between <paramref name="a"/> and <paramref name="b"/>
        /// lies wholly below or wholly above the band around the bodice's lowest point.</summary>
        private bool OutOfBand(float a, float b) =>
            Math.Max(a, b) <= _y0 - BelowHemCm || Math.Min(a, b) >= _y0 + AboveHemCm;

        /// <summary>Sample <c>Σ w·x</c> (a vertex for a point, a barycentre for a
        /// triangle). If it lies between <see cref="SkinCm"/> and <see cref="BehindCm"/>
        /// behind the bodice along its radial ray, record the outward offset (or, on the
        /// last round, revert its vertices) and return 1; otherwise return 0.</summary>
        private int Sample(ReadOnlySpan<int> ids, ReadOnlySpan<float> w, bool back)
        {
            Vector3 s = default;
            float l2 = 0;
            for (int i = 0; i < ids.Length; i++) { s += _x[ids[i]] * w[i]; l2 += w[i] * w[i]; }
            // Only samples strictly between BelowHemCm under and AboveHemCm over the bodice's
            // lowest y are tested.
            if (s.Y <= _y0 - BelowHemCm || s.Y >= _y0 + AboveHemCm) return 0;
            // The band index comes from height above _y0; for example, 5.1 cm up gives band 2.
            // Samples below _y0 clamp to band 0.
            int b = Math.Clamp((int)((s.Y - _y0) / BandCm), 0, _bands - 1);

            float dx = s.X - _ax[b], dz = s.Z - _az[b];
            float rr = MathF.Sqrt(dx * dx + dz * dz);
            // u is the unit horizontal direction from the band axis to the sample, and it serves
            // as the ray direction.
            if (rr <= MinAxisCm) return 0;
            var u = new Vector3(dx / rr, 0, dz / rr);
            float top = float.MinValue;
            // Möller–Trumbore test of the ray from s along u against the triangle (q0, q0+p,
            // q0+e). Here bu and bv are barycentric weights on p and e, and z is the signed
            // distance along u from s to the hit. Only triangles binned in the sample's own band
            // and sector are tried.
            foreach (int t in _bins[b * Sectors + Sector(dx, dz)])
            {
                Vector3 q0 = _q[(int)_topTris[t * 3]];
                Vector3 p = _q[(int)_topTris[t * 3 + 1]] - q0, e = _q[(int)_topTris[t * 3 + 2]] - q0;
                Vector3 h = Vector3.Cross(u, e);
                float det = Vector3.Dot(p, h);
                if (MathF.Abs(det) <= 1e-9f) continue;
                float inv = 1 / det;
                Vector3 st = s - q0;
                float bu = Vector3.Dot(st, h) * inv;
                if (bu < 0 || bu > 1) continue;
                Vector3 k = Vector3.Cross(st, p);
                float bv = Vector3.Dot(u, k) * inv;
                if (bv < 0 || bu + bv > 1) continue;
                float z = Vector3.Dot(e, k) * inv;
                // Hits on the far side of the axis are ignored.
                if (z <= -rr) continue;
                top = Math.Max(top, z);
                // Already on or outside the surface.
                if (top >= -SkinCm) return 0;
            }
            // No hit, or too deep behind the surface to be pulled out.
            if (top <= -BehindCm) return 0;
            // A sample reaching here has a largest hit distance between -BehindCm and -SkinCm.
            if (back)
            {
                // Every vertex of the sample is restored to its input position and stamped as
                // changed, so neighbouring samples are tested again.
                foreach (int i in ids) { _x[i] = _x0[i]; _chg[i] = _now + 1; }
                return 1;
            }
            // For example, top = -1.2 gives move = 1.7, applied along -u.
            float move = -top + DepthCm;
            for (int i = 0; i < ids.Length; i++)
            {
                // Dividing by the sum of squared weights makes the weighted sum of vertex offsets
                // equal move. At a quarter point (w 0.25 and 0.75, sum 0.625) the vertices get
                // 0.4·move and 1.2·move, and 0.25·0.4 + 0.75·1.2 = 1. A centroid gives each vertex
                // exactly move.
                float m = move * w[i] / l2;
                if (m > _best[ids[i]])
                {
                    _best[ids[i]] = m;
                    _d[ids[i]] = -u * m;
                }
            }
            return 1;
        }

        /// <summary>Angular cell of a direction in the horizontal plane.</summary>
        private static int Sector(float x, float z) =>
            Math.Clamp((int)((MathF.Atan2(z, x) + MathF.PI) / MathF.Tau * Sectors), 0, Sectors - 1);

        /// <summary>
        /// Loads the top frame into _q, finds its lowest y, then recomputes per-band centroid axes
        /// and the band-sector triangle bins. Arrays are reallocated only when their sizes change.
        /// </summary>
        private void Build(ReadOnlySpan<float> top, uint[] topTris)
        {
            _topTris = topTris;
            int vT = top.Length / 3;
            if (_q.Length != vT) _q = new Vector3[vT];
            for (int i = 0; i < vT; i++) _q[i] = new(top[i * 3], top[i * 3 + 1], top[i * 3 + 2]);
            float yMin = float.MaxValue;
            foreach (Vector3 v in _q) yMin = Math.Min(yMin, v.Y);
            _y0 = yMin;

            // AboveHemCm/BandCm = 13, so 14 bands cover 0 to 28 cm above yMin.
            _bands = (int)(AboveHemCm / BandCm) + 1;
            // _bins is filled only when the band arrays are allocated. _bands is the same every
            // frame, so this runs once per Work.
            if (_ax.Length != _bands) { _ax = new float[_bands]; _az = new float[_bands]; _cnt = new int[_bands];
                for (int i = 0; i < _bands * Sectors; i++) _bins.Add(new());
            }
            Array.Clear(_ax); Array.Clear(_az); Array.Clear(_cnt);
            foreach (Vector3 v in _q)
            {
                // Vertices above the last band add nothing to any axis.
                int b = (int)((v.Y - yMin) / BandCm);
                if (b >= _bands) continue;
                _ax[b] += v.X; _az[b] += v.Z; _cnt[b]++;
            }
            for (int i = 0; i < _bands; i++)
            {
                // An empty band copies the axis of the band below it; an empty band 0 stays at (0,
                // 0).
                if (_cnt[i] > 0) { _ax[i] /= _cnt[i]; _az[i] /= _cnt[i]; }
                else if (i > 0) { _ax[i] = _ax[i - 1]; _az[i] = _az[i - 1]; }
            }

            // A triangle is listed in every band it spans, over its sector span;
            // a span of about half the circle or more takes every sector.
            foreach (var bin in _bins) bin.Clear();
            for (int t = 0; t < topTris.Length / 3; t++)
            {
                Vector3 a = _q[(int)(uint)topTris[t * 3]], b = _q[(int)(uint)topTris[t * 3 + 1]], c = _q[(int)(uint)topTris[t * 3 + 2]];
                float min = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                float max = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                // Triangles lying wholly above the hem range can never be hit and are skipped.
                if (min > yMin + AboveHemCm) continue;
                int b0 = Math.Clamp((int)((min - yMin) / BandCm), 0, _bands - 1);
                int b1 = Math.Clamp((int)((max - yMin) / BandCm), 0, _bands - 1);
                for (int i = b0; i <= b1; i++)
                {
                    int s0 = Sector(a.X - _ax[i], a.Z - _az[i]);
                    int s1 = Sector(b.X - _ax[i], b.Z - _az[i]);
                    int s2 = Sector(c.X - _ax[i], c.Z - _az[i]);
                    // Sector differences from s0 are wrapped to about half a turn, so a triangle
                    // crossing the ±π seam gets a short span. For example, s0=70 and s1=2 give
                    // -68, which wraps to 4.
                    int do1 = Wrap(s1 - s0), d2 = Wrap(s2 - s0);
                    int mn = Math.Min(0, Math.Min(do1, d2));
                    int mx = Math.Max(0, Math.Max(do1, d2));
                    if (mx - mn >= 35) { mn = 0; mx = 71; }
                    // The double modulo maps negative offsets back into 0 to 71.
                    for (int s = mn; s <= mx; s++) _bins[i * Sectors + ((s0 + s) % Sectors + Sectors) % Sectors].Add(t);
                }
            }
        }

        /// <summary>
        /// Differences of exactly ±36 are left unwrapped.
        /// </summary>
        private static int Wrap(int d) => d > 36 ? d - Sectors : d < -36 ? d + Sectors : d;

    }

    /// <summary>
    /// Frames receives the count of frames in which any vertex moved. Moved sums moved vertices
    /// over frames, and Reverted sums reverted samples.
    /// </summary>
    public sealed record Result(BakeData Bake, long Moved, long Reverted, int Frames, float WorstCm);
}
