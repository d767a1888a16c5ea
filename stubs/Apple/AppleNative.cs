/*
 * Stands in for the Apple system libraries the app opens by path (/usr/lib/libobjc.dylib and the
 * CoreMedia framework): when the default search can't find them, the host hands over
 * libapple_stand_in.so, built from native/apple_stand_in.c beside the program. For "libdl"
 * (libdl.dylib on Apple; glibc ships only libdl.so.2) it hands over the system's libdl.so.2.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Microsoft.Maui;

public static class AppleNative
{
    static readonly string[] Names =
    {
        "/usr/lib/libobjc.dylib",
        "/System/Library/Frameworks/CoreMedia.framework/CoreMedia",
    };

    static bool _installed;
    static IntPtr _handle;

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;
    }

    static IntPtr Resolve(Assembly assembly, string name)
    {
        if (name == "libdl") return NativeLibrary.TryLoad("libdl.so.2", out var dl) ? dl : IntPtr.Zero;
        if (Array.IndexOf(Names, name) < 0) return IntPtr.Zero;
        if (_handle == IntPtr.Zero)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "libapple_stand_in.so");
            if (!NativeLibrary.TryLoad(path, out _handle)) return IntPtr.Zero;
        }
        return _handle;
    }
}
