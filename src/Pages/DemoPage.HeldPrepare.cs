/*
 * Prepares garments for a held seated pose. It records body poses over a lead-in followed by a
 * hold, builds a cache key from those poses, the seat boxes and the clearance candidates, and then
 * either loads a cached bake or bakes afresh. A fresh bake tries each backrest clearance in turn
 * and keeps the result with the fewest flapping vertices. The last baked frame of each garment is
 * then cleared off the seat, used to hide covered body vertices, and unposed against the final
 * body frame so the garment can be re-skinned. Any step gated by an environment variable is
 * skipped when that variable is "0".
 */
using System.Buffers.Binary;
using Microsoft.Maui.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;
using NorroRia.Rbfx;
using NorroRia.Pattern;
using NorroRia.Bake;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private async Task<(List<HeldPiece> pieces, bool[] hidden, string log)> HeldPrepareAsync(
        string bodyId, BodySeedSkin.Result bodySkin, IReadOnlyList<SitPlan.Box> boxes, string actorId,
        SceneAssembler sc, double? shellLiftCm, SceneAnimator animator, ScenePlayer player, IReadOnlyList<string> garments,
        IReadOnlyDictionary<string, string> steps, string sceneId)
    {
        var inv = CultureInfo.InvariantCulture;
        var _sw = Stopwatch.StartNew();
        var gen = _engineGen;
        // The boxes are shifted before they go into the key, so the cache follows the shifted
        // positions.
        boxes = ShoeShiftedBoxes(boxes, sc, bodySkin, actorId, shellLiftCm);
        await GarmentSteps.EnsureLoadedAsync(Log);
        int poseLead = PoseLeadInFrames, hold = HeldHoldFrames;
        PutBodyAtRest(sc);
        sc.EnsureBodyPose();
        // Poses are recorded from rest over poseLead frames followed by hold frames, and the last
        // recorded frame is the one later treated as settled.
        var bodyPoses = RecordPoses(poseLead, null, sc, animator, player, hold);
        {
            animator.Apply(player.Evaluate(0, 0));
            sc.ApplyBodyPoseNow();
        }
        // 椅子の箱を壁にした焼き手：背もたれの箱だけ、その隙間（cm）を余白にする
        GarmentBaker BakerFor(float backClearCm)
        {
            int threads = int.TryParse(Environment.GetEnvironmentVariable("ATOI_BAKE_THREADS"), out int bth)
                ? bth : Math.Min(8, Environment.ProcessorCount);
            return Stoppable(new GarmentBaker(bodyId, bodySkin, threads)
            {
                Log = Log, CacheDir = BakeStore.CacheDir,
                FixedWalls = boxes.Select(b => new GarmentBaker.Wall(BoxBake(b, bodyPoses.Frames), false, null, b.Name == "back" ? backClearCm : -1f)).ToList(),
            });
        }
        String flareOf = FlareFor(garments);
        String stepTag = GarmentSteps.Tag(garments, steps);
        // The raw bytes of every pose matrix are hashed, so any change in the recorded motion
        // gives a new key and a new bake folder.
        String posesHash = Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(bodyPoses.Matrices.AsSpan()))).Substring(0, 16);
        // The clearance list is part of the key, so editing HeldBackClearCandidates invalidates
        // earlier bakes even when the chosen value stays the same.
        String bodyKey = HeldVersion + "|poses:" + posesHash + "|hold:" + hold + "|boxes:" + string.Join(";", boxes.Select(b => string.Create(inv, $"{b.Name}{b.CenterCm.X:0},{b.CenterCm.Y:0},{b.CenterCm.Z:0}/{b.SizeCm.X:0}x{b.SizeCm.Y:0}x{b.SizeCm.Z:0}"))) + "|back_clear:" + string.Join(",", HeldBackClearCandidates.Select(v => v.ToString("0.#", inv)));
        String bakeKey = BakeStore.Key(bodyKey, bodyId, garments, poseLead, flareOf + GarmentBaker.PlanTag(garments) + GarmentBaker.BakedPlanTag(garments, true) + (stepTag.Length > 0 ? "|steps:" + stepTag : ""));
        String dir = BakeStore.Dir(bodyId, sceneId, garments, bakeKey, "held-" + actorId);

        // Each garment is prepared once with the first candidate's baker, and the later bakers
        // reuse these prepared garments.
        var baker = BakerFor(HeldBackClearCandidates[0]);
        var baked = BakeStore.TryLoad(dir, garments);
        var pre = new List<GarmentBaker.Garment>();
        foreach (var gid in garments)
            pre.Add(await baker.PrepareAsync(gid, OverridesFor(gid, garments, steps)));
        var bakeSec = _sw.Elapsed.TotalSeconds;
        string msg;
        if (baked == null)
        {
            // 背もたれの隙間を候補の順に試し、はためく頂点が最も少ない焼きを使う
            Dictionary<string, BakeData> best = null;
            // Starting from int.MaxValue means the first candidate is always taken. A later
            // candidate replaces it only with strictly fewer flaps, so ties keep the earlier
            // clearance.
            int bestFlap = int.MaxValue;
            float bestClear = HeldBackClearCandidates[0];
            var tried = new List<string>();
            for (int ci = 0; ci < HeldBackClearCandidates.Length; ci++)
            {
                if (ci > 0) baker = BakerFor(HeldBackClearCandidates[ci]);
                NorroRia.Utilities.ProcessMemory.Activity = "衣服：" + actorId + " の座った形を焼く";
                var r = await baker.BakeAllAsync(pre, bodyPoses);
                var (flaps, flapText) = HeldFlap(r);
                tried.Add(string.Create(inv, $"{HeldBackClearCandidates[ci]:0.#}cm→{flapText}"));
                if (flaps < bestFlap)
                {
                    best = r;
                    bestFlap = flaps;
                    bestClear = HeldBackClearCandidates[ci];
                }
                // If the candidates give 12 and then 0 flaps, baking stops after two and keeps the
                // second. If they give 12, 15 and then 9, all three are baked and the third is
                // kept.
                if (flaps == 0) break;
            }
            baked = best;
            Log($"[Held] {actorId} 背もたれの隙間を試した：{string.Join("／", tried)}。使うのは {bestClear.ToString("0.#", inv)}cm");
            BakeStore.Save(dir, baked, new
            {
                key = bakeKey,
                version = "bake-2026-10-07j",
                held = HeldVersion,
                mode = "held",
                scene = sceneId,
                actor = actorId,
                body = bodyId,
                garments,
                leadIn = poseLead,
                hold,
                flare = flareOf,
                back_clear_cm = bestClear,
                flap_verts = bestFlap,
                tried,
                created = DateTime.UtcNow,
                seconds = _sw.Elapsed.TotalSeconds,
            });
            msg = string.Create(inv, $"座った形を焼いた {_sw.Elapsed.TotalSeconds:0.0} 秒（用意 {bakeSec:0.0}・{poseLead}+{hold} フレーム・{tried.Count} 回・背もたれの隙間 +{bestClear:0.#}cm）");
        }
        else
        {
            msg = string.Create(inv, $"座った形の焼きを読んだ {_sw.Elapsed.TotalSeconds:0.0} 秒（用意 {bakeSec:0.0}）");
        }

        bool[] hiddenInBake = null;
        if (Environment.GetEnvironmentVariable("ATOI_GARMENT_FIX") != "0")
        {
            // The hidden-body mask is cached in the same folder as the bake, so it is computed
            // only when missing there.
            hiddenInBake = BakeStore.TryLoadHiddenBody(dir);
            if (hiddenInBake == null)
            {
                var layers = BakeLayers(garments, baked, null, null);
                var (hidden, hiddenMsg) = await Task.Run(() => BakeCheck.HiddenBody(bodySkin, layers));
                Log("[Held] " + actorId + "：" + hiddenMsg);
                BakeStore.SaveHiddenBody(dir, hidden);
                hiddenInBake = hidden;
            }
        }

        // K holds the last frame's bone transforms at 12 floats per bone. With 50 bones and 40
        // frames, it is copied from offset 39*600 = 23400.
        int bones = bodyPoses.BoneCount, last = bodyPoses.Frames - 1;
        var K = new float[bones * 12];
        Array.Copy(bodyPoses.Matrices, last * bones * 12, K, 0, bones * 12);
        // Only the final frame of each bake is kept per garment, and seat clearing, hiding and
        // unposing below all read these arrays.
        var settledOf = baked.ToDictionary(kv => kv.Key, kv => kv.Value.Frame(kv.Value.Frames - 1).ToArray(), StringComparer.Ordinal);

        if (System.Environment.GetEnvironmentVariable("ATOI_HELD_SEAT_CLEAR") != "0")
        {
            // The nullable cast lets FirstOrDefault return null when no box is named "seat", and
            // seat clearing is then skipped.
            var seat = boxes.Where(b => b.Name == "seat").Select(b => (SitPlan.Box?)b).FirstOrDefault();
            if (seat != null)
            {
                var seatBox = seat.Value;
                foreach (var (gid, data) in baked)
                {
                    // Only the skirt and dresses are checked against the seat.
                    if (gid != "skirt" && !GarmentKinds.IsDress(gid)) continue;
                    var w = System.Diagnostics.Stopwatch.StartNew();
                    var cloth = settledOf[gid];
                    var tris = data.Indices;
                    var cl = await Task.Run(() => SeatClear.Push(cloth, tris, seatBox.Min, seatBox.Max));
                    Log(string.Create(inv, $"[Held] {actorId} {gid}：座面の角を布の外へ出さない：座面の中の点 {cl.InsideBefore}→{cl.InsideAfter}・座面を切る面 {cl.CutBefore}→{cl.CutAfter}・動かした点 {cl.Moved}（最大 {cl.MaxMoveCm:0.00}cm）・{cl.Iterations} 回（{w.ElapsedMilliseconds}ms）"));
                }
            }
        }

        // This extra hiding needs the A-pose mask as its base, so it is skipped whenever that mask
        // is null, including when ATOI_GARMENT_FIX is "0".
        if (hiddenInBake != null && Environment.GetEnvironmentVariable("ATOI_HELD_SEAT_HIDE") != "0")
        {
            var w = System.Diagnostics.Stopwatch.StartNew();
            var settledLayers = baked.Select(kv => (kv.Key, settledOf[kv.Key], kv.Value.Indices)).ToList();
            var (extra, msg2) = await Task.Run(() => BakeCheck.HiddenBodySeated(bodySkin, K, settledLayers));
            // An extra mask of a different length is ignored rather than merged.
            if (extra.Length == hiddenInBake.Length)
            {
                // Cloning keeps the loaded or cached mask unchanged. The merge only ever adds
                // hidden vertices and counts the newly hidden ones in added.
                hiddenInBake = (bool[])hiddenInBake.Clone();
                int added = 0;
                for (int i = 0; i < hiddenInBake.Length; i++)
                 if (extra[i] && !hiddenInBake[i]) { hiddenInBake[i] = true; added++; }
                Log(string.Create(inv, $"[Held] {actorId}：{msg2}／A姿勢の分に足した {added}（{w.ElapsedMilliseconds}ms）"));
            }
        }

        var pieces = new List<HeldPiece>();
        foreach (var g in pre)
        {
            var gid = g.Input.GarmentId;
            // A garment missing from the bake ends the whole call with null pieces, though the
            // hidden mask is still returned.
            if (!baked.TryGetValue(gid, out var src))
                return (null, hiddenInBake, $"焼きに {gid} が無い");
            var settled = settledOf[gid];
            var cIdx = g.ClothSkinIndices;
            // Light-skin weights are used in place of cloth weights when present.
            var w = g.LightSkinWeights ?? g.ClothSkinWeights;
            // Each vertex carries four bone indices and four weights, so 1000 vertices need 4000
            // of each.
            if (cIdx.Length != src.Verts * 4 || w.Length != src.Verts * 4)
                return (null, hiddenInBake, $"{gid} の重みの数が頂点と合わない（{cIdx.Length / 4}・{src.Verts}）");
            var (unposed, unnit) = Unpose(settled, cIdx, w, K);
            var backLift = new float[unposed.Length];
            // Re-skinning the unposed vertices at K should reproduce the settled shape, and the
            // largest per-component difference is logged as the round-trip error.
            LightGarments.SkinFrame(unposed, cIdx, w, K, 0, backLift, 0);
            double backShift = 0;
            for (int i = 0; i < backLift.Length; i++) backShift = Math.Max(backShift, Math.Abs(backLift[i] - settled[i]));
            // Each piece holds a single-frame bake of the settled shape with the original
            // triangles.
            var pieceBaked = new BakeData(settled, 1, 0, src.Verts, src.Dt, src.Indices);
            pieces.Add(new HeldPiece(gid, pieceBaked, unposed, cIdx, w));
            Log(string.Create(inv, $"[Held] {actorId} {gid}：頂点 {src.Verts}・戻せない頂点 {unnit}・戻して運び直したずれ 最大 {backShift:0.0000}cm"));
        }
        return (pieces, hiddenInBake, msg);
    }
}
