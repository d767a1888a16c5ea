/*
 * Bakes several garment layers together and returns each garment's bake keyed by garment id. When
 * a sleeved outer top has no light skin weights, inner tops and one-pieces that have them wear
 * those weights instead. After the core bake, a sleeve pass runs unless switched off by an
 * environment variable. For a single-garment bake, creases and cuff edges are then relaxed, and
 * any changes are logged.
 */

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    /// <summary>
    /// 複数レイヤーの一括ベイク。コア <see cref="BakeAllCoreAsync"/> で焼いたあと、袖の補正を行い、
    /// 1 着だけのベイクでは動きでできた折り目と袖口の縁をならす。
    /// 任意の <see cref="BodyPoses"/> を渡すと、その身体ポーズで焼く。
    /// </summary>
    public async Task<Dictionary<string, BakeData>> BakePlanAsync(
        IReadOnlyList<Garment> garments, BodyPoses? poses = null)
    {
        StopIfCancelled();

        // 袖付きの上着があって軽いスキンウェイトを持たないときは、
        // 軽いスキンウェイトを持つインナー・ワンピースをそのウェイトで着せる。
        if (System.Linq.Enumerable.Any(garments, g =>
            RoleOf(g.Input.GarmentId) == Role.OuterTop && g.Input.HasSleeves && g.LightSkinWeights == null))
            garments = garments.Select(g => g.LightSkinWeights != null
                    && RoleOf(g.Input.GarmentId) is Role.InnerTop or Role.OnePiece
                ? g with { ClothSkinWeights = g.LightSkinWeights } : g).ToList();

        var result = await BakeAllCoreAsync(garments, poses);
        // Checked again after the core bake, so no post-pass runs on a cancelled bake.
        StopIfCancelled();
        // Any value but "0", including an unset variable, enables the sleeve pass.
        if (Environment.GetEnvironmentVariable("ATOI_BAKE_SLEEVEFIX") != "0")
        {
            string report = await LightGarments.BakeLayeringAsync(this, poses!, result, garments, Body);
            if (report.Length > 0) Log?.Invoke($"[Bake] {report}");
        }
        // 1 着だけのベイクでは、動きでできた折り目をならす。
        bool singleGarmentBake = garments.Count == 1;
        if (LightGarments.CreaseOnDeg > 0f && singleGarmentBake)
        {
            foreach (var g in garments.Where(g => !g.Role.HasFlag(Role.Layer)))
            {
                string gid = g.Input.GarmentId;
                BakeData bake = result[gid];
                // Skips bakes whose vertex count differs from the input mesh, so per-vertex work
                // matches the input's vertices.
                if (bake.Verts != g.Input.VertexCount) continue;
                // With BodiceVertexCount 300 and 500 vertices, indices 0–299 are true and 300–499
                // false. When the count is zero, null is passed instead.
                bool[]? only = g.Input.BodiceVertexCount > 0
                    ? Enumerable.Range(0, bake.Verts).Select(i => i < g.Input.BodiceVertexCount).ToArray() : null;
                // Runs on a thread-pool thread and returns the number of frames touched and the
                // total number of edges.
                var (frames, total) = await Task.Run(() => LightGarments.RelaxNewCreases(bake, g.Settled, only));
                if (frames > 0) Log?.Invoke($"[Bake] {gid}: 動きでできた折り目をならした {frames} フレーム・延べ {total} 辺");
            }
        }
        // 1 着だけのベイクでは、袖口の縁をならす。
        if (LightGarments.HemIters > 0 && singleGarmentBake)
            foreach (var g in garments.Where(g => !g.Role.HasFlag(Role.Layer)))
            {
                BakeData bake = result[g.Input.GarmentId];
                if (bake.Verts != g.Input.VertexCount) continue;
                // The settled state is passed only for leg garments; other garments get null.
                int h = await Task.Run(() => FitMask.SmoothCuffBoundary(bake,
                    g.Role.HasFlag(Role.Leg) ? g.Settled : null));
                if (h > 0) Log?.Invoke($"[Bake] {g.Input.GarmentId}: 袖口の縁をならした {h} 点");
            }
        return result;
    }

}
