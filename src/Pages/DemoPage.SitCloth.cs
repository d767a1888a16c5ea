/*
 * The seat as the baker sees it. SitWalls gives the fixed collision walls of a seated bake: the
 * seat boxes of the current sit as closed shells, plus the moving blocking boxes when the scene has
 * them. LogSitClothCheck counts, per baked garment, the cloth points that end up inside a seat box
 * (worst frame and deepest point), the same way the blocking check counts them for moving boxes.
 */
using System.Globalization;
using System.Numerics;
using NorroRia.Bake;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>座った形で焼く時の動かない壁：座る箱と、段取りの動く箱</summary>
    private IReadOnlyList<GarmentBaker.Wall> SitWalls(IReadOnlyList<string> garments, bool light)
        => [.. BoxWalls(_sitBoxes), .. BlockingWalls()];

    /// <summary>焼いた布の点が座る箱の中に入っていないかを、布ごとに数えて記録する</summary>
    private void LogSitClothCheck(IReadOnlyDictionary<string, BakeData>? bakes)
    {
        if (bakes is null || _sitBoxes.Count == 0) return;
        var ic = CultureInfo.InvariantCulture;
        foreach (var (type, bake) in bakes)
        {
            int worst = 0, worstFrame = -1;
            var deepest = 0f;
            var deepestBox = "";
            for (var f = bake.LeadIn; f < bake.Frames; f++)
            {
                var xyz = bake.Frame(f);
                var count = 0;
                for (var v = 0; v < bake.Verts; v++)
                {
                    var p = new Vector3(xyz[v * 3], xyz[v * 3 + 1], xyz[v * 3 + 2]);
                    foreach (var box in _sitBoxes)
                    {
                        var d = Vector3.Abs(p - box.CenterCm);
                        var half = box.SizeCm * 0.5f;
                        if (d.X >= half.X || d.Y >= half.Y || d.Z >= half.Z) continue;
                        count++;
                        // The depth is the distance to the nearest face.
                        var depth = MathF.Min(half.X - d.X, MathF.Min(half.Y - d.Y, half.Z - d.Z));
                        if (depth > deepest) { deepest = depth; deepestBox = box.Name; }
                        break;
                    }
                }
                if (count > worst) { worst = count; worstFrame = f - bake.LeadIn; }
            }
            Log(string.Create(ic, $"[Sit] 布の点が座る箱の中 {type}：最大 {worst} 点（フレーム {worstFrame}・{worstFrame * bake.Dt:0.00} 秒）・最深 {deepest:0.00}cm（{(deepestBox.Length > 0 ? deepestBox : "なし")}）"));
        }
    }
}
