/*
 * Renders a FloorPlan model as a top-down plan on a MAUI canvas, and exposes the world-to-view
 * mapping so input code can turn touch points back into metres. Draw fits the model's bounds into
 * the view and stores the offset and scale in fields. It then paints in a fixed order (floor,
 * grid, walls, backdrops, paths, camera, props, performers, lamps, caption), so later layers cover
 * earlier ones. Selected, MultiSelected and Overlaps are id sets that are only read while
 * painting, to choose the stroke colour. ToWorld and ToView both use the layout from the most
 * recent Draw.
 */
using NorroRia.Motion;
using Microsoft.Maui.Graphics;
using System.Numerics;

namespace NorroRia.Ui;

/// <summary>
/// 真上から見た床面図。矢印は向いている方向を示す。
/// </summary>
public sealed class FloorPlanDrawable : IDrawable
{
    /// <summary>
    /// Nothing is painted but the background while this is null, and the layout fields keep
    /// whatever the previous Draw stored.
    /// </summary>
    public FloorPlan? Model { get; set; }
    /// <summary>
    /// Single-selection id; the special id "room" highlights the floor outline instead of an item.
    /// </summary>
    public string? Selected { get; set; }
    public IReadOnlySet<string> MultiSelected { get; set; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Ids painted with the red overlap stroke; a selected id still shows blue, because selection
    /// is tested first.
    /// </summary>
    public HashSet<string> Overlaps { get; set; } = new(StringComparer.Ordinal);
    private bool IsSelected(string id) => Selected == id || MultiSelected.Contains(id);
    /// <summary>
    /// Inverse of ToView: returns null until a Draw with a non-null Model has run, and afterwards
    /// keeps using that last layout even if Model is later cleared.
    /// </summary>
    public Vector2? ToWorld(PointF p)
    {
        if (!_drawn) return null;
        return new Vector2(_min.X + (p.X - _ox) / _scale, _max.Y - (p.Y - _oy) / _scale);
    }

    /// <summary>
    /// Screen Y grows downward while world Y grows upward, so Y is measured down from _max.Y; e.g.
    /// with min (-3,-2), max (3,4), scale 50, origin (10,20), world (0,4) maps to (160,20).
    /// </summary>
    public PointF ToView(Vector2 w) => new(_ox + (w.X - _min.X) * _scale, _oy + (_max.Y - w.Y) * _scale);
    /// <summary>
    /// Equals 1 until the first Draw with a model sets the fitted scale.
    /// </summary>
    public float PointsPerMeter => _scale;

    private float _ox, _oy, _scale = 1;
    private Vector2 _min, _max;
    private bool _drawn;
    /// <summary>
    /// Fits the model's bounds into rect while keeping the aspect ratio, then paints every layer
    /// back to front. Stroke size and dash state carry over between layers, so each layer sets the
    /// ones it needs.
    /// </summary>
    public void Draw(ICanvas canvas, RectF rect)
    {
        canvas.FillColor = Paper;
        canvas.FillRectangle(rect);
        var m = Model;
        if (m == null) return;
        // Bounds is called with 0.3f; everything below is laid out from the returned min and max
        // corners.
        var (min, max) = m.Bounds(0.3f);
        var w = max.X - min.X;
        var h = max.Y - min.Y;
        // Leaves 16 points in total for margins; e.g. a 416x316 rect and a 6x4 m area give
        // min(400/6, 300/4) ≈ 66.7 points per metre. The 0.001 floor keeps the scale positive.
        _scale = MathF.Max(0.001f, MathF.Min((rect.Width - 16) / w, (rect.Height - 16) / h));
        _min = min; _max = max;
        // Centres the leftover space on the tighter axis; with the example above, the width fits
        // exactly and _ox = rect.X + 8.
        _ox = rect.X + (rect.Width - w * _scale) / 2;
        _oy = rect.Y + (rect.Height - h * _scale) / 2;
        _drawn = true;

        // With no floor rectangle, the grid covers the whole fitted bounds.
        var floor = m.Floor ?? (min, max);
        canvas.StrokeColor = Grid;
        canvas.StrokeSize = 1;
        if (m.Floor is { } fl)
        {
            canvas.FillColor = FloorFill;
            // The world top-left corner (min X, max Y) maps to the view's top-left, so the width
            // and height passed to FillRectangle come out positive.
            var p1 = ToView(new Vector2(fl.min.X, fl.max.Y));
            var p2 = ToView(new Vector2(fl.max.X, fl.min.Y));
            canvas.FillRectangle(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
        }
        
        // Starts at the first multiple of 0.5 m at or above min; e.g. min.X = -1.3 gives
        // ceil(-2.6)/2 = -1.0. The 1e-4 tolerance keeps the last line despite float drift.
        for (float x = MathF.Ceiling(floor.min.X * 2) / 2; x <= floor.max.X + 1e-4f; x += 0.5f)
        {
            var a = ToView(new Vector2(x, floor.min.Y)); var b = ToView(new Vector2(x, floor.max.Y));
            // The line through world zero is drawn twice as thick, marking the axis.
            canvas.StrokeSize = MathF.Abs(x) < 1e-4f ? 2 : 1;
            canvas.DrawLine(a, b);
        }
        for (float y = MathF.Ceiling(floor.min.Y * 2) / 2; y <= floor.max.Y + 1e-4f; y += 0.5f)
        {
            var a = ToView(new Vector2(floor.min.X, y)); var b = ToView(new Vector2(floor.max.X, y));
            canvas.StrokeSize = MathF.Abs(y) < 1e-4f ? 2 : 1;
            canvas.DrawLine(a, b);
        }

        
        if (m.Walls && m.Floor is { } fl2)
        {
            // The wall outline turns blue only when the room is both resizable and selected.
            canvas.StrokeColor = m.RoomResizable && Selected == "room" ? SelectColor : WallColor;
            canvas.StrokeSize = 4;
            var wp1 = ToView(new Vector2(fl2.min.X, fl2.max.Y)); var wp2 = ToView(new Vector2(fl2.max.X, fl2.min.Y));
            canvas.DrawRectangle(wp1.X, wp1.Y, wp2.X - wp1.X, wp2.Y - wp1.Y);
        }
        else if (m.Floor is { } fl3 && Selected == "room")
        {
            canvas.StrokeColor = SelectColor;
            canvas.StrokeSize = 2;
            var p1 = ToView(new Vector2(fl3.min.X, fl3.max.Y)); var p2 = ToView(new Vector2(fl3.max.X, fl3.min.Y));
            canvas.DrawRectangle(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
        }

        
        if (m.Cyclorama is { } cyc)
        {
            canvas.StrokeColor = WallColor;
            canvas.StrokeSize = 3;
            PathF cp = new();
            // About one segment per 5 degrees, never fewer than 8; e.g. a 180° arc gives 36
            // segments and 37 points.
            int seg = Math.Max(8, (int)(cyc.arc / 5));
            for (int i = 0; i <= seg; i++)
            {
                // Angles are measured from the +Y axis, so the arc at radius cyc.r around the
                // origin is centred on +Y.
                float a = (-cyc.arc / 2 + cyc.arc * i / seg) * MathF.PI / 180;
                var p = ToView(new Vector2(cyc.r * MathF.Sin(a), cyc.r * MathF.Cos(a)));
                if (i == 0) cp.MoveTo(p); else cp.LineTo(p);
            }
            canvas.DrawPath(cp);
        }
        if (m.PhotoWall is { } bg)
        {
            canvas.StrokeColor = WallColor;
            canvas.StrokeSize = 4;
            // A straight line of width bg.w centred on x = 0 at depth bg.y.
            canvas.DrawLine(ToView(new Vector2(-bg.w / 2, bg.y)), ToView(new Vector2(bg.w / 2, bg.y)));
        }

        canvas.StrokeColor = PathColor;
        canvas.StrokeSize = 2;
        canvas.StrokeDashPattern = new float[] { 4, 4 };
        // Paths with a single point are skipped, because there is no segment to draw.
        foreach (var path in m.Paths.Where(p => p.Length > 1))
            for (int i = 1; i < path.Length; i++)
                canvas.DrawLine(ToView(path[i - 1]), ToView(path[i]));
        // Rotates counter-clockwise by rad radians; DrawOpening's Rot turns the opposite way and
        // takes degrees.
        static Vector2 Rot(Vector2 v, float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }
        // Cleared so the dash pattern does not leak into the camera and prop strokes.
        canvas.StrokeDashPattern = null;

        
        if (m.Cam is { } cam)
        {
            Vector2 dir = cam.Look - cam.P;
            float len = dir.Length();
            // A look point within 1 mm of the camera gives no usable direction, so only the camera
            // marker is drawn.
            if (len > 1e-3f)
            {
                dir /= len;
                // E.g. a camera 3 m from its look point with a 30° half angle gets two edges 3.9 m
                // long at ±30°; short distances still reach at least 1 m.
                float reach = MathF.Max(len * 1.3f, 1f);
                float half = cam.HalfFovDeg * MathF.PI / 180f;
                var l = cam.P + Rot(dir, half) * reach;
                var r = cam.P + Rot(dir, -half) * reach;
                PathF fan = new();
                fan.MoveTo(ToView(cam.P));
                fan.LineTo(ToView(l));
                fan.LineTo(ToView(r));
                fan.Close();
                canvas.FillColor = CamColor.WithAlpha(0.10f);
                canvas.FillPath(fan);
                canvas.StrokeColor = CamColor;
                canvas.StrokeSize = 1;
                canvas.DrawPath(fan);
            }
            var cp = ToView(cam.P);
            canvas.FillColor = CamColor;
            // A 14x10 point box, fixed in screen size whatever the zoom.
            canvas.FillRectangle(cp.X - 7, cp.Y - 5, 14, 10);
            DrawLabel(canvas, Localization.Str.Plan_Camera, cp.X, cp.Y + 8, CamColor, 10);
        }

        foreach (var prop in m.Props)
        {
            var id = FloorPlan.PropId(prop.Key);
            // An opening attached to a wall is drawn only as a wall symbol, with no footprint
            // polygon.
            if (prop.Opening is { Wall: not null } opening)
            {
                DrawOpening(canvas, prop, opening, IsSelected(id), Overlaps.Contains(id));
                continue;
            }
            // An opening with no wall draws just its symbol, with no wall gap and no label, and
            // then its footprint as usual.
            if (prop.Opening is { } trace)
                DrawOpening(canvas, prop, trace, IsSelected(id), Overlaps.Contains(id), true);
            PathF pp = new();
            for (int i = 0; i < prop.Footprint.Length; i++)
            {
                var p = ToView(prop.Footprint[i]);
                if (i == 0) pp.MoveTo(p); else pp.LineTo(p);
            }
            pp.Close();
            // Props with a non-null On are filled slightly more transparent.
            canvas.FillColor = PropFill.WithAlpha(prop.On == null ? 0.9f : 0.75f);
            canvas.FillPath(pp);
            bool sel = IsSelected(id);
            bool ov = Overlaps.Contains(id);
            // Selection wins over overlap, and overlap wins over the default outline.
            canvas.StrokeColor = sel ? SelectColor : ov ? OverlapColor : PropLine;
            canvas.StrokeSize = sel ? 3 : ov ? 3 : 1.5f;
            // Locked items are dashed only while unselected, so the selection stroke stays solid.
            if (prop.Locked != null && !sel) canvas.StrokeDashPattern = new float[] { 3, 3 };
            canvas.DrawPath(pp);
            canvas.StrokeDashPattern = null;
            // Shorter of the first two footprint edges, which assumes at least three corners; e.g.
            // a 0.6x1.2 m footprint gives 0.6 and an arrow of max(0.12, 0.27) = 0.27 m.
            float inWall = MathF.Min(
                    Vector2.Distance(prop.Footprint[0], prop.Footprint[1]),
                    Vector2.Distance(prop.Footprint[1], prop.Footprint[2]));
            DrawArrow(canvas, prop.Center, Blocking.Facing(prop.YawDeg),
                      MathF.Max(0.12f, inWall * 0.45f), sel ? SelectColor : PropLine);
            // Names of props with a non-null On appear only while selected, and lower down, at 14
            // points.
            if (prop.On == null || sel)
            {
                var c = ToView(prop.Center);
                DrawLabel(canvas, prop.Name, c.X, c.Y + (prop.On == null ? 4 : 14), sel ? SelectColor : Ink, 11);
            }
        }

        foreach (var actor in m.Actors)
        {
            var id = FloorPlan.ActorId(actor.Index);
            var c = ToView(actor.P);
            // A radius of 0.22 m converted to points, so performers scale with the zoom.
            float pts = 0.22f * _scale;
            // Colours repeat every four performers.
            var col = ActorColors[actor.Index % ActorColors.Length];
            canvas.FillColor = col.WithAlpha(actor.Seated ? 0.6f : 0.9f);
            canvas.FillCircle(c, pts);
            bool sel = IsSelected(id);
            bool ov = Overlaps.Contains(id);
            canvas.StrokeColor = sel ? SelectColor : ov ? OverlapColor : Ink;
            canvas.StrokeSize = sel || ov ? 3 : 1.5f;
            if (actor.Locked != null && !sel) canvas.StrokeDashPattern = new float[] { 3, 3 };
            canvas.DrawCircle(c, pts);
            canvas.StrokeDashPattern = null;
            DrawArrow(canvas, actor.P, Blocking.Facing(actor.YawDeg), 0.41799998f,
                      sel ? SelectColor : Ink);
            
            canvas.FontColor = Microsoft.Maui.Graphics.Color.FromRgb(255, 255, 255);
            canvas.FontSize = 12;
            // Shows the 1-based performer number in white, centred in a 20x16 box on the circle.
            canvas.DrawString((actor.Index + 1).ToString(), c.X - 10, c.Y - 8, 20, 16,
                              HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        foreach (var lamp in m.Lamps)
        {
            var c = ToView(lamp.P);
            canvas.FillColor = LampColor;
            // Lamps are fixed 5-point dots that do not scale with the zoom.
            canvas.FillCircle(c, 5);
            canvas.StrokeColor = Ink;
            canvas.StrokeSize = 1;
            canvas.DrawCircle(c, 5);
        }

        // Caption centred at the top edge of the view, where the largest world Y is drawn.
        DrawLabel(canvas, Localization.Str.Plan_BackSide, rect.X + rect.Width / 2, rect.Y + 2, Ink.WithAlpha(0.6f), 10);
    }
    /// <summary>
    /// Draws a wall opening as one of three symbols: a swinging panel when Pivot and FreeEdge are
    /// both set, a hanging line for kind "hang", otherwise a double line. symbolOnly skips the wall
    /// gap and the label.
    /// </summary>
    void DrawOpening(ICanvas canvas, FloorPlan.Prop p, FloorPlan.WallSymbol op, bool sel, bool over, bool symbolOnly = false)
    {
        // Rotates clockwise by deg degrees, the opposite sense to the Rot in Draw.
        static Vector2 Rot(Vector2 v, float deg)
        {
            float r = deg * MathF.PI / 180, c = MathF.Cos(r), s = MathF.Sin(r);
            return new Vector2(v.X * c + v.Y * s, -v.X * s + v.Y * c);
        }
        var wallColor = sel ? SelectColor : over ? OverlapColor : PropLine;
        bool hang = op.Kind == "hang";
        if (!symbolOnly && !hang)
        {
            // Paints over the wall stroke between the hole ends in the background colour, opening
            // a gap; this works only because the walls were drawn earlier in Draw.
            canvas.StrokeColor = Paper;
            canvas.StrokeSize = 6;
            canvas.DrawLine(ToView(op.HoleA), ToView(op.HoleB));
        }
        if (p.Locked != null && !sel) canvas.StrokeDashPattern = new float[] { 3, 3 };
        if (op.Pivot is { } pv && op.FreeEdge is { } fv)
        {
            Vector2 dir0 = fv - pv;
            // Open panel position: the closed edge vector turned by Sign*OpenDeg around the pivot.
            var panelEnd = pv + Rot(dir0, op.Sign * op.OpenDeg);
            canvas.StrokeColor = wallColor;
            canvas.StrokeSize = sel || over ? 4 : 3;
            canvas.DrawLine(ToView(pv), ToView(panelEnd));
            PathF arc = new();
            // Seventeen points sweep from the closed position to the open one, tracing the swing.
            for (int i = 0; i <= 16; i++)
            {
                var a = ToView(pv + Rot(dir0, op.Sign * op.OpenDeg * i / 16));
                if (i == 0) arc.MoveTo(a); else arc.LineTo(a);
            }
            canvas.StrokeSize = 1.2f;
            canvas.StrokeDashPattern = new float[] { 4, 3 };
            canvas.DrawPath(arc);
            canvas.StrokeDashPattern = null;
        }
        else if (hang)
        {
            
            // The line is set 0.05 m inward, with short ties back to both hole ends.
            var o = op.Inward * 0.05f;
            canvas.StrokeColor = wallColor;
            canvas.StrokeSize = sel || over ? 5 : 4;
            canvas.DrawLine(ToView(op.HoleA + o), ToView(op.HoleB + o));
            canvas.StrokeSize = 1.5f;
            canvas.DrawLine(ToView(op.HoleA), ToView(op.HoleA + o));
            canvas.DrawLine(ToView(op.HoleB), ToView(op.HoleB + o));
        }
        else
        {
            
            var o = op.Inward * 0.06f;
            canvas.StrokeColor = wallColor;
            canvas.StrokeSize = sel || over ? 3 : 2;
            canvas.DrawLine(ToView(op.HoleA + o), ToView(op.HoleB + o));
            canvas.DrawLine(ToView(op.HoleA - o), ToView(op.HoleB - o));
            canvas.StrokeSize = 1;
            canvas.DrawLine(ToView(op.HoleA), ToView(op.HoleB));
            canvas.DrawLine(ToView(op.HoleA + o), ToView(op.HoleA - o));
            canvas.DrawLine(ToView(op.HoleB + o), ToView(op.HoleB - o));
        }
        canvas.StrokeDashPattern = null;
        if (symbolOnly) return; 
        // Label sits 0.3 m inward from the hole's midpoint.
        var lab = ToView((op.HoleA + op.HoleB) / 2 + op.Inward * 0.3f);
        DrawLabel(canvas, p.Name, lab.X, lab.Y - 6, sel ? SelectColor : Ink, 11);
    }

    /// <summary>
    /// Shaft length is in metres; the head size is fixed at 7 points in view space.
    /// </summary>
    void DrawArrow(ICanvas canvas, Vector2 from, Vector2 dir, float lengthM, Microsoft.Maui.Graphics.Color color)
    {
        var a = ToView(from);
        var b = ToView(from + dir * lengthM);
        canvas.StrokeColor = color;
        canvas.StrokeSize = 2.5f;
        canvas.DrawLine(a, b);
        Vector2 d = new(b.X - a.X, b.Y - a.Y);
        // Shafts shorter than one point get no head, which also avoids normalising a zero vector.
        if (d.LengthSquared() < 1) return;
        d = Vector2.Normalize(d);
        Vector2 n = new(-d.Y, d.X);
        float head = 7;
        // The two head strokes run 7 points back along the shaft and 4.2 points to each side.
        canvas.DrawLine(b, new PointF(b.X - d.X * head + n.X * head * 0.6f, b.Y - d.Y * head + n.Y * head * 0.6f));
        canvas.DrawLine(b, new PointF(b.X - d.X * head - n.X * head * 0.6f, b.Y - d.Y * head - n.Y * head * 0.6f));
    }

    static void DrawLabel(ICanvas canvas, string text, float cx, float top, Microsoft.Maui.Graphics.Color color, float size)
    {
        canvas.FontColor = color;
        canvas.FontSize = size;
        // Text is centred in a 160-point-wide box whose height is size + 6, top-aligned at top.
        canvas.DrawString(text, cx - 80, top, 160, size + 6,
                          HorizontalAlignment.Center, VerticalAlignment.Top);
    }


    

    /// <summary>
    /// Also used in DrawOpening to erase the wall stroke across a hole.
    /// </summary>
    static readonly Microsoft.Maui.Graphics.Color Paper = Microsoft.Maui.Graphics.Color.FromRgb(244, 244, 242);
    static readonly Microsoft.Maui.Graphics.Color Grid = Microsoft.Maui.Graphics.Color.FromRgb(216, 216, 212);
    static readonly Microsoft.Maui.Graphics.Color FloorFill = Microsoft.Maui.Graphics.Color.FromRgb(230, 222, 208);
    static readonly Microsoft.Maui.Graphics.Color WallColor = Microsoft.Maui.Graphics.Color.FromRgb(74, 68, 60);
    static readonly Microsoft.Maui.Graphics.Color PropFill = Microsoft.Maui.Graphics.Color.FromRgb(200, 180, 150);
    static readonly Microsoft.Maui.Graphics.Color PropLine = Microsoft.Maui.Graphics.Color.FromRgb(107, 91, 69);
    static readonly Microsoft.Maui.Graphics.Color SelectColor = Microsoft.Maui.Graphics.Color.FromRgb(30, 111, 217);
    static readonly Microsoft.Maui.Graphics.Color OverlapColor = Microsoft.Maui.Graphics.Color.FromRgb(217, 48, 37);
    static readonly Microsoft.Maui.Graphics.Color Ink = Microsoft.Maui.Graphics.Color.FromRgb(48, 48, 48);
    static readonly Microsoft.Maui.Graphics.Color CamColor = Microsoft.Maui.Graphics.Color.FromRgb(85, 85, 85);
    static readonly Microsoft.Maui.Graphics.Color LampColor = Microsoft.Maui.Graphics.Color.FromRgb(232, 180, 0);
    static readonly Microsoft.Maui.Graphics.Color PathColor = Microsoft.Maui.Graphics.Color.FromRgb(128, 128, 128);
    static readonly Microsoft.Maui.Graphics.Color[] ActorColors =
    {
        Microsoft.Maui.Graphics.Color.FromRgb(232, 90, 138), Microsoft.Maui.Graphics.Color.FromRgb(58, 158, 216),
        Microsoft.Maui.Graphics.Color.FromRgb(92, 184, 92), Microsoft.Maui.Graphics.Color.FromRgb(160, 108, 213)
    };
}
