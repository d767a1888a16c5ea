/*
 * Loads a live recording: a JSON header line, then one frame or preparation mark per line. A
 * single LivePrepFeed sees every mark and frame in file order. It decides which frames enter
 * Frames, and when a mark completes a calibration, its frames are appended and the end position is
 * stored. During playback, BeforeStep uses that position to start and stop the solver's prep
 * calibration at the matching frame indices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorroRia.Motion.Live;

/// <summary>
/// 記録済みライブ JSONL（先頭行がヘッダ、以降 1 行 1 コマか準備マーク）。TS LiveRecording と同値。
/// </summary>
public sealed class LiveRecording
{
    /// <summary>
    /// Fps, Width, Height and Source come straight from the header.
    /// </summary>
    public double Fps;
    public int Width, Height;
    public string Source = "";
    /// <summary>記録に書かれていた 4 係数（カンマ区切り）。無い・壊れていたら null。</summary>
    public double[]? Intrinsics;
    public List<LiveFrame> Frames { get; } = new();

    /// <summary>リズム準備の校正記録の末尾位置（Frames に入ったコマ数）。-1＝準備無し。</summary>
    public int PrepCalibEnd = -1;
    /// <summary>リズム準備の校正記録の先頭位置（Frames に入ったコマ数）。</summary>
    private int prepCalibStart;
    /// <summary>準備区間中に読んだ全コマ。</summary>
    public List<LiveFrame> PrepFrames { get; } = new();
    /// <summary>
    /// Mark lines in file order, kept verbatim.
    /// </summary>
    public List<string> PrepMarks { get; } = new();

    /// <summary>再生ループで各コマの前に呼ぶ差し込み（準備の校正区間を自動で回す）。i はコマ番号。</summary>
    public void BeforeStep(LiveSolver s, int i)
    {
        if (PrepCalibEnd < 0) return;
        // If the calibration holds no frames, both calls happen at the same frame, begin first.
        if (i == prepCalibStart) s.BeginPrepCalib();
        if (i == PrepCalibEnd) s.EndPrepCalib();
    }

    public static LiveRecording Load(string path)
    {
        var r = new LiveRecording();
        using var rd = new StreamReader(path);
        // An empty file or a wrong schema throws FormatException; a missing fps, width or height
        // throws from GetProperty.
        var headLine = rd.ReadLine() ?? throw new FormatException("空のファイル");
        using var headDoc = JsonDocument.Parse(headLine);
        var head = headDoc.RootElement;
        if (head.GetProperty("schema").GetString() != "atoi-live-1") throw new FormatException("atoi-live-1 ではない");
        r.Fps = head.GetProperty("fps").GetDouble();
        r.Width = head.GetProperty("width").GetInt32();
        r.Height = head.GetProperty("height").GetInt32();
        r.Source = head.TryGetProperty("source", out var srcEl) ? srcEl.GetString() ?? "" : "";
        // Accepted only as a string of exactly four comma parts that all parse with the invariant
        // culture; anything else leaves Intrinsics null.
        if (head.TryGetProperty("intrinsics", out var kEl) && kEl.ValueKind == JsonValueKind.String)
        {
            var k = kEl.GetString()!.Split(',');
            if (k != null && k.Length == 4 && k.All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                r.Intrinsics = k.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        // One feed for the whole file, so its prep state carries across lines.
        string? line; var prepDriver = new LivePrepFeed();
        while ((line = rd.ReadLine()) != null)
        {
            // Blank lines are skipped.
            if (line.Length == 0) continue;
            if (LivePrep.IsMark(line))   // リズム準備の校正マーク
            {
                r.PrepMarks.Add(line);
                var cal = prepDriver.Mark(line);
                if (cal != null)
                {
                    r.prepCalibStart = r.Frames.Count;
                    r.Frames.AddRange(cal.Frames);
                    // If several calibrations complete, the last one sets PrepCalibEnd.
                    r.PrepCalibEnd = r.Frames.Count;
                }
                continue;
            }
            var f = Parse(line);
            // Frames read during prep are kept here whether or not the feed also passes them to
            // Frames.
            if (prepDriver.InPrep) r.PrepFrames.Add(f);
            if (prepDriver.Frame(f)) r.Frames.Add(f);
        }
        return r;
    }

    private static double[] Vec(JsonElement e) => e.EnumerateArray().Select(v => v.GetDouble()).ToArray();

    /// <summary>
    /// Only t is required; a pose object needs image and vis, with world optional; each hand needs
    /// image and world; a face needs blend and matrix; gravity is optional.
    /// </summary>
    public static LiveFrame Parse(string line)
    {
        // Vec copies values into new arrays, so the frame stays valid after the document is
        // disposed.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        var f = new LiveFrame { T = root.GetProperty("t").GetDouble() };
        if (root.TryGetProperty("pose", out var pose) && pose.ValueKind == JsonValueKind.Object)
        {
            f.Image = pose.GetProperty("image").EnumerateArray().Select(Vec).ToArray();
            f.Vis = Vec(pose.GetProperty("vis"));
            if (pose.TryGetProperty("world", out var w) && w.ValueKind == JsonValueKind.Array)
                f.World = w.EnumerateArray().Select(Vec).ToArray();
        }
        if (root.TryGetProperty("hands", out var h) && h.ValueKind == JsonValueKind.Object)
            foreach (var p in h.EnumerateObject())
                f.Hands[p.Name] = (p.Value.GetProperty("image").EnumerateArray().Select(Vec).ToArray(),
                                   p.Value.GetProperty("world").EnumerateArray().Select(Vec).ToArray());
        if (root.TryGetProperty("face", out var face) && face.ValueKind == JsonValueKind.Object)
        {
            f.Blend = face.GetProperty("blend").EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetDouble());
            f.FaceMatrix = Vec(face.GetProperty("matrix"));
        }
        if (root.TryGetProperty("gravity", out var gArr) && gArr.ValueKind == JsonValueKind.Array)
            f.Gravity = Vec(gArr);
        return f;
    }

    /// <summary>Frames の全コマ → NorroRia.Motion.VideoFit.VfVideo。</summary>
    public NorroRia.Motion.VideoFit.VfVideo ToVfVideo()
    {
        // Exports Frames only; PrepFrames and marks are not included.
        var v = new NorroRia.Motion.VideoFit.VfVideo { Fps = Fps, Width = Width, Height = Height };
        foreach (var f in Frames) v.Frames.Add(f.ToVf());
        return v;
    }
}
