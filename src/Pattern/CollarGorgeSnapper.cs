/*
 * Pulls each collar panel's terminal column toward its gorge-line anchors by editing the world
 * positions in place. For every anchor past row 0, the target is the barycentric point on the
 * anchor triangle. When body points are given, that target is lifted LiftM outward along the
 * triangle normal. The terminal vertex's offset to the target is capped at MaxMoveM, then applied
 * with a linearly falling weight over the first TiltBlendCols columns inward. Both limits are
 * static fields in metres, scaled to model units by unitsPerM. Returns null when nothing moved,
 * otherwise a Result with counts and maxima in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 上襟の終端を、ゴージ線（=<see cref="CollarGorgeAnchor"/>）の貼り先へ<b>近づける</b>。
/// <para>
/// 狙いは貼り先の面から外へ<see cref="LiftM"/>だけ押し出した点。
/// 終端から<see cref="GarmentBuilder.TiltBlendCols"/>列かけて動きを戻し、
/// 引っ張りは<see cref="MaxMoveM"/>で止める。
/// </para>
/// </summary>
public static class CollarGorgeSnapper
{
    /// <summary>
    /// Distance in metres that the target is pushed off the anchor triangle's surface; 0 turns the
    /// lift off.
    /// </summary>
    public static double LiftM = 0.006;

    /// <summary>一点の動きの上限。</summary>
    public static double MaxMoveM = 0.03;

    /// <summary>
    /// MaxGapM is the largest gap before capping and MaxMoveM the largest displacement applied,
    /// both in metres. This MaxMoveM is separate from the static limit of the same name, which
    /// ToString reads for the cap note.
    /// </summary>
    public sealed record Result(int Moved, int Capped, double MaxGapM, double MaxMoveM, string Notes)
    {
        public override string ToString()
            => $"上襟の終端をゴージ線へ合わせた（縫わずに後処理。行0は動かさない）: {Moved}点、"
               + $"合わせる前の隙間 最大{MaxGapM * 100:F1}cm、実変位 最大{MaxMoveM * 100:F1}cm"
               + (Capped > 0 ? $"、**{Capped}点は上限{CollarGorgeSnapper.MaxMoveM * 100:F1}cmまで**" : string.Empty)
               + $"（面から{CollarGorgeSnapper.LiftM * 100:F2}cm外へ、{GarmentBuilder.TiltBlendCols}列かけて戻す）｜ {Notes}";
    }

    /// <summary><paramref name="world"/>は原点中心。上襟の各端へ、襟を貼り先について動かす。</summary>
    public static Result? Apply(IReadOnlyList<CollarGorgeAnchor> anchors,
                                 IReadOnlyList<SectorPanelMesh> sectors,
                                 IReadOnlyList<int[]> tris,
                                 Vec3[] world,
                                 double unitsPerM,
                                 IReadOnlyList<Vec3>? body)
    {
        if (anchors.Count == 0 || world.Length == 0 || unitsPerM <= 0) return null;
        // Kept at least 1 so the weight division below never divides by zero.
        int blend = Math.Max(1, GarmentBuilder.TiltBlendCols);
        double liftU = LiftM * unitsPerM;
        double maxMoveU = MaxMoveM * unitsPerM;
        int movedTotal = 0, capped = 0;
        double gapMax = 0, moveMax = 0;
        var notes = new List<string>();
        foreach (var group in anchors.GroupBy(a => a.Panel))
        {
            var mesh = sectors.FirstOrDefault(x => x.Id == group.Key);
            if (mesh is null || mesh.Rows < 2 || mesh.Cols < 2) continue;
            int terminalCol = group.Key == PanelId.CollarFall ? 0 : mesh.Cols - 1;
            double worst = 0; int movedOn = 0;
            foreach (var anchor in group.Where(a => a.Row >= 1).OrderBy(a => a.Row))   // 行0は折り目＝線
            {
                if (anchor.Row >= mesh.Rows || anchor.Tri < 0 || anchor.Tri >= tris.Count) continue;
                var tri = tris[anchor.Tri];
                if (tri[0] >= world.Length || tri[1] >= world.Length || tri[2] >= world.Length) continue;
                var a0 = world[tri[0]]; var a1 = world[tri[1]]; var a2 = world[tri[2]];
                // 襟縁に**同じ重心**を置いた貼り先。
                var target = new Vec3(
                    a0.X * anchor.W0 + a1.X * anchor.W1 + a2.X * anchor.W2,
                    a0.Y * anchor.W0 + a1.Y * anchor.W1 + a2.Y * anchor.W2,
                    a0.Z * anchor.W0 + a1.Z * anchor.W1 + a2.Z * anchor.W2);
                // 狙いを面から外す。
                if (body is not null && body.Count > 0 && liftU > 0)
                {
                    // The cross product of the two edges gives the triangle normal, whose sign
                    // depends only on vertex order; it is flipped below if it points toward the
                    // body.
                    var e1 = a1 - a0; var e2 = a2 - a0;
                    var fn = new Vec3(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z,
                                       e1.X * e2.Y - e1.Y * e2.X);
                    double fnL = fn.Length();
                    if (fnL > 1e-12)
                    {
                        fn = new Vec3(fn.X / fnL, fn.Y / fnL, fn.Z / fnL);
                        // A brute-force scan finds the body point nearest the target. The vector
                        // from that point to the target decides which side of the surface counts
                        // as outside.
                        Vec3 nb = body[0]; double best = double.MaxValue;
                        foreach (var v in body)
                        { double d2 = (v.X - target.X) * (v.X - target.X) + (v.Y - target.Y) * (v.Y - target.Y)
                                      + (v.Z - target.Z) * (v.Z - target.Z);
                          if (d2 < best) { best = d2; nb = v; } }
                        var outDir = target - nb;                         // 身体からの外向き
                        if (fn.X * outDir.X + fn.Y * outDir.Y + fn.Z * outDir.Z < 0) fn = new Vec3(-fn.X, -fn.Y, -fn.Z);
                        target = new Vec3(target.X + fn.X * liftU, target.Y + fn.Y * liftU, target.Z + fn.Z * liftU);
                    }
                }
                // Looked up after the lift so the gap is measured against the lifted target.
                int v0 = mesh.PhysicsIndices[anchor.Row * mesh.Cols + terminalCol];
                if (v0 < 0 || v0 >= world.Length) continue;
                var offset = target - world[v0];                          // 襟（原点中心）が貼り先まで
                double gap = offset.Length();
                gapMax = Math.Max(gapMax, gap); worst = Math.Max(worst, gap);
                // With MaxMoveM 0.03 and unitsPerM 100 the limit is 3 units, so a 5-unit gap is
                // scaled by 3/5 and counted as capped.
                if (gap > maxMoveU) { capped++; double s = maxMoveU / gap;
                    offset = new Vec3(offset.X * s, offset.Y * s, offset.Z * s); gap = maxMoveU; }
                if (gap < 1e-9) continue;
                for (int k = 0; k < blend && k < mesh.Cols; k++)
                {
                    int col = terminalCol == 0 ? k : mesh.Cols - 1 - k;
                    // The weight falls linearly: with blend 3, steps 0, 1 and 2 receive 1, 2/3 and
                    // 1/3 of the offset. Columns further in stay put, and k also stops at the
                    // mesh's column count.
                    double w = 1.0 - (double)k / blend;
                    if (w <= 0) continue;
                    int p = mesh.PhysicsIndices[anchor.Row * mesh.Cols + col];
                    if (p < 0 || p >= world.Length) continue;
                    world[p] = new Vec3(world[p].X + offset.X * w, world[p].Y + offset.Y * w, world[p].Z + offset.Z * w);
                    // Counts vertex moves, so two anchors on the same row move and count the same
                    // vertices twice.
                    movedTotal++; movedOn++; moveMax = Math.Max(moveMax, gap * w);
                }
            }
            // worst is the uncapped gap in model units, converted to centimetres for the note.
            notes.Add($"{group.Key} 最大{worst / unitsPerM * 100:F1}cm・{movedOn}点");
        }
        return movedTotal == 0 ? null
            : new Result(movedTotal, capped, gapMax / unitsPerM, moveMax / unitsPerM, string.Join("／", notes));
    }
}
