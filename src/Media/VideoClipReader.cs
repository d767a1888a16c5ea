/*
 * Holds platform-supplied factories for video frame readers and soundtrack decoding and routes
 * calls to them. Each entry point throws PlatformNotSupportedException with NotYet when its
 * factory is unset.
 */
namespace NorroRia.Media;

/// <summary>読もうとした動画の様子。</summary>
public sealed record VideoClipInfo(
    int Width, int Height, double Fps, double DurationSeconds,
    bool HasAudio, int Rotation, string Note);

/// <summary>
/// 動画のコマと声を読む窓口。実際の読み手は OS ごとに差し込む。
///
/// <para><see cref="Open"/> は指定した時刻から順にコマを読む。</para>
///
/// <para><see cref="OpenLive"/> は「実演の動画」の橋へ渡す口。<see cref="LiveFactory"/> が
/// なければ <see cref="Open"/> で代用する。</para>
///
/// <para><see cref="ReadAudio"/> は動画の声をモノラルの PCM で読む。</para>
/// </summary>
public static class VideoClipReaders
{
    public const string NotYet = "この OS では動画のコマを読めない";

    public static Func<string, double, IVideoClipReader>? Factory { get; set; }

    /// <summary>動画の声を、指定のサンプルレートで PCM に読む手。</summary>
    public static Func<string, int, float[]>? AudioFactory { get; set; }

    /// <summary>
    /// This reflects only Factory, because LiveFactory and AudioFactory are set independently.
    /// </summary>
    public static bool Available => Factory is not null;

    public static IVideoClipReader Open(string path, double startSeconds)
    {
        if (Factory is null) throw new PlatformNotSupportedException(NotYet);
        return Factory(path, startSeconds);
    }

    public static Func<string, double, int, int, IVideoClipReader>? LiveFactory { get; set; }

    /// <summary>
    /// 「実演の動画」の橋用。LiveFactory が決まっていない所では掃引の開き方に代用する。
    /// 環境変数 ATOI_LIVE_VIDEO_HW が "0" の時もソフトの読み手を使い、その旨を Note の頭に記す。
    /// </summary>
    public static IVideoClipReader OpenLive(string path, double startSeconds, int width, int height)
    {
        // Without LiveFactory the call falls back to Open with no note and drops width and height,
        // and the environment variable is only checked when LiveFactory exists.
        if (LiveFactory is null) return Open(path, startSeconds);
        if (Environment.GetEnvironmentVariable("ATOI_LIVE_VIDEO_HW") == "0")
            return new Noted(Open(path, startSeconds), "ソフトの解き（ATOI_LIVE_VIDEO_HW=0）・");
        return LiveFactory(path, startSeconds, width, height);
    }

    public static string? LastAudioNote { get; set; }

    /// <summary>
    /// 動画の声をモノラルの PCM（-1..1 の float）で sampleRate に合わせて読む。
    /// </summary>
    public static float[] ReadAudio(string path, int sampleRate)
    {
        if (AudioFactory is null) throw new PlatformNotSupportedException(NotYet);
        return AudioFactory(path, sampleRate);
    }

    /// <summary>包んだ読み手の Note の頭に一言を足す。</summary>
    sealed class Noted(IVideoClipReader inner, string prefix) : IVideoClipReader
    {
        /// <summary>
        /// Info is copied once at construction with the prefix prepended to Note. Frame reads and
        /// disposal pass straight through, so disposing the wrapper disposes the inner reader.
        /// </summary>
        public VideoClipInfo Info { get; } = inner.Info with { Note = prefix + inner.Info.Note };
        public bool ReadNext(byte[] rgba, out double ptsSeconds) => inner.ReadNext(rgba, out ptsSeconds);
        public void Dispose() => inner.Dispose();
    }
}
