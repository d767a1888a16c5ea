/*
 * Pushes animated cloth vertices away from skinned arm points, or leg points when leg is set, one
 * frame at a time. Apply builds a sorted vertex adjacency once, then runs frames in parallel, each
 * on a thread-local Work whose Arm array the skin callback fills. Work.Frame repeats rounds.
 * MarkCells hashes the points into a grid, Collect relists only cells that moving faces entered or
 * left and calls Look for points in those cells, and the resulting pushes are averaged per vertex,
 * spread to neighbours and capped. Per-frame counts and the largest move are summed under a lock
 * into the Result.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace NorroRia.Bake;

// Keeps cloth off the skinned arm points. Each frame the arm is skinned,
// every arm point looks for the nearest cloth face within reach, and a point
// on the wrong side of that face pushes the face's vertices out past it.
// The pushes are spread over neighbouring vertices, capped per vertex, and
// repeated for a few rounds until nothing is left or a round stops helping.
public static class HandClear
{
    private const float ClearCm = 0.25f;   // float above the arm's outer skin
    /// <summary>
    /// Search radius around each arm point; LegReachCm replaces it when leg is set.
    /// </summary>
    private const float ReachCm = 4.5f;
    /// <summary>
    /// Measured from the vertex's position at the start of the frame, not per round, so ten 1 cm
    /// rounds still leave a vertex at most 6 cm from where it began.
    /// </summary>
    private const float MaxMoveCm = 6f;
    private const float LegReachCm = 2f;
    /// <summary>
    /// Moves happen in rounds 0 to 9; the Collect at r == Rounds only counts, giving the After
    /// figure.
    /// </summary>
    private const int Rounds = 10;
    /// <summary>
    /// Smoothing passes; a push reaches vertices up to three edges from a directly pushed vertex.
    /// </summary>
    private const int Spread = 3;

    /// <summary>
    /// Moved sums moved vertices over frames, Frames counts frames where any vertex moved, WorstCm
    /// is the largest single displacement, and Before/After sum inside-point counts at the first
    /// and last round of frames that started with a collision.
    /// </summary>
    public sealed record Result(BakeData Bake, long Moved, int Frames, float WorstCm, long Before, long After);

    // threads: frames stepping at once. Each streams independently, so the
    // count changes speed and nothing else.
    public static Result Apply(BakeData cloth, int armCount,
        Action<int, Vector3[]> skin, int threads, bool leg = false,
        Action? tick = null)
    {
        // The clone is edited and returned through a with expression, so cloth.Positions keeps its
        // values.
        float[] pos = (float[])cloth.Positions.Clone();
        int verts = cloth.Verts;
        uint[] tris = cloth.Indices;

        // neighbours of each vertex, sorted
        var set = new HashSet<int>[verts];
        for (int i = 0; i < verts; i++)
            set[i] = new();
        for (int t = 0; t < tris.Length; t += 3)
            for (int k = 0; k < 3; k++)
            {
                // The modulo wraps k = 2 back to the first corner, giving edges a-b, b-c and c-a.
                int a = (int)tris[t + k], b = (int)tris[t + (k + 1) % 3];
                set[a].Add(b);
                set[b].Add(a);
            }
        var nb = new int[verts][];
        for (int i = 0; i < verts; i++)
        {
            nb[i] = new int[set[i].Count];
            set[i].CopyTo(nb[i]);
            Array.Sort(nb[i]);
        }

        long moved = 0, before = 0, after = 0;
        int touched = 0;
        float worst = 0;
        var gate = new object();

        // Each worker gets its own Work from the init delegate, so scratch arrays are never
        // shared; each frame writes only its own slice of pos, and tris and nb are only read. skin
        // and tick are called from several threads at once.
        Parallel.For(0, cloth.Frames, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) },
            () => new Work(verts, armCount, tris.Length / 3, leg),
            (f, _, w) =>
            {
                // skin must fill this thread's Arm array with frame f's armCount points before
                // Frame hashes them.
                skin(f, w.Arm);
                // Frames lie back to back in the flat array, three floats per vertex.
                var (n, max, soupBefore, soupAfter) = w.Frame(pos.AsSpan(f * verts * 3, verts * 3), tris, nb);
                if (soupBefore > 0)   // only frames that actually collided
                    lock (gate)
                    {
                        moved += n;
                        before += soupBefore;
                        after += soupAfter;
                        // A frame that collided but moved nothing still adds to before and after.
                        if (n > 0) touched++;
                        worst = MathF.Max(worst, max);
                    }
                tick?.Invoke();
                return w;
            }, _ => { });

        // The Frames field gets touched, not cloth.Frames.
        return new Result(cloth with { Positions = pos }, moved, touched, worst, before, after);
    }

    /// <summary>
    /// Scratch state for one frame at a time: arrays are sized for the mesh and arm count, and the
    /// grid arrays grow but never shrink.
    /// </summary>
    private sealed class Work
    {
        public readonly Vector3[] Arm;
        readonly Vector3[] _x, _x0, _d, _off, _tmp;
        readonly float[] _w;
        readonly bool _leg;
        readonly float _cell, _reach;

        // the arm points, hashed so a triangle finds only the ones under it
        int[] _grid = Array.Empty<int>(), _count = Array.Empty<int>();
        int[][] _list = Array.Empty<int[]>();
        bool[] _cellDirty = Array.Empty<bool>();
        /// <summary>
        /// _gx/_gy/_gz is the grid origin in cell units, _nx/_ny/_nz its extent, _cells the number
        /// of occupied cells.
        /// </summary>
        int _gx, _gy, _gz, _nx, _ny, _nz, _cells;

        // resting cell of each arm point and what the last pass found under it,
        // sticky: only cells whose points moved get looked at again
        readonly int[] _homeOf;
        /// <summary>
        /// Cached result of Look per arm point, reused while its cell is not dirty.
        /// </summary>
        readonly byte[] _state;
        const byte Clear = 0, Bad = 1, BadNoPush = 2;
        readonly Push[] _push;

        // triangle -> arm-point cells, kept across rounds: only the few the
        // cloth moved change, and those cells are marked for another look
        readonly bool[] _look, _triDirty, _moved, _triIn;
        /// <summary>
        /// Six ints per triangle: inclusive x, y and z cell ranges relative to the grid origin.
        /// </summary>
        readonly int[] _box;
        readonly Vector3[] _mid;
        /// <summary>
        /// Centre and half-diagonal of each triangle's bounding box, used by Look as a bounding
        /// sphere.
        /// </summary>
        readonly float[] _rad;

        public Work(int n, int arms, int nt, bool leg)
        {
            _leg = leg;
            // Triangle boxes are widened by the reach, so cell size changes only how many
            // triangles each cell lists, not which faces a point can find.
            _cell = leg ? 3f : 6f;
            _reach = leg ? LegReachCm : ReachCm;
            Arm = new Vector3[arms];
            _homeOf = new int[arms];
            _state = new byte[arms];
            _push = new Push[arms];
            _look = new bool[arms];
            _x = new Vector3[n]; _x0 = new Vector3[n]; _d = new Vector3[n]; _off = new Vector3[n]; _tmp = new Vector3[n];
            _w = new float[n]; _moved = new bool[n];
            _triDirty = new bool[nt]; _triIn = new bool[nt]; _box = new int[nt * 6]; _mid = new Vector3[nt]; _rad = new float[nt];
        }

        /// <summary>
        /// Floor rather than truncation, so -0.5 with 6 cm cells gives cell -1, not 0.
        /// </summary>
        int C(float v) => (int)MathF.Floor(v / _cell);

        public (int Moved, float Max, int Before, int After) Frame(Span<float> xyz, uint[] tris, int[][] nb)
        {
            int n = _x.Length;
            for (int i = 0; i < n; i++)
                _x[i] = _x0[i] = new(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
            MarkCells();
            // Every point may look, every vertex counts as moved so all triangles get fresh boxes,
            // and _triIn is cleared because last frame's boxes refer to the old grid.
            Array.Fill(_look, true);
            Array.Fill(_moved, true);
            Array.Clear(_triIn);

            // The tenth-drop test applies from r = 3; with prev 100 and bad 95, 95 > 90 stops the
            // loop.
            int before = -1, bad = 0, prev = int.MaxValue;
            for (int r = 0; r <= Rounds; r++)
            {
                bad = Collect(tris);
                if (before < 0) before = bad;
                if (bad == 0 || r == Rounds) break;
                // stop once a round no longer drops the count by a tenth and
                // keep the configuration it stopped on
                if (r >= 3 && bad > prev * 0.9f) break;
                prev = bad;

                // _off is the weighted average of every push on the vertex; zero where nothing
                // pushed.
                for (int i = 0; i < n; i++)
                    _off[i] = _w[i] > 0 ? _d[i] / _w[i] : Vector3.Zero;
                // Vertices with their own push keep it; others take the mean of their neighbours'
                // previous offsets, zeros included. A free vertex with four neighbours, one pushed
                // by (0,1,0), gets (0,0.25,0) on the first pass.
                for (int k = 0; k < Spread; k++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (_w[i] > 0) { _tmp[i] = _off[i]; continue; }
                        var avg = Vector3.Zero;
                        foreach (var j in nb[i]) avg += _off[j];
                        _tmp[i] = nb[i].Length == 0 ? Vector3.Zero : avg / nb[i].Length;
                    }
                    // Copying after the full pass makes every vertex read the previous pass, so
                    // the result does not depend on vertex order.
                    Array.Copy(_tmp, _off, n);
                }
                // only what moves this round is marked for the next one
                for (int i = 0; i < n; i++)
                {
                    _moved[i] = false;
                    if (_off[i] == Vector3.Zero) continue;
                    _moved[i] = true;
                    _x[i] += _off[i];
                    var move = _x[i] - _x0[i];            // hard cap on the total
                    float mag = move.Length();
                    if (mag > MaxMoveCm) _x[i] = _x0[i] + move * (MaxMoveCm / mag);
                }
            }
            // before is 0 when nothing was inside at round 0; the frame stays unchanged and
            // reports nothing.
            if (before <= 0) return (0, 0, 0, 0);
            int moved = 0;
            float max = 0;
            for (int i = 0; i < n; i++)
            {
                var m = _x[i] - _x0[i];
                float mag = m.Length();
                // Moves of 0.005 cm or less are neither written back nor counted; those vertices
                // keep their original position.
                if (mag <= 0.005f) continue;
                moved++;
                max = MathF.Max(max, mag);
                xyz[i * 3] = _x[i].X; xyz[i * 3 + 1] = _x[i].Y; xyz[i * 3 + 2] = _x[i].Z;
            }
            // bad is the count from the last Collect, after the final move.
            return (moved, max, before, bad);
        }

        /// <summary>
        /// Must run before any Collect in a frame: _homeOf and every triangle box are relative to
        /// the origin set here.
        /// </summary>
        void MarkCells()
        {
            int x0 = int.MaxValue, y0 = int.MaxValue, z0 = int.MaxValue;
            int x1 = int.MinValue, y1 = int.MinValue, z1 = int.MinValue;
            foreach (var a in Arm)
            {
                int cx = C(a.X), cy = C(a.Y), cz = C(a.Z);
                x0 = Math.Min(x0, cx); y0 = Math.Min(y0, cy); z0 = Math.Min(z0, cz);
                x1 = Math.Max(x1, cx); y1 = Math.Max(y1, cy); z1 = Math.Max(z1, cz);
            }
            _gx = x0; _gy = y0; _gz = z0; _cells = 0;
            if (Arm.Length == 0) { _nx = _ny = _nz = 0; return; }
            _nx = x1 - x0 + 1; _ny = y1 - y0 + 1; _nz = z1 - z0 + 1;
            // checked throws OverflowException instead of wrapping when the points span too many
            // cells.
            int g = checked(_nx * _ny * _nz);
            if (_grid.Length < g) _grid = new int[g];
            Array.Fill(_grid, -1, 0, g);
            for (int i = 0; i < Arm.Length; i++)
            {
                var a = Arm[i];
                // Same x-major layout as the row index in Touch.
                int cell = ((C(a.X) - _gx) * _ny + (C(a.Y) - _gy)) * _nz + (C(a.Z) - _gz);
                // Occupied cells are numbered in order of first appearance; empty cells stay -1.
                if (_grid[cell] < 0) _grid[cell] = _cells++;
                _homeOf[i] = _grid[cell];
            }
            if (_list.Length < _cells)
            {
                // Resize zeroes the new _count entries; new lists start with room for 16
                // triangles.
                int old = _list.Length, cap = Math.Max(_cells, old * 2);
                Array.Resize(ref _list, cap); Array.Resize(ref _count, cap); Array.Resize(ref _cellDirty, cap);
                for (int i = old; i < cap; i++) _list[i] = new int[16];
            }
            // All occupied cells start dirty, so the first Collect builds every list and Look runs
            // for every point.
            Array.Fill(_cellDirty, true, 0, _cells);
        }

        /// <summary>
        /// add false marks every occupied cell in t's box dirty; add true appends t only to dirty
        /// cells, since clean cells still hold their lists from the last round.
        /// </summary>
        void Touch(int t, bool add)
        {
            int b = t * 6;
            int x0 = _box[b], x1 = _box[b + 1], y0 = _box[b + 2], y1 = _box[b + 3], z0 = _box[b + 4], z1 = _box[b + 5];
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    int row = (x * _ny + y) * _nz;
                    for (int z = z0; z <= z1; z++)
                    {
                        int cell = _grid[row + z];
                        if (cell < 0) continue;
                        if (!add) { _cellDirty[cell] = true; continue; }
                        // only dirty cells have their lists rebuilt
                        if (!_cellDirty[cell]) continue;
                        var list = _list[cell];
                        int n = _count[cell];
                        if (n == list.Length) { Array.Resize(ref list, n * 2); _list[cell] = list; }
                        list[n] = t;
                        _count[cell] = n + 1;
                    }
                }
        }

        int Collect(uint[] tris)
        {
            int n = _x.Length;
            int nt = tris.Length / 3;
            // The widening means a face within reach of a point is listed in that point's cell.
            float dist = Math.Max(_reach, 0f) + 0.01f;
            Array.Clear(_d, 0, n);
            Array.Clear(_w, 0, n);

            // refresh the cell box of every triangle that moved, marking the
            // cells it left and the cells it now covers
            for (int t = 0; t < nt; t++)
            {
                int a = (int)tris[t * 3], b = (int)tris[t * 3 + 1], c = (int)tris[t * 3 + 2];
                // In round 0 every vertex counts as moved, so all boxes are built.
                if (!_moved[a] && !_moved[b] && !_moved[c]) continue;   // unchanged since last round
                // Marks the cells under the old box before it is overwritten, so cells the
                // triangle left drop it.
                if (_triIn[t]) Touch(t, false);

                var pa = _x[a]; var pb = _x[b]; var pc = _x[c];
                var lo = Vector3.Min(pa, Vector3.Min(pb, pc));
                var hi = Vector3.Max(pa, Vector3.Max(pb, pc));
                int i = t * 6;
                _box[i]     = Math.Max(0, C(lo.X - dist) - _gx);
                _box[i + 1] = Math.Min(_nx - 1, C(hi.X + dist) - _gx);
                _box[i + 2] = Math.Max(0, C(lo.Y - dist) - _gy);
                _box[i + 3] = Math.Min(_ny - 1, C(hi.Y + dist) - _gy);
                _box[i + 4] = Math.Max(0, C(lo.Z - dist) - _gz);
                _box[i + 5] = Math.Min(_nz - 1, C(hi.Z + dist) - _gz);
                // After clamping, a triangle wholly outside the grid gets an empty range, e.g. x1
                // below 0 while x0 is 0.
                _triIn[t] = _box[i] <= _box[i + 1] && _box[i + 2] <= _box[i + 3] && _box[i + 4] <= _box[i + 5];
                if (!_triIn[t]) continue;

                var mid = (lo + hi) * 0.5f;
                _mid[t] = mid;
                _rad[t] = (hi - mid).Length();
                Touch(t, false);
            }

            // Dirty lists restart from zero; the next loop refills them with every triangle still
            // in the grid.
            for (int c = 0; c < _cells; c++)
                if (_cellDirty[c]) _count[c] = 0;
            for (int t = 0; t < nt; t++)
                if (_triIn[t]) Touch(t, true);

            int bad = 0;
            for (int i = 0; i < Arm.Length; i++)
            {
                // A point in a clean cell keeps its state and push, as nothing listed there moved;
                // a point whose _look is false stays Clear.
                if (_cellDirty[_homeOf[i]]) _state[i] = _look[i] ? Look(i, tris) : Clear;
                if (_state[i] == Clear) continue;
                bad++;
                if (_state[i] == BadNoPush) continue;
                ref var p = ref _push[i];
                // The stored push is added again every round while the state is Bad; only a new
                // Look changes it.
                Add(p.A, p.U, p.Mv);
                Add(p.B, p.V, p.Mv);
                Add(p.C, p.W, p.Mv);
            }
            // The next round's moves set the flags again.
            Array.Clear(_cellDirty, 0, _cells);
            return bad;
        }

        // Nearest face within reach of one arm point, taken from the
        // triangles listed in the point's cell.
        byte Look(int ai, uint[] tris)
        {
            var a = Arm[ai];
            float r = _reach;
            float ax = a.X, ay = a.Y, az = a.Z;
            // Only faces strictly nearer than the reach count; r shrinks to the best distance,
            // tightening the sphere test.
            float bestD = r * r;
            int bestI = -1;
            Vector3 bestQ = default;

            // nearest face of all of them, not the first face within reach
            var cell = _homeOf[ai];
            int n = _count[cell];
            int[] tt = _list[cell];
            for (int k = 0; k < n; k++)
            {
                int t = tt[k], o = t * 3;
                var mid = _mid[t];
                float rr = r + _rad[t] + 1e-3f;
                float gx = ax - mid.X, gy = ay - mid.Y, gz = az - mid.Z;
                if (gx * gx + gy * gy + gz * gz > rr * rr) continue;
                var q = Closest(a, _x[(int)tris[o]], _x[(int)tris[o + 1]], _x[(int)tris[o + 2]]);
                float ds = Vector3.DistanceSquared(a, q);
                // Ties go to the lower triangle offset, so the choice does not depend on list
                // order.
                if (ds < bestD || (ds == bestD && o < bestI))
                {
                    bestD = ds; bestI = o; bestQ = q; r = MathF.Sqrt(ds);
                }
            }
            // With no face in reach an arm point stops looking for the rest of the frame; leg
            // points keep looking.
            if (bestI < 0) { _look[ai] = _leg; return Clear; }

            int a0 = (int)tris[bestI], a1 = (int)tris[bestI + 1], a2 = (int)tris[bestI + 2];
            var pa = _x[a0];
            var e1 = _x[a1] - pa;
            var e2 = _x[a2] - pa;
            var n0 = Vector3.Cross(e1, e2);
            float area = n0.Length();
            // area is the cross-product length, twice the triangle's area.
            if (area < 1e-6f) return Clear;   // never push a face only made of numeric noise
            n0 /= area;
            // signed is the distance to the face plane, positive on the side e1 × e2 points to.
            float signed = Vector3.Dot(a - pa, n0);
            // Which side counts as inside flips for legs; a point whose
            // projection misses the nearest point lies off the face.
            if (_leg ? signed <= 0f : signed >= 0f) return Clear;
            // The projection must fall within 0.1 cm of the nearest point (squared 0.01).
            if (Vector3.DistanceSquared(a - n0 * signed, bestQ) > 0.01f) return Clear;
            // Zero-area triangles drop out of the solve and hand back a nan.
            float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2), d11 = Vector3.Dot(e2, e2);
            float d20 = Vector3.Dot(bestQ - pa, e1), d21 = Vector3.Dot(bestQ - pa, e2);
            float den = d00 * d11 - d01 * d01;
            // BadNoPush still counts as inside but adds no push.
            if (den < 1e-9f) return BadNoPush;
            float v = (d11 * d20 - d01 * d21) / den;
            float w = (d00 * d21 - d01 * d20) / den;
            float uu = 1 - v - w;
            // An arm point at signed -0.5 gives Mv = n0 * -0.75, moving the face so the point ends
            // 0.25 cm in front; a leg point at +0.5 gives n0 * 0.75.
            _push[ai] = new Push { A = a0, B = a1, C = a2, U = uu, V = v, W = w, Mv = n0 * (_leg ? (signed + ClearCm) : (signed - ClearCm)) };
            return Bad;
        }

        // adds one push to a vertex, weighted by its barycentric weight times
        // the push length
        void Add(int i, float b, Vector3 mv)
        {
            // A weight of 0.02 or less adds nothing, so a point near one edge does not drag the
            // opposite vertex.
            if (b <= 0.02f) return;
            float w = b * mv.Length();
            // Each vertex takes the whole push, not a share. Pushes of length 1 and 0.2, both at
            // weight 0.5, give w 0.5 and 0.1, averaging to (0.5·mv1 + 0.1·mv2) / 0.6.
            _d[i] += mv * w;
            _w[i] += w;
        }

        // closest point to p on the triangle
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // Regions are tested in order: vertex a, vertex b, edge ab, vertex c, edge ac, edge
            // bc, then the interior.
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // Interior: the region values act as unnormalised barycentric weights.
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // The push one arm point asks for: three vertex indices, their
        // weights, and the displacement.
        struct Push
        {
            public int A, B, C;
            public float U, V, W;
            public Vector3 Mv;
        }
    }
}
