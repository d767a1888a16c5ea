/*
 * Runs an Apple voice-isolation Audio Unit over a whole in-memory signal offline and returns the
 * result aligned to the input, and encodes float channels as 16-bit PCM WAV. Separate copies the
 * per-channel arrays into a non-interleaved float buffer. It plays that buffer through a player
 * node into the effect, inside an engine in offline manual-rendering mode. It then pulls rendered
 * blocks until the effect's latency has been rendered past, dropping the leading frames that
 * latency delays. Wav16Bytes writes a 44-byte RIFF header and interleaved little-endian samples,
 * and WriteWav16 saves those bytes to disk.
 */
using AudioUnit;
using AVFoundation;

namespace NorroRia.Audio;

/// <summary>人の声だけを残す「声分離」効果（AUVoiceIsolation）を、画面もマイクも使わずにオフラインで当てる。</summary>
public static class SoundIsolationVoice
{
    /// <summary>
    /// Maximum frames per RenderOffline call; it is also the limit given to manual rendering mode
    /// and the capacity of the render buffer, so no request can exceed it.
    /// </summary>
    private const uint Block = 4096;

    /// <summary>AUVoiceIsolation の部品番地「vois」。</summary>
    private const int SubTypeVois = 1987012979;

    /// <param name="input">入れる音。<c>[チャンネルの番号][そのチャンネルの標本]</c>の並びで、標本は −1〜1 の範囲。</param>
    /// <returns><c>input</c> と同じ大きさで、声だけを残したもの。始まりがそろい、末尾の伸びは切る。</returns>
    public static Result Separate(float[][] input, int sampleRate, Kind kind)
    {
        // Every channel is assumed to be as long as the first; an empty outer array fails here.
        var channels = input.Length;
        var frames = input[0].Length;
        using var fmt = new AVAudioFormat(AVAudioCommonFormat.PCMFloat32, sampleRate, (uint)channels, false);
        using var buf = new AVAudioPcmBuffer(fmt, (uint)frames);
        buf.FrameLength = (uint)frames;
        for (var c = 0; c < channels; c++)
            System.Runtime.InteropServices.Marshal.Copy(input[c], 0, ChannelPointer(buf, c), frames);

        var desc = new AudioComponentDescription
        {
            ComponentType = AudioComponentType.Effect,
            ComponentSubType = (AudioUnitSubType)SubTypeVois,
            ComponentManufacturer = AudioComponentManufacturerType.Apple,
        };
        using var engine = new AVAudioEngine();
        if (!engine.EnableManualRenderingMode(AVAudioEngineManualRenderingMode.Offline, fmt, Block, out var err))
            throw new InvalidOperationException("オフライン描画にできない：" + err?.LocalizedDescription);
        using var player = new AVAudioPlayerNode();
        using var eff = new AVAudioUnitEffect(desc);
        engine.AttachNode(player);
        engine.AttachNode(eff);
        engine.Connect(player, eff, fmt);
        engine.Connect(eff, engine.MainMixerNode, fmt);
        // Parameter 0 is used as the wet amount and parameter 1 as the Kind value; if either is
        // missing, setup stops with an exception before rendering.
        var tree = eff.AUAudioUnit.ParameterTree ?? throw new InvalidOperationException("パラメータの木が無い");
        var wet = tree.GetParameter(0)
                  ?? throw new InvalidOperationException("Wet が無い");
        var ty = tree.GetParameter(1)
                 ?? throw new InvalidOperationException("種類が無い");
        wet.Value = 100;
        ty.Value = (float)kind;
        engine.Prepare();
        if (!engine.StartAndReturnError(out err))
            throw new InvalidOperationException("始められない：" + err?.LocalizedDescription);

        // 音が始まらない分を、業の際に積んでおく。
        var readWet = wet.Value;
        var readType = ty.Value;
        var latencySeconds = eff.Latency;
        // Latency in frames, e.g. 0.0068 s at 44100 Hz gives 299.88, rounded to 300; rendering
        // runs that many frames past the input so the delayed tail is still captured.
        var lat = (int)Math.Round(latencySeconds * sampleRate, MidpointRounding.AwayFromZero);
        var totalFrames = frames + lat;
        player.ScheduleBuffer(buf, () => { });
        player.Play();
        using var pcm = new AVAudioPcmBuffer(engine.ManualRenderingFormat, Block);
        var output = new float[channels][];
        for (var c = 0; c < channels; c++) output[c] = new float[frames];
        var done = 0; // 今までに取った標本の数（始まりからの足し算。割って使わない）
        var notReady = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (done < totalFrames)
        {
            var status = engine.RenderOffline((uint)Math.Min(Block, totalFrames - done), pcm, ref err);
            if (status == AVAudioEngineManualRenderingStatus.Success)
            {
                var got = (int)pcm.FrameLength;
                // With lat 300 and frames 10000, the first block (done 0, got 4096) skips 300 and
                // copies 3796 to index 0, the next copies 4096 to index 3796, and the last request
                // of 2108 lands at 7892, ending exactly at 10000; if lat exceeds a block, take is
                // negative and that block is dropped.
                var from = Math.Max(0, lat - done); // この束の中で、声を残すぶんの始まり
                var take = Math.Min(got - from, frames - Math.Max(0, done - lat));
                if (take > 0)
                    for (var c = 0; c < channels; c++)
                        System.Runtime.InteropServices.Marshal.Copy(
                            source: ChannelPointer(pcm, c) + from * sizeof(float),
                            destination: output[c],
                            startIndex: Math.Max(0, done - lat),
                            length: take);
                done += got;
            }
            else if (status is AVAudioEngineManualRenderingStatus.InsufficientDataFromInputNode
                   or AVAudioEngineManualRenderingStatus.CannotDoInCurrentContext)
            {
                // Waiting statuses never advance done; after 100000 of them the render is treated
                // as stuck.
                if (++notReady > 100000) throw new InvalidOperationException($"描画が進まない：{status}");
                continue; // 待ちの拍。数えない。
            }
            else throw new InvalidOperationException($"描画に失敗：{status}・{err?.LocalizedDescription}");
        }
        var renderMs = sw.Elapsed.TotalMilliseconds;
        player.Stop();
        engine.Stop();
        return new Result(output, latencySeconds, renderMs, readWet, readType, notReady);
    }

    /// <summary>
    /// FloatChannelData points to an array of per-channel pointers in this non-interleaved format,
    /// so channel i's pointer is read at offset i times the pointer size.
    /// </summary>
    private static nint ChannelPointer(AVAudioPcmBuffer b, int i) =>
        System.Runtime.InteropServices.Marshal.ReadIntPtr(b.FloatChannelData, i * IntPtr.Size);

    /// <summary>ファイルに16ビットで書いて、割った数を返す。</summary>
    public static int WriteWav16(string path, float[][] channels, int sampleRate)
    {
        var wav = Wav16Bytes(channels, sampleRate, out var clipped);
        System.IO.File.WriteAllBytes(path, wav);
        return clipped;
    }

    /// <summary>声だけを残した音と、描画のあいだに測った値。</summary>
    public sealed record Result(float[][] Channels, double LatencySeconds, double RenderMs, float WetRead, float SoundRead, int NotReadyCalls);

    /// <summary>声分離の種類。</summary>
    public enum Kind
    {
        HighQualityVoice = 0,
        Voice = 1,
    }

    /// <summary>16ビットの箱。割った数を数える。</summary>
    public static byte[] Wav16Bytes(float[][] channels, int sampleRate, out int clipped)
    {
        var nch = channels.Length;
        var n = channels[0].Length;
        // 44 header bytes plus two bytes per sample per channel; 1000 stereo frames give 4044
        // bytes.
        var bytes = 44 + n * nch * 2;
        clipped = 0;
        var wav = new byte[bytes];
        // BinaryWriter fills the first 44 bytes of the fixed array little-endian, as RIFF needs;
        // samples are then written by index.
        using (var ms = new System.IO.MemoryStream(wav))
        using (var bw = new System.IO.BinaryWriter(ms))
        {
            bw.Write("RIFF"u8);
            bw.Write(36 + n * nch * 2);
            bw.Write("WAVE"u8);
            bw.Write("fmt "u8);
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)nch);
            bw.Write(sampleRate);
            bw.Write(sampleRate * nch * 2);
            bw.Write((short)(nch * 2));
            bw.Write((short)16);
            bw.Write("data"u8);
            bw.Write(n * nch * 2);
        }
        var o = 44;
        for (var i = 0; i < n; i++)
            for (var c = 0; c < nch; c++)
            {
                // Scaling by 32768 turns 1.0 into 32768, which is counted as clipped and clamped
                // to 32767, while −1.0 maps exactly to −32768 without counting.
                var v = MathF.Round(channels[c][i] * 32768f, MidpointRounding.AwayFromZero);
                if (v > 32767 || v < -32768) clipped++;
                var s = (short)Math.Clamp(v, -32768, 32767);
                wav[o++] = (byte)s;
                wav[o++] = (byte)(s >> 8);
            }
        return wav;
    }
}
