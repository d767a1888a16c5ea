/*
 * The bounding box of a prop's glb (all parts, in the glb's own units), used to mount props on
 * walls and to place doors. Null when the file cannot be read or holds no vertices.
 */
using System.Numerics;
using NorroRia.Appearance;

namespace NorroRia.Rbfx;

public sealed partial class StageSetBuilder
{
    /// <summary>glb の全頂点を包む箱（最小, 最大）。読めなければ null。</summary>
    public static (Vector3, Vector3)? GlbBounds(string path)
    {
        try
        {
            var doc = GlbMesh.Load(path);
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            bool any = false;
            foreach (var part in doc.Parts)
                foreach (var p in part.Positions)
                {
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                    any = true;
                }
            return any ? (min, max) : null;
        }
        catch { return null; }
    }
}
