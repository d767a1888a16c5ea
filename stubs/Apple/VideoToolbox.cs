/*
 * Stands in for Apple's VideoToolbox compression session (VideoToolbox namespace), handing the
 * H.264 encoding to Debian's ffmpeg (libx264): BGRA frames go into an ffmpeg process that writes
 * FLV to its output, and a reader thread takes that apart into the format description (SPS and
 * PPS) and one sample buffer of length-prefixed NAL units per frame, handed to the output callback
 * with the frame's own time. Frames are never reordered; a forced key frame restarts the encoder,
 * whose first frame is always one. Without ffmpeg, Create gives no session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using AVFoundation;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace VideoToolbox;

/// <summary>
/// Status codes, profile levels and compression properties here are a small subset of
/// VideoToolbox's own, only those this ffmpeg-backed session reads or returns.
/// </summary>
public enum VTStatus
{
    Ok = 0,
    Parameter = -12902,
    InvalidSession = -12903,
    EncoderMalfunction = -12911,
}

[Flags]
public enum VTEncodeInfoFlags : uint
{
    Asynchronous = 1,
    FrameDropped = 2,
}

public enum VTProfileLevel
{
    H264BaselineAutoLevel,
    H264MainAutoLevel,
    H264HighAutoLevel,
}

public class VTCompressionProperties
{
    public bool? RealTime { get; set; }
    public VTProfileLevel? ProfileLevel { get; set; }
    public int? AverageBitRate { get; set; }
    public double? ExpectedFrameRate { get; set; }
    public int? MaxKeyFrameInterval { get; set; }
    public bool? AllowFrameReordering { get; set; }
}

public class VTEncodeFrameOptions
{
    public bool? ForceKeyFrame { get; set; }

    public NSDictionary Dictionary => new FrameOptions(ForceKeyFrame == true);
}

sealed class FrameOptions : NSDictionary
{
    internal FrameOptions(bool forceKeyFrame) => ForceKeyFrame = forceKeyFrame;
    internal bool ForceKeyFrame { get; }
}

public class VTCompressionSession : NSObject
{
    public delegate void VTCompressionOutputCallback(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer? buffer);

    readonly int _w, _h;
    readonly VTCompressionOutputCallback _output;
    readonly Queue<(CMTime Pts, IntPtr Source)> _pending = new();
    VTCompressionProperties _props = new();
    CMVideoFormatDescription? _format;
    Process? _ffmpeg;
    Thread? _reader;
    int _framesIn;
    bool _invalid;

    VTCompressionSession(int width, int height, VTCompressionOutputCallback output)
    {
        _w = width;
        _h = height;
        _output = output;
    }

    public static VTCompressionSession? Create(int width, int height, CMVideoCodecType codecType, VTCompressionOutputCallback compressionOutputCallback)
    {
        if (width <= 0 || height <= 0 || codecType != CMVideoCodecType.H264) return null;
        try
        {
            if (Ffmpeg.Run("ffmpeg", new[] { "-version" }, out _) != 0) return null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
        return new VTCompressionSession(width, height, compressionOutputCallback);
    }

    public VTStatus SetCompressionProperties(VTCompressionProperties options)
    {
        if (_invalid) return VTStatus.InvalidSession;
        // The properties are only read when ffmpeg next starts, so a change waits for the next
        // forced key frame or CompleteFrames, unlike VideoToolbox, where a property such as the
        // average bit rate applies to the running session.
        _props = options;
        return VTStatus.Ok;
    }

    /// <summary>
    /// Does no work in this stub; VideoToolbox uses this call to let the encoder allocate its
    /// resources before the first frame.
    /// </summary>
    public VTStatus PrepareToEncodeFrames() => _invalid ? VTStatus.InvalidSession : VTStatus.Ok;

    public VTStatus EncodeFrame(CVImageBuffer imageBuffer, CMTime presentationTimestamp, CMTime duration, NSDictionary? frameProperties, IntPtr sourceFrame, out VTEncodeInfoFlags infoFlags)
    {
        infoFlags = VTEncodeInfoFlags.Asynchronous;
        if (_invalid) return VTStatus.InvalidSession;
        // Only BGRA buffers of exactly the session's size are taken; VideoToolbox also accepts
        // other pixel formats.
        if (imageBuffer is not CVPixelBuffer { PixelFormatType: CVPixelFormatType.CV32BGRA } frame || frame.Width != _w || frame.Height != _h)
            return VTStatus.Parameter;
        if (frameProperties is FrameOptions { ForceKeyFrame: true } && _framesIn > 0) CompleteFrames(CMTime.Invalid);
        try
        {
            if (_ffmpeg is null) Start();
            lock (_pending) _pending.Enqueue((presentationTimestamp, sourceFrame));
            var stdin = _ffmpeg!.StandardInput.BaseStream;
            unsafe
            {
                var all = new ReadOnlySpan<byte>((void*)frame.BaseAddress, (int)(frame.BytesPerRow * frame.Height));
                for (int y = 0; y < _h; y++) stdin.Write(all.Slice((int)(y * frame.BytesPerRow), _w * 4));
            }
            stdin.Flush();
            _framesIn++;
            return VTStatus.Ok;
        }
        catch (IOException)
        {
            return VTStatus.EncoderMalfunction;
        }
    }

    /// <summary>Ends the encoder's input and waits until every frame given has come out.</summary>
    public VTStatus CompleteFrames(CMTime completeUntilPresentationTimeStamp)
    {
        // The timestamp argument is ignored and every pending frame is flushed, whereas
        // VideoToolbox completes only frames up to that timestamp; the ffmpeg process ends too, so
        // the next EncodeFrame starts a new one.
        if (_invalid) return VTStatus.InvalidSession;
        if (_ffmpeg is null) return VTStatus.Ok;
        try { _ffmpeg.StandardInput.Close(); } catch (IOException) { }
        _reader!.Join();
        _ffmpeg.WaitForExit();
        _ffmpeg.Dispose();
        _ffmpeg = null;
        _framesIn = 0;
        return VTStatus.Ok;
    }

    public void Invalidate()
    {
        if (_invalid) return;
        _invalid = true;
        try { if (_ffmpeg is { HasExited: false }) _ffmpeg.Kill(); } catch (InvalidOperationException) { }
        _reader?.Join();
        _ffmpeg?.Dispose();
        _ffmpeg = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Invalidate();
        base.Dispose(disposing);
    }

    void Start()
    {
        string Num(double v) => v.ToString(CultureInfo.InvariantCulture);
        var args = new List<string>
        {
            "-v", "error", "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{_w}x{_h}",
            "-r", Num(_props.ExpectedFrameRate ?? 30), "-i", "-",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-profile:v", _props.ProfileLevel switch
            {
                VTProfileLevel.H264BaselineAutoLevel => "baseline",
                VTProfileLevel.H264HighAutoLevel => "high",
                _ => "main",
            },
        };
        if (_props.RealTime == true) args.AddRange(new[] { "-tune", "zerolatency" });
        if (_props.AllowFrameReordering == false) args.AddRange(new[] { "-bf", "0" });
        if (_props.AverageBitRate is { } br) args.AddRange(new[] { "-b:v", Num(br) });
        if (_props.MaxKeyFrameInterval is { } g) args.AddRange(new[] { "-g", Num(g) });
        args.AddRange(new[] { "-fps_mode", "passthrough", "-flush_packets", "1", "-f", "flv", "-" });
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        _ffmpeg = p;
        _reader = new Thread(() => ReadFlv(p)) { IsBackground = true, Name = "VTCompressionSession" };
        _reader.Start();
    }

    /// <summary>Takes the FLV apart: the AVC sequence header gives the format, each AVC frame one sample.</summary>
    void ReadFlv(Process p)
    {
        var s = p.StandardOutput.BaseStream;
        var head = new byte[13];
        if (ReadFully(s, head, 13))
        {
            var tag = new byte[11];
            while (ReadFully(s, tag, 11))
            {
                int size = (tag[1] << 16) | (tag[2] << 8) | tag[3];
                var data = new byte[size + 4];
                if (!ReadFully(s, data, size + 4)) break;
                if (tag[0] != 9 || size < 5 || (data[0] & 0x0F) != 7) continue;
                if (data[1] == 0) _format = ParseAvcC(data.AsSpan(5, size - 5)) ?? _format;
                else if (data[1] == 1) Emit(VTStatus.Ok, data.AsSpan(5, size - 5).ToArray(), (data[0] >> 4) == 1);
            }
        }
        // What the encoder never gave back failed.
        while (true)
        {
            lock (_pending) if (_pending.Count == 0) break;
            Emit(VTStatus.EncoderMalfunction, null, false);
        }
    }

    void Emit(VTStatus status, byte[]? nals, bool key)
    {
        (CMTime Pts, IntPtr Source) frame;
        lock (_pending)
        {
            if (_pending.Count == 0) return;
            frame = _pending.Dequeue();
        }
        var buffer = nals is null ? null : new CMSampleBuffer(new CMBlockBuffer(nals), frame.Pts, _format, key);
        _output(frame.Source, status, VTEncodeInfoFlags.Asynchronous, buffer);
    }

    static CMVideoFormatDescription? ParseAvcC(ReadOnlySpan<byte> c)
    {
        if (c.Length < 7) return null;
        int nalLength = (c[4] & 3) + 1, at = 5;
        var sets = new List<byte[]>();
        for (int kind = 0; kind < 2; kind++)
        {
            if (at >= c.Length) return null;
            int count = kind == 0 ? c[at] & 0x1F : c[at];
            at++;
            for (int i = 0; i < count; i++)
            {
                if (at + 2 > c.Length) return null;
                int len = (c[at] << 8) | c[at + 1];
                at += 2;
                if (at + len > c.Length) return null;
                sets.Add(c.Slice(at, len).ToArray());
                at += len;
            }
        }
        return new CMVideoFormatDescription(sets.ToArray(), nalLength);
    }

    static bool ReadFully(Stream s, byte[] buffer, int count)
    {
        int got = 0;
        while (got < count)
        {
            int n = s.Read(buffer, got, count - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }
}
