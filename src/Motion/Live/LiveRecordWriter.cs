/*
 * Writes JSON-lines records: one header object, then one object per frame, with numbers rounded to
 * six decimals. Static helpers build the same lines as strings, so callers can write them later
 * through WriteRaw. Each frame is serialised into an in-memory buffer by a reused Utf8JsonWriter.
 * Flush then copies that buffer to the file as one text line and resets the writer for the next
 * object.
 */
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace NorroRia.Motion.Live;

/// <summary>
/// ライブ記録（1 行 1 JSON）の書き出し。数値は小数 6 桁に丸めて出す。
/// </summary>
public sealed class LiveRecordWriter : IDisposable
{
    private readonly StreamWriter _w;
    private readonly Utf8JsonWriter _j;
    private readonly MemoryStream _buf = new();

    public string Path { get; }
    public int Frames { get; private set; }

    public LiveRecordWriter(string path, double fps, int width, int height, string source,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Overwrites any existing file and writes UTF-8 without a byte-order mark.
        _w = new StreamWriter(path, false, new UTF8Encoding(false), 65536);
        _j = NewJson(_buf);
        WriteHeader(_j, fps, width, height, source, extra);
        Flush();
    }

    /// <summary>
    /// Opens the file without writing a header; OpenRaw uses this constructor.
    /// </summary>
    private LiveRecordWriter(string path)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        _w = new StreamWriter(path, false, new UTF8Encoding(false), 65536);
        _j = NewJson(_buf);
    }

    /// <summary>ヘッダを書かずに開く（行は <see cref="WriteRaw"/> でそのまま書く）。</summary>
    public static LiveRecordWriter OpenRaw(string path) => new(path);

    private static Utf8JsonWriter NewJson(Stream s) =>
        new(s, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    private static void WriteHeader(Utf8JsonWriter j, double fps, int width, int height, string source,
        IReadOnlyDictionary<string, string>? extra)
    {
        j.WriteStartObject();
        j.WriteString("schema", "atoi-live-1");
        j.WriteNumber("fps", fps);
        j.WriteNumber("width", width);
        j.WriteNumber("height", height);
        j.WriteString("source", source);
        if (extra != null) foreach (var (k, v) in extra) j.WriteString(k, v);
        j.WriteEndObject();
    }

    /// <summary>ヘッダ行を文字列で返す。</summary>
    public static string HeaderLine(double fps, int width, int height, string source,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        using var ms = new MemoryStream();
        using (var j = NewJson(ms)) WriteHeader(j, fps, width, height, source, extra);
        // GetBuffer can return more bytes than were written, so only Length bytes are decoded. The
        // writer has already been disposed, and so flushed, by this point.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>フレーム行 1 本を文字列で返す。</summary>
    public static string FrameLine(LiveFrame f, IReadOnlyDictionary<string, double>? ms = null)
    {
        using var buf = new MemoryStream();
        using (var j = NewJson(buf)) WriteFrame(j, f, ms);
        return Encoding.UTF8.GetString(buf.GetBuffer(), 0, (int)buf.Length);
    }

    /// <summary>組み立て済みの行をそのまま 1 行書く。</summary>
    public void WriteRaw(string line)
    {
        _w.Write(line);
        _w.Write('\n');
        // Frames counts every raw line, so a header or mark line written this way is counted too.
        Frames++;
    }

    /// <summary>記録時と同じ 6 桁丸めを掛けたフレームを返す。</summary>
    public static LiveFrame AsRecorded(LiveFrame f)
    {
        // Applies the same rounding and per-point truncation as WriteFrame: pose image 3
        // components, hand image 2, world 3. The copy therefore holds the numbers that are written
        // to file; ms timings are not part of the frame.
        var g = new LiveFrame { T = R6(f.T) };
        if (f.HasPose)
        {
            g.Image = R6(f.Image, 3);
            g.Vis = f.Vis.Select(R6).ToArray();
            g.World = R6(f.World, 3);
        }

        foreach (var (name, (image, world)) in f.Hands) g.Hands[name] = (R6(image, 2), R6(world, 3));

        // Face data is kept only when both blend and matrix exist, the same rule WriteFrame uses.
        if (f.Blend != null && f.FaceMatrix != null)
        {
            g.Blend = f.Blend.ToDictionary(kv => kv.Key, kv => R6(kv.Value));
            g.FaceMatrix = f.FaceMatrix.Select(R6).ToArray();
        }

        // Gravity is copied only when it has exactly three components, matching WriteFrame.
        if (f.Gravity is { Length: 3 } gv)
            g.Gravity = gv.Select(R6).ToArray();
        return g;
    }

    private static void Arr(Utf8JsonWriter j, double[] v)
    {
        j.WriteStartArray();
        foreach (var x in v) j.WriteNumberValue(R6(x));
        j.WriteEndArray();
    }

    private static void Arr2(Utf8JsonWriter j, double[][] v, int n)
    {
        j.WriteStartArray();
        foreach (var p in v)
        {
            j.WriteStartArray();
            // Writes at most n components; a shorter point is written at its own length.
            for (var i = 0; i < n && i < p.Length; i++) j.WriteNumberValue(R6(p[i]));
            j.WriteEndArray();
        }

        j.WriteEndArray();
    }

    /// <summary>有限値は小数 6 桁に丸め、非有限値は 0 にする。</summary>
    private static double R6(double v) => double.IsFinite(v) ? Math.Round(v, 6) : 0;

    /// <summary>各点の先頭 n 成分だけを残して丸める。</summary>
    private static double[][] R6(double[][] v, int n) =>
        v.Select(p => p.Take(n).Select(R6).ToArray()).ToArray();

    /// <summary>フレーム 1 行を書き、行数を数える。</summary>
    public void Write(LiveFrame f, IReadOnlyDictionary<string, double>? ms = null)
    {
        WriteFrame(_j, f, ms);
        Flush();
        Frames++;
    }

    /// <summary>pose・face は無ければ null、hands は有る側だけ、gravity・ms は有る時だけ出す。</summary>
    private static void WriteFrame(Utf8JsonWriter j, LiveFrame f, IReadOnlyDictionary<string, double>? ms)
    {
        j.WriteStartObject();
        // Pose and face are written as null when absent, so every line has those keys. Hands is
        // always an object, possibly empty.
        j.WriteNumber("t", R6(f.T));
        if (f.HasPose)
        {
            j.WriteStartObject("pose");
            j.WritePropertyName("image");
            Arr2(j, f.Image, 3);
            j.WritePropertyName("vis");
            Arr(j, f.Vis);
            j.WritePropertyName("world");
            Arr2(j, f.World, 3);
            j.WriteEndObject();
        }
        else j.WriteNull("pose");

        j.WriteStartObject("hands");
        // Only the keys "L" and "R" are written, in that order; any other hand name in f.Hands is
        // skipped.
        foreach (var side in new[] { "L", "R" })
            if (f.Hands.TryGetValue(side, out var h))
            {
                j.WriteStartObject(side);
                j.WritePropertyName("image");
                Arr2(j, h.Item1, 2);
                j.WritePropertyName("world");
                Arr2(j, h.Item2, 3);
                j.WriteEndObject();
            }

        j.WriteEndObject();

        if (f.Blend != null && f.FaceMatrix != null)
        {
            j.WriteStartObject("face");
            j.WriteStartObject("blend");
            foreach (var (k, v) in f.Blend) j.WriteNumber(k, R6(v));
            j.WriteEndObject();
            j.WritePropertyName("matrix");
            Arr(j, f.FaceMatrix);
            j.WriteEndObject();
        }
        else j.WriteNull("face");

        if (f.Gravity is { Length: 3 } g)
        {
            j.WritePropertyName("gravity");
            Arr(j, g);
        }

        if (ms != null)
        {
            j.WriteStartObject("ms");
            // Timings keep three decimals, and non-finite entries are left out entirely.
            foreach (var (k, v) in ms) if (double.IsFinite(v)) j.WriteNumber(k, Math.Round(v, 3));
            j.WriteEndObject();
        }

        j.WriteEndObject();
    }

    private void Flush()
    {
        _j.Flush();
        // Decodes the buffered bytes as one line. Reset then clears the writer's state, so the
        // next frame can be written as a fresh top-level object.
        _w.Write(Encoding.UTF8.GetString(_buf.GetBuffer(), 0, (int)_buf.Length));
        _w.Write('\n');
        _buf.SetLength(0);
        _j.Reset(_buf);
    }

    /// <summary>
    /// Lines still held in the StreamWriter's 64 KiB buffer reach the file only when it is flushed
    /// here.
    /// </summary>
    public void Dispose() { _j.Dispose(); _w.Dispose(); }

    /// <summary>
    /// 上半身の回転差分 1 行。キーは序数順に並べる。
    /// </summary>
    public static string DeltasLine(double t, bool lost, IReadOnlyDictionary<string, double[]> dd)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        // Built by hand with round-trip ("R") invariant-culture numbers, which are not rounded.
        // Ordinal key order keeps lines comparable. For example, t=0.5, lost false and
        // {"b":[1,0,0,0]} give {"t":0.5,"lost":false,"q":{"b":[1,0,0,0]}}.
        sb.Append("{\"t\":").Append(t.ToString("R", ci)).Append(",\"lost\":").Append(lost ? "true" : "false")
            .Append(",\"q\":{");
        var first = true;
        foreach (var k in dd.Keys.OrderBy(x => x, StringComparer.Ordinal))
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(k).Append("\":[");
            var q = dd[k];
            for (var i = 0; i < q.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(q[i].ToString("R", ci));
            }

            sb.Append(']');
        }

        return sb.Append("}}").ToString();
    }
}
