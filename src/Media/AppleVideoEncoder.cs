/*
 * Encodes a stream of RGBA frames and an optional whole PCM track into an MP4 file through
 * AVAssetWriter. BeginAsync builds the writer, its inputs and a bounded queue, then starts a
 * background pump. AddFrameAsync converts each frame and queues it, and the pump appends frames at
 * index/fps while feeding audio up to one second past the current frame. EndAsync closes the
 * queue, awaits the pump, flushes the remaining audio while blocking, and then finishes the file.
 * Failures inside the pump are kept in _error and reported by the next AddFrameAsync or by
 * EndAsync, while Cancel stops writing and deletes the partial file.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using AVFoundation;
using Foundation;

#pragma warning disable CA1416, CA1422, CA2000

namespace NorroRia.Media;

/// <summary>
/// Calls go BeginAsync, then AddAudioAsync if audio is wanted, then AddFrameAsync for each frame,
/// then EndAsync or Cancel; the pump appends no audio until _pcm has been set.
/// </summary>
public sealed class AppleVideoEncoder : IVideoEncoder, IDisposable
{
    // 待ち行列に溜めておく枚数の上限
    private const int QueueDepth = 3;
    // 音声は動画より何秒先まで足すか（動画だけ止まっても音声を先へ進める）
    private const double AudioLeadSeconds = 1.0;

    private AVAssetWriter? _writer;
    private AVAssetWriterInput? _video, _audio;
    private AVAssetWriterInputPixelBufferAdaptor? _adaptor;
    private CoreMedia.CMFormatDescription? _audioFormat;
    /// <summary>
    /// Holds converted pixel buffers together with their frame index; the pump disposes each buffer
    /// once it has been handled.
    /// </summary>
    private Channel<(CoreVideo.CVPixelBuffer frame, long index)>? _queue;
    private Task? _pump;
    private string? _path;
    private int _w, _h, _fps, _sampleRate, _channels;
    private short[]? _pcm;
    private long _audioAppended;
    /// <summary>
    /// Guards MarkAsFinished on the audio input so it runs at most once, from either
    /// AppendAudioUpTo or EndAsync.
    /// </summary>
    private bool _audioFinished;
    /// <summary>
    /// Holds the first failure; once it is set, later frames are drained without being written and
    /// EndAsync fails.
    /// </summary>
    private string? _error;
    private bool _cancelled;

    public string Name => "AVAssetWriter H.264 Main + AAC";
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Returns a status code that is zero on success, along with a format description handle owned
    /// by the caller.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreMedia.framework/CoreMedia",
        EntryPoint = "CMAudioFormatDescriptionCreate")]
    private static extern int CMAudioFormatDescriptionCreate(
        IntPtr allocator, ref AudioToolbox.AudioStreamBasicDescription asbd,
        nuint layoutSize, IntPtr layout, nuint magicCookieSize, IntPtr magicCookie,
        IntPtr extensions, out IntPtr formatDescriptionOut);

    public Task<EncodeResult> BeginAsync(
        string path, int width, int height, int fps,
        bool withAudio, int sampleRate, int channels, int videoBitrate,
        CancellationToken ct)
    {
        try
        {
            // AVAssetWriter does not write over an existing file, so any file already at the path
            // is removed first.
            if (File.Exists(path)) File.Delete(path);
            _path = path; _w = width; _h = height; _fps = fps;
            _sampleRate = sampleRate; _channels = channels;

            _writer = new AVAssetWriter(NSUrl.FromFilename(path),
                AVFileTypes.Mpeg4.GetConstant()!, out var error);
            if (error is not null)
                return Task.FromResult(EncodeResult.Fail("AVAssetWriter: " + error.LocalizedDescription));

            // MaxKeyFrameInterval of fps * 2 forces a key frame at least every two seconds, for
            // example every 60 frames at 30 fps.
            var videoSettings = new AVVideoSettingsCompressed
            {
                Codec = AVVideoCodec.H264,
                Width = width, Height = height,
                CodecSettings = new AVVideoCodecSettings
                {
                    AverageBitRate = videoBitrate,
                    ProfileLevelH264 = AVVideoProfileLevelH264.MainAutoLevel,
                    MaxKeyFrameInterval = fps * 2,
                }
            };
            _video = AVAssetWriterInput.Create(AVMediaTypes.Video.GetConstant()!, videoSettings);
            // Not in real time, so the writer pushes back through ReadyForMoreMediaData, which the
            // pump polls, instead of dropping data.
            _video.ExpectsMediaDataInRealTime = false;
            // Every appended pixel buffer is expected to be 32-bit BGRA at the output width and
            // height.
            _adaptor = AVAssetWriterInputPixelBufferAdaptor.Create(_video,
                new CoreVideo.CVPixelBufferAttributes
                {
                    PixelFormatType = CoreVideo.CVPixelFormatType.CV32BGRA,
                    Width = width, Height = height,
                });
            if (!_writer.CanAddInput(_video))
                return Task.FromResult(EncodeResult.Fail("動画の入力を足せない"));
            _writer.AddInput(_video);

            if (withAudio)
            {
                // AAC at a fixed 128 kbps, whatever the channel count.
                var audioSettings = new AudioSettings
                {
                    Format = AudioToolbox.AudioFormatType.MPEG4AAC,
                    SampleRate = sampleRate,
                    NumberChannels = channels,
                    EncoderBitRate = 128_000,
                };
                _audio = AVAssetWriterInput.Create(AVMediaTypes.Audio.GetConstant()!, audioSettings);
                _audio.ExpectsMediaDataInRealTime = false;
                if (!_writer.CanAddInput(_audio))
                    return Task.FromResult(EncodeResult.Fail("音声の入力を足せない"));
                _writer.AddInput(_audio);

                // 渡す音声は 16 bit の PCM（1 標本が 1 packet）
                var asbd = new AudioToolbox.AudioStreamBasicDescription
                {
                    SampleRate = sampleRate,
                    Format = AudioToolbox.AudioFormatType.LinearPCM,
                    FormatFlags = AudioToolbox.AudioFormatFlags.LinearPCMIsSignedInteger
                                  | AudioToolbox.AudioFormatFlags.LinearPCMIsPacked,
                    BitsPerChannel = 16,
                    ChannelsPerFrame = channels,
                    BytesPerFrame = 2 * channels,
                    FramesPerPacket = 1,
                    BytesPerPacket = 2 * channels,
                };
                // Describes the incoming PCM as interleaved signed 16-bit samples, one frame per
                // packet; for stereo that is 4 bytes per frame.
                var fdError = CMAudioFormatDescriptionCreate(
                    IntPtr.Zero, ref asbd, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero,
                    out var handle);
                if (fdError != 0 || handle == IntPtr.Zero)
                    return Task.FromResult(EncodeResult.Fail(
                        $"音声の形式を作れない（CMAudioFormatDescriptionCreate {fdError}）"));
                // Passing true hands ownership of the returned handle to the wrapper, which
                // releases it in Dispose.
                _audioFormat = CoreMedia.CMFormatDescription.Create(handle, true);
            }

            if (!_writer.StartWriting())
                return Task.FromResult(EncodeResult.Fail("書き始められない：" + _writer.Error?.LocalizedDescription));
            // Starting at zero puts frame 0 and audio sample 0 at the same instant.
            _writer.StartSessionAtSourceTime(CoreMedia.CMTime.Zero);

            // With capacity 3 and the default Wait mode, AddFrameAsync waits whenever the pump
            // falls behind, which bounds memory. The single-reader and single-writer flags assume
            // one caller and one pump.
            _queue = Channel.CreateBounded<(CoreVideo.CVPixelBuffer, long)>(
                new BoundedChannelOptions(QueueDepth)
                {
                    SingleReader = true, SingleWriter = true,
                });
            // The pump runs until the queue is completed by EndAsync or Cancel.
            _pump = Task.Run(PumpAsync);
            return Task.FromResult(EncodeResult.Success);
        }
        catch (Exception ex)
        {
            return Task.FromResult(EncodeResult.Fail("AVAssetWriter の準備に失敗：" + ex.Message));
        }
    }

    public Task<EncodeResult> AddAudioAsync(ReadOnlyMemory<short> pcm, CancellationToken ct)
    {
        if (_audio is null) return Task.FromResult(EncodeResult.Fail("音声なしで開いた"));
        _pcm = pcm.ToArray();
        return Task.FromResult(EncodeResult.Success);
    }

    // この関数自身は口に入れるだけ（1 枚ごとに止まって処理を待たない＝動画側も処理の長さに縛られない）
    public async Task<EncodeResult> AddFrameAsync(ReadOnlyMemory<byte> rgba, long frameIndex, CancellationToken ct)
    {
        // Errors raised by the pump surface on the caller's next frame.
        if (_error is not null) return EncodeResult.Fail(_error);
        if (_queue is null) return EncodeResult.Fail("開いていない");
        if (ct.IsCancellationRequested || _cancelled) return EncodeResult.Fail("キャンセルされた");

        // Conversion runs on the caller's thread, before the frame enters the queue.
        var pixelBuffer = RgbaToPixelBuffer.Convert(rgba, _w, _h);
        // This only waits when three frames are already queued, and a cancelled token makes
        // WriteAsync throw.
        try
        {
            await _queue.Writer.WriteAsync((pixelBuffer, frameIndex), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException)
        {
            pixelBuffer.Dispose();
            // A cancelled token still throws, so the caller can tell a cancel from a failure.
            if (ex is OperationCanceledException) throw;
            return EncodeResult.Fail("キャンセルされた");
        }
        return EncodeResult.Success;
    }

    // 裏で回し続ける排出口。動画の入力が空くのを待つ間も音声を先へ足す
    private async Task PumpAsync()
    {
        var reader = _queue!.Reader;
        try
        {
            await foreach (var (frame, index) in reader.ReadAllAsync().ConfigureAwait(false))
            using (frame)
            {
                // After an error or a cancel, the remaining frames are still read and disposed, so
                // a waiting WriteAsync never blocks forever.
                if (_error is not null || _cancelled) continue;
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                var warned = false;
                while (!_video!.ReadyForMoreMediaData)
                {
                    // Feeding audio while video is refused lets the writer interleave the two
                    // tracks. With index 59 at 30 fps the target is 60/30 + 1 = 3 s of audio.
                    AppendAudioUpTo((index + 1) / (double)_fps + AudioLeadSeconds, false);
                    // A writer that has failed or been cancelled never becomes ready again, so
                    // this check stops the loop from spinning forever.
                    if (_writer!.Status != AVAssetWriterStatus.Writing)
                    {
                        _error = $"writer が書ける状態でない（{_writer.Status}：{_writer.Error?.LocalizedDescription}）";
                        break;
                    }
                    // Logs a single warning once video has been stalled for more than two seconds.
                    if (!warned && System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds > 2)
                    {
                        warned = true;
                        Log?.Invoke($"[Encoder] 動画の入力が 2 秒以上受け付けない：フレーム {index}、" +
                            $"音声 {_audioAppended / (double)_sampleRate:0.00}秒まで" +
                            $"（ready 動画 {_video.ReadyForMoreMediaData}・音声 {_audio?.ReadyForMoreMediaData}・終了 {_audioFinished}）、" +
                            $"writer {_writer.Status}");
                    }
                    await Task.Delay(1).ConfigureAwait(false);
                }
                if (_error is not null) continue;
                // Presentation time is index/fps, so frame 45 at 30 fps is placed at 1.5 s.
                var time = new CoreMedia.CMTime(index, _fps);
                if (!_adaptor!.AppendPixelBufferWithPresentationTime(frame, time))
                {
                    _error = $"フレーム {index} を足せない：{_writer!.Error?.LocalizedDescription}";
                    continue;
                }
                // Tops up audio after each frame so it stays about one second ahead of the video.
                AppendAudioUpTo((index + 1) / (double)_fps + AudioLeadSeconds, false);
            }
        }
        catch (Exception ex) { _error = "エンコードのスレッドで失敗：" + ex.Message; }
    }

    // seconds まで音声を足す。wait のときは入力が引き受けるまで待つ
    private void AppendAudioUpTo(double seconds, bool wait)
    {
        if (_audio is null || _pcm is null || _audioFormat is null) return;
        // The goal is clamped to the track length. EndAsync passes double.MaxValue, which
        // overflows to infinity, so Min returns the full length. 3 s at 48000 Hz gives 144000.
        var totalFrames = _pcm.Length / _channels;
        var goal = (long)Math.Min(totalFrames, Math.Ceiling(seconds * _sampleRate));
        // Chunks of 24000 at 48000 Hz.
        var chunk = _sampleRate / 2;   // 半秒ずつ
        while (_audioAppended < goal && _error is null)
        {
            var count = (int)Math.Min(chunk, totalFrames - _audioAppended);
            if (count <= 0) break;   // 足り切っている
            while (!_audio.ReadyForMoreMediaData)
            {
                // Without wait, control returns to the pump so it can retry video; the next call
                // resumes from the same position.
                if (!wait) return;
                if (_writer!.Status != AVAssetWriterStatus.Writing)
                {
                    _error = $"writer が書ける状態でない（音声、{_writer.Status}）";
                    return;
                }
                Thread.Sleep(1);
            }
            var bytes = new byte[count * 2 * _channels];
            Buffer.BlockCopy(_pcm, (int)(_audioAppended * 2 * _channels), bytes, 0, bytes.Length);
            var block = CoreMedia.CMBlockBuffer.FromMemoryBlock(
                bytes, 0, CoreMedia.CMBlockBufferFlags.AssureMemoryNow, out var bbError);
            try
            {
                if (block is null)
                {
                    _error = $"音声のブロックを作れない（{bbError}）";
                    return;
                }
                // Each chunk is stamped at _audioAppended/_sampleRate, so position 24000 at 48000
                // Hz lands at 0.5 s. Packet descriptions are null because each PCM packet has a
                // constant size.
                var buffer = CoreMedia.CMSampleBuffer.CreateWithPacketDescriptions(
                    block, _audioFormat, count,
                    new CoreMedia.CMTime(_audioAppended, _sampleRate),
                    null, out var sbError);
                try
                {
                    if (buffer is null)
                    {
                        _error = $"音声の標本を作れない（{sbError}）";
                        return;
                    }
                    if (!_audio.AppendSampleBuffer(buffer))
                    {
                        _error = "音声を足せない：" + _writer!.Error?.LocalizedDescription;
                        return;
                    }
                }
                finally { buffer?.Dispose(); }
            }
            finally { block?.Dispose(); }
            // The position advances only after a successful append, so a failed or skipped chunk
            // is never counted.
            _audioAppended += count;
        }
        // The audio input is closed as soon as the whole track has been handed over, so the writer
        // stops waiting on audio.
        if (!_audioFinished && _audioAppended >= totalFrames && _error is null)
        {
            _audio.MarkAsFinished();
            _audioFinished = true;
            Log?.Invoke($"[Encoder] 音声を全部渡して閉じた" +
                $"（{_audioAppended / (double)_sampleRate:0.00}秒）");
        }
    }

    public async Task<EncodeResult> EndAsync(CancellationToken ct)
    {
        if (_writer is null || _queue is null) return EncodeResult.Fail("開いていない");
        // Completing the queue lets ReadAllAsync end once the frames still queued have been
        // drained.
        _queue.Writer.TryComplete();
        Log?.Invoke("[Encoder] 待ち行列を閉じた。裏のスレッドの終わりを待つ");
        if (_pump is not null) await _pump;
        Log?.Invoke($"[Encoder] 裏のスレッド終了（音声 {_audioAppended / (double)_sampleRate:0.00}秒まで）");
        // Cancel deletes the partial file and releases the native objects.
        if (_error is not null) { Cancel(); return EncodeResult.Fail(_error); }

        // Video is marked finished before the blocking audio flush, so the writer no longer holds
        // audio back to interleave it with video.
        _video?.MarkAsFinished();
        // 音声を最後まで流す。入力が一杯の間は待って足し切る
        await Task.Run(() => AppendAudioUpTo(double.MaxValue, true));
        Log?.Invoke($"[Encoder] 音声を最後まで足した（{_audioAppended / (double)_sampleRate:0.00}秒）");
        if (_error is not null) { Cancel(); return EncodeResult.Fail(_error); }
        // Also closes the audio input when no PCM was ever supplied, since AppendAudioUpTo returns
        // early in that case.
        if (!_audioFinished) { _audio?.MarkAsFinished(); _audioFinished = true; }

        // Fails unless the writer reaches Completed; the file is left in place in that case.
        await _writer.FinishWritingAsync();   // moov を末尾へ書いて閉じる
        Log?.Invoke($"[Encoder] FinishWriting 完了（{_writer.Status}）");
        if (_writer.Status != AVAssetWriterStatus.Completed)
            return EncodeResult.Fail($"閉じられない（{_writer.Status}：{_writer.Error?.LocalizedDescription}）");
        Dispose();
        return EncodeResult.Success;
    }

    public void Cancel()
    {
        // This flag makes the pump skip the remaining frames and makes AddFrameAsync fail.
        _cancelled = true;
        try { _queue?.Writer.TryComplete(); } catch { }
        // CancelWriting is only valid while the writer is writing, and failures during cleanup are
        // ignored.
        try { if (_writer?.Status == AVAssetWriterStatus.Writing) _writer.CancelWriting(); } catch { }
        try { if (_path is not null && File.Exists(_path)) File.Delete(_path); } catch { }
        Dispose();
    }

    public void Dispose()
    {
        // While the pump still runs, the native objects are released once it has stopped.
        if (_pump is { IsCompleted: false } pump) { pump.ContinueWith(_ => Dispose(), TaskScheduler.Default); return; }
        // Each field is cleared after it is disposed, so calling Dispose again, as Cancel and
        // EndAsync may do, does nothing.
        _adaptor?.Dispose(); _adaptor = null;
        _video?.Dispose(); _video = null;
        _audio?.Dispose(); _audio = null;
        _audioFormat?.Dispose(); _audioFormat = null;
        _writer?.Dispose(); _writer = null;
        _pcm = null;
    }
}
