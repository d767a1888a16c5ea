/*
 * Holds the state and helper methods for several garment bake steps. One set tucks an inner
 * garment's frames under an outer or arm mesh with TuckInside.Apply and hides hems with
 * HideUnder.Apply. Others sort points into angle buckets around a centre and rank bones by name
 * prefix. CreaseRelax smooths vertices around creased triangle pairs frame by frame, UntangleState and EdgeCrossingScan
 * find mesh edges that pass through triangles, and HangRepeatCheck reruns the hanging-bone simulation to check
 * that it repeats. The classes reach each other's fields by reference: EdgeCrossingScan reads UntangleState's arrays,
 * SkipNearTest reads EdgeCrossingScan's skip distance, and HemHidePass reaches results through
 * FrameTuckPass.layering. Parallel work keeps per-thread totals and merges them with Interlocked
 * adds.
 */
#nullable enable
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace NorroRia.Bake
{
    public static partial class LightGarments
    {
        sealed partial class SleevePush
        {
            /// <summary>
            /// Passes this garment's current result as the inner bake and the arm bake with its
            /// face mask as the outer one. By the parameter order of TuckFramesAsync below, the rim
            /// reach is 100, only vertices flagged in sleeve may move, and no hem height limit
            /// applies.
            /// </summary>
            internal TuckInside.Result PushSleeveOut() => TuckInside.Apply(arm.layering.result[id],
                arm.armBake, arm.allArm, ArmPushCm, 3, ArmReachCm, 100f,
                null, sleeve, 12, 0, null, float.PositiveInfinity, 0, null, false, false);

            /// <summary>
            /// Makes exactly the same call as PushSleeveOut, so both return equivalent results for the
            /// same state.
            /// </summary>
            internal TuckInside.Result PushSleeveOutAgain() => TuckInside.Apply(arm.layering.result[id],
                arm.armBake, arm.allArm, ArmPushCm, 3, ArmReachCm, 100f,
                null, sleeve, 12, 0, null, float.PositiveInfinity, 0, null, false, false);

            /// <summary>
            /// Copies frames from through from+cnt-1 out of the flat position array. For example,
            /// with Verts=1000, from=10 and cnt=5, it takes floats 30000 to 44999. Dt and Indices
            /// are kept.
            /// </summary>
            internal BakeData FrameWindow(BakeData b) => new BakeData(
                b.Positions.AsSpan(from * b.Verts * 3, cnt * b.Verts * 3).ToArray(), cnt, 0, b.Verts, b.Dt, b.Indices);
        }

        sealed class FrameTuckPass
        {
            /// <summary>
            /// Grows only when a tuck actually runs. Skipped or failed calls add nothing.
            /// </summary>
            public int tuckFrames;
            public LayeringResults layering = null!;

            internal async Task<BakeData> TuckFramesAsync(BakeData innerBake, BakeData outerBake, bool[] outerFace,
                float rimReach = 1.5f, bool[]? movable = null, float hemBelow = float.PositiveInfinity)
            {
                // With the variable set to "1", the input bake is returned unchanged and no frames
                // are counted.
                if (Environment.GetEnvironmentVariable("ATOI_LIGHT_NOFRAMETUCK") == "1") return innerBake;
                // Runs on the thread pool so the caller can await it. Only the rim reach, the
                // movable mask and the hem limit differ from the fixed arguments used by PushSleeveOut.
                var r = await Task.Run(() => TuckInside.Apply(innerBake, outerBake, outerFace,
                    0.5f, 3, 6f, rimReach,
                    null, movable, 12, 0, null, hemBelow, 0, null, false, false));
                tuckFrames += innerBake.Frames;
                return r.Bake;
            }
        }

        sealed class HemHidePass
        {
            public string id = null!;
            public FrameTuckPass tuckPass = null!;

            /// <summary>
            /// Looks up both this garment's result and the outer garment's result by id in
            /// layering.result, so both must already be stored there.
            /// </summary>
            internal HideUnder.Result HideUnderOuter() => HideUnder.Apply(
                tuckPass.layering.result[id], tuckPass.layering.result[tuckPass.layering.outer.Input.GarmentId],
                10, 3f, 8f, 3f,
                false, 60, null, null, false, null);
        }

        sealed class AngleBuckets
        {
            public float oz, ox;
            public int[] buckets = null!;
            public (float lo, float hi)[] bucketY = null!;

            /// <summary>
            /// Maps the angle of (x,z) around (ox,oz) to one of 180 buckets of two degrees each.
            /// Atan2 plus π lies in [0,2π], which scales to [0,180]. A point on +x from the centre
            /// lands in bucket 90, and one on +z lands in bucket 135. The double modulo turns
            /// exactly 180 into 0 and keeps the result non-negative.
            /// </summary>
            internal int BucketOf(float x, float z)
                => ((int)Math.Floor((Math.Atan2(z - oz, x - ox) + Math.PI) / (2 * Math.PI) * 180d) % 180 + 180) % 180;

            /// <summary>
            /// Returns null for an empty bucket so callers can skip it. Otherwise the label gives
            /// the point count and the bucket's Y range with at most one decimal.
            /// </summary>
            internal string? BucketLabel(string nm, int k) => buckets[k] == 0 ? null
                : $"{nm}cm {buckets[k]} 点 裾から{bucketY[k].lo:0.#}〜{bucketY[k].hi:0.#}cm";
        }

        sealed class BoneRanking
        {
            public bool[] torso = null!;
            public string[] boneNames = null!;
            public Func<int, bool>? isTorsoCached;

            internal bool IsTorso(int j) => torso[j];

            /// <summary>
            /// Ranks a bone by name: 0 upper arm, 1 lower arm or any name containing "_bone", 2
            /// chest, 3 spine, 4 for anything else or an index past boneNames. Checks run in order,
            /// so "Chest_bone" gets 1.
            /// </summary>
            internal int RankOf(int b)
            {
                string n = b < boneNames.Length ? boneNames[b] : "";
                if (n.StartsWith("Upper_arm", StringComparison.Ordinal)) return 0;
                if (n.StartsWith("Lower_arm", StringComparison.Ordinal) || n.Contains("_bone"
                    , StringComparison.Ordinal)) return 1;
                if (n.StartsWith("Chest", StringComparison.Ordinal)) return 2;
                if (n.StartsWith("Spine", StringComparison.Ordinal)) return 3;
                return 4;
            }
        }

        sealed class CreaseRelax
        {
            public uint[] tris = null!;
            public float[] rest = null!;
            public float cosRest;
            public BakeData bake = null!;
            public int n;
            public (int, int)[] cand = null!;
            public float cosOn;
            public int[][] nb = null!;
            public bool[] only = null!;
            public int frames;
            public long edges;

            /// <summary>
            /// Returns the unit normal of triangle t from flat xyz data. A near-zero-area triangle
            /// gives the zero vector, so its dot product with any normal is 0.
            /// </summary>
            internal Vector3 UnitNormal(ReadOnlySpan<float> p, int t)
            {
                int a = (int)tris[t * 3], b = (int)tris[t * 3 + 1], c = (int)tris[t * 3 + 2];
                var pa = new Vector3(p[a * 3], p[a * 3 + 1], p[a * 3 + 2]);
                var n = Vector3.Cross(new Vector3(p[b * 3], p[b * 3 + 1], p[b * 3 + 2]) - pa,
                    new Vector3(p[c * 3], p[c * 3 + 1], p[c * 3 + 2]) - pa);
                float L = n.Length();
                return L > 1e-12f ? n / L : Vector3.Zero;
            }

            /// <summary>
            /// True when the two triangles' rest normals are closer than the angle whose cosine is
            /// cosRest.
            /// </summary>
            internal bool FlatAtRest((int, int) pr)
                => Vector3.Dot(UnitNormal(rest, pr.Item1), UnitNormal(rest, pr.Item2)) > cosRest;

            /// <summary>
            /// Acts as the body of a parallel loop over frames with a per-thread (frames, edges)
            /// total. It smooths frame f in place inside bake.Positions.
            /// </summary>
            internal (int, long) RelaxFrame(int f, ParallelLoopState loopState, (int fr, long ed) acc)
            {
                var p = bake.Positions.AsSpan(f * n * 3, n * 3);
                bool[]? hit = null;
                int hits = 0;
                foreach (var (t1, t2) in cand)
                {
                    // A pair counts as creased when its normals' dot product falls below cosOn.
                    // For example, cosOn=0.5 flags pairs bent more than 60 degrees.
                    if (Vector3.Dot(UnitNormal(p, t1), UnitNormal(p, t2)) >= cosOn) continue;
                    // Allocated only on the first crease, so a frame without creases returns the
                    // total unchanged and is not counted.
                    hit ??= new bool[n];
                    hits++;
                    for (int k = 0; k < 3; k++) { hit[(int)tris[t1 * 3 + k]] = true; hit[(int)tris[t2 * 3 + k]] = true; }
                }
                if (hit == null) return acc;
                // Grows the marked set by one ring of neighbours. The growth reads the unchanged
                // hit array so it never spreads further than one ring.
                var mark = (bool[])hit.Clone();
                for (int v = 0; v < n; v++)
                {
                    if (!hit[v]) continue;
                    foreach (int q in nb[v]) mark[q] = true;
                }
                if (only != null)
                {
                    // When only is set, vertices outside it are never smoothed.
                    for (int q = 0; q < n; q++) mark[q] &= only[q];
                }
                var o = (float[])p.ToArray().Clone();
                var cur = (float[])o.Clone();
                // Each pass reads o and writes cur. A marked vertex moves halfway to the mean of
                // its neighbours: at 0 with neighbours at 2 and 4, it goes to 1.5. After the swap,
                // o holds the new positions and is copied into cur, so the next pass starts level.
                for (int it = 0; it < CreaseIters; it++)
                {
                    for (int v = 0; v < n; v++)
                    {
                        if (!mark[v] || nb[v].Length == 0) continue;
                        float sx = 0, sy = 0, sz = 0;
                        foreach (int q in nb[v]) { sx += o[q * 3]; sy += o[q * 3 + 1]; sz += o[q * 3 + 2]; }
                        int c = nb[v].Length;
                        cur[v * 3]     = 0.5f * (o[v * 3]     + sx / c);
                        cur[v * 3 + 1] = 0.5f * (o[v * 3 + 1] + sy / c);
                        cur[v * 3 + 2] = 0.5f * (o[v * 3 + 2] + sz / c);
                    }
                    (cur, o) = (o, cur);
                    Array.Copy(o, cur, o.Length);
                }
                // Writes back into the shared bake array. Each frame owns its own slice, so
                // parallel frames never overlap.
                o.AsSpan().CopyTo(p);
                return (acc.fr + 1, acc.ed + hits);
            }

            /// <summary>
            /// Merges one thread's totals once it finishes. The Interlocked adds keep concurrent
            /// merges from losing counts.
            /// </summary>
            internal void AddTotals((int, long) acc)
            {
                Interlocked.Add(ref frames, acc.Item1);
                Interlocked.Add(ref edges, acc.Item2);
            }
        }

        sealed class UntangleState
        {
            public int tc;
            public List<(int a, int b)> edges = null!;
            public float[] xyz = null!;
            public uint[] tris = null!;
            public IReadOnlyList<Vector3>? skipNear;
            public float skipCm;
            public bool[] everMoved = null!;
            public float[] original = null!;

            internal Vector3 UnitNormal(float[] p, int t)
            {
                int a = (int)tris[t * 3], b = (int)tris[t * 3 + 1], c = (int)tris[t * 3 + 2];
                var pa = new Vector3(p[a * 3], p[a * 3 + 1], p[a * 3 + 2]);
                var n = Vector3.Cross(new Vector3(p[b * 3], p[b * 3 + 1], p[b * 3 + 2]) - pa,
                    new Vector3(p[c * 3], p[c * 3 + 1], p[c * 3 + 2]) - pa);
                float L = n.Length();
                return L > 1e-12f ? n / L : Vector3.Zero;
            }

            /// <summary>
            /// Puts triangle t's moved vertices back at their original positions and clears
            /// everMoved, so each vertex is restored and counted at most once.
            /// </summary>
            internal void RestoreTriangle(int t, ref LightGarments.RestoreCount counts)
            {
                for (int k = 0; k < 3; k++)
                {
                    int v = (int)tris[t * 3 + k];
                    if (!everMoved[v]) continue;
                    Array.Copy(original, v * 3, xyz, v * 3, 3);
                    everMoved[v] = false;
                    counts.restored++;
                }
            }
        }

        sealed class EdgeCrossingScan
        {
            public TriangleGrid grid = null!;
            public ConcurrentBag<(int, int, int)> found = null!;
            public LightGarments.UntangleState state = null!;

            /// <summary>
            /// Tests edges in the half-open range [Item1, Item2). The seen array and a stamp that
            /// rises per edge stop the grid from listing a triangle twice, without clearing the
            /// array between edges.
            /// </summary>
            internal void ScanRange(Tuple<int, int> range)
            {
                var cand = new List<int>();
                var seen = new int[state.tc];
                int stamp = 0;
                for (int e = range.Item1; e < range.Item2; e++)
                {
                    var (ea, eb) = state.edges[e];
                    var pa = new Vector3(state.xyz[ea * 3], state.xyz[ea * 3 + 1], state.xyz[ea * 3 + 2]);
                    var pb = new Vector3(state.xyz[eb * 3], state.xyz[eb * 3 + 1], state.xyz[eb * 3 + 2]);
                    var d = pb - pa;
                    var lo = Vector3.Min(pa, pb);
                    var hi = Vector3.Max(pa, pb);
                    cand.Clear();
                    grid.Query(lo.X, lo.Y, lo.Z, hi.X, hi.Y, hi.Z, cand, seen, ++stamp);
                    foreach (int t in cand)
                    {
                        int ta = (int)state.tris[t * 3], tb = (int)state.tris[t * 3 + 1], tc = (int)state.tris[t * 3 + 2];
                        // Triangles that share an endpoint with the edge are skipped, because the
                        // edge meets them anyway.
                        if (ta == ea || ta == eb || tb == ea || tb == eb || tc == ea || tc == eb) continue;
                        float u = TriMath.RayHit(pa, d,
                            new Vector3(state.xyz[ta * 3], state.xyz[ta * 3 + 1], state.xyz[ta * 3 + 2]),
                            new Vector3(state.xyz[tb * 3], state.xyz[tb * 3 + 1], state.xyz[tb * 3 + 2]),
                            new Vector3(state.xyz[tc * 3], state.xyz[tc * 3 + 1], state.xyz[tc * 3 + 2]));
                        // u measures along pa + d*u, so only hits inside the segment count. The
                        // negated test also rejects NaN.
                        if (!(u >= 0 && u <= 1)) continue;
                        if (state.skipNear != null && state.skipCm > 0)
                        {
                            var hp = pa + d * u;
                            // Ignores the hit if it lies below any skipNear point's Y plus skipCm.
                            // With skipCm=2 and a point at Y=10, hits below Y=12 are dropped.
                            if (state.skipNear.Any(q => hp.Y < q.Y + state.skipCm)) continue;
                        }
                        // A ConcurrentBag is used because ranges may run on several threads at
                        // once.
                        found.Add((ea, eb, t));
                    }
                }
            }
        }

        sealed class SkipNearTest
        {
            public Vector3 hp;
            public LightGarments.EdgeCrossingScan edgeScan = null!;

            /// <summary>
            /// Applies the same height test as the skipNear check in ScanRange to a single point.
            /// </summary>
            internal bool IsBelowSkip(Vector3 q) => hp.Y < q.Y + edgeScan.state.skipCm;
        }

        sealed class HangRepeatCheck
        {
            public float[] input = null!;
            public HangingBones hb = null!;
            public float[] M0 = null!;
            public HangingBones.Recorder rec0 = null!;
            public float[] rest = null!;
            public CultureInfo inv = null!;
            public string[] par = null!;
            public Action<int>? parallelSlot;

            /// <summary>
            /// Reruns hb.Apply count times on fresh copies of input, each with a new recorder.
            /// Every trace is compared with rec0 and every result with rest, and the outcome is
            /// returned as a one-line summary.
            /// </summary>
            internal string RunRepeats(string where, int count)
            {
                int bad = 0;
                string? first = null;
                float worst = 0;
                var badN = new List<string>();
                for (int k = 0; k < count; k++)
                {
                    var rec = new HangingBones.Recorder(1 << 19);
                    // The recorder is static, and finally clears it even when Apply throws.
                    HangingBones.Rec = rec;
                    float[] v = (float[])input.Clone();
                    try { hb.Apply(M0, 0, v, new HangingBones.State(), double.NaN); }
                    finally { HangingBones.Rec = null; }
                    string? d = HangingBones.Recorder.FirstDiff(rec0, rec);
                    float m = MaxAbsDiff(v, rest);
                    worst = Math.Max(worst, m);
                    // A run counts as different only when its trace differs. worst covers every
                    // run, and first keeps the first difference found.
                    if (d != null) { bad++; first ??= d; badN.Add(m.ToString("0.000000", inv)); }
                }
                // Lists at most eight per-run differences.
                return $"{where} {bad}/{count} 回違う（差 最大 {worst:0.000000}{(badN.Count > 0 ? "、違う回 " + string.Join(",", badN.Take(8)) : "")}）{(first == null ? "" : "：" + first)}";
            }

            internal string RunOnPoolThread() => RunRepeats("裏のスレッド", HangRepeat);

            /// <summary>
            /// Creates the per-index delegate on first use. Each index writes only its own slot in
            /// par.
            /// </summary>
            internal ParallelLoopResult RunParallel() => Parallel.For(0, par.Length, parallelSlot ??= RunParallelSlot);

            /// <summary>
            /// Each parallel worker runs half of HangRepeat, but at least once.
            /// </summary>
            internal void RunParallelSlot(int i) => par[i] = RunRepeats($"並列{i}", Math.Max(1, HangRepeat / 2));
        }
    }
}
