/*
 * Supplies a panel's pattern UV. It reuses the UV recorded while drafting in garment.LapelPanelUv,
 * which is keyed by physics vertex index and reached through localToPhysics. It falls back to
 * LscmSolver.Solve when there is no record, the map is unusable, or any vertex lacks a recorded
 * UV. The note explains which path was taken in every case.
 */
namespace NorroRia.Pattern;

/// <summary>
/// ルートパネルの型紙UVの取得口。
///
/// <para><see cref="WeldedGarment.LapelPanelUv"/> に記録があればそれを使い、布の3Dメッシュに対して
/// 展開し直さない。</para>
///
/// <para>記録が無いパネル、または記録が足りないパネルだけが <c>LscmSolver</c> の展開結果を使うため、
/// **返り線の直線性と辺長は保証しない**。</para>
/// </summary>
public static class PanelUvSource
{
    /// <summary>
    /// パネルのLSCM結果を返す。記録済みUVがあればそれを優先（<paramref name="note"/> に経緯が入る）。
    /// </summary>
    public static LscmResult Solve(WeldedGarment garment, PanelId id, Vec3[] vertices, int[][] triangles,
        int[]? localToPhysics, double? pinPlaneX, out string note)
    {
        // The recorded UV is used only when the local-to-physics map is non-null, non-empty and
        // exactly as long as vertices; any other map falls to the plain LSCM branch.
        if (garment.LapelPanelUv.TryGetValue(id, out var rec) && localToPhysics is { Length: > 0 }
            && localToPhysics.Length == vertices.Length)
        {
            var u = new double[vertices.Length];
            var v = new double[vertices.Length];
            var missing = 0;
            for (var i = 0; i < vertices.Length; i++)
            {
                if (rec.TryGetValue(localToPhysics[i], out var uv))
                {
                    u[i] = uv.Item1; v[i] = uv.Item2;
                }
                else
                {
                    missing++;
                }
            }

            // The choice is all or nothing: one missing vertex discards every recorded UV, so
            // recorded and solved coordinates are never mixed in one panel.
            if (missing == 0)
            {
                double ed3 = 0, edUv = 0;
                foreach (var tri in triangles)
                {
                    for (var i = 0; i < 3; i++)
                    {
                        var a = tri[i];
                        var b = tri[(i + 1) % 3];
                        ed3 += (vertices[a] - vertices[b]).Length();
                        edUv += Math.Sqrt(((u[a] - u[b]) * (u[a] - u[b])) + ((v[a] - v[b]) * (v[a] - v[b])));
                    }
                }

                // Ratio of summed UV edge lengths to summed 3D edge lengths over every triangle
                // edge. For example, totals of 2.0 and 2.0 give 1.0000; a near-zero 3D total
                // reports 0.
                var ratio = ed3 > 1e-12 ? edUv / ed3 : 0;
                note = $"{id}: 作図時のUVを使った（展開し直さない。{vertices.Length}点）" +
                       $"／**ゲージ UV辺長和÷3D辺長和＝{ratio:F4}**（1.0000が正しい）";
                // The remaining LscmResult fields are fixed values here because no solve was run.
                return new LscmResult(u, v, -1, -1, 0);
            }

            note = $"★{id}: 作図時のUVが{missing}/{vertices.Length}点足りずLSCMで展開し直した" +
                   "（返り線が直線でなくなる）";
        }
        else
        {
            note = $"{id}: 作図時のUVが無くLSCMで展開した";
        }

        return LscmSolver.Solve(vertices, triangles, pinPlaneX);
    }
}
