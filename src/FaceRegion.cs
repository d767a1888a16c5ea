/*
 * Turns a region's landmark corner indices into a polygon in canonical UV space and answers
 * geometric questions about it. PolygonUv looks each index up in FaceMeshUvTable once and caches
 * the vertices. BoundsUv and ContainsUv both work from that cached polygon, and BoundsUv caches
 * its own result too.
 */
using System.Numerics;

namespace NorroRia;

/// <summary>
/// One editable face region: a named group of FaceMesh landmark corner indices that
/// together form a polygon.
///
/// <para>The polygon is stored as <b>corner indices</b> into FaceMeshUvTable.</para>
/// </summary>
public sealed record FaceRegion
{
    /// <param name="Outer">Falloff direction, away from the feature center.</param>
    /// <param name="Inner">Falloff direction, toward the feature center.</param>
    /// <param name="CenterUv">Canonical-UV center of the region, if any.</param>
    /// <param name="RadiusUv">Canonical-UV radius of the region, if any.</param>
    public FaceRegion(string Name, string Kind, int[] Landmarks,
        string Outer = "exterior", string Inner = "interior",
        Vector2? CenterUv = null, float? RadiusUv = null, string? Note = null)
    {
        this.Name = Name;
        this.Kind = Kind;
        this.Landmarks = Landmarks;
        this.Outer = Outer;
        this.Inner = Inner;
        this.CenterUv = CenterUv;
        this.RadiusUv = RadiusUv;
        this.Note = Note;
    }

    public string Name { get; init; }
    public string Kind { get; init; }
    public int[] Landmarks
    {
        get => _landmarks;
        init { _landmarks = value; _polygon = null; _bounds = null; }
    }
    private int[] _landmarks = new int[0];
    public string Outer { get; init; }
    public string Inner { get; init; }
    public Vector2? CenterUv { get; init; }
    public float? RadiusUv { get; init; }
    public string? Note { get; init; }

    /// <summary>
    /// Filled lazily on first use and reset only when Landmarks is set, so each instance computes
    /// its polygon and box only once per landmark set.
    /// </summary>
    private Vector2[]? _polygon;
    private (float Left, float Top, float Right, float Bottom)? _bounds;

    public void Deconstruct(out string Name, out string Kind, out int[] Landmarks,
        out string Outer, out string Inner,
        out Vector2? CenterUv, out float? RadiusUv, out string? Note)
    {
        Name = this.Name;
        Kind = this.Kind;
        Landmarks = this.Landmarks;
        Outer = this.Outer;
        Inner = this.Inner;
        CenterUv = this.CenterUv;
        RadiusUv = this.RadiusUv;
        Note = this.Note;
    }

    /// <summary>
    /// The polygon's canonical-UV vertices (see FaceMeshUvTable). Cached.
    /// </summary>
    public Vector2[] PolygonUv()
    {
        if (_polygon is not null) return _polygon;
        var poly = new Vector2[Landmarks.Length];
        for (int i = 0; i < Landmarks.Length; i++)
        {
            // One vertex per landmark in the same order, so the polygon's edges follow the order
            // of Landmarks.
            FaceMeshUvTable.TryGetUv(Landmarks[i], out float u, out float v);
            poly[i] = new Vector2(u, v);
        }
        return _polygon = poly;
    }

    /// <summary>Canonical-UV bounding box of the polygon. Cached, like PolygonUv.</summary>
    public (float Left, float Top, float Right, float Bottom) BoundsUv()
    {
        if (_bounds is { } cached) return cached;
        var poly = PolygonUv();
        // Starts from an inverted box so the first point sets every side; points (0.2,0.3) and
        // (0.6,0.5) give (0.2,0.3,0.6,0.5). An empty polygon returns (1,1,0,0), where Left exceeds
        // Right.
        float l = 1f, t = 1f, r = 0f, b = 0f;
        foreach (var p in poly)
        {
            l = MathF.Min(l, p.X); r = MathF.Max(r, p.X);
            t = MathF.Min(t, p.Y); b = MathF.Max(b, p.Y);
        }
        _bounds = (l, t, r, b);
        return _bounds.Value;
    }

    /// <summary>
    /// Even-odd ray-cast point-in-polygon over canonical UV — hit-tests a point
    /// against a region.
    /// </summary>
    public bool ContainsUv(float u, float v)
    {
        var poly = PolygonUv();
        bool inside = false;
        // j trails i, so each pass tests the edge poly[j]→poly[i], and the first pass closes the
        // ring from the last vertex back to the first.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // Strict comparisons count a vertex on the ray once and skip horizontal edges, so the
            // division below never divides by zero.
            bool crosses = (poly[i].Y > v) != (poly[j].Y > v);
            if (crosses && u < poly[i].X + (v - poly[i].Y) / (poly[j].Y - poly[i].Y) * (poly[j].X - poly[i].X))
                inside = !inside;
        }
        // An empty polygon makes no crossings and returns false.
        return inside;
    }
}
