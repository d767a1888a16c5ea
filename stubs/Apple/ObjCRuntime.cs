/*
 * Stands in for Apple's ObjCRuntime namespace: the runtime's managed-exception event, handle to
 * object lookup, selectors and the block literal the app hands to native monitors. No Objective-C
 * runtime is here; handles are the stand-in's own (see Foundation.NSObject).
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation;

namespace ObjCRuntime;

public enum MarshalManagedExceptionMode
{
    Default,
    UnwindNativeCode,
    ThrowObjectiveCException,
    Abort,
    Disable,
}

public class MarshalManagedExceptionEventArgs : EventArgs
{
    public MarshalManagedExceptionEventArgs(Exception exception, MarshalManagedExceptionMode mode)
    {
        Exception = exception;
        ExceptionMode = mode;
    }

    public Exception Exception { get; }
    public MarshalManagedExceptionMode ExceptionMode { get; set; }
}

public delegate void MarshalManagedExceptionHandler(object sender, MarshalManagedExceptionEventArgs args);

public static class Runtime
{
    /// <summary>Raised for a managed exception that would cross into native code; the stand-in host
    /// raises it for an exception escaping a UIKit callback it makes (a delegate method).</summary>
    public static event MarshalManagedExceptionHandler? MarshalManagedException;

    /// <summary>Raises MarshalManagedException and gives back the mode the handlers chose.</summary>
    public static MarshalManagedExceptionMode OnMarshalManagedException(Exception ex)
    {
        var e = new MarshalManagedExceptionEventArgs(ex, MarshalManagedExceptionMode.UnwindNativeCode);
        MarshalManagedException?.Invoke(null, e);
        return e.ExceptionMode;
    }

    /// <summary>The object behind a handle this stand-in gave out, or null.</summary>
    public static NSObject? GetNSObject(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return null;
        try { return GCHandle.FromIntPtr(handle).Target as NSObject; }
        catch (InvalidOperationException) { return null; }
    }
}

/// <summary>Selectors are interned names: the same name always gives the same handle.</summary>
public sealed class Selector
{
    static readonly Dictionary<string, IntPtr> Names = new(StringComparer.Ordinal);

    public Selector(string name) => Name = name;

    public string Name { get; }
    public IntPtr Handle => GetHandle(Name);

    public static IntPtr GetHandle(string name)
    {
        lock (Names)
        {
            if (!Names.TryGetValue(name, out var h))
                Names[name] = h = Marshal.StringToHGlobalAnsi(name);
            return h;
        }
    }
}

/// <summary>The layout of an Objective-C block whose invoke pointer is a managed callback.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct BlockLiteral : IDisposable
{
    IntPtr isa;
    int flags;
    int reserved;
    IntPtr invoke;
    IntPtr descriptor;
    IntPtr context;

    public BlockLiteral(void* trampoline, object? context, Type trampolineType, string trampolineMethod)
    {
        isa = IntPtr.Zero;
        flags = 0;
        reserved = 0;
        invoke = (IntPtr)trampoline;
        descriptor = IntPtr.Zero;
        this.context = context is null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(context));
    }

    public IntPtr Invoke => invoke;

    public void Dispose()
    {
        if (context != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(context).Free();
            context = IntPtr.Zero;
        }
    }
}
