/*
 * Reads a movie's frames and soundtrack with AVFoundation. Open starts an asset reader on the first
 * video track from the given time, decoding to BGRA; ReadNext turns each frame into RGBA and puts
 * it upright by the track's preferred transform, so Info reports the display size. ReadAudio mixes
 * every audio track down to mono 32-bit float PCM at the asked sample rate.
 */
using AVFoundation;
using AudioToolbox;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace NorroRia.Media;

/// <summary>動画のコマと声を AVFoundation で読む。</summary>
public sealed class AppleVideoClipReader : IVideoClipReader
{
    private readonly AVAsset _asset;
    private readonly AVAssetReader _reader;
    private readonly AVAssetReaderTrackOutput _output;
    /// <summary>
    /// Degrees from the preferred transform; at zero, frames are written straight into the caller's
    /// buffer.
    /// </summary>
    private readonly int _rotation;
    /// <summary>
    /// Scratch buffer for the unrotated frame, reallocated only when the decoded size changes.
    /// </summary>
    private byte[] _upright = [];

    public VideoClipInfo Info { get; }

    public static IVideoClipReader Open(string path, double startSeconds) => new AppleVideoClipReader(path, startSeconds);

    private AppleVideoClipReader(string path, double startSeconds)
    {
        _asset = AVAsset.FromUrl(NSUrl.FromFilename(path));
        var track = _asset.TracksWithMediaType(AVMediaTypes.Video.GetConstant()!).FirstOrDefault()
            ?? throw new InvalidDataException("動画に絵の道が無い：" + Path.GetFileName(path));
        _reader = AVAssetReader.FromAsset(_asset, out var error)
            ?? throw new InvalidDataException("動画を読めない：" + (error?.LocalizedDescription ?? path));
        var duration = _asset.Duration.Seconds;
        // With a finite duration the start is held to 0..duration; for example, 90 s on a 60 s
        // clip starts at 60.
        var start = Math.Clamp(startSeconds, 0, double.IsFinite(duration) ? Math.Max(0, duration) : startSeconds);
        // Timescale 600 places the start to a six-hundredth of a second; the range runs to the
        // end.
        _reader.TimeRange = new CMTimeRange { Start = CMTime.FromSeconds(start, 600), Duration = CMTime.PositiveInfinity };
        _output = AVAssetReaderTrackOutput.Create(track, new AVVideoSettingsUncompressed { PixelFormatType = CVPixelFormatType.CV32BGRA });
        // Frames may share the decoder's memory instead of being copied; ReadNext copies each
        // frame out before returning.
        _output.AlwaysCopiesSampleData = false;
        _reader.AddOutput(_output);
        if (!_reader.StartReading())
            throw new InvalidDataException("動画を読み始められない：" + (_reader.Error?.LocalizedDescription ?? path));

        var t = track.PreferredTransform;
        _rotation = VideoFrameFit.RotationFromTransform(t.A, t.B);
        // NaturalSize is the stored size, before rotation.
        int w = (int)Math.Round((double)track.NaturalSize.Width), h = (int)Math.Round((double)track.NaturalSize.Height);
        // A quarter turn swaps the reported size: a 1920×1080 track rotated 90° reports 1080×1920.
        bool turned = _rotation is 90 or 270;
        Info = new VideoClipInfo(turned ? h : w, turned ? w : h, track.NominalFrameRate, double.IsFinite(duration) ? duration : 0,
            _asset.TracksWithMediaType(AVMediaTypes.Audio.GetConstant()!).Length > 0, _rotation,
            $"AVAssetReader・{w}×{h}" + (_rotation != 0 ? $"・回転 {_rotation}°" : ""));
    }

    public bool ReadNext(byte[] rgba, out double ptsSeconds)
    {
        ptsSeconds = 0;
        // Null means no frame is left to read, which is returned as false.
        using var sample = _output.CopyNextSampleBuffer();
        if (sample is null) return false;
        ptsSeconds = sample.PresentationTimeStamp.Seconds;
        using var pixels = sample.GetImageBuffer() as CVPixelBuffer;
        if (pixels is null) return false;
        int w = (int)pixels.Width, h = (int)pixels.Height;
        // Unrotated, the caller's buffer must hold at least w × h × 4 bytes; rotated, the scratch
        // buffer takes the decoded frame and Rotate writes it into rgba.
        var target = _rotation == 0 ? rgba : (_upright.Length == w * h * 4 ? _upright : _upright = new byte[w * h * 4]);
        if (target.Length < w * h * 4) throw new ArgumentException($"器が小さい（{rgba.Length}、{w * h * 4} 要る）");
        // BaseAddress is read only while the buffer is locked.
        pixels.Lock(CVPixelBufferLock.ReadOnly);
        try
        {
            unsafe
            {
                var src = (byte*)pixels.BaseAddress;
                // Rows may be padded, so each row starts at y × BytesPerRow, not at y × w × 4.
                var stride = (int)pixels.BytesPerRow;
                for (int y = 0; y < h; y++)
                {
                    var row = src + y * stride;
                    int o = y * w * 4;
                    for (int x = 0; x < w; x++)
                    {
                        // BGRA to RGBA: bytes 0 and 2 swap, and alpha is forced opaque.
                        target[o + x * 4] = row[x * 4 + 2];
                        target[o + x * 4 + 1] = row[x * 4 + 1];
                        target[o + x * 4 + 2] = row[x * 4];
                        target[o + x * 4 + 3] = 255;
                    }
                }
            }
        }
        finally { pixels.Unlock(CVPixelBufferLock.ReadOnly); }
        if (_rotation != 0) VideoFrameFit.Rotate(target, w, h, _rotation, rgba);
        return true;
    }

    /// <summary>すべての声の道を混ぜたモノラルの PCM（-1..1）。声が無ければ空。</summary>
    public static float[] ReadAudio(string path, int sampleRate)
    {
        using var asset = AVAsset.FromUrl(NSUrl.FromFilename(path));
        var tracks = asset.TracksWithMediaType(AVMediaTypes.Audio.GetConstant()!);
        if (tracks.Length == 0)
        {
            VideoClipReaders.LastAudioNote = "声の道が無い";
            return [];
        }
        using var reader = AVAssetReader.FromAsset(asset, out var error)
            ?? throw new InvalidDataException("動画の声を読めない：" + (error?.LocalizedDescription ?? path));
        // All tracks are mixed into one channel of interleaved little-endian 32-bit floats, so
        // every 4 bytes make one sample.
        var output = AVAssetReaderAudioMixOutput.Create(tracks, new AudioSettings
        {
            Format = AudioFormatType.LinearPCM,
            SampleRate = sampleRate,
            NumberChannels = 1,
            LinearPcmBitDepth = 32,
            LinearPcmFloat = true,
            LinearPcmBigEndian = false,
            LinearPcmNonInterleaved = false,
        });
        reader.AddOutput(output);
        if (!reader.StartReading())
            throw new InvalidDataException("動画の声を読み始められない：" + (reader.Error?.LocalizedDescription ?? path));
        var pcm = new List<float>();
        while (output.CopyNextSampleBuffer() is { } sample)
        {
            using (sample)
            using (var block = sample.GetDataBuffer())
            {
                if (block is null) continue;
                var bytes = new byte[(int)block.DataLength];
                unsafe
                {
                    fixed (byte* p = bytes) block.CopyDataBytes(0, (nuint)bytes.Length, (IntPtr)p);
                }
                // A trailing piece shorter than 4 bytes is dropped.
                for (int i = 0; i + 4 <= bytes.Length; i += 4) pcm.Add(BitConverter.ToSingle(bytes, i));
            }
        }
        // The note is set on both the no-track path and this one, for callers to read after the
        // call.
        VideoClipReaders.LastAudioNote = $"AVAssetReader・{tracks.Length} 本を混ぜた・{sampleRate} Hz";
        return pcm.ToArray();
    }

    public void Dispose()
    {
        // Reading is cancelled before the output, reader and asset are released.
        _reader.CancelReading();
        _output.Dispose();
        _reader.Dispose();
        _asset.Dispose();
    }
}
