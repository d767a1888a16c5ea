/*
 * Rebakes each patterned outer garment so that its sleeve vertices stay outside the animated arm.
 * It first cuts an arm-only submesh out of the body mesh and solves it over every frame with
 * SkinFrame. Each qualifying garment then has its sleeve vertices tagged by side and may get a
 * cache lookup keyed on arm hashes. After that come a TuckInside pass, optional cuff closing and
 * forearm tucking on that pass's position buffer, and a second TuckInside pass when cuffs were
 * closed. Each result replaces the garment's entry in result, and the per-garment counts are
 * joined into the returned text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static NorroRia.Bake.LightGarments;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    public enum Level
    {
        L1 = 1,
        L2 = 2,
    }

    /// <summary>
    /// 袖のある服ごとに，袖の頂点を全フレームの腕の外へ寄せて焼き直す。所見を「／」でつないで返す。
    /// </summary>
    public static async Task<string> BakeLayeringAsync(
        GarmentBaker? post, BodyPoses poses, Dictionary<string, BakeData> result,
        IReadOnlyList<GarmentBaker.Garment> garments, BodyMesh bm)
    {
        var notes = new List<string>();

        // ---- 腕だけの素材（全フレーム）-------------
        var allArm = new bool[0]; var naTotal = 0;
        // Runs only when pushing is enabled and ArmPart has one entry per vertex; otherwise no
        // notes are added and the method returns an empty string.
        if (ArmPushCm > 0 && bm.ArmPart.Length * 3 == bm.Xyz.Length)
        {
            var nm = bm.Xyz.Length / 3;
            // Maps each body vertex to a compact arm index, or -1. For example, if only vertices 3
            // and 7 are arm vertices, they become 0 and 1 and naTotal ends at 2.
            var armRemap = new int[nm];
            Array.Fill(armRemap, -1);
            naTotal = 0;
            for (var v = 0; v < nm; v++) if (bm.ArmVertex[v]) armRemap[v] = naTotal++;
            var armTris = new List<uint>();
            for (var t = 0; t < bm.Indices.Length / 3; t++)
            {
                int a = armRemap[bm.Indices[t * 3]], b = armRemap[bm.Indices[t * 3 + 1]], cc = armRemap[bm.Indices[t * 3 + 2]];
                // Triangles with any non-arm corner are dropped, so the arm mesh keeps only
                // triangles that lie wholly on the arm.
                if (a < 0 || b < 0 || cc < 0) continue;
                // Corners are stored as a, cc, b, which reverses the winding relative to the body
                // indices.
                armTris.Add((uint)a); armTris.Add((uint)cc); armTris.Add((uint)b);
            }
            // Rest positions, four skin indices and four weights per vertex are copied together,
            // so the arm can be posed like the body.
            var aRest = new float[naTotal * 3]; var aIdx = new int[naTotal * 4]; var aW = new float[naTotal * 4];
            var apart = new sbyte[naTotal];
            for (var v = 0; v < nm; v++)
            {
                var k = armRemap[v];
                if (k < 0) continue;
                Array.Copy(bm.Xyz, v * 3, aRest, k * 3, 3);
                Array.Copy(bm.SkinIndices, v * 4, aIdx, k * 4, 4);
                Array.Copy(bm.SkinWeights, v * 4, aW, k * 4, 4);
                apart[k] = bm.ArmPart[v];
            }
            // 全フレームで解く：停止フレームだけだと，動き始めが飛ぶ。腕を姿勢の行列で全フレーム動かす。
            var armPos = new float[poses.Frames * naTotal * 3];
            await Task.Run(() => Parallel.For(0, poses.Frames, f =>
                SkinFrame(aRest, aIdx, aW, poses.Matrices, f * poses.BoneCount * 12, armPos, f * naTotal * 3)));
            var armCut = new BakeData(armPos, poses.Frames, poses.LeadIn, naTotal, poses.Dt, armTris.ToArray());
            allArm = Enumerable.Repeat(true, naTotal).ToArray();
            // xCenF is the mean x of all body rest vertices; it decides each sleeve vertex's side.
            float xCenF = 0; for (var v = 0; v < nm; v++) xCenF += bm.Xyz[v * 3]; xCenF /= nm;
            var sleevedOuter = garments.FirstOrDefault(x =>
                GarmentBaker.RoleOf(x.Input.GarmentId) == GarmentBaker.Role.OuterTop && x.Input.HasSleeves && x.LightSkinWeights == null);
            foreach (var g in garments.Where(x => x.Input.Garment == "outer" && x.Input.Pattern >= 1))
            {
                var id = g.Input.GarmentId;
                var bake = result[id];
                var sleeve = new bool[g.Input.VertexCount]; var sside = new sbyte[g.Input.VertexCount]; var nsl = 0;
                for (var v = 0; v < sleeve.Length; v++)
                    if (g.Input.TorsoOrSleeveVertex[v] && !g.Input.TorsoVertex[v] && (!g.Input.HangsFree || v < g.Input.BodiceVertexCount))
                    { sleeve[v] = true; sside[v] = g.Settled[v * 3] < xCenF ? (sbyte)1 : (sbyte)2; nsl++; }   // 0=袖でない，1/2=腕の左右
                // The garment is skipped when it has no sleeve vertices or when its bake's vertex
                // count differs from the input.
                if (nsl == 0 || bake.Verts != g.Input.VertexCount) continue;

                // Both sides are clipped to the shorter frame count; the arm positions are sliced
                // to frm * naTotal * 3 floats only when that count is shorter.
                var frm = Math.Min(bake.Frames, armCut.Frames);
                var armArm = frm == armCut.Frames ? armCut
                    : armCut with { Positions = armCut.Positions.AsSpan(0, frm * naTotal * 3).ToArray(), Frames = frm };
                var inner = frm == bake.Frames ? bake
                    : bake with { Positions = bake.Positions.AsSpan(0, frm * bake.Verts * 3).ToArray(), Frames = frm };
                ulong[]? hashes = post == null ? null : await Task.Run(() => Catalog.ShaderHashes(armArm.Positions.AsSpan(), frm, naTotal, armTris, naTotal, naTotal * 3));

                string? postPath; int from; float[]? prefix; string reason1;
                if (post != null && hashes != null)
                {
                    // Every setting and mask that shapes the result goes into the key list. The
                    // returned frame and prefix let the push resume from there.
                    var (pPath, pFrom, pPrefix, reason) = post.PostBegin($"sleeve_{id}", hashes, bake.Verts,
                        new object[] { "sleeve-1", id, ArmPushCm, ArmReachCm, CloseCuff, TuckUnderForearm, sleeve.Select(x => x ? 1 : 0).ToArray(), sside.Select(x => (int)x).ToArray(), g.Settled, g.OrientedIndices, armTris.ToArray(), apart.Select(x => (int)x).ToArray(), frm });
                    postPath = pPath; from = pFrom; prefix = pPrefix; reason1 = reason;
                }
                else { postPath = null; from = 0; prefix = null; reason1 = ""; }
                // The first pass starts from the garment's existing baked positions.
                var cut = await Task.Run(() => TuckInside.Apply(inner, armArm, allArm, ArmPushCm, 3, ArmReachCm, 100f,
                    null, sleeve, 12, 0, null, float.PositiveInfinity, from, prefix, false, false));
                var cb = cut.Bake;
                var cvn = cb.Verts * 3; var avn = naTotal * 3;
                var cm = 0L;

                // Cuff closing and the forearm tuck both edit pos1 in place, and the second pass
                // starts from it.
                var pos1 = cb.Positions; var entry = armArm.Positions;
                var nbSl = Neighbours(g.OrientedIndices, g.Input.VertexCount);
                if (CloseCuff) await Task.Run(() => Parallel.For(0, frm, f =>
                    Interlocked.Add(ref cm, CloseCuffFrame(pos1.AsSpan(f * cvn, cvn), sside, entry, f * avn, apart, nbSl)))); // 不自然な折り筋を残さない
                if (TuckUnderForearm) await Task.Run(() => Parallel.For(0, frm, f =>
                    TuckUnderForearmFrame(pos1.AsSpan(f * cvn, cvn), sside, entry, f * avn, apart, nbSl, ArmPushCm)));

                // 袖口を閉じた後に，もう一度腕の外へ寄せる
                var recut = CloseCuff
                    ? await Task.Run(() => TuckInside.Apply(cb, armArm, allArm, ArmPushCm, 3, ArmReachCm, 100f,
                        null, sleeve, 12, 0, null, float.PositiveInfinity, 0, null, false, false))
                    : null;

                // When cuffs were closed, the second pass's bake replaces cb.
                result[id] = recut?.Bake ?? cb;
                // 袖の素材を記録する
                if (post != null && hashes != null) await Task.Run(() => post.PostEnd(postPath, result[id]));
                // The parenthetical with from/frm appears only when PostBegin gave a non-empty
                // reason.
                notes.Add($"{id}: 袖を腕の外へ 延べ {cut.MovedTotal} 点・袖口を閉じた 延べ {cm} 点・閉じた後に腕の外へ 延べ {recut?.MovedTotal ?? 0L} 点{(reason1.Length > 0 ? $"（前のフレームを写した {from}/{frm}：{reason1}）" : "")}");
            }
        }

        // Notes are joined with a full-width slash; with no notes the result is an empty string.
        return notes.Count == 0 ? "" : string.Join("／", notes);
    }
}
