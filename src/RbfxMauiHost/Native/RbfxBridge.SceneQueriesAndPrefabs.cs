/*
 * Wraps each native engine entry point in a static method that turns loader failures into result
 * codes instead of exceptions. Every wrapper clears interopError_, calls one rbfx_ function and
 * casts its integer result to RbfxApiResult or RbfxPrefabResultCode. If the library or the entry
 * point cannot be bound, the wrapper stores the exception message in interopError_ and returns
 * NotImplemented; the four prefab lifecycle calls instead return PlatformError with reason
 * UnsupportedPlatform. Out values are zeroed before the call, so a failed binding leaves handles
 * and counts at 0. interopError_ is shared by all wrappers and only reflects the most recent call,
 * so it must be read before the next call.
 */
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Passes a byte draw order, so 0 to 255, for the material handle straight to the native call.
    /// Neither value is checked on this side.
    /// </summary>
    internal static RbfxApiResult MaterialSetRenderOrder(
        ulong materialHandle,
        byte renderOrder)
    {
        // Only the two binding failures are caught. Any other exception from the call reaches the
        // caller, and because interopError_ was cleared first it is then empty.
        try
        {
            // Cleared before the call so a message left by an earlier failed call is not taken as
            // this call's error.
            interopError_ = string.Empty;
            // The native integer is cast without validation, so a code outside the enum's named
            // values arrives as its raw number rather than failing.
            return (RbfxApiResult)rbfx_material_set_render_order(materialHandle, renderOrder);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads back the byte draw order for a material handle through an out parameter.
    /// </summary>
    internal static RbfxApiResult MaterialGetRenderOrder(
        ulong materialHandle,
        out byte outRenderOrder)
    {
        // Assigned before the try so the catch paths, which return without calling native code,
        // still leave a defined value of 0. C# requires this for every out parameter.
        outRenderOrder = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_material_get_render_order(materialHandle, out outRenderOrder);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Hands the material handle to the native destroy call and returns its code. Nothing on this
    /// side records that the handle was destroyed, so later calls with it are not blocked here.
    /// </summary>
    internal static RbfxApiResult MaterialDestroy(
        ulong materialHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_material_destroy(materialHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Marshals the path string unchanged. No normalization, existence check or directory creation
    /// happens in this method.
    /// </summary>
    internal static RbfxApiResult SceneSaveXml(string absolutePath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_save_xml(absolutePath);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Loads a scene file by path, passed as given. The result code is the only sign of success,
    /// since nothing else is returned.
    /// </summary>
    internal static RbfxApiResult SceneLoadXml(string absolutePath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_load_xml(absolutePath);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Takes no arguments and returns only the native code. It shares the NotImplemented fallback
    /// used by every RbfxApiResult wrapper here.
    /// </summary>
    internal static RbfxApiResult SceneClearRuntime()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_clear_runtime();
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Fills the whole RbfxSceneStats struct in one call, which suits callers that want several
    /// figures at once.
    /// </summary>
    internal static RbfxApiResult SceneGetStats(out RbfxSceneStats stats)
    {
        // default zeroes every field, so a binding failure yields a struct of zeros alongside
        // NotImplemented.
        stats = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_stats(out stats);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Calls the same native function as SceneGetStats through its pointer-taking overload. The
    /// caller owns the memory at outStats, must size it for the stats struct and must free it.
    /// IntPtr.Zero is passed through unchanged.
    /// </summary>
    internal static RbfxApiResult SceneGetStatsRaw(IntPtr outStats)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_stats(outStats);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns a single handle for a name. For names that may match several nodes,
    /// SceneFindNodeCountByName and SceneFindNodeByNameAt take the same name plus an index.
    /// </summary>
    internal static RbfxApiResult SceneFindNodeByName(
        string nodeName,
        out ulong nodeHandle)
    {
        // Left at 0 when binding fails, so callers that only test the handle must also test the
        // result code to tell failure from a zero handle.
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_find_node_by_name(nodeName, out nodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts the scene root's direct children and pairs with SceneGetRootChildHandleByIndex, which
    /// takes an index into that set.
    /// </summary>
    internal static RbfxApiResult SceneGetRootChildCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_root_child_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The uint index is sent unchecked. This wrapper does no bounds test against an earlier count,
    /// so any range rule is applied by the native call and shows up only in the returned code.
    /// </summary>
    internal static RbfxApiResult SceneGetRootChildHandleByIndex(
        uint index,
        out ulong nodeHandle)
    {
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_root_child_handle_by_index(index, out nodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts the nodes that match a name. A caller walking the matches must pass the identical
    /// string here and to SceneFindNodeByNameAt.
    /// </summary>
    internal static RbfxApiResult SceneFindNodeCountByName(
        string name,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_find_node_count_by_name(name, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Picks one match for a name by index. The name is marshalled again on each call, so walking n
    /// matches costs n string conversions.
    /// </summary>
    internal static RbfxApiResult SceneFindNodeByNameAt(
        string name,
        uint index,
        out ulong nodeHandle)
    {
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_find_node_by_name_at(name, index, out nodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts scene components by a type-name string. The string is passed unchanged, so its
    /// spelling and case must be what the native side expects.
    /// </summary>
    internal static RbfxApiResult SceneGetComponentCountByType(
        string typeName,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_component_count_by_type(typeName, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the handle of one component of the named type by index. It pairs with
    /// SceneGetComponentCountByType and takes the same type string.
    /// </summary>
    internal static RbfxApiResult SceneGetComponentByTypeAt(
        string typeName,
        uint index,
        out ulong componentHandle)
    {
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_component_by_type_at(typeName, index, out componentHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Total node count for the scene. Like the other count wrappers below, it returns 0 with
    /// NotImplemented when binding fails.
    /// </summary>
    internal static RbfxApiResult SceneGetNodeCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_node_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Total component count across the scene, regardless of type.
    /// </summary>
    internal static RbfxApiResult SceneGetComponentCountTotal(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_component_count_total(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The next four wrappers each return one fixed-type count with no type-name string, so no
    /// string is marshalled for them.
    /// </summary>
    internal static RbfxApiResult SceneGetStaticModelCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_static_model_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same pattern as the static model count, for lights.
    /// </summary>
    internal static RbfxApiResult SceneGetLightCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_light_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same pattern, for animated models.
    /// </summary>
    internal static RbfxApiResult SceneGetAnimatedModelCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_animated_model_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same pattern, for cameras.
    /// </summary>
    internal static RbfxApiResult SceneGetCameraCount(out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_camera_count(out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Copies a struct into a freshly allocated unmanaged block and returns its address, for native
    /// parameters that accept a pointer or zero.
    /// </summary>
    private static IntPtr AllocStruct<T>(T value) where T : struct
    {
        // The size comes from the marshalled layout of T, not its managed size, so the block
        // matches exactly what StructureToPtr writes.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        // false because the block is new from AllocHGlobal and holds no earlier structure whose
        // owned memory would need releasing first.
        Marshal.StructureToPtr(value, ptr, false);
        // The caller owns the block and must release it with Marshal.FreeHGlobal, as
        // PrefabInstantiate does in its finally.
        return ptr;
    }

    /// <summary>
    /// Loads a prefab resource by path and returns a resource handle plus a reason that explains
    /// the result code.
    /// </summary>
    internal static RbfxPrefabResultCode PrefabLoad(
        string resourcePath,
        out ulong resourceHandle,
        out RbfxPrefabReason reason)
    {
        // Both outs get defined starting values, so a caller sees handle 0 and reason None unless
        // the native call sets them or a catch replaces the reason.
        resourceHandle = 0;
        reason = RbfxPrefabReason.None;
        try
        {
            interopError_ = string.Empty;
            return (RbfxPrefabResultCode)rbfx_prefab_load(resourcePath, out resourceHandle, out reason);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            // Binding failures map to PlatformError with UnsupportedPlatform rather than
            // NotImplemented, because the prefab lifecycle calls report through
            // RbfxPrefabResultCode and a reason.
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
    }

    /// <summary>
    /// Creates an instance of a loaded prefab under a parent node. Position, rotation and scale are
    /// each optional and are sent as pointers.
    /// </summary>
    internal static RbfxPrefabResultCode PrefabInstantiate(
        ulong resourceHandle,
        ulong parentNodeHandle,
        RbfxVector3? initialPosition,
        RbfxQuaternion? initialRotation,
        RbfxVector3? initialScale,
        out ulong instanceNodeHandle,
        out RbfxPrefabReason reason)
    {
        instanceNodeHandle = 0;
        reason = RbfxPrefabReason.None;
        // All three pointers start at zero so the finally can tell which were allocated, and a
        // transform part that was not supplied reaches the native call as a zero pointer.
        IntPtr pPos = IntPtr.Zero, pRot = IntPtr.Zero, pScale = IntPtr.Zero;
        try
        {
            interopError_ = string.Empty;
            // The allocations sit inside the try so the finally still frees earlier buffers if a
            // later one throws. For example, with only a position given, pPos holds a buffer, pRot
            // and pScale stay zero, the native call gets one real pointer, and the finally frees
            // just that one.
            if (initialPosition.HasValue) pPos = AllocStruct(initialPosition.Value);
            if (initialRotation.HasValue) pRot = AllocStruct(initialRotation.Value);
            if (initialScale.HasValue) pScale = AllocStruct(initialScale.Value);
            // The pointers are only valid during this call. The native side must not keep them
            // past its return.
            return (RbfxPrefabResultCode)rbfx_prefab_instantiate(
                resourceHandle, parentNodeHandle, pPos, pRot, pScale, out instanceNodeHandle, out reason);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
        finally
        {
            // Runs on success, on the caught binding failures and on any other exception, so no
            // buffer outlives this method.
            if (pPos != IntPtr.Zero) Marshal.FreeHGlobal(pPos);
            if (pRot != IntPtr.Zero) Marshal.FreeHGlobal(pRot);
            if (pScale != IntPtr.Zero) Marshal.FreeHGlobal(pScale);
        }
    }

    /// <summary>
    /// Releases a resource handle from PrefabLoad. It follows the same lifecycle error pattern,
    /// with PlatformError and UnsupportedPlatform on binding failure.
    /// </summary>
    internal static RbfxPrefabResultCode PrefabRelease(
        ulong resourceHandle,
        out RbfxPrefabReason reason)
    {
        reason = RbfxPrefabReason.None;
        try
        {
            interopError_ = string.Empty;
            return (RbfxPrefabResultCode)rbfx_prefab_release(resourceHandle, out reason);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
    }

    /// <summary>
    /// Destroys one instance by its node handle and reports a reason with the code. This wrapper
    /// keeps no record of destroyed handles.
    /// </summary>
    internal static RbfxPrefabResultCode PrefabDestroyInstance(
        ulong instanceNodeHandle,
        out RbfxPrefabReason reason)
    {
        reason = RbfxPrefabReason.None;
        try
        {
            interopError_ = string.Empty;
            return (RbfxPrefabResultCode)rbfx_prefab_destroy_instance(instanceNodeHandle, out reason);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            reason = RbfxPrefabReason.UnsupportedPlatform;
            return RbfxPrefabResultCode.PlatformError;
        }
    }

    /// <summary>
    /// Returns to plain RbfxApiResult, as do all the instance queries from here on, so their
    /// binding failures read NotImplemented without a reason.
    /// </summary>
    internal static RbfxApiResult PrefabGetInstanceRootNode(
        ulong instanceNodeHandle,
        out ulong rootNodeHandle)
    {
        rootNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_instance_root_node(instanceNodeHandle, out rootNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts direct children of an instance's node. It pairs with
    /// PrefabInstanceGetChildHandleByIndex, which takes the same instance handle.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetChildCount(
        ulong instanceNodeHandle,
        out uint childCount)
    {
        childCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_child_count(instanceNodeHandle, out childCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The index goes to the native call unchecked, and the handle stays 0 if binding fails.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetChildHandleByIndex(
        ulong instanceNodeHandle,
        uint index,
        out ulong childNodeHandle)
    {
        childNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_child_handle_by_index(
                instanceNodeHandle, index, out childNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Name search scoped to one instance, mirroring the scene-wide count and at-index pair but
    /// with the instance handle as the first argument.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceFindNodeCountByName(
        ulong instanceNodeHandle,
        string name,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_find_node_count_by_name(
                instanceNodeHandle, name, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Picks one named match inside an instance. The caller must pass the same name used for the
    /// count.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceFindNodeByNameAt(
        ulong instanceNodeHandle,
        string name,
        uint index,
        out ulong nodeHandle)
    {
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_find_node_by_name_at(
                instanceNodeHandle, name, index, out nodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Liveness comes back as a byte rather than bool. The caller must test it against 0, and it is
    /// 0 when binding fails.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceIsAlive(
        ulong instanceNodeHandle,
        out byte isAlive)
    {
        isAlive = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_is_alive(instanceNodeHandle, out isAlive);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts the live instances made from one resource handle. The count is read through an out
    /// parameter.
    /// </summary>
    internal static RbfxApiResult PrefabGetLiveInstanceCount(
        ulong resourceHandle,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_live_instance_count(resourceHandle, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes a caller-owned pointer instead of an out parameter. The caller sizes and frees that
    /// memory, and IntPtr.Zero reaches the native call unchanged.
    /// </summary>
    internal static RbfxApiResult PrefabGetLiveInstanceCountRaw(
        ulong resourceHandle,
        IntPtr outCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_live_instance_count_raw(resourceHandle, outCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns an instance node handle by index among a resource's instances. The index is sent
    /// unchecked.
    /// </summary>
    internal static RbfxApiResult PrefabGetInstanceNodeHandleByIndex(
        ulong resourceHandle,
        uint index,
        out ulong instanceNodeHandle)
    {
        instanceNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_instance_node_handle_by_index(
                resourceHandle, index, out instanceNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of the by-index lookup. The handle is written to caller-owned memory at
    /// outInstanceNodeHandle, not returned through an out.
    /// </summary>
    internal static RbfxApiResult PrefabGetInstanceNodeHandleByIndexRaw(
        ulong resourceHandle,
        uint index,
        IntPtr outInstanceNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_instance_node_handle_by_index_raw(
                resourceHandle, index, outInstanceNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Maps an instance back to the resource handle it came from. That handle is 0 when binding
    /// fails.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetSourceResource(
        ulong instanceNodeHandle,
        out ulong resourceHandle)
    {
        resourceHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_source_resource(instanceNodeHandle, out resourceHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of the source lookup. Memory ownership stays with the caller.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetSourceResourceRaw(
        ulong instanceNodeHandle,
        IntPtr outResourceHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_source_resource_raw(instanceNodeHandle, outResourceHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Moves an instance under another node. Both handles are sent as given, with no checks on this
    /// side.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceSetParent(
        ulong instanceNodeHandle,
        ulong parentNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_set_parent(instanceNodeHandle, parentNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the instance's current parent handle into an out parameter that starts at 0.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetParent(
        ulong instanceNodeHandle,
        out ulong parentNodeHandle)
    {
        parentNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_parent(instanceNodeHandle, out parentNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of the parent query, writing into caller-owned memory.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetParentRaw(
        ulong instanceNodeHandle,
        IntPtr outParentNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_parent_raw(instanceNodeHandle, outParentNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Removes the instance from its parent and takes only the instance handle. The returned code
    /// is the only result.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceDetachParent(ulong instanceNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_detach_parent(instanceNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Writes the path into a caller-allocated byte array, and the bytes come back without
    /// decoding. The caller must pass the buffer's real length as outPathSize because both are sent
    /// as given, and must turn the bytes into a string itself.
    /// </summary>
    internal static RbfxApiResult PrefabGetResourcePath(
        ulong resourceHandle,
        byte[] outPath,
        uint outPathSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_get_resource_path(resourceHandle, outPath, outPathSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts all nodes of one instance. It uses the out-parameter form, so the count starts at 0.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetNodeCount(
        ulong instanceNodeHandle,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_node_count(instanceNodeHandle, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sends a zero output pointer on purpose, so the native call gets no place to write the count.
    /// Only the returned code is meaningful.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetNodeCountNullOut(ulong instanceNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_node_count_raw(
                instanceNodeHandle,
                IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Total component count within one instance, in out-parameter form.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentCountTotal(
        ulong instanceNodeHandle,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_count_total(instanceNodeHandle, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same zero-output-pointer call as the node count, for the component total. Only the code
    /// comes back.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentCountTotalNullOut(ulong instanceNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_count_total_raw(
                instanceNodeHandle,
                IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counts components of a named type within one instance. The type string is marshalled
    /// unchanged.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentCountByType(
        ulong instanceNodeHandle,
        string typeName,
        out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_count_by_type(
                instanceNodeHandle,
                typeName,
                out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The typed count with a zero output pointer. The type name is still sent, so the code
    /// reflects the call with that name and nowhere to write.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentCountByTypeNullOut(
        ulong instanceNodeHandle,
        string typeName)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_count_by_type_raw(
                instanceNodeHandle,
                typeName,
                IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns one component handle of the named type by index within an instance. The handle is 0
    /// if binding fails.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentByTypeAt(
        ulong instanceNodeHandle,
        string typeName,
        uint index,
        out ulong componentHandle)
    {
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_by_type_at(
                instanceNodeHandle,
                typeName,
                index,
                out componentHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The by-index component lookup with a zero output pointer. Only the result code returns, for
    /// the given type name and index.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentByTypeAtNullOut(
        ulong instanceNodeHandle,
        string typeName,
        uint index)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_prefab_instance_get_component_by_type_at_raw(
                instanceNodeHandle,
                typeName,
                index,
                IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }
}
