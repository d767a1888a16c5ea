/*
 * Defines the result of a media save and a global hook through which the platform supplies its
 * media library.
 */
using System;

namespace NorroRia.Media;

/// <summary>Result of a media save: whether it succeeded, the error text if not, and where the
/// file ended up if known.</summary>
public readonly record struct MediaSaveResult(
    bool Ok,
    string? Error = null,
    string? Location = null)
{
    /// <summary>
    /// Success never carries an error; Fail never carries a location.
    /// </summary>
    public static MediaSaveResult Success(string? location = null) => new(true, null, location);
    public static MediaSaveResult Fail(string error) => new(false, error);
}

/// <summary>Supplies the platform's media library. Each platform registers Factory; Create returns
/// null when none is registered.</summary>
public static class MediaLibraries
{
    public static Func<IMediaLibrary>? Factory { get; set; }
    /// <summary>
    /// Calls the registered factory on each call.
    /// </summary>
    public static IMediaLibrary? Create() => Factory?.Invoke();
}
