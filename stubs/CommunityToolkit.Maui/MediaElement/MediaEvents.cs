/*
 * Stands in for the event arguments of CommunityToolkit.Maui's MediaElement: a change of state,
 * and a failure with its message.
 */
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Core;

/// <summary>The media element's state changed.</summary>
public sealed class MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState) : EventArgs
{
    public MediaElementState PreviousState { get; } = previousState;
    public MediaElementState NewState { get; } = newState;
}

/// <summary>The media element could not open or play its source.</summary>
public sealed class MediaFailedEventArgs(string errorMessage) : EventArgs
{
    public string ErrorMessage { get; } = errorMessage;
}
