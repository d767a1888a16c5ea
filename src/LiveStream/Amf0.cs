/*
 * AMF0 encoding for RTMP command messages: a writer that chains numbers, strings, null and
 * objects into one byte array, and a reader that decodes every value of a message body
 * (numbers as double, objects and ECMA arrays as dictionaries).
 */
using System.Buffers.Binary;
using System.Text;

namespace NorroRia.LiveStream;

/// <summary>AMF0 の書き手（RtmpPublisher の命令用）。</summary>
public sealed class Amf0Writer
{
    /// <summary>
    /// Holds the encoded bytes in call order; ToArray copies out everything written so far.
    /// </summary>
    private readonly MemoryStream _ms = new();

    /// <summary>
    /// Writes the AMF0 number marker 0x00 and then the value as an 8-byte big-endian IEEE double,
    /// so 1.0 becomes 00 3F F0 00 00 00 00 00 00.
    /// </summary>
    public Amf0Writer Number(double v)
    {
        _ms.WriteByte(0x00);
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleBigEndian(b, v);
        _ms.Write(b);
        return this;
    }

    public Amf0Writer Bool(bool v)
    {
        _ms.WriteByte(0x01);
        _ms.WriteByte(v ? (byte)1 : (byte)0);
        return this;
    }

    public Amf0Writer String(string v)
    {
        _ms.WriteByte(0x02);
        Utf8(v);
        return this;
    }

    public Amf0Writer Null()
    {
        _ms.WriteByte(0x05);
        return this;
    }

    /// <summary>
    /// Writes an anonymous AMF0 object: marker 0x03, then for each pair a length-prefixed UTF-8
    /// name with no type marker and its typed value, then the empty name 00 00 and the object-end
    /// marker 0x09. Pairs are written in the given order, and duplicate keys are written twice.
    /// </summary>
    public Amf0Writer Object(params (string Key, object? Value)[] props)
    {
        _ms.WriteByte(0x03);
        foreach (var (k, v) in props)
        {
            Utf8(k);
            Value(v);
        }
        _ms.WriteByte(0); _ms.WriteByte(0); _ms.WriteByte(0x09);
        return this;
    }

    /// <summary>
    /// Maps CLR values to AMF0 types. Every numeric type handled here becomes a double, and any
    /// other type is written as the string from its ToString, or an empty string when that returns
    /// null.
    /// </summary>
    private void Value(object? v)
    {
        switch (v)
        {
            case null: Null(); break;
            case string s: String(s); break;
            case bool b: Bool(b); break;
            case double d: Number(d); break;
            case int i: Number(i); break;
            case long l: Number(l); break;
            case float f: Number(f); break;
            default: String(v.ToString() ?? ""); break;
        }
    }

    /// <summary>
    /// The 16-bit big-endian prefix counts bytes, not characters, so "é" gets the prefix 00 02.
    /// </summary>
    private void Utf8(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        _ms.WriteByte((byte)(b.Length >> 8));
        _ms.WriteByte((byte)b.Length);
        _ms.Write(b);
    }

    public byte[] ToArray() => _ms.ToArray();
}

/// <summary>AMF0 の読み手（命令の返事・onStatus）。</summary>
public static class Amf0Reader
{
    /// <summary>本文の値をすべて読む。読めない型に当たったらそこまで。</summary>
    public static List<object?> ReadAll(byte[] msg)
    {
        var list = new List<object?>();
        int p = 0;
        // A value cut short by the end of the body throws while indexing or slicing. Those
        // exceptions end the read, and the values decoded before that point are still returned.
        try
        {
            while (p < msg.Length)
            {
                if (!TryRead(msg, ref p, out var v)) break;
                list.Add(v);
            }
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentOutOfRangeException) { }
        return list;
    }

    private static bool TryRead(byte[] m, ref int p, out object? v)
    {
        v = null;
        // The markers follow AMF0: 0x00 number, 0x01 boolean, 0x02 string, 0x03 object, 0x05 null,
        // 0x06 undefined, 0x08 ECMA array, 0x0A strict array, 0x0C long string.
        byte t = m[p++];
        switch (t)
        {
            case 0x00:
                v = BinaryPrimitives.ReadDoubleBigEndian(m.AsSpan(p, 8)); p += 8; return true;
            case 0x01:
                v = m[p++] != 0; return true;
            case 0x02:
                v = Utf8(m, ref p); return true;
            case 0x03:
                v = Props(m, ref p); return true;
            // Null and undefined both decode to null and have no payload.
            case 0x05:
            case 0x06:
                return true;
            // The ECMA array's 32-bit count is skipped, and its entries are read like an object's,
            // up to the end marker.
            case 0x08:
                p += 4; // 件数（目安）
                v = Props(m, ref p); return true;
            case 0x0A:
            {
                // A strict array is a 32-bit count of typed values with no keys. An unknown marker
                // inside it fails the whole value.
                int n = (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(p, 4)); p += 4;
                var arr = new List<object?>(n);
                for (int i = 0; i < n; i++)
                {
                    if (!TryRead(m, ref p, out var e)) return false;
                    arr.Add(e);
                }
                v = arr; return true;
            }
            case 0x0C:
            {
                // A long string uses a 32-bit byte count in place of the 16-bit one.
                int n = (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(p, 4)); p += 4;
                v = Encoding.UTF8.GetString(m, p, n); p += n; return true;
            }
            default:
                return false;
        }
    }

    private static Dictionary<string, object?> Props(byte[] m, ref int p)
    {
        var d = new Dictionary<string, object?>();
        // The loop stops at the end marker, at the end of the body, or on an unreadable value, and
        // returns the entries gathered so far. A repeated key keeps its last value.
        while (p + 3 <= m.Length)
        {
            if (m[p] == 0 && m[p + 1] == 0 && m[p + 2] == 0x09) { p += 3; break; }
            var k = Utf8(m, ref p);
            if (!TryRead(m, ref p, out var e)) break;
            d[k] = e;
        }
        return d;
    }

    private static string Utf8(byte[] m, ref int p)
    {
        // The length is 16-bit big-endian, so the bytes 00 07 announce 7 bytes of UTF-8 text.
        int n = (m[p] << 8) | m[p + 1];
        p += 2;
        var s = Encoding.UTF8.GetString(m, p, n);
        p += n;
        return s;
    }
}
