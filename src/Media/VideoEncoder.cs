/*
 * Defines a sequential clip reader and a stepwise video encoder; BeginAsync opens the output with
 * fixed settings, AddAudioAsync and AddFrameAsync feed data, EndAsync finishes, and each step
 * returns an EncodeResult.
 */
namespace NorroRia.Media;

/// <summary>A clip decoder with sequential read.</summary>
public interface IVideoClipReader : IDisposable
{
    VideoClipInfo Info { get; }
    /// <summary>Read the next frame as RGBA (width*height*4). false at end.</summary>
    bool ReadNext(byte[] rgba, out double ptsSeconds);
}

public interface IVideoEncoder : IDisposable
{
    string Name { get; }
    Action<string>? Log { get; set; }

    /// <summary>
    /// Width, height and fps fixed here set the RGBA buffer size (width*height*4) and the frame
    /// timing used by every later AddFrameAsync call.
    /// </summary>
    Task<EncodeResult> BeginAsync(string path, int width, int height, int fps,
        bool withAudio, int sampleRate, int channels, int videoBitrate, CancellationToken ct);

    /// <summary>Feed the whole track as interleaved 16-bit PCM (only if withAudio)</summary>
    Task<EncodeResult> AddAudioAsync(ReadOnlyMemory<short> pcm, CancellationToken ct);

    /// <summary>Feed one frame as RGBA (width*height*4) with video PTS = frameIndex/fps</summary>
    Task<EncodeResult> AddFrameAsync(ReadOnlyMemory<byte> rgba, long frameIndex, CancellationToken ct);

    Task<EncodeResult> EndAsync(CancellationToken ct);
    /// <summary>
    /// Unlike the other steps, Cancel is synchronous and takes no token.
    /// </summary>
    void Cancel();
}
