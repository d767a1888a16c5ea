/*
 * Declares an immutable positional record carrying one camera frame's pixel buffer and dimensions.
 */
namespace NorroRia;

/// <summary>
/// Record equality compares the Rgba8888 array by reference, not by its byte contents.
/// </summary>
public sealed record LiveCameraFrame(
    byte[] Rgba8888,
    int Width,
    int Height,
    bool IsFrontCamera);
