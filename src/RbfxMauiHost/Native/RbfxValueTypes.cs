/*
 * Declares the value types that cross the boundary to the native engine by value or through
 * pointers: the float vectors, the quaternion, the 3x4 matrix and the diagnostics struct, plus the
 * managed snapshot records the wrappers build from the *Native structs. The structs are laid out
 * sequentially with float fields only, so arrays of them can be pinned and handed to native code
 * as flat float buffers. RbfxQuaternion keeps the engine's own order, W first, so its constructor
 * takes W, X, Y, Z and new(1, 0, 0, 0) is the identity rotation.
 */
using System;

namespace RbfxMauiHost.Native;

internal struct RbfxVector2
{
    public float X;
    public float Y;

    public RbfxVector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public override string ToString() => $"({X}, {Y})";
}

internal struct RbfxVector3
{
    public float X;
    public float Y;
    public float Z;

    public RbfxVector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// Carries colours (R, G, B, A in X, Y, Z, W), zone ambient and fog values and shader parameters.
/// </summary>
internal struct RbfxVector4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public RbfxVector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public override string ToString() => $"({X}, {Y}, {Z}, {W})";
}

internal struct RbfxQuaternion
{
    public float W;
    public float X;
    public float Y;
    public float Z;

    public RbfxQuaternion(float w, float x, float y, float z)
    {
        W = w;
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => $"({W}, {X}, {Y}, {Z})";
}

/// <summary>
/// Row-major, three rows of four: the last column is the translation.
/// </summary>
internal struct RbfxMatrix3x4
{
    public float M00, M01, M02, M03;
    public float M10, M11, M12, M13;
    public float M20, M21, M22, M23;
}

/// <summary>
/// Opens with StructSize and AbiVersion like the other snapshot structs; the native side fills the
/// counters it keeps.
/// </summary>
internal struct RbfxDiagnosticsSnapshot
{
    public uint StructSize;
    public uint AbiVersion;
    public UInt64 FrameCount;
    public uint NodeCount;
    public uint ComponentCount;
    public uint LiveHandleCount;
    public uint LastErrorCode;
    public double LastTickSeconds;
}

internal readonly record struct RbfxPrefabInstanceStateSnapshot(
    int IsAlive,
    uint TotalComponentCount,
    uint TotalNodeCount,
    uint StaticModelCount,
    uint AnimatedModelCount,
    uint LightCount,
    uint CameraCount,
    uint RigidbodyCount,
    uint SoundSourceCount);

internal readonly record struct RbfxPrefabResourceStateSnapshot(
    int IsValid,
    string Path,
    uint NodeCount,
    uint ComponentCount);

internal readonly record struct RbfxStaticModelStateSnapshot(
    uint GeometryCount,
    bool CastShadows,
    uint ViewMask,
    float LodBias,
    bool Occluder,
    bool Occludee);

internal readonly record struct RbfxAnimatedModelStateSnapshot(
    uint GeometryCount,
    uint BoneCount,
    uint MorphCount,
    bool CastShadows,
    uint ViewMask,
    float LodBias,
    float AnimationLodBias,
    bool Occluder,
    bool Occludee);

internal readonly record struct RbfxCameraStateSnapshot(
    float FovYDeg,
    float NearClip,
    float FarClip,
    float Zoom,
    uint ViewMask,
    bool IsOrthographic,
    float OrthoSize);

internal readonly record struct RbfxLastErrorExInfo(string Text, int Code, string ReasonCode);
