/*
 * The live-stream encoder on Apple systems: H.264 through a VideoToolbox compression session
 * (real time, main profile, no frame reordering) and AAC-LC through AVAudioConverter. Begin encodes
 * one blank frame on a first session only to learn the SPS and PPS, so VideoConfig (the AVC
 * decoder configuration record) is ready when Begin returns, then opens the session that streams.
 * Video packets are the length-prefixed NAL units of each frame; audio packets are raw AAC frames
 * of 1024 samples, timed by their count.
 */
using System.Runtime.InteropServices;
using AVFoundation;
using AudioToolbox;
using CoreMedia;
using CoreVideo;
using Foundation;
using VideoToolbox;

namespace NorroRia.Media;

/// <summary>配信の符号化（VideoToolbox の H.264 ＋ AVAudioConverter の AAC）。</summary>
public sealed class AppleStreamEncoder : IStreamEncoder
{
    /// <summary>
    /// Stays null until Begin has learned the SPS and PPS, so EncodeVideo fails before then; End
    /// flushes it and Dispose invalidates it.
    /// </summary>
    private VTCompressionSession? _session;
    private AVAudioConverter? _aac;
    private AVAudioFormat? _pcmFormat, _aacFormat;
    private int _w, _h, _fps, _videoBitrate, _sampleRate, _channels;
    /// <summary>
    /// Count of AAC packets emitted since Begin; the next audio timestamp is computed from it.
    /// </summary>
    private long _aacPackets;
    /// <summary>
    /// True only while the probe session runs: OnEncoded still captures VideoConfig then, but emits
    /// no packets.
    /// </summary>
    private bool _probing;

    public string Name => "VideoToolbox H.264 + AAC";
    public Action<string>? Log { get; set; }
    public event Action<StreamPacket>? Packet;
    public byte[]? VideoConfig { get; private set; }
    public byte[]? AudioConfig { get; private set; }

    public EncodeResult Begin(int width, int height, int fps, int videoBitrate, int sampleRate, int channels, int audioBitrate)
    {
        (_w, _h, _fps, _videoBitrate, _sampleRate, _channels) = (width, height, fps, videoBitrate, sampleRate, channels);
        // 見本の 1 枚で SPS・PPS を知る（この区切りの出力は流さない）
        _probing = true;
        // The flag is raised before opening, because OnEncoded may run as soon as the probe
        // encodes.
        var probe = Open();
        if (probe is null) return EncodeResult.Fail("H.264 の区切りを作れない");
        // An all-zero RGBA frame of width × height × 4 bytes; for example, 1280×720 gives
        // 3,686,400 bytes.
        using (var blank = RgbaToPixelBuffer.Convert(new byte[width * height * 4], width, height))
            probe.EncodeFrame(blank, new CMTime(0, 1000), CMTime.Invalid, null, IntPtr.Zero, out _);
        // Flushing makes the probe frame reach OnEncoded before VideoConfig is checked below.
        probe.CompleteFrames(CMTime.Invalid);
        probe.Invalidate();
        probe.Dispose();
        _probing = false;
        if (VideoConfig is null) return EncodeResult.Fail("H.264 の SPS・PPS を得られない");
        // A second session with the same settings; only its output reaches Packet.
        _session = Open();
        if (_session is null) return EncodeResult.Fail("H.264 の区切りを作れない");

        // Interleaved 16-bit PCM, which matches the single block EncodeAudio copies in.
        _pcmFormat = new AVAudioFormat(AVAudioCommonFormat.PCMInt16, sampleRate, (uint)channels, true);
        var asbd = new AudioStreamBasicDescription(AudioFormatType.MPEG4AAC)
        {
            SampleRate = sampleRate,
            ChannelsPerFrame = channels,
            FramesPerPacket = 1024,
        };
        _aacFormat = new AVAudioFormat(ref asbd);
        _aac = new AVAudioConverter(_pcmFormat, _aacFormat) { BitRate = audioBitrate };
        // For example, 48000 Hz stereo yields the two bytes 0x11 0x90.
        AudioConfig = AudioSpecificConfig(sampleRate, channels);
        Log?.Invoke($"[AppleStream] 始めた：{width}×{height}@{fps}・{videoBitrate / 1000} kbps・AAC {sampleRate} Hz {channels} ch {audioBitrate / 1000} kbps");
        return EncodeResult.Success;
    }

    private VTCompressionSession? Open()
    {
        // OnEncoded is the output callback for both the probe session and the streaming session.
        var s = VTCompressionSession.Create(_w, _h, CMVideoCodecType.H264, OnEncoded);
        if (s is null) return null;
        // Key frames come at least every fps × 2 frames (60 at 30 fps), and without reordering
        // frames leave in presentation order, so no decode timestamps are sent.
        s.SetCompressionProperties(new VTCompressionProperties
        {
            RealTime = true,
            ProfileLevel = VTProfileLevel.H264MainAutoLevel,
            AverageBitRate = _videoBitrate,
            ExpectedFrameRate = _fps,
            MaxKeyFrameInterval = _fps * 2,
            AllowFrameReordering = false,
        });
        s.PrepareToEncodeFrames();
        return s;
    }

    private void OnEncoded(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer? buffer)
    {
        // An Ok status with no buffer is skipped silently; only a non-Ok status is logged.
        if (status != VTStatus.Ok || buffer is null)
        {
            if (status != VTStatus.Ok) Log?.Invoke("[AppleStream] 画の符号化 NG：" + status);
            return;
        }
        // Only the first format description seen is kept.
        if (VideoConfig is null && buffer.GetVideoFormatDescription() is { } fmt) VideoConfig = AvcConfig(fmt);
        if (_probing) return;
        var attachments = buffer.GetSampleAttachments(false);
        // A frame counts as a key frame unless its first attachment marks it NotSync; a frame with
        // no attachments also counts as key.
        bool key = attachments is not { Length: > 0 } || attachments[0].NotSync != true;
        using var block = buffer.GetDataBuffer();
        if (block is null) return;
        var data = new byte[(int)block.DataLength];
        unsafe
        {
            fixed (byte* p = data) block.CopyDataBytes(0, (nuint)data.Length, (IntPtr)p);
        }
        // Milliseconds, the same timescale of 1000 the frames were submitted with; for example,
        // 33.3664 s becomes 33366.
        var pts = (long)Math.Round(buffer.PresentationTimeStamp.Seconds * 1000);
        Packet?.Invoke(new StreamPacket(true, key, pts, data));
    }

    /// <summary>AVC の復号の設定（AVCDecoderConfigurationRecord）を SPS・PPS から作る。</summary>
    private static byte[]? AvcConfig(CMVideoFormatDescription fmt)
    {
        // nalLength is the size of the length prefix written before each NAL unit.
        var sps = fmt.GetH264ParameterSet(0, out _, out var nalLength, out var e1);
        var pps = fmt.GetH264ParameterSet(1, out _, out _, out var e2);
        // The SPS needs at least 4 bytes, because bytes 1 to 3 (profile, compatibility, level) are
        // copied into the record.
        if (sps is not { Length: >= 4 } || pps is null || e1 != CMFormatDescriptionError.None || e2 != CMFormatDescriptionError.None) return null;
        var ms = new MemoryStream();
        ms.WriteByte(1);
        ms.WriteByte(sps[1]);
        ms.WriteByte(sps[2]);
        ms.WriteByte(sps[3]);
        // Six reserved one bits, then the prefix length minus one; a 4-byte prefix gives 0xFF.
        ms.WriteByte((byte)(0xFC | ((nalLength > 0 ? nalLength : 4) - 1)));
        // Three reserved one bits and a count of one SPS; one PPS follows, and each set is
        // preceded by its big-endian 16-bit length.
        ms.WriteByte(0xE1);
        ms.WriteByte((byte)(sps.Length >> 8)); ms.WriteByte((byte)sps.Length);
        ms.Write(sps);
        ms.WriteByte(1);
        ms.WriteByte((byte)(pps.Length >> 8)); ms.WriteByte((byte)pps.Length);
        ms.Write(pps);
        return ms.ToArray();
    }

    /// <summary>AAC-LC の AudioSpecificConfig（2 バイト）。</summary>
    private static byte[] AudioSpecificConfig(int sampleRate, int channels)
    {
        int[] rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];
        int index = Array.IndexOf(rates, sampleRate);
        if (index < 0) throw new ArgumentException("AAC で使えない標本の速さ：" + sampleRate);
        // Object type 2 (AAC-LC) in 5 bits, the rate index in 4 bits, channels in 4 bits and three
        // zero bits; 44100 Hz stereo gives index 4 and 0x1210.
        int v = (2 << 11) | (index << 7) | (channels << 3);
        return [(byte)(v >> 8), (byte)v];
    }

    public EncodeResult EncodeVideo(ReadOnlySpan<byte> rgba, long ptsMs, bool forceKey)
    {
        if (_session is null) return EncodeResult.Fail("始めていない");
        using var pixels = RgbaToPixelBuffer.Convert(rgba.ToArray(), _w, _h);
        // Only a forced key frame needs an options dictionary; otherwise the session's interval
        // decides.
        var options = forceKey ? new VTEncodeFrameOptions { ForceKeyFrame = true }.Dictionary : null;
        // No packet comes back here; packets arrive later through OnEncoded.
        var st = _session.EncodeFrame(pixels, new CMTime(ptsMs, 1000), CMTime.Invalid, options, IntPtr.Zero, out _);
        return st == VTStatus.Ok ? EncodeResult.Success : EncodeResult.Fail("画を符号化できない：" + st);
    }

    public EncodeResult EncodeAudio(ReadOnlySpan<short> pcm, long ptsMs)
    {
        if (_aac is null || _pcmFormat is null || _aacFormat is null) return EncodeResult.Fail("始めていない");
        // Samples are interleaved, so 1920 shorts in stereo make 960 frames.
        int frames = pcm.Length / _channels;
        if (frames == 0) return EncodeResult.Success;
        using var input = new AVAudioPcmBuffer(_pcmFormat, (uint)frames) { FrameLength = (uint)frames };
        // The format is interleaved, so the first channel pointer addresses every channel's
        // samples in one block.
        Marshal.Copy(pcm.ToArray(), 0, Marshal.ReadIntPtr(input.Int16ChannelData), pcm.Length);
        // The input is handed to the converter once per call; any later request in the same call
        // gets NoDataNow.
        bool given = false;
        while (true)
        {
            // Each pass has room for up to 8 packets; the loop repeats while the converter reports
            // HaveData.
            using var output = new AVAudioCompressedBuffer(_aacFormat, 8, _aac.MaximumOutputPacketSize);
            var status = _aac.ConvertToBuffer(output, out var error, (uint count, out AVAudioConverterInputStatus s) =>
            {
                if (given) { s = AVAudioConverterInputStatus.NoDataNow; return null; }
                given = true;
                s = AVAudioConverterInputStatus.HaveData;
                return input;
            });
            if (status == AVAudioConverterOutputStatus.Error)
                return EncodeResult.Fail("音を符号化できない：" + error?.LocalizedDescription);
            var descriptions = output.PacketDescriptions;
            for (int i = 0; i < output.PacketCount; i++)
            {
                var d = descriptions![i];
                var data = new byte[d.DataByteSize];
                Marshal.Copy(output.Data + (nint)d.StartOffset, data, 0, data.Length);
                // AAC frames are 1024 samples each, so their count gives the time.
                var pts = _aacPackets * 1024 * 1000 / _sampleRate;
                _aacPackets++;
                Packet?.Invoke(new StreamPacket(false, true, pts, data));
            }
            if (status != AVAudioConverterOutputStatus.HaveData) break;
        }
        return EncodeResult.Success;
    }

    /// <summary>
    /// Pending frames are flushed, so their packets reach Packet.
    /// </summary>
    public void End() => _session?.CompleteFrames(CMTime.Invalid);

    public void Dispose()
    {
        // The session is invalidated before disposal, so encoding stops before it is released.
        _session?.Invalidate();
        _session?.Dispose();
        _session = null;
        _aac?.Dispose();
        _pcmFormat?.Dispose();
        _aacFormat?.Dispose();
    }
}
