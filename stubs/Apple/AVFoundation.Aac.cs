/*
 * Stands in for AVAudioConverter's PCM to AAC encoding and the compressed buffers it fills
 * (AVFoundation namespace), handing the encoding to Debian's ffmpeg: the PCM goes into an ffmpeg
 * process (AAC-LC at the converter's bit rate, ADTS out), and a reader thread queues each raw AAC
 * frame it gives back. A conversion hands on the frames that are ready, up to the buffer's
 * capacity, so a frame comes out one or a few conversions after its samples went in.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AudioToolbox;
using Foundation;

namespace AVFoundation;

/// <summary>Packets of compressed audio in one block, each placed by its packet description.</summary>
public class AVAudioCompressedBuffer : AVAudioBuffer
{
    IntPtr _data;
    readonly AudioStreamPacketDescription[] _descriptions;

    public AVAudioCompressedBuffer(AVAudioFormat format, uint packetCapacity, nint maximumPacketSize) : base(format)
    {
        PacketCapacity = packetCapacity;
        MaximumPacketSize = maximumPacketSize;
        ByteCapacity = (uint)(packetCapacity * maximumPacketSize);
        _data = Marshal.AllocHGlobal((IntPtr)Math.Max(1, ByteCapacity));
        _descriptions = new AudioStreamPacketDescription[packetCapacity];
    }

    public uint PacketCapacity { get; }
    public nint MaximumPacketSize { get; }
    public uint ByteCapacity { get; }
    public uint ByteLength { get; private set; }
    public uint PacketCount { get; private set; }
    public IntPtr Data => _data;
    public AudioStreamPacketDescription[]? PacketDescriptions => _descriptions[..(int)PacketCount];

    internal void Clear() => (PacketCount, ByteLength) = (0, 0);

    /// <summary>Adds a packet if it fits.</summary>
    internal bool Add(byte[] packet)
    {
        if (PacketCount >= PacketCapacity || ByteLength + packet.Length > ByteCapacity) return false;
        Marshal.Copy(packet, 0, _data + (nint)ByteLength, packet.Length);
        _descriptions[PacketCount++] = new AudioStreamPacketDescription { StartOffset = ByteLength, DataByteSize = packet.Length };
        ByteLength += (uint)packet.Length;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (_data != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_data);
            _data = IntPtr.Zero;
        }
        base.Dispose(disposing);
    }
}

public partial class AVAudioConverter
{
    readonly ConcurrentQueue<byte[]> _aacFrames = new();
    Process? _encoder;
    Thread? _encoderOutput;

    /// <summary>The encoder's bit rate in bits per second.</summary>
    public nint BitRate { get; set; }

    /// <summary>The largest AAC frame: 6144 bits per channel.</summary>
    public nint MaximumOutputPacketSize => 768 * (nint)Math.Max(1, _to.ChannelCount);

    public AVAudioConverterOutputStatus ConvertToBuffer(AVAudioCompressedBuffer outputBuffer, out NSError? outError, AVAudioConverterInputHandler inputHandler)
    {
        outError = null;
        outputBuffer.Clear();
        bool ended = false;
        while (outputBuffer.PacketCount < outputBuffer.PacketCapacity)
        {
            if (_aacFrames.TryPeek(out var frame))
            {
                if (!outputBuffer.Add(frame)) break;
                _aacFrames.TryDequeue(out _);
                continue;
            }
            if (ended) break;
            // The handler is always asked for one packet (here one PCM frame), and whatever buffer
            // it returns is fed whole, whereas AVAudioConverter passes the number of packets it
            // needs.
            var input = inputHandler(1, out var status);
            if (status == AVAudioConverterInputStatus.HaveData && input is AVAudioPcmBuffer pcm)
            {
                if (!Feed(pcm, out outError)) return AVAudioConverterOutputStatus.Error;
                continue;
            }
            if (status != AVAudioConverterInputStatus.EndOfStream) break;
            // The end: the encoder gives its last frames and stops.
            if (_encoder != null)
            {
                try { _encoder.StandardInput.Close(); } catch (IOException) { }
                _encoderOutput!.Join();
            }
            ended = true;
        }
        if (outputBuffer.PacketCount == outputBuffer.PacketCapacity) return AVAudioConverterOutputStatus.HaveData;
        return ended && _aacFrames.IsEmpty ? AVAudioConverterOutputStatus.EndOfStream : AVAudioConverterOutputStatus.InputRanDry;
    }

    /// <summary>Writes the buffer's frames to the encoder as interleaved 16-bit PCM.</summary>
    bool Feed(AVAudioPcmBuffer pcm, out NSError? error)
    {
        error = null;
        // Only PCM to AAC is handled here: any other target format fails on the first data with
        // error -50, whereas AVAudioConverter also handles other conversions.
        if (_to.StreamDescription.Format != AudioFormatType.MPEG4AAC || _from.SampleRate <= 0 || _from.ChannelCount == 0)
        {
            error = new NSError("com.apple.coreaudio.avfaudio", -50, "no AAC conversion between these formats");
            return false;
        }
        int channels = (int)_from.ChannelCount, frames = (int)pcm.FrameLength;
        var bytes = new byte[frames * channels * 2];
        if (_from.CommonFormat == AVAudioCommonFormat.PCMInt16 && _from.Interleaved)
            Marshal.Copy(Marshal.ReadIntPtr(pcm.Int16ChannelData), bytes, 0, bytes.Length);
        else
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                {
                    var v = (short)Math.Clamp(pcm.Channel(Math.Min(c, pcm.Channels - 1))[i] * 32767f, -32768f, 32767f);
                    bytes[(i * channels + c) * 2] = (byte)v;
                    bytes[(i * channels + c) * 2 + 1] = (byte)(v >> 8);
                }
        try
        {
            _encoder ??= StartEncoder();
            _encoder.StandardInput.BaseStream.Write(bytes);
            _encoder.StandardInput.BaseStream.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            error = new NSError("com.apple.coreaudio.avfaudio", -50, "AAC encoder (ffmpeg): " + ex.Message);
            return false;
        }
    }

    Process StartEncoder()
    {
        string Num(double v) => v.ToString(CultureInfo.InvariantCulture);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[]
        {
            "-v", "error", "-f", "s16le", "-ar", Num(_from.SampleRate), "-ac", Num(_from.ChannelCount), "-i", "-",
            "-c:a", "aac", "-b:a", Num(BitRate > 0 ? BitRate : 128_000), "-ar", Num(_to.SampleRate > 0 ? _to.SampleRate : _from.SampleRate),
            "-ac", Num(_to.ChannelCount > 0 ? _to.ChannelCount : _from.ChannelCount), "-flush_packets", "1", "-f", "adts", "-",
        }) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        _encoderOutput = new Thread(() => ReadAdts(p.StandardOutput.BaseStream)) { IsBackground = true, Name = "AVAudioConverter AAC" };
        _encoderOutput.Start();
        return p;
    }

    /// <summary>Queues the raw AAC frame of each ADTS frame (its header taken off).</summary>
    void ReadAdts(Stream s)
    {
        var head = new byte[7];
        while (ReadFully(s, head, 7))
        {
            if (head[0] != 0xFF || (head[1] & 0xF0) != 0xF0) return;
            int length = ((head[3] & 3) << 11) | (head[4] << 3) | (head[5] >> 5);
            int header = (head[1] & 1) == 1 ? 7 : 9;
            if (length < header) return;
            var rest = new byte[length - 7];
            if (!ReadFully(s, rest, rest.Length)) return;
            _aacFrames.Enqueue(rest[(header - 7)..]);
        }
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

    protected override void Dispose(bool disposing)
    {
        if (_encoder != null)
        {
            try { if (!_encoder.HasExited) _encoder.Kill(); } catch (InvalidOperationException) { }
            _encoderOutput?.Join();
            _encoder.Dispose();
            _encoder = null;
        }
        base.Dispose(disposing);
    }
}
