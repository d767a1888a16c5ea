/*
 * Loads the engine and bridge dynamic libraries once, in the static constructor, and sends every
 * bridge P/Invoke to the loaded handle through a DllImport resolver. Each internal method wraps
 * one native entry point: it clears the shared error text, calls the native function and casts its
 * integer status to RbfxApiResult. If the library or entry point can't be found, the wrapper
 * stores the exception message in interopError_ and returns NotImplemented, or 0 for the ABI
 * version, instead of throwing. Out parameters are set to zero or default before each call, so a
 * failed call still leaves defined values. Because every wrapper overwrites interopError_, it only
 * describes the last wrapper that touched it; until the first call, it describes the load step.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    internal static string GetError() => GetLastError();

    /// <summary>
    /// Runs once, before any static member is first used, so loading and resolver setup finish
    /// before any wrapper reaches native code. Every exception is caught here, because an exception
    /// escaping a static constructor would make the whole type unusable for the rest of the
    /// process.
    /// </summary>
    static RbfxBridge()
    {
        // Both fields are reset before loading, so a failed load leaves the handle at zero and the
        // resolver falls through to default probing.
        interopError_ = string.Empty;
        bridgeHandle_ = IntPtr.Zero;

        try
        {
            // Loading comes before the resolver is registered, so bridgeHandle_ is already set
            // when the first P/Invoke asks the resolver for a library.
            TryLoadNativeLibraries();
            // A resolver can be set only once per assembly; a second registration throws
            // InvalidOperationException, which the catch below turns into error text.
            NativeLibrary.SetDllImportResolver(typeof(RbfxBridge).Assembly, ResolveDllImport);
        }
        catch (Exception ex)
        {
            // The [CTOR] prefix tells this failure apart from the loader's own message, which
            // TryLoadNativeLibraries has already stored and which this assignment replaces.
            interopError_ = $"[CTOR] Static constructor failed: {ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns the preloaded bridge handle for imports that name DllName, so the bridge is always
    /// bound to the exact file loaded from the Resources folder.
    /// </summary>
    private static IntPtr ResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Both checks are needed: other library names must not be redirected to the bridge, and a
        // zero handle would mean the load failed.
        if (libraryName == DllName && bridgeHandle_ != IntPtr.Zero)
        {
            return bridgeHandle_;
        }

        // Returning zero tells the runtime to use its default probing. If that also fails, the
        // P/Invoke throws DllNotFoundException, which every wrapper turns into NotImplemented.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Loads the engine library first and the bridge second, from the same folder. Any failure is
    /// stored in interopError_ and nothing is thrown, so a missing file ends up as NotImplemented
    /// results later instead of a crash at startup.
    /// </summary>
    private static void TryLoadNativeLibraries()
    {
        try
        {
            // GetFullPath collapses the ".." so the folder is a sibling of the base directory, and
            // error messages show a clean absolute path.
            var resourcesDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"));
            var urho3DPath = Path.Combine(resourcesDir, "libUrho3D.dylib");
            var bridgePath = Path.Combine(resourcesDir, "librbfx_maui_bridge.dylib");

            // Both files are checked before either one is loaded, so a missing bridge file means
            // the engine library is never loaded either. The message carries the full path it
            // looked for.
            if (!File.Exists(urho3DPath))
            {
                throw new FileNotFoundException("libUrho3D.dylib not found at: " + urho3DPath);
            }

            if (!File.Exists(bridgePath))
            {
                throw new FileNotFoundException("librbfx_maui_bridge.dylib not found at: " + bridgePath);
            }

            // The engine handle is checked but not kept. Only the bridge handle is stored for the
            // resolver.
            var urhoHandle = DlOpen(urho3DPath, 9);
            if (urhoHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to load libUrho3D.dylib");
            }

            // NativeLibrary.Load throws on failure rather than returning zero. That exception is
            // caught below and its message recorded, leaving bridgeHandle_ at zero.
            bridgeHandle_ = NativeLibrary.Load(bridgePath);

            if (bridgeHandle_ == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to load librbfx_maui_bridge.dylib");
            }

            // Clears the error on success, so a clean load leaves no stale text behind.
            interopError_ = string.Empty;
        }
        catch (Exception ex)
        {
            // Only the message is kept, not the exception type, so a missing file and a failed
            // load can be told apart only by their text.
            interopError_ = $"Native library loading error: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns 0 both when the entry point or library is missing and when the native side really
    /// reports 0. Callers tell these cases apart by whether the error text was set.
    /// </summary>
    internal static uint GetAbiVersion()
    {
        try
        {
            interopError_ = string.Empty;
            // The error is cleared before the call, so a successful call leaves empty error text
            // even after an earlier failure.
            return rbfx_get_abi_version();
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return 0;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return 0;
        }
    }

    /// <summary>
    /// Passes the init parameters by reference, so the native side reads the caller's struct in
    /// place and any fields it writes back are visible to the caller after the call.
    /// </summary>
    internal static RbfxApiResult Init(ref RbfxInitParams parameters)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_init(ref parameters);
            // The native int is cast without range checking, so codes outside the enum's named
            // values come through as unnamed RbfxApiResult values.
            return (RbfxApiResult)res;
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
    /// Fills a managed snapshot from the native struct, and only on status 0. For any other status,
    /// or an interop failure, the caller gets the all-zero snapshot set first.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetStateSnapshot(ulong handle, out RbfxPrefabInstanceStateSnapshot snapshot)
    {
        // Preset to zeros because the out parameter must be assigned on every path, including the
        // catch blocks.
        snapshot = new RbfxPrefabInstanceStateSnapshot(0, 0, 0, 0, 0, 0, 0, 0, 0);
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_prefab_instance_get_state_snapshot(handle, out var native);
            // Only status 0 copies the native fields. For any other status the native struct is
            // ignored, even if it was partly written.
            if (res == 0)
            {
                snapshot = new RbfxPrefabInstanceStateSnapshot(
                    native.IsAlive,
                    native.TotalComponentCount,
                    native.TotalNodeCount,
                    native.StaticModelCount,
                    native.AnimatedModelCount,
                    native.LightCount,
                    native.CameraCount,
                    native.RigidbodyCount,
                    native.SoundSourceCount);
            }
            return (RbfxApiResult)res;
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

    internal static RbfxApiResult PrefabResourceGetStateSnapshot(ulong handle, out RbfxPrefabResourceStateSnapshot snapshot)
    {
        // Defaults to an empty path rather than null, so callers can use Path without a null check
        // whatever the result.
        snapshot = new RbfxPrefabResourceStateSnapshot(0, string.Empty, 0, 0);
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_prefab_resource_get_state_snapshot(handle, out var native);
            if (res == 0)
            {
                // A null Path from the native struct becomes an empty string, the same as the
                // failure default, so no null path ever reaches callers.
                snapshot = new RbfxPrefabResourceStateSnapshot(
                    native.IsValid,
                    native.Path ?? string.Empty,
                    native.NodeCount,
                    native.ComponentCount);
            }
            return (RbfxApiResult)res;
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
    /// Fills buf with handles of components that match typeName. bufSize is passed as given, not
    /// taken from buf.Length, so callers must keep it no larger than the array. count is what the
    /// native side reports, or 0 on an interop failure.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetComponentHandlesBatch(
        ulong handle, string typeName, ulong[] buf, uint bufSize, out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            // typeName and the array are marshalled by the runtime for the length of the call. The
            // native side must not keep pointers to either after it returns.
            var res = rbfx_prefab_instance_get_component_handles_by_type_batch(handle, typeName, buf, bufSize, out count);
            return (RbfxApiResult)res;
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
    /// Works like the component batch without a type filter. The same rule holds for bufSize and
    /// the array length, and count is 0 when the call never reaches native code.
    /// </summary>
    internal static RbfxApiResult PrefabInstanceGetNodeHandlesBatch(ulong handle, ulong[] buf, uint bufSize, out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_prefab_instance_get_node_handles_batch(handle, buf, bufSize, out count);
            return (RbfxApiResult)res;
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
    /// Unlike the prefab snapshot, this snapshot is not checked against status 0. Whatever the
    /// native side wrote into the out struct is returned as is, so callers check the result before
    /// reading it.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintSnapshotByIndex(
        uint index, out RbfxPhysicsConstraintSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_physics_world_get_constraint_snapshot_by_index(index, out snapshot);
            return (RbfxApiResult)res;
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
    /// Calls the raw entry point with a null output pointer, so only the status code comes back.
    /// This shows how the native side treats a missing destination.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintSnapshotByIndexNullOut(uint index)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_physics_world_get_constraint_snapshot_by_index_raw(index, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// The caller owns the array and the runtime marshals it for the call. itemsSize is separate
    /// from items.Length, and count is preset to 0 so an interop failure reports no items.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintSnapshotBatch(
        RbfxPhysicsConstraintSnapshotNative[] items, uint itemsSize, out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_physics_world_get_constraint_snapshot_batch(items, itemsSize, out count);
            return (RbfxApiResult)res;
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
    /// Passes a null count pointer to the raw batch entry point, so the native side gets a valid
    /// destination array but nowhere to write how many items it filled.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintSnapshotBatchNullOutCount(
        RbfxPhysicsConstraintSnapshotNative[] items, uint itemsSize)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_physics_world_get_constraint_snapshot_batch_raw(items, itemsSize, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads one obstacle by index from the navigation mesh given by navmeshHandle. The struct is
    /// returned as the native side left it, starting from default, so the status decides whether it
    /// holds data.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleSnapshotByIndex(
        ulong navmeshHandle, uint index, out RbfxObstacleSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index(navmeshHandle, index, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the obstacle lookup, for checking the status the native side returns
    /// when it has no destination to write to.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleSnapshotByIndexNullOut(
        ulong navmeshHandle, uint index)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index_raw(navmeshHandle, index, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Batch form for obstacles. As with the other batches, itemsSize is trusted as the capacity
    /// and count starts at 0.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleSnapshotBatch(
        ulong navmeshHandle, RbfxObstacleSnapshotNative[] items, uint itemsSize, out uint count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch(navmeshHandle, items, itemsSize, out count);
            return (RbfxApiResult)res;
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
    /// Batch obstacle call with a null count pointer; only the status code is observable.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleSnapshotBatchNullOutCount(
        ulong navmeshHandle, RbfxObstacleSnapshotNative[] items, uint itemsSize)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch_raw(navmeshHandle, items, itemsSize, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads playback state for one sound source. The snapshot starts as default and is filled
    /// directly by the native call, without the status-0 gate the prefab wrappers use.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetPlaybackSnapshot(
        ulong soundSourceHandle, out RbfxSoundPlaybackSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_sound_source_get_playback_snapshot(soundSourceHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Same lookup with a null output pointer, returning only the status.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetPlaybackSnapshotNullOut(ulong soundSourceHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_sound_source_get_playback_snapshot_raw(soundSourceHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads the viewport layout for the camera given by cameraHandle, straight into the caller's
    /// out struct.
    /// </summary>
    internal static RbfxApiResult CameraGetViewportLayoutSnapshot(
        ulong cameraHandle, out RbfxCameraViewportLayoutSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_camera_get_viewport_layout_snapshot(cameraHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the camera layout call.
    /// </summary>
    internal static RbfxApiResult CameraGetViewportLayoutSnapshotNullOut(ulong cameraHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_camera_get_viewport_layout_snapshot_raw(cameraHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads a node's state into the out struct, using the same direct-fill pattern as the other
    /// native snapshots.
    /// </summary>
    internal static RbfxApiResult NodeGetStateSnapshot(
        ulong nodeHandle, out RbfxNodeStateSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_node_get_state_snapshot(nodeHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the node snapshot call.
    /// </summary>
    internal static RbfxApiResult NodeGetStateSnapshotNullOut(ulong nodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_node_get_state_snapshot_raw(nodeHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads a zone's state. The result must be checked before the default-initialised struct is
    /// trusted.
    /// </summary>
    internal static RbfxApiResult ZoneGetStateSnapshot(
        ulong zoneHandle, out RbfxZoneStateSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_zone_get_state_snapshot(zoneHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the zone snapshot call.
    /// </summary>
    internal static RbfxApiResult ZoneGetStateSnapshotNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_zone_get_state_snapshot_raw(zoneHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads a light's state into the caller's out struct.
    /// </summary>
    internal static RbfxApiResult LightGetStateSnapshot(
        ulong lightHandle, out RbfxLightStateSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_light_get_state_snapshot(lightHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the light snapshot call.
    /// </summary>
    internal static RbfxApiResult LightGetStateSnapshotNullOut(ulong lightHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_light_get_state_snapshot_raw(lightHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Reads a material's render state. Status and struct come straight from the native side.
    /// </summary>
    internal static RbfxApiResult MaterialGetRenderStateSnapshot(
        ulong materialHandle, out RbfxMaterialRenderStateSnapshotNative snapshot)
    {
        snapshot = default;
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_material_get_render_state_snapshot(materialHandle, out snapshot);
            return (RbfxApiResult)res;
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
    /// Null-output form of the material render-state call.
    /// </summary>
    internal static RbfxApiResult MaterialGetRenderStateSnapshotNullOut(ulong materialHandle)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_material_get_render_state_snapshot_raw(materialHandle, IntPtr.Zero);
            return (RbfxApiResult)res;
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
    /// Same wrapper shape as Init, but for the second parameter layout. Which init entry point to
    /// use is left to the caller.
    /// </summary>
    internal static RbfxApiResult InitV2(ref RbfxInitParamsV2 parameters)
    {
        try
        {
            interopError_ = string.Empty;
            var res = rbfx_init_v2(ref parameters);
            return (RbfxApiResult)res;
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
    /// Forwards the elapsed time in seconds unchanged. Any clamping of large or negative steps is
    /// left to the native side.
    /// </summary>
    internal static RbfxApiResult Tick(double deltaSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_tick(deltaSeconds);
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
    /// Sizes are unsigned, so negative values must be handled before this call. A cast from a
    /// negative int would wrap to a very large width or height.
    /// </summary>
    internal static RbfxApiResult Resize(uint width, uint height)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_resize(width, height);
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
    /// surfaceHandle is 0 unless the native call sets it, so a zero handle after a failed attach
    /// can't be mistaken for a real surface.
    /// </summary>
    internal static RbfxApiResult AttachExternalView(ref RbfxExternalViewDesc desc, out ulong surfaceHandle)
    {
        surfaceHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_attach_external_view(ref desc, out surfaceHandle);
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
    /// Five-value form of the view rectangle. It is also the fallback target of the seven-value
    /// overload below.
    /// </summary>
    internal static RbfxApiResult SetExternalViewRect(float x, float y, float width, float height, float scaleFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_set_external_view_rect(x, y, width, height, scaleFactor);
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
    /// Tries the extended entry point, which also takes the source window size. If the bridge
    /// doesn't export it, the call falls back to the five-value form and the two window sizes are
    /// dropped.
    /// </summary>
    internal static RbfxApiResult SetExternalViewRect(
        float x,
        float y,
        float width,
        float height,
        float scaleFactor,
        float sourceWindowWidth,
        float sourceWindowHeight)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_set_external_view_rect_ex(
                x, y, width, height, scaleFactor, sourceWindowWidth, sourceWindowHeight);
        }
        catch (EntryPointNotFoundException)
        {
            // Only a missing entry point triggers the fallback. The fallback clears and sets
            // interopError_ itself, so the error text reflects the five-value call.
            return SetExternalViewRect(x, y, width, height, scaleFactor);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The event struct is passed by reference, so the native side reads it in place and any fields
    /// it changes are visible to the caller.
    /// </summary>
    internal static RbfxApiResult NotifySurfaceLifecycle(ref RbfxSurfaceLifecycleEvent eventDesc)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_notify_surface_lifecycle(ref eventDesc);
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
    /// If the bridge has no rebind entry point, a fresh attach is done instead. The new surface
    /// handle from that attach is thrown away, so the caller's surface value is not updated.
    /// </summary>
    internal static RbfxApiResult RebindExternalView(ulong surface, ref RbfxExternalViewDesc desc)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rebind_external_view(surface, ref desc);
        }
        catch (EntryPointNotFoundException)
        {
            return AttachExternalView(ref desc, out _);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// state is passed by reference, so callers can set fields, such as a size or version, before
    /// the call and the native side fills in the rest.
    /// </summary>
    internal static RbfxApiResult GetRuntimeState(ref RbfxRuntimeStateSnapshot state)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_get_runtime_state(ref state);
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
    /// Same by-reference pattern as GetRuntimeState, but for the diagnostics struct.
    /// </summary>
    internal static RbfxApiResult GetDiagnosticsSnapshot(ref RbfxDiagnosticsSnapshot snapshot)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_get_diagnostics_snapshot(ref snapshot);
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
    /// Reports its status and records interop failures, unlike TryShutdown below.
    /// </summary>
    internal static RbfxApiResult Shutdown()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_shutdown();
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
    /// Returns only a status; no path or image data comes back through this wrapper.
    /// </summary>
    internal static RbfxApiResult SaveVisualProof()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_save_visual_proof();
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
    /// The defaults clear to opaque black with no flags. Width and height are signed here, so any
    /// check on non-positive sizes happens on the native side.
    /// </summary>
    internal static RbfxApiResult CaptureBegin(int width, int height,
        float clearR = 0f, float clearG = 0f, float clearB = 0f, float clearA = 1f,
        uint flags = 0)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_begin(width, height, clearR, clearG, clearB, clearA, flags);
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
    /// buffer.Length is passed as the capacity, and width and height report what was actually
    /// captured. A null buffer throws NullReferenceException out of this method, because only the
    /// two interop exceptions are caught.
    /// </summary>
    internal static RbfxApiResult CaptureReadRgba(byte[] buffer, out int width, out int height)
    {
        width  = 0;
        height = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_read_rgba(buffer, (uint)buffer.Length, out width, out height);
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
    /// Takes the vertical field of view in degrees and forwards it unchanged.
    /// </summary>
    internal static RbfxApiResult CaptureSetFov(float fovYDeg)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_set_fov(fovYDeg);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Both outputs stay 0 when the call never reaches native code. A zero aspect therefore marks a
    /// failed read.
    /// </summary>
    internal static RbfxApiResult CaptureGetCamera(out float fovYDeg, out float aspect)
    {
        fovYDeg = 0f; aspect = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_get_camera(out fovYDeg, out aspect);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The world point is passed by value. screenPoint stays at its default when the library or
    /// entry point is missing.
    /// </summary>
    internal static RbfxApiResult CaptureWorldToScreenPoint(RbfxVector3 worldPoint, out RbfxVector3 screenPoint)
    {
        screenPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_world_to_screen_point(worldPoint, out screenPoint);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Same pattern as CaptureBegin, with no arguments.
    /// </summary>
    internal static RbfxApiResult CaptureEnd()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_capture_end();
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
    /// Pointer coordinates, deltas, the button mask and pressure are forwarded as given. Only the
    /// two enums are converted.
    /// </summary>
    internal static RbfxApiResult PointerEvent(
        int pointerId,
        RbfxPointerAction action,
        RbfxPointerSource source,
        float x,
        float y,
        float dx,
        float dy,
        uint buttons,
        float pressure)
    {
        try
        {
            interopError_ = string.Empty;
            // The enums are cast to int because the native signature takes plain integers, so
            // their numeric values must match the bridge's.
            return (RbfxApiResult)rbfx_pointer_event(pointerId, (int)action, (int)source, x, y, dx, dy, buttons, pressure);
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
    /// Keycode and scancode pass through unchanged. modifiers is a bit mask forwarded as is.
    /// </summary>
    internal static RbfxApiResult KeyEvent(int keycode, int scancode, RbfxKeyAction action, uint modifiers, bool repeat)
    {
        try
        {
            interopError_ = string.Empty;
            // repeat becomes 1 or 0, because the native side takes an integer rather than a
            // marshalled bool.
            return (RbfxApiResult)rbfx_key_event(keycode, scancode, (int)action, modifiers, repeat ? 1 : 0);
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
    /// Shuts down without ever throwing and without touching interopError_, so it can run during
    /// cleanup without hiding an earlier error. The status is discarded.
    /// </summary>
    internal static void TryShutdown()
    {
        try
        {
            // Calls the native entry point directly rather than Shutdown, which would clear and
            // overwrite the error text.
            _ = rbfx_shutdown();
        }
        catch
        {
        }
    }

    /// <summary>
    /// name is marshalled as a string for the call. nodeHandle stays 0 unless the native side
    /// writes it, so 0 means no node was created.
    /// </summary>
    internal static RbfxApiResult CreateNode(string name, out ulong nodeHandle)
    {
        nodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_create_node(name, out nodeHandle);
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
    /// Forwards the handle unchanged. What happens with a 0 or already-destroyed handle is decided
    /// on the native side and shows only in the returned status.
    /// </summary>
    internal static RbfxApiResult DestroyNode(ulong nodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_destroy_node(nodeHandle);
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
