/*
 * Stands in for Apple's CoreMedia (CoreMedia namespace): rational media times and ranges, format
 * descriptions (an H.264 one keeps the SPS and PPS its encoder gave), memory blocks and the sample
 * buffers that carry PCM into an asset writer, encoded frames out of a compression session and
 * decoded frames or PCM out of an asset reader.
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
    public static readonly CMTime PositiveInfinity = new(long.MaxValue, 1);

    /// <summary>NaN for an invalid time (no time scale).</summary>
    public readonly double Seconds => TimeScale == 0 ? double.NaN
        : Value == long.MaxValue ? double.PositiveInfinity : Value / (double)TimeScale;

    public static CMTime FromSeconds(double seconds, int preferredTimeScale)
        => new((long)Math.Round(seconds * preferredTimeScale), preferredTimeScale);
}

public struct CMTimeRange
{
    public CMTime Start;
    public CMTime Duration;
}

public enum CMVideoCodecType : uint
{
    H264 = 0x61766331,   // 'avc1'
}

public enum CMFormatDescriptionError
{
    None = 0,
    InvalidParameter = -12710,
}

public class CMFormatDescription : NSObject
{
    CMFormatDescription(IntPtr handle) => FormatHandle = handle;
    protected CMFormatDescription() { }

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

/// <summary>An H.264 description: the parameter sets (SPS first, then PPS) and the NAL length size.</summary>
public class CMVideoFormatDescription : CMFormatDescription
{
    readonly byte[][] _sets;
    readonly int _nalLength;

    internal CMVideoFormatDescription(byte[][] parameterSets, int nalUnitHeaderLength)
    {
        _sets = parameterSets;
        _nalLength = nalUnitHeaderLength;
    }

    public byte[]? GetH264ParameterSet(nuint index, out nuint parameterSetCount, out int nalUnitHeaderLength, out CMFormatDescriptionError error)
    {
        parameterSetCount = (nuint)_sets.Length;
        nalUnitHeaderLength = _nalLength;
        if (index >= (nuint)_sets.Length)
        {
            error = CMFormatDescriptionError.InvalidParameter;
            return null;
        }
        error = CMFormatDescriptionError.None;
        return (byte[])_sets[(int)index].Clone();
    }
}

public class CMBlockBuffer : NSObject
{
    internal CMBlockBuffer(byte[] data) => Data = data;

    internal byte[] Data { get; }

    public nuint DataLength => (nuint)Data.Length;

    public CMBlockBufferError CopyDataBytes(nuint offsetToData, nuint dataLength, IntPtr destination)
    {
        if (offsetToData + dataLength > (nuint)Data.Length) return CMBlockBufferError.BadLengthParameter;
        System.Runtime.InteropServices.Marshal.Copy(Data, (int)offsetToData, destination, (int)dataLength);
        return CMBlockBufferError.None;
    }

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

/// <summary>A sample's attachments; NotSync is set on a frame that is not a key frame.</summary>
public class CMSampleBufferAttachmentSettings
{
    public bool? NotSync { get; set; }
}

public class CMSampleBuffer : NSObject
{
    readonly CMVideoFormatDescription? _video;
    readonly CoreVideo.CVImageBuffer? _image;
    readonly bool _notSync;

    CMSampleBuffer(CMBlockBuffer data, int samples, CMTime time)
    {
        DataBuffer = data;
        PresentationTimeStamp = time;
    }

    /// <summary>An encoded frame (length-prefixed NAL units) from a compression session.</summary>
    internal CMSampleBuffer(CMBlockBuffer data, CMTime time, CMVideoFormatDescription? format, bool key) : this(data, 1, time)
    {
        _video = format;
        _notSync = !key;
    }

    /// <summary>A decoded frame from an asset reader.</summary>
    internal CMSampleBuffer(CoreVideo.CVImageBuffer image, CMTime time) : this(new CMBlockBuffer(Array.Empty<byte>()), 1, time)
        => _image = image;

    public CMBlockBuffer DataBuffer { get; }
    public CMTime PresentationTimeStamp { get; }

    public CMBlockBuffer? GetDataBuffer() => DataBuffer;
    public CMVideoFormatDescription? GetVideoFormatDescription() => _video;
    public CoreVideo.CVImageBuffer? GetImageBuffer() => _image;

    public CMSampleBufferAttachmentSettings[]? GetSampleAttachments(bool createIfNecessary)
        => _video is null && !createIfNecessary ? null : new[] { new CMSampleBufferAttachmentSettings { NotSync = _notSync ? true : null } };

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
