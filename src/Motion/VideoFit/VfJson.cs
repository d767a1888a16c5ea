/*
 * Converts pose-prior and contact settings between JSON and in-memory form. VfPrior parses a frame
 * array into one joint-index-to-vector dictionary per frame and can write it back with extra
 * header fields. VfContact gathers per-side spans, an outward offset and a fade width, either from
 * a contact file or from caller-supplied spans. Both contact paths end in SetTorso, which fills
 * the parallel cross-section arrays and torso length from a separate torso JSON.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

/// <summary>青写真 prior — フレームごとの関節位置と fps。</summary>
public sealed class VfPrior
{
    /// <summary>
    /// One entry per input frame, in file order; a frame with no pose still gets an empty
    /// dictionary, so list index equals frame index.
    /// </summary>
    public List<Dictionary<int, double[]>> Frames { get; } = new();
    public double Fps;

    public static VfPrior Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>json 文字列から復元。</summary>
    public static VfPrior Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var p = new VfPrior { Fps = doc.RootElement.GetProperty("fps").GetDouble() };
        foreach (var frame in doc.RootElement.GetProperty("frames").EnumerateArray())
        {
            var pose = new Dictionary<int, double[]>();
            // A pose that is null or not an object yields an empty dictionary rather than an
            // error; joint names must parse as integers or int.Parse throws.
            if (frame.GetProperty("pose").ValueKind == JsonValueKind.Object)
                foreach (var j in frame.GetProperty("pose").EnumerateObject())
                    pose[int.Parse(j.Name)] = VfRig.Vec(j.Value);
            p.Frames.Add(pose);
        }
        return p;
    }

    public void Write(string path, string source, double tiltDeg)
    {
        using var fs = File.Create(path);
        using var w = new Utf8JsonWriter(fs);
        w.WriteStartObject();
        w.WriteString("source", source);
        w.WriteNumber("fps", Fps);
        // The flat flag is always written as false; Parse reads neither it nor source or tilt_deg.
        w.WriteBoolean("flat", false);
        w.WriteNumber("tilt_deg", tiltDeg);
        w.WriteStartArray("frames");
        foreach (var f in Frames)
        {
            w.WriteStartObject();
            w.WriteStartObject("pose");
            // Joints are written in ascending index order, e.g. keys 12, 3, 7 come out as 3, 7,
            // 12.
            foreach (var (j, v) in f.OrderBy(k => k.Key))
            {
                w.WriteStartArray(j.ToString());
                foreach (var x in v) w.WriteNumberValue(x);
                w.WriteEndArray();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }
}

/// <summary>接触面 <c>.contact.json</c> — 読み込みとソースクリップからの組み立て。</summary>
public sealed class VfContact
{
    public string Mode = "";
    public double OutCm = 4;
    /// <summary>
    /// L and R lists exist from construction, so indexing either side never misses; other keys from
    /// input are ignored by both loaders.
    /// </summary>
    public Dictionary<string, List<(double a, double b)>> Spans { get; } = new()
    {
        ["L"] = new(), ["R"] = new(),
    };
    /// <summary>緩衝幅 (frames)。<c>.contact.json</c> の <c>fade</c>。</summary>
    public int Fade;
    public double[] SecT = Array.Empty<double>();
    public double[] SecFront = Array.Empty<double>();
    public double[] SecBack = Array.Empty<double>();
    public double[] SecLeft = Array.Empty<double>();
    public double[] SecRight = Array.Empty<double>();
    public double TorsoLen;

    public static VfContact Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        // Missing keys fall back to mode "", out_cm 4 and fade 0, whereas FromSpans defaults fade
        // to 6.
        var c = new VfContact
        {
            Mode = root.TryGetProperty("mode", out var m) ? m.GetString() ?? "" : "",
            OutCm = root.TryGetProperty("out_cm", out var o) ? o.GetDouble() : 4,
            Fade = root.TryGetProperty("fade", out var fd) ? fd.GetInt32() : 0,
        };
        foreach (var body in new[] { "L", "R" })
            if (root.TryGetProperty(body, out var arr))
                foreach (var e in arr.EnumerateArray())
                    c.Spans[body].Add((e[0].GetDouble(), e[1].GetDouble()));

        // torso の相対パスは contact のディレクトリ基準
        var tp = root.GetProperty("torso").GetString()!;
        if (!Path.IsPathRooted(tp))
            tp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, tp);
        c.SetTorso(File.ReadAllText(tp));
        return c;
    }

    /// <summary>ソースクリップから組み立て — <c>.contact.json</c> と同じ項目。</summary>
    public static VfContact FromSpans(
        IReadOnlyDictionary<string, List<(double a, double b)>> spans,
        string torsoJson, string mode = "arm", double outCm = 4, int fade = 6)
    {
        var c = new VfContact { Mode = mode, OutCm = outCm, Fade = fade };
        foreach (var body in new[] { "L", "R" })
            if (spans.TryGetValue(body, out var s)) c.Spans[body].AddRange(s);
        c.SetTorso(torsoJson);
        return c;
    }

    private void SetTorso(string torsoJson)
    {
        using var doc = JsonDocument.Parse(torsoJson);
        // Every section must carry t, front, back, left and right; the five arrays stay parallel,
        // index i describing section i.
        var secs = doc.RootElement.GetProperty("sections").EnumerateArray().ToArray();
        SecT = secs.Select(s => s.GetProperty("t").GetDouble()).ToArray();
        SecFront = secs.Select(s => s.GetProperty("front").GetDouble()).ToArray();
        SecBack = secs.Select(s => s.GetProperty("back").GetDouble()).ToArray();
        SecLeft = secs.Select(s => s.GetProperty("left").GetDouble()).ToArray();
        SecRight = secs.Select(s => s.GetProperty("right").GetDouble()).ToArray();
        TorsoLen = doc.RootElement.GetProperty("torso_len").GetDouble();
    }
}
