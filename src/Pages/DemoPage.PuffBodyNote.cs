/*
 * PuffBodyNote: how deep the puff sleeves of the shown garments sit inside the body at the
 * current pose, for the main actor or for one crowd actor. Used by the timed frame runs of
 * VideoFramesAsync beside OrnamentBodyNote.
 */
using NorroRia.Bake;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>パフ袖の点が体の中にどれだけ入っているか（scene が null なら主役）。label は頭に付ける。</summary>
    private string PuffBodyNote(double t, SceneAssembler? scene, string label)
    {
        scene ??= _scene;
        var plan = scene?.LivePlan;
        if (plan is null) return "";
        var notes = new List<string>();
        foreach (var g in plan.Garments)
        {
            PuffSleeve[]? puffs = g.Garment.Tiers?.Puffs;
            if (puffs is null || puffs.Length == 0) continue;
            var pos = scene!.LiveGarmentPositions(g.Id);
            if (pos is null) continue;
            foreach (var puff in puffs)
            {
                // Positions are flat xyz with x negated, as in OrnamentBodyNote.
                var world = new System.Numerics.Vector3[puff.VertexCount];
                for (int v = 0; v < puff.VertexCount; v++)
                {
                    int i = puff.First + v;
                    world[v] = new(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                }
                var sd = scene.MeasureSigned(world);
                if (sd is null) return "";                     // 体がまだ — 計量できない
                int inside = sd.Count(d => d < -0.3);
                notes.Add($"{label}{g.Id}/{puff.Name} 体の中 {inside}/{sd.Length} 点・最小 {(sd.Length > 0 ? sd.Min() : 0):0.00}cm");
            }
        }
        return string.Join("・", notes);
    }
}
