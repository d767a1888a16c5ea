/*
 * Builds a garment's rest stage for a light preview. Each garment's rest positions, bone indices
 * and weights are gathered into dictionaries keyed by garment id. A fixed series of passes then
 * replaces entries in those dictionaries. Weight passes (skirt, then armpit) run first, then shape
 * passes (self-untangle, neckline, optional front lap), and only at Level.L2 or above the
 * layering passes (tuck, push over, weight transfer). Later passes read what earlier ones stored,
 * so the order matters, and each pass appends a note that is returned with the dictionaries and
 * roles in a RestStage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Pattern;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    /// <summary>
    /// 各服の元の形・骨番号・重みを集め、重みのならし・脇のならし・元の形のほどき・襟ぐりのならしを掛ける。
    /// 水準が足りれば内の服を外の服の内側へ寄せ、外の服から重みを写す。各段の結果は注記に残す。
    /// </summary>
    private static async Task<RestStage> BuildRestStageAsync(IReadOnlyList<GarmentBaker.Garment> garments,
        BodyMesh? body, Level level, string[] boneNames)
    {
        var notes = new List<string>();
        // ByRole takes the first garment with a role, so a second garment of the same role still
        // goes through the per-garment loops but is left out of every layering step.
        GarmentBaker.Garment? bottom = ByRole(GarmentBaker.Role.Bottom);
        GarmentBaker.Garment? innerTop = ByRole(GarmentBaker.Role.InnerTop);
        GarmentBaker.Garment? outerTop = ByRole(GarmentBaker.Role.OuterTop);
        GarmentBaker.Garment? onePiece = ByRole(GarmentBaker.Role.OnePiece);
        // This check runs before any work, so a one-piece with a bottom or inner top fails without
        // producing a partial result.
        if (onePiece != null && (bottom != null || innerTop != null))
            throw new NotSupportedException("ワンピースと上下の服の重ねはまだ作れない（焼くと同じ制限）");

        // ToDictionary throws on a duplicate garment id, and ordinal comparison makes ids
        // differing only in case distinct keys.
        var rest = garments.ToDictionary(g => g.Input.GarmentId, g => g.Settled, StringComparer.Ordinal);
        var bones = garments.ToDictionary(g => g.Input.GarmentId, g => g.ClothSkinIndices, StringComparer.Ordinal);
        var weights = garments.ToDictionary(g => g.Input.GarmentId, g => g.ClothSkinWeights, StringComparer.Ordinal);

        foreach (var g in garments.Where(g => g.Input.SkirtGrid is not null))
        {
            string id = g.Input.GarmentId;
            int bodice = g.Input.BodiceVertexCount;
            // Weights are stored four slots per vertex, and neighbours come from the oriented
            // triangle indices.
            var (idx, w) = SmoothWeights(bones[id], weights[id],
                Neighbours(g.OrientedIndices, g.Input.VertexCount), SkirtWeightSmooth);
            if (bodice > 0)
            {
                // 身頃の重みはそのまま、スカートの部分だけならした値に替える
                var keepIdx = (int[])bones[id].Clone();
                var keepW = (float[])weights[id].Clone();
                // Only the skirt tail is taken from the smoothed arrays. For example, with 100
                // bodice vertices and 250 in all, entries 400 to 999 come from the smoothed result
                // and entries 0 to 399 keep their old values.
                Array.Copy(idx, bodice * 4, keepIdx, bodice * 4, idx.Length - bodice * 4);
                Array.Copy(w, bodice * 4, keepW, bodice * 4, w.Length - bodice * 4);
                idx = keepIdx;
                w = keepW;
            }
            (bones[id], weights[id]) = (idx, w);
            notes.Add($"{id}: 重みをならした {SkirtWeightSmooth} 回{(bodice > 0 ? "（スカートの部分）" : "")}");
        }

        // A radius of zero or less skips armpit smoothing entirely, and a garment whose smoothing
        // moved no points keeps its previous arrays and adds no note.
        if (PitRadiusCm > 0f)
        {
            foreach (var g in garments.Where(g => g.Input.HasSleeves))
            {
                string id = g.Input.GarmentId;
                var (idx, w, moved) = SmoothArmpitWeights(g, rest[id], bones[id], weights[id]);
                if (moved != 0)
                {
                    (bones[id], weights[id]) = (idx, w);
                    notes.Add($"{id}: 脇の重みをならした {moved} 点（半径 {PitRadiusCm:0.#}cm・{PitRounds} 回）");
                }
            }
        }

        if (UntangleRounds > 0)
        {
            foreach (var g in garments.Where(g => g.Input.HasSleeves))
            {
                string id = g.Input.GarmentId;
                // Untangling edits a clone, so the stored rest shape changes only when the garment
                // had crossings to begin with.
                var r = (float[])rest[id].Clone();
                var skip = ArmpitPoints(g, r);
                // Task.Run moves the work off the calling thread, but each result is awaited
                // before the next garment starts, so garments are untangled one at a time. The
                // armpit points are handed in as the points to skip.
                var (before, after, moved) = await Task.Run(() => UntangleSelf(g, r, skip));
                if (before != 0)
                {
                    rest[id] = r;
                    notes.Add($"{id}: 元の形の食い込みをほどいた 交差 {before}→{after}（{moved} 点を動かした）");
                }
            }
        }

        if (NecklineSmoothRounds > 0)
        {
            foreach (var g in garments.Where(g => GarmentBaker.RoleOf(g.Input.GarmentId) != GarmentBaker.Role.Bottom))
            {
                string id = g.Input.GarmentId;
                var r = (float[])rest[id].Clone();
                // A null note is treated as no change, and in that case the edited clone is
                // discarded.
                string? note = SmoothNeckline(r, g.OrientedIndices, g.Input.VertexCount, NecklineSmoothRounds);
                if (note != null)
                {
                    rest[id] = r;
                    notes.Add(id + ": " + note);
                }
            }
        }

        // Front lap fixing needs a body and runs only when this environment variable is exactly
        // "1".
        if (body != null && Environment.GetEnvironmentVariable("ATOI_LIGHT_LAPFIX") == "1")
        {
            foreach (var g in garments.Where(g => g.Input.LapPairs.Length > 0))
            {
                string id = g.Input.GarmentId;
                float[] r = rest[id];
                int n = g.Input.VertexCount;
                // FrontLapFixer works on Vec3 arrays and edits verts in place, which is why the
                // positions are read back from verts afterwards.
                var verts = new Vec3[n];
                for (int i = 0; i < n; i++)
                    verts[i] = new Vec3(r[i * 3], r[i * 3 + 1], r[i * 3 + 2]);
                // The integer division drops any trailing one or two floats that do not make a
                // whole body vertex.
                var bodyVerts = new Vec3[body.Xyz.Length / 3];
                for (int i = 0; i < bodyVerts.Length; i++)
                    bodyVerts[i] = new Vec3(body.Xyz[i * 3], body.Xyz[i * 3 + 1], body.Xyz[i * 3 + 2]);

                // buttonTop is the highest Y among button vertices inside the garment. For
                // example, with buttons 5, -1 and 9999 and n = 300, only vertex 5 counts. If every
                // button is out of range, Max returns NaN, which the next check turns into null.
                double? buttonTop = g.Input.ButtonVertices.Length == 0
                    ? null
                    : g.Input.ButtonVertices
                        .Where(v => v >= 0 && v < n)
                        .Select(v => (double)r[v * 3 + 1])
                        .DefaultIfEmpty(double.NaN)
                        .Max();
                if (buttonTop is double top && double.IsNaN(top))
                    buttonTop = null;

                var lap = FrontLapFixer.Fix(verts, g.Input.LapTriangles, g.Input.LapPanels, bodyVerts,
                    g.Input.LapPairs, g.Input.LapClearanceCm, buttonTop);
                // A null result means there was no lap to fix, so the rest shape is left
                // unchanged.
                if (lap == null)
                {
                    notes.Add(id + ": 打ち合わせ 対象なし");
                }
                else
                {
                    var fixedRest = (float[])r.Clone();
                    for (int i = 0; i < n; i++)
                    {
                        fixedRest[i * 3] = (float)verts[i].X;
                        fixedRest[i * 3 + 1] = (float)verts[i].Y;
                        fixedRest[i * 3 + 2] = (float)verts[i].Z;
                    }
                    rest[id] = fixedRest;
                    notes.Add($"{id}: {lap}");
                }
            }
        }

        // All layering below relies on the rest shapes already untangled and smoothed above.
        if (level >= Level.L2)
        {
            if (onePiece != null && outerTop != null)
            {
                string id = onePiece.Input.GarmentId;
                var hemMoved = new bool[onePiece.Input.VertexCount];
                // The pre-tuck shape is kept because RadialFrame needs both the shape before the
                // tuck and the shape after it.
                float[] before = rest[id];
                var tuck = TuckInside.Apply(One(rest[id], onePiece), One(rest[outerTop.Input.GarmentId], outerTop),
                    outerTop.Input.TorsoOrSleeveVertex, 0.5f, 3, 6f, 1.5f, null, null, 12, 0, hemMoved,
                    GarmentBaker.TuckHemBelowCm, 0, null, false, false);
                rest[id] = tuck.Bake.Positions;
                notes.Add($"{id}→{outerTop.Input.GarmentId} 寄せ {tuck.MovedTotal} 点・最大 {tuck.WorstCm:F2}cm");
                // The radial reshaping runs only when hem blending is on and both radial flags are
                // set. It receives the bodice count, which keeps the change to the skirt part.
                if (HemBlendCm > 0f && FrameRadial && DressRadial)
                {
                    rest[id] = RadialFrame(before, rest[id], rest[outerTop.Input.GarmentId], outerTop.Input.TorsoVertex,
                        Neighbours(onePiece.OrientedIndices, onePiece.Input.VertexCount), 0f,
                        onePiece.Input.BodiceVertexCount, DressAboveCm);
                    notes.Add(id + "：スカートの部分を水平に縮めた");
                }
            }

            if (innerTop != null && outerTop != null)
            {
                string id = innerTop.Input.GarmentId;
                // A sleeved outer top is matched against its torso-or-sleeve vertices. A
                // sleeveless one is matched against torso vertices only, with the inner top's
                // torso vertices and a different tolerance passed as well.
                var tuck = outerTop.Input.HasSleeves
                    ? TuckInside.Apply(One(rest[id], innerTop), One(rest[outerTop.Input.GarmentId], outerTop),
                        outerTop.Input.TorsoOrSleeveVertex, 0.5f, 3, 3f, 1.5f, null, null, 12, 0, null,
                        float.PositiveInfinity, 0, null, false, false)
                    : TuckInside.Apply(One(rest[id], innerTop), One(rest[outerTop.Input.GarmentId], outerTop),
                        outerTop.Input.TorsoVertex, 0.5f, 3, 3f, 0.3f, null, innerTop.Input.TorsoVertex, 12, 0, null,
                        float.PositiveInfinity, 0, null, false, false);
                rest[id] = tuck.Bake.Positions;
                notes.Add($"{id}→{outerTop.Input.GarmentId} 寄せ {tuck.MovedTotal} 点・最大 {tuck.WorstCm:F2}cm");
            }

            // The bottom tucks under the outer top when there is one, otherwise under the inner
            // top.
            GarmentBaker.Garment? cover = outerTop ?? innerTop;
            if (bottom != null && cover != null)
            {
                string id = bottom.Input.GarmentId;
                var hemMoved = new bool[bottom.Input.VertexCount];
                float[] before = rest[id];
                var tuck = TuckInside.Apply(One(rest[id], bottom), One(rest[cover.Input.GarmentId], cover),
                    cover.Input.TorsoVertex, 0.5f, 3, 6f, 1.5f, null, null, 12, 0, hemMoved,
                    GarmentBaker.TuckHemBelowCm, 0, null, false, false);
                rest[id] = tuck.Bake.Positions;
                notes.Add($"{id}→{cover.Input.GarmentId} 寄せ {tuck.MovedTotal} 点・最大 {tuck.WorstCm:F2}cm");
                if (HemBlendCm > 0f)
                    notes.Add(BlendBelowHem(bottom, cover, before, hemMoved, rest, body));
            }

            if (onePiece != null && outerTop != null)
            {
                // The mask marks vertices from BodiceVertexCount onward, so PushOver acts only on
                // the skirt. For example, with a bodice of 100 out of 250 vertices, 150 vertices
                // are marked.
                var skirt = new bool[onePiece.Input.VertexCount];
                for (int i = onePiece.Input.BodiceVertexCount; i < skirt.Length; i++)
                    skirt[i] = true;
                notes.Add(PushOver(outerTop, onePiece, skirt, rest));
            }
            if (bottom != null && outerTop != null)
                notes.Add(PushOver(outerTop, bottom, null, rest));
            // An inner top pushes over the bottom only when there is no outer top, because
            // otherwise the outer top has already done so.
            if (bottom != null && innerTop != null && outerTop == null)
                notes.Add(PushOver(innerTop, bottom, null, rest));

            // Weights are transferred after every push, so they are matched against the final rest
            // shapes.
            if (onePiece != null && outerTop != null)
                notes.Add(Transfer(onePiece, outerTop, outerTop.Input.TorsoOrSleeveVertex, null, rest, bones, weights));
            if (innerTop != null && outerTop != null)
            {
                notes.Add(outerTop.Input.HasSleeves
                    ? Transfer(innerTop, outerTop, outerTop.Input.TorsoOrSleeveVertex, null, rest, bones, weights)
                    : Transfer(innerTop, outerTop, outerTop.Input.TorsoVertex, innerTop.Input.TorsoVertex, rest, bones, weights));
            }
            if (bottom != null && cover != null)
                notes.Add(Transfer(bottom, cover, cover.Input.TorsoVertex, null, rest, bones, weights));

            // Copying from a sleeveless outer top can undo the sleeved inner top's armpit
            // smoothing, so it is smoothed again here. Unlike the first pass, the result is stored
            // and noted even when no points moved.
            if (innerTop != null && outerTop != null && !outerTop.Input.HasSleeves && innerTop.Input.HasSleeves
                && PitRadiusCm > 0f)
            {
                string id = innerTop.Input.GarmentId;
                var (idx, w, moved) = SmoothArmpitWeights(innerTop, rest[id], bones[id], weights[id]);
                (bones[id], weights[id]) = (idx, w);
                notes.Add($"{id}: {outerTop.Input.GarmentId} から写した後に脇の重みをならし直した {moved} 点");
            }
        }

        // The sleeve weight report is made for every sleeved garment at any level, from the final
        // rest shapes and weights.
        foreach (var g in garments.Where(g => g.Input.HasSleeves))
        {
            string id = g.Input.GarmentId;
            notes.Add(SleeveWeightReport(g, rest[id], bones[id], weights[id], boneNames, body));
        }

        return new RestStage(rest, bones, weights, notes, bottom, innerTop, outerTop, onePiece);

        GarmentBaker.Garment? ByRole(GarmentBaker.Role role)
            => garments.FirstOrDefault(g => GarmentBaker.RoleOf(g.Input.GarmentId) == role);
    }
}
