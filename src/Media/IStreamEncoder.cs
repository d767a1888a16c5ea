/*
 * Live-stream encoder interface built on the device's own encoders. Call Begin first with the
 * video and audio settings, then pass frames to EncodeVideo and PCM to EncodeAudio with
 * millisecond timestamps. Finish with End, which closes only the input side. Encoded output
 * arrives through the Packet event in a fixed order, and VideoConfig and AudioConfig can be read
 * only after a successful Begin.
 */
namespace NorroRia.Media;

/// <summary>
/// ライブ配信用の取り込みエンコード。端末のエンコーダを使う:
/// Android は MediaCodec（H.264 High・AAC-LC。録画の標準設定と一致させる）、
/// dotnet-ios は VideoToolbox への P/Invoke。
/// アプリとして押し出す送出先（LiveKit）がなく、配信には RTMPS くらいしか口がないため採る（端末側で前例を調べ切れていないので、採用時に再確認する）。
/// 入力は端末の保存済み制作物の再生と同じ合成中間形式。視点を切るのは録画済みペアーからで、カメラを動かすのではない。
/// エコーは録らない（出力は学習素材ですらない）。顔の輪郭は撮像の 68 点を正本にする。
/// </summary>
public interface IStreamEncoder : IDisposable
{
    string Name { get; }
    /// <summary>既定は端末の系列の掲示（Android は CodecDiag の行と同じ書式）。値が入ったところで置き換える</summary>
    Action<string>? Log { get; set; }
    /// <summary>
    /// パケットが確定集合に入る順（ストリーム ID の昇順）で出る。無秩序に出すと AVCC /
    /// Annex-B の検査で落とされるため、受け側の口もそう扱う。実装は口から呼ばれないようにする。
    /// </summary>
    event Action<StreamPacket>? Packet;
    /// <summary>AVCC（長さ 4 バイト前置・001 ラベルなし）の configurationRecord。成功後だけ参照する</summary>
    byte[]? VideoConfig { get; }
    /// <summary>AAC-LC の AudioSpecificConfig。成功後だけ参照する</summary>
    byte[]? AudioConfig { get; }
    /// <summary>エンコーダー設定を出す。RGBA 変換・リサンプル緩衝・変調器・パケット化の緩衝はここで作る</summary>
    EncodeResult Begin(int width, int height, int fps, int videoBitrate, int sampleRate, int channels, int audioBitrate);
    /// <summary>映像を 1 枚通す。RGBA 8bit（RGBA 端の既定）</summary>
    EncodeResult EncodeVideo(ReadOnlySpan<byte> rgba, long ptsMs, bool forceKey);
    /// <summary>音声を通す。PCM 16bit（変換開始が 16kHz mono に整える）</summary>
    EncodeResult EncodeAudio(ReadOnlySpan<short> pcm, long ptsMs);
    /// <summary>入力の口だけを閉じる。未確定の可変長が残っている間は出力の口を開けておく。排出しない</summary>
    void End();
}
