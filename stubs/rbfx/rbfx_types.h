/*
 * The sequential structs that RbfxBridge passes by pointer, field for field in the managed
 * declaration order (RbfxInteropModels.cs, RbfxAgentInteropModels.cs,
 * RbfxBridge.ClothBakeStructs.cs and RbfxValueTypes.cs). Generated from those declarations.
 */
#ifndef RBFX_TYPES_H
#define RBFX_TYPES_H

typedef struct
{
    void * Positions;
    int32_t Frames;
    int32_t Verts;
    void * Tris;
    uint32_t TriCount;
    float Margin;
} ClothBakeExtraNative;

typedef struct
{
    void * Positions;
    int32_t Frames;
    int32_t Verts;
    void * Tris;
    uint32_t TriCount;
    float Margin;
    void * Ready;
} ClothBakeExtra2Native;

typedef struct
{
    void * Vertices;
    void * Sides;
    uint32_t Count;
    float Margin;
    float Window;
    float Slack;
    float MaxStep;
    int32_t EverySubsteps;
    void * TriangleSigns;
    uint32_t TriangleCount;
    int32_t Nearest;
    float CrossWindow;
    int32_t Subframes;
} ClothBakeSidesNative;

typedef struct
{
    uint32_t VertexCount;
    uint32_t IndexCount;
    uint32_t UvChannelCount;
    int32_t IndexFormat;
} RbfxMeshDataInfo;

typedef struct
{
    int32_t Frames;
    double TotalMs;
    double SkinMs;
    double ColliderMs;
    double StepMs;
    uint32_t WorstInside;
    int32_t WorstInsideFrame;
    float WorstDepthCm;
    int32_t WorstDepthFrame;
    float WorstStrain;
    int32_t WorstStrainFrame;
    float LastStrain;
} ClothBakeStats;

typedef struct
{
    ClothBakeStats Base;
    double SelfTrianglesMs;
    double ConstraintsMs;
    double TethersMs;
    double SelfParticlesMs;
    double MeshMs;
    double BodySidesMs;
    double PredictMs;
    double WaitMs;
    uint32_t SidePairsMax;
    uint32_t SideCrossedWorst;
    int32_t SideCrossedWorstFrame;
    int32_t Reserved;
    uint64_t SideContacts;
    uint64_t SideCrossed;
} ClothBakeStats2;

typedef struct
{
    float BodyMargin;
    float Damping;
    float BendAlpha;
    float SelfCollision;
    int32_t SelfTriangles;
    int32_t SelfOriented;
    float GravityCm;
    float StepDt;
    int32_t Iterations;
    int32_t Threads;
} ClothBakeSettings;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    void * NativeWindow;
    uint32_t Width;
    uint32_t Height;
    float ClearR;
    float ClearG;
    float ClearB;
    float ClearA;
    uint32_t Flags;
} RbfxInitParams;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    uint32_t BootMode;
    uint32_t Flags;
    uint32_t Width;
    uint32_t Height;
    float ClearR;
    float ClearG;
    float ClearB;
    float ClearA;
} RbfxInitParamsV2;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    uint32_t ViewKind;
    uint32_t Flags;
    void * PrimaryHandle;
    void * SecondaryHandle;
    uint32_t Width;
    uint32_t Height;
    float ScaleFactor;
} RbfxExternalViewDesc;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    uint32_t EventKind;
    uint32_t Flags;
    uint64_t Surface;
    RbfxExternalViewDesc View;
} RbfxSurfaceLifecycleEvent;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    uint32_t RuntimeState;
    uint32_t Reserved0;
    uint64_t ActiveSurface;
    uint32_t Width;
    uint32_t Height;
    float ScaleFactor;
    uint32_t BootMode;
    uint32_t Flags;
} RbfxRuntimeStateSnapshot;

typedef struct
{
    uint32_t StructSize;
    uint32_t AbiVersion;
    uint64_t FrameCount;
    uint32_t NodeCount;
    uint32_t ComponentCount;
    uint32_t LiveHandleCount;
    uint32_t LastErrorCode;
    double LastTickSeconds;
} RbfxDiagnosticsSnapshot;

typedef struct
{
    float TimeScale;
    int32_t UpdateEnabled;
} RbfxSceneRuntimeStateSnapshotNative;

typedef struct
{
    int32_t IsValid;
    char Path[256];
    uint32_t NodeCount;
    uint32_t ComponentCount;
} RbfxPrefabResourceStateSnapshotNative;

typedef struct
{
    int32_t IsAlive;
    uint32_t TotalComponentCount;
    uint32_t TotalNodeCount;
    uint32_t StaticModelCount;
    uint32_t AnimatedModelCount;
    uint32_t LightCount;
    uint32_t CameraCount;
    uint32_t RigidbodyCount;
    uint32_t SoundSourceCount;
} RbfxPrefabInstanceStateSnapshotNative;

typedef struct
{
    RbfxVector3 LocalPosition;
    RbfxQuaternion LocalRotation;
    RbfxVector3 LocalScale;
    char Name[64];
    int32_t Enabled;
    int32_t EnabledEffective;
} RbfxNodeStateSnapshotNative;

typedef struct
{
    float Aspect;
    int32_t IsOrthographic;
    float Zoom;
    float FovYDeg;
    float NearClip;
    float FarClip;
    float OrthoSize;
    uint32_t ViewMask;
} RbfxCameraViewportLayoutSnapshotNative;

typedef struct
{
    uint32_t GeometryCount;
    int32_t CastShadows;
    uint32_t ViewMask;
    float LodBias;
    int32_t Occluder;
    int32_t Occludee;
} RbfxStaticModelStateSnapshotNative;

typedef struct
{
    uint32_t GeometryCount;
    uint32_t BoneCount;
    uint32_t MorphCount;
    int32_t CastShadows;
    uint32_t ViewMask;
    float LodBias;
    float AnimationLodBias;
    int32_t Occluder;
    int32_t Occludee;
} RbfxAnimatedModelStateSnapshotNative;

typedef struct
{
    int32_t IsPlaying;
    float Gain;
    float TimePosition;
    float Frequency;
    float Panning;
    int32_t Looped;
    char SoundType[64];
} RbfxSoundPlaybackSnapshotNative;

typedef struct
{
    float FovYDeg;
    float NearClip;
    float FarClip;
    float Zoom;
    uint32_t ViewMask;
    int32_t IsOrthographic;
    float OrthoSize;
} RbfxCameraStateSnapshotNative;

typedef struct
{
    int32_t LightType;
    RbfxVector3 Color;
    float Range;
    float SpotAngle;
    int32_t CastShadows;
    float ShadowBias;
    uint32_t LightMask;
    float ShadowIntensity;
    uint32_t ShadowCascadeCount;
    uint32_t ShadowMapPrecisionMode;
    uint32_t PcfKernelMode;
} RbfxLightStateSnapshotNative;

typedef struct
{
    RbfxVector4 AmbientColor;
    RbfxVector4 FogColor;
    float FogStart;
    float FogEnd;
    float FogHeight;
    float FogHeightScale;
    int32_t Priority;
    int32_t AmbientGradient;
    int32_t OverrideEnabled;
} RbfxZoneStateSnapshotNative;

typedef struct
{
    uint32_t CullMode;
    uint32_t FillMode;
    int32_t RenderOrder;
    char Technique[256];
} RbfxMaterialRenderStateSnapshotNative;

typedef struct
{
    int32_t EventKind;
    uint64_t OtherBodyHandle;
    RbfxVector3 Point;
    RbfxVector3 Normal;
    float Impulse;
} RbfxContactEventHistoryItemNative;

typedef struct
{
    int32_t EnableLimits;
    float LowerAngleDeg;
    float UpperAngleDeg;
} RbfxJointHingeLimitsDesc;

typedef struct
{
    int32_t EnableMotor;
    float TargetVelocityDegPerSec;
    float MaxImpulse;
} RbfxJointHingeMotorDesc;

typedef struct
{
    uint32_t ConstraintIndex;
    uint32_t ConstraintType;
    int32_t Enabled;
    int32_t DisableCollision;
    float AppliedImpulse;
    uint64_t BodyA;
    uint64_t BodyB;
} RbfxPhysicsConstraintSnapshotNative;

typedef struct
{
    uint64_t ObstacleHandle;
    uint32_t ObstacleId;
    uint64_t OwnerNodeHandle;
    float Radius;
    float Height;
} RbfxObstacleSnapshotNative;

typedef struct
{
    RbfxVector3 ColorRgb;
    float ColorA;
    float Roughness;
    float Metallic;
    int32_t HasDiffuseTexture;
} RbfxMaterialState;

typedef struct
{
    int32_t Type;
    RbfxVector3 Color;
    float Intensity;
    float Range;
    float SpotAngleDeg;
    int32_t CastShadows;
} RbfxLightState;

typedef struct
{
    uint32_t NodeCount;
    uint32_t ComponentCount;
    uint32_t HasMainCamera;
    uint32_t HasViewport;
} RbfxSceneStats;

#endif
