/*
 * Stands in for CommunityToolkit.Maui's UseMauiCommunityToolkit: it runs the caller's option
 * setup, whose popup defaults the popups then use. The stand-in views need no handlers of their
 * own, so nothing else is registered.
 */
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

/// <summary>Joins the toolkit to the app builder.</summary>
public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
    {
        options?.Invoke(new Options());
        return builder;
    }
}
