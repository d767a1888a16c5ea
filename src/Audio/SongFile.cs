/*
 * Converts a chosen song file into 16-bit WAV bytes plus an Info record, and reads gapless
 * metadata from MP3 and AAC files. ToWav16 picks a path from the lower-cased extension: .wav bytes
 * are returned unchanged after their header is parsed for Info, while .m4a and .mp3 go through
 * DecodeApple. DecodeApple reads planar 32-bit float channels from AVAudioFile in chunks and hands
 * them on to be packed as 16-bit WAV. ReadMp3Gapless and ReadITunSmpb scan raw file bytes on their
 * own and return null whenever a header or tag cannot be found. Failures that callers act on
 * surface as StoppedException with a short reason code.
 */
using System.Runtime.InteropServices;
using System.Text;

using AVFoundation;

using Foundation;

namespace NorroRia.Audio;


// 曲の素材をコードに渡す前に呼吸させる層。録音（MicRecorder）の手前に置く
// もう一つの口で、戻りは同じ —— 標本 [ch][軸]（2ch は L,R＝信号AからB）と標本化周波数
//
// 素材は三つの形で来る：.wav（左右一組をそのまま）・単音の録音（呼吸させ、子音を戻して
// 右右左）・曲（複数音を呼吸させ、歌の帯に下ろす）。呼吸はすべて同じ一つの口
// （SoundIsolationVoice.Separate）を通る。一台の上で降りることが先にあって、
// 曲を持たない端末も同じ組から読める
public static class SongFile
{
    // MP3 デコーダが頭に置く立ち上げ音の前置（標本の数）
    public const int Mp3DecoderDelay = 529;

    // 止められた理由。失敗は種で攻める——呼び出し元がボタンへ落とす
    //   no_mac_route ／ no_key_black·no_key_music ／ read_failed ／
    //   separation_failed ／ convert_failed ／ send_failed ／ unsupported_format
    public sealed class StoppedException : Exception
    {
        /// <summary>
        /// Holds the short code, such as unsupported_format, while the readable text travels in the
        /// base Exception message.
        /// </summary>
        public string Reason { get; }
        public StoppedException(string reason, string message) : base(message) => Reason = reason;
    }

    // 標本を 16bit の .wav に綴じる。範囲を二で割って定数を光らせている以上、見える波形と
    // いま動く定数の標本を噛み合わせに持つ。はみ出した標本は巻ける範囲に置き、数を返す
    public static byte[] Wav16(float[][] channels, int sampleRate, out int clipped)
    {
        // The frame count comes from channel 0 only, so every other channel must be at least that
        // long, and an empty channels array throws here.
        int ch = channels.Length, n = channels[0].Length;
        // Two bytes per sample per channel, so 1000 stereo frames give 4000 data bytes.
        int data = n * ch * 2;
        clipped = 0;
        // 44 bytes is the RIFF, fmt and data header with a 16-byte fmt chunk, so the payload
        // starts right after it.
        byte[] wav = new byte[44 + data];
        // The writer fills the preallocated array in place, so disposing it leaves wav intact with
        // no copy.
        using (var ms = new MemoryStream(wav))
        using (var bw = new BinaryWriter(ms))
        {
            // The RIFF size leaves out its first 8 bytes: 4 for WAVE, 24 for the fmt chunk and 8
            // for the data header make 36 plus the data.
            bw.Write("RIFF"u8); bw.Write(36 + data);
            bw.Write("WAVE"u8); bw.Write("fmt "u8);
            // The fmt size is 16 and format tag 1 means integer PCM; BinaryWriter writes
            // little-endian, as WAV requires.
            bw.Write(16); bw.Write((short)1); bw.Write((short)ch); bw.Write(sampleRate);
            // At 48000 Hz stereo this is a byte rate of 192000 and a block align of 4.
            bw.Write(sampleRate * ch * 2); bw.Write((short)(ch * 2)); bw.Write((short)16);
            bw.Write("data"u8); bw.Write(data);
        }
        // Samples are interleaved frame by frame, L then R for stereo, starting right after the
        // header.
        int o = 44;
        for (int i = 0; i < n; i++)
        {
            for (int c = 0; c < ch; c++)
            {
                // Scaling by 32768 maps -1.0 exactly to -32768, while +1.0 becomes 32768 and
                // counts as clipped; 0.5 becomes 16384.
                float r = MathF.Round(channels[c][i] * 32768f, MidpointRounding.AwayFromZero);
                if (r > 32767 || r < -32768) clipped++;
                // Out-of-range values are clamped rather than wrapped, so an overshoot saturates
                // at the extreme.
                short s = (short)Math.Clamp(r, short.MinValue, short.MaxValue);
                wav[o++] = (byte)s; wav[o++] = (byte)(s >> 8);
            }
        }
        return wav;
    }

    // 選んだ音を 16bit の左右一組に直す。Info には込められた数（clipped）が返る
    public static byte[] ToWav16(string path, out Info info)
    {
        // The format is decided by the name alone, without case, and the file contents are not
        // sniffed.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".wav")
        {
            var bytes = File.ReadAllBytes(path);
            try
            {
                (_, int dataSize, int channels, int sampleRate, int bits) = LyricLines.WavInfo(bytes);
                // Frames is the data size over the block size, so 1764000 bytes of 16-bit stereo
                // make 441000 frames; Clipped is 0 because the bytes pass through as they are.
                info = new Info("wav", sampleRate, channels,
                    dataSize / (channels * bits / 8), 0);
            }
            catch (FormatException ex) { throw new StoppedException("unsupported_format", ex.Message); }
            return bytes;
        }
        // The extension without its dot becomes Info.Kind.
        if (ext is ".m4a" or ".mp3") return DecodeApple(path, ext.TrimStart('.'), out info);
        throw new StoppedException("unsupported_format", $"読める形式は .wav・.m4a・.mp3（{ext}）");
    }

    // Apple のデコーダ（AVAudioFile）で m4a を開き標本化周波数と左右そのままで読む。
    // Frames は入口の標本の数——戻る立ち上げ音の前置も、戻りの標本を入口の
    // 標本のそばへ置かねばならない限り、この数に掛かる（03 の編の +529 標本が導いた原因）
    private static byte[] DecodeApple(string path, string kind, out Info info)
    {
        using var url = NSUrl.FromFilename(path);
        // The constructor reports failure through error rather than by throwing, so error is
        // checked inside the try, where the file is still disposed.
        var file = new AVAudioFile(url, out var error);
        try
        {
            if (error is not null)
                throw new StoppedException("read_failed", "AVAudioFile で開けない：" + error.LocalizedDescription);
            AVAudioFormat f = file.ProcessingFormat;
            int ch = (int)f.ChannelCount; int sr = (int)Math.Round(f.SampleRate);
            if (ch is not (1 or 2))
                throw new StoppedException("unsupported_format", $"1〜2ch だけ読める（{ch}ch）");
            // The copy loop reads one float pointer per channel, so only non-interleaved 32-bit
            // float processing formats are accepted.
            if (f.CommonFormat != AVAudioCommonFormat.PCMFloat32 || f.Interleaved)
                throw new StoppedException("read_failed",
                    $"読み出しの形が想定外（{f.CommonFormat}・交互 {f.Interleaved}）");
            // Each channel array is sized for the file's full frame length up front.
            long total = file.Length;
            var s = new float[ch][];
            for (int c = 0; c < ch; c++) s[c] = new float[total];
            // At most 262144 frames are read per call, so one reused buffer bounds memory whatever
            // the song length.
            const uint chunk = 262144;
            using var buf = new AVAudioPcmBuffer(f, chunk);
            long got = 0;
            while (got < total)
            {
                // The last request shrinks to the frames that remain, so it never asks past total.
                if (!file.ReadIntoBuffer(buf, (uint)Math.Min(chunk, total - got), out error)
                    || error is not null)
                    throw new StoppedException("read_failed",
                        $"読み出しに失敗（{got}/{total} 標本）：{error?.LocalizedDescription}");
                int frames = (int)buf.FrameLength;       // このコマが詰めた数（尻のコマ・05/29 の穴が噛んだ形）
                // A read that yields no frames ends the loop, so it cannot spin forever.
                if (frames == 0) break;
                // FloatChannelData points to an array of per-channel pointers; entry c sits at c
                // times the pointer size, and its frames are copied to offset got in that channel.
                nint p = buf.FloatChannelData;
                for (int c = 0; c < ch; c++)
                    Marshal.Copy(Marshal.ReadIntPtr(p, c * IntPtr.Size), s[c], (int)got, frames);
                got += frames;
            }
            if (got < total)                             // 読みかけなら終端に割る0の窪みを作らない
                for (int c = 0; c < ch; c++) Array.Resize(ref s[c], (int)got);
            // Info receives the frames actually read and the clip count returned here.
            var wav = SoundIsolationVoice.Wav16Bytes(s, sr, out int clipped);
            info = new Info(kind, sr, ch, got, clipped);
            return wav;
        }
        finally { file?.Dispose(); }
    }

    // MP3 の隙間なしコーデック情報（LAME タグ）：[前置きの標本][詰め物の標本]
    // [コマの数][コマあたりの標本の数][標本化周波数（ヘッダから）]。分からない時は無い
    public static Mp3Gapless? ReadMp3Gapless(string path)
    {
        // 前つめの標識（ID3v2・先頭に挿まれた0・同期が途切れたフレーム）を越えてから
        // ヘッダを見る——ここで止めると、前つめに標識を持つ生成器の m4a が検査格子で
        // 常に止まる（噛んだ：tail-covered.m4a・11MB）
        byte[] head;
        using (var fs = File.OpenRead(path))
        {
            // Only the first 64 KiB is examined, so a tag larger than that leads to null.
            head = new byte[Math.Min(fs.Length, 65536)];
            fs.ReadExactly(head);
        }
        int i = 0;
        if (head.Length >= 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
        {
            // The ID3v2 size is syncsafe, four 7-bit groups: bytes 00 00 02 01 give 2*128+1 = 257,
            // so the scan starts at 267.
            int body = (head[6] & 0x7f) << 21 | (head[7] & 0x7f) << 14
                     | (head[8] & 0x7f) << 7 | (head[9] & 0x7f);
            i = 10 + body + ((head[5] & 0x10) != 0 ? 10 : 0);   // 終止標（0x10）があれば更に10
        }
        while (i + 4 <= head.Length && (head[i] != 0xFF || (head[i + 1] & 0xE0) != 0xE0)) i++;
        if (i + 4 > head.Length) return null;
        // versionLayer holds the MPEG version field (3 is MPEG-1, 2 is MPEG-2, 0 is MPEG-2.5, 1 is
        // reserved); layer 1 means Layer III.
        int versionLayer = head[i + 1] >> 3 & 3, layer = head[i + 1] >> 1 & 3;
        int rateIdx = head[i + 2] >> 2 & 3, mode = head[i + 3] >> 6 & 3;
        if (layer != 1 || rateIdx == 3 || versionLayer == 1) return null;
        int[] rates = { 44100, 48000, 32000 };
        // Rate index 0 gives 44100 for MPEG-1, 22050 for MPEG-2 and 11025 for MPEG-2.5.
        int sr = versionLayer == 3 ? rates[rateIdx] : versionLayer == 2 ? rates[rateIdx] / 2 : rates[rateIdx] / 4;
        bool mpeg1 = versionLayer == 3;
        // The Xing or Info tag follows the 4-byte header and the side info, whose length depends
        // on the version and on mono (mode 3).
        int side = mpeg1 ? (mode == 3 ? 17 : 32) : (mode == 3 ? 9 : 17);
        int xing = i + 4 + side;
        if (xing + 8 > head.Length) return null;
        string tag = Encoding.ASCII.GetString(head, xing, 4);
        if (tag != "Xing" && tag != "Info") return null;
        // The flags are big-endian: 1 frames, 2 bytes, 4 a 100-byte TOC, 8 quality; each field
        // present is stepped over.
        int flags = head[xing + 4] << 24 | head[xing + 5] << 16 | head[xing + 6] << 8 | head[xing + 7];
        int p = xing + 8;
        long frames = -1;
        if ((flags & 1) != 0) { frames = (uint)(head[p] << 24 | head[p + 1] << 16 | head[p + 2] << 8 | head[p + 3]); p += 4; }
        if ((flags & 2) != 0) p += 4;
        if ((flags & 4) != 0) p += 100;
        if ((flags & 8) != 0) p += 4;
        // Without a frame count the sample total cannot be derived, so the tag is rejected.
        if (frames < 0 || p + 24 > head.Length) return null;
        string encoder = Encoding.ASCII.GetString(head, p, 9).TrimEnd('\0', ' ');
        int d = p + 21;
        // The LAME delay and padding pack into three bytes at offset 21: 24 00 6C gives a delay of
        // 576 and padding of 108.
        int delay = head[d] << 4 | head[d + 1] >> 4;
        int padding = (head[d + 1] & 0xF) << 8 | head[d + 2];
        int spf = mpeg1 ? 1152 : 576;
        return new Mp3Gapless(delay, padding, frames, spf, sr,
            $"{tag}・{encoder}・コマ {frames}・前置き {delay}・詰め物 {padding}・{sr}Hz");
    }

    // AAC（m4a）の隙間なし箇所
    //   Apple・AVAssetWriter：moov/meta/ilst の iTunSMPB 原子（utf‑8 の行）が尻詰めの数を
    //     持つ——前置きは数えずに置かれ、歌に前置きが挟まる（09/30 の立ち上げ音は入口に聞こえて戻りに消えていた）。
    //     前置きはまず入口に持ち込む——4096（編ごとの前置された数）+529（03 の
    //     編で見把握につかまえた、立ち上げ音の前置）。元の数が無い曲は直さない
    //   ffmpeg: aac は編／先頭の無音を 1024（編の数）へ直す（録りの止まりへ条件が移る）
    public static ITunSmpb? ReadITunSmpb(string path)
    {
        byte[] bytes;
        // Any read failure yields null rather than a stop.
        try { bytes = File.ReadAllBytes(path); } catch { return null; }
        ReadOnlySpan<byte> marker = "iTunSMPB"u8;
        int at = bytes.AsSpan().IndexOf(marker);
        if (at < 0) return null;
        // The data atom must start within 64 bytes of the marker, otherwise the match is not used.
        int d = bytes.AsSpan(at).IndexOf("data"u8);
        if (d < 0 || d > 64) return null;
        int dStart = at + d + 4 + 8;        // [長さ][data][種別・言語の4] + (部類・地の2+2)
        // The atom size is the big-endian 4 bytes before data, reversed for BitConverter;
        // subtracting 16 drops the size, the type and the 8-byte header.
        int dLen = BitConverter.ToInt32(new byte[]
            { bytes[at + d - 1], bytes[at + d - 2], bytes[at + d - 3], bytes[at + d - 4] }) - 16;
        if (dStart < 0 || dLen <= 0 || dStart + dLen > bytes.Length) return null;
        string text = Encoding.ASCII.GetString(bytes, dStart, dLen);
        // The tokens are hex, with token 1 the delay, token 2 the padding and token 3 the length;
        // token 0 is skipped.
        var tok = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length < 4) return null;
        try { return new ITunSmpb(Convert.ToInt32(tok[1], 16), Convert.ToInt32(tok[2], 16),
                                  Convert.ToInt64(tok[3], 16)); }
        catch (FormatException) { return null; }
    }

    // 教材が付けた読み出しの数の呼び名（媒体・前置き・詰め物）。貼り付く時の標識から間違える
    // ので検査格子では上げず、可視板の台帳にだけ載せる
    public static System.Collections.Generic.Dictionary<string, object>
        LastDetail { get; private set; } = new();

    // 読んだ媒体の形。Samples＝媒体が運ぶ標本の数（コマ×編−前つめ−詰め物）。
    // 戻る立ち上げ音の前置は入口のNode績に置かれた数——decode.Frames へ返し、
    // 入口の標本のそばへ戻す
    public sealed record Info(string Kind, int SampleRate, int Channels, long Frames, int Clipped);
    /// <summary>
    /// 1000 frames of 1152 with delay 576 and padding 1152 give 1150272 samples.
    /// </summary>
    public readonly record struct Mp3Gapless(
        int Delay, int Padding, long FrameCount, int SamplesPerFrame, int SampleRate, string Note)
    { public long Samples => FrameCount * SamplesPerFrame - Delay - Padding; }
    public readonly record struct ITunSmpb(int Delay, int Padding, long Length);
}
