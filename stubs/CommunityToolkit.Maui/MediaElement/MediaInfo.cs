/*
 * Reads what the media element stand-in needs from a media file's header: the length, and for
 * video the picture size. MP4/MOV/M4A files give the length from the movie header (mvhd) and the
 * size from the first track header (tkhd) with a picture; WAV files give the length from the data
 * size over the byte rate. Anything else is not readable.
 */
using System.Buffers.Binary;
using System.Text;

namespace CommunityToolkit.Maui.Views;

static class MediaInfo
{
    /// <summary>Reads length and picture size; false when the file is no MP4-family or WAV file.</summary>
    public static bool TryRead(string path, out TimeSpan duration, out int width, out int height)
    {
        duration = TimeSpan.Zero; width = 0; height = 0;
        using var s = File.OpenRead(path);
        var head = new byte[12];
        if (s.Read(head, 0, 12) < 12) return false;
        if (Encoding.ASCII.GetString(head, 0, 4) == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE")
            return TryReadWav(s, out duration);
        return TryReadMp4(s, out duration, out width, out height);
    }

    static bool TryReadWav(Stream s, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        uint byteRate = 0;
        var h = new byte[8];
        s.Position = 12;
        while (s.Read(h, 0, 8) == 8)
        {
            string id = Encoding.ASCII.GetString(h, 0, 4);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4));
            long next = s.Position + size + (size & 1);
            if (id == "fmt " && size >= 12)
            {
                var fmt = new byte[12];
                s.ReadExactly(fmt);
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(8));
            }
            else if (id == "data" && byteRate > 0)
            {
                // A data size past the end (a file still being written) counts what is there.
                long bytes = Math.Min(size, s.Length - s.Position);
                duration = TimeSpan.FromSeconds((double)bytes / byteRate);
                return true;
            }
            s.Position = next;
        }
        return false;
    }

    static bool TryReadMp4(Stream s, out TimeSpan duration, out int width, out int height)
    {
        duration = TimeSpan.Zero; width = 0; height = 0;
        var moov = Boxes(s, 0, s.Length).FirstOrDefault(b => b.Type == "moov");
        if (moov.Type is null) return false;
        var mvhd = Boxes(s, moov.Start, moov.End).FirstOrDefault(b => b.Type == "mvhd");
        if (mvhd.Type is null) return false;
        var m = Read(s, mvhd.Start, 32);
        bool v1 = m[0] == 1;
        uint scale = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(v1 ? 20 : 12));
        ulong length = v1 ? BinaryPrimitives.ReadUInt64BigEndian(m.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(16));
        if (scale == 0) return false;
        duration = TimeSpan.FromSeconds((double)length / scale);
        foreach (var trak in Boxes(s, moov.Start, moov.End).Where(b => b.Type == "trak"))
        {
            var tkhd = Boxes(s, trak.Start, trak.End).FirstOrDefault(b => b.Type == "tkhd");
            if (tkhd.Type is null) continue;
            var t = Read(s, tkhd.Start, 96);
            int at = t[0] == 1 ? 88 : 76;
            int w = (int)(BinaryPrimitives.ReadUInt32BigEndian(t.AsSpan(at)) >> 16);
            int hgt = (int)(BinaryPrimitives.ReadUInt32BigEndian(t.AsSpan(at + 4)) >> 16);
            if (w > 0 && hgt > 0) { width = w; height = hgt; break; }
        }
        return true;
    }

    /// <summary>The boxes between two offsets: type, payload start and end.</summary>
    static IEnumerable<(string Type, long Start, long End)> Boxes(Stream s, long from, long to)
    {
        long pos = from;
        var h = new byte[16];
        while (pos + 8 <= to)
        {
            s.Position = pos;
            s.ReadExactly(h, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(h);
            string type = Encoding.ASCII.GetString(h, 4, 4);
            long header = 8;
            if (size == 1)
            {
                s.ReadExactly(h, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
                header = 16;
            }
            else if (size == 0) size = to - pos;
            if (size < header || pos + size > to) yield break;
            yield return (type, pos + header, pos + size);
            pos += size;
        }
    }

    static byte[] Read(Stream s, long at, int count)
    {
        var b = new byte[count];
        s.Position = at;
        int got = s.ReadAtLeast(b, count, throwOnEndOfStream: false);
        return got == count ? b : b[..got].Concat(new byte[count - got]).ToArray();
    }
}
