/*
 * Stands in for Apple's AVFoundation assets and asset writer (AVFoundation namespace), handing the
 * work to Debian's ffmpeg: an asset's duration comes from ffprobe (its tracks and the asset
 * reader are in AVFoundation.Reader.cs); the writer pipes BGRA frames into ffmpeg (H.264 Main,
 * yuv420p, at the time scale of the frame times) while PCM samples gather in a side file, and finishing muxes the two into the MP4 with AAC audio. Without ffmpeg,
 * StartWriting fails with an error that says so.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using AudioToolbox;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace AVFoundation;

public class AVAsset : NSObject
{
    readonly string _path;

    AVAsset(string path) => _path = path;

    public static AVAsset FromUrl(NSUrl url) => new(url.Path ?? "");

    internal string FilePath => _path;

    /// <summary>The tracks of one kind ("vide", "soun"), in the container's order (AVFoundation.Reader.cs).</summary>
    public AVAssetTrack[] TracksWithMediaType(string mediaType) => AVAssetTrack.Probe(this, mediaType);

    /// <summary>The container's duration (in milliseconds), or an invalid time when it can't be read.</summary>
    public CMTime Duration
    {
        get
        {
            try
            {
                if (Ffmpeg.Run("ffprobe", new[] { "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", _path }, out var text) == 0
                    && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                    return CMTime.FromSeconds(s, 1000);
            }
            catch (System.ComponentModel.Win32Exception) { }
            return CMTime.Invalid;
        }
    }
}

public enum AVFileTypes
{
    QuickTimeMovie,
    Mpeg4,
    AppleM4v,
}

public enum AVMediaTypes
{
    Video,
    Audio,
}

public static class AVConstants
{
    public static NSString? GetConstant(this AVFileTypes self) => self switch
    {
        AVFileTypes.QuickTimeMovie => new NSString("com.apple.quicktime-movie"),
        AVFileTypes.Mpeg4 => new NSString("public.mpeg-4"),
        AVFileTypes.AppleM4v => new NSString("com.apple.m4v-video"),
        _ => null,
    };

    public static NSString? GetConstant(this AVMediaTypes self) => self switch
    {
        AVMediaTypes.Video => new NSString("vide"),
        AVMediaTypes.Audio => new NSString("soun"),
        _ => null,
    };
}

public enum AVVideoCodec
{
    H264,
    JPEG,
    HEVC,
}

public enum AVVideoProfileLevelH264
{
    BaselineAutoLevel,
    MainAutoLevel,
    HighAutoLevel,
}

public class AVVideoCodecSettings
{
    public int? AverageBitRate { get; set; }
    public AVVideoProfileLevelH264? ProfileLevelH264 { get; set; }
    public int? MaxKeyFrameInterval { get; set; }
}

public class AVVideoSettingsCompressed
{
    public AVVideoCodec? Codec { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public AVVideoCodecSettings? CodecSettings { get; set; }
}

public class AudioSettings
{
    public AudioFormatType? Format { get; set; }
    public double? SampleRate { get; set; }
    public int? NumberChannels { get; set; }
    public int? EncoderBitRate { get; set; }
    public int? LinearPcmBitDepth { get; set; }
    public bool? LinearPcmFloat { get; set; }
    public bool? LinearPcmBigEndian { get; set; }
    public bool? LinearPcmNonInterleaved { get; set; }
}

public enum AVAssetWriterStatus : long
{
    Unknown,
    Writing,
    Completed,
    Failed,
    Cancelled,
}

public class AVAssetWriterInput : NSObject
{
    AVAssetWriterInput(string mediaType, AVVideoSettingsCompressed? video, AudioSettings? audio)
    {
        MediaType = mediaType;
        Video = video;
        Audio = audio;
    }

    public static AVAssetWriterInput Create(NSString mediaType, AVVideoSettingsCompressed outputSettings) => new(mediaType, outputSettings, null);
    public static AVAssetWriterInput Create(NSString mediaType, AudioSettings outputSettings) => new(mediaType, null, outputSettings);

    public string MediaType { get; }
    internal AVVideoSettingsCompressed? Video { get; }
    internal AudioSettings? Audio { get; }
    internal AVAssetWriter? Writer { get; set; }
    internal bool Finished { get; private set; }

    /// <summary>
    /// This value is only stored and nothing here reads it, whereas in AVFoundation it tunes
    /// ReadyForMoreMediaData for live sources.
    /// </summary>
    public bool ExpectsMediaDataInRealTime { get; set; }

    public bool ReadyForMoreMediaData => Writer?.Status == AVAssetWriterStatus.Writing && !Finished;

    public void MarkAsFinished() => Finished = true;

    /// <summary>Takes 16-bit PCM samples (the bytes of the block buffer) for the audio track.</summary>
    public bool AppendSampleBuffer(CMSampleBuffer sampleBuffer)
        => Writer is { } w && Audio != null && !Finished && w.AppendAudio(sampleBuffer.DataBuffer.Data);
}

public class AVAssetWriterInputPixelBufferAdaptor : NSObject
{
    AVAssetWriterInputPixelBufferAdaptor(AVAssetWriterInput input) => AssetWriterInput = input;

    /// <summary>
    /// The attributes are ignored, whereas AVFoundation uses them to describe the pixel buffer pool
    /// the adaptor offers.
    /// </summary>
    public static AVAssetWriterInputPixelBufferAdaptor Create(AVAssetWriterInput input, CVPixelBufferAttributes attributes) => new(input);

    public AVAssetWriterInput AssetWriterInput { get; }

    public bool AppendPixelBufferWithPresentationTime(CVPixelBuffer pixelBuffer, CMTime presentationTime)
        => AssetWriterInput.Writer is { } w && !AssetWriterInput.Finished && w.AppendFrame(AssetWriterInput, pixelBuffer, presentationTime);
}

public class AVAssetWriter : NSObject
{
    readonly string _path;
    readonly List<AVAssetWriterInput> _inputs = new();
    Process? _video;
    FileStream? _audio;
    string? _videoTemp, _audioTemp;
    Task<string>? _videoLog;

    public AVAssetWriter(NSUrl outputUrl, string outputFileType, out NSError? error)
    {
        _path = outputUrl.Path ?? "";
        // Only the type is checked. A QuickTime movie type still gets the MP4 that ffmpeg writes
        // (for video alone, the temporary .video.mp4 moved into place), unlike AVFoundation, which
        // writes the container the type names.
        error = outputFileType is "public.mpeg-4" or "com.apple.m4v-video" or "com.apple.quicktime-movie"
            ? null
            : new NSError("AVFoundationErrorDomain", -11828, "unsupported file type " + outputFileType);
    }

    public AVAssetWriterStatus Status { get; private set; }
    public NSError? Error { get; private set; }

    public bool CanAddInput(AVAssetWriterInput input) => Status == AVAssetWriterStatus.Unknown && input.Writer is null;

    public void AddInput(AVAssetWriterInput input)
    {
        input.Writer = this;
        _inputs.Add(input);
    }

    void Fail(string why)
    {
        Status = AVAssetWriterStatus.Failed;
        Error = new NSError("AVFoundationErrorDomain", -11800, why);
    }

    public bool StartWriting()
    {
        if (Status != AVAssetWriterStatus.Unknown) return false;
        try
        {
            if (Ffmpeg.Run("ffmpeg", new[] { "-version" }, out _) != 0) { Fail("ffmpeg が動かない"); return false; }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Fail("ffmpeg が無い（Debian の ffmpeg を入れる）");
            return false;
        }
        var dir = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        _videoTemp = Path.Combine(dir, "." + Path.GetFileName(_path) + ".video.mp4");
        _audioTemp = Path.Combine(dir, "." + Path.GetFileName(_path) + ".pcm");
        if (_inputs.Exists(i => i.Audio != null)) _audio = File.Create(_audioTemp);
        Status = AVAssetWriterStatus.Writing;
        return true;
    }

    /// <summary>
    /// This does nothing: the start time is ignored and no session is needed before appending,
    /// whereas AVFoundation requires this call first and leaves out samples timed before it.
    /// </summary>
    public void StartSessionAtSourceTime(CMTime startTime) { }

    internal bool AppendFrame(AVAssetWriterInput input, CVPixelBuffer frame, CMTime time)
    {
        if (Status != AVAssetWriterStatus.Writing) return false;
        try
        {
            if (_video is null)
            {
                var v = input.Video ?? new AVVideoSettingsCompressed();
                // Frame times are ignored except that the first frame's time scale becomes
                // ffmpeg's input frame rate. Frames timed in units of 1/30 s give -r 30, and every
                // later frame lasts 1/30 s whatever its presentation time, unlike AVFoundation,
                // which times each frame by its own presentation time.
                var fps = Math.Max(1, time.TimeScale);
                var args = new List<string>
                {
                    "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra",
                    "-s", $"{frame.Width}x{frame.Height}", "-r", fps.ToString(CultureInfo.InvariantCulture), "-i", "-",
                    "-c:v", "libx264", "-profile:v", v.CodecSettings?.ProfileLevelH264 switch
                    {
                        AVVideoProfileLevelH264.BaselineAutoLevel => "baseline",
                        AVVideoProfileLevelH264.HighAutoLevel => "high",
                        _ => "main",
                    },
                    "-pix_fmt", "yuv420p", "-movflags", "+faststart",
                };
                if (v.CodecSettings?.AverageBitRate is { } br) args.AddRange(new[] { "-b:v", br.ToString(CultureInfo.InvariantCulture) });
                if (v.CodecSettings?.MaxKeyFrameInterval is { } g) args.AddRange(new[] { "-g", g.ToString(CultureInfo.InvariantCulture) });
                args.Add(_videoTemp!);
                var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var a in args) psi.ArgumentList.Add(a);
                _video = Process.Start(psi)!;
                _videoLog = _video.StandardError.ReadToEndAsync();
            }
            var stdin = _video.StandardInput.BaseStream;
            unsafe
            {
                var row = new ReadOnlySpan<byte>((void*)frame.BaseAddress, (int)(frame.BytesPerRow * frame.Height));
                for (int y = 0; y < frame.Height; y++)
                    stdin.Write(row.Slice((int)(y * frame.BytesPerRow), (int)frame.Width * 4));
            }
            return true;
        }
        catch (IOException ex)
        {
            Fail("ffmpeg に渡せない：" + ex.Message);
            return false;
        }
    }

    internal bool AppendAudio(byte[] pcm)
    {
        if (Status != AVAssetWriterStatus.Writing || _audio is null) return false;
        // Samples are appended in order, and their times and format are ignored. Finishing reads
        // them as 16-bit little-endian at the settings' rate and channel count (48000 and 2 when
        // unset), unlike AVFoundation, which uses each buffer's own time and format.
        _audio.Write(pcm);
        return true;
    }

    public async Task FinishWritingAsync()
    {
        if (Status != AVAssetWriterStatus.Writing) return;
        try
        {
            _audio?.Dispose();
            if (_video is null) { Fail("フレームが 1 つも無い"); return; }
            _video.StandardInput.Close();
            await _video.WaitForExitAsync();
            var log = _videoLog is null ? "" : await _videoLog;
            if (_video.ExitCode != 0) { Fail("ffmpeg（動画）：" + log.Trim()); return; }
            var audio = _inputs.Find(i => i.Audio != null)?.Audio;
            if (audio is null || _audio is null || new FileInfo(_audioTemp!).Length == 0)
            {
                File.Move(_videoTemp!, _path, true);
            }
            else
            {
                var rate = (audio.SampleRate ?? 48000).ToString(CultureInfo.InvariantCulture);
                var ch = (audio.NumberChannels ?? 2).ToString(CultureInfo.InvariantCulture);
                var bitrate = (audio.EncoderBitRate ?? 128_000).ToString(CultureInfo.InvariantCulture);
                var code = Ffmpeg.Run("ffmpeg", new[]
                {
                    "-v", "error", "-y", "-i", _videoTemp!, "-f", "s16le", "-ar", rate, "-ac", ch, "-i", _audioTemp!,
                    "-map", "0:v:0", "-map", "1:a:0", "-c:v", "copy", "-c:a", "aac", "-b:a", bitrate, "-movflags", "+faststart", _path,
                }, out _);
                if (code != 0) { Fail($"ffmpeg（音声を重ねる）が {code} で終わった"); return; }
            }
            Status = AVAssetWriterStatus.Completed;
        }
        finally { CleanTemps(); }
    }

    public void CancelWriting()
    {
        try { if (_video is { HasExited: false }) _video.Kill(); } catch (InvalidOperationException) { }
        _audio?.Dispose();
        CleanTemps();
        Status = AVAssetWriterStatus.Cancelled;
    }

    void CleanTemps()
    {
        foreach (var t in new[] { _videoTemp, _audioTemp })
            try { if (t != null && File.Exists(t)) File.Delete(t); } catch (IOException) { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _video?.Dispose();
        base.Dispose(disposing);
    }
}
