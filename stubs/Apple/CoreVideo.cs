/*
 * Stands in for Apple's CoreVideo pixel buffers (CoreVideo namespace): a width × height buffer of
 * 32-bit BGRA pixels in unmanaged memory, locked for direct writes.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;

namespace CoreVideo;

/// <summary>
/// Imitates CoreVideo pixel buffers in unmanaged memory, freed on dispose; unlike CoreVideo, rows
/// are never padded past width × 4 bytes, and locking pins nothing.
/// </summary>
public enum CVPixelFormatType : uint
{
    CV32BGRA = 0x42475241,   // 'BGRA'
    CV32RGBA = 0x52474241,   // 'RGBA'
}

[Flags]
public enum CVPixelBufferLock : ulong
{
    None = 0,
    ReadOnly = 1,
}

public enum CVReturn
{
    Success = 0,
    Error = -6660,
}

public class CVPixelBufferAttributes
{
    public CVPixelFormatType? PixelFormatType { get; set; }
    public nint? Width { get; set; }
    public nint? Height { get; set; }
}

public class CVImageBuffer : NSObject { }

public class CVPixelBuffer : CVImageBuffer
{
    IntPtr _data;

    public CVPixelBuffer(nint width, nint height, CVPixelFormatType pixelFormat)
    {
        Width = width;
        Height = height;
        PixelFormatType = pixelFormat;
        BytesPerRow = width * 4;
        _data = Marshal.AllocHGlobal((IntPtr)(BytesPerRow * height));
    }

    public nint Width { get; }
    public nint Height { get; }
    public nint BytesPerRow { get; }
    public CVPixelFormatType PixelFormatType { get; }
    public IntPtr BaseAddress => _data;

    public CVReturn Lock(CVPixelBufferLock lockFlags) => _data == IntPtr.Zero ? CVReturn.Error : CVReturn.Success;
    public CVReturn Unlock(CVPixelBufferLock unlockFlags) => CVReturn.Success;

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
