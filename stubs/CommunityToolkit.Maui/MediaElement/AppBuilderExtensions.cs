/*
 * Stands in for CommunityToolkit.Maui.MediaElement's UseMediaElement and its options. The options
 * are kept; the Android view type only matters where Android draws the video.
 */
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

/// <summary>Which Android view draws the video.</summary>
public enum AndroidViewType
{
    SurfaceView,
    TextureView,
}

/// <summary>Options of the media element, given to <see cref="MediaElementBuilderExtensions.UseMediaElement"/>.</summary>
public class MediaElementOptions
{
    internal static AndroidViewType DefaultAndroidViewType { get; private set; } = AndroidViewType.SurfaceView;

    public void SetDefaultAndroidViewType(AndroidViewType androidViewType) => DefaultAndroidViewType = androidViewType;
}

/// <summary>Joins the media element to the app builder.</summary>
public static class MediaElementBuilderExtensions
{
    public static MauiAppBuilder UseMediaElement(this MauiAppBuilder builder, Action<MediaElementOptions>? options = null)
    {
        options?.Invoke(new MediaElementOptions());
        return builder;
    }
}
