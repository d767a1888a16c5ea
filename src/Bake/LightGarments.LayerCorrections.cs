/*
 * Moves the rest positions of layered garments so they stop passing through each other. PushOver
 * moves an upper garment's torso horizontally outward past a lower garment. BlendBelowHem, and
 * RadialFrame for each frame through RadialAll, shrink a lower garment radially inward above the
 * covering garment's hem and fade that shrink to zero below it. Rest positions are shared through
 * a dictionary keyed by garment id, holding flat x,y,z arrays in cm, and each correction replaces
 * the entry of the garment it moves. BlendBelowHem derives its amounts from that entry minus
 * before, so the lower entry must already hold the pulled-in positions when it is called.
 * SleeveWeightReport only reads data, and every method returns a one-line summary for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace NorroRia.Bake;

/// <summary>
/// 一般ユーザー向けの薄い着る物ベイクの補正。重ねた服が互いを貫かず、体に乗るように頂点を動かす。
///
/// 上の服は下の服の外へ水平に押し出し、下の服は上の服の裾より上で内へ縮める。
/// いずれも 1 頂点ごとの計算を隣との平均でならして、段ができないようにしている。
/// </summary>
public static partial class LightGarments
{
    /// <summary>上の服の胴の頂点のうち下の服を貫いているものを水平に外へ押し出し、上の服の rest を書き換えて記録用の文字列を返す。</summary>
    private static string PushOver(GarmentBaker.Garment upper, GarmentBaker.Garment lower, bool[]? lowerFaceVertex,
        Dictionary<string, float[]> rest)
    {
        // 3 連続の float を Vector3 として読む
        Vector3 Pt(float[] dh, int di) => new(dh[di * 3], dh[di * 3 + 1], dh[di * 3 + 2]);
        var upperId = upper.Input.GarmentId;
        var lowerId = lower.Input.GarmentId;
        // A null mask counts every lower vertex. A given mask needs at least
        // lower.Input.VertexCount entries.
        var lowerFace = lowerFaceVertex ?? Enumerable.Repeat(true, lower.Input.VertexCount).ToArray();
        // Working on a copy leaves rest[upperId] unchanged while offsets are tried. The entry is
        // replaced only at the end, with the positions that were accepted.
        var wr = (float[])rest[upperId].Clone(); // 押し出しは上の服の rest で行う
        var lr = rest[lowerId];
        var lowerN = lower.Input.VertexCount;
        // 下の服の最も高い点を求める。それより上の頂点は触らない。
        var brtopY = float.MinValue;
        for (var i = 0; i < lowerN; i++)
        {
            if (lowerFace[i]) brtopY = Math.Max(brtopY, lr[i * 3 + 1]);
        }
        // 押し出しの中心は、下の服の最も高い点から 3cm 以内の頂点の水平面での重心
        var brcsx = 0.0;
        var brcsz = 0.0;
        var brcn = 0;
        for (var i = 0; i < lowerN; i++)
        {
            if (lowerFace[i] && lr[i * 3 + 1] > brtopY - 3f) { brcsx += lr[i * 3]; brcsz += lr[i * 3 + 2]; brcn++; }
        }
        // Reached when the mask selects no lower vertex: brtopY stays float.MinValue, no vertex
        // passes the 3cm test, and rest is left unchanged.
        if (brcn == 0) return upperId + "を" + lowerId + "の外へ：下の服が無い";
        var brox = (float)(brcsx / brcn);
        var broz = (float)(brcsz / brcn);
        // 下の服の頂点を中心まわりの向き（2° 刻み 180 個）で分ける
        const int Nbs = 180;
        // Atan2 gives -π..π, and adding π and scaling maps that to 0..180, so each bucket spans
        // 2°. The double modulo folds the value 180, produced at exactly +π, back into range.
        // Example: a point straight along +x from the centre has angle 0 and lands in bucket 90.
        int Dir(float x, float z) => ((int)Math.Floor((Math.Atan2(z - broz, x - brox) + Math.PI) / (2 * Math.PI) * Nbs) % Nbs + Nbs) % Nbs;
        var buckets = new List<int>[Nbs];
        for (var i = 0; i < Nbs; i++) buckets[i] = new List<int>();
        for (var i = 0; i < lowerN; i++)
        {
            if (!lowerFace[i]) continue;
            buckets[Dir(lr[i * 3], lr[i * 3 + 2])].Add(i);
        }
        var bpushed = 0;
        var bmaxP = 0f;
        // 押し出した量の分布（<1・1-2・2-4・4-8・8+ cm）
        var bdist = new int[5];
        var bdistY = new (float, float)[5];  // 帯ごとの、胴の最も低い点から測った高さの範囲
        for (var i = 0; i < 5; i++) bdistY[i] = (float.MaxValue, float.MinValue);
        // Despite the name, this is the lowest Y among the upper torso vertices, so report heights
        // are measured upward from there.
        var btorsoTopY = float.MaxValue;
        for (var i = 0; i < upper.Input.VertexCount; i++) { if (upper.Input.TorsoVertex[i]) btorsoTopY = Math.Min(btorsoTopY, wr[i * 3 + 1]); }
        var bm = upper.Input.TorsoVertex;
        var bn = upper.Input.VertexCount;
        var bs = new Vector3[bn];
        for (var v = 0; v < bn; v++)
        {
            if (!bm[v]) continue;
            var px = wr[v * 3];
            var py = wr[v * 3 + 1];
            var pz = wr[v * 3 + 2];
            if (py > brtopY) continue; // 下の服の最も高い点より上は触らない
            var dx = px - brox;
            var dz = pz - broz;
            var dl = MathF.Sqrt(dx * dx + dz * dz);
            // A vertex on the centre axis has no horizontal direction to push along, so it is
            // skipped.
            if (dl < 0.001f) continue;
            var b = Dir(px, pz);
            var crossing = 0f;
            // Searches the vertex's own bucket plus three on each side (±6°). It takes lower
            // vertices from 1.5cm below to 1cm above the vertex and keeps their largest horizontal
            // radius as the lower garment's surface there.
            for (var w = -3; w <= 3; w++)
            {
                var list = buckets[((b + w) % Nbs + Nbs) % Nbs];
                foreach (var j in list)
                {
                    var hy = lr[j * 3 + 1];
                    if (hy < py - 1.5f || hy > py + 1f) continue;
                    var hx = lr[j * 3] - brox;
                    var hz = lr[j * 3 + 2] - broz;
                    crossing = Math.Max(crossing, MathF.Sqrt(hx * hx + hz * hz));
                }
            }
            if (crossing + 0.5f <= dl) continue; // 下の服より 0.5cm 以上外にあれば動かさない
            crossing = Math.Min(crossing, dl + 3f - 0.5f); // 1 回の押し出しを 3cm までにとどめる
            // t scales the horizontal offset so the vertex ends 0.5cm outside crossing. Example:
            // dl 10 and crossing 11 give t 1.15, an outward offset of 1.5cm and a new radius of
            // 11.5. The clamp above keeps the push at 3cm or less.
            var t = (crossing + 0.5f) / dl;
            bs[v] = new Vector3(dx * (t - 1f), 0f, dz * (t - 1f));
            bpushed++;
            bmaxP = Math.Max(bmaxP, crossing + 0.5f - dl);
            {
                var pd = crossing + 0.5f - dl;
                // Example: a push of 1.5cm falls in band 1 (1-2cm). Bands are half-open at their
                // upper edge.
                var bd = pd < 1 ? 0 : pd < 2 ? 1 : pd < 4 ? 2 : pd < 8 ? 3 : 4;
                bdist[bd]++;
                bdistY[bd] = (Math.Min(bdistY[bd].Item1, py - btorsoTopY), Math.Max(bdistY[bd].Item2, py - btorsoTopY));
            }
        }
        // Per-vertex neighbour lists over the upper garment's triangles, shared by the smoothing
        // passes and indexed like TorsoVertex.
        var bnbs = Neighbours(upper.OrientedIndices, bn);
        var smoothS1 = (Vector3[])bs.Clone();
        for (var pass = 0; pass < 3; pass++) // 押していない胴の頂点へ、隣の平均で 3 回広げる
        {
            // Each pass reads a copy of the previous pass, so update order within a pass has no
            // effect. Non-torso neighbours keep a zero offset, so the spread fades toward the
            // torso's edge.
            var src = (Vector3[])smoothS1.Clone();
            for (var v = 0; v < bn; v++)
            {
                if (!bm[v]) continue;
                if (bs[v] != Vector3.Zero) continue; // 元から押した頂点は触らない
                if (bnbs[v].Length == 0) continue;
                var sm = Vector3.Zero;
                foreach (var j in bnbs[v]) sm += src[j];
                smoothS1[v] = sm / bnbs[v].Length;
            }
        }
        // These passes mix every torso vertex half and half with its neighbour average, pushed
        // vertices included. 0.64 is 0.8 squared, so the reset below fires when a pushed offset
        // has shrunk under 0.8 of its length, and it also restores the original direction.
        for (var pass = 0; pass < 2; pass++)
        {
            var src = (Vector3[])smoothS1.Clone();
            for (var v = 0; v < bn; v++)
            {
                if (!bm[v]) continue;
                if (bnbs[v].Length == 0) continue;
                var sm = Vector3.Zero;
                foreach (var j in bnbs[v]) sm += src[j];
                smoothS1[v] = (src[v] + sm / bnbs[v].Length) * 0.5f;
                if (bs[v] != Vector3.Zero && smoothS1[v].LengthSquared() < bs[v].LengthSquared() * 0.64f) smoothS1[v] = bs[v] * 0.8f; // ならして 8 割未満に減った押し出しは 8 割に戻す
            }
        }
        // 押し出しで向きが 60° 以上変わる三角形があれば、その頂点の押し出しを半分にして繰り返す（最大 12 回）
        var brF = upper.OrientedIndices;
        var brT = brF.Length / 3;
        var brNrm = new Vector3[brT];
        // Reference normals come from the unmoved upper rest. A zero-area triangle gets a zero
        // normal, whose dot with any new normal is 0, so it counts as bad whenever one of its
        // vertices moves.
        for (var i = 0; i < brT; i++)
        {
            var a = Pt(wr, (int)brF[i * 3]);
            var b = Pt(wr, (int)brF[i * 3 + 1]);
            var c = Pt(wr, (int)brF[i * 3 + 2]);
            var nn = Vector3.Cross(b - a, c - a);
            var len = nn.Length();
            brNrm[i] = len > 1e-9f ? nn / len : Vector3.Zero;
        }
        var brTmp = new float[wr.Length];
        var brIters = -1;
        var brBadLast = 0;
        var brI = 0;
        // brI lives outside the loop so the summary can show the number of halvings done when a
        // check passes, or 12 when none does.
        for (; brI < 12; brI++)
        {
            Array.Copy(wr, brTmp, wr.Length);
            // Positions are rebuilt from wr every iteration, and only X and Z change. Halvings
            // therefore build up in smoothS1 and never in the positions.
            for (var i = 0; i < bn; i++) { brTmp[i * 3] += smoothS1[i].X; brTmp[i * 3 + 2] += smoothS1[i].Z; }
            var brBad = new bool[bn];
            brBadLast = 0;
            for (var i = 0; i < brT; i++)
            {
                var i0 = (int)brF[i * 3];
                var i1 = (int)brF[i * 3 + 1];
                var i2 = (int)brF[i * 3 + 2];
                // A triangle with none of its vertices moved cannot have changed, so it is
                // skipped.
                if (smoothS1[i0] == Vector3.Zero && smoothS1[i1] == Vector3.Zero && smoothS1[i2] == Vector3.Zero) continue;
                var a = Pt(brTmp, i0);
                var b = Pt(brTmp, i1);
                var c = Pt(brTmp, i2);
                var nn = Vector3.Cross(b - a, c - a);
                var len = nn.Length();
                if (len > 1e-9f && Vector3.Dot(nn / len, brNrm[i]) >= 0.5f) continue; // 向きの変化が 60° 未満なら問題なし
                brBadLast++;
                brBad[i0] = brBad[i1] = brBad[i2] = true;
            }
            // The bad count from the first, unhalved check is kept once, for the "before→after"
            // figures in the summary.
            if (brIters < 0) brIters = brBadLast;
            if (brBadLast == 0) break;
            for (var i = 0; i < bn; i++)
            {
                if (brBad[i]) smoothS1[i] *= 0.5f; // 歪んだ三角形の頂点の押し出しを半分にする
            }
        }
        // rest receives the positions from the last check made. Their Y values are those of the
        // original upper rest.
        rest[upperId] = brTmp;
        var bstat = string.Concat($"{upperId}を{lowerId}の外へ：裾を広げた {bpushed} 点・最大 {bmaxP:F2}cm、向きが 60° 以上変わる三角形 {brIters}→{brBadLast} 枚（減らした回数 {brI}）（",
            string.Join("・", new[] { "<1", "1-2", "2-4", "4-8", "8+" }.Select((x, k) => bdist[k] == 0 ? null : $"{x} {bdist[k]}点 胴の高さ{(bdistY[k].Item1 == float.MaxValue ? "-" : $"{bdistY[k].Item1:0}")}〜{bdistY[k].Item2:0}cm").Where(x => x != null)), "）");
        return bstat;
    }

    /// <summary>
    /// 1 フレーム分の補正。before から after へ pushedCm を超えて内向きに動いた量を寄せた量とし、隣へ広げてならしてから、
    /// 覆う服（C）の胴の裾より上では before から放射状に内へ縮め、裾の下 HemBlendCm で 0 へぼかす。
    /// firstMovable より前の頂点は after のまま。aboveCm を指定したときは、裾より aboveCm 以上上の頂点と動かない頂点を after に戻す。
    /// </summary>
    private static float[] RadialFrame(ReadOnlySpan<float> before, ReadOnlySpan<float> after,
        ReadOnlySpan<float> C, bool[] torso, int[][] nb, float pushedCm, int firstMovable = 0, float? aboveCm = null)
    {
        // V is the moved garment's vertex count, taken from the neighbour lists, and n is the
        // cover's count. before and after must hold V·3 floats, while C and torso hold n·3 and n
        // entries.
        var V = nb.Length;
        var n = torso.Length;
        double csx = 0, csz = 0;
        int tn = 0;
        for (var i = 0; i < n; i++)
        {
            if (!torso[i]) continue;
            csx += C[i * 3]; csz += C[i * 3 + 2]; tn++;
        }
        // Without cover torso vertices, the centre falls back to the XZ centroid of all before
        // vertices.
        if (tn == 0) { for (var i = 0; i < V; i++) { csx += before[i * 3]; csz += before[i * 3 + 2]; } tn = V; }
        var cx = (float)(csx / tn);
        var cz = (float)(csz / tn);
        // 72 direction bins of 5° each around the cover's torso centroid, folded into 0..71 the
        // same way as in PushOver.
        int Bin(float x, float z) => ((int)Math.Floor((Math.Atan2(z - cz, x - cx) + Math.PI) / (2 * Math.PI) * 72) % 72 + 72) % 72;
        // 覆う服の胴の最も低い高さを向きごとに求め、両隣と合わせて裾の高さとする
        var bodyTop = new float[72];
        Array.Fill(bodyTop, float.MaxValue);
        for (var i = 0; i < n; i++)
        {
            if (!torso[i]) continue;
            var b = Bin(C[i * 3], C[i * 3 + 2]);
            bodyTop[b] = Math.Min(bodyTop[b], C[i * 3 + 1]);
        }
        var hemY = new float[72];
        // Taking the minimum with both neighbouring bins lets a dip in the cover lower the hem in
        // the adjacent directions too. A bin stays float.MaxValue only when it and both neighbours
        // have no torso vertex.
        for (var i = 0; i < 72; i++) hemY[i] = Math.Min(bodyTop[i], Math.Min(bodyTop[(i + 1) % 72], bodyTop[(i + 71) % 72]));
        var depth = new float[V];
        var dir = new Vector2[V];
        var blend = new float[V];
        for (var i = 0; i < V; i++)
        {
            var dx0 = before[i * 3] - cx;
            var dz0 = before[i * 3 + 2] - cz;
            var dln = MathF.Sqrt(dx0 * dx0 + dz0 * dz0);
            dir[i] = dln > 1e-4f ? new Vector2(dx0 / dln, dz0 / dln) : Vector2.Zero;
            // pushedCm を超えて動いた頂点だけ、内向きに動いた量を寄せた量とする
            var mx = after[i * 3] - before[i * 3];
            var my = after[i * 3 + 1] - before[i * 3 + 1];
            var mz = after[i * 3 + 2] - before[i * 3 + 2];
            // dir is the unit radial direction at before, so the dot product is the horizontal
            // outward move and its negation, floored at 0, is the inward move. The threshold
            // itself uses the full 3D length. Example: a 1cm move straight toward the centre gives
            // depth 1, and an outward move gives 0.
            if (mx * mx + my * my + mz * mz > pushedCm * pushedCm) depth[i] = Math.Max(0, -(mx * dir[i].X + mz * dir[i].Y));
            var by = hemY[Bin(before[i * 3], before[i * 3 + 2])];
            var dy = by == float.MaxValue ? float.MaxValue : by - before[i * 3 + 1];
            // blend is 1 at or above the hem and falls linearly to 0 at HemBlendCm below it. A
            // direction with no hem gives dy = MaxValue and a blend of 0.
            blend[i] = dy <= 0 ? 1 : Math.Clamp(1 - dy / HemBlendCm, 0, 1);
        }
        var d2 = depth;
        // HemRings passes of neighbour maximum widen every nonzero depth by HemRings rings.
        // HemRings passes of averaging with self and neighbours then soften the edge of that
        // widened area.
        for (var pass = 0; pass < HemRings; pass++)
        {
            var src = (float[])d2.Clone();
            for (var i = 0; i < V; i++)
                foreach (var j in nb[i]) src[i] = Math.Max(src[i], d2[j]);
            d2 = src;
        }
        for (var pass = 0; pass < HemRings; pass++)
        {
            var src = new float[V];
            for (var i = 0; i < V; i++)
            {
                var s = d2[i];
                foreach (var j in nb[i]) s += d2[j];
                src[i] = s / (nb[i].Length + 1);
            }
            d2 = src;
        }
        // fin starts from before. Without aboveCm, every movable vertex that is not shrunk keeps
        // its before position, so its before-to-after change is dropped.
        var fin = before.ToArray();
        for (var i = 0; i < firstMovable * 3 && i < fin.Length; i++) fin[i] = after[i]; // firstMovable より前の頂点は after のまま
        // 裾からの高さ（裾より下が正）。aboveCm 指定時に裾より上の頂点を after へ戻すのに使う
        var hemAbove = new float[V];
        for (var i = 0; i < V; i++)
        {
            var by = hemY[Bin(before[i * 3], before[i * 3 + 2])];
            hemAbove[i] = by == float.MaxValue ? float.MaxValue : by - before[i * 3 + 1];
        }
        for (var i = firstMovable; i < V; i++)
        {
            var u = d2[i] * blend[i];
            if (u <= 0) continue;
            var rx = before[i * 3] - dir[i].X * u;
            var rz = before[i * 3 + 2] - dir[i].Y * u;
            // Example with aboveCm 4: a vertex 2cm or less above the hem, or anywhere below it,
            // gets stay 1 and is fully shrunk. At 3cm above it is half shrunk, and at 4cm or more
            // it keeps after.
            var stay = aboveCm is not null ? Math.Clamp((hemAbove[i] + aboveCm.Value) / (aboveCm.Value * 0.5f), 0, 1) : 1f;
            fin[i * 3] = rx * stay + after[i * 3] * (1 - stay);
            // When fully shrunk, Y stays at before and only X and Z move inward.
            fin[i * 3 + 1] = before[i * 3 + 1] * stay + after[i * 3 + 1] * (1 - stay);
            fin[i * 3 + 2] = rz * stay + after[i * 3 + 2] * (1 - stay);
        }
        for (var i = firstMovable; i < V; i++) // aboveCm 指定時は、縮めない頂点を after に戻す
        {
            if (d2[i] * blend[i] <= 0 && aboveCm is not null)
            {
                fin[i * 3] = after[i * 3];
                fin[i * 3 + 1] = after[i * 3 + 1];
                fin[i * 3 + 2] = after[i * 3 + 2];
            }
        }
        return fin;
    }

    /// <summary>RadialFrame を各フレームに適用する（フレームごとに並列化する）。</summary>
    private static async Task<BakeData> RadialAll(BakeData pre, BakeData tucked, BakeData cover, bool[] coverTorso,
        GarmentBaker.Garment g, int firstMovable, float? aboveCm = null)
    {
        // Neighbours come from g, so g must be the garment whose vertices pre and tucked hold,
        // with the same count in every frame.
        var nbB = Neighbours(g.OrientedIndices, g.Input.VertexCount);
        var outPos = (float[])tucked.Positions.Clone();
        var vn = tucked.Verts * 3;
        // Each frame writes only its own slice of outPos, so the parallel iterations never write
        // the same elements.
        await Task.Run(() => Parallel.For(0, tucked.Frames, f =>
        {
            var r = RadialFrame(pre.Positions.AsSpan(f * vn, vn), tucked.Positions.AsSpan(f * vn, vn),
                cover.Positions.AsSpan(Math.Min(f, cover.Frames - 1) * cover.Verts * 3, cover.Verts * 3), coverTorso, nbB, 0.2f, firstMovable, aboveCm);
            Array.Copy(r, 0, outPos, f * vn, vn);
        }));
        // Returns a copy of tucked with only Positions replaced.
        return tucked with { Positions = outPos };
    }

    /// <summary>
    /// 下の服のうち寄せて押し込まれた頂点の量を、before から水平に内へ縮める量へ直す。
    /// 縮める量は隣へ広げてならし、上の服（cover）の胴の裾より下では HemBlendCm かけて 0 へぼかす。
    /// <para>
    /// 体があり BodyGapCm が決まっているときは、裾の下の頂点について、体までの距離から BodyGapCm を引いた量までしか縮めない。
    /// 結果は rest の下の服に書き込み、記録用の文字列を返す。
    /// </para>
    /// </summary>
    private static string BlendBelowHem(GarmentBaker.Garment lower, GarmentBaker.Garment cover, float[] before,
        bool[] pushed, Dictionary<string, float[]> rest, BodyMesh body)
    {
        // rest[lowerId] must already hold the pulled-in positions, and before the positions before
        // that step, each with lowerN·3 floats.
        var lowerId = lower.Input.GarmentId;
        var lr = rest[lowerId];
        var lowerN = lower.Input.VertexCount;
        var clr = rest[cover.Input.GarmentId];
        var ct = cover.Input.TorsoVertex;
        // 縮める向きの中心は下の服の before の重心
        double csx = 0, csz = 0;
        for (var i = 0; i < lowerN; i++)
        {
            csx += before[i * 3];
            csz += before[i * 3 + 2];
        }

        var ox = (float)(csx / lowerN);
        var oz = (float)(csz / lowerN);
        int Bin(float ax, float az) => ((int)Math.Floor((Math.Atan2(az - oz, ax - ox) + Math.PI) / (2 * Math.PI) * 72) % 72 + 72) % 72;
        var cfloorY = new float[72];
        Array.Fill(cfloorY, float.MaxValue);
        // The hem comes from the cover's current rest entry, so any earlier change to the cover
        // shifts it.
        for (var i = 0; i < cover.Input.VertexCount; i++)
        {
            if (!ct[i]) continue;
            var b = Bin(clr[i * 3], clr[i * 3 + 2]);
            cfloorY[b] = Math.Min(cfloorY[b], clr[i * 3 + 1]);
        }

        var hemY = new float[72];
        for (var i = 0; i < 72; i++) hemY[i] = Math.Min(cfloorY[i], Math.Min(cfloorY[(i + 1) % 72], cfloorY[(i + 71) % 72]));
        var lowerNbs = Neighbours(lower.OrientedIndices, lowerN);
        var dir = new Vector2[lowerN];
        var depth = new float[lowerN];
        var blend = new float[lowerN];
        for (var i = 0; i < lowerN; i++)
        {
            var dx = before[i * 3] - ox;
            var dz = before[i * 3 + 2] - oz;
            var dl = MathF.Sqrt(dx * dx + dz * dz);
            dir[i] = dl > 1e-4f ? new Vector2(dx / dl, dz / dl) : Vector2.Zero;
            if (pushed[i])
            {
                // 押し込まれた量は rest の下の服と before との差で分かる
                var mx = lr[i * 3] - before[i * 3];
                var mz = lr[i * 3 + 2] - before[i * 3 + 2];
                depth[i] = Math.Max(0, -(mx * dir[i].X + mz * dir[i].Y));
            }

            var by = hemY[Bin(before[i * 3], before[i * 3 + 2])];
            var dy = by == float.MaxValue ? float.MaxValue : by - before[i * 3 + 1];
            blend[i] = dy <= 0 ? 1 : Math.Clamp(1 - dy / HemBlendCm, 0, 1);
        }

        // Same spreading as in RadialFrame: HemRings rings of maximum, then HemRings passes of
        // averaging with self and neighbours.
        var loweredOut = (float[])depth.Clone();
        for (var pass = 0; pass < HemRings; pass++)
        {
            var src = (float[])loweredOut.Clone();
            for (var i = 0; i < lowerN; i++)
            {
                foreach (var j in lowerNbs[i])
                    src[i] = Math.Max(src[i], loweredOut[j]);
            }

            loweredOut = src;
        }

        for (var pass = 0; pass < HemRings; pass++) // 広げた量を隣の平均でならす
        {
            var src = new float[lowerN];
            for (var i = 0; i < lowerN; i++)
            {
                var sum = loweredOut[i];
                foreach (var j in lowerNbs[i]) sum += loweredOut[j];
                src[i] = sum / (lowerNbs[i].Length + 1);
            }

            loweredOut = src;
        }

        // 体を守る：裾の下の頂点は、before から体までの距離から隙間を引いた量までしか縮めない
        TriangleGrid? lbgrid = null;
        var lbseen = Array.Empty<int>();
        var lbcand = new List<int>();
        var lbstamp = 0;
        // The body guard applies only when a body is given and BodyGapCm has a value. Otherwise
        // lbgrid stays null and shrinking is never capped.
        if (body != null && BodyGapCm is not null)
        {
            lbgrid = new TriangleGrid(body.Xyz, body.Indices, 1.5f);
            lbseen = new int[body.Indices.Length / 3];
        }

        var lbackR = 0;
        // Output starts from before, so vertices that are not shrunk return to their before
        // positions and the pulled-in positions in rest are replaced.
        var lout = (float[])before.Clone();
        var lpushed = 0;
        var lmaxMove = 0f;
        for (var i = 0; i < lowerN; i++)
        {
            var moveX = (loweredOut[i] > 0 ? loweredOut[i] + HemMarginCm : 0f) * blend[i]; // 縮める量：広げた量に余白を足し、裾からの高さでぼかす
            if (moveX <= 0) continue;
            // Vertices at or above the hem (blend 1) always take the full shrink. Only vertices
            // below it are checked against the body.
            if (lbgrid != null && blend[i] < 1)
            {
                // Searches body triangles in a box 10cm each way and starts the distance at 10, so
                // the result never exceeds 10cm and is exactly 10 when no triangle is near.
                float BodyDist(int k)
                {
                    var pt = new Vector3(before[k * 3], before[k * 3 + 1], before[k * 3 + 2]);
                    float Pos(uint ci) => body.Xyz[(int)ci * 3];
                    Vector3 BV(uint ci) => new(Pos(ci), body.Xyz[(int)ci * 3 + 1], body.Xyz[(int)ci * 3 + 2]);
                    var bi = body.Indices;
                    var bd = 10f;
                    lbcand.Clear();
                    // Each query gets a new stamp, together with the one seen array that has an
                    // entry per body triangle.
                    lbgrid.Query(pt.X - 10, pt.Y - 10, pt.Z - 10, pt.X + 10, pt.Y + 10, pt.Z + 10, lbcand, lbseen, ++lbstamp);
                    foreach (var t in lbcand)
                        bd = Math.Min(bd, (pt - TriMath.ClosestPoint(in pt, BV(bi[t * 3]), BV(bi[t * 3 + 1]), BV(bi[t * 3 + 2]))).Length());
                    return bd;
                }

                // Example: with the body 3cm away and a gap of 1cm, the vertex shrinks at most
                // 2cm. Inside the gap, the allowance is 0.
                var allow = Math.Max(0, BodyDist(i) - BodyGapCm!.Value);
                if (moveX > allow)
                {
                    moveX = allow;
                    lbackR++;
                }
            }

            // The move is horizontal only, along the radial direction from the before centroid.
            lout[i * 3] -= dir[i].X * moveX;
            lout[i * 3 + 2] -= dir[i].Y * moveX;
            lpushed++;
            lmaxMove = Math.Max(lmaxMove, moveX);
        }

        // lmax is the largest raw inward depth before spreading, reported next to the largest move
        // actually made.
        var lmax = depth.Max();
        rest[lowerId] = lout;
        return $"{lowerId}：寄せた量を水平に縮める量へ直した {lpushed} 点（体との隙間で減らした {lbackR} 点、最大 {lmax:F2}→{lmaxMove:F2}cm、裾の下 {HemBlendCm:0.#}cm で 0 へ）";
    }

    /// <summary>袖の頂点を縫い目からの距離で帯に分け、帯ごとの骨の重みの平均と上腕までの距離を報告する（調査用）。</summary>
    public static string SleeveWeightReport(GarmentBaker.Garment g, float[] rest, int[] idx, float[] w, string[] boneNames, BodyMesh? body = null)
    {
        // 骨の種類：0 上腕・1 前腕・2 肩・3 胴・4 他
        int BoneIdx(int bi)
        {
            if (bi < 0 || bi >= boneNames.Length || boneNames[bi] == null) return 4;
            var name = boneNames[bi];
            // Checks run in this order and ignore case, so a name containing both UpperArm and
            // Shoulder counts as upper arm. Names that match nothing, null names and out-of-range
            // indices count as other.
            if (name.Contains("UpperArm", StringComparison.OrdinalIgnoreCase)) return 0;
            if (name.Contains("LowerArm", StringComparison.OrdinalIgnoreCase) || name.Contains("Forearm", StringComparison.OrdinalIgnoreCase)) return 1;
            if (name.Contains("Shoulder", StringComparison.OrdinalIgnoreCase)) return 2;
            if (name.Contains("Spine", StringComparison.OrdinalIgnoreCase) || name.Contains("Chest", StringComparison.OrdinalIgnoreCase) || name.Contains("Hips", StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        var n = g.Input.VertexCount;
        var sleeves = SleeveVertex(g.Input);
        var torso = g.Input.TorsoVertex;
        var nbs = Neighbours(g.OrientedIndices, n);
        var seams = new List<Vector3>();
        for (var v = 0; v < n; v++)
        {
            if (!sleeves[v]) continue;
            // A seam vertex is a sleeve vertex with at least one torso neighbour. Distances below
            // are measured to the nearest of these points.
            if (nbs[v].Any(j => torso[j])) seams.Add(new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]));
        }
        if (seams.Count == 0) return g.Input.GarmentId + ": 袖の重み 縫い目なし";
        // Five bands: 0-3, 3-6, 6-9 and 9-12cm, then 12-100cm.
        float[] edges = { 0, 3, 6, 9, 12, 100 };
        var bone = new double[edges.Length - 1, 5]; // 縫い目からの距離の帯ごとの、骨の種類別の重みの合計
        var bn = new int[edges.Length - 1];
        var bz = new int[edges.Length - 1]; // 腕の骨の重みの合計が 0.5 未満の点
        var byH = Enumerable.Range(0, edges.Length - 1).Select(_ => new List<float>()).ToArray();
        // 体の ArmPart が 3 以上の頂点を上腕として集める
        var upperArm = new List<Vector3>();
        if (body?.ArmPart is { Length: > 0 })
        {
            for (var i = 0; i < body.ArmPart.Length; i++)
                if (body.ArmPart[i] >= 3) upperArm.Add(new Vector3(body.Xyz[i * 3], body.Xyz[i * 3 + 1], body.Xyz[i * 3 + 2]));
        }
        for (var v = 0; v < n; v++)
        {
            if (sleeves[v])
            {
                var o = new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]);
                var d = seams.Min(s => Vector3.Distance(o, s));
                var i = 0;
                // Stops at the first band whose upper edge exceeds d. Example: d 7 gives band 2
                // (6-9cm). Because the loop never passes the last band, any d of 12 or more lands
                // in band 4, even beyond 100.
                for (; i < bn.Length - 1 && d >= edges[i + 1]; i++)
                {
                }

                var jw = new double[5];
                for (var k = 0; k < 4; k++)
                    if (w[v * 4 + k] > 0) jw[BoneIdx(idx[v * 4 + k])] += w[v * 4 + k];
                for (var k = 0; k < 5; k++) bone[i, k] += jw[k];
                bn[i]++;
                // The arm weight is upper arm plus forearm. A vertex under 0.5 is counted for that
                // band.
                if (jw[0] + jw[1] < 0.5) bz[i]++;
                // Distance from the sleeve vertex to the nearest body vertex collected as upper
                // arm.
                if (upperArm.Count > 0) byH[i].Add(upperArm.Min(s => Vector3.Distance(o, s)));
            }
        }

        var parts = new List<string>();
        for (var i = 0; i < bn.Length; i++)
        {
            if (bn[i] == 0) continue;
            // The median and 90% figures take sorted elements at floor indices. Example: 10
            // distances give indices 5 and 9, the second being the maximum.
            parts.Add($"{edges[i]:0}〜{edges[i + 1]:0}cm {bn[i]} 点：上腕 {bone[i, 0] / bn[i]:F2}・前腕 {bone[i, 1] / bn[i]:F2}・肩 {bone[i, 2] / bn[i]:F2}・胴 {bone[i, 3] / bn[i]:F2}・他 {bone[i, 4] / bn[i]:F2}（腕 0.5 未満 {bz[i]}）" + (byH[i].Count == 0 ? "" : $" 上腕までの距離 中央 {byH[i].OrderBy(x => x).ElementAt(byH[i].Count / 2):F1}・9 割 {byH[i].OrderBy(x => x).ElementAt(byH[i].Count * 9 / 10):F1}・最大 {byH[i].Max():F1}cm"));
        }

        // Bands with no sleeve vertex are left out, and the rest are joined with "／".
        return g.Input.GarmentId + ": 袖の重み（縫い目からの距離）" + string.Join("／", parts);
    }
}
