/*
 * Declares the result codes and the fixed-layout snapshot and descriptor structs used to read and
 * drive native scene state: prefab resources and instances, nodes, cameras, models, animation,
 * sound, lights, zones, materials and physics contacts, constraints and obstacles. It also holds
 * the input and camera-follow enums. The structs are laid out sequentially, so the native side
 * sees their fields in declaration order. Structs that hold strings or bools cannot be copied as
 * raw memory, and the marshaler converts them field by field.
 */
using System;
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal enum RbfxPrefabReason
{
    None = 0,
    AssetMissing = 1,
    InvalidFormat = 2,
    InvalidHandle = 3,
    InvalidState = 4,
    UnsupportedPlatform = 5
}

internal enum RbfxPrefabResultCode
{
    Ok = 0,
    InvalidArgument = 1,
    InvalidState = 2,
    PlatformError = 3,
    /// <summary>
    /// The codes run 0 to 3 and then jump to 255, so a caller that compares against a range instead
    /// of named members would misclassify InternalError.
    /// </summary>
    InternalError = 255
}

/// <summary>
/// UpdateEnabled is an int, not a bool, which fixes the field at 4 bytes and keeps the struct free
/// of marshaler conversion.
/// </summary>
internal struct RbfxSceneRuntimeStateSnapshotNative
{
    public float TimeScale;
    public int UpdateEnabled;
}

internal struct RbfxPrefabResourceStateSnapshotNative
{
    public int IsValid;
    /// <summary>
    /// ByValTStr places a fixed inline buffer of 256 characters in the struct instead of a pointer.
    /// A longer string is truncated to fit that buffer together with its terminator. The same
    /// applies to the 64-character Name and SoundType fields and the 256-character Technique field.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Path;
    public uint NodeCount;
    public uint ComponentCount;
}

internal struct RbfxPrefabInstanceStateSnapshotNative
{
    public int IsAlive;
    public uint TotalComponentCount;
    public uint TotalNodeCount;
    public uint StaticModelCount;
    public uint AnimatedModelCount;
    public uint LightCount;
    public uint CameraCount;
    public uint RigidbodyCount;
    public uint SoundSourceCount;
}

internal struct RbfxNodeStateSnapshotNative
{
    public RbfxVector3 LocalPosition;
    public RbfxQuaternion LocalRotation;
    public RbfxVector3 LocalScale;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Name;
    public int Enabled;
    public int EnabledEffective;
}

/// <summary>
/// The fields overlap with RbfxCameraStateSnapshotNative but come in a different order and add
/// Aspect, so the two structs cannot be reinterpreted as each other.
/// </summary>
internal struct RbfxCameraViewportLayoutSnapshotNative
{
    public float Aspect;
    public int IsOrthographic;
    public float Zoom;
    public float FovYDeg;
    public float NearClip;
    public float FarClip;
    public float OrthoSize;
    public uint ViewMask;
}

internal struct RbfxStaticModelStateSnapshotNative
{
    public uint GeometryCount;
    public int CastShadows;
    public uint ViewMask;
    public float LodBias;
    public int Occluder;
    public int Occludee;
}

internal struct RbfxAnimatedModelStateSnapshotNative
{
    public uint GeometryCount;
    public uint BoneCount;
    public uint MorphCount;
    public int CastShadows;
    public uint ViewMask;
    public float LodBias;
    public float AnimationLodBias;
    public int Occluder;
    public int Occludee;
}

internal enum RbfxAnimationPlayState
{
    Stopped = 0,
    Playing = 1,
}

internal enum RbfxAnimationControllerFadePolicy
{
    None = 0,
    FadeIn = 1,
    FadeOut = 2,
    StopFade = 3,
}

internal struct RbfxSoundPlaybackSnapshotNative
{
    public int IsPlaying;
    public float Gain;
    public float TimePosition;
    public float Frequency;
    public float Panning;
    public int Looped;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SoundType;
}

internal struct RbfxCameraStateSnapshotNative
{
    public float FovYDeg;
    public float NearClip;
    public float FarClip;
    public float Zoom;
    public uint ViewMask;
    public int IsOrthographic;
    public float OrthoSize;
}

internal struct RbfxLightStateSnapshotNative
{
    public int LightType;
    public RbfxVector3 Color;
    public float Range;
    public float SpotAngle;
    public int CastShadows;
    public float ShadowBias;
    public uint LightMask;
    public float ShadowIntensity;
    public uint ShadowCascadeCount;
    public uint ShadowMapPrecisionMode;
    public uint PcfKernelMode;
}

internal struct RbfxZoneStateSnapshotNative
{
    public RbfxVector4 AmbientColor;
    public RbfxVector4 FogColor;
    public float FogStart;
    public float FogEnd;
    public float FogHeight;
    public float FogHeightScale;
    public int Priority;
    public int AmbientGradient;
    public int OverrideEnabled;
}

internal struct RbfxMaterialRenderStateSnapshotNative
{
    public uint CullMode;
    public uint FillMode;
    public int RenderOrder;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Technique;
}

internal struct RbfxContactEventHistoryItemNative
{
    public int EventKind;
    /// <summary>
    /// The 4-byte EventKind is followed by an 8-byte field, so sequential layout inserts 4 bytes of
    /// padding and OtherBodyHandle starts at offset 8.
    /// </summary>
    public UInt64 OtherBodyHandle;
    public RbfxVector3 Point;
    public RbfxVector3 Normal;
    public float Impulse;
}

internal struct RbfxJointHingeLimitsDesc
{
    public int EnableLimits;
    public float LowerAngleDeg;
    public float UpperAngleDeg;
}

internal struct RbfxJointHingeMotorDesc
{
    public int EnableMotor;
    public float TargetVelocityDegPerSec;
    public float MaxImpulse;
}

internal struct RbfxPhysicsConstraintSnapshotNative
{
    public uint ConstraintIndex;
    public uint ConstraintType;
    public int Enabled;
    public int DisableCollision;
    public float AppliedImpulse;
    public UInt64 BodyA;
    public UInt64 BodyB;
}

internal struct RbfxObstacleSnapshotNative
{
    public UInt64 ObstacleHandle;
    public uint ObstacleId;
    /// <summary>
    /// ObstacleId leaves the offset at 12, so 4 padding bytes come before this 8-byte field.
    /// </summary>
    public UInt64 OwnerNodeHandle;
    public float Radius;
    public float Height;
}

internal enum RbfxPointerSource
{
    Touch = 0,
    Mouse = 1
}

internal enum RbfxPointerAction
{
    Down = 0,
    Move = 1,
    Up = 2,
    Cancel = 3
}

internal enum RbfxCameraFollowMode
{
    None = 0,
    Position = 1,
    LookAt = 2,
}

internal enum RbfxKeyAction
{
    Down = 0,
    Up = 1
}

internal struct RbfxMaterialState
{
    public RbfxVector3 ColorRgb;
    public float ColorA;
    public float Roughness;
    public float Metallic;
    /// <summary>
    /// Unlike the int flags in the snapshot structs, this is a bool. Under default marshaling a
    /// bool becomes a 4-byte value, so the struct is not blittable. CastShadows in RbfxLightState
    /// behaves the same way.
    /// </summary>
    public bool HasDiffuseTexture;
}

internal enum RbfxLightType
{
    Directional = 0,
    Spot = 1,
    Point = 2
}

internal struct RbfxLightState
{
    public RbfxLightType Type;
    public RbfxVector3 Color;
    public float Intensity;
    public float Range;
    public float SpotAngleDeg;
    public bool CastShadows;
}

internal struct RbfxSceneStats
{
    public uint NodeCount;
    public uint ComponentCount;
    public uint HasMainCamera;
    public uint HasViewport;
}
