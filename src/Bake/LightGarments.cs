/*
 * Works out, per sleeve vertex, how far it sits past the arm surface plus a fixed gap, then
 * applies that slack each frame by drawing sleeve vertices toward the upper-arm axis as the arm
 * rises. SleeveFitPlan runs once on rest positions, and its loose array becomes SleeveFitFrame's
 * shrink input. Both frame methods edit the cloth span in place. Side values 1 and 2 select the
 * two sleeves, and part values s and s+2 select the matching arm vertex groups.
 */
using System.Numerics;
namespace NorroRia.Bake;
public static partial class LightGarments
{
    /// <summary>袖ゆるみ。各袖頂点に「腕から離れる」方向のゆとり（隙間を超えた量）を求め、身頃との境目からの距離で付け根に向けて滑らかに減らす。英：sleeve fit</summary>
    static (float[] loose, string note) SleeveFitPlan(float[] rest, sbyte[] side, float[] armRest, sbyte[] part, int[][] nb, bool[] torso)
    {
        var n = side.Length; var loose = new float[n];
        // fromCuff is a distance measured along sleeve edges. Sleeve vertices touching any torso
        // vertex start at zero, and sleeve vertices that are never reached keep float.MaxValue.
        var fromCuff = new float[n]; Array.Fill(fromCuff, float.MaxValue);
        var q = new Queue<int>();
        for (var i = 0; i < n; i++) if (side[i] != 0 && nb[i].Any(j => torso[j])) { fromCuff[i] = 0f; q.Enqueue(i); }
        // A vertex is queued again whenever a shorter route to it appears; the 1e-4 margin stops
        // rounding noise from re-queuing it forever.
        while (q.Count > 0) { var i = q.Dequeue(); foreach (var j in nb[i]) if (side[j] != 0)
        { var dx = rest[i*3]-rest[j*3]; var dy = rest[i*3+1]-rest[j*3+1]; var dz = rest[i*3+2]-rest[j*3+2];
        var d = fromCuff[i] + MathF.Sqrt(dx * dx + dy * dy + dz * dz); if (d < fromCuff[j] - 1e-4f) { fromCuff[j] = d; q.Enqueue(j); } } }
        var all = new List<float>();
        for (sbyte s = 1; s <= 2; s++)
        {
            var (a, u, has) = UpperArmDir(armRest, 0, part, s);
            if (!has) continue;
            // Arm samples come from part s vertices and are stored as axial position, unit
            // radial direction and radius; samples lying on the axis are dropped because they have
            // no direction.
            var arm = new List<(float t, Vector3 dir, float rad)>();
            for (var i = 0; i < part.Length; i++) if (part[i] == s)
            {
                var w = new Vector3(armRest[i*3], armRest[i*3+1], armRest[i*3+2]) - a;
                var tb = Vector3.Dot(w, u); var r = w - u * tb; var rd = r.Length();
                if (rd > 1e-4f) arm.Add((tb, r / rd, rd));
            }
            for (var i = 0; i < n; i++)
            {
                if (side[i] != s) continue;
                var w = new Vector3(rest[i*3], rest[i*3+1], rest[i*3+2]) - a;
                var tb = Vector3.Dot(w, u); var r = w - u * tb; var rd = r.Length();
                if (rd < 1e-4f) continue;
                var ur = r / rd;
                var bestRad = 0f;
                var maxRad = 0f; var same = 0;
                foreach (var (at, dir, rad) in arm)
                {
                    if (MathF.Abs(at - tb) > 1.5f) continue;
                    maxRad = MathF.Max(maxRad, rad);
                    // Samples within 1.5 along the axis whose direction lies within about 26
                    // degrees (cosine 0.9) of the vertex's radial direction are averaged; the
                    // largest nearby radius is the fallback.
                    if (Vector3.Dot(dir, ur) >= 0.9f) { bestRad += rad; same++; }
                }
                var best = same > 0 ? bestRad / same : maxRad; // 向きの揃う腕頂点がある時だけ平均を採る・なければ最大
                if (best <= 0f) continue;
                // Example: a radius of 6 against an arm radius of 4 leaves 2 minus SleeveFitGapCm;
                // zero or less means no slack.
                var extra = rd - best - SleeveFitGapCm;
                if (extra <= 0f) continue;
                // Smoothstep over the first 5 units of seam distance: 2.5 gives 0.5, 1 gives
                // 0.104, and 5 or more gives full weight. The note only collects the unweighted
                // amount.
                var w0 = Math.Clamp(fromCuff[i] / 5f, 0f, 1f); w0 = w0 * w0 * (3f - 2f * w0);
                loose[i] = extra * w0;
                all.Add(extra);
            }
        }
        // Three averaging passes over same-side neighbours; vertices skipped above still pick up
        // slack from their neighbours, while side-0 vertices stay zero.
        for (var it = 0; it < 3; it++)
        {
            var o = (float[])loose.Clone();
            for (var i = 0; i < n; i++)
            {
                if (side[i] == 0) continue; var s = loose[i]; var c = 1;
                foreach (var j in nb[i]) if (side[j] == side[i]) { s += loose[j]; c++; }
                o[i] = s / c;
            }
            loose = o;
        }
        all.Sort();
        var note = all.Count == 0 ? "ゆるみなし"
            : $"隙間 {SleeveFitGapCm:0.0#}cm を超える {all.Count} 点（超えた量 中央 {all[all.Count / 2]:F1}・最大 {all[^1]:F1}cm）・角度 {SleeveFitDeg[0]:0}〜{SleeveFitDeg[1]:0}°";
        return (loose, note);
    }
    /// <summary>袖ゆるみのフレームごとの適用。腕の上がり角度の帯で重みを決め、袖頂点を腕軸へ向けて ゆるみ×重み だけ寄せる（半径の9割まで）</summary>
    /// <returns>角度重みの最大（効いている量）</returns>
    static float SleeveFitFrame(Span<float> cloth, sbyte[] side, float[] shrink, float[] armAll, int ao, sbyte[] part)
    {
        var maxW = 0f;
        for (sbyte s = 1; s <= 2; s++)
        {
            var (arm, up, has) = UpperArmDir(armAll, ao, part, s);
            if (!has) continue;
            // The angle in degrees between up and negative Y is mapped across the SleeveFitDeg
            // band, clamped and smoothstepped, so the band's midpoint gives 0.5. Max guards
            // against a band of zero width.
            var w = Math.Clamp((MathF.Acos(Math.Clamp(-up.Y, -1f, 1f)) * 180f / MathF.PI - SleeveFitDeg[0]) / Math.Max(0.001f, SleeveFitDeg[1] - SleeveFitDeg[0]), 0f, 1f);
            w = w * w * (3f - 2f * w);
            if (w <= 0f) continue;
            maxW = MathF.Max(maxW, w);
            for (var i = 0; i < side.Length; i++)
            {
                if (side[i] != s || shrink[i] <= 0f) continue;
                var p = new Vector3(cloth[i*3], cloth[i*3+1], cloth[i*3+2]);
                var r0 = p - arm; var tb = r0 - up * Vector3.Dot(r0, up); var rad = tb.Length();
                if (rad < 1e-4f) continue;
                // The 90 percent cap keeps a vertex from reaching or crossing the axis; for
                // example, weight 0.5 with slack 2 pulls 1 unless the radius is under about 1.11.
                var pull = MathF.Min(w * shrink[i], rad * 0.9f);
                p -= tb / rad * pull;
                cloth[i*3] = p.X; cloth[i*3+1] = p.Y; cloth[i*3+2] = p.Z;
            }
        }
        return maxW;
    }
    /// <summary>袖口の回収（フレームごと）。上腕の付け根点の近くで基準方向の前にある袖頂点を、前腕の向き（手首側）へ送る。戻り値＝送った頂点数</summary>
    static int CloseCuffFrame(Span<float> cloth, sbyte[] sleeveSide, float[] armAll, int ao, sbyte[] part, int[][] nbS)
    {
        var n = 0;
        var pull = new float[sleeveSide.Length];
        var axisAll = new float[sleeveSide.Length * 3];
        for (sbyte s = 1; s <= 2; s++)
        {
            ArmMean(armAll, ao, part, s, out var rax, out var ray, out var raz, out var rn);
            ArmMean(armAll, ao, part, (sbyte)(s + 2), out var fax, out var fay, out var faz, out var fn);
            // A side needs at least 20 vertices in each arm group, or its pulls and axes stay
            // zero.
            if (rn < 20 || fn < 20) continue;
            var ux = rax - fax; var uy = ray - fay; var uz = raz - faz;
            ArmAxis(armAll, ao, part, s, rax, ray, raz, out var bx, out var by, out var bz); // 上腕の主軸
            // u points from the forearm mean to the upper-arm mean, and both principal axes are
            // flipped to agree with it.
            if (bx * ux + by * uy + bz * uz < 0f) { bx = -bx; by = -by; bz = -bz; }
            ArmAxis(armAll, ao, part, (sbyte)(s + 2), fax, fay, faz, out var aux, out var auy, out var auz); // 手首側の主軸
            if (aux * ux + auy * uy + auz * uz < 0f) { aux = -aux; auy = -auy; auz = -auz; }
            var rMin = float.MaxValue; // 上腕頂点の主軸上の最小位置（付け根側の端）
            // rMin is the smallest projection of upper-arm vertices on b, the extreme lying back
            // toward the forearm mean; s is that point on the axis.
            for (var i = 0; i < part.Length; i++) if (part[i] == s) rMin = MathF.Min(rMin, (armAll[ao + i*3] - rax) * bx + (armAll[ao + i*3+1] - ray) * by + (armAll[ao + i*3+2] - raz) * bz);
            var sx = rax + bx * rMin; var sy = ray + by * rMin; var sz = raz + bz * rMin;
            var vx = -aux; var vy = -auy; var vz = -auz; // 手首側の主軸を反転
            // d is the normalised b minus v and serves as the normal of the plane through s; only
            // vertices in front of it within CuffNearCm move.
            var dx = bx - vx; var dy = by - vy; var dz = bz - vz;
            var dl = MathF.Sqrt(dx * dx + dy * dy + dz * dz); if (dl < 1e-4f) continue;
            dx /= dl; dy /= dl; dz /= dl;
            for (var i = 0; i < sleeveSide.Length; i++)
            {
                if (sleeveSide[i] != s) continue;
                float px = cloth[i*3], py = cloth[i*3+1], pz = cloth[i*3+2];
                var e = (px - sx) * dx + (py - sy) * dy + (pz - sz) * dz;
                if (e <= 0f) continue;
                var drr = MathF.Sqrt((px - sx) * (px - sx) + (py - sy) * (py - sy) + (pz - sz) * (pz - sz));
                if (drr > CuffNearCm) continue;
                // Moving by t along v lowers e by t times f, so e/f lands the vertex on the plane;
                // for example, e 2 and f 0.5 give 4, capped at CuffPullMaxCm.
                var f = -(vx * dx + vy * dy + vz * dz); if (f < 1e-3f) continue;
                pull[i] = MathF.Min(e / f, CuffPullMaxCm); n++;
            }
            // Every sleeve vertex on this side gets v, so pulls spread to it later still have a
            // direction.
            for (var i = 0; i < sleeveSide.Length; i++) if (sleeveSide[i] == s) { axisAll[i*3] = vx; axisAll[i*3+1] = vy; axisAll[i*3+2] = vz; }
        }
        if (n == 0) return 0;
        // Two max passes widen the pulled region by two neighbour rings, then three averaging
        // passes soften its edge.
        for (var pass = 0; pass < 2; pass++)
        {
            var npull = (float[])pull.Clone();
            for (var i = 0; i < pull.Length; i++)
            {
                if (sleeveSide[i] == 0) continue;
                foreach (var j in nbS[i]) if (sleeveSide[j] == sleeveSide[i]) npull[i] = MathF.Max(npull[i], pull[j]);
            }
            pull = npull;
        }
        for (var it = 0; it < 3; it++)
        {
            var npull = (float[])pull.Clone();
            for (var i = 0; i < pull.Length; i++)
            {
                if (sleeveSide[i] == 0) continue;
                var s = pull[i]; var c = 1;
                foreach (var j in nbS[i]) if (sleeveSide[j] == sleeveSide[i]) { s += pull[j]; c++; }
                npull[i] = s / c;
            }
            pull = npull;
        }
        for (var i = 0; i < pull.Length; i++)
        {
            if (pull[i] <= 0f) continue;
            cloth[i*3] += axisAll[i*3] * pull[i];
            cloth[i*3+1] += axisAll[i*3+1] * pull[i];
            cloth[i*3+2] += axisAll[i*3+2] * pull[i];
        }
        // The count covers vertices seeded before spreading, not every vertex that moved.
        return n;
    }
}
