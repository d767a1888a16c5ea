/*
 * Camera framing for scenes. A pose is where the camera stands and the point it looks at; the
 * lens has a fixed 40° vertical field of view. Framing works from an actor's anchors (the feet,
 * the head, the hips and how far the hair reaches above the head): a named frame keeps the span it
 * names inside the picture with a margin, a zoom moves between two frames, azimuth and elevation
 * orbit the camera around the look point, and a set view places the camera where the set says.
 * The slides cut ("slides_full") turns the camera to fill a screen of the set, leaving a column for
 * the actor; its move runs as push, dissolve and reveal, each phase with its own 0–1 progress.
 * Backdrop checks cast rays through the picture and report how much of it misses the backdrop and
 * the floor. A face-following turn is held where the backdrop still fills the picture, and the
 * azimuths from which other actors do not hide the target are found with the elevation each needs.
 * Everything here is pure geometry with no engine state.
 */
using System.Globalization;
using System.Numerics;

namespace NorroRia.Motion;

public static class SceneCamera
{
    /// <summary>Vertical field of view of the scene camera, in degrees.</summary>
    public const float FovDeg = 40f;

    /// <summary>How much of the picture's width the actor takes beside full-frame slides.</summary>
    public static readonly string[] ActorSizes = { "small", "medium", "large" };

    /// <summary>Frames a cut may name, from the widest.</summary>
    public static readonly string[] Frames = { "wide", "full_body", "knee", "medium", "close", "head" };

    // Margin above the top and below the bottom of the framed span, as a share of that span.
    const float FrameMargin = 0.08f;
    // Height of the hair above the head node when nothing was measured.
    const float HeadTopDefaultM = 0.14f;

    public readonly record struct Pose(Vector3 Position, Vector3 Look)
    {
        public float Distance => Vector3.Distance(Position, Look);
        /// <summary>0 in front of an actor facing −Z (the camera on the −Z side), growing to the right.</summary>
        public float AzimuthDeg
        {
            get
            {
                var d = Position - Look;
                return MathF.Atan2(d.X, -d.Z) * 180f / MathF.PI;
            }
        }
        public float ElevationDeg
        {
            get
            {
                var d = Position - Look;
                var h = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
                return MathF.Atan2(d.Y, h) * 180f / MathF.PI;
            }
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "位置 ({0:0.00}, {1:0.00}, {2:0.00}) 見る所 ({3:0.00}, {4:0.00}, {5:0.00}) 距離 {6:0.00}m",
            Position.X, Position.Y, Position.Z, Look.X, Look.Y, Look.Z, Distance);
    }

    /// <summary>The points framing is built from: the feet (Base), the head node's height above
    /// them, the hips' height, and how far a wig reaches above the head (NaN when unmeasured).
    /// <c>Screen</c> is the set's screen a slides cut fills.</summary>
    public sealed record Anchors(Vector3 Base, float HeadY, float Hips, float HeadTopAboveHeadM, ScreenFace? Screen = null)
    {
        public Vector3 Head => Base + new Vector3(0, HeadY, 0);
        /// <summary>The top of the hair above the head node: the measured wig, never less than bare hair.</summary>
        public float HeadTopAboveHead => float.IsNaN(HeadTopAboveHeadM) ? HeadTopDefaultM : MathF.Max(HeadTopDefaultM, HeadTopAboveHeadM);
        public Vector3 HeadTop => Head + new Vector3(0, HeadTopAboveHead, 0);
        /// <summary>The top of the hair above the feet: the actor's height with hair.</summary>
        public float HeadTopAboveFloorM => HeadY + HeadTopAboveHead;
        /// <summary>The hips' height, or a share of the head's when the hips were not measured.</summary>
        public float HipsY => float.IsNaN(Hips) ? HeadY * 0.53f : Hips;
    }

    /// <summary>A camera position the set names: where it stands (metres from the actor's feet, as
    /// the page saves a view), what it looks at
    /// ("floor" under the actor, "actor" at the hips, "head") with an offset, and the frame it
    /// widens to when the actor would not fit, and the keys of the props (screens) it must also
    /// hold in frame.</summary>
    public sealed record View(string Id, string DisplayName, Vector3 AtM, string Look, Vector3 LookOffsetM, string? Fit = null,
        IReadOnlyList<string>? FitProps = null);

    /// <summary>The views a set names under "views" ({id: {display, at_m, look, look_offset_m,
    /// fit, fit_props}}); a view without a readable at_m is left out with a note, as is an
    /// unknown fit or look (which then falls back to none and "actor").</summary>
    public static List<View> ViewsOf(System.Text.Json.Nodes.JsonObject? raw, Action<string> note)
    {
        var views = new List<View>();
        if (raw?["views"] is not System.Text.Json.Nodes.JsonObject vo) return views;
        foreach (var (id, node) in vo)
        {
            if (node is not System.Text.Json.Nodes.JsonObject v) { note($"視点「{id}」が形になっていない"); continue; }
            if (Vec(v["at_m"]) is not { } at) { note($"視点「{id}」に at_m（[x, y, z]）が無い"); continue; }
            var look = Str(v["look"]) ?? "actor";
            if (look is not ("floor" or "actor" or "head")) { note($"視点「{id}」の look「{look}」が分からない（actor で見る）"); look = "actor"; }
            var fit = Str(v["fit"]);
            if (fit != null && Array.IndexOf(Frames, fit) < 0) { note($"視点「{id}」の fit「{fit}」が分からない（合わせない）"); fit = null; }
            var props = v["fit_props"] is System.Text.Json.Nodes.JsonArray fp
                ? fp.Select(Str).OfType<string>().ToList() : null;
            // display is a plain name or {ja, en}; English is used on an English interface when given.
            var display = v["display"] is System.Text.Json.Nodes.JsonObject dn
                ? (Localization.Str.IsEnglish ? Str(dn["en"]) : null) ?? Str(dn["ja"]) ?? Str(dn["en"]) ?? id
                : Str(v["display"]) ?? id;
            views.Add(new View(id, display, at, look, Vec(v["look_offset_m"]) ?? Vector3.Zero, fit, props));
        }
        return views;

        static string? Str(System.Text.Json.Nodes.JsonNode? n)
            => n is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
        static Vector3? Vec(System.Text.Json.Nodes.JsonNode? n)
            => n is System.Text.Json.Nodes.JsonArray a && a.Count == 3 && a.All(x => x is System.Text.Json.Nodes.JsonValue xv && xv.TryGetValue<double>(out _))
                ? new Vector3((float)a[0]!.GetValue<double>(), (float)a[1]!.GetValue<double>(), (float)a[2]!.GetValue<double>())
                : null;
    }

    /// <summary>The backdrop behind the actors: a cyclorama arc (radius, arc, height) or a photo wall
    /// (distance, half width, bottom and top heights), and the floor's half extents.</summary>
    public sealed record Backdrop(string Kind, float RadiusM, float ArcDeg, float HeightM, float WallDistanceM,
        float WallHalfWidthM, float WallBottomM, float WallTopM, float FloorHalfX, float FloorHalfZ)
    {
        public string Describe() => Kind == "cyclorama"
            ? string.Format(CultureInfo.InvariantCulture, "ホリゾント 半径 {0:0.0}m・{1:0}°・高さ {2:0.0}m", RadiusM, ArcDeg, HeightM)
            : string.Format(CultureInfo.InvariantCulture, "写真の壁 {0:0.0}m 先・幅 {1:0.0}m・高さ {2:0.0}〜{3:0.0}m", WallDistanceM, WallHalfWidthM * 2, WallBottomM, WallTopM);

        /// <summary>The backdrop's width for messages, in metres.</summary>
        public float WidthLabelM => Kind == "cyclorama" ? RadiusM * ArcDeg * MathF.PI / 180f : WallHalfWidthM * 2;
    }

    /// <summary>How much of the picture misses the backdrop and the floor.</summary>
    public sealed record Coverage(bool Ok, float MissFraction, string Reason)
    {
        public override string ToString() => Ok ? "背景に収まる" : string.Format(CultureInfo.InvariantCulture, "{0}（{1:0.0}% はみ出す）", Reason, MissFraction * 100);
    }

    /// <summary>A screen of the set: its centre, the normal it faces and its size.</summary>
    public sealed record ScreenFace(string Key, Vector3 CenterM, Vector3 NormalM, float WidthM, float HeightM);

    /// <summary>Push moves the camera, Dissolve brings the flat slide in over the picture, Full
    /// keeps it. SlidesPhaseAt gives only these three; Reveal (the slide fading back out) and Hold
    /// are named for callers that run the way back.</summary>
    public enum SlidesPhase { Push, Dissolve, Full, Reveal, Hold }

    /// <summary>Where a slides cut's move stands: the phase and its progress, the pose it starts
    /// from, the pose that fills the screen, and the cut before it.</summary>
    public sealed record SlidesMove(SlidesPhase Phase, double K, Pose From, Pose Fill, ScenePlayer.CameraCut Previous);

    /// <summary>Margins of the picture (shares of its height and width) that heads and faces should
    /// stay out of: wider at the bottom for captions, and taller on a portrait picture.</summary>
    public static (float Top, float Bottom, float Left, float Right) SafeAreaFor(float aspect)
        => aspect < 1f ? (0.08f, 0.16f, 0.05f, 0.05f) : (0.05f, 0.12f, 0.05f, 0.05f);

    /// <summary>Smoothstep on 0–1, clamped.</summary>
    public static double EaseInOut(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }

    public static string AspectName(float aspect) =>
        aspect > 1.01f ? string.Format(CultureInfo.InvariantCulture, "横長 {0:0.##}", aspect)
        : aspect < 0.99f ? string.Format(CultureInfo.InvariantCulture, "縦長 {0:0.##}", aspect)
        : "正方形";

    /// <summary>A pose orbiting <paramref name="look"/> at a distance, azimuth and elevation.</summary>
    public static Pose FromOrbit(Vector3 look, float distance, float azDeg, float elDeg)
    {
        float az = azDeg * MathF.PI / 180f, el = elDeg * MathF.PI / 180f;
        var dir = new Vector3(MathF.Sin(az) * MathF.Cos(el), MathF.Sin(el), -MathF.Cos(az) * MathF.Cos(el));
        return new Pose(look + dir * distance, look);
    }

    /// <summary>A world point in picture coordinates (0–1, x to the right, y down), or null when
    /// it is behind the camera.</summary>
    public static (float X, float Y)? Project(Pose pose, float aspect, Vector3 p)
    {
        var (fwd, right, up) = Basis(pose);
        var d = p - pose.Position;
        float z = Vector3.Dot(d, fwd);
        if (z <= 1e-4f) return null;
        float t = MathF.Tan(FovDeg * MathF.PI / 360f);
        double x = Vector3.Dot(d, right) / (z * t * aspect);
        double y = Vector3.Dot(d, up) / (z * t);
        return ((float)(0.5 + x / 2), (float)(0.5 - y / 2));
    }

    static (Vector3 Fwd, Vector3 Right, Vector3 Up) Basis(Pose pose)
    {
        var fwd = pose.Look - pose.Position;
        fwd = fwd.LengthSquared() < 1e-12f ? -Vector3.UnitZ : Vector3.Normalize(fwd);
        // The engine's world is left-handed (x right, y up, z forward), so right = up × forward.
        var right = Vector3.Cross(Vector3.UnitY, fwd);
        right = right.LengthSquared() < 1e-8f ? Vector3.UnitX : Vector3.Normalize(right);
        var up = Vector3.Cross(fwd, right);
        return (fwd, right, up);
    }

    /// <summary>Keeps the pose's direction and look point and sets its distance so every point
    /// sits inside the picture with <paramref name="marginPercent"/> of it to spare, and the camera
    /// no nearer the look point than <paramref name="nearest"/> metres (0.05 when null). With a
    /// backdrop, the camera stays in front of it.</summary>
    public static Pose FitPoints(Pose pose, IReadOnlyList<Vector3> points, float aspect, float? nearest, float marginPercent, Backdrop? backdrop = null)
    {
        if (points.Count == 0) return pose;
        var (fwd, right, up) = Basis(pose);
        float tv = MathF.Tan(FovDeg * MathF.PI / 360f) * (1 - marginPercent / 50f);
        float th = tv * aspect;
        // For each point, the distance from the look point along −fwd that puts it on the edge.
        float need = nearest ?? 0.05f;
        foreach (var p in points)
        {
            var d = p - pose.Look;
            float depth = Vector3.Dot(d, fwd);
            need = MathF.Max(need, MathF.Abs(Vector3.Dot(d, up)) / tv - depth);
            need = MathF.Max(need, MathF.Abs(Vector3.Dot(d, right)) / th - depth);
        }
        if (backdrop is not null) need = MathF.Min(need, MaxDistance(pose.Look, -fwd, backdrop));
        return new Pose(pose.Look - fwd * need, pose.Look);
    }

    /// <summary>How far the camera can back away from <paramref name="look"/> along <paramref name="dir"/>
    /// before it reaches the backdrop.</summary>
    static float MaxDistance(Vector3 look, Vector3 dir, Backdrop b)
    {
        float best = float.MaxValue;
        if (b.Kind == "cyclorama" && b.RadiusM > 0)
        {
            // |look.xz + s·dir.xz| = radius
            var o = new Vector2(look.X, look.Z);
            var v = new Vector2(dir.X, dir.Z);
            float a = Vector2.Dot(v, v), bb = 2 * Vector2.Dot(o, v), c = Vector2.Dot(o, o) - b.RadiusM * b.RadiusM;
            float disc = bb * bb - 4 * a * c;
            if (a > 1e-8f && disc >= 0) best = (-bb + MathF.Sqrt(disc)) / (2 * a);
        }
        else if (b.Kind == "photo_wall" && dir.Z > 1e-6f) best = (b.WallDistanceM - look.Z) / dir.Z;
        return MathF.Max(0.1f, best * 0.95f);
    }

    /// <summary>The pose a named frame gives for an actor facing the camera at azimuth 0.</summary>
    public static Pose FramePose(string frame, Anchors a, float aspect)
    {
        var (bottom, top) = FrameSpan(frame, a);
        float span = (top - bottom) * (1 + 2 * FrameMargin);
        var look = new Vector3(a.Base.X, a.Base.Y + (bottom + top) / 2, a.Base.Z);
        float t = MathF.Tan(FovDeg * MathF.PI / 360f);
        float dist = span / 2 / t;
        // A narrow picture must still hold the shoulders' width.
        const float ShouldersM = 0.55f;
        dist = MathF.Max(dist, ShouldersM * (1 + 2 * FrameMargin) / 2 / (t * aspect));
        return new Pose(look + new Vector3(0, 0, -dist), look);
    }

    /// <summary>Heights above the feet the frame keeps in the picture.</summary>
    static (float Bottom, float Top) FrameSpan(string frame, Anchors a)
    {
        float top = a.HeadY + a.HeadTopAboveHead;
        return frame switch
        {
            "wide" => (-top * 0.3f, top * 1.3f),
            "knee" => (a.HipsY * 0.45f, top),
            "medium" => (a.HipsY, top),
            "close" => (a.HeadY - 0.3f, top),
            "head" => (a.HeadY - 0.14f, top),
            _ => (0, top),
        };
    }

    /// <summary>The frame a zoom goes to when the cut names none: one step tighter for "in", one
    /// step wider for "out".</summary>
    static string ZoomTarget(string frame, string zoom)
    {
        int i = Array.IndexOf(Frames, frame);
        if (i < 0) i = 1;
        return zoom == "out" ? Frames[Math.Max(0, i - 1)] : Frames[Math.Min(Frames.Length - 1, i + 1)];
    }

    /// <summary>The camera pose of a cut at a zoom progress (0–1).</summary>
    public static Pose Resolve(ScenePlayer.CameraCut cut, double zoomProgress, Anchors anchors,
        IReadOnlyList<View> views, float aspect, Backdrop? backdrop)
        => ResolveWithNote(cut, zoomProgress, anchors, views, aspect, backdrop).Item1;

    /// <summary>As <see cref="Resolve"/>, with a note when the cut could not be framed as written.</summary>
    public static (Pose, string?) ResolveWithNote(ScenePlayer.CameraCut cut, double zoomProgress, Anchors anchors,
        IReadOnlyList<View> views, float aspect, Backdrop? backdrop)
    {
        string? note = null;
        Pose pose;
        if (cut.SlidesFull)
        {
            if (ScreenFillPlan(cut, anchors, aspect, out var why) is { } fill) return (fill, null);
            note = "画面を満たせない（" + why + "）。全身で撮る";
            pose = FramePose("full_body", anchors, aspect);
        }
        else if (cut.View is { } vid)
        {
            var view = views.FirstOrDefault(v => v.Id == vid);
            if (view is null)
            {
                note = $"視点「{vid}」がセットに無い。全身で撮る";
                pose = FramePose("full_body", anchors, aspect);
            }
            else (pose, note) = PlaceView(view, anchors, aspect, backdrop);
        }
        else
        {
            var frame = cut.Frame ?? "full_body";
            if (Array.IndexOf(Frames, frame) < 0) { note = $"画角「{frame}」が分からない。全身で撮る"; frame = "full_body"; }
            pose = FramePose(frame, anchors, aspect);
            if (cut.Zoom is { } zoom && zoomProgress > 0)
            {
                var to = FramePose(cut.ZoomTo ?? ZoomTarget(frame, zoom), anchors, aspect);
                float k = (float)Math.Clamp(zoomProgress, 0, 1);
                pose = new Pose(Vector3.Lerp(pose.Position, to.Position, k), Vector3.Lerp(pose.Look, to.Look, k));
            }
        }
        if (cut.AzDeg is not null || cut.ElDeg is not null)
            pose = FromOrbit(pose.Look, pose.Distance, (float)(cut.AzDeg ?? pose.AzimuthDeg), (float)(cut.ElDeg ?? pose.ElevationDeg));
        if (backdrop is not null)
        {
            var dir = Vector3.Normalize(pose.Position - pose.Look);
            float max = MaxDistance(pose.Look, dir, backdrop);
            if (pose.Distance > max)
            {
                note ??= string.Format(CultureInfo.InvariantCulture, "背景より後ろに下がれないので {0:0.00}m に寄せた", max);
                pose = new Pose(pose.Look + dir * max, pose.Look);
            }
        }
        return (pose, note);
    }

    /// <summary>The points of a fit prop (null when the key names none), set by the page.</summary>
    public static Func<string, IReadOnlyList<Vector3>?>? PropFitPoints { get; set; }

    /// <summary>The face of a screen by key (the first screen for null), used when the anchors
    /// carry none; set by the page.</summary>
    public static Func<string?, ScreenFace?>? ScreenFaceOf { get; set; }

    /// <summary>A view with fit props is pulled in when the fitted distance is below this share of
    /// its own (1 always, 0 never).</summary>
    public static float FitPropsPullWhenShortFrom { get; set; } = 1f;

    /// <summary>A set view placed for these anchors: where it looks, and widened along its own
    /// direction when its frame would cut the actor.</summary>
    public static (Pose Pose, string? Note) PlaceView(View view, Anchors a, float aspect, Backdrop? backdrop)
    {
        var look = LookOf(view, a);
        var pose = new Pose(a.Base + view.AtM, look);
        // Fit props are fitted together with the actor's frame; the view is pulled in only when
        // the fitted distance is below FitPropsPullWhenShortFrom of its own.
        if (view.FitProps is { Count: > 0 } keys && PropFitPoints is { } points)
        {
            var pts = keys.SelectMany(k => points(k) ?? Array.Empty<Vector3>()).ToList();
            if (pts.Count > 0)
            {
                var (bottom, top) = FrameSpan(view.Fit is { } f && Array.IndexOf(Frames, f) >= 0 ? f : "full_body", a);
                pts.Add(a.Base + new Vector3(0, bottom, 0));
                pts.Add(a.Base + new Vector3(0, top, 0));
                var fitted = FitPoints(pose, pts, aspect, null, 4f, backdrop);
                if (fitted.Distance > pose.Distance + 1e-3f)
                    return (fitted, string.Format(CultureInfo.InvariantCulture, "視点「{0}」から {1:0.00}m 下がった（{2} が入るように）", view.Id, fitted.Distance - pose.Distance, string.Join("・", keys)));
                if (fitted.Distance < pose.Distance * FitPropsPullWhenShortFrom) return (fitted, null);
                return (pose, null);
            }
        }
        if (view.Fit is { } fit && Array.IndexOf(Frames, fit) >= 0)
        {
            var (bottom, top) = FrameSpan(fit, a);
            var pts = new[] { a.Base + new Vector3(0, bottom, 0), a.Base + new Vector3(0, top, 0) };
            var fitted = FitPoints(pose, pts, aspect, null, 4f, backdrop);
            if (fitted.Distance > pose.Distance + 1e-3f)
                return (fitted, string.Format(CultureInfo.InvariantCulture, "視点「{0}」から {1:0.00}m 下がった（{2} が入るように）", view.Id, fitted.Distance - pose.Distance, fit));
        }
        return (pose, null);
    }

    /// <summary>A set view fitted to the actor: the view's direction, at the distance that frames
    /// its fit (full body when it names none).</summary>
    public static Pose FitView(View view, Anchors a, float aspect)
    {
        var look = LookOf(view, a);
        var (bottom, top) = FrameSpan(view.Fit ?? "full_body", a);
        var pts = new[] { a.Base + new Vector3(0, bottom, 0), a.Base + new Vector3(0, top, 0) };
        return FitPoints(new Pose(a.Base + view.AtM, look), pts, aspect, null, 4f);
    }

    static Vector3 LookOf(View view, Anchors a) => view.Look switch
    {
        "floor" => new Vector3(a.Base.X, 0, a.Base.Z) + view.LookOffsetM,
        "head" => a.Head + view.LookOffsetM,
        _ => a.Base + new Vector3(0, a.HipsY, 0) + view.LookOffsetM,
    };

    /// <summary>Keeps the current direction and fits the whole body (or the head and shoulders).</summary>
    public static Pose FitFrame(Pose current, Anchors a, float aspect, bool headOnly)
    {
        var (bottom, top) = FrameSpan(headOnly ? "head" : "full_body", a);
        var look = new Vector3(a.Base.X, a.Base.Y + (bottom + top) / 2, a.Base.Z);
        var dir = current.Position - current.Look;
        var moved = new Pose(look + (dir.LengthSquared() < 1e-8f ? new Vector3(0, 0, -1) : dir), look);
        return FitPoints(moved, new[] { a.Base + new Vector3(0, bottom, 0), a.Base + new Vector3(0, top, 0) }, aspect, null, 4f);
    }

    /// <summary>One set of anchors for a group: centred between the actors, as tall as the tallest.</summary>
    public static Anchors GroupAnchors(IReadOnlyList<Anchors> all)
    {
        var b = all.Aggregate(Vector3.Zero, (s, a) => s + a.Base) / all.Count;
        float floor = all.Min(a => a.Base.Y);
        var tallest = all.OrderByDescending(a => a.Base.Y + a.HeadY + a.HeadTopAboveHead).First();
        return new Anchors(b with { Y = floor }, tallest.Base.Y + tallest.HeadY - floor, all.Average(a => a.HipsY), tallest.HeadTopAboveHeadM);
    }

    /// <summary>The picture rectangle (0–1, x0 y0 x1 y1) the slides fill in a slides cut: the whole
    /// height less a margin, beside a column for the actor on <paramref name="side"/>.</summary>
    public static (float X0, float Y0, float X1, float Y1) SlidesFullRect(float aspect, float screenAspect, string? side, string? actorSize)
    {
        const float Margin = 0.04f;
        float column = side is null ? 0 : actorSize switch { "small" => 0.2f, "large" => 0.36f, _ => 0.28f };
        float x0 = side == "left" ? column : 0, x1 = side == "right" ? 1 - column : 1;
        float availW = (x1 - x0) * (1 - 2 * Margin), availH = 1 - 2 * Margin;
        // In picture units the slide's width/height is screenAspect / aspect.
        float w = availW, h = w * aspect / screenAspect;
        if (h > availH) { h = availH; w = h * screenAspect / aspect; }
        float cx = (x0 + x1) / 2;
        return (cx - w / 2, 0.5f - h / 2, cx + w / 2, 0.5f + h / 2);
    }

    /// <summary>The pose that makes the anchors' screen fill the slides rectangle of the cut, or
    /// null with the reason.</summary>
    public static Pose? ScreenFillPlan(ScenePlayer.CameraCut cut, Anchors anchors, float aspect, out string? why)
    {
        why = null;
        if ((anchors.Screen ?? ScreenFaceOf?.Invoke(cut.Screen)) is not { } s) { why = "セットに画面が無い"; return null; }
        if (s.WidthM <= 0 || s.HeightM <= 0 || s.NormalM.LengthSquared() < 1e-8f) { why = "画面の大きさか向きが無い"; return null; }
        var n = Vector3.Normalize(s.NormalM);
        var (x0, y0, x1, y1) = SlidesFullRect(aspect, s.WidthM / s.HeightM, cut.Side, cut.ActorSize);
        float t = MathF.Tan(FovDeg * MathF.PI / 360f);
        // The screen's height covers (y1 − y0) of the picture at distance d: H = (y1 − y0)·2·d·t.
        float d = s.HeightM / ((y1 - y0) * 2 * t);
        var right = Vector3.Cross(Vector3.UnitY, n);
        right = right.LengthSquared() < 1e-8f ? Vector3.UnitX : Vector3.Normalize(right);
        // Seen from the camera (looking along −n), picture-right is −right; shift the look point so
        // the screen's centre lands on the rectangle's centre.
        float offX = ((x0 + x1) / 2 - 0.5f) * 2 * d * t * aspect;
        var position = s.CenterM + n * d + right * offX;
        return new Pose(position, position - n * d);
    }

    /// <summary>The phase of a slides cut's move at time t and its progress within the phase: the
    /// push for MoveSeconds, then 0.4 s of dissolve, then full.</summary>
    public static (SlidesPhase Phase, double K) SlidesPhaseAt(ScenePlayer.CameraCut cut, double t)
    {
        const double Fade = 0.4;
        double e = t - cut.At;
        if (e < cut.MoveSeconds) return (SlidesPhase.Push, cut.MoveSeconds > 0 ? Math.Max(0, e) / cut.MoveSeconds : 1);
        e -= cut.MoveSeconds;
        if (e < Fade) return (SlidesPhase.Dissolve, e / Fade);
        return (SlidesPhase.Full, 1);
    }

    /// <summary>Casts rays through a grid over the picture and counts those that hit neither the
    /// backdrop nor the floor.</summary>
    public static Coverage CheckBackdrop(Backdrop b, Pose pose, float aspect)
    {
        const int N = 9;
        var (fwd, right, up) = Basis(pose);
        float t = MathF.Tan(FovDeg * MathF.PI / 360f);
        int miss = 0, side = 0, top = 0;
        for (int i = 0; i < N; i++)
            for (int j = 0; j < N; j++)
            {
                float x = (i / (float)(N - 1) * 2 - 1) * t * aspect, y = (1 - j / (float)(N - 1) * 2) * t;
                var dir = Vector3.Normalize(fwd + right * x + up * y);
                switch (Hit(b, pose.Position, dir))
                {
                    case 0: break;
                    case 1: miss++; side++; break;
                    default: miss++; top++; break;
                }
            }
        float frac = miss / (float)(N * N);
        var reason = miss == 0 ? "" : top >= side ? "背景の上の端が見える" : "背景の横の端が見える";
        return new Coverage(miss == 0, frac, reason);
    }

    /// <summary>0 when the ray meets the floor or the backdrop, 1 when it passes the backdrop's
    /// side, 2 when it passes over its top.</summary>
    static int Hit(Backdrop b, Vector3 o, Vector3 d)
    {
        // Distance to the backdrop along the ray.
        float s;
        if (b.Kind == "cyclorama")
        {
            var oo = new Vector2(o.X, o.Z);
            var v = new Vector2(d.X, d.Z);
            float a = Vector2.Dot(v, v), bb = 2 * Vector2.Dot(oo, v), c = Vector2.Dot(oo, oo) - b.RadiusM * b.RadiusM;
            float disc = bb * bb - 4 * a * c;
            s = a > 1e-8f && disc >= 0 ? (-bb + MathF.Sqrt(disc)) / (2 * a) : float.PositiveInfinity;
        }
        else s = d.Z > 1e-6f ? (b.WallDistanceM - o.Z) / d.Z : float.PositiveInfinity;
        // The floor, when the ray comes down before it reaches the backdrop.
        if (d.Y < -1e-6f)
        {
            float f = -o.Y / d.Y;
            var p = o + d * f;
            if (f <= s && MathF.Abs(p.X) <= b.FloorHalfX && MathF.Abs(p.Z) <= b.FloorHalfZ) return 0;
        }
        if (float.IsInfinity(s)) return 1;
        var h = o + d * s;
        if (b.Kind == "cyclorama")
        {
            float ang = MathF.Atan2(h.X, h.Z) * 180f / MathF.PI;
            if (MathF.Abs(ang) > b.ArcDeg / 2) return 1;
            return h.Y >= 0 && h.Y <= b.HeightM ? 0 : 2;
        }
        if (MathF.Abs(h.X) > b.WallHalfWidthM) return 1;
        return h.Y >= b.WallBottomM && h.Y <= b.WallTopM ? 0 : 2;
    }

    // ---- following a face: the backdrop limit and the free azimuths ----

    /// <summary>The follow turn dAz cut back so that turning the pose by it shows no more of the
    /// picture off the backdrop than the framed pose already does (unchanged without a backdrop).</summary>
    public static float ClampFollowAzimuth(Pose pose, float dAz, Backdrop? backdrop, float aspect)
    {
        if (backdrop is null || dAz == 0f) return dAz;
        float allowed = CheckBackdrop(backdrop, pose, aspect).MissFraction + 1e-4f;
        bool Fits(float d) => CheckBackdrop(backdrop,
            FromOrbit(pose.Look, pose.Distance, pose.AzimuthDeg + d, pose.ElevationDeg), aspect).MissFraction <= allowed;
        if (Fits(dAz)) return dAz;
        // Halving search for the largest share of the turn that still fits.
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 16; i++)
        {
            float mid = (lo + hi) / 2f;
            if (Fits(dAz * mid)) lo = mid; else hi = mid;
        }
        return dAz * lo;
    }

    /// <summary>For every azimuth 0, stepDeg, … 360 (the last repeats the first), the lowest
    /// elevation, from the pose's own up to elMaxDeg above it in elStepDeg steps, at which the line
    /// from the camera to the look point passes clear of every occluder capsule; NaN where none
    /// is clear. The camera keeps the pose's look point and distance.</summary>
    public static float[] MinFreeElevationProfile(Pose pose, IReadOnlyList<(Vector3 P0, Vector3 P1, float Radius)> occluders,
        float aspect, float stepDeg, float elStepDeg, float elMaxDeg)
    {
        int n = (int)MathF.Round(360f / stepDeg);
        var profile = new float[n + 1];
        for (int i = 0; i < n; i++)
        {
            profile[i] = float.NaN;
            for (float up = 0f; up <= elMaxDeg + 1e-3f; up += elStepDeg)
            {
                float el = pose.ElevationDeg + up;
                var cam = FromOrbit(pose.Look, pose.Distance, i * stepDeg, el).Position;
                if (occluders.All(o => SegmentDistance(cam, pose.Look, o.P0, o.P1) > o.Radius)) { profile[i] = el; break; }
            }
        }
        profile[n] = profile[0];
        return profile;
    }

    /// <summary>The run of free azimuths (mask[i] is azimuth i·stepDeg) that holds baseDeg, as
    /// unwrapped degrees around baseDeg: (start, end, whether baseDeg itself is free, whether the
    /// whole ring is free). A blocked base gives (base, base, false, false).</summary>
    public static (float Start, float End, bool StartFree, bool EndFree) IntervalFromMask(bool[] mask, float baseDeg, float stepDeg)
    {
        int n = mask.Length;
        if (n == 0) return (baseDeg, baseDeg, false, false);
        float wrapped = ((baseDeg % 360f) + 360f) % 360f;
        int i0 = (int)MathF.Round(wrapped / stepDeg) % n;
        if (!mask[i0]) return (baseDeg, baseDeg, false, false);
        if (mask.All(b => b)) return (baseDeg - 180f, baseDeg + 180f, true, true);
        int left = 0, right = 0;
        while (mask[((i0 - left - 1) % n + n) % n]) left++;
        while (mask[(i0 + right + 1) % n]) right++;
        // The base's own offset from its grid cell keeps the ends on the grid.
        float d = wrapped - i0 * stepDeg;
        return (baseDeg - d - left * stepDeg, baseDeg - d + right * stepDeg, true, false);
    }

    /// <summary>The azimuth held inside [start, end] (unwrapped around baseDeg, as IntervalFromMask
    /// gives it), reading azDeg the short way round from baseDeg.</summary>
    public static float ClampToInterval(float azDeg, float start, float end, float baseDeg)
    {
        float rel = azDeg - baseDeg;
        while (rel > 180f) rel -= 360f;
        while (rel < -180f) rel += 360f;
        return baseDeg + Math.Clamp(rel, start - baseDeg, end - baseDeg);
    }

    /// <summary>The profile's elevation at azDeg, read linearly between its two grid neighbours;
    /// a NaN neighbour gives way to the other, and NaN when both are.</summary>
    public static float ElevationAt(float[] profile, float azDeg, float stepDeg)
    {
        int n = profile.Length - 1;
        if (n <= 0) return float.NaN;
        float x = (((azDeg % 360f) + 360f) % 360f) / stepDeg;
        int i = Math.Min((int)MathF.Floor(x), n - 1);
        float k = x - i;
        float a = profile[i], b = profile[i + 1];
        if (float.IsNaN(a)) return b;
        if (float.IsNaN(b)) return a;
        return a + (b - a) * k;
    }

    // Shortest distance between the segments p0–p1 and q0–q1.
    static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1)
    {
        var d1 = p1 - p0; var d2 = q1 - q0; var r = p0 - q0;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        float s, t;
        if (a <= 1e-9f && e <= 1e-9f) return Vector3.Distance(p0, q0);
        if (a <= 1e-9f) { s = 0; t = Math.Clamp(f / e, 0f, 1f); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-9f) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
            else
            {
                float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                s = den > 1e-9f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        return Vector3.Distance(p0 + d1 * s, q0 + d2 * t);
    }
}
