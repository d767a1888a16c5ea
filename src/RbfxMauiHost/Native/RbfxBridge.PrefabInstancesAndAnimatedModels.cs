/*
 * Wraps the native engine's entry points for inspecting prefabs, setting up and reading animated
 * model components, and trimming the resource cache, turning each native status integer into an
 * RbfxApiResult. Every wrapper clears the shared interopError_ field, makes one native call, and
 * if the library or the exported symbol can't be found, stores the exception text in that field
 * and returns NotImplemented instead of throwing. Out values are set to zero, empty or false
 * first, so a failed load always hands callers those defaults. The two string getters call a raw
 * native getter twice: first to learn the byte size, then to fill an unmanaged buffer they
 * allocate and free themselves. NullOut variants pass a null output pointer and return whatever
 * status native reports for it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RbfxMauiHost.Native
{
    internal static partial class RbfxBridge
    {
        /// <summary>
        /// Returns the static model count for an instance node. The handle is not checked here, so
        /// a zero or stale handle is judged only by native code, and its status comes back
        /// unchanged.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetStaticModelCount(ulong instanceNodeHandle, out uint count)
        {
            // Required before the try because both catch paths return without the native call ever
            // writing count. It also means a NotImplemented result always comes with a count of 0.
            count = 0;
            try
            {
                // Cleared before every call so the field only ever describes the latest load
                // failure. A native error status leaves it empty, so callers must check the
                // returned code, not this field, to see engine-side failures.
                interopError_ = string.Empty;
                // The native status is cast straight to the enum. A value with no named member
                // still passes through as its raw number.
                return (RbfxApiResult)rbfx_prefab_instance_get_static_model_count(instanceNodeHandle, out count);
            }
            catch (DllNotFoundException ex)
            {
                // The message is kept for diagnostics, and the caller gets a status code in place
                // of the exception.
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
        /// Same native count query, but with no place to write the count. Only the status of the
        /// call with a null output pointer is returned.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetStaticModelCountNullOut(ulong instanceNodeHandle)
        {
            try
            {
                interopError_ = string.Empty;
                // Goes through the _raw declaration because an out parameter always passes a real
                // address and can't express IntPtr.Zero.
                return (RbfxApiResult)rbfx_prefab_instance_get_static_model_count_raw(instanceNodeHandle, IntPtr.Zero);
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
        /// Light count for an instance node. It is built the same way as the static model count:
        /// zeroed out value, cleared error, cast status.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetLightCount(ulong instanceNodeHandle, out uint count)
        {
            count = 0;
            try
            {
                // Reset here as in every wrapper. A failed light query never leaves an older
                // message behind.
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_light_count(instanceNodeHandle, out count);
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
        /// Null-output form of the light count. No count is written, and the returned status is the
        /// only result.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetLightCountNullOut(ulong instanceNodeHandle)
        {
            try
            {
                interopError_ = string.Empty;
                // IntPtr.Zero stands in for the count address, which the out-parameter declaration
                // can't take.
                return (RbfxApiResult)rbfx_prefab_instance_get_light_count_raw(instanceNodeHandle, IntPtr.Zero);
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
        /// Animated model count for an instance node. It is the companion of
        /// PrefabInstanceGetAnimatedModelHandleByIndex when walking the animated models.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetAnimatedModelCount(ulong instanceNodeHandle, out uint count)
        {
            // Zero on NotImplemented, so a loop bounded by this count runs no iterations when the
            // export is missing.
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_animated_model_count(instanceNodeHandle, out count);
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
        /// Camera count for an instance node. It follows the shared pattern: out value zeroed,
        /// error cleared, status cast.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetCameraCount(ulong instanceNodeHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_camera_count(instanceNodeHandle, out count);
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
        /// Rigid body count. The native export spells it rigidbody, while this wrapper spells it
        /// RigidBody.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetRigidBodyCount(ulong instanceNodeHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_rigidbody_count(instanceNodeHandle, out count);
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
        /// Sound source count for an instance node.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetSoundSourceCount(ulong instanceNodeHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_sound_source_count(instanceNodeHandle, out count);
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
        /// Navigation mesh count for an instance node.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetNavigationMeshCount(ulong instanceNodeHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_navigation_mesh_count(instanceNodeHandle, out count);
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
        /// Takes a prefab resource handle, not an instance node handle like the methods above. The
        /// node count comes from native for that resource.
        /// </summary>
        internal static RbfxApiResult PrefabResourceGetNodeCount(ulong resourceHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                // Passed straight through. A zero resource handle gets no managed check and is
                // left to native to reject or accept.
                return (RbfxApiResult)rbfx_prefab_resource_get_node_count(resourceHandle, out count);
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
        /// Total component count across the prefab resource, as reported by native in one call
        /// rather than summed here from per-type counts.
        /// </summary>
        internal static RbfxApiResult PrefabResourceGetComponentCountTotal(ulong resourceHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_resource_get_component_count_total(resourceHandle, out count);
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
        /// Looks up the light at lightIndex. No range check is made here, so an index at or past
        /// the count from PrefabInstanceGetLightCount goes to native as given, and its status is
        /// returned.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetLightHandleByIndex(ulong instanceNodeHandle, uint lightIndex, out ulong lightHandle)
        {
            // Stays 0 when the library or export is missing. On a native error status, the value
            // depends on what native wrote, so check the result before using the handle.
            lightHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_light_handle_by_index(instanceNodeHandle, lightIndex, out lightHandle);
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
        /// Same index lookup for animated models. The returned handle is the componentHandle that
        /// the AnimatedModel methods in this class take.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetAnimatedModelHandleByIndex(ulong instanceNodeHandle, uint animatedModelIndex, out ulong animatedModelHandle)
        {
            // Zero-initialized so the compiler's definite-assignment rule holds on the catch
            // paths.
            animatedModelHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_animated_model_handle_by_index(instanceNodeHandle, animatedModelIndex, out animatedModelHandle);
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
        /// Camera handle at cameraIndex for an instance node. The index is forwarded unchecked.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetCameraHandleByIndex(ulong instanceNodeHandle, uint cameraIndex, out ulong cameraHandle)
        {
            cameraHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_camera_handle_by_index(instanceNodeHandle, cameraIndex, out cameraHandle);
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
        /// Rigid body handle at rigidbodyIndex. It follows the same unchecked-index pattern as the
        /// other handle lookups.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetRigidbodyHandleByIndex(ulong instanceNodeHandle, uint rigidbodyIndex, out ulong rigidbodyHandle)
        {
            rigidbodyHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_rigidbody_handle_by_index(instanceNodeHandle, rigidbodyIndex, out rigidbodyHandle);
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
        /// Sound source handle at index for an instance node.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetSoundSourceHandleByIndex(ulong instanceNodeHandle, uint index, out ulong handle)
        {
            handle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_sound_source_handle_by_index(instanceNodeHandle, index, out handle);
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
        /// Static model handle at index for an instance node.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetStaticModelHandleByIndex(ulong instanceNodeHandle, uint index, out ulong handle)
        {
            handle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_static_model_handle_by_index(instanceNodeHandle, index, out handle);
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
        /// Navigation mesh handle at index for an instance node.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetNavigationMeshHandleByIndex(ulong instanceNodeHandle, uint index, out ulong handle)
        {
            handle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_navigation_mesh_handle_by_index(instanceNodeHandle, index, out handle);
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
        /// Animation controller handle at index. The index goes to native without a managed bounds
        /// check.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetAnimationControllerHandleByIndex(ulong instanceNodeHandle, uint index, out ulong handle)
        {
            handle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_animation_controller_handle_by_index(instanceNodeHandle, index, out handle);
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
        /// Null-output form of the sound source lookup. It reports only the status native returns
        /// when it has nowhere to write the handle.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetSoundSourceHandleByIndexNullOut(ulong instanceNodeHandle, uint index)
        {
            try
            {
                interopError_ = string.Empty;
                // The index is still sent, so the status can reflect both the index and the null
                // output pointer.
                return (RbfxApiResult)rbfx_prefab_instance_get_sound_source_handle_by_index_raw(instanceNodeHandle, index, IntPtr.Zero);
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
        /// Null-output form of the static model handle lookup.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetStaticModelHandleByIndexNullOut(ulong instanceNodeHandle, uint index)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_static_model_handle_by_index_raw(instanceNodeHandle, index, IntPtr.Zero);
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
        /// Null-output form of the navigation mesh handle lookup.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetNavigationMeshHandleByIndexNullOut(ulong instanceNodeHandle, uint index)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_navigation_mesh_handle_by_index_raw(instanceNodeHandle, index, IntPtr.Zero);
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
        /// Null-output form of the animation controller handle lookup.
        /// </summary>
        internal static RbfxApiResult PrefabInstanceGetAnimationControllerHandleByIndexNullOut(ulong instanceNodeHandle, uint index)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_prefab_instance_get_animation_controller_handle_by_index_raw(instanceNodeHandle, index, IntPtr.Zero);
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
        /// Asks native to attach an animated model component to nodeHandle. The new component's
        /// handle comes back for use with the AnimatedModel setters and getters below.
        /// </summary>
        internal static RbfxApiResult NodeAttachAnimatedModel(ulong nodeHandle, out ulong componentHandle)
        {
            // Stays 0 if the library or export is missing. A caller that skips the status check
            // would then pass 0 on as a component handle.
            componentHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_node_attach_animated_model(nodeHandle, out componentHandle);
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
        /// Sends the model path to native. The string's conversion is left to the native
        /// declaration's marshalling, and no null or empty check is made here.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetModelPath(ulong componentHandle, string modelPath)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_model_path(componentHandle, modelPath);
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
        /// Sets the index list for one geometry of the component. Unlike the other wrappers, it
        /// checks its arguments in managed code before calling native.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetGeometryIndices(ulong componentHandle, uint geometryIndex, uint[] indices)
        {
            // A zero handle, a null array or an empty array is rejected here, so native never
            // receives a zero-length list from this method.
            if (componentHandle == 0 || indices == null || indices.Length == 0)
            {
                // Returned before the try, so interopError_ keeps whatever the previous call left
                // in it.
                return RbfxApiResult.InvalidArgument;
            }

            try
            {
                interopError_ = string.Empty;
                // The array and its length travel together. For example, indices {0, 1, 2} for
                // geometryIndex 0 sends a count of 3.
                return (RbfxApiResult)rbfx_animated_model_set_geometry_indices(componentHandle, geometryIndex, indices, (uint)indices.Length);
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
        /// Asks native to release unused cached resources. It reports how many were released and
        /// the memory figures native gives before and after.
        /// </summary>
        internal static RbfxApiResult ResourceCacheReleaseUnused(
            out uint releasedCount,
            out ulong memoryBefore,
            out ulong memoryAfter)
        {
            // All three outputs are zeroed so that a missing library reads as nothing released and
            // zero memory, rather than leaving stale values.
            releasedCount = 0;
            memoryBefore = 0;
            memoryAfter = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_resource_cache_release_unused(
                    out releasedCount,
                    out memoryBefore,
                    out memoryAfter);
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
        /// Low-level model path read into a caller-owned buffer. Passing IntPtr.Zero with capacity
        /// 0 is how AnimatedModelGetModelPath asks for the required size.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetModelPathRaw(ulong componentHandle, IntPtr outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen)
        {
            // Zeroed so a NotImplemented result reports a required length of 0.
            outRequiredLen = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_model_path(componentHandle, outPathUtf8, outPathUtf8Capacity, out outRequiredLen);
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
        /// Reads the model path as a managed string using a size probe followed by a fill call. It
        /// returns an empty string with Ok when native reports no path.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetModelPath(ulong componentHandle, out string modelPath)
        {
            // Empty is what callers get on every non-Ok return, as well as for a path of zero
            // length.
            modelPath = string.Empty;
            // First call with no buffer. Only the required byte count is wanted from it.
            var probe = AnimatedModelGetModelPathRaw(componentHandle, IntPtr.Zero, 0, out uint required);
            // A failed probe, including NotImplemented from a missing export, returns before any
            // unmanaged memory is allocated.
            if (probe != RbfxApiResult.Ok)
            {
                return probe;
            }

            // A required size of 0 or 1 leaves no room for any character beyond a terminator. The
            // path is treated as empty and no buffer is made.
            if (required <= 1)
            {
                return RbfxApiResult.Ok;
            }

            // Unmanaged memory sized exactly to the probe's answer. It is owned by this method
            // until the finally block frees it.
            nint ptr = Marshal.AllocHGlobal((int)required);
            try
            {
                // Second call with the buffer and its capacity. filled reports how many bytes
                // native counted for this read.
                var read = AnimatedModelGetModelPathRaw(componentHandle, ptr, required, out uint filled);
                // A failed read returns its status. The finally block still frees the buffer on
                // this early exit.
                if (read != RbfxApiResult.Ok)
                {
                    return read;
                }

                // filled is treated as including the terminating byte, so the text is one byte
                // shorter. filled 12 gives len 11, and filled 0 gives 0 instead of wrapping the
                // unsigned subtraction.
                int len = (int)Math.Max(0, filled > 0 ? filled - 1 : 0);
                // A fill that counted only a terminator yields an empty path with Ok.
                if (len == 0)
                {
                    return RbfxApiResult.Ok;
                }

                // The bytes are copied into a managed array so the string is decoded after the
                // unmanaged buffer is gone.
                var utf8 = new byte[len];
                Marshal.Copy(ptr, utf8, 0, utf8.Length);
                // Decoded as UTF-8 without the terminator, which is why len, not filled, sets the
                // copy size.
                modelPath = Encoding.UTF8.GetString(utf8);
                return RbfxApiResult.Ok;
            }
            finally
            {
                // Runs on every path after the allocation, so the buffer is freed whether the read
                // fails, the path is empty or decoding finishes.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Sends a material path for the component. It takes no geometry index, unlike the getter,
        /// so which geometries it affects is up to native.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetMaterialPath(ulong componentHandle, string materialPath)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_material_path(componentHandle, materialPath);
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
        /// Low-level material path read for one geometry into a caller-owned buffer. It is the raw
        /// step behind AnimatedModelGetMaterialPath.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetMaterialPathRaw(ulong componentHandle, uint geometryIndex, IntPtr outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen)
        {
            // Zeroed so a NotImplemented result reports a required length of 0.
            outRequiredLen = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_material_path(componentHandle, geometryIndex, outPathUtf8, outPathUtf8Capacity, out outRequiredLen);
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
        /// Same probe-then-fill read as AnimatedModelGetModelPath, with geometryIndex passed
        /// unchanged to both calls so the size and the text refer to the same geometry.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetMaterialPath(ulong componentHandle, uint geometryIndex, out string materialPath)
        {
            materialPath = string.Empty;
            // Size probe for this geometry's material path, with no buffer.
            var probe = AnimatedModelGetMaterialPathRaw(componentHandle, geometryIndex, IntPtr.Zero, 0, out uint required);
            if (probe != RbfxApiResult.Ok)
            {
                return probe;
            }

            // Zero or one required byte means no text, so Ok is returned with an empty string.
            if (required <= 1)
            {
                return RbfxApiResult.Ok;
            }

            // Buffer sized from the probe, and freed in the finally block below.
            nint ptr = Marshal.AllocHGlobal((int)required);
            try
            {
                var read = AnimatedModelGetMaterialPathRaw(componentHandle, geometryIndex, ptr, required, out uint filled);
                if (read != RbfxApiResult.Ok)
                {
                    return read;
                }

                // Drops the terminating byte from filled. For example, filled 9 gives 8 bytes of
                // text.
                int len = (int)Math.Max(0, filled > 0 ? filled - 1 : 0);
                if (len == 0)
                {
                    return RbfxApiResult.Ok;
                }

                // Copied out before the finally block releases the unmanaged memory.
                var utf8 = new byte[len];
                Marshal.Copy(ptr, utf8, 0, utf8.Length);
                materialPath = Encoding.UTF8.GetString(utf8);
                return RbfxApiResult.Ok;
            }
            finally
            {
                // Frees the buffer on every exit after the allocation.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Assigns a material, given by its handle, to one geometry of the component. Neither
        /// handle nor the index is checked here.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetMaterialHandle(ulong componentHandle, uint geometryIndex, ulong materialHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_material_handle(componentHandle, geometryIndex, materialHandle);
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
        /// Geometry count of the component. The geometryIndex arguments of the other methods are
        /// not checked against it in managed code.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetGeometryCount(ulong componentHandle, out uint count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_geometry_count(componentHandle, out count);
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
        /// Null-output form of the geometry count. It returns only the status native gives when it
        /// has no address to write to.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetGeometryCountNullOut(ulong componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_geometry_count_raw(componentHandle, IntPtr.Zero);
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
        /// Switches shadow casting on or off for the component.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetCastShadows(ulong componentHandle, bool castShadows)
        {
            try
            {
                interopError_ = string.Empty;
                // Converted to 1 or 0 because the native function takes an integer flag, not a
                // managed bool.
                return (RbfxApiResult)rbfx_animated_model_set_cast_shadows(componentHandle, castShadows ? 1 : 0);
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
        /// Reads the shadow flag and turns native's integer back into a bool.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetCastShadows(ulong componentHandle, out bool castShadows)
        {
            // Stays false on the catch paths, where the native call never ran.
            castShadows = false;
            try
            {
                interopError_ = string.Empty;
                int value;
                // The native call writes value before the conversion below. Any non-zero integer
                // reads as true.
                var result = rbfx_animated_model_get_cast_shadows(componentHandle, out value);
                // Set even when result is not Ok, so the flag reflects whatever native wrote.
                // Check the status before trusting it.
                castShadows = value != 0;
                return (RbfxApiResult)result;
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
        /// Null-output form of the shadow flag read.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetCastShadowsNullOut(ulong componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_cast_shadows_raw(componentHandle, IntPtr.Zero);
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
        /// Material handle assigned to one geometry of the component. It is the read-back
        /// counterpart of AnimatedModelSetMaterialHandle.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetMaterialHandle(ulong componentHandle, uint geometryIndex, out ulong materialHandle)
        {
            // Zero on NotImplemented.
            materialHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_material_handle(componentHandle, geometryIndex, out materialHandle);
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
        /// Null-output form of the material handle read for a geometry.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetMaterialHandleNullOut(ulong componentHandle, uint geometryIndex)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_material_handle_raw(componentHandle, geometryIndex, IntPtr.Zero);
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
        /// Sends the view mask to native unchanged. Every 32-bit value is passed through, with no
        /// managed check of which bits are set.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetViewMask(ulong componentHandle, uint viewMask)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_view_mask(componentHandle, viewMask);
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
        /// Reads the view mask back. It is 0 on NotImplemented.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetViewMask(ulong componentHandle, out uint viewMask)
        {
            viewMask = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_view_mask(componentHandle, out viewMask);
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
        /// Null-output form of the view mask read.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetViewMaskNullOut(ulong componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_view_mask_raw(componentHandle, IntPtr.Zero);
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
        /// Asks native to apply the component's pose immediately, with no other arguments. The
        /// status is returned as is.
        /// </summary>
        internal static RbfxApiResult AnimatedModelApplyPoseNow(ulong componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_apply_pose_now(componentHandle);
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
        /// Passes updateInvisible to native as given, unlike AnimatedModelSetCastShadows, which
        /// reduces a bool to 1 or 0. Values other than 0 and 1 are not normalized here.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetUpdateInvisible(ulong componentHandle, int updateInvisible)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_update_invisible(componentHandle, updateInvisible);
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
        /// Returns the native integer as it comes, with no conversion to bool, so callers decide
        /// how to read values other than 0 and 1.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetUpdateInvisible(ulong componentHandle, out int updateInvisible)
        {
            // Zero on NotImplemented.
            updateInvisible = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_update_invisible(componentHandle, out updateInvisible);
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
        /// Null-output form of the update-invisible read.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetUpdateInvisibleNullOut(ulong componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_update_invisible_raw(componentHandle, IntPtr.Zero);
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
        /// Sends the animation LOD bias as a float. No range, NaN or sign check is made in managed
        /// code.
        /// </summary>
        internal static RbfxApiResult AnimatedModelSetAnimationLodBias(ulong componentHandle, float lodBias)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_set_animation_lod_bias(componentHandle, lodBias);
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
        /// Reads the animation LOD bias back from native. It is 0 on NotImplemented.
        /// </summary>
        internal static RbfxApiResult AnimatedModelGetAnimationLodBias(ulong componentHandle, out float lodBias)
        {
            lodBias = 0f;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_animated_model_get_animation_lod_bias(componentHandle, out lodBias);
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
}
