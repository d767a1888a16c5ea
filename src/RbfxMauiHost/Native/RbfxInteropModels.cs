/*
 * Defines the enums and sequential-layout structs that carry startup settings, external view
 * handles, surface lifecycle events and runtime state snapshots across the boundary to the native
 * engine. None of the structs declares a layout attribute, so C# lays them out sequentially. The
 * native side therefore reads their fields in declaration order, and reordering or inserting a
 * field shifts every later offset. Most structs open with StructSize and AbiVersion, so a struct
 * can be checked before the rest of its fields are read.
 */
using System;

namespace RbfxMauiHost.Native;

/// <summary>
/// V1_0 and V1_1 share the value 1 in their high 16 bits and differ only in the low 16 bits, 0
/// versus 1.
/// </summary>
internal enum RbfxAbiVersion : uint
{
    V1_0 = 0x00010000,
    V1_1 = 0x00010001
}

internal enum RbfxApiResult
{
    Ok = 0,
    UnknownError = 1,
    InvalidArgument = 2,
    InvalidState = 3,
    AbiMismatch = 4,
    BackendInitFailed = 5,
    RenderFailed = 6,
    NotImplemented = 7,
    SurfaceNotAttached = 8,
    SurfaceAttachFailed = 9,
    SurfaceLost = 10,
    Suspended = 11,
    RebindRequired = 12,
    InsufficientBuffer = 13,
    OutOfRange = 14,
    NotFound = 15,
}

internal enum RbfxBootMode : uint
{
    Headless = 0,
    ExternalView = 1,
    OwnedWindow = 2
}

internal enum RbfxNativeViewKind : uint
{
    Unknown = 0,
    Hwnd = 1,
    UiView = 2,
    AndroidSurface = 3,
    AndroidSurfaceTexture = 4
}

internal enum RbfxRuntimeState : uint
{
    Uninitialized = 0,
    InitializedHeadless = 1,
    SurfaceAttached = 2,
    SurfaceSuspended = 3,
    Shutdown = 4
}

/// <summary>
/// Each member is a distinct bit, so values combine; for example, Visible | SizeChanged is 1 + 4 =
/// 5.
/// </summary>
[Flags]
internal enum RbfxSurfaceLifecycleFlags : uint
{
    None = 0,
    Visible = 1 << 0,
    HandleChanged = 1 << 1,
    SizeChanged = 1 << 2
}

internal enum RbfxSurfaceLifecycleEventKind : uint
{
    SurfaceLost = 1,
    SurfaceReady = 2,
    AppSuspend = 3,
    AppResume = 4,
    VisibilityChanged = 5
}

internal struct RbfxInitParams
{
    public uint StructSize;
    public uint AbiVersion;
    public nint NativeWindow;
    public uint Width;
    public uint Height;
    public float ClearR;
    public float ClearG;
    public float ClearB;
    public float ClearA;
    public uint Flags;
}

/// <summary>
/// Unlike RbfxInitParams it has no window handle and carries a BootMode instead, so the two structs
/// have different offsets and cannot stand in for each other.
/// </summary>
internal struct RbfxInitParamsV2
{
    public uint StructSize;
    public uint AbiVersion;
    public RbfxBootMode BootMode;
    public uint Flags;
    public uint Width;
    public uint Height;
    public float ClearR;
    public float ClearG;
    public float ClearB;
    public float ClearA;
}

internal struct RbfxExternalViewDesc
{
    public uint StructSize;
    public uint AbiVersion;
    public RbfxNativeViewKind ViewKind;
    public uint Flags;
    public nint PrimaryHandle;
    public nint SecondaryHandle;
    public uint Width;
    public uint Height;
    public float ScaleFactor;
}

internal struct RbfxSurfaceLifecycleEvent
{
    public uint StructSize;
    public uint AbiVersion;
    public RbfxSurfaceLifecycleEventKind EventKind;
    public RbfxSurfaceLifecycleFlags Flags;
    public UInt64 Surface;
    public RbfxExternalViewDesc View;
}

internal struct RbfxRuntimeStateSnapshot
{
    public UInt32 StructSize;
    public UInt32 AbiVersion;
    public RbfxRuntimeState RuntimeState;
    /// <summary>
    /// The three 32-bit fields before it take 12 bytes, and this field brings that to 16, so
    /// ActiveSurface starts on an 8-byte boundary.
    /// </summary>
    public uint Reserved0;
    public UInt64 ActiveSurface;
    public uint Width;
    public uint Height;
    public float ScaleFactor;
    public RbfxBootMode BootMode;
    public RbfxSurfaceLifecycleFlags Flags;
}
