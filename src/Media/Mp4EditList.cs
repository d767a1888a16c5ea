/*
 * Reads MP4 files by loading the top-level moov box into memory and walking its child boxes with
 * FindTop and Children. Each public method opens the file, takes moov and scans the trak boxes for
 * the first audio or video track, which it identifies by the hdlr handler type. ReadAudio turns
 * that track's edit list into a skip and a delay, and VideoCodec reads the first sample-entry
 * type. VideoKeyframeTimes rebuilds presentation times from the sample tables, and VideoRotation
 * reads the track matrix. Every box body is copied into its own array, so no state is shared
 * between calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace NorroRia.Media;

/// <summary>MP4 の ISO/IEC 14496-12 ボックスを辿る読み取り補助——moov/trak の edts/elst・mdia/hdlr・mdhd・minf/stbl・tkhd。
/// 音声のリードイン（編集リスト）、映像のコーデック・同期サンプルの時刻・表示の回転を読む。</summary>
public static class Mp4EditList
{
    /// <summary>音声リードイン。SkipSeconds＝最初の実際の編集の media_time（素材の頭を飛ばす秒数）。
    /// DelaySeconds＝先頭の空の編集（media_time=-1）の合計（再生開始から素材が鳴り出すまでの待ち）。</summary>
    public readonly record struct AudioLeadIn(double SkipSeconds, double DelaySeconds, string Note);

    public static AudioLeadIn? ReadAudio(string path)
    {
        // Unlike the video readers, this method has no exception handler, so open and read
        // failures reach the caller.
        using var fs = File.OpenRead(path);
        var moov = FindTop(fs, "moov");
        if (moov == null) return null;
        var b = moov.AsSpan();
        // mvhd gets its own pass first because empty-edit durations are in movie timescale units,
        // and the trak scan needs that value whatever order the boxes come in. A missing or
        // too-short mvhd gives 0, and the method then returns null.
        uint movieScale = 0;
        foreach (var (name, body) in Children(b))
        {
            if (name == "mvhd") movieScale = TimeScaleOf(body);
        }
        if (movieScale == 0) return null;

        foreach (var (name, body) in Children(b))
        {
            if (name != "trak") continue;
            // Default spans mean "not found", and the IsEmpty checks below rely on that, so a
            // present but zero-length box is treated like an absent one.
            ReadOnlySpan<byte> mdia = default, elstBox = default;
            foreach (var (n2, b2) in Children(body))
            {
                if (n2 == "mdia") mdia = b2;
                else if (n2 == "edts")
                    foreach (var (n3, b3) in Children(b2))
                        if (n3 == "elst") elstBox = b3;
            }
            if (mdia.IsEmpty) continue;

            bool isSoun = false;
            uint mediaScale = 0;
            foreach (var (n2, b2) in Children(mdia))
            {
                // The handler type is at bytes 8-11 of hdlr, after 4 bytes of version/flags and 4
                // of pre_defined.
                if (n2 == "hdlr" && b2.Length >= 12 && Encoding.ASCII.GetString(b2.AsSpan(8, 4)) == "soun")
                    isSoun = true;
                else if (n2 == "mdhd") mediaScale = TimeScaleOf(b2);
            }
            if (!isSoun) continue;
            // Only the first sound track is examined. If that track has no elst, no media
            // timescale, or an elst shorter than its 8-byte header, the whole search ends with
            // null and later tracks are not tried.
            if (elstBox.IsEmpty || mediaScale == 0 || elstBox.Length < 8) return null;

            // elst is a full box: byte 0 is the version, bytes 4-7 are the entry count, and
            // entries start at 8. Version 0 entries are 12 bytes (32-bit duration and media_time
            // plus rate); version 1 entries are 20 bytes (64-bit fields plus rate).
            int version = elstBox[0];
            uint count = BinaryPrimitives.ReadUInt32BigEndian(elstBox.Slice(4));
            int recSize = version == 1 ? 20 : 12;
            int pos = 8;
            double delay = 0;
            // The loop stops at the declared count or when the next record would run past the box,
            // whichever comes first.
            for (uint i = 0; i < count && pos + recSize <= elstBox.Length; i++, pos += recSize)
            {
                long segDur = (long)(version == 1 ? BinaryPrimitives.ReadUInt64BigEndian(elstBox.Slice(pos)) : BinaryPrimitives.ReadUInt32BigEndian(elstBox.Slice(pos)));
                long mediaTime = version == 1
                    ? BinaryPrimitives.ReadInt64BigEndian(elstBox.Slice(pos + 8))
                    : BinaryPrimitives.ReadInt32BigEndian(elstBox.Slice(pos + 4));
                // Empty-edit durations use the movie timescale, while media_time uses the track's
                // media timescale. Example: with movie timescale 1000, an empty edit of 50 adds
                // 0.05 s; a following edit with media_time 1024 at 48000 then returns skip
                // 1024/48000 ≈ 0.0213 s with delay 0.05 s.
                if (mediaTime == -1) delay += (double)segDur / movieScale;          // 空の編集＝素材が鳴り出すまでの待ち
                else
                {
                    // 最初の実際の編集＝素材のこの時刻から鳴り始める
                    return new AudioLeadIn((double)mediaTime / mediaScale, delay, $"elst の編集 {count} 個・media_time {mediaTime}／{mediaScale}・頭の空き {delay * 1000:0.0}ms");
                }
            }
            // 空の編集だけで終わった場合は、その合計を待ちとして返す。
            return delay > 0 ? new AudioLeadIn(0, delay, $"elst の編集 {count} 個・空の編集だけ {delay * 1000:0.0}ms") : null;
        }
        // Reached when no trak carries a soun handler.
        return null;
    }

    /// <summary>映像トラックのコーデック識別（stsd の最初のサンプル記述の 4CC。例 "avc1"/"avc3"/"hvc1"/"hev1"）。
    /// 映像トラックが無い・読めないときは null。</summary>
    public static string? VideoCodec(string path)
    {
        // Only I/O and access errors become null; a missing file also lands here, since
        // file-not-found errors derive from IOException.
        try
        {
            using var fs = File.OpenRead(path);
            var moov = FindTop(fs, "moov");
            if (moov == null) return null;
            foreach (var (name, body) in Children(moov))
            {
                if (name != "trak") continue;
                foreach (var (n2, b2) in Children(body))
                {
                    if (n2 != "mdia") continue;
                    bool isVide = false;
                    byte[]? minf = null;
                    foreach (var (n3, b3) in Children(b2))
                    {
                        if (n3 == "hdlr" && b3.Length >= 12 && Encoding.ASCII.GetString(b3.AsSpan(8, 4)) == "vide") isVide = true;
                        else if (n3 == "minf") minf = b3;
                    }
                    // A video mdia without minf is skipped, so a later trak can still supply the
                    // codec.
                    if (!isVide || minf == null) continue;
                    foreach (var (n3, b3) in Children(minf))
                    {
                        if (n3 != "stbl") continue;
                        // stsd starts with 4 bytes of version/flags and a 4-byte entry count,
                        // followed by the first sample entry's 4-byte size. Its type code is
                        // therefore at bytes 12-15, which needs at least 16 bytes.
                        foreach (var (n4, b4) in Children(b3))
                            if (n4 == "stsd" && b4.Length >= 16) return Encoding.ASCII.GetString(b4.AsSpan(12, 4));
                    }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>映像トラックの同期サンプル（キーフレーム）の表示時刻（秒・昇順）——stts／ctts／stss（ISO 14496-12）から求め、
    /// 編集リストの最初の実際の編集の media_time だけずらす。stss が無ければ全サンプルを同期サンプルとみなす。
    /// 映像トラックが無い・読めないときは null。</summary>
    public static List<double>? VideoKeyframeTimes(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var moov = FindTop(fs, "moov");
            if (moov == null) return null;
            var b = moov.AsSpan();
            foreach (var (name, body) in Children(b))
            {
                if (name != "trak") continue;
                byte[]? mdia = null, elst = null;
                foreach (var (n2, b2) in Children(body))
                {
                    if (n2 == "mdia") mdia = b2;
                    else if (n2 == "edts") foreach (var (n3, b3) in Children(b2)) if (n3 == "elst") elst = b3;
                }
                if (mdia == null) continue;
                bool isVide = false; uint mediaScale = 0; byte[]? minf = null;
                foreach (var (n2, b2) in Children(mdia))
                {
                    if (n2 == "hdlr" && b2.Length >= 12 && Encoding.ASCII.GetString(b2.AsSpan(8, 4)) == "vide") isVide = true;
                    else if (n2 == "mdhd") mediaScale = TimeScaleOf(b2);
                    else if (n2 == "minf") minf = b2;
                }
                // Tracks lacking a vide handler, a minf or a nonzero media timescale are skipped.
                // The first video track that passes is the only one used, because every path below
                // returns.
                if (!isVide || minf == null || mediaScale == 0) continue;
                // stts（復号時刻の増分）/ ctts（表示順の補正）/ stss（同期サンプル＝無ければ全サンプル）。
                byte[]? stts = null, ctts = null, stss = null;
                foreach (var (n2, b2) in Children(minf))
                {
                    if (n2 != "stbl") continue;
                    foreach (var (n3, b3) in Children(b2))
                    {
                        if (n3 == "stts") stts = b3;
                        else if (n3 == "ctts") ctts = b3;
                        else if (n3 == "stss") stss = b3;
                    }
                }
                // A missing stts, or one shorter than its 8-byte header, gives null for the whole
                // file.
                if (stts == null || stts.Length < 8) return null;
                var dts = new List<long>();      // 各サンプルの時刻（トラック時間単位）
                // 各サンプルは少なくとも 1 バイトをファイルに占めるので、ファイルの長さを超える数は壊れた stts とみなす。
                long maxSamples = Math.Min(fs.Length, Array.MaxLength);
                long t = 0;
                uint sc = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(4));
                // Each stts entry is a (sample count, delta) pair; starting from t=0, entry (3,
                // 512) adds decode times 0, 512 and 1024 and leaves t at 1536.
                for (int i = 0, o = 8; i < sc && o + 8 <= stts.Length; i++, o += 8)
                {
                    uint cnt = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(o));
                    uint dur = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(o + 4));
                    // The check runs before each run is expanded, so a single entry with a huge
                    // count fails before anything is added. The long cast keeps the sum from
                    // overflowing.
                    if (dts.Count + (long)cnt > maxSamples) return null;
                    for (uint k = 0; k < cnt; k++) { dts.Add(t); t += dur; }
                }
                // ctts offsets are added to samples in order, run by run. Version 1 reads them as
                // signed 32-bit values and version 0 as unsigned; the j bound ignores entries
                // beyond the stts sample total.
                if (ctts != null && ctts.Length >= 8)
                {
                    int ver = ctts[0]; int j = 0;
                    uint cc = BinaryPrimitives.ReadUInt32BigEndian(ctts.AsSpan(4));
                    for (int i = 0, o = 8; i < cc && o + 8 <= ctts.Length; i++, o += 8)
                    {
                        uint cnt = BinaryPrimitives.ReadUInt32BigEndian(ctts.AsSpan(o));
                        long off = ver == 1 ? BinaryPrimitives.ReadInt32BigEndian(ctts.AsSpan(o + 4)) : BinaryPrimitives.ReadUInt32BigEndian(ctts.AsSpan(o + 4));
                        for (uint k = 0; k < cnt && j < dts.Count; k++, j++) dts[j] += off;
                    }
                }
                // 編集リストの最初の実際の編集（media_time が -1 でないもの）の media_time だけずらす。
                long shift = 0;
                // An elst with entry count zero leaves shift at 0. Otherwise records are scanned
                // up to the box end, without using the count, with the same 12- and 20-byte
                // layouts as in ReadAudio.
                if (elst != null && elst.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(elst.AsSpan(4)) > 0)
                {
                    int ver = elst[0]; int int0 = 8, recSize0 = ver == 1 ? 20 : 12;
                    for (int pos = int0; pos + recSize0 <= elst.Length; pos += recSize0)
                    {
                        long mediaTime = ver == 1 ? BinaryPrimitives.ReadInt64BigEndian(elst.AsSpan(pos + 8)) : BinaryPrimitives.ReadInt32BigEndian(elst.AsSpan(pos + 4));
                        if (mediaTime != -1) { shift = mediaTime; break; }
                    }
                }
                var keys = new List<double>();
                // Example: with media timescale 12800 and shift 1024, a sample with decode time 0
                // and ctts offset 1024 gives 0 s. Samples presented before the shift come out
                // negative.
                if (stss == null) keys.AddRange(dts.Select(d => (double)(d - shift) / mediaScale));
                else
                {
                    if (stss.Length < 8) return null;
                    uint sc2 = BinaryPrimitives.ReadUInt32BigEndian(stss.AsSpan(4));
                    // stss lists 1-based sample numbers, 4 bytes each after the 8-byte header;
                    // numbers outside the sample list, including 0, are dropped.
                    for (int i = 0, o = 8; i < sc2 && o + 4 <= stss.Length; i++, o += 4)
                    {
                        int idx = (int)BinaryPrimitives.ReadUInt32BigEndian(stss.AsSpan(o)) - 1;   // 1-origin
                        if (idx >= 0 && idx < dts.Count) keys.Add((double)(dts[idx] - shift) / mediaScale);
                    }
                }
                // Sorting is needed because composition offsets can make presentation order differ
                // from decode order.
                keys.Sort();
                return keys;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>映像トラックの表示の回転（tkhd の matrix から VideoFrameFit.RotationFromTransform で求める）。
    /// tkhd は version 0/1 で matrix の位置が違う。映像トラックや tkhd が無い・読めないときは null。</summary>
    public static int? VideoRotation(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var moov = FindTop(fs, "moov");
            if (moov == null) return null;
            foreach (var (name, body) in Children(moov))
            {
                if (name != "trak") continue;
                byte[]? tkhd = null;
                bool isVide = false;
                // tkhd and the handler type are taken from the same trak in one pass over its
                // children.
                foreach (var (n2, b2) in Children(body))
                {
                    if (n2 == "tkhd") tkhd = b2;
                    else if (n2 == "mdia") foreach (var (n3, b3) in Children(b2))
                        if (n3 == "hdlr" && b3.Length >= 12 && Encoding.ASCII.GetString(b3.AsSpan(8, 4)) == "vide") isVide = true;
                }
                if (!isVide) continue;
                // A video track without tkhd ends the search with null instead of moving on to
                // another track.
                if (tkhd == null) return null;
                // The fixed fields before the matrix take 24 bytes in version 0 and 36 in version
                // 1, followed by 16 more (reserved, layer, alternate group, volume, reserved). The
                // matrix is nine 32-bit values, hence the off + 36 length check.
                int off = (tkhd[0] == 1 ? 36 : 24) + 16;   // version → 行列(36 バイト)
                if (tkhd.Length < off + 36) return null;
                // The first two matrix entries are read as 16.16 fixed point, so a raw 65536
                // becomes 1.0 and -65536 becomes -1.0.
                double a = BinaryPrimitives.ReadInt32BigEndian(tkhd.AsSpan(off)) / 65536.0;
                double c = BinaryPrimitives.ReadInt32BigEndian(tkhd.AsSpan(off + 4)) / 65536.0;
                return VideoFrameFit.RotationFromTransform(a, c);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>VideoCodec が返した 4CC が HEVC 系（hvc1/hev1/dvh1/dvhe）かどうか。</summary>
    public static bool IsHevc(string codec) => codec is "hvc1" or "hev1" or "dvh1" or "dvhe";

    // ——以下 内部補助——
    private static uint TimeScaleOf(ReadOnlySpan<byte> fullBox) =>
        fullBox.Length >= 24 ? BinaryPrimitives.ReadUInt32BigEndian(fullBox.Slice(fullBox[0] == 1 ? 20 : 12)) : 0u;

    /// <summary>トップレベルのボックスを探して（サイズ 1＝large size、0＝ファイルの終端まで）内容を返す。内容は最大 256MB。</summary>
    private static byte[]? FindTop(Stream s, string want)
    {
        // Seeks from header to header and reads only headers until the wanted type appears, so
        // large boxes before moov are skipped without being read.
        Span<byte> hdr = stackalloc byte[16];
        long off = 0, end = s.Length;
        while (off + 8 <= end)
        {
            s.Position = off;
            if (s.Read(hdr.Slice(0, 8)) < 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(hdr);
            string typ = Encoding.ASCII.GetString(hdr.Slice(4, 4));
            int hl = 8;
            // Size 1 means a 64-bit size follows the type, making the header 16 bytes; size 0
            // means the box runs to the end of the file.
            if (size == 1) { if (s.Read(hdr.Slice(8, 8)) < 8) return null; size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr.Slice(8)); hl = 16; }
            else if (size == 0) size = end - off;
            // A size smaller than its own header, or one reaching past the file end, stops the
            // walk with null. Because every accepted size is at least 8, off always advances.
            if (size < hl || off + size > end) return null;
            if (typ == want)
            {
                // Bodies over 256 MB return null instead of being allocated.
                if (size - hl > 256L * 1024 * 1024) return null;
                var buf = new byte[size - hl];
                s.Position = off + hl;
                // ReadExactly throws if the stream ends early; the video readers catch that as an
                // IOException.
                s.ReadExactly(buf);
                return buf;
            }
            off += size;
        }
        return null;
    }

    /// <summary>子ボックスの列挙（名前と内容）。壊れたサイズに当たったらそこで止める。</summary>
    private static List<(string Name, byte[] Body)> Children(ReadOnlySpan<byte> b)
    {
        // Uses the same size rules as FindTop, but within the parent body: size 0 runs to the
        // parent's end, and the first malformed box stops enumeration while keeping the boxes
        // before it. Each body is copied with ToArray, so the list outlives the span.
        var r = new List<(string, byte[])>();
        int i = 0;
        while (i + 8 <= b.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.Slice(i));
            string typ = Encoding.ASCII.GetString(b.Slice(i + 4, 4));
            int hl = 8;
            if (size == 1) { if (i + 16 > b.Length) break; size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.Slice(i + 8)); hl = 16; }
            else if (size == 0) size = b.Length - i;
            if (size < hl || i + size > b.Length) break;
            r.Add((typ, b.Slice(i + hl, (int)size - hl).ToArray()));
            // size has already been bounded by the span length, so the int casts keep its value.
            i += (int)size;
        }
        return r;
    }
}
