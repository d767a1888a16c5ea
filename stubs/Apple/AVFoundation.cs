/*
 * Stands in for Apple's AVFoundation audio (AVFoundation namespace): formats and PCM buffers in
 * unmanaged per-channel memory; audio files decoded by Debian's ffmpeg (ffprobe for the format);
 * an engine whose offline manual rendering pulls a player node through effect nodes (the voice
 * isolation unit here passes the voice through unchanged, with no latency) into the main mixer; a
 * sample-rate converter; the audio session. This machine has no microphone: the input node's
 * format is empty (0 Hz, 0 channels), as on a Mac without an input device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AudioToolbox;
using AudioUnit;
using Foundation;

namespace AVFoundation;

public enum AVAudioCommonFormat : ulong
{
    Other,
    PCMFloat32,
    PCMFloat64,
    PCMInt16,
    PCMInt32,
}

public class AVAudioFormat : NSObject
{
    public AVAudioFormat(AVAudioCommonFormat format, double sampleRate, uint channels, bool interleaved)
    {
        CommonFormat = format;
        SampleRate = sampleRate;
        ChannelCount = channels;
        Interleaved = interleaved;
    }

    /// <summary>A format from a stream description (AAC, for example): no common PCM format.</summary>
    public AVAudioFormat(ref AudioStreamBasicDescription description)
    {
        StreamDescription = description;
        CommonFormat = AVAudioCommonFormat.Other;
        SampleRate = description.SampleRate;
        ChannelCount = (uint)description.ChannelsPerFrame;
    }

    public AudioStreamBasicDescription StreamDescription { get; }
    public AVAudioCommonFormat CommonFormat { get; }
    public double SampleRate { get; }
    public uint ChannelCount { get; }
    public bool Interleaved { get; }
}

public class AVAudioBuffer : NSObject
{
    protected AVAudioBuffer(AVAudioFormat format) => Format = format;
    public AVAudioFormat Format { get; }
}

/// <summary>
/// PCM in one block per channel (non-interleaved), or in one block for all (interleaved 16-bit):
/// FloatChannelData and Int16ChannelData point at one pointer per block.
/// </summary>
public class AVAudioPcmBuffer : AVAudioBuffer
{
    IntPtr _channels;
    readonly IntPtr[] _data;
    uint _frameLength;

    public AVAudioPcmBuffer(AVAudioFormat format, uint frameCapacity) : base(format)
    {
        FrameCapacity = frameCapacity;
        int n = (int)Math.Max(1, format.ChannelCount);
        _data = new IntPtr[n];
        _channels = Marshal.AllocHGlobal(IntPtr.Size * n);
        int perFrame = format.Interleaved && format.CommonFormat == AVAudioCommonFormat.PCMInt16 ? Math.Max(sizeof(float), n * sizeof(short)) : sizeof(float);
        for (int c = 0; c < n; c++)
        {
            _data[c] = Marshal.AllocHGlobal((IntPtr)(Math.Max(1u, frameCapacity) * perFrame));
            Marshal.WriteIntPtr(_channels, c * IntPtr.Size, _data[c]);
        }
    }

    public uint FrameCapacity { get; }

    public uint FrameLength
    {
        get => _frameLength;
        set => _frameLength = Math.Min(value, FrameCapacity);
    }

    public IntPtr FloatChannelData => _channels;
    public IntPtr Int16ChannelData => _channels;

    internal int Channels => _data.Length;

    internal Span<float> Channel(int c)
    {
        unsafe { return new Span<float>((void*)_data[c], (int)FrameCapacity); }
    }

    protected override void Dispose(bool disposing)
    {
        if (_channels != IntPtr.Zero)
        {
            foreach (var d in _data) Marshal.FreeHGlobal(d);
            Marshal.FreeHGlobal(_channels);
            _channels = IntPtr.Zero;
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads a compressed audio file (m4a, mp3, …) decoded by ffmpeg into 32-bit float at the file's
/// own rate and channel count. Without ffmpeg, or for a file it can't read, the error says why.
/// </summary>
public class AVAudioFile : NSObject
{
    readonly float[][] _samples = Array.Empty<float[]>();
    long _position;

    public AVAudioFile(NSUrl fileUrl, out NSError? outError)
    {
        outError = null;
        ProcessingFormat = new AVAudioFormat(AVAudioCommonFormat.PCMFloat32, 0, 0, false);
        var path = fileUrl.Path ?? "";
        try
        {
            var probe = Ffmpeg.Run("ffprobe", new[] { "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=sample_rate,channels", "-of", "csv=p=0", path }, out var text);
            var parts = text.Trim().Split(',');
            if (probe != 0 || parts.Length < 2)
            {
                outError = new NSError("AVFoundationErrorDomain", -11829, "音声として読めない：" + Path.GetFileName(path));
                return;
            }
            int rate = int.Parse(parts[0], CultureInfo.InvariantCulture), channels = int.Parse(parts[1], CultureInfo.InvariantCulture);
            // The whole file is decoded into memory here when it is opened, while the real
            // AVAudioFile reads from disk as frames are asked for.
            var pcm = Ffmpeg.Decode(path);
            if (pcm is null)
            {
                outError = new NSError("AVFoundationErrorDomain", -11829, "解けない：" + Path.GetFileName(path));
                return;
            }
            long frames = pcm.Length / 4 / channels;
            _samples = new float[channels][];
            for (int c = 0; c < channels; c++) _samples[c] = new float[frames];
            for (long i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                    _samples[c][i] = BitConverter.ToSingle(pcm, (int)((i * channels + c) * 4));
            ProcessingFormat = new AVAudioFormat(AVAudioCommonFormat.PCMFloat32, rate, (uint)channels, false);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            outError = new NSError("AVFoundationErrorDomain", -11800, "ffmpeg が無い（Debian の ffmpeg を入れる）");
        }
    }

    public AVAudioFormat ProcessingFormat { get; private set; }
    public long Length => _samples.Length == 0 ? 0 : _samples[0].Length;
    public long FramePosition => _position;

    public bool ReadIntoBuffer(AVAudioPcmBuffer buffer, uint frames, out NSError? outError)
    {
        outError = null;
        int n = (int)Math.Min(Math.Min(frames, buffer.FrameCapacity), Length - _position);
        for (int c = 0; c < Math.Min(buffer.Channels, _samples.Length); c++)
            _samples[c].AsSpan((int)_position, n).CopyTo(buffer.Channel(c));
        buffer.FrameLength = (uint)n;
        _position += n;
        return true;
    }
}

/// <summary>Runs Debian's ffmpeg and ffprobe.</summary>
static class Ffmpeg
{
    public static int Run(string tool, IEnumerable<string> args, out string stdout)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        err.Wait();
        return p.ExitCode;
    }

    /// <summary>The first audio stream as interleaved little-endian float, or null.</summary>
    public static byte[]? Decode(string path)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", "error", "-i", path, "-map", "0:a:0", "-f", "f32le", "-acodec", "pcm_f32le", "-" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        using var ms = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        err.Wait();
        return p.ExitCode == 0 ? ms.ToArray() : null;
    }
}

public class AVAudioNode : NSObject
{
    internal AVAudioEngine? Engine;
    internal readonly List<AVAudioNode> Inputs = new();

    /// <summary>Pulls frames through this node: each input's output, summed.</summary>
    internal virtual float[][] Pull(int frames, int channels)
    {
        var sum = Silence(frames, channels);
        foreach (var input in Inputs)
        {
            var part = input.Pull(frames, channels);
            for (int c = 0; c < channels; c++)
                for (int i = 0; i < frames; i++) sum[c][i] += part[Math.Min(c, part.Length - 1)][i];
        }
        return sum;
    }

    internal static float[][] Silence(int frames, int channels)
    {
        var s = new float[channels][];
        for (int c = 0; c < channels; c++) s[c] = new float[frames];
        return s;
    }
}

public class AVAudioMixerNode : AVAudioNode { }

public class AVAudioPlayerNode : AVAudioNode
{
    readonly Queue<(AVAudioPcmBuffer Buffer, Action? Done)> _scheduled = new();
    int _offset;

    public bool Playing { get; private set; }

    public void ScheduleBuffer(AVAudioPcmBuffer buffer, Action? completionHandler) => _scheduled.Enqueue((buffer, completionHandler));
    public void Play() => Playing = true;
    public void Stop()
    {
        Playing = false;
        _scheduled.Clear();
        _offset = 0;
    }

    /// <summary>The scheduled buffers in turn while playing, silence after them.</summary>
    internal override float[][] Pull(int frames, int channels)
    {
        var output = Silence(frames, channels);
        int filled = 0;
        while (Playing && filled < frames && _scheduled.Count > 0)
        {
            var (buf, done) = _scheduled.Peek();
            int take = Math.Min(frames - filled, (int)buf.FrameLength - _offset);
            for (int c = 0; c < channels; c++)
                buf.Channel(Math.Min(c, buf.Channels - 1)).Slice(_offset, take).CopyTo(output[c].AsSpan(filled));
            filled += take;
            _offset += take;
            if (_offset >= buf.FrameLength)
            {
                _scheduled.Dequeue();
                _offset = 0;
                done?.Invoke();
            }
        }
        return output;
    }
}

/// <summary>An effect unit. The stand-in applies none: its input passes through, with no latency.</summary>
public class AVAudioUnitEffect : AVAudioNode
{
    public AVAudioUnitEffect(AudioComponentDescription audioComponentDescription)
    {
        AudioComponentDescription = audioComponentDescription;
        // Address 0 is the wet/dry mix in percent, 1 the unit's mode.
        AUAudioUnit = new AUAudioUnit(new AUParameterTree(new AUParameter(0, 100), new AUParameter(1, 0)));
    }

    public AudioComponentDescription AudioComponentDescription { get; }
    public AUAudioUnit AUAudioUnit { get; }
    public double Latency => 0;
}

public delegate void AVAudioNodeTapBlock(AVAudioPcmBuffer buffer, AVAudioTime when);

public class AVAudioTime : NSObject
{
    public AVAudioTime(long sampleTime, double rate) { SampleTime = sampleTime; SampleRate = rate; }
    public long SampleTime { get; }
    public double SampleRate { get; }
}

/// <summary>The input of a machine without a microphone: an empty format, so nothing is ever tapped.</summary>
public class AVAudioInputNode : AVAudioNode
{
    AVAudioNodeTapBlock? _tap;

    public AVAudioFormat GetBusOutputFormat(nuint bus) => new(AVAudioCommonFormat.PCMFloat32, 0, 0, false);
    public void InstallTapOnBus(nuint bus, uint bufferSize, AVAudioFormat? format, AVAudioNodeTapBlock tapBlock) => _tap = tapBlock;
    public void RemoveTapOnBus(nuint bus) => _tap = null;
}

public delegate int AVAudioSinkNodeReceiverHandler2(AudioTimeStamp timestamp, uint frameCount, AudioBuffers inputData);

public class AVAudioSinkNode : AVAudioNode
{
    AVAudioSinkNode(AVAudioSinkNodeReceiverHandler2 receiver) => Receiver = receiver;

    public static AVAudioSinkNode CreateRealtimeSafe(AVAudioSinkNodeReceiverHandler2 receiverHandler) => new(receiverHandler);

    /// <summary>
    /// The receiver is kept but never called here, so no input audio ever arrives; the real sink
    /// node calls it with each block of input.
    /// </summary>
    internal AVAudioSinkNodeReceiverHandler2 Receiver { get; }
}

public enum AVAudioEngineManualRenderingMode : long
{
    Offline,
    Realtime,
}

public enum AVAudioEngineManualRenderingStatus : long
{
    Error = -1,
    Success = 0,
    InsufficientDataFromInputNode = 1,
    CannotDoInCurrentContext = 2,
}

public class AVAudioEngine : NSObject
{
    readonly List<AVAudioNode> _nodes = new();
    AVAudioInputNode? _input;
    bool _manual;
    uint _maxFrames;

    public AVAudioEngine()
    {
        MainMixerNode = new AVAudioMixerNode { Engine = this };
    }

    public static NSString ConfigurationChangeNotification { get; } = new("AVAudioEngineConfigurationChangeNotification");

    public AVAudioMixerNode MainMixerNode { get; }
    public AVAudioInputNode InputNode => _input ??= new AVAudioInputNode { Engine = this };
    public AVAudioFormat ManualRenderingFormat { get; private set; } = new(AVAudioCommonFormat.PCMFloat32, 48000, 2, false);
    public bool Running { get; private set; }

    public bool EnableManualRenderingMode(AVAudioEngineManualRenderingMode mode, AVAudioFormat pcmFormat, uint maximumFrameCount, out NSError? outError)
    {
        outError = null;
        // The mode argument is ignored, so a realtime request renders exactly as offline does.
        _manual = true;
        _maxFrames = maximumFrameCount;
        ManualRenderingFormat = pcmFormat;
        return true;
    }

    public void AttachNode(AVAudioNode node)
    {
        node.Engine = this;
        if (!_nodes.Contains(node)) _nodes.Add(node);
    }

    public void DetachNode(AVAudioNode node)
    {
        _nodes.Remove(node);
        foreach (var n in _nodes.Append(MainMixerNode)) n.Inputs.Remove(node);
        node.Engine = null;
    }

    public void Connect(AVAudioNode sourceNode, AVAudioNode targetNode, AVAudioFormat? format)
    {
        // The format is ignored here: the nodes are only linked, and no format is set or checked
        // on the connection.
        if (!targetNode.Inputs.Contains(sourceNode)) targetNode.Inputs.Add(sourceNode);
    }

    /// <summary>
    /// Prepare does nothing here, while the real engine preallocates resources.
    /// </summary>
    public void Prepare() { }

    public bool StartAndReturnError(out NSError? outError)
    {
        outError = null;
        // Starting always succeeds here, with none of the hardware or graph checks that can make
        // the real engine fail.
        Running = true;
        return true;
    }

    public void Stop() => Running = false;

    /// <summary>Pulls frames from the main mixer into the buffer, in the manual rendering format.</summary>
    public AVAudioEngineManualRenderingStatus RenderOffline(uint numberOfFrames, AVAudioPcmBuffer buffer, ref NSError? outError)
    {
        if (!_manual || !Running || numberOfFrames > _maxFrames || numberOfFrames > buffer.FrameCapacity)
        {
            outError = new NSError("com.apple.coreaudio.avfaudio", -80801, "manual rendering is not ready for that request");
            return AVAudioEngineManualRenderingStatus.Error;
        }
        int channels = buffer.Channels, frames = (int)numberOfFrames;
        var pulled = MainMixerNode.Pull(frames, channels);
        for (int c = 0; c < channels; c++) pulled[c].AsSpan().CopyTo(buffer.Channel(c));
        buffer.FrameLength = numberOfFrames;
        return AVAudioEngineManualRenderingStatus.Success;
    }
}

public enum AVAudioConverterInputStatus : long
{
    HaveData,
    NoDataNow,
    EndOfStream,
}

public enum AVAudioConverterOutputStatus : long
{
    HaveData,
    InputRanDry,
    EndOfStream,
    Error,
}

public delegate AVAudioBuffer? AVAudioConverterInputHandler(uint inNumberOfPackets, out AVAudioConverterInputStatus outStatus);

/// <summary>
/// Converts float PCM between rates (linear interpolation) and channel counts (first channels, or
/// the mix down to one); PCM to AAC is in AVFoundation.Aac.cs.
/// </summary>
public partial class AVAudioConverter : NSObject
{
    readonly AVAudioFormat _from, _to;

    public AVAudioConverter(AVAudioFormat fromFormat, AVAudioFormat toFormat)
    {
        _from = fromFormat;
        _to = toFormat;
    }

    public AVAudioConverterOutputStatus ConvertToBuffer(AVAudioPcmBuffer outputBuffer, out NSError? outError, AVAudioConverterInputHandler inputHandler)
    {
        outError = null;
        outputBuffer.FrameLength = 0;
        // The input handler is called once per conversion here, and input frames beyond what the
        // output takes are dropped with no carry-over; the real converter keeps calling it until
        // the output is full. For 48000 to 16000 Hz the step is 3, so 1000 input frames give
        // floor(1000/3) = 333 output frames.
        var input = inputHandler(outputBuffer.FrameCapacity, out var status) as AVAudioPcmBuffer;
        if (input is null || status != AVAudioConverterInputStatus.HaveData)
            return status == AVAudioConverterInputStatus.EndOfStream ? AVAudioConverterOutputStatus.EndOfStream : AVAudioConverterOutputStatus.InputRanDry;
        if (_from.SampleRate <= 0 || _to.SampleRate <= 0)
        {
            outError = new NSError("com.apple.coreaudio.avfaudio", -50, "no sample rate");
            return AVAudioConverterOutputStatus.Error;
        }
        int inFrames = (int)input.FrameLength;
        double step = _from.SampleRate / _to.SampleRate;
        int outFrames = (int)Math.Min(outputBuffer.FrameCapacity, Math.Floor(inFrames / step));
        for (int c = 0; c < outputBuffer.Channels; c++)
        {
            var dst = outputBuffer.Channel(c);
            for (int i = 0; i < outFrames; i++)
            {
                double pos = i * step;
                int i0 = (int)pos, i1 = Math.Min(inFrames - 1, i0 + 1);
                float t = (float)(pos - i0);
                float Sample(int k)
                {
                    if (outputBuffer.Channels == 1 && input.Channels > 1)
                    {
                        float s = 0;
                        for (int ic = 0; ic < input.Channels; ic++) s += input.Channel(ic)[k];
                        return s / input.Channels;
                    }
                    return input.Channel(Math.Min(c, input.Channels - 1))[k];
                }
                dst[i] = Sample(i0) * (1 - t) + Sample(i1) * t;
            }
        }
        outputBuffer.FrameLength = (uint)outFrames;
        return AVAudioConverterOutputStatus.HaveData;
    }
}

public enum AVAudioSessionCategory
{
    Ambient,
    SoloAmbient,
    Playback,
    Record,
    PlayAndRecord,
    MultiRoute,
}

[Flags]
public enum AVAudioSessionCategoryOptions : ulong
{
    MixWithOthers = 1,
    DuckOthers = 2,
    AllowBluetooth = 4,
    DefaultToSpeaker = 8,
    InterruptSpokenAudioAndMixWithOthers = 17,
    AllowBluetoothA2DP = 32,
    AllowAirPlay = 64,
}

/// <summary>The app's audio session: the category and options the app set, kept as set.</summary>
public class AVAudioSession : NSObject
{
    static readonly AVAudioSession Shared = new();

    public static AVAudioSession SharedInstance() => Shared;

    public NSString Category { get; private set; } = new("AVAudioSessionCategorySoloAmbient");
    public AVAudioSessionCategoryOptions CategoryOptions { get; private set; }
    public bool Active { get; private set; }
    public double PreferredIOBufferDuration { get; private set; }

    public NSError? SetCategory(AVAudioSessionCategory category, AVAudioSessionCategoryOptions options)
    {
        Category = new NSString("AVAudioSessionCategory" + category);
        CategoryOptions = options;
        return null;
    }

    public NSError? SetCategory(NSString category)
    {
        Category = category;
        return null;
    }

    public bool SetActive(bool active, out NSError? outError)
    {
        outError = null;
        Active = active;
        return true;
    }

    public bool SetPreferredIOBufferDuration(double duration, out NSError? outError)
    {
        outError = null;
        // The duration is kept exactly as asked, while the real session treats it as a preference
        // and may use another.
        PreferredIOBufferDuration = duration;
        return true;
    }
}
