/*
 * Corrects a front overlap on a garment mesh where the FrontLeft panel has ended up inside the
 * FrontRight one. When seam pairs are given, each pair is first re-placed along the direction from
 * its nearest body point, so the left point sits a set clearance outside the right one. That shift
 * is then passed, halved per hop, to neighbouring mesh points that were not moved. Next, in
 * repeated fixed steps, the vertices of left faces whose outward-normal ray still hits a right
 * face are pushed outward, with a cap per vertex. Vertices of faces still covered at the end go
 * back to their pre-step positions, and a Result reports areas and distances from each stage.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 前中心の打ち合わせの開き（左が右の内側に入る逆転）を直す。
/// <para>
/// 先に打ち合わせの対の段を体の法線に沿って置き直し（内外が逆なら入れ替え、足りない重なりを作る）、
/// 動かした量を隣の点へ減らしながら分ける。次に、体から外向きの法線の光線が右の面に当たる左の面を
/// 少しずつ外へ送り、最後まで当たりが残った面の点は元へ戻す。
/// </para>
/// </summary>
public static class FrontLapFixer
{
    #region 定数

    /// <summary>一回に送る幅。</summary>
    public static double StepCm = 0.15;

    /// <summary>体から離しておく最小の距離。</summary>
    public static double BodyMarginCm = 1.0;

    /// <summary>一点を送る最大。</summary>
    public static double MaxMoveCm = 3.0;

    /// <summary>打ち合わせの順序を直す工程を動かす。</summary>
    public static bool PairStage = true;

    /// <summary>動かした段の両隣までの広がり。連続な形にする。</summary>
    public static int PairSmoothHops = 2;

    /// <summary>区間の上とみなす余白。立ち上がりの頂点の Y にこれを足した所より上は
    /// 光線の工程で触らない。</summary>
    public static double LapTopMarginCm = 1.0;

    #endregion

    #region 本体

    /// <param name="lapPairs">同じ左右の段のつなぎ（左、右）。</param>
    /// <param name="lapClearanceCm">対の段で欲しい前後の重なり。0.55=5.5mm。足りない対の段を
    /// 体の法線に沿って置き直して作り出す。</param>
    /// <param name="lapTopY">立ち上がりの頂点の Y。これより上（＋<see cref="LapTopMarginCm"/>）は触らない。</param>
    public static Result? Fix(Vec3[] verts, IReadOnlyList<int[]> tris, IReadOnlyList<PanelId> panels,
        IReadOnlyList<Vec3> bodyVerts,
        IReadOnlyList<(int Left, int Right)>? lapPairs = null, double lapClearanceCm = 0.55,
        double? lapTopY = null)
    {
        // Null means nothing was done: the mesh is empty, the body is empty, or the face list and
        // the per-face panel list differ in length.
        if (verts.Length == 0 || tris.Count != panels.Count || bodyVerts.Count == 0)
        {
            return null;
        }

        // 前中心の左右を使う。片方だけなら重なる相手が無い。
        var leftTris = new List<int[]>();
        // Triangles are split by panel only; faces of any other panel are ignored by both stages.
        var rightTris = new List<int[]>();
        for (var t = 0; t < tris.Count; t++)
        {
            if (panels[t] == PanelId.FrontLeft)
            {
                leftTris.Add(tris[t]);
            }
            else if (panels[t] == PanelId.FrontRight)
            {
                rightTris.Add(tris[t]);
            }
        }
        // With no face on one side there is nothing to overlap, so the method also returns null
        // here.
        if (leftTris.Count == 0 || rightTris.Count == 0)
        {
            return null;
        }

        // This one spatial grid over the body points serves every nearest-body lookup in both
        // stages.
        var bodyGrid = LayerTuck.BuildPointGrid(bodyVerts);

        // 区間の上（立ち上がりの頂点＋余白より大きい Y）か。
        bool Above(Vec3 point) => lapTopY is { } top && point.Y > top + LapTopMarginCm;

        // 動かした点の元の位置と進んだ量、上限に達した点。
        var backup = new Dictionary<int, Vec3>();
        // backup holds each vertex's position before its first ray-stage step, and moved holds its
        // summed step length. Pair-stage moves are not recorded here, so restoring from backup
        // returns a vertex to its post-pair position.
        var moved = new Dictionary<int, double>();
        var hitCap = new HashSet<int>();
        // maxMove is the largest summed step length, taken before any vertex is restored, so it
        // can exceed the displacement that finally remains.
        var maxMove = 0.0;
        // 対の工程で動かした量（点ごと、後勝ち）。
        var pairDelta = new Dictionary<int, Vec3>();

        // 打ち合わせの順序を先に直す（対の工程）。
        var before = 0.0;
        var pairMoved = 0;
        var pairInverted = 0;
        var pairSmooth = 0;
        var pairMax = 0.0;
        // This stays -1 unless the pair stage runs with at least one pair; Result.ToString uses
        // its sign to choose the summary form.
        var beforeCm2 = -1.0;
        if (PairStage)
        {
            if (lapPairs is { Count: > 0 })
            {
                // The baseline uses a right grid built before any pair move and the same Above
                // test as the ray stage. Above is false whenever lapTopY is null; with lapTopY 40
                // and the default margin, a centroid at Y 41.2 is skipped.
                beforeCm2 = InvertedArea(verts, leftTris,
                    LayerTuck.BuildTriangleGrid(verts, rightTris),
                    bodyVerts, bodyGrid, Above);
                // Pairs are handled in order against the current positions. A vertex named in
                // several pairs starts from where an earlier pair left it, and the last pair
                // overwrites its pairDelta entry.
                foreach (var (l0, r0) in lapPairs)
                {
                    var l = l0;
                    var r = r0;
                    // Out-of-range indices and pairs that name one vertex twice are skipped
                    // without being counted.
                    if (l < 0 || r < 0 || l >= verts.Length || r >= verts.Length || l == r)
                    {
                        continue;
                    }
                    // はみ出しの向きは、対の中点から一番近い体の点へ向かう法線で決める。
                    var c1 = verts[l];
                    var c2 = verts[r];
                    // The direction is taken from the pair midpoint, so both points move along one
                    // shared line.
                    var cmid = new Vec3((c1.X + c2.X) / 2, (c1.Y + c2.Y) / 2, (c1.Z + c2.Z) / 2);
                    // -1 means no body point was found within the search shells, and the pair is
                    // left alone.
                    var ni = NearestBodyIndex(cmid, bodyVerts, bodyGrid);
                    if (ni < 0)
                    {
                        continue;
                    }
                    var n = bodyVerts[ni];
                    var bnx = cmid.X - n.X;
                    var bnz = cmid.Y - n.Y;
                    var bny = cmid.Z - n.Z;
                    // The vector from the nearest body point to the midpoint is normalised; a
                    // midpoint lying on that body point gives no direction, so the pair is
                    // skipped.
                    var bm = Math.Sqrt(bnx * bnx + bnz * bnz + bny * bny);
                    if (bm < 1e-6)
                    {
                        continue;
                    }
                    bnx /= bm;
                    bnz /= bm;
                    bny /= bm;
                    // pl and pr are the heights of the left and right points above that body point
                    // along the shared direction; left must exceed right by lapClearanceCm.
                    var pl = (c1.X - n.X) * bnx + (c1.Y - n.Y) * bnz + (c1.Z - n.Z) * bny;
                    var pr = (c2.X - n.X) * bnx + (c2.Y - n.Y) * bnz + (c2.Z - n.Z) * bny;
                    // Pairs already at least lapClearanceCm apart, within a 1e-9 tolerance, are
                    // not touched.
                    if (pl - pr >= lapClearanceCm - 1e-9)
                    {
                        continue;
                    }
                    // A negative difference means left lies below right and is counted as
                    // inverted. Every pair reaching this point is counted as adjusted, including
                    // correctly ordered pairs with too little clearance.
                    if (pl - pr < 0)
                    {
                        pairInverted++;
                    }
                    pairMoved++;
                    // 右を内側の高さへ、左をその重なりぶん外へ置く。
                    var floor = Math.Max(BodyMarginCm, Math.Min(pl, pr));
                    var ntarget = floor + lapClearanceCm;
                    var resR = floor - pr;
                    var resL = ntarget - pl;
                    // Both points move only along the shared direction, so their positions across
                    // it are kept.
                    verts[r] = new Vec3(c2.X + bnx * resR, c2.Y + bnz * resR, c2.Z + bny * resR);
                    verts[l] = new Vec3(c1.X + bnx * resL, c1.Y + bnz * resL, c1.Z + bny * resL);
                    pairDelta[r] = new Vec3(bnx * resR, bnz * resR, bny * resR);
                    pairDelta[l] = new Vec3(bnx * resL, bnz * resL, bny * resL);
                    // pairMax is the largest single-point shift in the pair stage, inward or
                    // outward.
                    pairMax = Math.Max(pairMax, Math.Max(Math.Abs(resR), Math.Abs(resL)));
                }
                // 押した点の動きを隣の「動かしていない」点へ減らしながら送る。
                if (pairDelta.Count > 0 && PairSmoothHops > 0)
                {
                    // Every listed pair point is marked, including skipped ones and ones needing
                    // no change. They all start frozen, so smoothing never moves a pair point.
                    var hot = new HashSet<int>();
                    foreach (var (l0, r0) in lapPairs)
                    {
                        var l = l0;
                        var r = r0;
                        hot.Add(l);
                        hot.Add(r);
                    }
                    // adj is an undirected edge map over the front-left and front-right faces;
                    // faces with fewer than three indices are skipped, and only the first three
                    // corners are linked.
                    var adj = new Dictionary<int, HashSet<int>>();
                    void Link(int a, int b)
                    {
                        if (!adj.TryGetValue(a, out var s))
                        {
                            adj[a] = s = new HashSet<int>();
                        }
                        s.Add(b);
                    }
                    foreach (var t in leftTris.Concat(rightTris))
                    {
                        if (t.Length < 3)
                        {
                            continue;
                        }
                        Link(t[0], t[1]);
                        Link(t[1], t[0]);
                        Link(t[1], t[2]);
                        Link(t[2], t[1]);
                        Link(t[2], t[0]);
                        Link(t[0], t[2]);
                    }
                    // ring starts from the full pair shifts; each hop feeds the current ring into
                    // its unfrozen neighbours and then freezes them.
                    var ring = new Dictionary<int, Vec3>(pairDelta);
                    var frozen = new HashSet<int>(hot);
                    // Example: a neighbour of two pair points shifted 0.4 and 0.2 moves 0.3 × 0.5
                    // = 0.15. A hop-2 point fed only from it moves 0.3 × 0.25 = 0.075.
                    for (var hop = 1; hop <= PairSmoothHops; hop++)
                    {
                        var scale = Math.Pow(0.5, hop); // 段から離れるほど動きを減らす
                        var acc = new Dictionary<int, (Vec3 Sum, int Count)>();
                        foreach (var (s, v) in ring)
                        {
                            if (!adj.TryGetValue(s, out var nbrs))
                            {
                                continue;
                            }
                            foreach (var nb in nbrs)
                            {
                                if (frozen.Contains(nb))
                                {
                                    continue;
                                }
                                // A neighbour reached from several ring points receives the plain
                                // average of their shifts.
                                acc[nb] = acc.TryGetValue(nb, out var p)
                                    ? (new Vec3(p.Sum.X + v.X, p.Sum.Y + v.Y, p.Sum.Z + v.Z), p.Count + 1)
                                    : (v, 1);
                            }
                        }
                        var next = new Dictionary<int, Vec3>();
                        foreach (var (nb, p) in acc)
                        {
                            // scale is 0.5 on the first hop and 0.25 on the second, applied to the
                            // unscaled average.
                            var avg = new Vec3(p.Sum.X / p.Count * scale, p.Sum.Y / p.Count * scale, p.Sum.Z / p.Count * scale);
                            if (hop == 1)
                            {
                                avg = new Vec3(p.Sum.X / p.Count * 0.5, p.Sum.Y / p.Count * 0.5, p.Sum.Z / p.Count * 0.5);
                            }
                            // The trial position is checked against the body before it is
                            // accepted.
                            var np = new Vec3(verts[nb].X + avg.X, verts[nb].Y + avg.Y, verts[nb].Z + avg.Z);
                            // 体に近づきすぎる所は動かさない
                            if (LayerTuck.Nearest(np, bodyVerts, bodyGrid) < BodyMarginCm)
                            {
                                // A point refused for being within BodyMarginCm of the body is
                                // frozen and kept out of the next ring, so the shift does not pass
                                // through it.
                                frozen.Add(nb);
                                continue;
                            }
                            verts[nb] = np;
                            frozen.Add(nb);
                            pairSmooth++;
                            // The next ring stores the unscaled average; the next hop applies its
                            // own scale to it.
                            next[nb] = new Vec3(p.Sum.X / p.Count, p.Sum.Y / p.Count, p.Sum.Z / p.Count);
                        }
                        ring = next;
                        // Smoothing stops early once a hop moves no point.
                        if (ring.Count == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        // 光線の工程の相手（対の工程の後の右の面）。
        var rightGrid = LayerTuck.BuildTriangleGrid(verts, rightTris);

        // 区間の上で光線が右に当たる面積（数えず触らない）。
        var aboveLap = 0.0;

        // 右に覆われた左の面積を返す。<paramref name="want"/> を渡したときは、その面の点へ
        // 外向きの法線を積み、区間の上のぶんを <c>aboveLap</c> に分ける。
        double Plan(Dictionary<int, Vec3>? want)
        {
            // With want null, Plan only measures: aboveLap keeps its value and no directions are
            // gathered.
            var area = 0.0;
            if (want is not null)
            {
                aboveLap = 0;
            }
            foreach (var t in leftTris)
            {
                // Faces with fewer than three indices or with an out-of-range corner are skipped.
                if (t.Length < 3 || t[0] >= verts.Length || t[1] >= verts.Length || t[2] >= verts.Length)
                {
                    continue;
                }
                var a = verts[t[0]];
                var b = verts[t[1]];
                var c = verts[t[2]];
                // Degenerate faces add no area and no direction.
                var ta = LayerTuck.TriangleArea(a, b, c);
                if (ta <= 1e-12)
                {
                    continue;
                }
                var centroid = new Vec3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
                // OutwardNormal may return null. Such faces, and faces whose centroid ray along
                // the normal meets no right face, are left out.
                var n = LayerTuck.OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid);
                if (n is not Vec3 normal || !LayerTuck.Covered(rightGrid, centroid, normal))
                {
                    continue;
                }
                // Covered faces above the lap top go to aboveLap only while planning; they never
                // enter the returned area and are never moved.
                if (Above(centroid))
                {
                    if (want is not null)
                    {
                        aboveLap += ta;
                    }
                    continue;
                }
                area += ta;
                if (want is not null)
                {
                    foreach (var v in t)
                    {
                        // A vertex shared by several covered faces sums their normals. The sum is
                        // normalised when the step is taken, so the direction is a blend and the
                        // step length stays StepCm.
                        want[v] = want.TryGetValue(v, out var p)
                            ? new Vec3(p.X + normal.X, p.Y + normal.Y, p.Z + normal.Z)
                            : normal;
                    }
                }
            }
            return area;
        }

        // This allows enough passes to reach MaxMoveCm at StepCm each, plus two. A vertex moves at
        // most once per pass, so the cap stops it after MaxMoveCm.
        var iters = (int)Math.Ceiling(MaxMoveCm / StepCm) + 2;
        for (var it = 0; it < iters; it++)
        {
            var want = new Dictionary<int, Vec3>();
            var area = Plan(want);

            // before is the covered area after the pair stage and before any ray step, so with
            // pairs it is also the pair stage's result.
            if (it == 0)
            {
                // 光線の工程の前の開き量。
                before = area;
            }
            // The loop stops as soon as no covered face remains below the lap top.
            if (want.Count == 0)
            {
                break;
            }

            var moved_here = false;
            foreach (var (i, dir) in want)
            {
                // Capped vertices stay put and are recorded; the 1e-9 tolerance absorbs rounding
                // in the summed StepCm.
                if (moved.TryGetValue(i, out var d) && d >= MaxMoveCm - 1e-9)
                {
                    hitCap.Add(i);
                    continue;
                }
                var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
                if (len < 1e-12)
                {
                    continue;
                }
                var v = verts[i];
                // Only the first pre-step position is kept, so a later restore undoes every step
                // at once.
                if (!backup.ContainsKey(i))
                {
                    backup[i] = v;
                }
                verts[i] = new Vec3(v.X + dir.X / len * StepCm, v.Y + dir.Y / len * StepCm, v.Z + dir.Z / len * StepCm);
                moved[i] = (moved.TryGetValue(i, out var d0) ? d0 : 0) + StepCm;
                maxMove = Math.Max(maxMove, moved[i]);
                moved_here = true;
            }
            // If every wanted vertex is capped or has a zero-length summed normal, another pass
            // would change nothing.
            if (!moved_here)
            {
                break;
            }
        }

        // 送っても当たりが残った面の点は元へ戻す。
        var gate = new HashSet<int>();
        Plan(null);
        // The covered test from Plan is repeated on the final positions, and every corner of a
        // still-covered face below the lap top is marked.
        foreach (var t in leftTris)
        {
            if (t.Length < 3 || t[0] >= verts.Length || t[1] >= verts.Length || t[2] >= verts.Length)
            {
                continue;
            }
            var a = verts[t[0]];
            var b = verts[t[1]];
            var c = verts[t[2]];
            if (LayerTuck.TriangleArea(a, b, c) <= 1e-12)
            {
                continue;
            }
            var centroid = new Vec3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            var n = LayerTuck.OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid);
            if (n is not Vec3 normal || !LayerTuck.Covered(rightGrid, centroid, normal))
            {
                continue;
            }
            if (Above(centroid))
            {
                continue;
            }
            foreach (var v in t)
            {
                gate.Add(v);
            }
        }
        var gated = 0;
        // Only marked vertices that moved in the ray stage return to their post-pair position.
        // This happens even if their other faces were cleared; pair and smoothing shifts are never
        // undone.
        foreach (var i in gate)
        {
            if (backup.TryGetValue(i, out var orig))
            {
                verts[i] = orig;
                gated++;
            }
        }
        var retainedMax = 0.0;
        var retained = 0;
        var bbBefore = 0.0;
        var bbAfter = 0.0;
        // The statistics cover only ray-stage vertices that keep their steps: their count, their
        // largest actual displacement, and their mean nearest-body distance before and after.
        foreach (var (i, orig) in backup)
        {
            if (gate.Contains(i))
            {
                continue;
            }
            retained++;
            var v = verts[i];
            retainedMax = Math.Max(retainedMax, Math.Sqrt(
                (v.X - orig.X) * (v.X - orig.X) + (v.Y - orig.Y) * (v.Y - orig.Y) + (v.Z - orig.Z) * (v.Z - orig.Z)));
            bbBefore += LayerTuck.Nearest(orig, bodyVerts, bodyGrid);
            bbAfter += LayerTuck.Nearest(v, bodyVerts, bodyGrid);
        }
        // With no vertex retained, both means stay 0.
        if (retained > 0)
        {
            bbBefore /= retained;
            bbAfter /= retained;
        }
        // The final covered area is measured after restoration, against the same right grid as the
        // steps.
        var after = Plan(null);

        // Moved here is the retained count, while MaxMoveCm is the step total before restoring.
        return new Result(before, after, retained, maxMove, hitCap.Count, retainedMax, bbBefore, bbAfter)
        {
            PairCount = lapPairs?.Count ?? 0,
            PairInverted = pairInverted,
            PairAdjusted = pairMoved,
            PairSmoothed = pairSmooth,
            PairMaxMoveCm = pairMax,
            PairBeforeCm2 = beforeCm2,
            LapTopY = lapTopY,
            AboveLapCm2 = aboveLap
        };
    }

    #endregion

    #region 補助

    /// <summary>一番近い体の点の番号（見つからなければ -1）。格子を内から外へ殻ごとに広げて探す。</summary>
    private static int NearestBodyIndex(Vec3 p, IReadOnlyList<Vec3> bodyVerts,
        Dictionary<(int, int, int), List<int>> bodyGrid)
    {
        // The query cell uses the same LayerTuck.Cell mapping that keys bodyGrid.
        var cx = LayerTuck.Cell(p.X);
        var cy = LayerTuck.Cell(p.Y);
        var cz = LayerTuck.Cell(p.Z);
        var bestSq = double.MaxValue;
        var best = -1;
        // Shell 1 scans the 3×3×3 block around the point's cell, and each later shell scans only
        // the surface of its cube. After 12 shells with no point found, -1 is returned.
        for (var shell = 1; shell <= 12; shell++)
        {
            for (var dx = -shell; dx <= shell; dx++)
            {
                for (var dy = -shell; dy <= shell; dy++)
                {
                    for (var dz = -shell; dz <= shell; dz++)
                    {
                        // 内側の殻は見終わっているので外周だけ見る
                        if (shell > 1 && Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != shell)
                        {
                            continue;
                        }
                        if (!bodyGrid.TryGetValue((cx + dx, cy + dy, cz + dz), out var cell))
                        {
                            continue;
                        }
                        foreach (var idx in cell)
                        {
                            var q = bodyVerts[idx];
                            var dsq = (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) + (p.Z - q.Z) * (p.Z - q.Z);
                            if (dsq < bestSq)
                            {
                                bestSq = dsq;
                                best = idx;
                            }
                        }
                    }
                }
            }
            // From shell 2 on, the search stops once the best distance is at most (shell - 1) ×
            // 3.0.
            if (best >= 0 && shell >= 2 && Math.Sqrt(bestSq) <= (shell - 1) * 3.0)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>区間の上を除き、外向きの法線の光線が右の面に当たる左の面積。</summary>
    private static double InvertedArea(Vec3[] verts, List<int[]> leftTris,
        Dictionary<(int, int, int), List<(Vec3, Vec3, Vec3)>> rightGrid,
        IReadOnlyList<Vec3> bodyVerts, Dictionary<(int, int, int), List<int>> bodyGrid,
        Func<Vec3, bool> aboveLap)
    {
        // This counts the same way as Plan without gathering directions. It tests Above before
        // asking for a normal, so faces above the lap top need no normal lookup.
        var area = 0.0;
        foreach (var t in leftTris)
        {
            if (t.Length < 3 || t[0] >= verts.Length || t[1] >= verts.Length || t[2] >= verts.Length)
            {
                continue;
            }
            var a = verts[t[0]];
            var b = verts[t[1]];
            var c = verts[t[2]];
            var ta = LayerTuck.TriangleArea(a, b, c);
            if (ta <= 1e-12)
            {
                continue;
            }
            var centroid = new Vec3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            if (aboveLap(centroid))
            {
                continue;
            }
            if (LayerTuck.OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid) is Vec3 normal
                && LayerTuck.Covered(rightGrid, centroid, normal))
            {
                area += ta;
            }
        }
        return area;
    }

    /// <summary>原点 <paramref name="origin"/> から向き <paramref name="dir"/> の光線が三角形に
    /// 当たるか（距離 0.001〜30）。</summary>
    private static bool RayHits(Vec3 origin, Vec3 dir, Vec3 a, Vec3 b, Vec3 c)
    {
        // This is the Möller–Trumbore ray–triangle test, built from the two edges from corner a.
        var e1x = b.X - a.X;
        var e1y = b.Y - a.Y;
        var e1z = b.Z - a.Z;
        var e2x = c.X - a.X;
        var e2y = c.Y - a.Y;
        var e2z = c.Z - a.Z;
        var px = dir.Y * e2z - dir.Z * e2y;
        var py = dir.Z * e2x - dir.X * e2z;
        var pz = dir.X * e2y - dir.Y * e2x;
        // A determinant near zero means the ray runs parallel to the triangle's plane, so there is
        // no hit.
        var det = e1x * px + e1y * py + e1z * pz;
        if (Math.Abs(det) < 1e-12)
        {
            return false;
        }
        var inv = 1.0 / det;
        var sx = origin.X - a.X;
        var sy = origin.Y - a.Y;
        var sz = origin.Z - a.Z;
        // u and v are barycentric coordinates of the crossing point; outside 0..1, or with u + v
        // over 1, the crossing point lies outside the triangle.
        var u = (sx * px + sy * py + sz * pz) * inv;
        if (u < 0 || u > 1)
        {
            return false;
        }
        var qx = sy * e1z - sz * e1y;
        var qy = sz * e1x - sx * e1z;
        var qz = sx * e1y - sy * e1x;
        var v = (dir.X * qx + dir.Y * qy + dir.Z * qz) * inv;
        if (v < 0 || u + v > 1)
        {
            return false;
        }
        // dist is measured in multiples of dir's length; only hits farther than 0.001 and at most
        // 30 along the ray count.
        var dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
        return dist > 0.001 && dist <= 30;
    }

    #endregion

    #region 開き量

    /// <summary>
    /// BeforeCm2 is the covered area after the pair stage, and AfterCm2 is the area after
    /// restoration. HitCap counts vertices refused a step at the cap, and the Body values are mean
    /// nearest-body distances of the retained vertices.
    /// </summary>
    public sealed record Result(
        double BeforeCm2,
        double AfterCm2,
        int Moved,
        double MaxMoveCm,
        int HitCap,
        double RetainedMaxCm,
        double BodyBeforeCm,
        double BodyAfterCm)
    {
        /// <summary>対の工程（打ち合わせの順序）の結果。</summary>
        public int PairCount { get; init; }

        /// <summary>
        /// This counts pairs whose left point lay below the right one.
        /// </summary>
        public int PairInverted { get; init; }

        /// <summary>
        /// This counts all re-placed pairs, the inverted ones included.
        /// </summary>
        public int PairAdjusted { get; init; }

        /// <summary>
        /// This counts neighbour points moved by smoothing.
        /// </summary>
        public int PairSmoothed { get; init; }

        /// <summary>
        /// This is the largest single shift in the pair stage, in cm.
        /// </summary>
        public double PairMaxMoveCm { get; init; }

        /// <summary>対の工程の前の開き量。負は見ていない。</summary>
        public double PairBeforeCm2 { get; init; } = -1;

        /// <summary>区間で絞ったときの立ち上がりの頂点の Y（区間の上は光線で触らない。上＝大きい Y。
        /// この Y＋<see cref="FrontLapFixer.LapTopMarginCm"/>より上を指す）。</summary>
        public double? LapTopY { get; init; }

        /// <summary>区間の上で光線が右に当たった面積（数えず触らない）。</summary>
        public double AboveLapCm2 { get; init; }

        public override string ToString()
        {
            // The summary multiplies cm by 10 to show mm. The pair section appears only when
            // PairBeforeCm2 is not negative, and the body-distance line only when some vertex kept
            // its steps.
            return (PairBeforeCm2 >= 0
                       ? $"打ち合わせの順序を直した: 対の段 逆転 {PairBeforeCm2:F0}→{BeforeCm2:F0}cm²" +
                         $"（対{PairCount}、内外が逆{PairInverted}・置き直し{PairAdjusted}、隣に分けた{PairSmoothed}点、1点の最大{PairMaxMoveCm * 10:F1}mm）" +
                         $"／光線の段 {BeforeCm2:F0}→{AfterCm2:F0}cm²"
                       : $"打ち合わせの順序を直した: 逆転 {BeforeCm2:F0}→{AfterCm2:F0}cm²") +
                   $"（{Moved}点、実際に動いた最大{RetainedMaxCm * 10:F1}mm{(HitCap > 0 ? $"、{HitCap}点は上限まで" : "")}）" +
                   (LapTopY is { } lt ? $"／区間の上（V字、{lt:F1}cm+{LapTopMarginCm:F0}cmより上）で光線が右に当たる {AboveLapCm2:F0}cm² は数えず触らない" : "／区間で絞っていない（ボタン無し）") +
                   (Moved > 0 ? $"\n  浮き: 動かした所の体からの距離 {BodyBeforeCm:F1}→{BodyAfterCm:F1}cm" : string.Empty);
        }
    }

    #endregion
}
