/*
 * Wraps native engine entry points for scene time and updates, node enabling, obstacle sizing,
 * camera setup and queries, screen/world conversion, raycasts and physics world settings, and
 * turns each native int status into an RbfxApiResult. Every wrapper follows one path: it clears
 * the shared interopError_ field, calls the native function and casts its return code. If the
 * library or entry point is missing, it stores the exception message and returns NotImplemented.
 * Out parameters get defaults before the call, so callers always see defined values. Raw and
 * NullOut variants pass caller pointers or a null pointer straight through instead of managed out
 * variables, and interopError_ describes only the most recent call.
 */
using System;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Sets the scene time scale with no range check here, so a negative, zero or NaN value reaches
    /// the native call as is, and any rejection shows only in the returned code.
    /// </summary>
    internal static RbfxApiResult SceneSetTimeScale(float timeScale)
    {
        try
        {
            // Cleared before the call so that a load error left by an earlier wrapper does not
            // stick to a call that succeeds. A native failure code leaves it empty, so an empty
            // string with a non-success result means the native side answered rather than failed
            // to load.
            interopError_ = string.Empty;
            // The int return is cast straight to RbfxApiResult without checking it, so a code the
            // enum does not name comes back as an unnamed enum value rather than as an exception.
            return (RbfxApiResult)rbfx_scene_set_time_scale(timeScale);
        }
        catch (DllNotFoundException dllEx)
        {
            // DllNotFoundException means the native library itself could not be loaded. The
            // message is kept for diagnostics, and the call reports NotImplemented instead of
            // throwing.
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            // EntryPointNotFoundException means the library loaded but lacks this function, and it
            // is reported the same way as a missing library. Any other exception type is not
            // caught here and reaches the caller.
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the current scene time scale into outTimeScale.
    /// </summary>
    internal static RbfxApiResult SceneGetTimeScale(out float outTimeScale)
    {
        // Assigned before the try because C# requires every out parameter to be set on all paths,
        // including the catch returns. When the library or entry point is missing, the caller sees
        // 0.
        outTimeScale = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_time_scale(out outTimeScale);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Turns scene updates on or off. The enabled int is forwarded without normalising, so a value
    /// such as 2 reaches native code as 2.
    /// </summary>
    internal static RbfxApiResult SceneSetUpdateEnabled(int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_set_update_enabled(enabled);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the scene update flag back as an int.
    /// </summary>
    internal static RbfxApiResult SceneGetUpdateEnabled(out int outEnabled)
    {
        // Stays 0 when the native call cannot be made, which looks the same as a disabled scene;
        // only the returned code tells the two apart.
        outEnabled = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_update_enabled(out outEnabled);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Unlike the other scene calls, this one takes an explicit sceneHandle and fills a whole
    /// RbfxSceneRuntimeStateSnapshotNative struct in one native call.
    /// </summary>
    internal static RbfxApiResult SceneGetRuntimeStateSnapshot(ulong sceneHandle, out RbfxSceneRuntimeStateSnapshotNative snapshot)
    {
        // default zeroes every field of the struct, and that zeroed struct is what the caller
        // keeps when the call throws.
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_runtime_state_snapshot(sceneHandle, out snapshot);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Calls the raw snapshot entry point with IntPtr.Zero as the output pointer, so nothing is
    /// written back and only the status code the native side gives for a null output reaches the
    /// caller.
    /// </summary>
    internal static RbfxApiResult SceneGetRuntimeStateSnapshotNullOut(ulong sceneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_runtime_state_snapshot_raw(sceneHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the enabled flag of one node. The handle is not validated here, so a zero or stale
    /// handle shows up only through the native result.
    /// </summary>
    internal static RbfxApiResult NodeSetEnabled(ulong nodeHandle, int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_enabled(nodeHandle, enabled);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the node's effective enabled state as an int from a getter separate from the setter
    /// used by NodeSetEnabled.
    /// </summary>
    internal static RbfxApiResult NodeGetEnabledEffective(ulong nodeHandle, out int outEnabled)
    {
        // Left at 0 if the native call cannot be made, so check the result before trusting this
        // value.
        outEnabled = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_enabled_effective(nodeHandle, out outEnabled);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards obstacleHandle and radius unchanged to the native setter. A zero handle, negative
    /// radius or NaN passes through, and any refusal is visible only in the result.
    /// </summary>
    internal static RbfxApiResult ObstacleSetRadiusNullContract(ulong obstacleHandle, float radius)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_set_radius(obstacleHandle, radius);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same pattern as the radius setter but for height; no value is checked on the managed side.
    /// </summary>
    internal static RbfxApiResult ObstacleSetHeightNullContract(ulong obstacleHandle, float height)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_set_height(obstacleHandle, height);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Gives the native radius getter a null output pointer, so no radius is returned and the
    /// caller gets only the status code.
    /// </summary>
    internal static RbfxApiResult ObstacleGetRadiusNullOut(ulong obstacleHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_get_radius(obstacleHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Creates a camera node with the given name and returns its handle in nodeHandle. The string
    /// goes to the native call as is, with no null or empty check here.
    /// </summary>
    internal static RbfxApiResult CreateCameraNode(string name, out ulong nodeHandle)
    {
        // 0 is the handle a caller sees when the library or entry point is missing, so read it
        // together with the returned code.
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_create_camera_node(name, out nodeHandle);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes cameraNodeHandle to the native main-camera setter without any check on the managed
    /// side.
    /// </summary>
    internal static RbfxApiResult SetMainCamera(ulong cameraNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_set_main_camera(cameraNodeHandle);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads a node handle from the native main-camera getter into outNodeHandle.
    /// </summary>
    internal static RbfxApiResult CameraGetMainNode(out ulong outNodeHandle)
    {
        // Stays 0 if the native call cannot be made.
        outNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_main_node(out outNodeHandle);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Ties a camera to a target node with a follow mode and offset. The mode enum is cast to int
    /// for the native call, so any enum value, named or not, is forwarded as its number.
    /// </summary>
    internal static RbfxApiResult CameraSetFollowTarget(ulong cameraNodeHandle, ulong targetNodeHandle, RbfxCameraFollowMode mode, RbfxVector3 offset)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_follow_target(cameraNodeHandle, targetNodeHandle, (int)mode, offset);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Clears following for one camera; only the camera handle is passed.
    /// </summary>
    internal static RbfxApiResult CameraClearFollowTarget(ulong cameraNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_clear_follow_target(cameraNodeHandle);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads back the follow target, mode and offset. The mode crosses the boundary as an int and
    /// is turned into RbfxCameraFollowMode here, mirroring the cast in CameraSetFollowTarget.
    /// </summary>
    internal static RbfxApiResult CameraGetFollowTarget(
        ulong cameraNodeHandle,
        out ulong outTargetNodeHandle,
        out RbfxCameraFollowMode outMode,
        out RbfxVector3 outOffset)
    {
        // These defaults mean no target, mode None and a zero offset, which is what the caller
        // keeps if the native call throws.
        outTargetNodeHandle = 0;
        outMode = RbfxCameraFollowMode.None;
        outOffset = new RbfxVector3(0.0f, 0.0f, 0.0f);
        try
        {
            interopError_ = string.Empty;
            // A plain int local receives the raw mode because the native signature takes an int
            // rather than the enum.
            int rawMode;
            var result = rbfx_camera_get_follow_target(cameraNodeHandle, out outTargetNodeHandle, out rawMode, out outOffset);
            // The cast runs whatever the result code is, so outMode is filled from rawMode even
            // when the native call reports failure, and an int the enum does not name stays
            // unnamed.
            outMode = (RbfxCameraFollowMode)rawMode;
            return (RbfxApiResult)result;
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Picks what lies under a screen point. The screen coordinates, viewport size and maximum
    /// distance go to the native side, and the hit node, position and distance come back through
    /// out parameters.
    /// </summary>
    internal static RbfxApiResult CameraPickScreenPoint(
        ulong cameraNodeHandle,
        float screenX,
        float screenY,
        uint viewportWidth,
        uint viewportHeight,
        float maxDistance,
        out ulong outHitNodeHandle,
        out RbfxVector3 outHitPosition,
        out float outHitDistance)
    {
        // These defaults describe no hit: node 0, position at the origin and distance -1, which no
        // real hit distance can be. They are what the caller gets if the library or entry point is
        // missing.
        outHitNodeHandle = 0;
        outHitPosition = new RbfxVector3(0.0f, 0.0f, 0.0f);
        outHitDistance = -1.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_pick_screen_point(
                cameraNodeHandle,
                screenX,
                screenY,
                viewportWidth,
                viewportHeight,
                maxDistance,
                out outHitNodeHandle,
                out outHitPosition,
                out outHitDistance);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Switches the camera to orthographic with size orthoSize; the size is forwarded unchecked.
    /// </summary>
    internal static RbfxApiResult CameraSetOrthographic(ulong cameraNodeHandle, float orthoSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_orthographic(cameraNodeHandle, orthoSize);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reports whether the camera is orthographic as an int flag, plus the ortho size. Both stay 0
    /// if the call cannot be made.
    /// </summary>
    internal static RbfxApiResult CameraGetOrthographic(ulong cameraNodeHandle, out int outIsOrtho, out float outOrthoSize)
    {
        outIsOrtho = 0;
        outOrthoSize = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_orthographic(cameraNodeHandle, out outIsOrtho, out outOrthoSize);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    internal static RbfxApiResult CreateLightNode(string name, out ulong nodeHandle)
    {
        nodeHandle = 0;
        return RbfxApiResult.NotImplemented;
    }

    internal static RbfxApiResult LightSetColorRgb(ulong lightNodeHandle, float r, float g, float b)
    {
        return RbfxApiResult.NotImplemented;
    }

    internal static RbfxApiResult LightGetColorRgb(ulong lightNodeHandle, out float r, out float g, out float b)
    {
        r = 0f;
        g = 0f;
        b = 0f;
        return RbfxApiResult.NotImplemented;
    }

    internal static RbfxApiResult LightGetColorRgbRaw(ulong lightNodeHandle, IntPtr outR, IntPtr outG, IntPtr outB)
    {
        return RbfxApiResult.NotImplemented;
    }

    internal static RbfxApiResult LightGetIntensityRaw(ulong lightNodeHandle, IntPtr outIntensity)
    {
        return RbfxApiResult.NotImplemented;
    }

    /// <summary>
    /// Sets the vertical field of view in degrees and both clip planes in one native call. Nothing
    /// here checks that nearClip is below farClip or that the angle is in range.
    /// </summary>
    internal static RbfxApiResult CameraSetPerspective(ulong cameraNodeHandle, float fovYDeg, float nearClip, float farClip)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_perspective(cameraNodeHandle, fovYDeg, nearClip, farClip);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes only the vertical field of view in degrees to the native setter.
    /// </summary>
    internal static RbfxApiResult CameraSetFov(ulong cameraNodeHandle, float fovYDeg)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_fov(cameraNodeHandle, fovYDeg);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the vertical field of view in degrees into fovYDeg, which stays 0 when the call
    /// throws.
    /// </summary>
    internal static RbfxApiResult CameraGetFov(ulong cameraNodeHandle, out float fovYDeg)
    {
        fovYDeg = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_fov(cameraNodeHandle, out fovYDeg);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Uses the same native function as CameraGetFov through an IntPtr overload. The caller owns
    /// the memory the angle is written to and must keep it valid for a float; IntPtr.Zero is
    /// forwarded as is.
    /// </summary>
    internal static RbfxApiResult CameraGetFovRaw(ulong cameraNodeHandle, IntPtr outFovYDeg)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_fov(cameraNodeHandle, outFovYDeg);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets both clip distances in one call, with no ordering or sign check here.
    /// </summary>
    internal static RbfxApiResult CameraSetNearFar(ulong cameraNodeHandle, float nearClip, float farClip)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_near_far(cameraNodeHandle, nearClip, farClip);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads both clip distances. Each stays 0 when the library or entry point is missing.
    /// </summary>
    internal static RbfxApiResult CameraGetNearFar(ulong cameraNodeHandle, out float nearClip, out float farClip)
    {
        nearClip = 0f;
        farClip = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_near_far(cameraNodeHandle, out nearClip, out farClip);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of CameraGetNearFar. Each pointer is forwarded on its own, so one can be valid
    /// and the other zero, and the native side decides what that returns.
    /// </summary>
    internal static RbfxApiResult CameraGetNearFarRaw(ulong cameraNodeHandle, IntPtr outNearClip, IntPtr outFarClip)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_near_far(cameraNodeHandle, outNearClip, outFarClip);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets camera zoom. The value is forwarded unchecked, so 0 or a negative zoom is handled only
    /// by the native side.
    /// </summary>
    internal static RbfxApiResult CameraSetZoom(ulong cameraNodeHandle, float zoom)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_zoom(cameraNodeHandle, zoom);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the zoom into outZoom, which is 0 if the call cannot be made.
    /// </summary>
    internal static RbfxApiResult CameraGetZoom(ulong cameraNodeHandle, out float outZoom)
    {
        outZoom = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_zoom(cameraNodeHandle, out outZoom);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes IntPtr.Zero as the zoom output, so only the status code comes back.
    /// </summary>
    internal static RbfxApiResult CameraGetZoomNullOut(ulong cameraNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_zoom(cameraNodeHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the camera view mask as a 32-bit unsigned value, passed bit for bit.
    /// </summary>
    internal static RbfxApiResult CameraSetViewMask(ulong cameraNodeHandle, uint viewMask)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_set_view_mask(cameraNodeHandle, viewMask);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the view mask. A 0 after a failed load looks the same as a real zero mask, so the
    /// returned code decides which it is.
    /// </summary>
    internal static RbfxApiResult CameraGetViewMask(ulong cameraNodeHandle, out uint outViewMask)
    {
        outViewMask = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_view_mask(cameraNodeHandle, out outViewMask);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes a null output pointer to the view-mask getter; only the status code is returned.
    /// </summary>
    internal static RbfxApiResult CameraGetViewMaskNullOut(ulong cameraNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_view_mask(cameraNodeHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Gathers field of view, clip planes, zoom, view mask, projection flag and ortho size in one
    /// native call, then converts the native struct into the managed RbfxCameraStateSnapshot.
    /// </summary>
    internal static RbfxApiResult CameraGetStateSnapshot(ulong cameraNodeHandle, out RbfxCameraStateSnapshot snapshot)
    {
        // A zeroed snapshot with orthographic set to false is what the caller keeps whenever the
        // native result is not 0 or the call throws.
        snapshot = new RbfxCameraStateSnapshot(0f, 0f, 0f, 0f, 0u, false, 0f);
        try
        {
            interopError_ = string.Empty;
            var result = rbfx_camera_get_state_snapshot(cameraNodeHandle, out var nativeSnapshot);
            // Only result 0 copies the native struct, so on any nonzero code, whatever the native
            // side wrote into nativeSnapshot is discarded.
            if (result == 0)
            {
                // IsOrthographic arrives as an int and becomes a bool by comparing it with 0: 1
                // gives true, 0 gives false, and any other nonzero value, such as 2, also gives
                // true.
                snapshot = new RbfxCameraStateSnapshot(
                    nativeSnapshot.FovYDeg,
                    nativeSnapshot.NearClip,
                    nativeSnapshot.FarClip,
                    nativeSnapshot.Zoom,
                    nativeSnapshot.ViewMask,
                    nativeSnapshot.IsOrthographic != 0,
                    nativeSnapshot.OrthoSize);
            }
            return (RbfxApiResult)result;
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the camera's viewport aspect ratio. It stays 0 after a failed call, a value a real
    /// width-to-height ratio cannot take.
    /// </summary>
    internal static RbfxApiResult CameraGetViewportAspect(ulong cameraNodeHandle, out float aspectRatio)
    {
        aspectRatio = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_get_viewport_aspect(cameraNodeHandle, out aspectRatio);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Projects worldPoint through the camera onto a viewport of viewportWidth by viewportHeight
    /// and returns the result as an RbfxVector3. A zero width or height is forwarded unchecked.
    /// </summary>
    internal static RbfxApiResult CameraWorldToScreenPoint(ulong cameraNodeHandle, RbfxVector3 worldPoint, uint viewportWidth, uint viewportHeight, out RbfxVector3 screenPoint)
    {
        screenPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_world_to_screen_point(cameraNodeHandle, worldPoint, viewportWidth, viewportHeight, out screenPoint);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of CameraWorldToScreenPoint. The caller's outScreenPoint must point at memory
    /// that can hold an RbfxVector3, or be zero; it is passed through unchanged.
    /// </summary>
    internal static RbfxApiResult CameraWorldToScreenPointRaw(ulong cameraNodeHandle, RbfxVector3 worldPoint, uint viewportWidth, uint viewportHeight, IntPtr outScreenPoint)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_world_to_screen_point(cameraNodeHandle, worldPoint, viewportWidth, viewportHeight, outScreenPoint);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Turns a screen position into a world ray with origin and direction for the given viewport
    /// size. These are the same vector types SceneRaycast takes as origin and direction.
    /// </summary>
    internal static RbfxApiResult CameraScreenToWorldRay(ulong cameraNodeHandle, float screenX, float screenY, uint viewportWidth, uint viewportHeight, out RbfxVector3 rayOrigin, out RbfxVector3 rayDirection)
    {
        // Both vectors default to zero, so a failed call yields a zero direction rather than a
        // usable ray.
        rayOrigin = default;
        rayDirection = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_screen_to_world_ray(cameraNodeHandle, screenX, screenY, viewportWidth, viewportHeight, out rayOrigin, out rayDirection);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of CameraScreenToWorldRay. The two output pointers go to the native overload
    /// untouched, and the caller owns the memory behind them.
    /// </summary>
    internal static RbfxApiResult CameraScreenToWorldRayRaw(ulong cameraNodeHandle, float screenX, float screenY, uint viewportWidth, uint viewportHeight, IntPtr outRayOrigin, IntPtr outRayDirection)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_camera_screen_to_world_ray(cameraNodeHandle, screenX, screenY, viewportWidth, viewportHeight, outRayOrigin, outRayDirection);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Casts a ray from origin along direction up to maxDistance. No scene handle is passed, and
    /// the direction is not normalised on the managed side.
    /// </summary>
    internal static RbfxApiResult SceneRaycast(RbfxVector3 origin, RbfxVector3 direction, float maxDistance,
        out ulong hitNodeHandle, out RbfxVector3 hitPosition, out float hitDistance)
    {
        // These defaults mean no hit: handle 0 and distance -1, the same convention as
        // CameraPickScreenPoint.
        hitNodeHandle = 0;
        hitPosition = default;
        hitDistance = -1f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_raycast(origin, direction, maxDistance,
                out hitNodeHandle, out hitPosition, out hitDistance);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of SceneRaycast. Each of the three outputs is a caller-supplied pointer
    /// forwarded as is, including IntPtr.Zero.
    /// </summary>
    internal static RbfxApiResult SceneRaycastRaw(RbfxVector3 origin, RbfxVector3 direction, float maxDistance,
        IntPtr outHitNodeHandle, IntPtr outHitPosition, IntPtr outHitDistance)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_raycast(origin, direction, maxDistance,
                outHitNodeHandle, outHitPosition, outHitDistance);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the physics world gravity vector. The call takes no world handle.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetGravity(RbfxVector3 gravity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_gravity(gravity);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the gravity vector. It defaults to the zero vector, which a caller cannot tell apart
    /// from a real zero gravity without the result.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetGravity(out RbfxVector3 gravity)
    {
        gravity = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_gravity(out gravity);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of PhysicsWorldGetGravity. The pointer goes straight to the native overload.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetGravityRaw(IntPtr outGravity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_gravity(outGravity);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the physics simulation step. Zero or negative values are forwarded as is.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetSimulationStep(float simulationStep)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_simulation_step(simulationStep);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the simulation step, which is 0 if the call cannot be made.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSimulationStep(out float simulationStep)
    {
        simulationStep = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_simulation_step(out simulationStep);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of PhysicsWorldGetSimulationStep. The caller's pointer must address a float or
    /// be zero.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSimulationStepRaw(IntPtr outSimulationStep)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_simulation_step(outSimulationStep);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the maximum number of physics sub-steps. A negative int is forwarded unchanged.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetMaxSubSteps(int maxSubSteps)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_max_sub_steps(maxSubSteps);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum sub-step count, which is 0 if the native call throws.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetMaxSubSteps(out int maxSubSteps)
    {
        maxSubSteps = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_max_sub_steps(out maxSubSteps);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of PhysicsWorldGetMaxSubSteps. The pointer is forwarded as given, and
    /// interopError_ follows the same rules as every other wrapper here.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetMaxSubStepsRaw(IntPtr outMaxSubSteps)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_max_sub_steps(outMaxSubSteps);
        }
        catch (DllNotFoundException dllEx)
        {
            interopError_ = dllEx.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException entryEx)
        {
            interopError_ = entryEx.Message;
            return RbfxApiResult.NotImplemented;
        }
    }
}
