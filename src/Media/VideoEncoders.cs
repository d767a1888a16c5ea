/*
 * Optional video encoder factory; Create yields null while none is set.
 */
namespace NorroRia.Media;

public static class VideoEncoders
{
    /// <summary>無ければ出さない。</summary>
    public static Func<IVideoEncoder>? Factory { get; set; }

    public static IVideoEncoder? Create() => Factory?.Invoke();
}
