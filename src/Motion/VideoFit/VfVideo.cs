/*
 * Reads and writes the per-frame detection file that the cleaning and fitting steps use. Parse
 * builds a VfVideo with its frames in file order, and VfVideoWriter.Write emits the same layout,
 * so a video that is read, cleaned and written parses back with the same meaning. Points are
 * arrays of number arrays throughout, and hand sets are kept in order under their side names.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

// video.json を読む。Image / World は正準 133 点順の画像座標とワールド座標、
// Vis は点ごとの可視度。pose のないフレームは Image / World / Vis が null。
public sealed class VfVideo
{
    /// <summary>
    /// Fps sets the one-second window in DropFlips, and Width and Height turn image coordinates
    /// into pixels in DropStrayHands.
    /// </summary>
    public double Fps;
    public int Width, Height;
    public List<Frame> Frames { get; } = new();

    public sealed class Frame
    {
        public double T;
        // 正準 133 点順（Keypoint）。World はワールド座標
        public double[][]? Image;
        public double[]? Vis;
        public double[][]? World;
        // 側の名前ごとの手の点（画像座標）
        public List<(string Name, double[][] Pts)> Hands = new();
        // ワールド座標の手
        public List<(string Name, double[][] Pts)> Hands3d = new();
    }

    public static VfVideo Load(string path) => Parse(File.ReadAllText(path));

    public static VfVideo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var v = new VfVideo
        {
            Fps = root.GetProperty("fps").GetDouble(),
            Width = root.GetProperty("width").GetInt32(),
            Height = root.GetProperty("height").GetInt32(),
        };
        foreach (var f in root.GetProperty("frames").EnumerateArray())
        {
            var fr = new Frame { T = f.GetProperty("t").GetDouble() };
            // A missing pose, or one that is not an object such as null, leaves Image, Vis and
            // World null; inside a pose, image and vis are required and world is optional.
            if (f.TryGetProperty("pose", out var pose) && pose.ValueKind == JsonValueKind.Object)
            {
                fr.Image = pose.GetProperty("image").EnumerateArray()
                    .Select(VfRig.Vec).ToArray();
                fr.Vis = VfRig.Vec(pose.GetProperty("vis"));
                if (pose.TryGetProperty("world", out var wd) && wd.ValueKind == JsonValueKind.Array)
                    fr.World = wd.EnumerateArray().Select(VfRig.Vec).ToArray();
            }
            // Hands are read separately from pose, so a frame can have hands but no body points.
            if (f.TryGetProperty("hands", out var hd) && hd.ValueKind == JsonValueKind.Object)
                foreach (var h in hd.EnumerateObject())
                    fr.Hands.Add((h.Name, h.Value.EnumerateArray().Select(VfRig.Vec).ToArray()));
            if (f.TryGetProperty("hands3d", out var hd3) && hd3.ValueKind == JsonValueKind.Object)
                foreach (var h in hd3.EnumerateObject())
                    fr.Hands3d.Add((h.Name, h.Value.EnumerateArray().Select(VfRig.Vec).ToArray()));
            v.Frames.Add(fr);
        }
        return v;
    }
}

public static class VfVideoWriter
{
    public static void Write(VfVideo v, string path)
    {
        using var s = File.Create(path);
        // The writer is disposed before the stream, so it flushes its buffered JSON before the
        // file closes.
        using var w = new Utf8JsonWriter(s);
        w.WriteStartObject();
        w.WriteNumber("fps", v.Fps);
        w.WriteNumber("width", v.Width);
        w.WriteNumber("height", v.Height);
        w.WriteStartArray("frames");
        foreach (var f in v.Frames)
        {
            w.WriteStartObject();
            w.WriteNumber("t", f.T);
            // Parse reads this null back as no pose, because it is not an object.
            if (f.Image == null) w.WriteNull("pose");
            else
            {
                w.WriteStartObject("pose");
                w.WritePropertyName("image"); WritePts(f.Image, w);
                w.WriteStartArray("vis");
                // Vis is expected whenever Image is set, since Parse always fills both together.
                foreach (var x in f.Vis!) w.WriteNumberValue(x);
                w.WriteEndArray();
                if (f.World != null)
                {
                    w.WritePropertyName("world"); WritePts(f.World, w);
                }
                w.WriteEndObject();
            }
            // hands and hands3d are always written, as empty objects when a frame has none.
            w.WriteStartObject("hands");
            foreach (var (name, pts) in f.Hands)
            {
                w.WritePropertyName(name); WritePts(pts, w);
            }
            w.WriteEndObject();
            w.WriteStartObject("hands3d");
            foreach (var (name, pts) in f.Hands3d)
            {
                w.WritePropertyName(name); WritePts(pts, w);
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one number array per point, the same shape that Parse reads with VfRig.Vec.
    /// </summary>
    static void WritePts(IEnumerable<double[]> pts, Utf8JsonWriter w)
    {
        w.WriteStartArray();
        foreach (var p in pts)
        {
            w.WriteStartArray();
            foreach (var x in p) w.WriteNumberValue(x);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }
}
