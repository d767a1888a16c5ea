/*
 * Wraps three native bridge entry points so that a bridge build without them degrades instead of
 * crashing. Each wrapper turns EntryPointNotFoundException into a null result and sets Missing.
 * Native return codes pass through unchanged as the Result values.
 */
using System;
using System.Runtime.InteropServices;

namespace NorroRia.Ar;

/// <summary>
/// P/Invoke surface for the RBFX bridge additions:
/// rbfx_camera_{set,get}_projection_offset take an RBFX camera node handle,
/// rbfx_set_transparent_surface switches the surface transparency.
/// </summary>
public static class ArNative
{
    /// <summary>
    /// The runtime resolves this library on the first call. A library that can't be found raises
    /// DllNotFoundException, which the wrappers do not catch.
    /// </summary>
    private const string DllName = "rbfx_maui_bridge";

    [DllImport(DllName, EntryPoint = "rbfx_camera_set_projection_offset", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_projection_offset(ulong cameraNodeHandle, float x, float y);

    [DllImport(DllName, EntryPoint = "rbfx_camera_get_projection_offset", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_projection_offset(ulong cameraNodeHandle, out float x, out float y);

    [DllImport(DllName, EntryPoint = "rbfx_set_transparent_surface", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_set_transparent_surface(int on, out int lastCompositeAlpha);

    /// <summary>The library doesn't export an entry point that was called - callers can degrade.</summary>
    public static bool Missing { get; private set; }

    /// <summary>Null when the bridge lacks rbfx_camera_set_projection_offset (<see cref="Missing"/> is set).</summary>
    public static int? SetProjectionOffset(ulong cameraNode, float x, float y)
    {
        try
        {
            return rbfx_camera_set_projection_offset(cameraNode, x, y);
        }
        catch (EntryPointNotFoundException)
        {
            // Missing is never cleared. After one absent entry point it stays true even when the
            // other calls succeed.
            Missing = true;
            return null;
        }
    }

    /// <summary>Null when the bridge lacks rbfx_camera_get_projection_offset (<see cref="Missing"/> is set).</summary>
    public static (int Result, float X, float Y)? GetProjectionOffset(ulong cameraNode)
    {
        try
        {
            int r = rbfx_camera_get_projection_offset(cameraNode, out float x, out float y);
            return (r, x, y);
        }
        catch (EntryPointNotFoundException)
        {
            Missing = true;
            return null;
        }
    }

    /// <summary>Null when the bridge lacks rbfx_set_transparent_surface (<see cref="Missing"/> is set).</summary>
    public static (int Result, int LastCompositeAlpha)? SetTransparentSurface(bool on)
    {
        try
        {
            // The flag crosses as an int, 1 for on and 0 for off. LastCompositeAlpha is returned
            // exactly as the native side wrote it.
            int r = rbfx_set_transparent_surface(on ? 1 : 0, out int a);
            return (r, a);
        }
        catch (EntryPointNotFoundException)
        {
            Missing = true;
            return null;
        }
    }
}
