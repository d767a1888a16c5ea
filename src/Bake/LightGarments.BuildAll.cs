/*
 * Builds per-frame vertex animation for a set of garments and returns it with a cost summary.
 * First it prepares rest shapes and skin weights once, then skins every garment across all pose
 * frames. After that it fits, pushes and cuff-closes shirt sleeves against a skinned copy of the
 * body's arm vertices. It tucks outer, inner and bottom layers against each other, drops faces
 * that stay hidden, and re-runs tier rebuilding frame by frame. Each stage appends to a shared
 * notes list, and single-thread timings of the skin, tuck and arm stages are summed into the
 * reported per-frame cost.
 */
using System.Diagnostics;
using NorroRia.Pattern;

namespace NorroRia.Bake;

/// <summary>いちばん軽い焼き。段を重ねる・隠れる部分を外す・袖を骨で動かす。</summary>
public static partial class LightGarments
{
    public static async Task<(Dictionary<string, BakeData> Garments, Stats Stats)> BuildAllAsync(
        IReadOnlyList<GarmentBaker.Garment> garments, BodyPoses poses, Level level,
        Action<string>? log = null, BodyMesh? body = null)
    {
        // Runs for the whole build; its total appears in both the returned stats and the final log
        // line.
        var sw = Stopwatch.StartNew();
            // ════════════════════════════════════════════════════════════
            // ── Level 1〜3：服の形を調える。いずれも体に載せる前に一度だけ行う ──
            // ════════════════════════════════════════════════════════════
            var (rest, skinIdx, skinW, notes, bottom, inner, outer, onePiece) =
                await BuildRestAsync(garments, level, poses.BoneNames, body);

        // Keyed by garment id, and every later stage reads and replaces entries here, so each
        // stage sees the output of the ones before it.
        var result = new Dictionary<string, BakeData>(StringComparer.Ordinal);

        // ════════════════════════════════════════════════════════════
        // ── Level 1〜4：骨で動かす ──
        // ════════════════════════════════════════════════════════════
        double skinMs = 0;
        foreach (var g in garments)
        {
            var id = g.Input.GarmentId;
            var t0 = Stopwatch.GetTimestamp();
            // Each garment is skinned on the thread pool but awaited one at a time, so skinMs adds
            // up wall-clock time across garments.
            var baked = await Task.Run(() => BlendBakeRunner.SkinAcrossFrames(
                g, rest[id], skinIdx[id], skinW[id], poses.Matrices, poses.BoneCount, poses.Frames));
            baked = baked with { LeadIn = poses.LeadIn, Dt = poses.Dt };
            skinMs += Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            // Drift is the largest absolute difference over every coordinate between frame 0 and
            // the rest positions; it only goes into the notes and the baked positions are left as
            // they are.
            var drift = 0f;
            // 先頭フレームだけ見る
            var first = baked.Frame(0);
            for (int i = 0; i < first.Length; i++) drift = Math.Max(drift, Math.Abs(first[i] - rest[id][i]));
            // ↑ 見るだけ：こわさない
            notes.Add($"{id}: 先頭フレームと A姿勢の差 最大 {drift:0.000000}cm");
            result[id] = baked;
        }

        // 袖を、腕の外へ出す。
        double armMsPerFrame = 0;
        // Skipped entirely when no body mesh is given or the push distance is not positive;
        // armMsPerFrame then stays 0.
        if (body is { } bm && ArmPushCm > 0)
        {
                // 腕の頂点だけに切って持つ（属性・重みも同じ部分集合にそろえて渡す）
                var nVert = bm.Xyz.Length / 3;
                // Compacts body vertices to arm-only numbering; for example ArmVertex F,T,T,F,T
                // gives map -1,0,1,-1,2 and na = 3.
                var map = new int[nVert];
                System.Array.Fill(map, -1);
                var na = 0;
                for (int v = 0; v < nVert; v++)
                    if (bm.ArmVertex[v]) map[v] = na++;
                var armTris = new List<uint>();
                for (int t = 0; t < bm.Indices.Length / 3; t++)
                {
                    // A body triangle is kept only when all three corners are arm vertices.
                    int a = map[bm.Indices[t * 3]], b = map[bm.Indices[t * 3 + 1]], c = map[bm.Indices[t * 3 + 2]];
                    // Corners are added as a, c, b, so every kept triangle has its winding order
                    // reversed from the body mesh.
                    if (a >= 0 && b >= 0 && c >= 0) { armTris.Add((uint)a); armTris.Add((uint)c); armTris.Add((uint)b); }
                }
                // Positions use 3 floats per vertex and skin indices and weights 4 per vertex,
                // copied through the same map so all three arrays stay aligned.
                var aRest = new float[na * 3]; var aIdx = new int[na * 4]; var aW = new float[na * 4];
                for (int v = 0; v < nVert; v++)
                    if (map[v] >= 0)
                    {
                        System.Array.Copy(bm.Xyz, v * 3, aRest, map[v] * 3, 3);
                        System.Array.Copy(bm.SkinIndices, v * 4, aIdx, map[v] * 4, 4);
                        System.Array.Copy(bm.SkinWeights, v * 4, aW, map[v] * 4, 4);
                    }
                var armBake = await Task.Run(() => BlendBakeRunner.SkinAcrossFrames(
                    BodyMesh.AsGarment(aRest, armTris.ToArray(), Enumerable.Repeat(true, na).ToArray()),
                    aRest, aIdx, aW, poses.Matrices, poses.BoneCount, poses.Frames));
                var allArm = Enumerable.Repeat(true, na).ToArray();
                int armFrames = 0;
                var sleevedOuter = garments.FirstOrDefault(x => GarmentBaker.RoleOf(x.Input.GarmentId) == GarmentBaker.Role.OuterTop
                    && x.Input.HasSleeves && x.LightSkinWeights == null);
                // Only sleeved shirt-role garments without their own light skin weights get the
                // arm treatment; every other garment keeps its plain skinned result.
                foreach (var g in garments.Where(x => GarmentBaker.RoleOf(x.Input.GarmentId) == GarmentBaker.Role.InnerTop && x.Input.HasSleeves
                    && x.LightSkinWeights == null))
                {
                    // 袖だけ：上半身服のうち、本体（胴）を頂点属性で落とした頂点
                    var sleeve = new bool[g.Input.VertexCount];
                    var nSleeve = 0;
                                    // A sleeve vertex lies in the torso-or-sleeve set but not in
                                    // the torso set; for free-hanging garments, indices at or past
                                    // the bodice count are left out so a skirt never counts as
                                    // sleeve.
                                    for (int s = 0; s < sleeve.Length; s++)
                        if (g.Input.TorsoOrSleeveVertex[s] && !g.Input.TorsoVertex[s])
                    {
                        // 丈のあるもの（ワンピ）：身頃より下（スカート）は袖に入れない
                        if (g.Input.HangsFree && s >= g.Input.BodiceVertexCount) continue;
                        sleeve[s] = true; nSleeve++;
                    }
                    // Shirts with no sleeve vertices are skipped and do not count toward
                    // armFrames.
                    if (nSleeve == 0) continue;
                    var id = g.Input.GarmentId;
                    // 指定した頂点が袖に入っているかを書き出す
                    var dbgs = Environment.GetEnvironmentVariable("ATOI_DEBUG_SLEEVEIDS");
                    // When set, the variable holds comma-separated vertex ids, and only those that
                    // are in range and marked as sleeve are written out; a non-numeric entry makes
                    // int.Parse throw.
                    if (dbgs is { Length: > 0 })
                    {
                        var ids = dbgs.Split(',').Select(int.Parse)
                            .Where(v => v >= 0 && v < g.Input.VertexCount && sleeve[v])
                            .Select(v => $"{v}(i={g.Input.GarmentVertexIndex[v]} r={g.Input.BodyCylinderRadius[v]:F1})");
                        notes.Add(id + " 袖の印：" + string.Join("・", ids));
                    }
                    // 袖を、腕に沿わせる。
                    if (bm.ArmPart.Length == nVert && SleeveFitGapCm >= 0)
                    {
                        var r0 = 0f;
                        // bodyCx is the mean x of all body vertices, used as the left/right
                        // divider.
                        for (int i = 0; i < nVert; i++) r0 += bm.Xyz[i * 3];
                        var bodyCx = r0 / nVert; // 体の左右の中心
                        var restS = rest[id];
                        var side = new sbyte[g.Input.VertexCount];
                        for (int s = 0; s < side.Length; s++)
                            if (sleeve[s]) side[s] = (sbyte)(restS[s * 3] < bodyCx ? 1 : 2);
                        // Carries each arm vertex's ArmPart label into compact arm numbering so it
                        // lines up with armBake positions.
                        var apart = new sbyte[na];
                        for (int v0 = 0; v0 < nVert; v0++)
                            if (map[v0] >= 0) apart[map[v0]] = bm.ArmPart[v0];
                        var (shrink, fitNote) = SleeveFitPlan(restS, side, aRest, apart,
                                                              Neighbours(g.OrientedIndices, g.Input.VertexCount), g.Input.TorsoVertex);
                        var fb = result[id];
                        var fvn = fb.Verts * 3; var favn = na * 3;
                        var fpos = fb.Positions; var fapos = armBake.Positions;
                        var kMax = new float[fb.Frames];
                        // Frame f works on its own slice at f * Verts * 3 and writes only kMax[f],
                        // so the parallel frames never touch the same data.
                        await Task.Run(() => Parallel.For(0, fb.Frames, f =>
                        {
                            kMax[f] = SleeveFitFrame(fpos.AsSpan(f * fvn, fvn), side, shrink, fapos, f * favn, apart);
                        }));
                        // Counts frames where the fit had any effect (k > 0); the note also counts
                        // frames where it reached full strength (k >= 0.999).
                        var applied = kMax.Count(k => k > 0);
                        notes.Add($"{id}: 袖を上腕に沿わせる {fitNote}／効いたフレーム {applied}/{fb.Frames}（全部効く {kMax.Count(k => k >= 0.999f)}）");
                    }
                    // 袖を腕の外へ押し出す
                    var r = await Task.Run(() => TuckInside.Apply(BlendInput(result[id]), BlendInput(armBake), allArm,
                        ArmPushCm, pad: ArmReachCm, reach: ArmReachCm,
                        body: new BakeData(bm.Xyz, bm.Indices, bm.Normals, bm.Tangents, bm.Uvs, 0, 1, 1),
                        parts: bm.ArmPart, sleeve: sleeve, board: 12));
                    result[id] = r.Bake;
                    armFrames++;
                    // 袖口を肘の内側で閉じ、前腕にかぶさる袖を上腕へ寄せる
                    if (bm.ArmPart.Length == nVert && CloseCuff && (SleeveFitGapCm < 0 || LightCuffWithFit))
                    {
                        {
                            var r0 = 0f;
                            for (int i = 0; i < nVert; i++) r0 += bm.Xyz[i * 3];
                            var bodyCx = r0 / nVert;
                            var restV = rest[id];
                            var side = new sbyte[g.Input.VertexCount];
                            for (int s = 0; s < side.Length; s++)
                                if (sleeve[s]) side[s] = (sbyte)(restV[s * 3] < bodyCx ? 1 : 2);
                            var apart = new sbyte[na];
                            for (int v0 = 0; v0 < nVert; v0++)
                                if (map[v0] >= 0) apart[map[v0]] = bm.ArmPart[v0];
                            var fb = result[id];
                            var fvn = fb.Verts * 3; var favn = na * 3;
                            long n0 = 0;
                            var pos = fb.Positions; var apos = armBake.Positions;
                            var nbSl = Neighbours(g.OrientedIndices, g.Input.VertexCount);
                            await Task.Run(() => Parallel.For(0, fb.Frames, f =>
                            {
                                var c = CloseCuffFrame(pos.AsSpan(f * fvn, fvn), side, apos, f * favn, apart, nbSl);
                                // Frames run in parallel and share one counter, so the count is
                                // added atomically.
                                System.Threading.Interlocked.Add(ref n0, c);
                            }));
                            // 次に、前腕にかぶさる袖を上腕へ寄せる
                            long tuk = 0;
                            // Edits the same position array in place after cuff closing, so it
                            // sees the closed cuffs.
                            if (TuckUnderForearm) await Task.Run(() => Parallel.For(0, fb.Frames, f =>
                            {
                                var c = TuckUnderForearmFrame(pos.AsSpan(f * fvn, fvn), side, apos, f * favn, apart, nbSl, ArmPushCm);
                                System.Threading.Interlocked.Add(ref tuk, c);
                            }));
                            notes.Add($"{id}: 前腕にかぶさる袖を上腕へ寄せた 延べ {tuk} 点");
                            // A second outward push runs after the cuff and forearm steps, because
                            // those steps move sleeve vertices again after the first push.
                            var res = await Task.Run(() => TuckInside.Apply(BlendInput(result[id]), BlendInput(armBake), allArm,
                                ArmPushCm, pad: ArmReachCm, reach: 100f));
                            result[id] = res.Bake;
                            notes.Add($"{id}: 袖口を肘の内側で閉じた 延べ {n0} 点・閉じた後に腕の外へ 延べ {res.MovedTotal} 点");
                        }
                    }
                    notes.Add($"{id}: 袖を腕の外へ 延べ {r.MovedTotal} 点・最大 {r.WorstCm:F2}cm");
                    // 1 スレッドで最大 120 フレームを測る
                    var from = poses.LeadIn; var cnt = Math.Min(120, poses.Frames - from);
                    var t0 = Stopwatch.GetTimestamp();
                    // The result is discarded; this run only measures single-thread time per
                    // frame, and that time is added up over all sleeved shirts.
                    TuckInside.Apply(BlendInput(result[id], (from, cnt)), BlendInput(armBake, (from, cnt)), allArm,
                        ArmPushCm, 3, ArmReachCm, 100f, null, sleeve, 12, 1, null, float.PositiveInfinity, 0, null, false, false);
                    armMsPerFrame += Stopwatch.GetElapsedTime(t0).TotalMilliseconds / Math.Max(1, cnt);
                }
                if (armFrames > 0)
                    notes.Add($"袖を腕の外へ 1 フレーム {armMsPerFrame:F1}ms（1 スレッド、腕の頂点 {na}）");
        }

        // ── In-engine cost: skin every garment once per frame, single thread.
        var skinFrames = Math.Min(240, poses.Frames);
        var skinT0 = Stopwatch.GetTimestamp();
        {
            foreach (var g in garments)
            {
                var id = g.Input.GarmentId;
                var local = new float[rest[id].Length];
                // The matrix offset advances by BoneCount * 12 floats per frame, i.e. 12 floats
                // per bone.
                for (int f = 0; f < skinFrames; f++)
                    SkinFrame(rest[id], skinIdx[id], skinW[id],
                              poses.Matrices, f * poses.BoneCount * 12, local, 0, -1);
            }
        }
        var elapsed = Stopwatch.GetElapsedTime(skinT0);
        double perFrame = elapsed.TotalMilliseconds / skinFrames;

        // ════════════════════════════════════════════════════════════
        // ── Level 2〜4：外側の服の裾を内側に隠れる方へ寄せる ──
        // ════════════════════════════════════════════════════════════
        double tuckMsPerFrame = 0;
        // Layer tucking and hidden-face removal run only at level Two and above.
        if (level >= Level.L2)
        {
                var t0 = Stopwatch.GetTimestamp();
                var tuckFrames = 0;

                // The one-piece is tucked under the outer garment using the outer's
                // torso-and-sleeve mask, limited by the shared hem depth.
                if (onePiece != null && outer != null)
                {
                    var pre = result[onePiece.Input.GarmentId];
                    var tucked = await BlendBakeRunner.TuckInside(pre, (result[outer.Input.GarmentId]),
                        outer.Input.TorsoOrSleeveVertex, outFraction: 1.5f,
                        hemBelowCm: GarmentBaker.TuckHemBelowCm);
                    tuckFrames += pre.Frames;
                    // When both radial flags are on, the tucked result is recomputed from the
                    // pre-tuck bake and stored in its place.
                    if (FrameRadial && DressRadial) { tucked = await RadialAll(pre, tucked, result[outer.Input.GarmentId], outer.Input.TorsoVertex, onePiece, onePiece.Input.BodiceVertexCount, DressAboveCm); notes.Add(onePiece.Input.GarmentId + ": 毎フレームの寄せをスカートの部分だけ水平に縮める量に直した"); }
                    result[onePiece.Input.GarmentId] = tucked;
                }
                if (inner != null && outer != null)
                {
                    // With outer sleeves the inner garment is tucked against torso and sleeves at
                    // fraction 1.5; without them it is tucked against the torso only at 0.3 and
                    // limited to its own torso vertices.
                    result[inner.Input.GarmentId] = outer.Input.HasSleeves
                        // 外の服に袖があるときは、袖ごと寄せる
                        ? await BlendBakeRunner.TuckInside(result[inner.Input.GarmentId], (result[outer.Input.GarmentId]),
                            outer.Input.TorsoOrSleeveVertex, outFraction: 1.5f,
                            hemBelowCm: float.PositiveInfinity)
                        // 袖のないときは、胴だけに浅く寄せる
                        : await BlendBakeRunner.TuckInside(result[inner.Input.GarmentId], (result[outer.Input.GarmentId]),
                            outer.Input.TorsoVertex, 0.3f,
                            inner.Input.TorsoVertex, hemBelowCm: float.PositiveInfinity);
                    tuckFrames += result[inner.Input.GarmentId].Frames;
                }
                if (bottom != null)
                {
                    // A bottom tucks under the outer garment, or under the inner one when there is
                    // no outer; with neither cover it is left as skinned.
                    var cover0 = outer ?? inner;
                    if (cover0 != null)
                    {
                        var pre = result[bottom.Input.GarmentId];
                        var tucked = await BlendBakeRunner.TuckInside(pre, (result[cover0.Input.GarmentId]),
                            cover0.Input.TorsoVertex, outFraction: 1.5f,
                            hemBelowCm: GarmentBaker.TuckHemBelowCm);
                        tuckFrames += pre.Frames;
                        if (FrameRadial && bottom.Input.GarmentId == "skirt") { tucked = await RadialAll(pre, tucked, result[cover0.Input.GarmentId], cover0.Input.TorsoVertex, bottom); notes.Add("skirt: 毎フレームの寄せを水平に縮める量に直した"); }
                        result[bottom.Input.GarmentId] = tucked;
                    }
                }
                // 寄せる処理を 1 スレッドで測り直す
                if (tuckFrames > 0)
                {
                    var tuckSec = Stopwatch.GetElapsedTime(t0).TotalSeconds;
                    var probe = (from: poses.LeadIn, cnt: Math.Min(120, poses.Frames - poses.LeadIn));
                    // The profile is cleared first so the logged breakdown covers only this probe
                    // run.
                    Array.Clear(TuckInside.Profile);
                    var probeT0 = Stopwatch.GetTimestamp();
                    // These calls repeat the tuck pairings above on the probe range with their
                    // results discarded, so they add timing but do not change any bake.
                    if (onePiece != null && outer != null)
                        _ = TuckInside.Apply(BlendInput(result[onePiece.Input.GarmentId], probe), BlendInput(result[outer.Input.GarmentId], probe),
                            outer.Input.TorsoOrSleeveVertex, 0.5f, 3, 6f, 1.5f, null, null, 12, 1, null,
                            GarmentBaker.TuckHemBelowCm, 0, null, false, false);
                    if (inner != null && outer != null)
                        _ = TuckInside.Apply(BlendInput(result[inner.Input.GarmentId], probe), BlendInput(result[outer.Input.GarmentId], probe),
                            outer.Input.HasSleeves ? outer.Input.TorsoOrSleeveVertex : outer.Input.TorsoVertex,
                            0.5f, 3, 6f, outer.Input.HasSleeves ? 1.5f : 0.3f, null,
                            outer.Input.HasSleeves ? null : inner.Input.TorsoVertex, 12, 1, null,
                            float.PositiveInfinity, 0, null, false, false);
                    if (bottom != null)
                    {
                        var cover = outer ?? inner;
                        if (cover != null)
                            _ = TuckInside.Apply(BlendInput(result[bottom.Input.GarmentId], probe), BlendInput(result[cover.Input.GarmentId], probe),
                                cover.Input.TorsoVertex, 0.5f, 3, 6f, 1.5f, null, null, 12, 1, null,
                                GarmentBaker.TuckHemBelowCm, 0, null, false, false);
                    }
                    tuckMsPerFrame = Stopwatch.GetElapsedTime(probeT0).TotalMilliseconds / Math.Max(1, probe.cnt);
                    log?.Invoke($"[Light] 寄せる処理の内訳（1 スレッド・{probe.cnt} フレーム）：{TuckInside.ProfileText()}");
                    notes.Add($"毎フレーム寄せる 1 フレーム {tuckMsPerFrame:F1}ms（1 スレッド、組み合わせの合計）・全フレームを並列で {tuckSec:F1} 秒");
                }

                // ── 服どうしの隠れる部分を外す
                if (onePiece != null && outer != null)
                {
                    var id = onePiece.Input.GarmentId;
                    // Faces of the one-piece that stay under the outer garment are removed; only
                    // the one-piece bake is replaced.
                    var hidden = await Task.Run(() => HideUnder.HideUnderOther(result[id], result[outer.Input.GarmentId],
                        onePiece.Input.TorsoVertex, outerIsFront: false));
                    result[id] = hidden.Bake;
                    notes.Add($"{id}: 隠れる部分を外した {hidden.Hidden} 枚・残り {hidden.Kept} 枚");
                }
                if (inner != null && outer != null)
                {
                    var id = inner.Input.GarmentId;
                    float? waistY = null;
                    // ボトムがあるときは、その上端から 2.5 cm 下を境にする
                    {
                        // waistY is the highest settled y of the bottom minus 2.5 cm; for example
                        // a top at 95.0 gives 92.5. With no bottom it stays null.
                        if (bottom != null) { var wy = float.MinValue; var rs = bottom.Settled; for (int v = 0; v < bottom.Input.VertexCount; v++) wy = Math.Max(wy, rs[v * 3 + 1]); waistY = wy - 2.5f; }
                    }
                    // The outer mask matches the one used when tucking the inner garment, sleeves
                    // included only when the outer has them.
                    var hid2 = await Task.Run(() => HideUnder.HideUnderOther(result[id], result[outer.Input.GarmentId],
                        outer.Input.HasSleeves ? outer.Input.TorsoOrSleeveVertex : outer.Input.TorsoVertex,
                        outWins: true, keepBelowY: waistY, hiddenLower: inner.Input.TorsoVertex));
                    result[id] = hid2.Bake;
                    notes.Add($"{id}: 隠れる部分を外した {hid2.Hidden} 枚・残り {hid2.Kept} 枚 {hid2.SleeveNote}");
                }
        }

        // ── 下前の重なりの帯を描かない
        if (LapHideUnder && body is { } bmQ)
        {
            // Only garments with lap pairs, and one panel entry per lap triangle, are processed.
            foreach (var g in garments.Where(g => g.Input.LapPairs.Length > 0
                && g.Input.LapTriangles.Length == g.Input.LapPanels.Length))
            {
                var id = g.Input.GarmentId;
                var restG = rest[id];
                var n = g.Input.VertexCount;
                var body2 = 0.0;
                for (int v = 0; v < bmQ.Xyz.Length / 3; v++) body2 += bmQ.Xyz[v * 3];
                // The body centre x is summed as a double before dividing, then compared against
                // rest x positions.
                var bodyCx = (float)(body2 / (bmQ.Xyz.Length / 3));
                // hemY is the highest rest y among valid button vertices; with none it is NaN and
                // the garment is skipped.
                var hemY = g.Input.ButtonVertices.Where(v => v >= 0 && v < n)
                                   .Select(v => restG[v * 3 + 1]).DefaultIfEmpty(float.NaN).Max();
                if (float.IsNaN(hemY)) continue;
                // 下前のパネルだけ
                var hide = new bool[n];
                // A vertex is hidden only if it belongs to a FrontRight lap triangle, lies left of
                // bodyCx plus LapHideBeyondCm, and lies below hemY plus the lap top margin.
                for (int t = 0; t < g.Input.LapTriangles.Length; t++)
                    if (g.Input.LapPanels[t] == PanelId.FrontRight)
                        foreach (var v in g.Input.LapTriangles[t]) if (v < n
                            && restG[v * 3] < bodyCx + LapHideBeyondCm
                            && restG[v * 3 + 1] < hemY + FrontLapFixer.LapTopMarginCm) hide[v] = true;
                var idx = result[id].Indices;
                var kept = new List<uint>(idx.Length);
                var hidden = 0;
                for (int t = 0; t < idx.Length / 3; t++)
                {
                    // A triangle is dropped only when all three corners are hidden; any triangle
                    // with a visible corner stays.
                    if (hide[idx[t * 3]] && hide[idx[t * 3 + 1]] && hide[idx[t * 3 + 2]]) hidden++;
                    else { kept.Add(idx[t * 3]); kept.Add(idx[t * 3 + 1]); kept.Add(idx[t * 3 + 2]); }
                }
                // Only the index list is replaced, so positions and frames stay the same and
                // hidden vertices are simply no longer drawn.
                result[id] = result[id] with { Indices = kept.ToArray() };
                notes.Add($"{id}: 下前の重なりの帯を描かない {hidden} 枚（前中心 x{bodyCx:F1}・ボタンの上端 y{hemY:F1}）");
            }
        }
        // 段重ねを フレームごとに作り直す。
        foreach (var g in garments.Where(g => g.Tiers is not null))
        {
            var bake = result[g.Input.GarmentId];
            var vn = bake.Verts * 3;
            if (bake.Verts != g.Input.VertexCount) continue; // 隠れる方へ寄せた後は頂点数が変わる
            // Each worker thread gets one buffer of vn floats that is reused for all its frames,
            // so no array is allocated per frame.
            await Task.Run(() => Parallel.For(0, bake.Frames, () => new float[vn],
                (f, _, buf) =>
                {
                    // The offset is computed in long so f * vn does not overflow int on long or
                    // dense bakes.
                    Array.Copy(bake.Positions, (long)f * vn, buf, 0, vn);
                    // Tiers.Frame rewrites the copied frame, and the copy back makes that rebuild
                    // the final per-frame output.
                    g.Tiers!.Frame(buf, null);
                    Array.Copy(buf, 0, bake.Positions, (long)f * vn, vn);
                    return buf;
                }, _ => { }));
            notes.Add($"{g.Input.GarmentId}: 段重ねを {bake.Frames} フレームで作り直した");
        }

        // The reported cost adds the three single-thread measurements: skin, tuck probe and arm
        // probe; stages that did not run add 0.
        var msPerFrame = perFrame + tuckMsPerFrame + armMsPerFrame;
        var stats = new Stats(msPerFrame, sw.Elapsed.TotalSeconds, string.Join("／", notes));
        // The log separates the single-thread per-frame cost from skinMs, the total time taken by
        // the parallel skinning across all frames.
        log?.Invoke($"[Light] L{(int)level}: {sw.Elapsed.TotalSeconds:F1} 秒（1 フレーム {perFrame + tuckMsPerFrame:F2}ms＝骨で動かす {perFrame:F2}＋寄せる {tuckMsPerFrame:F1}、1 スレッド・服 {garments.Count} 着の合計／全フレームを並列で {skinMs:F0}ms）／{stats.Note}");
        return (result, stats);
    }
}
