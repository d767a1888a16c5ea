/*
 * Keeps an inner layer inside an outer one, frame by frame (centimetres). Prepared holds one
 * inner/outer pairing: the inner triangles and which inner points may move, the outer triangles
 * and which outer points form the covering face, and the push settings. Frame finds, for each
 * movable inner point, the nearest covering outer triangle within reach (rim points of the inner
 * layer, its hems and cuffs, look farther) and, when the point is not at least the push depth
 * inside, moves it along the outer normal to that depth. The move then spreads over a few rings
 * of neighbours with halving weight and is smoothed. Apply runs Prepared over every frame of a
 * bake in parallel; Bake is the form GarmentBaker uses with a Garment as the outer layer.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>
/// Holds the tick counters shared by every Prepared, plus the frame-loop entry points and the
/// static mesh helpers that Prepared's constructor and Apply use.
/// </summary>
public static class TuckInside
{
    /// <summary>寄せる処理の内訳（格子・探す・押す・ならす の経過 tick）。</summary>
    public static readonly long[] Profile = new long[4];

    /// <summary>
    /// Indexed in step with Profile: slot 0 is building the grid, 1 is the nearest-triangle search
    /// and push, 2 is spreading and applying the moves, and 3 is smoothing.
    /// </summary>
    private static readonly string[] ProfileNames = ["格子", "探す", "押す", "ならす"];

    public static string ProfileText()
    {
        // Ticks are turned into milliseconds with Stopwatch.Frequency. At 10,000,000 ticks per
        // second, 5,000,000 ticks prints as 500.0ms.
        double total = Profile.Sum();
        // With nothing recorded, this returns the "not measured" text, so the percentage below
        // never divides by zero.
        if (total <= 0) return "（測っていない）";
        return string.Join("・", Profile.Select((t, i) =>
            $"{ProfileNames[i]} {t * 1000.0 / Stopwatch.Frequency:F1}ms（{100 * t / total:F0}%）"));
    }

    /// <summary>
    /// MovedTotal adds each frame's pushed count after folds are undone. WorstCm is the largest
    /// single push over all frames. CoveredRim counts rim points that lie inside the outer layer in
    /// frame 0 after tucking.
    /// </summary>
    public sealed record Result(BakeData Bake, long MovedTotal, float WorstCm, int CoveredRim);

    /// <summary>1 スレッドぶんの作業場所。</summary>
    public sealed class Workspace
    {
        /// <summary>
        /// Maps a cell coordinate to offsets into the kept outer triangle list; each offset is a
        /// multiple of 3. Frame clears and rebuilds it every frame because the outer layer moves.
        /// </summary>
        internal readonly Dictionary<(int, int, int), List<int>> Grid = new();
        /// <summary>
        /// Holds the xyz displacement for each inner point in the current frame, three floats per
        /// point.
        /// </summary>
        internal readonly float[] Move;
        /// <summary>
        /// Holds, for each inner point, the offset of the triangle found last time, or -1.
        /// NearestOuter tries it first so that `best` shrinks early. EdgeMid also writes into the
        /// slot of an edge's first point.
        /// </summary>
        internal readonly int[] Nearest;

        /// <summary>
        /// Hints start at -1, so the first search on a new workspace has no guess to start from.
        /// </summary>
        internal Workspace(int innerCount)
        {
            Move = new float[innerCount * 3];
            Nearest = new int[innerCount];
            ResetHints();
        }

        /// <summary>前のフレームで見つけた三角形の手がかりを捨てる。</summary>
        public void ResetHints() => Array.Fill(Nearest, -1);
    }

    /// <summary>
    /// Holds one inner/outer pairing. Frame mutates a Workspace and the Last* statistics, so each
    /// thread needs its own workspace.
    /// </summary>
    public sealed class Prepared
    {
        /// <summary>折り目を守るときに、覆いとしてさらに足す深さ [cm]。</summary>
        public static readonly float FoldCoverCm =
            float.TryParse(Environment.GetEnvironmentVariable("ATOI_TUCK_FOLDCOVER"), NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 0f;
        /// <summary>辺の中ほどで押した辺の数（延べ）。</summary>
        public static long EdgeMidPushed;

        readonly uint[] _innerTris;
        readonly int _innerCount;
        readonly uint[] _outerTris;
        readonly float _pushCm, _reachCm, _maxMoveCm, _hemBelowCm, _smoothLambda;
        readonly int _spread, _maxCandidates, _smoothRounds, _smoothRing;
        /// <summary>
        /// When null, every inner point may move. Frame and Smooth treat an index past its end as
        /// fixed.
        /// </summary>
        readonly bool[]? _movable;
        readonly bool[] _outerFace;
        readonly bool[] _rim;
        /// <summary>
        /// Lists the distinct inner points that share an edge with each inner point. It is used to
        /// spread moves and to grow and average the smoothing region.
        /// </summary>
        readonly int[][] _nb;

        public Prepared(uint[] innerTris, int innerCount, uint[] outerTris, int outerCount, float[] outerRest, bool[] outerFace,
            float pushCm, int spread, float reachCm, float maxMoveCm, bool[]? movable, int maxCandidates, float hemBelowCm,
            int smoothRounds, float smoothLambda, int smoothRing)
        {
            _innerTris = innerTris;
            _innerCount = innerCount;
            _pushCm = pushCm;
            _spread = spread;
            _reachCm = reachCm;
            _maxMoveCm = maxMoveCm;
            _movable = movable;
            // Clamped to at least 1 because it sets the search budget (×64) in NearestOuter.
            _maxCandidates = Math.Max(1, maxCandidates);
            _hemBelowCm = hemBelowCm;
            _smoothRounds = smoothRounds;
            _smoothLambda = smoothLambda;
            _smoothRing = smoothRing;
            // A mask whose length does not match the outer point count is ignored, and every outer
            // point counts as face.
            _outerFace = outerFace.Length == outerCount ? outerFace : Enumerable.Repeat(true, outerCount).ToArray();
            // 覆いになる三角形だけを残す（3 点とも覆いの面にあるもの）。
            var kept = new List<uint>(outerTris.Length);
            // Stepping by 3 while t + 2 fits drops a trailing incomplete triangle.
            for (int t = 0; t + 2 < outerTris.Length; t += 3)
            {
                uint a = outerTris[t], b = outerTris[t + 1], cc = outerTris[t + 2];
                // Triangles that name a point beyond outerCount are dropped before the face check,
                // so the face mask is never indexed out of range.
                if (a >= outerCount || b >= outerCount || cc >= outerCount) continue;
                if (!_outerFace[a] || !_outerFace[b] || !_outerFace[cc]) continue;
                kept.Add(a); kept.Add(b); kept.Add(cc);
            }
            _outerTris = [.. kept];
            _nb = Neighbours(innerTris, innerCount);
            _rim = RimOf(innerTris, innerCount);
            // 格子の升は、外側の層の休みの形の辺の長さの平均の 2 倍（2cm 以上）。
            double edgeSum = 0; int edges = 0;
            // Each shared edge is counted once per triangle that uses it, which weights the
            // average but keeps it a mean edge length.
            for (int t = 0; t + 2 < _outerTris.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    uint a = _outerTris[t + e], b = _outerTris[t + (e + 1) % 3];
                    // Edges whose ends fall outside the rest positions are left out of the
                    // average.
                    if (a * 3 + 2 >= outerRest.Length || b * 3 + 2 >= outerRest.Length) continue;
                    edgeSum += (V(outerRest, a) - V(outerRest, b)).Length();
                    edges++;
                }
            // An average edge of 1.5 gives a 3cm cell, and 0.5 gives 1cm raised to 2cm. With no
            // edges, the cell is reach clamped to 2..12, so reach 6 gives 6 and reach 20 gives 12.
            _defaultCell = edges > 0 ? MathF.Max(2f, (float)(2 * edgeSum / edges)) : Math.Max(2f, Math.Min(reachCm, 12f));
        }

        /// <summary>
        /// Used whenever CellSizeCm is not positive.
        /// </summary>
        readonly float _defaultCell;

        /// <summary>縁の点（裾・袖口）が外側の層を探す距離 [cm]。既定は reachCm と同じ。</summary>
        public float RimReachCm { get; init; } = float.NaN;
        /// <summary>点ごとの届く距離 [cm]（null なら reachCm・縁は RimReachCm）。</summary>
        public float[]? ReachV { get; set; }
        /// <summary>
        /// Only a positive value turns on the squash step in Frame.
        /// </summary>
        public float SquashReachCm { get; init; }
        public int SquashRounds { get; init; }
        /// <summary>
        /// Non-positive means a factor of 1.
        /// </summary>
        public float SquashLambda { get; init; }
        /// <summary>
        /// A positive value overrides _defaultCell for both grid building and searching.
        /// </summary>
        public float CellSizeCm { get; init; }
        /// <summary>経過 tick を足す先（null なら <see cref="Profile"/>）。</summary>
        public long[]? ProfOut { get; set; }
        /// <summary>最後のフレームでならした点の数と、ならす前からの動きの最大 [cm]。</summary>
        public int LastSmoothed { get; private set; }
        /// <summary>最後のフレームで押し戻した（つぶした）点の数と、その最大 [cm]。</summary>
        public int LastSquashed { get; private set; }
        /// <summary>
        /// Covers only points that were not pushed directly. Frame resets it to zero at the start
        /// of its apply loop.
        /// </summary>
        public float LastSquashMaxCm { get; private set; }
        /// <summary>
        /// Measured against the positions as they were just before smoothing.
        /// </summary>
        public float LastSmoothDriftCm { get; private set; }
        /// <summary>内側の層の縁（裾・袖口）の点。</summary>
        internal bool[] Rim => _rim;

        /// <summary>
        /// Threads must not share the result, since Frame rewrites Grid, Move and Nearest.
        /// </summary>
        public Workspace NewWorkspace() => new(_innerCount);

        /// <summary>
        /// 1 フレームぶん、内側の点を外側の層の内へ寄せる。inner をその場で書き換え、動かした点の数と最大の動き [cm] を返す。
        /// pushed には押した点に印を付け、dir には押した向きを、first には押した量を書く。squash があれば、押さなかった点をその分だけ戻す。
        /// </summary>
        public (int Moved, float WorstCm) Frame(float[] outer, float[] inner, Workspace ws, bool[]? pushed, Vector3[]? dir, float[]? squash, float[]? first)
        {
            // Frame runs on several threads at once, so the counters are added with Interlocked at
            // the end.
            long[] prof = ProfOut ?? Profile;
            long t0 = Stopwatch.GetTimestamp();
            float cell = CellSizeCm > 0 ? CellSizeCm : _defaultCell;
            ws.Grid.Clear();
            // Tracks the lowest Y of any covering triangle in this frame, which the hem cut-off is
            // measured from.
            float hemY = float.MaxValue;
            for (int t = 0; t + 2 < _outerTris.Length; t += 3)
            {
                var a = V(outer, _outerTris[t]); var b = V(outer, _outerTris[t + 1]); var c = V(outer, _outerTris[t + 2]);
                hemY = MathF.Min(hemY, MathF.Min(a.Y, MathF.Min(b.Y, c.Y)));
                var lo = Vector3.Min(a, Vector3.Min(b, c)); var hi = Vector3.Max(a, Vector3.Max(b, c));
                // A triangle is entered in every cell its bounding box touches, so a large
                // triangle sits in many cells.
                for (int x = Cell(lo.X, cell); x <= Cell(hi.X, cell); x++)
                    for (int y = Cell(lo.Y, cell); y <= Cell(hi.Y, cell); y++)
                        for (int z = Cell(lo.Z, cell); z <= Cell(hi.Z, cell); z++)
                        {
                            if (!ws.Grid.TryGetValue((x, y, z), out var list)) ws.Grid[(x, y, z)] = list = [];
                            list.Add(t);
                        }
            }
            long t1 = Stopwatch.GetTimestamp();
            // Clearing Move is needed because spreading reads neighbours' entries and assumes
            // unpushed points start at zero.
            Array.Clear(ws.Move);
            int moved = 0;
            float worst = 0f;
            // Marks points pushed directly. Spread points are not marked here and stay eligible
            // for squash.
            var hit = new bool[_innerCount];
            for (int i = 0; i < _innerCount; i++)
            {
                if (_movable != null && (i >= _movable.Length || !_movable[i])) continue;
                var p = V(inner, (uint)i);
                // Infinity disables the cut. With the lowest covering Y at 80 and hemBelowCm 5,
                // points below Y 75 are left alone.
                if (!float.IsPositiveInfinity(_hemBelowCm) && p.Y < hemY - _hemBelowCm) continue;
                // Priority runs: the per-point ReachV entry, then RimReachCm for rim points if it
                // is not NaN, then the shared reach.
                float reach = ReachV is { } rv && i < rv.Length ? rv[i]
                    : _rim[i] && !float.IsNaN(RimReachCm) ? RimReachCm : _reachCm;
                if (!NearestOuter(outer, p, reach, cell, ws, i, out var q, out var n)) continue;
                // Distance of p from the triangle's plane, positive on the side the normal points
                // to.
                float signed = Vector3.Dot(p - q, n);
                // Points already at least _pushCm on the negative side need nothing.
                if (signed <= -_pushCm) continue;
                // With push 0.3 and signed 0.5, the step is 0.8, which leaves the point 0.3 behind
                // the plane. A larger gap is capped at _maxMoveCm.
                float step = MathF.Min(signed + _pushCm, _maxMoveCm);
                var d = -n * step;
                ws.Move[i * 3] = d.X; ws.Move[i * 3 + 1] = d.Y; ws.Move[i * 3 + 2] = d.Z;
                hit[i] = true;
                if (pushed != null && i < pushed.Length) pushed[i] = true;
                if (dir != null && i < dir.Length) dir[i] = -n;
                if (first != null && i < first.Length) first[i] = step;
                moved++;
                worst = MathF.Max(worst, step);
            }
            long t2 = Stopwatch.GetTimestamp();
            // 動きを周りの輪へ半分ずつ広げる（押した点は自分の動きのまま）。
            var ring = hit.ToArray();
            float weight = 0.5f;
            // Weights run 0.5, 0.25, 0.125 and so on. They compound on already-spread moves: a
            // push m gives ring one 0.5m, and a ring-two point next only to ring one gets
            // 0.25×0.5m = 0.125m.
            for (int r = 0; r < _spread; r++, weight *= 0.5f)
            {
                // New moves are gathered first and written after the sweep, so one ring reads only
                // earlier rings and the order of i does not matter.
                var next = new List<(int V, Vector3 D)>();
                for (int i = 0; i < _innerCount; i++)
                {
                    // Pushed points keep their own move, and fixed points get none.
                    if (ring[i] || (_movable != null && (i >= _movable.Length || !_movable[i]))) continue;
                    Vector3 sum = Vector3.Zero; int k = 0;
                    foreach (int j in _nb[i])
                        if (ring[j]) { sum += new Vector3(ws.Move[j * 3], ws.Move[j * 3 + 1], ws.Move[j * 3 + 2]); k++; }
                    if (k > 0) next.Add((i, sum / k * weight));
                }
                foreach (var (v, d) in next)
                {
                    ws.Move[v * 3] = d.X; ws.Move[v * 3 + 1] = d.Y; ws.Move[v * 3 + 2] = d.Z;
                    ring[v] = true;
                }
            }
            LastSquashed = 0;
            LastSquashMaxCm = 0f;
            for (int i = 0; i < _innerCount; i++)
            {
                inner[i * 3] += ws.Move[i * 3];
                inner[i * 3 + 1] += ws.Move[i * 3 + 1];
                inner[i * 3 + 2] += ws.Move[i * 3 + 2];
                // Squash undoes a given offset only for points not pushed directly, scaled by
                // lambda.
                if (squash != null && SquashReachCm > 0 && !hit[i] && i * 3 + 2 < squash.Length)
                {
                    float lambda = SquashLambda > 0 ? SquashLambda : 1f;
                    inner[i * 3] -= squash[i * 3] * lambda;
                    inner[i * 3 + 1] -= squash[i * 3 + 1] * lambda;
                    inner[i * 3 + 2] -= squash[i * 3 + 2] * lambda;
                    float sq = new Vector3(squash[i * 3], squash[i * 3 + 1], squash[i * 3 + 2]).Length() * lambda;
                    if (sq > 0f) { LastSquashed++; LastSquashMaxCm = MathF.Max(LastSquashMaxCm, sq); }
                }
            }
            long t3 = Stopwatch.GetTimestamp();
            // Smoothing covers both pushed and spread points, plus the rings Smooth grows around
            // them.
            Smooth(inner, ring);
            long t4 = Stopwatch.GetTimestamp();
            Interlocked.Add(ref prof[0], t1 - t0);
            // The modulo lets a shorter ProfOut collect into fewer slots. With length 2, slots go
            // 0,1,0,1.
            Interlocked.Add(ref prof[1 % prof.Length], t2 - t1);
            Interlocked.Add(ref prof[2 % prof.Length], t3 - t2);
            Interlocked.Add(ref prof[3 % prof.Length], t4 - t3);
            return (moved, worst);
        }

        /// <summary>動いた点とその周り smoothRing 輪を、ラプラシアンで smoothRounds 回ならす。</summary>
        void Smooth(float[] inner, bool[] movedMark)
        {
            LastSmoothed = 0;
            LastSmoothDriftCm = 0f;
            // With zero rounds, inner is left untouched and both statistics stay zero.
            if (_smoothRounds <= 0) return;
            // Starts from the moved points, then grows _smoothRing times by one neighbour ring
            // each pass.
            var region = movedMark.ToArray();
            for (int r = 0; r < _smoothRing; r++)
            {
                var grow = region.ToArray();
                for (int i = 0; i < _innerCount; i++)
                    if (region[i]) foreach (int j in _nb[i]) grow[j] = true;
                region = grow;
            }
            // Kept only to measure drift afterwards.
            var start = (float[])inner.Clone();
            var tmp = new float[_innerCount * 3];
            for (int round = 0; round < _smoothRounds; round++)
            {
                // Every point in a round reads the previous round's positions, so update order
                // does not change the result.
                Array.Copy(inner, tmp, tmp.Length);
                for (int i = 0; i < _innerCount; i++)
                {
                    // Rim points and points with no neighbours never move here.
                    if (!region[i] || _rim[i] || _nb[i].Length == 0) continue;
                    if (_movable != null && (i >= _movable.Length || !_movable[i])) continue;
                    Vector3 avg = Vector3.Zero;
                    foreach (int j in _nb[i]) avg += V(tmp, (uint)j);
                    avg /= _nb[i].Length;
                    var p = V(tmp, (uint)i);
                    // A lambda of 0.5 moves a point halfway to its neighbours' average.
                    var np = p + (avg - p) * _smoothLambda;
                    inner[i * 3] = np.X; inner[i * 3 + 1] = np.Y; inner[i * 3 + 2] = np.Z;
                }
            }
            // Counts every region point, including rim and fixed ones that did not move.
            for (int i = 0; i < _innerCount; i++)
            {
                if (!region[i]) continue;
                LastSmoothed++;
                LastSmoothDriftCm = MathF.Max(LastSmoothDriftCm, (V(inner, (uint)i) - V(start, (uint)i)).Length());
            }
        }

        bool NearestOuter(float[] outer, Vector3 p, float reach, float cell, Workspace ws, int i, out Vector3 q, out Vector3 n)
        {
            q = default; n = default;
            // Only triangles strictly closer than reach can win.
            float best = reach;
            int bestT = -1;
            int tested = 0;
            // 前のフレームで見つけた三角形から試す。
            if (ws.Nearest[i] >= 0 && ws.Nearest[i] + 2 < _outerTris.Length) Try(ws.Nearest[i]);
            // With reach 6 and cell 3, span is 2, so rings 0 to 2 are searched.
            int span = (int)MathF.Ceiling(reach / cell);
            int cx = Cell(p.X, cell), cy = Cell(p.Y, cell), cz = Cell(p.Z, cell);
            // The budget is checked only between rings, so a started ring is always finished.
            // maxCandidates 12 allows 768 tests, and a triangle stored in several cells is tested
            // once per cell.
            for (int r = 0; r <= span && tested < _maxCandidates * 64; r++)
            {
                for (int x = cx - r; x <= cx + r; x++)
                    for (int y = cy - r; y <= cy + r; y++)
                        for (int z = cz - r; z <= cz + r; z++)
                        {
                            // Visits only the shell at Chebyshev radius r. Inner cells were
                            // covered by earlier rings.
                            if (Math.Max(Math.Abs(x - cx), Math.Max(Math.Abs(y - cy), Math.Abs(z - cz))) != r) continue;
                            if (!ws.Grid.TryGetValue((x, y, z), out var list)) continue;
                            foreach (int t in list) Try(t);
                        }
                // 見つかった距離より外の輪は見なくてよい。
                if (bestT >= 0 && best < r * cell) break;
            }
            // The hint is kept when nothing is found within reach.
            if (bestT < 0) return false;
            ws.Nearest[i] = bestT;
            var a = V(outer, _outerTris[bestT]); var b = V(outer, _outerTris[bestT + 1]); var c = V(outer, _outerTris[bestT + 2]);
            q = TriMath.ClosestPoint(in p, a, b, c);
            // The normal follows the winding (b−a)×(c−a) of the kept triangle.
            n = Vector3.Cross(b - a, c - a);
            float len = n.Length();
            // A degenerate winner reports no hit, though its offset is already stored as the hint.
            if (len < 1e-9f) return false;
            n /= len;
            return true;

            void Try(int t)
            {
                tested++;
                var a = V(outer, _outerTris[t]); var b = V(outer, _outerTris[t + 1]); var c = V(outer, _outerTris[t + 2]);
                float d = (p - TriMath.ClosestPoint(in p, a, b, c)).Length();
                if (d < best) { best = d; bestT = t; }
            }
        }

        /// <summary>押した点と押していない点をつなぐ辺の中ほどが外へ出ていれば、両端を押す。押した辺の数を返す。</summary>
        internal int EdgeMid(float[] outer, float[] inner, Workspace ws, float cell)
        {
            // The count is added to EdgeMidPushed as well as returned.
            int count = 0;
            for (int t = 0; t + 2 < _innerTris.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = (int)_innerTris[t + e], b = (int)_innerTris[t + (e + 1) % 3];
                    // Keeps only the orientation with a < b, so an edge that two consistently
                    // wound triangles share is handled once.
                    if (a >= b || a >= _innerCount || b >= _innerCount) continue;
                    if (_movable != null && (!_movable[a] || !_movable[b])) continue;
                    var mid = (V(inner, (uint)a) + V(inner, (uint)b)) * 0.5f;
                    // Uses the plain _reachCm, with no rim or per-point reach, and point a's hint
                    // slot.
                    if (!NearestOuter(outer, mid, _reachCm, cell, ws, a, out var q, out var n)) continue;
                    float signed = Vector3.Dot(mid - q, n);
                    if (signed <= -_pushCm) continue;
                    // Both ends get the same move, so the midpoint moves by d too.
                    var d = -n * MathF.Min(signed + _pushCm, _maxMoveCm);
                    foreach (int v in new[] { a, b })
                    {
                        // Moves are applied immediately, so later edges see them, and a point on
                        // several edges can be moved more than once.
                        inner[v * 3] += d.X; inner[v * 3 + 1] += d.Y; inner[v * 3 + 2] += d.Z;
                    }
                    count++;
                }
            Interlocked.Add(ref EdgeMidPushed, count);
            return count;
        }

        /// <summary>内側の点が外側の層の内にあるか（押す深さの半分まで許す）。</summary>
        internal bool Covered(float[] outer, float[] inner, int i, Workspace ws)
        {
            float cell = CellSizeCm > 0 ? CellSizeCm : _defaultCell;
            // Searches at least 100cm, so points far from the outer layer still find a triangle.
            if (!NearestOuter(outer, V(inner, (uint)i), Math.Max(_reachCm, 100f), cell, ws, i, out var q, out var n)) return false;
            // With push 0.4, a point must be at least 0.2 behind the plane to count.
            return Vector3.Dot(V(inner, (uint)i) - q, n) <= -_pushCm * 0.5f;
        }
    }

    /// <summary>
    /// 内側の焼きの全フレームを、外側の焼きの内へ寄せる。fromFrame より前のフレームは prefix（あれば）を写す。
    /// threads が 0 なら全部のスレッドを使う。hemMoved には一度でも動いた点に印を付ける。
    /// </summary>
    public static Result Apply(BakeData inner, BakeData outer, bool[]? outerFace, float depthCm, int spread, float reachCm,
        float rimReachCm, int[]? progress, bool[]? movable, int maxCandidates, int threads, bool[]? hemMoved,
        float hemBelowCm, int fromFrame, float[]? prefix, bool fold, bool edgeMid, Action? onFrame = null)
    {
        // Only frames that both bakes have are processed.
        int frames = Math.Min(inner.Frames, outer.Frames);
        var face = outerFace ?? Enumerable.Repeat(true, outer.Verts).ToArray();
        // Push depth grows by FoldCoverCm when fold is set. Max move is 100cm, and zero smooth
        // rounds mean Smooth does nothing here.
        var prep = new Prepared(inner.Indices, inner.Verts, outer.Indices, outer.Verts, outer.Frame(0).ToArray(), face,
            depthCm + (fold ? Prepared.FoldCoverCm : 0f), spread, reachCm, 100f, movable, maxCandidates, hemBelowCm, 0, 0.5f, 2)
        {
            RimReachCm = rimReachCm,
        };
        // Frames outside start..frames keep the inner bake's own positions unless the prefix
        // replaces them.
        var pos = (float[])inner.Positions.Clone();
        int n3 = inner.Verts * 3;
        int start = Math.Clamp(fromFrame, 0, frames);
        // Copies at most start frames of the prefix, limited by its length.
        if (prefix != null && start > 0)
            Array.Copy(prefix, 0, pos, 0, Math.Min(prefix.Length, start * n3));
        long movedTotal = 0;
        float worst = 0f;
        var movedAny = new bool[inner.Verts];
        // Each thread keeps its own workspace. Hints carry over between whatever frames that
        // thread runs, which need not be neighbours.
        var local = new ThreadLocal<Workspace>(prep.NewWorkspace);
        var options = new ParallelOptions { MaxDegreeOfParallelism = threads > 0 ? threads : Environment.ProcessorCount };
        object gate = new();
        Parallel.For(start, frames, options, f =>
        {
            var ws = local.Value!;
            // Each frame works on a copy of its own slice, so parallel frames never touch the same
            // data.
            var frame = pos.AsSpan(f * n3, n3).ToArray();
            var before = fold ? (float[])frame.Clone() : null;
            var outerFrame = outer.Frame(f).ToArray();
            var mark = new bool[inner.Verts];
            var (m, w) = prep.Frame(outerFrame, frame, ws, mark, null, null, null);
            // Runs after Frame because it searches the grid Frame just built into this workspace.
            if (edgeMid) prep.EdgeMid(outerFrame, frame, ws, 2f);
            // Reverted points are no longer counted, and UndoFolds clears their mark.
            if (before != null) m -= UndoFolds(inner.Indices, before, frame, mark);
            frame.CopyTo(pos, f * n3);
            // The totals and movedAny are shared across threads.
            lock (gate)
            {
                movedTotal += m;
                worst = MathF.Max(worst, w);
                for (int v = 0; v < mark.Length; v++) movedAny[v] |= mark[v];
            }
            if (progress != null) Interlocked.Increment(ref progress[0]);
            // Can run on several threads at once.
            onFrame?.Invoke();
        });
        // Merges into hemMoved with OR, so earlier marks survive.
        if (hemMoved != null)
            for (int v = 0; v < Math.Min(hemMoved.Length, movedAny.Length); v++) hemMoved[v] |= movedAny[v];
        // 覆われた縁：縁の点のうち、最初のフレームで外側の層の内にあるもの。
        int coveredRim = 0;
        // Frame 0 here is the tucked frame, or the prefix or original frame when start is above 0.
        if (frames > 0)
        {
            var ws = prep.NewWorkspace();
            var f0 = pos.AsSpan(0, n3).ToArray();
            var o0 = outer.Frame(0).ToArray();
            for (int v = 0; v < inner.Verts; v++)
                if (prep.Rim[v] && prep.Covered(o0, f0, v, ws)) coveredRim++;
        }
        // `with` keeps the rest of the inner bake and swaps in the new positions.
        return new Result(inner with { Positions = pos }, movedTotal, worst, coveredRim);
    }

    /// <summary>
    /// 名前で渡す形：pad は点が外側の三角形を探す距離、reach は縁の点（裾・袖口）の探す距離、sleeve は動かしてよい点、
    /// board は 1 点が比べる三角形の数。body（体の網）と parts（体の頂点の腕の部分）は受けるが、押す相手は outer だけ。
    /// </summary>
    public static Result Apply(BakeData inner, BakeData outer, bool[]? outerFace, float depthCm, float pad, float reach,
        BakeData? body = null, sbyte[]? parts = null, bool[]? sleeve = null, int board = 12) =>
        Apply(inner, outer, outerFace, depthCm, 3, pad, reach, null, sleeve, board, 0, null, float.PositiveInfinity, 0, null, false, false);

    /// <summary>
    /// GarmentBaker の形：外側の服の覆いの面（袖があれば袖も）の内へ、内側の焼きを寄せる。
    /// </summary>
    public static Result Bake(BakeData inner, GarmentBaker.Garment outer, BakeData outerBake, float depthCm,
        bool[]? mask = null, int[]? progress = null, float reach = 6f, float rim = 1.5f, bool fold = false, bool edgeMid = false,
        ulong[]? hashes = null, int tuckFrom = 0, string? tucked = null, float[]? prefix = null, Action? onFrame = null)
    {
        // Sleeve points join the covering face only for garments that have sleeves.
        var face = outer.Input.HasSleeves ? outer.Input.TorsoOrSleeveVertex : outer.Input.TorsoVertex;
        // tuckFrom counts only when a prefix supplies the earlier frames; otherwise every frame is
        // tucked.
        int from = prefix != null ? tuckFrom : 0;
        // Spread is 3 rings, the candidate budget is 12, and threads 0 means every processor.
        return Apply(inner, outerBake, face, depthCm, 3, reach, rim, progress, mask, 12, 0, null,
            GarmentBaker.TuckHemBelowCm, from, prefix, fold, edgeMid, onFrame);
    }

    /// <summary>押したことで向きが裏返った三角形の点を、押す前へ戻す。戻した点の数を返す。</summary>
    static int UndoFolds(uint[] tris, float[] before, float[] after, bool[] moved)
    {
        // A set, so a point in several flipped triangles is restored and counted once.
        var undo = new HashSet<int>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = (int)tris[t], b = (int)tris[t + 1], c = (int)tris[t + 2];
            if (!moved[a] && !moved[b] && !moved[c]) continue;
            var n0 = Vector3.Cross(V(before, (uint)b) - V(before, (uint)a), V(before, (uint)c) - V(before, (uint)a));
            var n1 = Vector3.Cross(V(after, (uint)b) - V(after, (uint)a), V(after, (uint)c) - V(after, (uint)a));
            // A negative dot means the triangle turned over. A degenerate triangle gives 0 and is
            // not treated as flipped.
            if (Vector3.Dot(n0, n1) < 0)
                foreach (int v in new[] { a, b, c }) if (moved[v]) undo.Add(v);
        }
        foreach (int v in undo)
        {
            after[v * 3] = before[v * 3]; after[v * 3 + 1] = before[v * 3 + 1]; after[v * 3 + 2] = before[v * 3 + 2];
            // Clearing the mark keeps the point out of movedAny and hemMoved.
            moved[v] = false;
        }
        return undo.Count;
    }

    static Vector3 V(float[] xyz, uint i) => new(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);

    /// <summary>
    /// Floor makes negatives round down: with cell 2, −0.5 goes to cell −1, not 0.
    /// </summary>
    static int Cell(float v, float cell) => (int)MathF.Floor(v / cell);

    static int[][] Neighbours(uint[] tris, int count)
    {
        var sets = new HashSet<int>[count];
        for (int i = 0; i < count; i++) sets[i] = [];
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                if (a >= count || b >= count) continue;
                // The sets drop duplicates, since each interior edge appears in two triangles.
                sets[a].Add(b); sets[b].Add(a);
            }
        return sets.Select(s => s.ToArray()).ToArray();
    }

    /// <summary>1 枚の三角形にしか使われない辺の端＝縁の点。</summary>
    static bool[] RimOf(uint[] tris, int count)
    {
        var edges = new Dictionary<(int, int), int>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = (int)tris[t + e], b = (int)tris[t + (e + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // Edges are keyed without direction, so both windings of one edge add to the same
                // count.
                edges[key] = edges.GetValueOrDefault(key) + 1;
            }
        var rim = new bool[count];
        foreach (var ((a, b), n) in edges)
            if (n == 1) { if (a < count) rim[a] = true; if (b < count) rim[b] = true; }
        return rim;
    }
}
