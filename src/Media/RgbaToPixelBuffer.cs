/*
 * Turns one RGBA frame (8 bits per channel, top row first) into a BGRA CoreVideo pixel buffer of
 * the same size for the H.264 writer, honouring the buffer's own row stride.
 */
using CoreVideo;

namespace NorroRia.Media;

/// <summary>RGBA の 1 枚を書き手に渡す CVPixelBuffer（BGRA）にする。</summary>
internal static class RgbaToPixelBuffer
{
    public static unsafe CVPixelBuffer Convert(ReadOnlyMemory<byte> rgba, int w, int h)
    {
        if (rgba.Length < w * h * 4) throw new ArgumentException($"画の大きさが足りない（{rgba.Length}、{w * h * 4} のはず）");
        var pb = new CVPixelBuffer(w, h, CVPixelFormatType.CV32BGRA);
        pb.Lock(CVPixelBufferLock.None);
        try
        {
            var dst = (byte*)pb.BaseAddress;
            var stride = (int)pb.BytesPerRow;
            var src = rgba.Span;
            for (var y = 0; y < h; y++)
            {
                var row = dst + y * stride;
                var s = src.Slice(y * w * 4, w * 4);
                for (var x = 0; x < w; x++)
                {
                    row[x * 4] = s[x * 4 + 2];
                    row[x * 4 + 1] = s[x * 4 + 1];
                    row[x * 4 + 2] = s[x * 4];
                    row[x * 4 + 3] = s[x * 4 + 3];
                }
            }
        }
        finally { pb.Unlock(CVPixelBufferLock.None); }
        return pb;
    }
}
