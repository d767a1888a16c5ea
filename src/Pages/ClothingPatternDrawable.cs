/*
 * Renders a flattened garment pattern onto a MAUI canvas, fitting the whole UV extent into the
 * view at one uniform scale, mirrored left to right and with lower v at the bottom. Callers push
 * data through SetData, SetOutlines, SetSelected, SetFrontGuides, SetNecklineCurve and
 * SetMarkerPoints, and Draw then paints layers in a fixed order: outlines, mesh, front guides,
 * buttons, neckline, markers. Later layers are painted on top of earlier ones. Each Draw stores
 * its transform in _lastFit, which ToView and HitTest reuse, so both return null until a Draw has
 * run with data. Fit rebuilds the same transform from bounds without drawing.
 */
using NorroRia.Pattern;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

/// <summary>
/// Draws a flattened garment mesh from UV data.
/// All pattern pieces are drawn at one uniform scale fitted to the view.
/// </summary>
internal sealed class ClothingPatternDrawable : IDrawable
{
    /// <summary>
    /// Pixels kept empty on every side; both axes subtract it twice to get the available drawing
    /// size.
    /// </summary>
    private const float Margin = 16f;

    /// <summary>
    /// Parallel per-vertex coordinate arrays indexed by the entries of _triangles; Draw does
    /// nothing until all three are set.
    /// </summary>
    private double[]? _u;
    private double[]? _v;
    private int[][]? _triangles;

    /// <summary>Derived front opening guides (roll line + outline + lapel
    /// triangle + buttonholes) from FrontOpeningHeuristics. Off by default.</summary>
    public static bool ShowFrontOpeningGuides;

    /// <summary>Triangle mesh edges. Off by default; the mesh is also drawn
    /// whenever there are no outlines to show.</summary>
    public static bool ShowMesh;

    /// <summary>
    /// The last fit/zoom computed in Draw. UV→view transforms and hit testing
    /// reuse exactly this fit so they line up with the visible paths.
    /// </summary>
    private FitMap? _lastFit;

    /// <summary>
    /// Each point list is flat: every four numbers are u0, v0, u1, v1 of one line segment.
    /// </summary>
    private (string Id, double[] Points)[] _outlines = [];
    /// <summary>
    /// Ordinal comparison, so ids match only when exactly equal, case included.
    /// </summary>
    private HashSet<string> _selected = new(StringComparer.Ordinal);

    public void SetData(double[] u, double[] v, int[][] triangles)
    {
        _u = u;
        _v = v;
        _triangles = triangles;
        // Setting mesh data clears the outlines, so SetOutlines must come after SetData or the
        // outlines are lost and the mesh is drawn instead.
        _outlines = [];
    }

    /// <summary>Last computed on-screen UV mm→view px scale (view px per mm).</summary>
    public double LastScale { get; private set; }

    /// <summary>Plate outlines: each id maps to a flat segment list.</summary>
    public void SetOutlines(IEnumerable<(string Id, double[] Points)> outlines)
        => _outlines = [.. outlines];

    public void SetSelected(IEnumerable<string> ids)
        => _selected = new HashSet<string>(ids, StringComparer.Ordinal);

    public int OutlineCount => _outlines.Length;
    public bool HasData => _u?.Length > 0;

    /// <summary>
    /// Null when either array is empty; otherwise this is the bounds tuple that Fit expects.
    /// </summary>
    public (double MinU, double MaxU, double MinV, double MaxV)? Extent =>
        _u is { Length: > 0 } && _v is { Length: > 0 }
            ? (_u.Min(), _u.Max(), _v.Min(), _v.Max())
            : null;

    /// <summary>
    /// Compute the same fit (and hence the same UV→view transform) that
    /// Draw uses, as a pure function of the drawing bounds, so the page
    /// can convert UV coordinates (e.g. test-point centroids) into
    /// on-screen pixels that match the visible garment.
    /// </summary>
    public static FitMap Fit((double MinU, double MaxU, double MinV, double MaxV) e, float w, float h)
    {
        // The 1e-6 floor avoids dividing by zero when every point shares one u or one v.
        double du = Math.Max(e.MaxU - e.MinU, 1e-6);
        double dv = Math.Max(e.MaxV - e.MinV, 1e-6);
        float availW = w - Margin * 2;
        float availH = h - Margin * 2;
        // The smaller ratio wins so both axes fit; e.g. w=400, h=300, u 0..200, v 0..100 gives
        // availW 368, availH 268, and scale = min(1.84, 2.68) = 1.84 px per mm.
        float scale = (float)Math.Min(availW / du, availH / dv);
        // MaxU and MinV are the anchors for the mirrored x and the flipped y.
        return new FitMap(Margin, scale, e.MaxU, e.MinV, availH);
    }

    /// <summary>
    /// Map a UV coordinate to its on-screen pixel position using the fit
    /// from the last Draw. Null until the first draw call rendered.
    /// </summary>
    public (float X, float Y)? ToView(double u, double v) =>
        _lastFit is { } m ? (m.X(u), m.Y(v)) : null;

    /// <summary>Pick the topmost triangle-mesh UV piece containing a screen point (small pieces win over big plates).</summary>
    public string? HitTest(float x, float y, IReadOnlyDictionary<string, (double tu, double tv)> layout,
        IReadOnlyList<PatternPiece> pieces)
    {
        // No hit is possible before the first Draw has stored a fit.
        if (_lastFit is not { } m) return null;
        // The screen point is converted back to UV with the exact transform used for the visible
        // paths.
        var (uU, vV) = m.Inverse(x, y);
        // Pieces are tried in ascending bounding-box area, so a small piece lying over a larger
        // one is found first; pieces with no vertices sort first with area 0.
        foreach (var piece in pieces.OrderBy(p => p.U.Length == 0 ? 0 : (p.U.Max() - p.U.Min()) * (p.V.Max() - p.V.Min())))
        {
            // Pieces without a layout offset cannot be placed on screen and are skipped.
            if (!layout.TryGetValue(piece.Id, out var t)) continue;
            // Subtracting the piece's layout offset moves the point into the piece's own UV space.
            double du = uU - t.tu, dv = vV - t.tv;
            foreach (var tri in piece.Triangles)
            {
                double d1 = piece.U[tri[0]], w1 = piece.V[tri[0]];
                double d2 = piece.U[tri[1]], w2 = piece.V[tri[1]];
                double d3 = piece.U[tri[2]], w3 = piece.V[tri[2]];
                // Each value is a cross product whose sign tells which side of one triangle edge
                // the point lies on.
                double s1 = (d2 - d1) * (dv - w1) - (w2 - w1) * (du - d1);
                double s2 = (d3 - d2) * (dv - w2) - (w3 - w2) * (du - d2);
                double s3 = (d1 - d3) * (dv - w3) - (w1 - w3) * (du - d3);
                bool pos = s1 > 0 || s2 > 0 || s3 > 0;
                bool neg = s1 < 0 || s2 < 0 || s3 < 0;
                // When the signs never mix, the point is inside the triangle; zero counts as
                // neither side, so a point exactly on an edge is a hit.
                if (!(pos && neg)) return piece.Id;
            }
        }
        // Null when no triangle of any laid-out piece contains the point.
        return null;
    }

    /// <summary>
    /// A null array becomes empty, so Draw can loop without checking.
    /// </summary>
    public void SetMarkerPoints(params (double U, double V)[] points)
        => _markerPoints = points ?? [];

    /// <summary>Optional reference polyline (e.g. front neckline) drawn across the whole shell.</summary>
    public void SetNecklineCurve(params (double U, double V)[] points)
        => _necklineCurve = points ?? [];

    private (double U, double V)[] _markerPoints = [];
    private (double U, double V)[] _necklineCurve = [];

    /// <summary>
    /// Derived front opening guides drawn as UV overlay polylines:
    /// roll line (thick yellow), outline, highlighted lapel triangle, button dots.
    /// </summary>
    public void SetFrontGuides(
        (double U, double V)[][] rollSegments,
        (double U, double V)[][] outlines,
        (double U, double V)[] buttons,
        (double U, double V)[][] lapelTriangles)
    {
        // Null arguments are stored as empty arrays, so Draw can loop without checking.
        _frontRoll = rollSegments ?? [];
        _frontOutline = outlines ?? [];
        _frontButtons = buttons ?? [];
        _frontLapelTri = lapelTriangles ?? [];
    }

    private (double U, double V)[][] _frontRoll = [];
    private (double U, double V)[][] _frontOutline = [];
    private (double U, double V)[] _frontButtons = [];
    private (double U, double V)[][] _frontLapelTri = [];

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // Without data, Draw returns before updating LastScale and _lastFit, so they keep the
        // previous pass's values.
        if (_u is null || _v is null || _triangles is null || _u.Length == 0 || _v.Length == 0) return;

        // The extent and scale are recomputed here with the same steps as Fit, so Fit(Extent,
        // width, height) reproduces this pass.
        double minU = _u.Min(), maxU = _u.Max();
        double minV = _v.Min(), maxV = _v.Max();
        double du = Math.Max(maxU - minU, 1e-6);
        double dv = Math.Max(maxV - minV, 1e-6);

        float availW = dirtyRect.Width - Margin * 2;
        float availH = dirtyRect.Height - Margin * 2;
        float scale = (float)Math.Min(availW / du, availH / dv);

        // Mirror horizontally.
        float OffsetX(double ax) => Margin + (float)((maxU - ax) * scale);
        // Lower v is drawn at the bottom.
        float OffsetY(double ay) => Margin + (availH - (float)((ay - minV) * scale));

        // These use the same formulas as the local OffsetX and OffsetY, which keeps ToView and
        // HitTest aligned with what is drawn.
        LastScale = scale;
        _lastFit = new FitMap(Margin, scale, maxU, minV, availH);
        foreach (var (id, pts) in _outlines)
        {
            bool sel = _selected.Contains(id);
            // Selected outlines are drawn in orange-red at a thicker stroke; all others are dark
            // grey.
            canvas.StrokeColor = sel ? Color.FromRgb(232, 93, 58) : Color.FromRgb(40, 40, 46);
            canvas.StrokeSize = sel ? 3.2f : 2f;
            // The bound i + 3 < Length draws only complete quadruples; leftover numbers are
            // ignored.
            for (int i = 0; i + 3 < pts.Length; i += 4)
                canvas.DrawLine(OffsetX(pts[i]), OffsetY(pts[i + 1]), OffsetX(pts[i + 2]), OffsetY(pts[i + 3]));
        }

        // Draw the triangle mesh only when asked for, or when there are no
        // outlines to show.
        canvas.StrokeColor = Colors.SteelBlue;
        canvas.StrokeSize = 0.6f;
        // The mesh is drawn when ShowMesh is on or when there are no outlines.
        var trisToDraw = ShowMesh || _outlines.Length == 0 ? _triangles : [];
        foreach (var t in trisToDraw)
        {
            var p1 = new PointF(OffsetX(_u[t[0]]), OffsetY(_v[t[0]]));
            var p2 = new PointF(OffsetX(_u[t[1]]), OffsetY(_v[t[1]]));
            var p3 = new PointF(OffsetX(_u[t[2]]), OffsetY(_v[t[2]]));
            var path = new PathF();
            path.MoveTo(p1);
            path.LineTo(p2);
            path.LineTo(p3);
            path.Close();
            canvas.DrawPath(path);
        }

        // The guide flags are static, so they affect every instance at once.
        if (ShowFrontOpeningGuides && _frontOutline.Length > 0)
        {
            canvas.StrokeColor = Color.FromRgb(17, 17, 17);
            canvas.StrokeSize = 2.2f;
            foreach (var poly in _frontOutline)
            {
                // Outlines with fewer than two points are skipped; the rest are closed back to
                // their first point.
                if (poly.Length < 2) continue;
                var path = new PathF();
                for (int i = 0; i < poly.Length; i++)
                {
                    var pt = new PointF(OffsetX(poly[i].U), OffsetY(poly[i].V));
                    if (i == 0) path.MoveTo(pt); else path.LineTo(pt);
                }
                path.Close();
                canvas.DrawPath(path);
            }
        }
        if (ShowFrontOpeningGuides && _frontLapelTri.Length > 0)
        {
            canvas.FillColor = Color.FromRgba(160, 0, 255, 90);
            canvas.StrokeColor = Color.FromRgb(96, 0, 96);
            canvas.StrokeSize = 1.5f;
            foreach (var poly in _frontLapelTri)
            {
                // A lapel polygon needs three points; it is filled with a translucent purple
                // (alpha 90) before stroking, so the edge is drawn over the fill.
                if (poly.Length < 3) continue;
                var path = new PathF();
                for (int i = 0; i < poly.Length; i++)
                {
                    var pt = new PointF(OffsetX(poly[i].U), OffsetY(poly[i].V));
                    if (i == 0) path.MoveTo(pt); else path.LineTo(pt);
                }
                path.Close();
                canvas.FillPath(path);
                canvas.DrawPath(path);
            }
        }
        if (ShowFrontOpeningGuides && _frontRoll.Length > 0)
        {
            canvas.StrokeColor = Color.FromRgb(255, 210, 0);
            canvas.StrokeSize = 4f;
            foreach (var seg in _frontRoll)
            {
                // Roll segments are open polylines joining consecutive points, drawn thick in
                // yellow.
                for (int i = 0; i + 1 < seg.Length; i++)
                    canvas.DrawLine(OffsetX(seg[i].U), OffsetY(seg[i].V),
                                    OffsetX(seg[i + 1].U), OffsetY(seg[i + 1].V));
            }
        }
        // Buttons are drawn whenever they are set, without checking ShowFrontOpeningGuides.
        foreach (var bt in _frontButtons)
        {
            float bx = OffsetX(bt.U), by = OffsetY(bt.V);
            canvas.FillColor = Color.FromRgb(255, 200, 0);
            canvas.FillCircle(bx, by, 4.5f);
            canvas.StrokeColor = Colors.Black;
            canvas.StrokeSize = 1f;
            canvas.DrawCircle(bx, by, 4.5f);
        }

        // The neckline is an open polyline and needs at least two points.
        if (_necklineCurve.Length > 1)
        {
            var path = new PathF();
            for (int i = 0; i < _necklineCurve.Length; i++)
            {
                var p = new PointF(OffsetX(_necklineCurve[i].U), OffsetY(_necklineCurve[i].V));
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            canvas.StrokeColor = Colors.DodgerBlue;
            canvas.StrokeSize = 2f;
            canvas.DrawPath(path);
        }

        canvas.StrokeColor = Colors.Crimson;
        canvas.StrokeSize = 1f;
        // Each marker is a crosshair 28 px across with a small circle, sized in pixels and not
        // scaled with the pattern.
        foreach (var mp in _markerPoints)
        {
            float mx = OffsetX(mp.U), my = OffsetY(mp.V);
            canvas.DrawLine(mx - 14, my, mx + 14, my);
            canvas.DrawLine(mx, my - 14, mx, my + 14);
            canvas.DrawCircle(mx, my, 2.5f);
        }
    }

    /// <summary>On-screen mapping between UV (mm) and view coordinates for one Draw pass.</summary>
    public readonly record struct FitMap(float Margin, float Scale, double MaxU, double MinV, float AvailH)
    {
        /// <summary>
        /// Mirrored: u = MaxU maps to Margin; with scale 1.84 and MaxU 200, u = 0 maps to 16 + 368
        /// = 384.
        /// </summary>
        public float X(double u) => Margin + (float)((MaxU - u) * Scale);
        /// <summary>
        /// v = MinV maps to Margin + AvailH, the bottom of the drawing area.
        /// </summary>
        public float Y(double v) => Margin + (AvailH - (float)((v - MinV) * Scale));
        /// <summary>
        /// Solves X and Y for u and v, undoing the mirror and the vertical flip.
        /// </summary>
        public (double U, double V) Inverse(float x, float y) =>
            (MaxU - (x - Margin) / Scale, MinV + (AvailH - (y - Margin)) / Scale);
    }
}
