/*
 * Stands in for Apple's AudioToolbox value types (AudioToolbox namespace): stream descriptions,
 * format ids and flags, time stamps and the buffer lists a sink node hands over.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioToolbox;

public enum AudioFormatType : uint
{
    LinearPCM = 0x6c70636d,   // 'lpcm'
    MPEG4AAC = 0x61616320,    // 'aac '
}

[Flags]
public enum AudioFormatFlags : uint
{
    IsFloat = 1 << 0,
    IsBigEndian = 1 << 1,
    IsSignedInteger = 1 << 2,
    IsPacked = 1 << 3,
    IsNonInterleaved = 1 << 5,
    LinearPCMIsFloat = IsFloat,
    LinearPCMIsSignedInteger = IsSignedInteger,
    LinearPCMIsPacked = IsPacked,
    LinearPCMIsNonInterleaved = IsNonInterleaved,
}

[StructLayout(LayoutKind.Sequential)]
public struct AudioStreamBasicDescription
{
    public double SampleRate;
    public AudioFormatType Format;
    public AudioFormatFlags FormatFlags;
    public int BytesPerPacket;
    public int FramesPerPacket;
    public int BytesPerFrame;
    public int ChannelsPerFrame;
    public int BitsPerChannel;
    public int Reserved;

    public AudioStreamBasicDescription(AudioFormatType formatType) : this() => Format = formatType;
}

[StructLayout(LayoutKind.Sequential)]
public struct AudioStreamPacketDescription
{
    public long StartOffset;
    public int VariableFramesInPacket;
    public int DataByteSize;
}

[StructLayout(LayoutKind.Sequential)]
public struct AudioTimeStamp
{
    public double SampleTime;
    public ulong HostTime;
}

[StructLayout(LayoutKind.Sequential)]
public struct AudioBuffer
{
    public int NumberChannels;
    public int DataByteSize;
    public IntPtr Data;
}

/// <summary>A list of audio buffers, one per channel for non-interleaved audio.</summary>
public class AudioBuffers
{
    readonly AudioBuffer[] _buffers;

    public AudioBuffers(AudioBuffer[] buffers) => _buffers = buffers;

    public int Count => _buffers.Length;
    public AudioBuffer this[int index] => _buffers[index];
}
