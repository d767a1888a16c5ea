/*
 * Stands in for Apple's CoreMedia (CoreMedia namespace): rational media times, format
 * descriptions, memory blocks and the sample buffers that carry PCM into an asset writer.
 */
using System;
using AudioToolbox;
using Foundation;

namespace CoreMedia;

public struct CMTime
{
    public long Value;
    public int TimeScale;

    public CMTime(long value, int timescale) { Value = value; TimeScale = timescale; }

    public static readonly CMTime Zero = new(0, 1);
    public static readonly CMTime Invalid = new(0, 0);

    /// <summary>NaN for an invalid time (no time scale).</summary>
    public readonly double Seconds => TimeScale == 0 ? double.NaN : Value / (double)TimeScale;

    public static CMTime FromSeconds(double seconds, int preferredTimeScale)
        => new((long)Math.Round(seconds * preferredTimeScale), preferredTimeScale);
}

public class CMFormatDescription : NSObject
{
    CMFormatDescription(IntPtr handle) => FormatHandle = handle;

    /// <summary>Wraps a native description made by CMAudioFormatDescriptionCreate.</summary>
    public static CMFormatDescription? Create(IntPtr handle, bool owns) => handle == IntPtr.Zero ? null : new(handle);

    public IntPtr FormatHandle { get; }
}

public enum CMBlockBufferError
{
    None = 0,
    StructureAllocationFailed = -12700,
    BadLengthParameter = -12704,
}

[Flags]
public enum CMBlockBufferFlags : uint
{
    AssureMemoryNow = 1,
    AlwaysCopyData = 2,
}

public class CMBlockBuffer : NSObject
{
    CMBlockBuffer(byte[] data) => Data = data;

    internal byte[] Data { get; }

    public static CMBlockBuffer? FromMemoryBlock(byte[] data, nuint offset, CMBlockBufferFlags flags, out CMBlockBufferError error)
    {
        if (data is null || offset > (nuint)data.Length)
        {
            error = CMBlockBufferError.BadLengthParameter;
            return null;
        }
        error = CMBlockBufferError.None;
        return new CMBlockBuffer(data.AsSpan((int)offset).ToArray());
    }
}

public enum CMSampleBufferError
{
    None = 0,
    RequiredParameterMissing = -12731,
}

public class CMSampleBuffer : NSObject
{
    CMSampleBuffer(CMBlockBuffer data, int samples, CMTime time)
    {
        DataBuffer = data;
    }

    public CMBlockBuffer DataBuffer { get; }

    public static CMSampleBuffer? CreateWithPacketDescriptions(CMBlockBuffer? dataBuffer, CMFormatDescription? formatDescription,
        int samplesCount, CMTime sampleTimestamp, AudioStreamPacketDescription[]? packetDescriptions, out CMSampleBufferError error)
    {
        if (dataBuffer is null || formatDescription is null)
        {
            error = CMSampleBufferError.RequiredParameterMissing;
            return null;
        }
        error = CMSampleBufferError.None;
        return new CMSampleBuffer(dataBuffer, samplesCount, sampleTimestamp);
    }
}
