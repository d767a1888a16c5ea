/*
 * Solves each garment's cloth motion in layer order and returns the recorded motion of every
 * garment, keyed by garment id. Garments are sorted by role. A one-piece dress takes its own
 * branch: the dress is solved, then an optional outer top against the skirt part, then the dress
 * is tucked and hidden under it. Otherwise the bottom is solved first and becomes a wall for the
 * tops, and the outer top becomes one for a sleeved inner. When the bottom has no cached motion,
 * these solves run at once and read the bottom's frames as they are written. The inner top and
 * bottom are then tucked under their cover, and covered parts are hidden. Skirts also get
 * finishing passes, and the bottom tuck can resume from stored frames.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace NorroRia.Bake;

/// <summary>服を順に解かせて、その動きを記録して返す（焼き込み）</summary>
public sealed partial class GarmentBaker
{
    /// <summary>
    /// Throws NotSupportedException for two garments of one role, or for a dress with a bottom or
    /// inner top. Garments of any other role, and any second dress, are ignored. Intermediate
    /// solves are also left in Intermediate under the id plus ".first" or ".raw".
    /// </summary>
    public async Task<Dictionary<string, BakeData>> Run(IReadOnlyList<Garment> garments, BodyPoses poses)
    {
        var byRole = new Dictionary<string, BakeData>(StringComparer.Ordinal);
        var bottoms = garments.Where(g => RoleOf(g.Input.GarmentId) == Role.Bottom).ToList();
        var outers = garments.Where(g => RoleOf(g.Input.GarmentId) == Role.OuterTop).ToList();
        var inners = garments.Where(g => RoleOf(g.Input.GarmentId) == Role.InnerTop).ToList();
        // 上下は 1 着ずつの組み合わせだけ焼ける
        if (bottoms.Count > 1 || outers.Count > 1 || inners.Count > 1)
            throw new NotSupportedException("同じ役割の服が 2 着以上ある組み合わせはまだ焼けない（下・内側の上・外側の上を 1 着ずつ）");
        // Each of these is null when no garment has that role, and the later branches test for
        // that.
        var bottom = bottoms.FirstOrDefault();
        var outer = outers.FirstOrDefault();
        var inner = inners.FirstOrDefault();
        // ワンピースは単独か、外側の上とだけ重ねて焼く
        if (garments.FirstOrDefault(g => RoleOf(g.Input.GarmentId) == Role.OnePiece) is { } dress)
        {
            if (bottom != null || inner != null)
                throw new NotSupportedException("ワンピースと上下の服の重ねはまだ焼けない（ワンピースだけ、またはワンピース＋外側の上）");
            string dressId = dress.Input.GarmentId;
            // Vertices below BodiceVertexCount get 4 and the rest get -1, so the bodice is taken
            // to be the first block of vertices. For example, 1000 vertices with BodiceVertexCount
            // 400 gives 4 for 0–399 and -1 for 400–999.
            var z = new float[dress.Input.VertexCount];
            // 胸から上とその下とで層の値を分ける
            for (int v = 0; v < z.Length; v++)
                z[v] = v < dress.Input.BodiceVertexCount ? 4f : -1f;
            var first = await MotionAsync(dress, poses, 0.6, null, null, -1f, null, [], dressId + " を体に合わせて解く", z, null, null);
            // Stored before the early return, so the untucked dress stays available even when no
            // outer top follows.
            Intermediate[dressId + ".first"] = first;
            if (outer == null)
            {
                byRole[dressId] = first;
                return byRole;
            }

            // 外側の上にはスカート部分だけを壁として見せる
            var skirtPart = new bool[dress.Input.VertexCount];
            // Marks the same split as z: true from BodiceVertexCount to the end, false for the
            // bodice.
            for (int v = dress.Input.BodiceVertexCount; v < skirtPart.Length; v++)
                skirtPart[v] = true;
            var outerOver = await MotionAsync(outer, poses, null, 0.01, 980d, 8f, OuterTopTetherMap,
                new[] { new Wall(first, false, skirtPart, -1f) }, outer.Input.GarmentId + " を解く", null, null, null);
            byRole[outer.Input.GarmentId] = outerOver;

            // A single-element counter that TuckInside writes and StartReporting reads, scaled
            // against first.Frames.
            var p2 = new int[1];
            BakeData tuckedDress;
            using (StartReporting(dressId + " を " + outer.Input.GarmentId + " の内側へ寄せる", p2, first.Frames, false))
            {
                var tuck = await Task.Run(() => TuckInside.Bake(first, outer!, outerOver, 0.5f, mask: skirtPart, progress: p2));
                tuckedDress = tuck.Bake;
                // A second pass runs only for depths above the 0.5 cm first pass, and starts from
                // the already tucked dress. For example, a depth of 2 gives one pass at 0.5 and a
                // second at 2.
                if (DressUnderOuterDepthCm > 0.5f)
                {
                    var deeper = await Task.Run(() => TuckInside.Bake(tuckedDress, outer!, outerOver, DressUnderOuterDepthCm, mask: skirtPart, progress: p2));
                    tuckedDress = deeper.Bake;
                }
                Log?.Invoke($"[Bake] {dressId}: {outer.Input.GarmentId} の覆われた縁 {tuck.CoveredRim} 点は縁とみなさない");
            }

            // The hidden result, not the tucked one, is what the dress entry finally holds.
            var hiddenDress = await Task.Run(() => HideUnder.Bake(tuckedDress, outer!, outerOver));
            Log?.Invoke($"[Bake] {dressId}: 寄せて、隠れる部分を外した（外した {hiddenDress.Hidden} 枚・残り {hiddenDress.Kept} 枚）");
            byRole[dressId] = hiddenDress.Bake;
            return byRole;
        }

        // 下の動きを先に取り、あとから来る服には「置いてよい場所」として見せる
        var sides = bottom != null ? SidesFor(bottom) : null;
        // 下の服に控えが無いときは、下と上を同時に解き、上は下の書いたコマを追いかけて読む
        bool bKeepForThisRun = PipelineOn && bottom != null && (outer != null || inner != null)
            && !IsMotionCached(bottom, poses, 0.6, null, null, -1f, null, [], null, sides);
        // Running at once needs PipelineOn, a bottom, at least one top and no cached bottom motion
        // for the same arguments. Otherwise each wall below waits for a finished bake.
        if (bKeepForThisRun)
            Log?.Invoke("[Bake] 下の服に控えが無いので、" + string.Join("・", new[] { bottom, outer, inner }.Where(x => x != null).Select(x => x!.Input.GarmentId)) + " を同時に解く");
        Task<BakeData>? bottomTask = null, outerTask = null, innerTask = null;
        Wall? innerBottom = null, innerOuter = null;
        if (bottom != null)
        {
            string bottomPhase = bottom.Input.GarmentId + " を体に合わせて解く";
            // One float per axis per vertex per frame. For example, 100 frames of 2000 vertices
            // gives 600,000 floats.
            var bottomLive = bKeepForThisRun ? new LiveSink(poses.Frames * bottom.Input.VertexCount * 3) : null;
            bottomTask = MotionAsync(bottom, poses, 0.6, null, null, -1f, null, [], bottomPhase, null, sides, bottomLive);
            // With a live sink, the wall wraps the sink's buffer while it is still being filled,
            // and Ready, Done and Sink let the reader follow the writer. Without one, the bottom
            // is awaited here, so the tops start only after it ends.
            innerBottom = bottomLive != null
                ? new Wall(new BakeData(bottomLive.Out, poses.Frames, poses.LeadIn, bottom.Input.VertexCount, poses.Dt, bottom.OrientedIndices), false, null, -1f)
                { Ready = bottomLive.Progress, Done = bottomTask, Sink = bottomLive }
                : new Wall(await bottomTask, false, null, -1f);
        }

        if (outer != null)
        {
            var outerWalls = new List<Wall>();
            if (innerBottom != null) outerWalls.Add(innerBottom);
            string outerPhase = outer.Input.GarmentId + " を解く";
            var outerLive = bKeepForThisRun ? new LiveSink(poses.Frames * outer.Input.VertexCount * 3) : null;
            outerTask = MotionAsync(outer, poses, null, 0.01, 980d, 8f, OuterTopTetherMap, outerWalls, outerPhase, null, null, outerLive);
            // The outer wall is built with true where the bottom's has false. Other tops read it
            // the same way as the bottom wall.
            innerOuter = outerLive != null
                ? new Wall(new BakeData(outerLive.Out, poses.Frames, poses.LeadIn, outer.Input.VertexCount, poses.Dt, outer.OrientedIndices), true, null, -1f)
                { Ready = outerLive.Progress, Done = outerTask, Sink = outerLive }
                : new Wall(await outerTask, true, null, -1f);
        }

        bool outerHasSleeves = outer != null && outer.Input.HasSleeves;
        if (inner != null)
        {
            var innerWalls = new List<Wall>();
            // Only with no outer top, a sit fix on the bottom and a non-negative SkirtTopGapCm
            // does the inner top see a copy of the bottom wall with MarginCm set. The shared
            // innerBottom is left unchanged.
            if (innerBottom != null)
                innerWalls.Add(outer == null && SitFixFor(bottom!) && SkirtTopGapCm >= 0f
                    ? innerBottom with { MarginCm = SkirtTopGapCm }
                    : innerBottom);
            // 袖のある外側だけは内側の上を解くときから壁にする
            if (outerHasSleeves) innerWalls.Add(innerOuter!);
            // The tether map applies only when the inner top lies directly over a bottom.
            var tether = outer == null && bottom != null ? InnerTopOverBottomTetherMap : null;
            innerTask = MotionAsync(inner, poses, outerHasSleeves ? 0.3 : null, 0.01, 980d, 4f, tether, innerWalls,
                inner.Input.GarmentId + " を解く", null, null, null);
        }
        BakeData? bottomFirst = null, outerBake = null;

        try
        {
            // Bottom and outer are awaited in this order; the inner task is awaited only after the
            // try, so its failure surfaces there.
            if (bottomTask != null)
            {
                bottomFirst = await bottomTask;
                Intermediate[bottom!.Input.GarmentId + ".first"] = bottomFirst;
            }

            if (outerTask != null)
            {
                outerBake = await outerTask;
                byRole[outer!.Input.GarmentId] = outerBake;
            }
        }
        catch (Exception ex)
        {
            // 残りの計算に止まるよう伝え、少し待ってから元の例外を投げ直す
            Volatile.Write(ref Cancel[0], 1);
            // The continuations read each task's Exception so faults are observed. WhenAny with
            // Task.Delay caps the wait at 5000 ms even if a solve ignores Cancel.
            await Task.WhenAny(Task.WhenAll(new[] { bottomTask, outerTask, innerTask }.Where(t => t != null)
                .Select(t => t!.ContinueWith(static x => { _ = x.Exception; }, TaskScheduler.Default))), Task.Delay(5000));
            // Rethrows with the original stack trace, not a new one from this frame.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        if (inner != null)
        {
            var innerBake = await innerTask!;
            // A sleeved outer was already a wall during the inner solve, so only a sleeveless
            // outer needs this tuck afterwards.
            if (outerBake != null && !outerHasSleeves)
            {
                var raw = innerBake;
                var p3 = new int[1];
                using (StartReporting(inner.Input.GarmentId + " を " + outer!.Input.GarmentId + " の内側へ寄せる", p3, raw.Frames, false))
                {
                    var tuckedInner = await Task.Run(() => TuckInside.Bake(raw, outer!, outerBake, 0.5f, progress: p3));
                    innerBake = tuckedInner.Bake;
                }
            }
            // ".raw" holds the tucked but not yet hidden inner motion, which the bottom later uses
            // as its cover when there is no outer top.
            Intermediate[inner.Input.GarmentId + ".raw"] = innerBake;
            if (outerBake != null)
            {
                Report?.Invoke(new Progress(inner.Input.GarmentId + " の隠れる部分を外す", 0, 1, false));
                var hw = Stopwatch.StartNew();
                // 下の服のいちばん高い点から少し下を腰の高さとする
                float? waistY = null;
                // The waist is 2.5 below the highest Y in the bottom's first frame. For example, a
                // top of 95.0 gives 92.5. Without a bottom, waistY stays null.
                if (bottomFirst is { } bk0)
                {
                    ReadOnlySpan<float> fr0 = bk0.Frame(0);
                    float topY = float.MinValue;
                    for (int v = 0; v < bk0.Verts; v++) topY = Math.Max(topY, fr0[v * 3 + 1]);
                    waistY = topY - 2.5f;
                }
                var hiddenRes = await Task.Run(() => HideUnder.BakeMany(innerBake, outer!, outerBake, waistY));
                Log?.Invoke($"[Bake] {inner.Input.GarmentId}: 隠れる部分を外した {hw.Elapsed.TotalSeconds:F1} 秒（場面全体で隠れている {hiddenRes.CoveredAll} 枚、1 フレームだけなら {hiddenRes.CoveredOnce}；島 {hiddenRes.Islands}・胴の胸元以外 {hiddenRes.LoweredRegions}）→ 外した {hiddenRes.Hidden} 枚・残り {hiddenRes.Kept} 枚 {hiddenRes.SleeveNote}");
                innerBake = hiddenRes.Bake;
            }
            byRole[inner.Input.GarmentId] = innerBake;
        }

        if (bottomFirst != null)
        {
            // The layer-order pass runs only on the garment with id "skirt", with a sit fix and
            // LayerOrder.On.
            if (bottom!.Input.GarmentId == "skirt" && SitFixFor(bottom) && LayerOrder.On)
            {
                var lw = Stopwatch.StartNew();
                var solved = bottomFirst;
                var lo = await Task.Run(() => LayerOrder.Apply(solved, _threads));
                bottomFirst = lo.Bake;
                Log?.Invoke($"[Bake] skirt: 突き抜けた裏の層を戻した {lw.Elapsed.TotalSeconds:F1} 秒（{lo.Fixed}/{lo.Samples} 個のコマ・最大 {lo.WorstCm:F2}cm・8 方向から見えた裏 平均 {lo.BeforeCm2:F0}→{lo.AfterCm2:F0}cm²）");
            }

            // 下を寄せる相手は外側の上、無ければ内側の上
            Garment? cover;
            BakeData? coverBake;
            // The cover is the outer top when it has a bake. Otherwise it is the inner top's
            // ".raw" entry. When there is neither, the else-path below finishes the bottom alone.
            if (outer == null || outerBake == null)
                (cover, coverBake) = inner != null && Intermediate.TryGetValue(inner.Input.GarmentId + ".raw", out var innerRaw)
                    ? (inner, innerRaw)
                    : (null, null);
            else
                (cover, coverBake) = (outer, outerBake);

            bool isSkirt = bottom.Input.GarmentId == "skirt";
            bool hasCover = cover != null && coverBake != null;
            // This sizes the finish progress. For example, a skirt with hands, legs, fold guard
            // and OuterLayerTuck all on, plus a cover, over 120 frames gives (3+1)×120 = 480.
            int bottomBefore = isSkirt
                ? (ClearHandsOn ? 1 : 0) + (ClearLegsOn ? 1 : 0) + (hasCover && SkirtTuckFoldGuard && OuterLayerTuck.On ? 1 : 0)
                : 0;
            using var finishTok = StartFinishing(bottom.Input.GarmentId + " の仕上げ",
                (bottomBefore + (hasCover ? 1 : 0)) * bottomFirst.Frames);
            if (isSkirt)
            {
                bottomFirst = await ClearHandsAsync(bottomFirst, poses);
            }

            if (cover != null && coverBake != null)
            {
                int tuckTold = 0;               // 寄せながら仕上げの進みに足したコマ数
                var tw = Stopwatch.StartNew();
                // A skirt uses BottomUnderOuterDepthCm, and anything else a fixed 0.5 cm. The
                // reach of 6 and rim of 1.5 can be overridden only for a skirt.
                float depth = bottom.Input.GarmentId == "skirt" ? BottomUnderOuterDepthCm : 0.5f;
                bool sk = bottom.Input.GarmentId == "skirt";
                float sReach = sk ? (SkirtTuckReachTry ?? 6f) : 6f;
                float sRim = sk ? (SkirtTuckRimTry ?? 1.5f) : 1.5f;
                bool sFold = sk && SkirtTuckFoldGuard;
                bool sEdge = sk && SkirtTuckEdgeMid;
                // キーに入らない設定を足して、違う設定で写したコマを読まないようにする
                string tuckKeySuffix = (sk && SkirtTuckRimTry.HasValue ? $"rim{sRim}" : "")
                    + (sFold ? "fold" + (TuckInside.Prepared.FoldCoverCm > 0f ? $"c{TuckInside.Prepared.FoldCoverCm}" : "") : "")
                    + (sEdge ? "edge" : "");
                // Hashes are taken only when BakeResume.On and a CacheDir exist. Without them,
                // tuckFrom is 0 and nothing is read or written.
                ulong[]? tuckHashes = BakeResume.On && CacheDir != null
                    ? await Task.Run(() => HashSources(bottom, bottomFirst)) : null;
                (string? Path, int From, float[]? Prefix, string Note) tuckHit;
                if (tuckHashes != null)
                {
                    // The key adds the suffix so that frames stored under other settings are not
                    // reused. For example, a rim override of 2 with fold guard on and FoldCoverCm
                    // 0 gives "tuck-1rim2fold".
                    tuckHit = PostBegin("tuck_" + bottom.Input.GarmentId, tuckHashes, bottomFirst.Verts,
                        "tuck-1" + tuckKeySuffix, bottom.Input.GarmentId, cover.Input.GarmentId,
                        depth, sReach, TuckHemBelowCm, cover.Input.TorsoVertex.Select(t => t ? 1 : 0).ToArray(),
                        bottomFirst.Indices, coverBake.Indices, coverBake.Verts);
                }
                else tuckHit = (null, 0, null, "");
                string? tuckPath = tuckHit.Path;
                int tuckFrom = tuckHit.From;
                float[]? tuckPrefix = tuckHit.Prefix;
                // onFrame counts frames atomically because it may be called off this thread, and
                // it also advances the finish progress.
                var tucked = await Task.Run(() => TuckInside.Bake(bottomFirst, cover, coverBake, depth,
                    reach: sReach, rim: sRim, fold: sFold, edgeMid: sEdge,
                    hashes: tuckHashes, tuckFrom: tuckFrom, tucked: tuckPath, prefix: tuckPrefix,
                    onFrame: () => { Interlocked.Increment(ref tuckTold); FinishAdd(1); }));
                // This tops the tuck share up to exactly Frames. For example, if onFrame fired 40
                // times out of 120, this adds 80.
                FinishAdd(bottomFirst.Frames - tuckTold);

                // Stores the tucked motion under the same key and hashes, so a later run can
                // resume from it.
                if (tuckHashes != null) await Task.Run(() => PostEnd("tuck_" + bottom.Input.GarmentId, tuckHashes, tucked.Bake));
                Log?.Invoke($"[Bake] {bottom.Input.GarmentId}: {cover.Input.GarmentId} の内側へ寄せた {tw.Elapsed.TotalSeconds:F1} 秒（延べ {tucked.MovedTotal} 点・最大 {tucked.WorstCm:F2}cm" + (sEdge ? $"・辺の中ほどで押した 延べ {Interlocked.Read(ref TuckInside.Prepared.EdgeMidPushed)} 辺" : "") + (tuckHashes != null ? $"・前のフレームを写した {tuckFrom}/{bottomFirst.Frames}：{tuckHit.Note}" : "") + "）");
                BakeData bk = tucked.Bake;
                // For a skirt, the order is: clear legs, tuck into the outer layer's outermost
                // layer, then seat drape. Hands were already cleared before the tuck.
                if (sk)
                {
                    bk = await ClearLegsAsync(bk, poses);
                }
                if (sk && sFold && OuterLayerTuck.On)
                {
                    tw.Restart();
                    var o2 = await Task.Run(() => OuterLayerTuck.Apply(bk, coverBake, _threads));
                    bk = o2.Bake;
                    Log?.Invoke($"[Bake] {bottom.Input.GarmentId}: {cover.Input.GarmentId} のいちばん外の層の内へ入れた {tw.Elapsed.TotalSeconds:F1} 秒（{o2.Frames}/{bk.Frames} フレーム・延べ {o2.Moved} 点・最大 {o2.WorstCm:F2}cm・入らず戻した標本 延べ {o2.Reverted}）");
                }
                if (sk) bk = await SeatDrapeAsync(bk);
                // Hiding applies only when the cover is the outer top, never the inner top.
                if (cover == outer && HideBottomUnderOuter)
                {
                    var hb = await Task.Run(() => HideUnder.Bake(bk, cover, coverBake));
                    Log?.Invoke($"[Bake] {bottom.Input.GarmentId}: {cover.Input.GarmentId} に隠れる部分を外した {hb.Hidden} 枚・残り {hb.Kept} 枚");
                    bk = hb.Bake;
                }
                byRole[bottom.Input.GarmentId] = bk;
            }
            else
            {
                // With no cover, a skirt still gets legs cleared and a seat drape; any other
                // bottom keeps its first solve.
                byRole[bottom.Input.GarmentId] = bottom.Input.GarmentId == "skirt"
                    ? await SeatDrapeAsync(await ClearLegsAsync(bottomFirst, poses))
                    : bottomFirst;
            }
        }

        return byRole;
    }
}
