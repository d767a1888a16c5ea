/*
 * Declares the 3D engine host view and its pointer-event record; callers pass each event to
 * DispatchPointerInput, which hands it to PointerInput subscribers on the calling thread.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;

namespace NorroRia;

internal readonly record struct RbfxPointerEvent(
    int PointerId,
    RbfxPointerAction Action,
    RbfxPointerSource Source,
    float X,
    float Y,
    float Dx,
    float Dy,
    uint Buttons,
    float Pressure);

public sealed class RbfxView : View
{
    internal event Action<RbfxPointerEvent>? PointerInput;

    internal bool ArSurface { get; set; }

    internal void DispatchPointerInput(RbfxPointerEvent pointerEvent)
    {
        // Events that arrive with no subscribers are dropped.
        PointerInput?.Invoke(pointerEvent);
    }
}
