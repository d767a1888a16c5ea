/*
 * Stands in for CommunityToolkit.Maui.Core.Primitives.MediaElementState: the states a
 * MediaElement moves through while it opens, plays, pauses, stops or fails.
 */
namespace CommunityToolkit.Maui.Core.Primitives;

/// <summary>State of a media element.</summary>
public enum MediaElementState
{
    None,
    Opening,
    Buffering,
    Playing,
    Paused,
    Stopped,
    Failed,
}
