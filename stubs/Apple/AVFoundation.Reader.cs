/*
 * Stands in for Apple's AVFoundation asset tracks and asset reader (AVFoundation namespace),
 * handing the work to Debian's ffmpeg: ffprobe gives a movie's tracks (size, nominal frame rate,
 * the display rotation as a preferred transform); a track output decodes its video track from the
 * reader's start time into BGRA pixel buffers as asked, unrotated, each timed from the start at the
 * nominal frame rate; an audio mix output decodes every audio track mixed into the PCM its
 * settings ask for, handed on in blocks of 4096 frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AudioToolbox;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace AVFoundation;

public class AVAssetTrack : NSObject
{
    AVAssetTrack(string mediaType, int index) { MediaType = mediaType; Index = index; }

    public string MediaType { get; }
    /// <summary>The track's number among the tracks of its kind (ffmpeg's v:N or a:N).</summary>
    internal int Index { get; }
    public CGSize NaturalSize { get; private set; }
    public float NominalFrameRate { get; private set; }
    public CGAffineTransform PreferredTransform { get; private set; } = new(1, 0, 0, 1, 0, 0);

    internal static AVAssetTrack[] Probe(AVAsset asset, string mediaType)
    {
        var kind = mediaType switch { "vide" => "video", "soun" => "audio", _ => null };
        if (kind is null) return Array.Empty<AVAssetTrack>();
        string text;
        try
        {
            if (Ffmpeg.Run("ffprobe", new[] { "-v", "error", "-show_entries", "stream=codec_type,width,height,avg_frame_rate,r_frame_rate:stream_side_data=rotation", "-of", "json", asset.FilePath }, out text) != 0)
                return Array.Empty<AVAssetTrack>();
        }
        catch (System.ComponentModel.Win32Exception) { return Array.Empty<AVAssetTrack>(); }
        var tracks = new List<AVAssetTrack>();
        foreach (var st in JsonNode.Parse(text)?["streams"]?.AsArray() ?? new JsonArray())
        {
            if ((string?)st?["codec_type"] != kind) continue;
            var t = new AVAssetTrack(mediaType, tracks.Count);
            if (kind == "video")
            {
                t.NaturalSize = new CGSize((double?)st!["width"] ?? 0, (double?)st["height"] ?? 0);
                t.NominalFrameRate = (float)(Rate((string?)st["avg_frame_rate"]) ?? Rate((string?)st["r_frame_rate"]) ?? 0);
                // ffprobe gives the turn counterclockwise; the transform turns clockwise.
                var rotation = st["side_data_list"]?.AsArray().Select(d => (double?)d?["rotation"]).FirstOrDefault(r => r != null) ?? 0;
                var a = -rotation * Math.PI / 180;
                double cos = Math.Round(Math.Cos(a), 12), sin = Math.Round(Math.Sin(a), 12);
                t.PreferredTransform = new CGAffineTransform((NFloat)cos, (NFloat)sin, (NFloat)(-sin), (NFloat)cos, 0, 0);
            }
            tracks.Add(t);
        }
        return tracks.ToArray();
    }

    static double? Rate(string? fraction)
    {
        var p = fraction?.Split('/');
        if (p is not { Length: 2 } || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || n <= 0 || d <= 0) return null;
        return n / d;
    }
}

public class AVVideoSettingsUncompressed
{
    public CVPixelFormatType? PixelFormatType { get; set; }
}

public enum AVAssetReaderStatus : long
{
    Unknown,
    Reading,
    Completed,
    Failed,
    Cancelled,
}

public abstract class AVAssetReaderOutput : NSObject
{
    protected Process? Decoder;

    /// <summary>
    /// This value is only stored and no output reads it, whereas in AVFoundation a value of false
    /// lets an output hand on buffers without copying their sample data.
    /// </summary>
    public bool AlwaysCopiesSampleData { get; set; } = true;

    /// <summary>Starts decoding; the error text, or null.</summary>
    internal abstract string? Start(string path, CMTimeRange range);

    public abstract CMSampleBuffer? CopyNextSampleBuffer();

    internal void Stop()
    {
        try { if (Decoder is { HasExited: false }) Decoder.Kill(); } catch (InvalidOperationException) { }
    }

    protected Process Run(IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        return p;
    }

    protected static IEnumerable<string> Range(CMTimeRange range)
    {
        // Only the start is passed on, as a seek. The range's duration is ignored, so decoding
        // runs to the end of the file, whereas AVFoundation's reader stops at the end of its time
        // range.
        var start = range.Start.Seconds;
        if (double.IsFinite(start) && start > 0) yield return "-ss"; else yield break;
        yield return start.ToString(CultureInfo.InvariantCulture);
    }

    protected static bool ReadFully(Stream s, byte[] buffer)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            int n = s.Read(buffer, got, buffer.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        Stop();
        if (disposing) Decoder?.Dispose();
        base.Dispose(disposing);
    }
}

public class AVAssetReaderTrackOutput : AVAssetReaderOutput
{
    readonly AVAssetTrack _track;
    readonly int _w, _h;
    double _start;
    long _frames;
    byte[] _frame = Array.Empty<byte>();

    AVAssetReaderTrackOutput(AVAssetTrack track)
    {
        _track = track;
        _w = (int)Math.Round((double)track.NaturalSize.Width);
        _h = (int)Math.Round((double)track.NaturalSize.Height);
    }

    /// <summary>Decodes to 32-bit BGRA, the one pixel format the stand-in gives.</summary>
    public static AVAssetReaderTrackOutput Create(AVAssetTrack track, AVVideoSettingsUncompressed? settings) => new(track);

    internal override string? Start(string path, CMTimeRange range)
    {
        if (_track.MediaType != "vide" || _w <= 0 || _h <= 0) return "not a video track";
        _start = double.IsFinite(range.Start.Seconds) ? Math.Max(0, range.Start.Seconds) : 0;
        _frame = new byte[_w * _h * 4];
        var args = new List<string> { "-v", "error", "-noautorotate" };
        args.AddRange(Range(range));
        args.AddRange(new[] { "-i", path, "-map", "0:v:" + _track.Index, "-f", "rawvideo", "-pix_fmt", "bgra", "-fps_mode", "passthrough", "-" });
        Decoder = Run(args);
        return null;
    }

    public override CMSampleBuffer? CopyNextSampleBuffer()
    {
        if (Decoder is null || !ReadFully(Decoder.StandardOutput.BaseStream, _frame)) return null;
        var pixels = new CVPixelBuffer(_w, _h, CVPixelFormatType.CV32BGRA);
        Marshal.Copy(_frame, 0, pixels.BaseAddress, _frame.Length);
        // Times come from a frame count, not from the stream. At 25 fps from a start of 2 s, the
        // fourth buffer is stamped 2 + 3/25 = 2.12 s (time scale 600). AVFoundation gives each
        // frame its own presentation time, so the two differ on a variable-rate track.
        var rate = _track.NominalFrameRate > 0 ? _track.NominalFrameRate : 30;
        return new CMSampleBuffer(pixels, CMTime.FromSeconds(_start + _frames++ / (double)rate, 600));
    }
}

public class AVAssetReaderAudioMixOutput : AVAssetReaderOutput
{
    const int BlockFrames = 4096;
    readonly AVAssetTrack[] _tracks;
    readonly AudioSettings _settings;
    int _bytesPerFrame;
    double _start;
    long _frames;

    AVAssetReaderAudioMixOutput(AVAssetTrack[] tracks, AudioSettings settings) { _tracks = tracks; _settings = settings; }

    public static AVAssetReaderAudioMixOutput Create(AVAssetTrack[] audioTracks, AudioSettings audioSettings) => new(audioTracks, audioSettings);

    internal override string? Start(string path, CMTimeRange range)
    {
        if (_tracks.Length == 0) return "no audio track";
        if (_settings.Format is { } f && f != AudioFormatType.LinearPCM) return "the mix output gives linear PCM only";
        bool isFloat = _settings.LinearPcmFloat == true;
        int bits = _settings.LinearPcmBitDepth ?? (isFloat ? 32 : 16);
        string? sample = (isFloat, bits) switch { (true, 32) => "f32", (true, 64) => "f64", (false, 16) => "s16", (false, 32) => "s32", _ => null };
        if (sample is null) return $"no PCM of {bits} bits" + (isFloat ? " float" : "");
        sample += _settings.LinearPcmBigEndian == true ? "be" : "le";
        int channels = _settings.NumberChannels ?? 2;
        _bytesPerFrame = channels * bits / 8;
        _start = double.IsFinite(range.Start.Seconds) ? Math.Max(0, range.Start.Seconds) : 0;
        var args = new List<string> { "-v", "error" };
        args.AddRange(Range(range));
        args.AddRange(new[] { "-i", path });
        if (_tracks.Length == 1) args.AddRange(new[] { "-map", "0:a:" + _tracks[0].Index });
        else args.AddRange(new[]
        {
            "-filter_complex", string.Concat(_tracks.Select(t => $"[0:a:{t.Index}]")) + $"amix=inputs={_tracks.Length}:normalize=0[mix]", "-map", "[mix]",
        });
        args.AddRange(new[] { "-ac", channels.ToString(CultureInfo.InvariantCulture), "-f", sample, "-acodec", "pcm_" + sample, "-" });
        if (_settings.SampleRate is { } rate) args.InsertRange(args.Count - 5, new[] { "-ar", rate.ToString(CultureInfo.InvariantCulture) });
        Decoder = Run(args);
        return null;
    }

    /// <summary>The next block of interleaved frames; a short block at the end.</summary>
    public override CMSampleBuffer? CopyNextSampleBuffer()
    {
        if (Decoder is null) return null;
        var block = new byte[BlockFrames * _bytesPerFrame];
        var s = Decoder.StandardOutput.BaseStream;
        int got = 0;
        while (got < block.Length)
        {
            int n = s.Read(block, got, block.Length - got);
            if (n <= 0) break;
            got += n;
        }
        got -= got % _bytesPerFrame;
        if (got == 0) return null;
        var rate = _settings.SampleRate ?? 44100;
        var time = CMTime.FromSeconds(_start + _frames / rate, (int)rate);
        _frames += got / _bytesPerFrame;
        return new CMSampleBuffer(new CMBlockBuffer(block[..got]), time, null, true);
    }
}

public class AVAssetReader : NSObject
{
    readonly AVAsset _asset;
    readonly List<AVAssetReaderOutput> _outputs = new();

    AVAssetReader(AVAsset asset) => _asset = asset;

    /// <summary>A reader of a file that exists; null and an error for one that does not.</summary>
    public static AVAssetReader? FromAsset(AVAsset asset, out NSError? error)
    {
        if (!File.Exists(asset.FilePath))
        {
            error = new NSError("AVFoundationErrorDomain", -11829, "Cannot Open: " + Path.GetFileName(asset.FilePath));
            return null;
        }
        error = null;
        return new AVAssetReader(asset);
    }

    public CMTimeRange TimeRange { get; set; } = new() { Start = CMTime.Zero, Duration = CMTime.PositiveInfinity };
    public AVAssetReaderStatus Status { get; private set; }
    public NSError? Error { get; private set; }

    public void AddOutput(AVAssetReaderOutput output) => _outputs.Add(output);

    public bool StartReading()
    {
        if (Status != AVAssetReaderStatus.Unknown) return false;
        foreach (var output in _outputs)
        {
            string? why;
            try { why = output.Start(_asset.FilePath, TimeRange); }
            catch (System.ComponentModel.Win32Exception) { why = "ffmpeg が無い（Debian の ffmpeg を入れる）"; }
            if (why is null) continue;
            Status = AVAssetReaderStatus.Failed;
            Error = new NSError("AVFoundationErrorDomain", -11800, why);
            CancelReading();
            Status = AVAssetReaderStatus.Failed;
            return false;
        }
        // Status stays Reading after every output has run dry, because nothing here sets
        // Completed, whereas AVFoundation's reader turns Completed once all samples are read.
        Status = AVAssetReaderStatus.Reading;
        return true;
    }

    public void CancelReading()
    {
        foreach (var output in _outputs) output.Stop();
        Status = AVAssetReaderStatus.Cancelled;
    }
}
