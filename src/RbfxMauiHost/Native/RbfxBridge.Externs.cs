/*
 * Declares the shared plumbing of RbfxBridge and every native entry point its wrappers call. The
 * externs all bind to DllName, which the resolver in RbfxBridge.cs maps to the bridge handle loaded
 * from the Resources folder. Strings cross as UTF-8. Where the wrappers call one export in two
 * shapes (an out value and a raw address), both overloads name the same EntryPoint, so they reach
 * the same native function.
 */
using System;
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// The bridge's library name, shared with Ar/ArNative and Bake/BakeResumeNative so the resolver
    /// sends all three to the same loaded file.
    /// </summary>
    private const string DllName = "rbfx_maui_bridge";

    /// <summary>
    /// Text of the last load failure or wrapper exception; empty after a clean call.
    /// </summary>
    private static string interopError_ = string.Empty;

    /// <summary>
    /// Handle of the bridge library from NativeLibrary.Load, or zero when loading failed.
    /// </summary>
    private static IntPtr bridgeHandle_ = IntPtr.Zero;

    /// <summary>
    /// dlopen from the C library: glibc 2.34 and later keep it in libc itself, and on Apple
    /// platforms libc resolves to libSystem, which exports it too.
    /// </summary>
    [DllImport("libc", EntryPoint = "dlopen", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DlOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

    /// <summary>
    /// This takes only the component handle and returns an int status, so success can be judged
    /// only from the return value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_apply_pose_now", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_apply_pose_now(ulong componentHandle);

    /// <summary>
    /// The marshaler passes the address of a hidden local and copies the written float into lodBias
    /// after the call returns.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_animation_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_animation_lod_bias(ulong componentHandle, out float lodBias);

    /// <summary>
    /// This binds its own _raw export. The float is written to the caller-owned address in
    /// outValue, with no copy-back by the marshaler.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_animation_lod_bias_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_animation_lod_bias_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The bone count comes back as unsigned, so indices passed to the by-index calls below range
    /// from zero to count minus one.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_bone_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_bone_count(ulong componentHandle, out uint boneCount);

    /// <summary>
    /// This is the _raw export for the bone count: the caller supplies the address of a uint and
    /// keeps it valid for the call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_bone_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_bone_count_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// outName is a caller-owned buffer of outNameCapacity bytes; no length comes back, so the
    /// text's end has to be found in the buffer itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_bone_name_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_bone_name_by_index(ulong componentHandle, uint boneIndex, nint outName, uint outNameCapacity);

    /// <summary>
    /// The parent index is a signed int while boneIndex is unsigned, so the returned value can be
    /// negative.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_bone_parent_index_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_bone_parent_index_by_index(ulong componentHandle, uint boneIndex, out int parentBoneIndex);

    /// <summary>
    /// The flag travels as an int rather than a bool, so any non-zero value has to be read as true
    /// on this side.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_cast_shadows(ulong componentHandle, out int value);

    /// <summary>
    /// This is the _raw shadow getter, writing its int through a caller-supplied address.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_cast_shadows_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_cast_shadows_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// Counts geometries; this bounds the geometryIndex taken by the material and geometry-data
    /// calls.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_geometry_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_geometry_count(ulong componentHandle, out uint count);

    /// <summary>
    /// This is the _raw export for the geometry count, with the caller owning the memory for the
    /// uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_geometry_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_geometry_count_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The ulong written to h is of the same type that the rbfx_geometry_data_* externs take as
    /// geomHandle, including the release call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_geometry_data_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_geometry_data_handle(ulong componentHandle, uint geometryIndex, out ulong h);

    /// <summary>
    /// This is the render LOD bias, separate from the animation LOD bias above, and it has no _raw
    /// twin.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_lod_bias(ulong componentHandle, out float lodBias);

    /// <summary>
    /// The material handle is looked up per geometry slot, with the index in the same range as the
    /// geometry count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_material_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_material_handle(ulong componentHandle, uint geometryIndex, out ulong materialHandle);

    /// <summary>
    /// This is the _raw variant that writes the material handle to an address the caller pins or
    /// allocates.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_material_handle_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_material_handle_raw(ulong componentHandle, uint geometryIndex, nint outValue);

    /// <summary>
    /// The caller gives a buffer and its capacity; the length reported separately in outRequiredLen
    /// can be compared with the capacity to size a retry.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_material_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_material_path(ulong componentHandle, uint geometryIndex, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// This uses the same buffer, capacity and required-length triple as the material path, but for
    /// the whole model, with no geometry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_model_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_model_path(ulong componentHandle, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// Counts morphs; this bounds the morphIndex used by the morph name and weight calls.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_morph_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_morph_count(ulong componentHandle, out uint morphCount);

    /// <summary>
    /// This is the _raw morph count export, writing to caller-owned memory.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_morph_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_morph_count_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The handle parameter is named animatedModelHandle here, but it is the same ulong the
    /// component calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_morph_name_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_morph_name_by_index(ulong animatedModelHandle, uint morphIndex, nint outName, uint outNameCapacity);

    /// <summary>
    /// This reads one morph weight by index, copied back through a marshaled out float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_morph_weight", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_morph_weight(ulong animatedModelHandle, uint morphIndex, out float outWeight);

    /// <summary>
    /// This is the _raw morph weight export, writing the float to outValue.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_morph_weight_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_morph_weight_raw(ulong animatedModelHandle, uint morphIndex, nint outValue);

    /// <summary>
    /// The occludee flag comes back as an int, like the other flag getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_occludee", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_occludee(ulong componentHandle, out int value);

    /// <summary>
    /// This is the occluder counterpart of the occludee getter, with the same int flag shape.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_occluder", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_occluder(ulong componentHandle, out int value);

    /// <summary>
    /// This takes a caller buffer with a signed capacity as well as an out struct, so part of the
    /// snapshot travels outside the struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_state_snapshot(ulong componentHandle, nint ptr, int capacity, out RbfxAnimatedModelStateSnapshotNative native);

    /// <summary>
    /// The update-invisible flag is returned as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_update_invisible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_update_invisible(ulong componentHandle, out int updateInvisible);

    /// <summary>
    /// This is the _raw update-invisible export, with the int written through outValue.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_update_invisible_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_update_invisible_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The view mask is a uint bit mask.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_view_mask(ulong componentHandle, out uint viewMask);

    /// <summary>
    /// This is the _raw view mask export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_get_view_mask_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_get_view_mask_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// Takes only the handle; every morph is affected, so no index is needed.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_reset_all_morphs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_reset_all_morphs(ulong animatedModelHandle);

    /// <summary>
    /// The float is passed by value; there is no out parameter to check, only the status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_animation_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_animation_lod_bias(ulong componentHandle, float lodBias);

    /// <summary>
    /// The int flag mirrors the int returned by the matching getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_cast_shadows(ulong componentHandle, int castShadows);

    /// <summary>
    /// The uint[] is pinned and passed as a pointer; indexCount travels separately, so it need not
    /// equal the array length.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_geometry_indices", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_geometry_indices(ulong componentHandle, uint geometryIndex, uint[] indices, uint indexCount);

    /// <summary>
    /// This sets the render LOD bias, not the animation one.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_lod_bias(ulong componentHandle, float lodBias);

    /// <summary>
    /// There are two parallel pinned arrays, handles and geometry indices, read together up to
    /// materialCount entries.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_material_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_material_batch(ulong componentHandle, ulong[] handlesArray, uint[] indicesArray, uint materialCount);

    /// <summary>
    /// This sets one geometry slot's material by handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_material_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_material_handle(ulong componentHandle, uint geometryIndex, ulong materialHandle);

    /// <summary>
    /// Unlike the handle setter, this takes no geometry index, just a path marshaled as a temporary
    /// UTF-8 copy freed after the call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_material_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_material_path(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string materialPath);

    /// <summary>
    /// The model path is copied to UTF-8 for the call only, so native code cannot hold on to that
    /// pointer afterwards.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_model_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_model_path(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath);

    /// <summary>
    /// This writes one morph weight by index; the float goes by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_morph_weight", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_morph_weight(ulong animatedModelHandle, uint morphIndex, float weight);

    /// <summary>
    /// The occludee flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_occludee", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_occludee(ulong componentHandle, int enable);

    /// <summary>
    /// The occluder flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_occluder", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_occluder(ulong componentHandle, int enable);

    /// <summary>
    /// The update-invisible flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_update_invisible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_update_invisible(ulong componentHandle, int updateInvisible);

    /// <summary>
    /// This writes the uint bit mask read by the matching getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animated_model_set_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animated_model_set_view_mask(ulong componentHandle, uint viewMask);

    /// <summary>
    /// This addresses an animation by name with no layer, and returns the play state, weight and
    /// speed through three outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_apply_track_profile", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_apply_track_profile(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float targetSpeed, float targetOpacity, float fadeTime, out int playState, out float weight, out float speed);

    /// <summary>
    /// The controller form adds a layer and names the animation by path, returning the same three
    /// outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_apply_track_profile", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_apply_track_profile(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float targetSpeed, float targetWeight, float fadeTime, out int playState, out float weight, out float speed);

    /// <summary>
    /// The path string is marshaled to a temporary UTF-8 copy; the layer is a plain int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_fade_in", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_fade_in(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float fadeTime);

    /// <summary>
    /// This overload takes the path as a raw address, so the caller must supply null-terminated
    /// UTF-8 bytes and keep them alive for the call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_fade_in", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_fade_in(ulong animatedModelHandle, nint animationPath, int layer, float fadeTime);

    /// <summary>
    /// This has the same path-plus-layer addressing as fade_in, with the fade time passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_fade_out", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_fade_out(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float fadeTime);

    /// <summary>
    /// This reads the fade-in seconds of the current state for one path and layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_in_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_in_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// This overload writes the seconds through a caller-given address instead of a marshaled out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_in_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_in_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint fadeSeconds);

    /// <summary>
    /// This is the requested-state counterpart of the current fade-in getter; it has no address
    /// overload.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_in_seconds_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_in_seconds_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// This reads the current fade-out seconds for one path and layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_out_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_out_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// This is the address form of the current fade-out getter, with caller-owned memory for the
    /// float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_out_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_out_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint fadeSeconds);

    /// <summary>
    /// This is the requested-state fade-out getter, with a marshaled out only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_out_seconds_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_out_seconds_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// This returns the policy as a raw int along with its seconds, so the caller maps the int to
    /// its own meaning.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int rawPolicy, out float fadeSeconds);

    /// <summary>
    /// This variant takes two addresses, one for the int and one for the float, each sized by the
    /// caller.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint rawPolicy, nint fadeSeconds);

    /// <summary>
    /// This returns only the raw policy int for the current state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int rawPolicy);

    /// <summary>
    /// This is the address form of the current policy getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint rawPolicy);

    /// <summary>
    /// This returns only the raw policy int for the requested state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int rawPolicy);

    /// <summary>
    /// This is the address form of the requested policy getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_policy_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_policy_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint rawPolicy);

    /// <summary>
    /// This returns the policy and seconds together for the current state, in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_snapshot_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_snapshot_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int rawPolicy, out float fadeSeconds);

    /// <summary>
    /// This is the two-address form of the current fade snapshot.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_snapshot_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_snapshot_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint rawPolicy, nint fadeSeconds);

    /// <summary>
    /// This returns the requested-state policy and seconds together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_snapshot_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_snapshot_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int rawPolicy, out float fadeSeconds);

    /// <summary>
    /// This is the two-address form of the requested fade snapshot.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_fade_snapshot_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_fade_snapshot_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint rawPolicy, nint fadeSeconds);

    /// <summary>
    /// The looped flag comes back as an int for the current state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_looped_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_looped_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int looped);

    /// <summary>
    /// This is the address form of the current looped getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_looped_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_looped_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint looped);

    /// <summary>
    /// This returns the looped flag as an int for the requested state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_looped_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_looped_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int looped);

    /// <summary>
    /// This is the address form of the requested looped getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_looped_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_looped_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint looped);

    /// <summary>
    /// The count bounds the index passed to the playing-animation name getter below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_playing_animation_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_playing_animation_count(ulong animatedModelHandle, out uint count);

    /// <summary>
    /// The name goes into a pinned byte[] of signed capacity, while the layer comes back through a
    /// separate out int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_playing_animation_name_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_playing_animation_name_by_index(ulong animatedModelHandle, uint index, byte[] buffer, int capacity, out int layer);

    /// <summary>
    /// This reads the current speed for one path and layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_speed_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_speed_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float speed);

    /// <summary>
    /// This is the address form of the current speed getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_speed_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_speed_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint speed);

    /// <summary>
    /// This reads the requested speed, with a marshaled out only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_speed_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_speed_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float speed);

    /// <summary>
    /// This returns the play state, weight and speed for one path and layer in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_state(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out int playState, out float weight, out float speed);

    /// <summary>
    /// This variant takes three caller-owned addresses, one for each value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_state(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint playState, nint weight, nint speed);

    /// <summary>
    /// This reads the stop fade-out seconds with no current or requested split.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_stop_fade_out_seconds", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_stop_fade_out_seconds(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeOutSeconds);

    /// <summary>
    /// This is the address form of the plain stop fade-out getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_stop_fade_out_seconds", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_stop_fade_out_seconds(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint fadeOutSeconds);

    /// <summary>
    /// This is the current-state stop fade-out getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_stop_fade_out_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_stop_fade_out_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// This is the address form of the current stop fade-out getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_stop_fade_out_seconds_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_stop_fade_out_seconds_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint fadeSeconds);

    /// <summary>
    /// This is the requested-state stop fade-out getter, with no address overload.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_stop_fade_out_seconds_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_stop_fade_out_seconds_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float fadeSeconds);

    /// <summary>
    /// The time is passed as normalizedTime, and the same name is used by the setter below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_time(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float normalizedTime);

    /// <summary>
    /// This is the address form of the time getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_time(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint normalizedTime);

    /// <summary>
    /// This reads the current weight for one path and layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_weight_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_weight_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float weight);

    /// <summary>
    /// This is the address form of the current weight getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_weight_current", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_weight_current(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, nint weight);

    /// <summary>
    /// This reads the requested weight, with a marshaled out only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_get_weight_requested", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_get_weight_requested(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, out float weight);

    /// <summary>
    /// The looped flag goes as an int, and the layer as a plain int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_play", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_play(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, int looped);

    /// <summary>
    /// This takes the path as a raw address, so the caller provides the null-terminated UTF-8
    /// bytes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_play", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_play(ulong animatedModelHandle, nint animationPath, int layer, int looped);

    /// <summary>
    /// This sets the speed for one path and layer; the float is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_set_speed", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_set_speed(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float speed);

    /// <summary>
    /// This takes a normalizedTime, matching the value returned by the time getter above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_set_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_set_time(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float normalizedTime);

    /// <summary>
    /// This sets the target weight together with a fade time in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_set_weight", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_set_weight(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float targetWeight, float fadeTime);

    /// <summary>
    /// This takes the path as a raw address; the weight and fade are unchanged from the string
    /// overload.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_set_weight", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_set_weight(ulong animatedModelHandle, nint animationPath, int layer, float targetWeight, float fadeTime);

    /// <summary>
    /// This stops with its own fade-out seconds, with the path and layer as in the other controller
    /// calls.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_controller_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_controller_stop(ulong animatedModelHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationPath, int layer, float fadeOutSeconds);

    /// <summary>
    /// This is the component-level fade, addressing the animation by name with no layer argument.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_fade", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_fade(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float targetWeight, float fadeTime);

    /// <summary>
    /// This is the name-based fade-in on the component handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_fade_in", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_fade_in(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float fadeTime);

    /// <summary>
    /// This is the name-based fade-out on the component handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_fade_out", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_fade_out(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float fadeTime);

    /// <summary>
    /// This returns the same three values as the controller get_state, but without a layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_get_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_get_state(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, out int playState, out float weight, out float speed);

    /// <summary>
    /// This reads the name-based normalized time with no layer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_get_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_get_time(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, out float normalizedTime);

    /// <summary>
    /// Here the layer is a byte, so unlike the int layers of the controller calls, only values 0 to
    /// 255 fit.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_play", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_play(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, byte layer, int looped, float fadeTime);

    /// <summary>
    /// This sets the name-based speed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_set_speed", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_set_speed(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float speed);

    /// <summary>
    /// This sets the name-based normalized time by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_set_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_set_time(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float normalizedTime);

    /// <summary>
    /// This stops by name with a fade time.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_animation_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_animation_stop(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string animationName, float fadeTime);

    /// <summary>
    /// The descriptor goes by reference and may be read or written; the surface handle comes back
    /// through the out ulong.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_attach_external_view", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_attach_external_view(ref RbfxExternalViewDesc desc, out ulong surfaceHandle);

    /// <summary>
    /// This takes only the camera node handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_clear_follow_target", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_clear_follow_target(ulong cameraNodeHandle);

    /// <summary>
    /// This returns the target node, a raw mode int and an offset vector in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_follow_target", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_follow_target(ulong cameraNodeHandle, out ulong outTargetNodeHandle, out int rawMode, out RbfxVector3 outOffset);

    /// <summary>
    /// The field of view is the vertical angle, in degrees as the parameter name states.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_fov", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_fov(ulong cameraNodeHandle, out float fovYDeg);

    /// <summary>
    /// This is the address form of the fov getter, where the caller owns the float's memory.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_fov", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_fov(ulong cameraNodeHandle, nint fovYDeg);

    /// <summary>
    /// This takes no camera input; it writes the main camera node handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_main_node", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_main_node(out ulong outNodeHandle);

    /// <summary>
    /// The near and far clips come back together through two outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_near_far", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_near_far(ulong cameraNodeHandle, out float nearClip, out float farClip);

    /// <summary>
    /// This is the address form of the near/far getter, with two caller-owned floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_near_far", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_near_far(ulong cameraNodeHandle, nint nearClip, nint farClip);

    /// <summary>
    /// This returns the projection mode as an int together with the ortho size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_orthographic", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_orthographic(ulong cameraNodeHandle, out int outIsOrtho, out float outOrthoSize);

    /// <summary>
    /// The whole camera state arrives as one struct copied back by the marshaler.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_state_snapshot(ulong cameraNodeHandle, out RbfxCameraStateSnapshotNative nativeSnapshot);

    /// <summary>
    /// This is the camera's uint view mask.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_view_mask(ulong cameraNodeHandle, out uint outViewMask);

    /// <summary>
    /// This is the address form of the camera view mask getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_view_mask(ulong cameraNodeHandle, nint outViewMask);

    /// <summary>
    /// The aspect ratio comes back as a single float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_viewport_aspect", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_viewport_aspect(ulong cameraNodeHandle, out float aspectRatio);

    /// <summary>
    /// This returns a layout snapshot struct through a marshaled out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_viewport_layout_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_viewport_layout_snapshot(ulong cameraHandle, out RbfxCameraViewportLayoutSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw layout snapshot export, where the caller provides memory of the struct's
    /// size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_viewport_layout_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_viewport_layout_snapshot_raw(ulong cameraHandle, nint outValue);

    /// <summary>
    /// This reads the zoom factor.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_zoom", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_zoom(ulong cameraNodeHandle, out float outZoom);

    /// <summary>
    /// This is the address form of the zoom getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_get_zoom", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_get_zoom(ulong cameraNodeHandle, nint outZoom);

    /// <summary>
    /// Screen coordinates are read against the given viewport size, and three outs carry the hit
    /// node, position and distance.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_pick_screen_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_pick_screen_point(ulong cameraNodeHandle, float screenX, float screenY, uint viewportWidth, uint viewportHeight, float maxDistance, out ulong outHitNodeHandle, out RbfxVector3 outHitPosition, out float outHitDistance);

    /// <summary>
    /// The ray origin and direction come back as two vectors for the given viewport size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_screen_to_world_ray", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_screen_to_world_ray(ulong cameraNodeHandle, float screenX, float screenY, uint viewportWidth, uint viewportHeight, out RbfxVector3 rayOrigin, out RbfxVector3 rayDirection);

    /// <summary>
    /// This is the address form of the ray getter, with two caller-owned vectors.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_screen_to_world_ray", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_screen_to_world_ray(ulong cameraNodeHandle, float screenX, float screenY, uint viewportWidth, uint viewportHeight, nint rayOrigin, nint rayDirection);

    /// <summary>
    /// The offset struct is passed by value, and the mode is a raw int matching the one the getter
    /// returns.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_follow_target", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_follow_target(ulong cameraNodeHandle, ulong targetNodeHandle, int mode, RbfxVector3 offset);

    /// <summary>
    /// This sets the vertical fov in degrees.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_fov", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_fov(ulong cameraNodeHandle, float fovYDeg);

    /// <summary>
    /// This sets both clip planes together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_near_far", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_near_far(ulong cameraNodeHandle, float nearClip, float farClip);

    /// <summary>
    /// Only the ortho size is passed, with no near or far clip.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_orthographic", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_orthographic(ulong cameraNodeHandle, float orthoSize);

    /// <summary>
    /// This sets the fov and both clips together in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_perspective", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_perspective(ulong cameraNodeHandle, float fovYDeg, float nearClip, float farClip);

    /// <summary>
    /// This sets the camera's uint view mask.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_view_mask(ulong cameraNodeHandle, uint viewMask);

    /// <summary>
    /// This sets the zoom factor by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_set_zoom", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_set_zoom(ulong cameraNodeHandle, float zoom);

    /// <summary>
    /// The screen point comes back as a three-component vector for the given viewport size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_world_to_screen_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_world_to_screen_point(ulong cameraNodeHandle, RbfxVector3 worldPoint, uint viewportWidth, uint viewportHeight, out RbfxVector3 screenPoint);

    /// <summary>
    /// This is the address form of the world-to-screen call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_camera_world_to_screen_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_camera_world_to_screen_point(ulong cameraNodeHandle, RbfxVector3 worldPoint, uint viewportWidth, uint viewportHeight, nint screenPoint);

    /// <summary>
    /// Width and height are signed ints here; the clear colour goes as four floats and the flags as
    /// a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_begin", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_begin(int width, int height, float clearR, float clearG, float clearB, float clearA, uint flags);

    /// <summary>
    /// This takes no arguments, so it acts on whatever capture is in progress.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_end", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_end();

    /// <summary>
    /// This returns the capture's vertical fov and aspect through two outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_get_camera", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_get_camera(out float fovYDeg, out float aspect);

    /// <summary>
    /// The byte[] is pinned and filled up to the given capacity; the width and height written show
    /// how much of it holds pixels.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_read_rgba", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_read_rgba(byte[] buffer, uint capacity, out int width, out int height);

    /// <summary>
    /// This sets the capture fov in degrees.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_set_fov", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_set_fov(float fovYDeg);

    /// <summary>
    /// Unlike the camera form, this takes no viewport size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_capture_world_to_screen_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_capture_world_to_screen_point(RbfxVector3 worldPoint, out RbfxVector3 screenPoint);

    /// <summary>
    /// The index written out is what set_capsule_transform later takes as capsuleIndex.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_add_capsule_collider", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_add_capsule_collider(ulong handle, RbfxVector3 start, RbfxVector3 end, float radius, out uint outIndex);

    /// <summary>
    /// The index written out is what set_tether_target later takes as tetherIndex.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_add_tether", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_add_tether(ulong handle, uint particleIndex, RbfxVector3 target, float maxDistance, out uint outIndex);

    /// <summary>
    /// Every array is pinned rather than copied, so native code writes outXyz in place. The
    /// progress and cancel int arrays are the same memory the caller holds while the call runs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_bake_motion", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_bake_motion(ref ClothBakeSettings settings, uint particleCount, float[] restXyz, uint clothIndexCount, uint[] clothIndices, float[] setupXyz, float[] startXyz, uint pinCount, uint[] pins, float[] tetherMax, uint bodyVertexCount, float[] bodyXyz, uint bodyIndexCount, uint[] bodyIndices, int[] bodySkinIndices, float[] bodySkinWeights, int[] clothSkinIndices, float[] clothSkinWeights, uint boneCount, int frames, float[] poses, uint extraCount, [In, Out] ClothBakeExtraNative[] extraNative, float[] outXyz, out ClothBakeStats stats, int[] progress, int[] cancel);

    /// <summary>
    /// This adds sidesPtr as a raw address and uses the Extra2 and Stats2 types; the extras array
    /// is still copied in and back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_bake_motion2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_bake_motion2(ref ClothBakeSettings settings, uint particleCount, float[] restXyz, uint clothIndexCount, uint[] clothIndices, float[] setupXyz, float[] startXyz, uint pinCount, uint[] pins, float[] tetherMax, uint bodyVertexCount, float[] bodyXyz, uint bodyIndexCount, uint[] bodyIndices, int[] bodySkinIndices, float[] bodySkinWeights, int[] clothSkinIndices, float[] clothSkinWeights, uint boneCount, int frames, float[] poses, uint extraCount, [In, Out] ClothBakeExtra2Native[] extraNative, nint sidesPtr, float[] outXyz, out ClothBakeStats2 stats, int[] progress, int[] cancel);

    /// <summary>
    /// Here the rest and body arrays carry explicit lengths in front of them; the net movement and
    /// frames used come back as outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_bake_settle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_bake_settle(ref ClothBakeSettings settings, uint restXyzLength, float[] restXyz, uint clothIndexCount, uint[] clothIndices, float[] startXyz, uint pinCount, uint[] pins, uint bodyXyzLength, float[] bodyXyz, uint bodyIndexCount, uint[] bodyIndices, int maxFrames, float settleCm, float[] outXyz, out float netCm, out int framesUsed, int[] progress, int[] cancel);

    /// <summary>
    /// This takes the cloth handle alone.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_clear_capsule_colliders", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_clear_capsule_colliders(ulong handle);

    /// <summary>
    /// This takes the cloth handle alone.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_clear_tethers", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_clear_tethers(ulong handle);

    /// <summary>
    /// The vertex array is marked In and Out, so any changes the native side makes are copied back
    /// into it after the call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_create_from_mesh", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_create_from_mesh(uint vertexCount, [In, Out] RbfxVector3[] vertices, uint indexCount, uint[] indices, out ulong h);

    /// <summary>
    /// This builds a grid from a width, a height, a spacing and three placement vectors, and
    /// returns the handle through h.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_create_rect", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_create_rect(uint width, uint height, float spacing, RbfxVector3 origin, RbfxVector3 rightDir, RbfxVector3 downDir, out ulong h);

    /// <summary>
    /// Particle and index counts come back together and can size the arrays for the getters below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_counts(ulong handle, out uint particleCount, out uint indexCount);

    /// <summary>
    /// This returns five values in one call: three counts and two penetration depths.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_mesh_collision_stats", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_mesh_collision_stats(ulong handle, out uint testedCount, out uint noCandidateCount, out uint insideCount, out float averagePenetrationDepth, out float maxPenetrationDepth);

    /// <summary>
    /// The array is filled up to capacity and the number actually written comes back separately.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_particle_positions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_particle_positions(ulong handle, [In, Out] RbfxVector3[] outPositions, uint capacity, out uint written);

    /// <summary>
    /// Returns a single uint count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_self_collision_crossed_contact_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_self_collision_crossed_contact_count(ulong handle, out uint outCount);

    /// <summary>
    /// Returns a single uint count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_self_collision_pair_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_self_collision_pair_count(ulong handle, out uint count);

    /// <summary>
    /// Returns a single uint count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_self_collision_triangle_contact_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_self_collision_triangle_contact_count(ulong handle, out uint count);

    /// <summary>
    /// The threshold goes in and decides which constraints count toward the over-stretched total
    /// that comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_strain_stats", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_strain_stats(ulong handle, float overStrainThreshold, out float averageStrain, out float maxStrain, out uint constraintCount, out uint overStretchedCount);

    /// <summary>
    /// This writes into a pinned uint[] up to capacity and reports how many indices it wrote.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_triangle_indices", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_triangle_indices(ulong handle, uint[] outIndices, uint capacity, out uint written);

    /// <summary>
    /// This returns the worst pair's strain, both particle indices, both positions and the rest
    /// length.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_get_worst_strain_particle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_get_worst_strain_particle(ulong handle, out float maxStrain, out uint particle0, out uint particle1, out RbfxVector3 particle0Position, out RbfxVector3 particle1Position, out float restLength);

    /// <summary>
    /// The handle is the one written by either cloth creator.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_release", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_release(ulong handle);

    /// <summary>
    /// The number of affected constraints comes back through an out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_bend_compliance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_bend_compliance(ulong handle, float compliance, out uint constraintCount);

    /// <summary>
    /// capsuleIndex is the value written out by add_capsule_collider.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_capsule_transform", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_capsule_transform(ulong handle, uint capsuleIndex, RbfxVector3 start, RbfxVector3 end);

    /// <summary>
    /// The preserve flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_collision_preserves_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_collision_preserves_velocity(ulong handle, int preserve);

    /// <summary>
    /// The damping is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_damping(ulong handle, float damping);

    /// <summary>
    /// The argument order here is array then count, twice, unlike create_from_mesh, which puts each
    /// count first.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_mesh_collider", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_mesh_collider(ulong handle, [In, Out] RbfxVector3[] vertices, uint vertexCount, uint[] indices, uint indexCount, float skinMargin);

    /// <summary>
    /// This sets one particle's fixed state with an int flag.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_particle_fixed", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_particle_fixed(ulong handle, uint particleIndex, int fixedFlag);

    /// <summary>
    /// The array is copied in and back, and resetVelocity is an int flag.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_particle_positions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_particle_positions(ulong handle, [In, Out] RbfxVector3[] positions, uint positionCount, int resetVelocity);

    /// <summary>
    /// This fixes a whole grid row with one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_row_fixed", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_row_fixed(ulong handle, uint row, int fixedFlag);

    /// <summary>
    /// The number of excluded pairs comes back after the distance is set.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_self_collision_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_self_collision_distance(ulong handle, float distance, out uint excludedPairs);

    /// <summary>
    /// The enabled switch is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_self_collision_oriented", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_self_collision_oriented(ulong handle, int enabled);

    /// <summary>
    /// The enabled switch is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_self_collision_triangle_test", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_self_collision_triangle_test(ulong handle, int enabled);

    /// <summary>
    /// tetherIndex is the value written out by add_tether.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_set_tether_target", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_set_tether_target(ulong handle, uint tetherIndex, RbfxVector3 target);

    /// <summary>
    /// Gravity is passed as a vector by value; the substeps and iterations are unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_cloth_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_step(ulong handle, float dt, RbfxVector3 gravity, uint substeps, uint iterations);

    /// <summary>
    /// The box size is passed as a vector by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_collision_shape_set_box", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_collision_shape_set_box(ulong componentHandle, RbfxVector3 size);

    /// <summary>
    /// This takes any component handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_component_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_component_destroy(ulong componentHandle);

    /// <summary>
    /// The name is marshaled to a temporary UTF-8 copy, and the new node handle comes back through
    /// the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_create_camera_node", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_create_camera_node([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out ulong nodeHandle);

    /// <summary>
    /// The name is marshaled to a temporary UTF-8 copy, and the new node handle comes back through
    /// the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_create_node", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_create_node([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out ulong nodeHandle);

    /// <summary>
    /// This takes a node handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_destroy_node", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_destroy_node(ulong nodeHandle);

    /// <summary>
    /// This links a dynamic mesh handle to a static model component handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_mesh_attach_to_static_model", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_mesh_attach_to_static_model(ulong dynamicMeshHandle, ulong componentHandle);

    /// <summary>
    /// vertexCount travels apart from the index and UV counts, so the UV array need not be sized
    /// from it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_mesh_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_mesh_create(uint vertexCount, uint[] indices, uint count, float[] uvs, uint uvCount, out ulong h);

    /// <summary>
    /// This has the same signature as dynamic_mesh_create.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_mesh_create_lit", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_mesh_create_lit(uint vertexCount, uint[] indices, uint count, float[] uvs, uint uvCount, out ulong h);

    /// <summary>
    /// This takes the handle written by either dynamic mesh creator.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_mesh_release", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_mesh_release(ulong handle);

    /// <summary>
    /// The positions array is copied in and back and read up to positionCount.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_mesh_set_positions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_mesh_set_positions(ulong handle, [In, Out] RbfxVector3[] positions, uint positionCount);

    /// <summary>
    /// This takes the dynamic navmesh handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_build", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_build(ulong navmeshHandle);

    /// <summary>
    /// The count is a signed int here, unlike the uint counts elsewhere.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_count(ulong navmeshHandle, out int outCount);

    /// <summary>
    /// The index is a signed int, matching the count type above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index(ulong navmeshHandle, int index, out ulong outObstacle);

    /// <summary>
    /// The items array is copied in and back; the number filled comes back in count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch(ulong navmeshHandle, [In, Out] RbfxObstacleSnapshotNative[] items, uint itemsSize, out uint count);

    /// <summary>
    /// This is the _raw batch export, with the filled count written through outValue.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch_raw(ulong navmeshHandle, [In, Out] RbfxObstacleSnapshotNative[] items, uint itemsSize, nint outValue);

    /// <summary>
    /// The index is unsigned here, unlike the int index of the handle getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index(ulong navmeshHandle, uint index, out RbfxObstacleSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw snapshot-by-index export, writing the struct to outValue.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index_raw(ulong navmeshHandle, uint index, nint outValue);

    /// <summary>
    /// The indices arrive as raw bytes in a pinned byte[], so this signature does not fix the index
    /// width.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_get_indices", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_get_indices(ulong geomHandle, byte[] raw, uint info, out uint written);

    /// <summary>
    /// The info struct is copied back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_get_info", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_get_info(ulong geomHandle, out RbfxMeshDataInfo info);

    /// <summary>
    /// This writes into a buffer that is copied in and back, read up to needed, and reports how
    /// many entries it wrote.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_get_uvs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_get_uvs(ulong geomHandle, uint uvChannel, [In, Out] RbfxVector2[] buffer, uint needed, out uint written);

    /// <summary>
    /// This writes the positions into a buffer that is copied in and back, up to needed.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_get_vertex_positions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_get_vertex_positions(ulong geomHandle, [In, Out] RbfxVector3[] buffer, uint needed, out uint written);

    /// <summary>
    /// This reports the needed UV count for one channel, for sizing the UV getter's buffer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_query_uv_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_query_uv_size(ulong geomHandle, uint uvChannel, out uint needed);

    /// <summary>
    /// This reports the needed position count for sizing the positions getter's buffer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_query_vertex_positions_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_query_vertex_positions_size(ulong geomHandle, out uint needed);

    /// <summary>
    /// The handle is the one written by a get_geometry_data_handle call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_geometry_data_release", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_geometry_data_release(ulong geomHandle);

    /// <summary>
    /// This returns the version directly as a uint, with no status code.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_get_abi_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint rbfx_get_abi_version();

    /// <summary>
    /// The struct is passed by reference and filled in place.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_get_diagnostics_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_get_diagnostics_snapshot(ref RbfxDiagnosticsSnapshot snapshot);

    /// <summary>
    /// This returns a uint directly rather than an int status; ptr is a caller buffer, with needed
    /// as its size argument.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_get_last_error_utf8", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint rbfx_get_last_error_utf8(nint ptr, uint needed);

    /// <summary>
    /// This has an extra leading int argument and otherwise the same shape as the plain last-error
    /// getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_get_last_error_utf8_ex", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint rbfx_get_last_error_utf8_ex(int arg0, nint ptr, uint needed);

    /// <summary>
    /// The state struct is passed by reference and filled in place.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_get_runtime_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_get_runtime_state(ref RbfxRuntimeStateSnapshot state);

    /// <summary>
    /// The parameters go by reference, so the native side may also write into the struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_init", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_init(ref RbfxInitParams parameters);

    /// <summary>
    /// The V2 parameters also go by reference.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_init_v2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_init_v2(ref RbfxInitParamsV2 parameters);

    /// <summary>
    /// This joins two body handles and returns the joint handle through an out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_create_hinge", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_create_hinge(ulong bodyAHandle, ulong bodyBHandle, out ulong jointHandle);

    /// <summary>
    /// This takes the joint handle written by the hinge creator.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_destroy(ulong jointHandle);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_disable_collision", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_disable_collision(ulong jointHandle, out int disableCollision);

    /// <summary>
    /// This is the _raw disable-collision export, with the int written to the given address.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_disable_collision_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_disable_collision_raw(ulong jointHandle, nint outDisableCollision);

    /// <summary>
    /// The enabled flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_enabled(ulong jointHandle, out int enabled);

    /// <summary>
    /// This is the _raw enabled export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_enabled_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_enabled_raw(ulong jointHandle, nint outEnabled);

    /// <summary>
    /// The angle is returned in degrees.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_angle(ulong jointHandle, out float angleDeg);

    /// <summary>
    /// This is the _raw hinge angle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_angle_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_angle_raw(ulong jointHandle, nint outAngleDeg);

    /// <summary>
    /// The limits struct is copied back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_limits", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_limits(ulong jointHandle, out RbfxJointHingeLimitsDesc desc);

    /// <summary>
    /// This is the _raw limits export, where the caller owns memory of the struct's size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_limits_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_limits_raw(ulong jointHandle, nint outLimits);

    /// <summary>
    /// The motor struct is copied back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_motor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_motor(ulong jointHandle, out RbfxJointHingeMotorDesc desc);

    /// <summary>
    /// This is the _raw motor export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_get_hinge_motor_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_get_hinge_motor_raw(ulong jointHandle, nint outMotor);

    /// <summary>
    /// The flag goes as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_set_disable_collision", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_set_disable_collision(ulong jointHandle, int disableCollision);

    /// <summary>
    /// The flag goes as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_set_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_set_enabled(ulong jointHandle, int enabled);

    /// <summary>
    /// The struct goes by readonly reference, so its address is passed without any copy-back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_set_hinge_limits", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_set_hinge_limits(ulong jointHandle, in RbfxJointHingeLimitsDesc desc);

    /// <summary>
    /// The motor struct goes by readonly reference.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_joint_set_hinge_motor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_joint_set_hinge_motor(ulong jointHandle, in RbfxJointHingeMotorDesc desc);

    /// <summary>
    /// This passes the key codes, action and repeat as ints and the modifiers as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_key_event", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_key_event(int keycode, int scancode, int action, uint modifiers, int repeat);

    /// <summary>
    /// The cast flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_cast_shadows(ulong lightHandle, out int raw);

    /// <summary>
    /// The colour is a three-component vector, with no alpha.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_color(ulong lightHandle, out RbfxVector3 color);

    /// <summary>
    /// The intensity is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_intensity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_intensity(ulong lightHandle, out float intensity);

    /// <summary>
    /// The mask is a uint bit mask.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_light_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_light_mask(ulong lightHandle, out uint mask);

    /// <summary>
    /// The mode comes back as a raw uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_pcf_kernel_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_pcf_kernel_mode(ulong lightHandle, out uint pcfMode);

    /// <summary>
    /// The path fills a pinned byte[] whose length goes as a signed int, and no required length is
    /// returned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_ramp_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_ramp_texture_path(ulong lightHandle, byte[] path, int pathLength);

    /// <summary>
    /// The range is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_range", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_range(ulong lightHandle, out float range);

    /// <summary>
    /// The three bias values come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_bias(ulong lightHandle, out float constantBias, out float slopeScaledBias, out float normalOffset);

    /// <summary>
    /// The cascade count is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_cascade_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_cascade_count(ulong lightHandle, out uint cascadeCount);

    /// <summary>
    /// The fade distance is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_fade_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_fade_distance(ulong lightHandle, out float distance);

    /// <summary>
    /// The shadow intensity is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_intensity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_intensity(ulong lightHandle, out float intensity);

    /// <summary>
    /// The mode comes back as a raw uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_map_precision_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_map_precision_mode(ulong lightHandle, out uint precisionMode);

    /// <summary>
    /// The resolution comes back as a float, not an integer size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shadow_resolution", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shadow_resolution(ulong lightHandle, out float resolution);

    /// <summary>
    /// This uses the same byte[] and int length shape as the ramp texture path.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_shape_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_shape_texture_path(ulong lightHandle, byte[] path, int pathLength);

    /// <summary>
    /// The spot angle is returned in degrees.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_spot_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_spot_angle(ulong lightHandle, out float angleDeg);

    /// <summary>
    /// This returns six values in one call, with the type and cast flag as raw ints.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_state(ulong lightHandle, out int type, out RbfxVector3 color, out float intensity, out float range, out float spotAngleDeg, out int castShadows);

    /// <summary>
    /// The whole light state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_state_snapshot(ulong lightHandle, out RbfxLightStateSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw light snapshot export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_state_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_state_snapshot_raw(ulong lightHandle, nint outValue);

    /// <summary>
    /// The type is a raw int that the caller interprets.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_get_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_get_type(ulong lightHandle, out int rawType);

    /// <summary>
    /// The flag goes as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_cast_shadows(ulong lightHandle, int enabled);

    /// <summary>
    /// The colour is passed as a vector by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_color(ulong lightHandle, RbfxVector3 color);

    /// <summary>
    /// The intensity is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_intensity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_intensity(ulong lightHandle, float intensity);

    /// <summary>
    /// This sets the uint bit mask read by the mask getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_light_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_light_mask(ulong lightHandle, uint mask);

    /// <summary>
    /// This sets the raw uint mode read by the kernel getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_pcf_kernel_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_pcf_kernel_mode(ulong lightHandle, uint pcfMode);

    /// <summary>
    /// The path is marshaled to a temporary UTF-8 copy.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_ramp_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_ramp_texture_path(ulong lightHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// The range is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_range", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_range(ulong lightHandle, float range);

    /// <summary>
    /// This sets all three bias values together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_bias(ulong lightHandle, float constantBias, float slopeScaledBias, float normalOffset);

    /// <summary>
    /// The cascade count is passed as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_cascade_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_cascade_count(ulong lightHandle, uint cascadeCount);

    /// <summary>
    /// The fade distance is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_fade_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_fade_distance(ulong lightHandle, float distance);

    /// <summary>
    /// The shadow intensity is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_intensity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_intensity(ulong lightHandle, float intensity);

    /// <summary>
    /// This sets the raw uint precision mode.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_map_precision_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_map_precision_mode(ulong lightHandle, uint precisionMode);

    /// <summary>
    /// The resolution is passed as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shadow_resolution", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shadow_resolution(ulong lightHandle, float resolution);

    /// <summary>
    /// The path is marshaled to a temporary UTF-8 copy.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_shape_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_shape_texture_path(ulong lightHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// The spot angle is passed in degrees.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_spot_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_spot_angle(ulong lightHandle, float angleDeg);

    /// <summary>
    /// The type is a raw int matching what the type getter returns.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_light_set_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_light_set_type(ulong lightHandle, int lightType);

    /// <summary>
    /// The colour, roughness, metallic value and texture are set in one call; the four strings each
    /// get their own temporary UTF-8 copy.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_apply_bundle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_apply_bundle(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string colorParamName, float colorR, float colorG, float colorB, float colorA, [MarshalAs(UnmanagedType.LPUTF8Str)] string roughnessParamName, float roughness, [MarshalAs(UnmanagedType.LPUTF8Str)] string metallicParamName, float metallic, uint textureUnit, [MarshalAs(UnmanagedType.LPUTF8Str)] string texturePath);

    /// <summary>
    /// The path is marshaled to UTF-8, and the new material handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_create_from_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_create_from_path([MarshalAs(UnmanagedType.LPUTF8Str)] string materialPath, out ulong materialHandle);

    /// <summary>
    /// This takes the handle written by create_from_path.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_destroy(ulong materialHandle);

    /// <summary>
    /// The cull mode comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_cull_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_cull_mode(ulong materialHandle, out int outCullMode);

    /// <summary>
    /// This uses the buffer, capacity and required-length pattern of the other path getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_diffuse_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_diffuse_texture_path(ulong materialHandle, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// The fill mode comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_fill_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_fill_mode(ulong materialHandle, out int outFillMode);

    /// <summary>
    /// The render order is a single byte, so only 0 to 255.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_render_order", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_render_order(ulong materialHandle, out byte outRenderOrder);

    /// <summary>
    /// The render state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_render_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_render_state_snapshot(ulong materialHandle, out RbfxMaterialRenderStateSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw render state export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_render_state_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_render_state_snapshot_raw(ulong materialHandle, nint outValue);

    /// <summary>
    /// The parameter name is a temporary UTF-8 copy, and the bool comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_bool", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_bool(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out int outValue);

    /// <summary>
    /// The parameter is looked up by name and returned as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_float", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_float(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out float outValue);

    /// <summary>
    /// The parameter is looked up by name and returned as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_int", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_int(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out int outValue);

    /// <summary>
    /// The parameter is returned as a 3x4 matrix struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_matrix3x4", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_matrix3x4(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out RbfxMatrix3x4 outValue);

    /// <summary>
    /// The parameter is returned as a two-component vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_vector2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_vector2(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out RbfxVector2 outValue);

    /// <summary>
    /// The parameter is returned as a three-component vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_vector3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_vector3(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out RbfxVector3 outValue);

    /// <summary>
    /// The parameter is returned as a four-component vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_shader_parameter_vector4", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_shader_parameter_vector4(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out RbfxVector4 outValue);

    /// <summary>
    /// The colour, roughness and metallic value come back with a texture flag as an int, seven outs
    /// in all.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_state(ulong materialHandle, out float colorR, out float colorG, out float colorB, out float colorA, out float roughness, out float metallic, out int hasDiffuseTexture);

    /// <summary>
    /// The technique text goes into a caller buffer whose size in bytes is a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_technique", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_technique(ulong materialHandle, nint ptr, int capacityInBytes);

    /// <summary>
    /// This uses the buffer and required-length pattern, but with the texture unit as the lookup
    /// key.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_get_texture_path_by_unit", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_get_texture_path_by_unit(ulong materialHandle, uint textureUnit, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// The four colour components are passed as separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_color_rgba", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_color_rgba(ulong materialHandle, float r, float g, float b, float a);

    /// <summary>
    /// The cull mode goes as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_cull_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_cull_mode(ulong materialHandle, int cullMode);

    /// <summary>
    /// The fill mode goes as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_fill_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_fill_mode(ulong materialHandle, int fillMode);

    /// <summary>
    /// The parameter is named by a temporary UTF-8 copy and the float is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_float", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_float(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string parameterName, float value);

    /// <summary>
    /// The render order is a byte, matching its getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_render_order", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_render_order(ulong materialHandle, byte renderOrder);

    /// <summary>
    /// The bool is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_bool", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_bool(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int value);

    /// <summary>
    /// The float parameter is set by name.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_float", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_float(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, float value);

    /// <summary>
    /// The int parameter is set by name.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_int", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_int(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int value);

    /// <summary>
    /// The matrix struct is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_matrix3x4", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_matrix3x4(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, RbfxMatrix3x4 value);

    /// <summary>
    /// The two-component vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_vector2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_vector2(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, RbfxVector2 value);

    /// <summary>
    /// The three-component vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_vector3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_vector3(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, RbfxVector3 value);

    /// <summary>
    /// The four-component vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_shader_parameter_vector4", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_shader_parameter_vector4(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, RbfxVector4 value);

    /// <summary>
    /// The technique path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_technique", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_technique(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string techniquePath);

    /// <summary>
    /// This takes one texture path with no unit argument.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_texture_path(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string texturePath);

    /// <summary>
    /// The four components are passed as separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_material_set_vector4", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_material_set_vector4(ulong materialHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string parameterName, float x, float y, float z, float w);

    /// <summary>
    /// The input and output paths are each marshaled to their own UTF-8 copy; the result is only
    /// the int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_model_convert_glb_to_mdl", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_model_convert_glb_to_mdl([MarshalAs(UnmanagedType.LPUTF8Str)] string inputModelPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string outputMdlPath);

    /// <summary>
    /// This has the same two-path shape as the glb converter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_model_convert_rbfxchar_to_mdl", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_model_convert_rbfxchar_to_mdl([MarshalAs(UnmanagedType.LPUTF8Str)] string inputModelPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string outputMdlPath);

    /// <summary>
    /// This has the same two-path shape as the glb converter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_model_convert_rbfxseed_to_mdl", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_model_convert_rbfxseed_to_mdl([MarshalAs(UnmanagedType.LPUTF8Str)] string inputModelPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string outputMdlPath);

    /// <summary>
    /// This takes the navigation mesh component handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_build", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_build(ulong componentHandle);

    /// <summary>
    /// The query point goes by value, and the nearest point comes back through an out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_find_nearest_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_find_nearest_point(ulong navMeshHandle, RbfxVector3 point, out RbfxVector3 outNearestPoint);

    /// <summary>
    /// This takes no navmesh handle; the path handle written out is the one the rbfx_path_* externs
    /// take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_find_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_find_path(RbfxVector3 startPosition, RbfxVector3 endPosition, out ulong pathHandle);

    /// <summary>
    /// The agent height is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_height(ulong componentHandle, out float height);

    /// <summary>
    /// The max climb is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_max_climb", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_max_climb(ulong navMeshHandle, out float outAgentMaxClimb);

    /// <summary>
    /// This is the _raw max climb export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_max_climb_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_max_climb_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The max slope is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_max_slope", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_max_slope(ulong navMeshHandle, out float outAgentMaxSlope);

    /// <summary>
    /// This is the _raw max slope export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_max_slope_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_max_slope_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The agent radius is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_agent_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_agent_radius(ulong componentHandle, out float radius);

    /// <summary>
    /// The cell height is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_cell_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_cell_height(ulong componentHandle, out float cellHeight);

    /// <summary>
    /// The cell size is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_cell_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_cell_size(ulong componentHandle, out float cellSize);

    /// <summary>
    /// The detail sample distance is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_detail_sample_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_detail_sample_distance(ulong navMeshHandle, out float outDetailSampleDistance);

    /// <summary>
    /// The detail sample max error is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_detail_sample_max_error", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_detail_sample_max_error(ulong navMeshHandle, out float outDetailSampleMaxError);

    /// <summary>
    /// This returns a distance plus a hit point and normal for a query point and radius.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_distance_to_wall", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_distance_to_wall(ulong navMeshHandle, RbfxVector3 point, float radius, out float outDistance, out RbfxVector3 outHitPosition, out RbfxVector3 outHitNormal);

    /// <summary>
    /// The edge max error is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_edge_max_error", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_edge_max_error(ulong navMeshHandle, out float outEdgeMaxError);

    /// <summary>
    /// This is the _raw edge error export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_edge_max_error_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_edge_max_error_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The edge max length is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_edge_max_length", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_edge_max_length(ulong navMeshHandle, out float outEdgeMaxLength);

    /// <summary>
    /// This is the _raw edge length export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_edge_max_length_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_edge_max_length_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The partition type comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_partition_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_partition_type(ulong navMeshHandle, out int outPartitionType);

    /// <summary>
    /// A single point comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_random_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_random_point(ulong navMeshHandle, out RbfxVector3 outRandomPoint);

    /// <summary>
    /// The circle is given as a centre and radius; one point comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_random_point_in_circle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_random_point_in_circle(ulong navMeshHandle, RbfxVector3 center, float radius, out RbfxVector3 outRandomPoint);

    /// <summary>
    /// The merge size is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_region_merge_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_region_merge_size(ulong navMeshHandle, out float outRegionMergeSize);

    /// <summary>
    /// This is the _raw merge size export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_region_merge_size_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_region_merge_size_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The min size is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_region_min_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_region_min_size(ulong navMeshHandle, out float outRegionMinSize);

    /// <summary>
    /// This is the _raw min size export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_region_min_size_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_region_min_size_raw(ulong navMeshHandle, nint outValue);

    /// <summary>
    /// The tile size is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_get_tile_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_get_tile_size(ulong componentHandle, out float tileSize);

    /// <summary>
    /// The flag comes back as a single byte, not the int used by most flags here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_is_initialized", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_is_initialized(ulong componentHandle, out byte rawInitialized);

    /// <summary>
    /// The start and end go by value, and the resulting point comes back through an out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_move_along_surface", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_move_along_surface(ulong navMeshHandle, RbfxVector3 start, RbfxVector3 end, out RbfxVector3 outResultPoint);

    /// <summary>
    /// This returns a hit position and normal for a segment from start to end.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_raycast", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_raycast(ulong navMeshHandle, RbfxVector3 start, RbfxVector3 end, out RbfxVector3 outHitPosition, out RbfxVector3 outHitNormal);

    /// <summary>
    /// The height is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_agent_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_agent_height(ulong componentHandle, float height);

    /// <summary>
    /// The max climb is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_agent_max_climb", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_agent_max_climb(ulong navMeshHandle, float agentMaxClimb);

    /// <summary>
    /// The max slope is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_agent_max_slope", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_agent_max_slope(ulong navMeshHandle, float agentMaxSlope);

    /// <summary>
    /// The radius is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_agent_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_agent_radius(ulong componentHandle, float radius);

    /// <summary>
    /// The cell height is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_cell_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_cell_height(ulong componentHandle, float cellHeight);

    /// <summary>
    /// The cell size is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_cell_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_cell_size(ulong componentHandle, float cellSize);

    /// <summary>
    /// The detail sample distance is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_detail_sample_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_detail_sample_distance(ulong navMeshHandle, float detailSampleDistance);

    /// <summary>
    /// The detail max error is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_detail_sample_max_error", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_detail_sample_max_error(ulong navMeshHandle, float detailSampleMaxError);

    /// <summary>
    /// The edge max error is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_edge_max_error", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_edge_max_error(ulong navMeshHandle, float edgeMaxError);

    /// <summary>
    /// The edge max length is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_edge_max_length", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_edge_max_length(ulong navMeshHandle, float edgeMaxLength);

    /// <summary>
    /// The partition type is a raw int, matching its getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_partition_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_partition_type(ulong navMeshHandle, int partitionType);

    /// <summary>
    /// The merge size is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_region_merge_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_region_merge_size(ulong navMeshHandle, float regionMergeSize);

    /// <summary>
    /// The min size is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_region_min_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_region_min_size(ulong navMeshHandle, float regionMinSize);

    /// <summary>
    /// The tile size is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_navigation_mesh_set_tile_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_navigation_mesh_set_tile_size(ulong componentHandle, float tileSize);

    /// <summary>
    /// The new component handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_animated_model", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_animated_model(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The controller handle written out is the one the controller calls take as
    /// animatedModelHandle's sibling.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_animation_controller", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_animation_controller(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The shape handle written out is what collision_shape_set_box takes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_collision_shape", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_collision_shape(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The handle written out is what the dynamic navigation calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_dynamic_navigation_mesh", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_dynamic_navigation_mesh(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The handle written out is what the light getters and setters take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_light", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_light(ulong nodeHandle, out ulong lightHandle);

    /// <summary>
    /// The handle written out is what the navigation mesh calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_navigation_mesh", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_navigation_mesh(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The handle written out is what the obstacle calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_obstacle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_obstacle(ulong nodeHandle, out ulong obstacleHandle);

    /// <summary>
    /// The rigid body component handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_rigid_body", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_rigid_body(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The sound source handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_sound_source", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_sound_source(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The 3D sound handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_sound_source_3d", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_sound_source_3d(ulong nodeHandle, out ulong outComponentHandle);

    /// <summary>
    /// The static model handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_static_model", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_static_model(ulong nodeHandle, out ulong componentHandle);

    /// <summary>
    /// The zone handle written out is what the zone calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_zone", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_zone(ulong nodeHandle, out ulong outZoneHandle);

    /// <summary>
    /// This is the _raw zone attach export, writing the handle to caller-owned memory.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_attach_zone_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_attach_zone_raw(ulong nodeHandle, nint outValue);

    /// <summary>
    /// The child's name is marshaled to UTF-8, and the child's handle comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_create_child", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_create_child(ulong parentNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out ulong childNodeHandle);

    /// <summary>
    /// This takes the child's handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_detach_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_detach_parent(ulong childNodeHandle);

    /// <summary>
    /// The count is a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_event_poll_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_event_poll_count(ulong nodeHandle, out int count);

    /// <summary>
    /// The index is a signed int, ranging over the poll count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_event_poll_item_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_event_poll_item_by_index(ulong nodeHandle, int index, out int eventKind);

    /// <summary>
    /// This subscribes with a uint bit mask of event kinds.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_event_subscribe", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_event_subscribe(ulong nodeHandle, uint eventMask);

    /// <summary>
    /// This takes only the node handle, with no mask.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_event_unsubscribe", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_event_unsubscribe(ulong nodeHandle);

    /// <summary>
    /// The child index is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_child_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_child_by_index(ulong nodeHandle, uint childIndex, out ulong childNodeHandle);

    /// <summary>
    /// This is the address form of the child-by-index getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_child_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_child_by_index(ulong nodeHandle, uint childIndex, nint childNodeHandle);

    /// <summary>
    /// The child count bounds the index above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_child_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_child_count(ulong nodeHandle, out uint childCount);

    /// <summary>
    /// This is the address form of the child count getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_child_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_child_count(ulong nodeHandle, nint childCount);

    /// <summary>
    /// count is passed by reference, so the same variable carries the capacity in and, on return,
    /// the value the native side wrote.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_children_list", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_children_list(ulong nodeHandle, ulong[] nativeChildHandles, ref uint count);

    /// <summary>
    /// The effective enabled flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_enabled_effective", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_enabled_effective(ulong nodeHandle, out int outEnabled);

    /// <summary>
    /// This uses the buffer, capacity and required-length pattern of the path getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_name(ulong nodeHandle, nint outNameUtf8, uint outNameUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// The parent handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_parent(ulong childNodeHandle, out ulong parentNodeHandle);

    /// <summary>
    /// This is the address form of the parent getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_parent(ulong childNodeHandle, nint parentNodeHandle);

    /// <summary>
    /// The local position comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_position(ulong nodeHandle, out RbfxVector3 position);

    /// <summary>
    /// The local rotation comes back as a quaternion.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_rotation(ulong nodeHandle, out RbfxQuaternion rotation);

    /// <summary>
    /// The local scale comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_scale(ulong nodeHandle, out RbfxVector3 scale);

    /// <summary>
    /// The whole node state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_state_snapshot(ulong nodeHandle, out RbfxNodeStateSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw node snapshot export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_state_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_state_snapshot_raw(ulong nodeHandle, nint outValue);

    /// <summary>
    /// The visible flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_visible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_visible(ulong nodeHandle, out int rawVisible);

    /// <summary>
    /// This is the address form of the visible getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_visible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_visible(ulong nodeHandle, nint rawVisible);

    /// <summary>
    /// The world position comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_position(ulong nodeHandle, out RbfxVector3 position);

    /// <summary>
    /// This is the address form of the world position getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_position(ulong nodeHandle, nint position);

    /// <summary>
    /// The world rotation comes back as a quaternion.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_rotation(ulong nodeHandle, out RbfxQuaternion rotation);

    /// <summary>
    /// This is the address form of the world rotation getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_rotation(ulong nodeHandle, nint rotation);

    /// <summary>
    /// The world scale comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_scale(ulong nodeHandle, out RbfxVector3 scale);

    /// <summary>
    /// This returns the world position, rotation and scale together in one call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_get_world_transform_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_get_world_transform_snapshot(ulong nodeHandle, out RbfxVector3 position, out RbfxQuaternion rotation, out RbfxVector3 scale);

    /// <summary>
    /// The local point goes by value, and the world point comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_local_to_world_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_local_to_world_position(ulong nodeHandle, RbfxVector3 localPosition, out RbfxVector3 worldPosition);

    /// <summary>
    /// This is the address form of local-to-world.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_local_to_world_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_local_to_world_position(ulong nodeHandle, RbfxVector3 localPosition, nint worldPosition);

    /// <summary>
    /// The target and the up hint are both passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_look_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_look_at(ulong nodeHandle, RbfxVector3 targetWorldPosition, RbfxVector3 upHint);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_enabled(ulong nodeHandle, int enabled);

    /// <summary>
    /// The name is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_name(ulong nodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string nodeName);

    /// <summary>
    /// This takes the child handle first and the parent second.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_parent(ulong childNodeHandle, ulong parentNodeHandle);

    /// <summary>
    /// The local position is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_position(ulong nodeHandle, RbfxVector3 position);

    /// <summary>
    /// The local rotation is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_rotation(ulong nodeHandle, RbfxQuaternion rotation);

    /// <summary>
    /// The local scale is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_scale(ulong nodeHandle, RbfxVector3 scale);

    /// <summary>
    /// The visible flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_visible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_visible(ulong nodeHandle, int visible);

    /// <summary>
    /// The world position is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_world_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_world_position(ulong nodeHandle, RbfxVector3 position);

    /// <summary>
    /// The world rotation is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_world_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_world_rotation(ulong nodeHandle, RbfxQuaternion rotation);

    /// <summary>
    /// The world scale is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_set_world_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_set_world_scale(ulong nodeHandle, RbfxVector3 scale);

    /// <summary>
    /// The world point goes by value, and the local point comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_world_to_local_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_world_to_local_position(ulong nodeHandle, RbfxVector3 worldPosition, out RbfxVector3 localPosition);

    /// <summary>
    /// This is the address form of world-to-local.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_node_world_to_local_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_node_world_to_local_position(ulong nodeHandle, RbfxVector3 worldPosition, nint localPosition);

    /// <summary>
    /// The event struct is passed by reference.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_notify_surface_lifecycle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_notify_surface_lifecycle(ref RbfxSurfaceLifecycleEvent eventDesc);

    /// <summary>
    /// The height is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_get_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_get_height(ulong obstacleHandle, out float outHeight);

    /// <summary>
    /// The owning node's handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_get_node_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_get_node_handle(ulong obstacleHandle, out ulong outNodeHandle);

    /// <summary>
    /// The id is a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_get_obstacle_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_get_obstacle_id(ulong obstacleHandle, out uint outId);

    /// <summary>
    /// The radius is a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_get_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_get_radius(ulong obstacleHandle, out float outRadius);

    /// <summary>
    /// This is the address form of the radius getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_get_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_get_radius(ulong obstacleHandle, nint outRadius);

    /// <summary>
    /// The height is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_set_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_set_height(ulong obstacleHandle, float height);

    /// <summary>
    /// The radius is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_obstacle_set_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_obstacle_set_radius(ulong obstacleHandle, float radius);

    /// <summary>
    /// This takes the handle written by find_path.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_path_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_path_destroy(ulong pathHandle);

    /// <summary>
    /// The index is unsigned, ranging over the point count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_path_get_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_path_get_point(ulong pathHandle, uint index, out RbfxVector3 point);

    /// <summary>
    /// The count bounds the index for get_point.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_path_get_point_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_path_get_point_count(ulong pathHandle, out uint count);

    /// <summary>
    /// The existence flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_contains_sleep_reason_dictionary_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_contains_sleep_reason_dictionary_code(int reasonCode, out int outExists);

    /// <summary>
    /// The count is the return value itself, with no separate status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_active_island_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_active_island_count();

    /// <summary>
    /// The count is the return value itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_body_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_body_count();

    /// <summary>
    /// This takes a world handle and an island index, and writes an unsigned count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_body_count_in_island", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_body_count_in_island(ulong worldHandle, uint islandIndex, out uint bodyCount);

    /// <summary>
    /// This is addressed by island and index within the island.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_body_handle_by_island_and_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_body_handle_by_island_and_index(ulong worldHandle, uint islandIndex, uint bodyIndex, out ulong bodyHandle);

    /// <summary>
    /// The broadphase type comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_broadphase_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_broadphase_type(out int broadphaseType);

    /// <summary>
    /// This is the address form of the broadphase getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_broadphase_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_broadphase_type(nint broadphaseType);

    /// <summary>
    /// The three mode counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_collision_callback_mode_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_collision_callback_mode_counts(out int neverCount, out int activeCount, out int alwaysCount);

    /// <summary>
    /// This is the address form of the callback mode counts.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_collision_callback_mode_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_collision_callback_mode_counts(nint neverCount, nint activeCount, nint alwaysCount);

    /// <summary>
    /// The layer and mask override counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_collision_filter_override_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_collision_filter_override_counts(out int layerOverrideCount, out int maskOverrideCount);

    /// <summary>
    /// This is the address form of the override counts.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_collision_filter_override_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_collision_filter_override_counts(nint layerOverrideCount, nint maskOverrideCount);

    /// <summary>
    /// The index is a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_applied_impulse_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_applied_impulse_by_index(int index, out float impulse);

    /// <summary>
    /// Both body handles of one constraint come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_body_handles_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_body_handles_by_index(int index, out ulong bodyAHandle, out ulong bodyBHandle);

    /// <summary>
    /// The count is the return value itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_count();

    /// <summary>
    /// This takes a world handle and an island index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_count_in_island", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_count_in_island(ulong worldHandle, uint islandIndex, out uint constraintCount);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_disable_collision_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_disable_collision_by_index(int index, out int disableCollision);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_enabled_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_enabled_by_index(int index, out int enabled);

    /// <summary>
    /// The items array is copied in and back, and the filled count is written to count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_snapshot_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_snapshot_batch([In, Out] RbfxPhysicsConstraintSnapshotNative[] items, uint itemsSize, out uint count);

    /// <summary>
    /// This is the _raw batch export, with the count written to outValue.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_snapshot_batch_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_snapshot_batch_raw([In, Out] RbfxPhysicsConstraintSnapshotNative[] items, uint itemsSize, nint outValue);

    /// <summary>
    /// The index is unsigned here, unlike the int indices of the per-field getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_snapshot_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_snapshot_by_index(uint index, out RbfxPhysicsConstraintSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw snapshot-by-index export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_snapshot_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_snapshot_by_index_raw(uint index, nint outValue);

    /// <summary>
    /// The type comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_constraint_type_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_constraint_type_by_index(int index, out int type);

    /// <summary>
    /// This takes a world handle and an island index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_count_in_island", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_count_in_island(ulong worldHandle, uint islandIndex, out uint contactCount);

    /// <summary>
    /// The count is the return value itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_manifold_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_manifold_count();

    /// <summary>
    /// The active manifold and contact pair counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_manifold_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_manifold_diagnostics(out int activeManifoldCount, out int contactPairCount);

    /// <summary>
    /// This is the address form of the manifold diagnostics.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_manifold_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_manifold_diagnostics(nint activeManifoldCount, nint contactPairCount);

    /// <summary>
    /// The bool return uses the default four-byte BOOL marshaling, and the pair's bodies and count
    /// come back through outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_pair_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_physics_world_get_contact_pair_by_index(int index, out ulong outBodyA, out ulong outBodyB, out int outContactCount);

    /// <summary>
    /// This is the address form of the contact pair getter, with three caller-owned slots.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_pair_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_physics_world_get_contact_pair_by_index(int index, nint outBodyA, nint outBodyB, nint outContactCount);

    /// <summary>
    /// The active and peak point counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_point_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_point_diagnostics(out int activeContactPointCount, out int peakContactPointCount);

    /// <summary>
    /// This is the address form of the contact point diagnostics.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_contact_point_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_contact_point_diagnostics(nint activeContactPointCount, nint peakContactPointCount);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_debug_draw_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_debug_draw_enabled(out int enabled);

    /// <summary>
    /// This is the address form of the debug draw getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_debug_draw_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_debug_draw_enabled(nint enabled);

    /// <summary>
    /// The fps comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_fps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_fps(out int fps);

    /// <summary>
    /// This is the address form of the fps getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_fps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_fps(nint fps);

    /// <summary>
    /// The gravity vector comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_gravity(out RbfxVector3 gravity);

    /// <summary>
    /// This is the address form of the gravity getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_gravity(nint gravity);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_internal_edge", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_internal_edge(out int enabled);

    /// <summary>
    /// This is the address form of the internal edge getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_internal_edge", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_internal_edge(nint enabled);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_interpolation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_interpolation(out int enabled);

    /// <summary>
    /// This is the address form of the interpolation getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_interpolation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_interpolation(nint enabled);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_is_simulating", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_is_simulating(out int isSimulating);

    /// <summary>
    /// This is the address form of the simulating getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_is_simulating", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_is_simulating(nint isSimulating);

    /// <summary>
    /// This writes the island index that holds the given body.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_island_by_body_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_island_by_body_handle(ulong worldHandle, ulong bodyHandle, out uint islandIndex);

    /// <summary>
    /// The island count bounds the island index used above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_island_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_island_count(ulong worldHandle, out uint islandCount);

    /// <summary>
    /// The step count comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_max_sub_steps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_max_sub_steps(out int maxSubSteps);

    /// <summary>
    /// This is the address form of the sub-step getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_max_sub_steps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_max_sub_steps(nint maxSubSteps);

    /// <summary>
    /// The iteration count comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_num_iterations", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_num_iterations(out int numIterations);

    /// <summary>
    /// This is the address form of the iteration getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_num_iterations", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_num_iterations(nint numIterations);

    /// <summary>
    /// The target fps comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_profile_target_fps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_profile_target_fps(out int targetFps);

    /// <summary>
    /// This is the address form of the target fps getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_profile_target_fps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_profile_target_fps(nint targetFps);

    /// <summary>
    /// The target step comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_profile_target_simulation_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_profile_target_simulation_step(out float targetSimulationStep);

    /// <summary>
    /// This is the address form of the target step getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_profile_target_simulation_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_profile_target_simulation_step(nint targetSimulationStep);

    /// <summary>
    /// The step comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_simulation_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_simulation_step(out float simulationStep);

    /// <summary>
    /// This is the address form of the step getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_simulation_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_simulation_step(nint simulationStep);

    /// <summary>
    /// The three generation counters come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_generation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_generation(out int outBodyResetGeneration, out int outTransitionResetGeneration, out int outCombinedResetGeneration);

    /// <summary>
    /// This is the address form of the generation getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_generation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_generation(nint outBodyResetGeneration, nint outTransitionResetGeneration, nint outCombinedResetGeneration);

    /// <summary>
    /// The four cleared counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts(out int outLastClearedActiveRigidBodyCount, out int outLastClearedSleepingRigidBodyCount, out int outLastClearedTotalSleepTransitionCount, out int outLastClearedTotalWakeTransitionCount);

    /// <summary>
    /// This is the address form of the snapshot counts.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts(nint outLastClearedActiveRigidBodyCount, nint outLastClearedSleepingRigidBodyCount, nint outLastClearedTotalSleepTransitionCount, nint outLastClearedTotalWakeTransitionCount);

    /// <summary>
    /// The three init flags and a selector come back as ints.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags(out int outBodySnapshotInitialized, out int outTransitionSnapshotInitialized, out int outCombinedSnapshotInitialized, out int outLastResetSelector);

    /// <summary>
    /// This is the address form of the snapshot flags.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags(nint outBodySnapshotInitialized, nint outTransitionSnapshotInitialized, nint outCombinedSnapshotInitialized, nint outLastResetSelector);

    /// <summary>
    /// The active and sleeping body counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_body_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_body_aggregate_diagnostics(out int activeRigidBodyCount, out int sleepingRigidBodyCount);

    /// <summary>
    /// This is the address form of the body aggregate getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_body_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_body_aggregate_diagnostics(nint activeRigidBodyCount, nint sleepingRigidBodyCount);

    /// <summary>
    /// The entry index is a signed int, ranging over the entry count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_code_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_code_at(int entryIndex, out int outReasonCode);

    /// <summary>
    /// The entry count bounds the at-index getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_count(out int outEntryCount);

    /// <summary>
    /// This maps a code to an entry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_index_by_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_index_by_code(int reasonCode, out int outEntryIndex);

    /// <summary>
    /// The kind comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_at(int entryIndex, out int outReasonKind);

    /// <summary>
    /// This looks the kind up by code rather than by index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_by_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_by_code(int reasonCode, out int outReasonKind);

    /// <summary>
    /// The capacity and the needed length are unsigned here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_name_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_name_at(int entryIndex, nint namePtr, uint capacity, out uint needed);

    /// <summary>
    /// The capacity and the needed length are signed here, unlike the at-index name getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_reason_dictionary_entry_name_by_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_reason_dictionary_entry_name_by_code(int reasonCode, nint namePtr, int capacity, out int needed);

    /// <summary>
    /// This returns a four-byte BOOL along with three counts.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_states_aggregate", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_physics_world_get_sleep_states_aggregate(out int sleepingBodiesCount, out int activeIslandCount, out int totalBodiesCount);

    /// <summary>
    /// The sleep and wake totals come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_transition_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_transition_aggregate_diagnostics(out int totalSleepTransitionCount, out int totalWakeTransitionCount);

    /// <summary>
    /// This is the address form of the transition totals.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleep_transition_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleep_transition_aggregate_diagnostics(nint totalSleepTransitionCount, nint totalWakeTransitionCount);

    /// <summary>
    /// The count is the return value itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_sleeping_bodies_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_sleeping_bodies_count();

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_split_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_split_impulse(out int enabled);

    /// <summary>
    /// This is the address form of the split impulse getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_split_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_split_impulse(nint enabled);

    /// <summary>
    /// The enabled flag and the overflow count come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_throttle_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_throttle_diagnostics(out int throttleEnabled, out int throttleOverflowCount);

    /// <summary>
    /// This is the address form of the throttle diagnostics.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_throttle_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_throttle_diagnostics(nint throttleEnabled, nint throttleOverflowCount);

    /// <summary>
    /// The time scale comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_time_scale_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_time_scale_diagnostics(out float currentTimeScale);

    /// <summary>
    /// This is the address form of the time scale getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_time_scale_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_time_scale_diagnostics(nint currentTimeScale);

    /// <summary>
    /// The profile comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_time_step_profile", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_time_step_profile(out int profile);

    /// <summary>
    /// This is the address form of the profile getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_time_step_profile", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_time_step_profile(nint profile);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_update_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_update_enabled(out int enabled);

    /// <summary>
    /// This is the address form of the update getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_get_update_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_get_update_enabled(nint enabled);

    /// <summary>
    /// outPtr is a caller buffer that must be able to hold maxPoints entries of whatever layout the
    /// native side writes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_query_contact_points_by_shape", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_query_contact_points_by_shape(ulong shapeHandle, int maxPoints, nint outPtr);

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_reset_sleep_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_reset_sleep_aggregate_diagnostics();

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_reset_sleep_body_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_reset_sleep_body_aggregate_diagnostics();

    /// <summary>
    /// This returns a four-byte BOOL and writes the snapshot time and sleeping count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_reset_sleep_diagnostics_with_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_physics_world_reset_sleep_diagnostics_with_snapshot(out uint snapshotTimeMs, out int sleepingCountAtReset);

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_reset_sleep_transition_aggregate_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_reset_sleep_transition_aggregate_diagnostics();

    /// <summary>
    /// The fps is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_fps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_fps(int targetFps);

    /// <summary>
    /// The gravity vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_gravity(RbfxVector3 gravity);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_interpolation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_interpolation(int enabled);

    /// <summary>
    /// The step count is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_max_sub_steps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_max_sub_steps(int maxSubSteps);

    /// <summary>
    /// The iteration count is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_num_iterations", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_num_iterations(int numIterations);

    /// <summary>
    /// The step is passed as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_simulation_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_simulation_step(float simulationStep);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_split_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_split_impulse(int enabled);

    /// <summary>
    /// The profile is a raw int, matching its getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_time_step_profile", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_time_step_profile(int profile);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_physics_world_set_update_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_physics_world_set_update_enabled(int enabled);

    /// <summary>
    /// Position and delta go as floats, the buttons as a uint mask, and the pressure as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_pointer_event", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_pointer_event(int pointerId, int action, int source, float x, float y, float dx, float dy, uint buttons, float pressure);

    /// <summary>
    /// A reason value comes back through the out alongside the status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_destroy_instance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_destroy_instance(ulong instanceNodeHandle, out RbfxPrefabReason reason);

    /// <summary>
    /// This reads the instance at an index under a loaded resource.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_instance_node_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_instance_node_handle_by_index(ulong resourceHandle, uint index, out ulong instanceNodeHandle);

    /// <summary>
    /// This is the _raw instance handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_instance_node_handle_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_instance_node_handle_by_index_raw(ulong resourceHandle, uint index, nint outInstanceNodeHandle);

    /// <summary>
    /// The root node handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_instance_root_node", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_instance_root_node(ulong instanceNodeHandle, out ulong rootNodeHandle);

    /// <summary>
    /// The count bounds the instance index above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_live_instance_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_live_instance_count(ulong resourceHandle, out uint count);

    /// <summary>
    /// This is the _raw live count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_live_instance_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_live_instance_count_raw(ulong resourceHandle, nint outCount);

    /// <summary>
    /// The path fills a pinned byte[] whose size goes as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_get_resource_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_get_resource_path(ulong resourceHandle, byte[] outPath, uint outPathSize);

    /// <summary>
    /// This takes the instance node handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_detach_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_detach_parent(ulong instanceNodeHandle);

    /// <summary>
    /// The index picks among same-named nodes, with the count given by the call below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_find_node_by_name_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_find_node_by_name_at(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint index, out ulong nodeHandle);

    /// <summary>
    /// The count bounds the index used by find_node_by_name_at.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_find_node_count_by_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_find_node_count_by_name(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out uint count);

    /// <summary>
    /// The count bounds the index for the handle getter below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_animated_model_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_animated_model_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// The index is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_animated_model_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_animated_model_handle_by_index(ulong instanceNodeHandle, uint animatedModelIndex, out ulong animatedModelHandle);

    /// <summary>
    /// The index is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_animation_controller_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_animation_controller_handle_by_index(ulong instanceNodeHandle, uint index, out ulong handle);

    /// <summary>
    /// This is the _raw controller handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_animation_controller_handle_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_animation_controller_handle_by_index_raw(ulong instanceNodeHandle, uint index, nint outValue);

    /// <summary>
    /// The count bounds the camera index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_camera_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_camera_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// The camera handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_camera_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_camera_handle_by_index(ulong instanceNodeHandle, uint cameraIndex, out ulong cameraHandle);

    /// <summary>
    /// The count bounds the child index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_child_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_child_count(ulong instanceNodeHandle, out uint childCount);

    /// <summary>
    /// The child handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_child_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_child_handle_by_index(ulong instanceNodeHandle, uint index, out ulong childNodeHandle);

    /// <summary>
    /// The type name is marshaled to UTF-8, and the index picks among components of that type.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_by_type_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_by_type_at(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, uint index, out ulong componentHandle);

    /// <summary>
    /// This is the _raw by-type export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_by_type_at_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_by_type_at_raw(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, uint index, nint outValue);

    /// <summary>
    /// The count bounds the by-type index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_count_by_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_count_by_type(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, out uint count);

    /// <summary>
    /// This is the _raw count-by-type export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_count_by_type_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_count_by_type_raw(ulong instanceNodeHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, nint outValue);

    /// <summary>
    /// This counts every component, whatever its type.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_count_total", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_count_total(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// This is the _raw total count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_count_total_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_count_total_raw(ulong instanceNodeHandle, nint outValue);

    /// <summary>
    /// The pinned ulong[] is filled up to bufSize, and the number filled comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_component_handles_by_type_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_component_handles_by_type_batch(ulong handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, ulong[] buf, uint bufSize, out uint count);

    /// <summary>
    /// The count bounds the light index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_light_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_light_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// This is the _raw light count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_light_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_light_count_raw(ulong instanceNodeHandle, nint outValue);

    /// <summary>
    /// The light handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_light_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_light_handle_by_index(ulong instanceNodeHandle, uint lightIndex, out ulong lightHandle);

    /// <summary>
    /// The count bounds the navmesh index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_navigation_mesh_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_navigation_mesh_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// The navmesh handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_navigation_mesh_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_navigation_mesh_handle_by_index(ulong instanceNodeHandle, uint index, out ulong handle);

    /// <summary>
    /// This is the _raw navmesh handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_navigation_mesh_handle_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_navigation_mesh_handle_by_index_raw(ulong instanceNodeHandle, uint index, nint outValue);

    /// <summary>
    /// The node count can size the buffer for the batch call below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_node_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_node_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// This is the _raw node count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_node_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_node_count_raw(ulong instanceNodeHandle, nint outValue);

    /// <summary>
    /// The pinned ulong[] is filled up to bufSize.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_node_handles_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_node_handles_batch(ulong handle, ulong[] buf, uint bufSize, out uint count);

    /// <summary>
    /// The parent handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_parent(ulong instanceNodeHandle, out ulong parentNodeHandle);

    /// <summary>
    /// This is the _raw parent export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_parent_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_parent_raw(ulong instanceNodeHandle, nint outParentNodeHandle);

    /// <summary>
    /// The count bounds the rigid body index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_rigidbody_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_rigidbody_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// The rigid body handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_rigidbody_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_rigidbody_handle_by_index(ulong instanceNodeHandle, uint rigidbodyIndex, out ulong rigidbodyHandle);

    /// <summary>
    /// The count bounds the sound source index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_sound_source_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_sound_source_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// The sound source handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_sound_source_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_sound_source_handle_by_index(ulong instanceNodeHandle, uint index, out ulong handle);

    /// <summary>
    /// This is the _raw sound source handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_sound_source_handle_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_sound_source_handle_by_index_raw(ulong instanceNodeHandle, uint index, nint outValue);

    /// <summary>
    /// The resource handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_source_resource", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_source_resource(ulong instanceNodeHandle, out ulong resourceHandle);

    /// <summary>
    /// This is the _raw source resource export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_source_resource_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_source_resource_raw(ulong instanceNodeHandle, nint outResourceHandle);

    /// <summary>
    /// The whole instance state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_state_snapshot(ulong handle, out RbfxPrefabInstanceStateSnapshotNative native);

    /// <summary>
    /// The count bounds the static model index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_static_model_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_static_model_count(ulong instanceNodeHandle, out uint count);

    /// <summary>
    /// This is the _raw static model count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_static_model_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_static_model_count_raw(ulong instanceNodeHandle, nint outValue);

    /// <summary>
    /// The static model handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_static_model_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_static_model_handle_by_index(ulong instanceNodeHandle, uint index, out ulong handle);

    /// <summary>
    /// This is the _raw static model handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_get_static_model_handle_by_index_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_get_static_model_handle_by_index_raw(ulong instanceNodeHandle, uint index, nint outValue);

    /// <summary>
    /// The flag comes back as a single byte.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_is_alive", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_is_alive(ulong instanceNodeHandle, out byte isAlive);

    /// <summary>
    /// This takes the instance first and the parent second.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instance_set_parent", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instance_set_parent(ulong instanceNodeHandle, ulong parentNodeHandle);

    /// <summary>
    /// The position, rotation and scale each go as a raw address the caller provides; the instance
    /// handle and reason come back through outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_instantiate", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_instantiate(ulong resourceHandle, ulong parentNodeHandle, nint pPos, nint pRot, nint pScale, out ulong instanceNodeHandle, out RbfxPrefabReason reason);

    /// <summary>
    /// The path is marshaled to UTF-8, and a resource handle and reason come back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_load", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_load([MarshalAs(UnmanagedType.LPUTF8Str)] string resourcePath, out ulong resourceHandle, out RbfxPrefabReason reason);

    /// <summary>
    /// This takes the handle written by prefab_load, and a reason comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_release", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_release(ulong resourceHandle, out RbfxPrefabReason reason);

    /// <summary>
    /// This counts across the resource rather than an instance.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_resource_get_component_count_total", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_resource_get_component_count_total(ulong resourceHandle, out uint count);

    /// <summary>
    /// This counts the resource's nodes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_resource_get_node_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_resource_get_node_count(ulong resourceHandle, out uint count);

    /// <summary>
    /// The resource state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_prefab_resource_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_prefab_resource_get_state_snapshot(ulong handle, out RbfxPrefabResourceStateSnapshotNative native);

    /// <summary>
    /// This takes an existing surface and a descriptor passed by reference.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rebind_external_view", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rebind_external_view(ulong surface, ref RbfxExternalViewDesc desc);

    /// <summary>
    /// The width and height are unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_resize", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_resize(uint width, uint height);

    /// <summary>
    /// The released count and the memory before and after come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_resource_cache_release_unused", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_resource_cache_release_unused(out uint releasedCount, out ulong memoryBefore, out ulong memoryAfter);

    /// <summary>
    /// This spelling, rigid_body, takes a component handle, separate from the rigidbody_ calls
    /// below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigid_body_apply_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigid_body_apply_impulse(ulong componentHandle, RbfxVector3 impulse);

    /// <summary>
    /// The velocity comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigid_body_get_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigid_body_get_linear_velocity(ulong componentHandle, out RbfxVector3 velocity);

    /// <summary>
    /// This is the address form of the linear velocity getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigid_body_get_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigid_body_get_linear_velocity(ulong componentHandle, nint velocity);

    /// <summary>
    /// The velocity is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigid_body_set_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigid_body_set_linear_velocity(ulong componentHandle, RbfxVector3 velocity);

    /// <summary>
    /// The mass is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigid_body_set_mass", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigid_body_set_mass(ulong componentHandle, float mass);

    /// <summary>
    /// This takes the rigid body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_activate", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_activate(ulong rigidBodyHandle);

    /// <summary>
    /// The bool return is marshaled as a four-byte BOOL.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_add_shape", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_rigidbody_add_shape(ulong rigidBodyHandle, ulong shapeHandle);

    /// <summary>
    /// The force vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_apply_force", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_apply_force(ulong rigidBodyHandle, RbfxVector3 force);

    /// <summary>
    /// The impulse vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_apply_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_apply_impulse(ulong rigidBodyHandle, RbfxVector3 impulse);

    /// <summary>
    /// The torque vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_apply_torque", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_apply_torque(ulong rigidBodyHandle, RbfxVector3 torque);

    /// <summary>
    /// The torque impulse vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_apply_torque_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_apply_torque_impulse(ulong rigidBodyHandle, RbfxVector3 torqueImpulse);

    /// <summary>
    /// The capacity comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_history_get_capacity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_history_get_capacity(ulong rigidBodyHandle, out int capacity);

    /// <summary>
    /// The count bounds the history index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_history_get_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_history_get_count(ulong rigidBodyHandle, out int count);

    /// <summary>
    /// One history item comes back as a struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_history_get_item_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_history_get_item_by_index(ulong rigidBodyHandle, int index, out RbfxContactEventHistoryItemNative item);

    /// <summary>
    /// The capacity is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_history_set_capacity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_history_set_capacity(ulong rigidBodyHandle, int capacity);

    /// <summary>
    /// This takes the body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_snapshot_capture", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_snapshot_capture(ulong rigidBodyHandle);

    /// <summary>
    /// The count bounds the snapshot index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_snapshot_get_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_snapshot_get_count(ulong rigidBodyHandle, out int snapshotCount);

    /// <summary>
    /// This returns the kind, the other body, the point, the normal and the impulse as ten separate
    /// outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_snapshot_get_item_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_snapshot_get_item_by_index(ulong rigidBodyHandle, int index, out int kind, out ulong otherBodyHandle, out float px, out float py, out float pz, out float nx, out float ny, out float nz, out float impulse);

    /// <summary>
    /// The kind is a raw int passed in.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_stats_get_count_by_kind", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_stats_get_count_by_kind(ulong rigidBodyHandle, int kind, out int kindCount);

    /// <summary>
    /// The total comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_stats_get_total_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_stats_get_total_count(ulong rigidBodyHandle, out int totalCount);

    /// <summary>
    /// This takes the body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_contact_event_stats_reset", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_contact_event_stats_reset(ulong rigidBodyHandle);

    /// <summary>
    /// The half extents go as a vector, the static flag as an int, and the body handle comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_create_box", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_create_box(ulong nodeHandle, float mass, RbfxVector3 halfExtents, int isStatic, out ulong rigidBodyHandle);

    /// <summary>
    /// This takes the handle written by create_box.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_destroy(ulong rigidBodyHandle);

    /// <summary>
    /// The active flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_active", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_active(ulong rigidBodyHandle, out int marshaledActive);

    /// <summary>
    /// This is the address form of the active getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_active", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_active(ulong rigidBodyHandle, nint marshaledActive);

    /// <summary>
    /// The damping comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_damping(ulong rigidBodyHandle, out float angularDamping);

    /// <summary>
    /// This is the address form of the angular damping getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_damping(ulong rigidBodyHandle, nint angularDamping);

    /// <summary>
    /// The factor comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_factor(ulong rigidBodyHandle, out RbfxVector3 angularFactor);

    /// <summary>
    /// This is the address form of the angular factor getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_factor(ulong rigidBodyHandle, nint angularFactor);

    /// <summary>
    /// The threshold comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_rest_threshold(ulong rigidBodyHandle, out float threshold);

    /// <summary>
    /// This is the address form of the angular threshold getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_rest_threshold(ulong rigidBodyHandle, nint threshold);

    /// <summary>
    /// The angular velocity comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_velocity(ulong rigidBodyHandle, out RbfxVector3 angularVelocity);

    /// <summary>
    /// This is the address form of the angular velocity getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_angular_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_angular_velocity(ulong rigidBodyHandle, nint angularVelocity);

    /// <summary>
    /// The friction comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_anisotropic_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_anisotropic_friction(ulong rigidBodyHandle, out RbfxVector3 anisotropicFriction);

    /// <summary>
    /// This is the address form of the anisotropic friction getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_anisotropic_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_anisotropic_friction(ulong rigidBodyHandle, nint anisotropicFriction);

    /// <summary>
    /// The mode comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_enabled_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_enabled_mode(ulong rigidBodyHandle, out int ccdEnabledMode);

    /// <summary>
    /// This is the address form of the CCD mode getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_enabled_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_enabled_mode(ulong rigidBodyHandle, nint ccdEnabledMode);

    /// <summary>
    /// The reason code comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_enabled_reason_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_enabled_reason_code(ulong rigidBodyHandle, out int ccdEnabledReasonCode);

    /// <summary>
    /// This is the address form of the CCD reason getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_enabled_reason_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_enabled_reason_code(ulong rigidBodyHandle, nint ccdEnabledReasonCode);

    /// <summary>
    /// The threshold comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_motion_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_motion_threshold(ulong rigidBodyHandle, out float ccdMotionThreshold);

    /// <summary>
    /// This is the address form of the CCD threshold getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_motion_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_motion_threshold(ulong rigidBodyHandle, nint ccdMotionThreshold);

    /// <summary>
    /// The radius comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_radius(ulong rigidBodyHandle, out float ccdRadius);

    /// <summary>
    /// This is the address form of the CCD radius getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_ccd_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_ccd_radius(ulong rigidBodyHandle, nint ccdRadius);

    /// <summary>
    /// The mode comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_event_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_event_mode(ulong rigidBodyHandle, out int collisionEventMode);

    /// <summary>
    /// This is the address form of the collision event mode getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_event_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_event_mode(ulong rigidBodyHandle, nint collisionEventMode);

    /// <summary>
    /// The layer comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_layer", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_layer(ulong rigidBodyHandle, out uint layer);

    /// <summary>
    /// This is the address form of the layer getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_layer", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_layer(ulong rigidBodyHandle, nint layer);

    /// <summary>
    /// The mask comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_mask(ulong rigidBodyHandle, out uint mask);

    /// <summary>
    /// This is the address form of the mask getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_collision_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_collision_mask(ulong rigidBodyHandle, nint mask);

    /// <summary>
    /// The count bounds the slot used below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_constraint_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_constraint_count(ulong bodyHandle, out int count);

    /// <summary>
    /// The slot is a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_constraint_enabled_by_slot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_constraint_enabled_by_slot(ulong bodyHandle, int slot, out int enabled);

    /// <summary>
    /// This maps a body slot to a world constraint index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_constraint_index_in_world_by_slot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_constraint_index_in_world_by_slot(ulong bodyHandle, int slot, out int worldIndex);

    /// <summary>
    /// The other body's handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_constraint_other_body_handle_by_slot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_constraint_other_body_handle_by_slot(ulong bodyHandle, int slot, out ulong otherBodyHandle);

    /// <summary>
    /// The type comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_constraint_type_by_slot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_constraint_type_by_slot(ulong bodyHandle, int slot, out int type);

    /// <summary>
    /// The count is the return value itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_count(ulong rigidBodyHandle);

    /// <summary>
    /// The damping comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_damping(ulong rigidBodyHandle, out float contactDamping);

    /// <summary>
    /// This is the address form of the contact damping getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_damping(ulong rigidBodyHandle, nint contactDamping);

    /// <summary>
    /// The mode is the return value itself, not an out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_event_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_event_mode(ulong rigidBodyHandle);

    /// <summary>
    /// The index is a signed int, ranging over the contact count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_impulse_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_impulse_by_index(ulong rigidBodyHandle, int index, out float impulse);

    /// <summary>
    /// The normal comes back as three separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_normal_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_normal_by_index(ulong rigidBodyHandle, int index, out float x, out float y, out float z);

    /// <summary>
    /// The point comes back as three separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_point_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_point_by_index(ulong rigidBodyHandle, int index, out float x, out float y, out float z);

    /// <summary>
    /// The threshold comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_processing_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_processing_threshold(ulong rigidBodyHandle, out float contactProcessingThreshold);

    /// <summary>
    /// This is the address form of the processing threshold getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_processing_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_processing_threshold(ulong rigidBodyHandle, nint contactProcessingThreshold);

    /// <summary>
    /// The stiffness comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_stiffness", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_stiffness(ulong rigidBodyHandle, out float contactStiffness);

    /// <summary>
    /// This is the address form of the stiffness getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_contact_stiffness", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_contact_stiffness(ulong rigidBodyHandle, nint contactStiffness);

    /// <summary>
    /// The time comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_deactivation_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_deactivation_time(ulong rigidBodyHandle, out float deactivationTime);

    /// <summary>
    /// This is the address form of the deactivation getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_deactivation_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_deactivation_time(ulong rigidBodyHandle, nint deactivationTime);

    /// <summary>
    /// The friction comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_friction(ulong rigidBodyHandle, out float friction);

    /// <summary>
    /// This is the address form of the friction getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_friction(ulong rigidBodyHandle, nint friction);

    /// <summary>
    /// The override comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_gravity_override", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_gravity_override(ulong rigidBodyHandle, out RbfxVector3 gravityOverride);

    /// <summary>
    /// This is the address form of the gravity override getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_gravity_override", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_gravity_override(ulong rigidBodyHandle, nint gravityOverride);

    /// <summary>
    /// The kinematic flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_kinematic", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_kinematic(ulong rigidBodyHandle, out int raw);

    /// <summary>
    /// This is the address form of the kinematic getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_kinematic", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_kinematic(ulong rigidBodyHandle, nint raw);

    /// <summary>
    /// The impulse comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_impulse(ulong rigidBodyHandle, out float impulse);

    /// <summary>
    /// This is the address form of the last impulse getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_impulse", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_impulse(ulong rigidBodyHandle, nint impulse);

    /// <summary>
    /// The kind comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_kind", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_kind(ulong rigidBodyHandle, out int eventKind);

    /// <summary>
    /// This is the address form of the last kind getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_kind", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_kind(ulong rigidBodyHandle, nint eventKind);

    /// <summary>
    /// The normal comes back as three separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_normal", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_normal(ulong rigidBodyHandle, out float x, out float y, out float z);

    /// <summary>
    /// This takes three addresses, one for each component.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_normal", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_normal(ulong rigidBodyHandle, nint x, nint y, nint z);

    /// <summary>
    /// The other body's handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_other_body_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_other_body_handle(ulong rigidBodyHandle, out ulong otherBodyHandle);

    /// <summary>
    /// This is the address form of the other body getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_other_body_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_other_body_handle(ulong rigidBodyHandle, nint otherBodyHandle);

    /// <summary>
    /// The point comes back as three separate floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_point(ulong rigidBodyHandle, out float x, out float y, out float z);

    /// <summary>
    /// This takes three addresses, one for each component.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_contact_event_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_contact_event_point(ulong rigidBodyHandle, nint x, nint y, nint z);

    /// <summary>
    /// The last sleep and wake reason codes come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_sleep_transition_reason", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_sleep_transition_reason(ulong rigidBodyHandle, out int lastSleepReasonCode, out int lastWakeReasonCode);

    /// <summary>
    /// This is the address form of the reason getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_last_sleep_transition_reason", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_last_sleep_transition_reason(ulong rigidBodyHandle, nint lastSleepReasonCode, nint lastWakeReasonCode);

    /// <summary>
    /// The damping comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_damping(ulong rigidBodyHandle, out float linearDamping);

    /// <summary>
    /// This is the address form of the linear damping getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_damping(ulong rigidBodyHandle, nint linearDamping);

    /// <summary>
    /// The factor comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_factor(ulong rigidBodyHandle, out RbfxVector3 linearFactor);

    /// <summary>
    /// This is the address form of the linear factor getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_factor(ulong rigidBodyHandle, nint linearFactor);

    /// <summary>
    /// The threshold comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_rest_threshold(ulong rigidBodyHandle, out float threshold);

    /// <summary>
    /// This is the address form of the linear threshold getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_rest_threshold(ulong rigidBodyHandle, nint threshold);

    /// <summary>
    /// Here the address overload comes first; the out form follows.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_velocity(ulong rigidBodyHandle, nint outVelocity);

    /// <summary>
    /// The velocity comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_linear_velocity(ulong rigidBodyHandle, out RbfxVector3 outVelocity);

    /// <summary>
    /// The mass comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_mass", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_mass(ulong rigidBodyHandle, out float mass);

    /// <summary>
    /// This is the address form of the mass getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_mass", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_mass(ulong rigidBodyHandle, nint mass);

    /// <summary>
    /// The position comes back as a vector.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_position(ulong rigidBodyHandle, out RbfxVector3 position);

    /// <summary>
    /// This is the address form of the position getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_position(ulong rigidBodyHandle, nint position);

    /// <summary>
    /// The restitution comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_restitution", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_restitution(ulong rigidBodyHandle, out float restitution);

    /// <summary>
    /// This is the address form of the restitution getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_restitution", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_restitution(ulong rigidBodyHandle, nint restitution);

    /// <summary>
    /// The friction comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_rolling_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_rolling_friction(ulong rigidBodyHandle, out float rollingFriction);

    /// <summary>
    /// This is the address form of the rolling friction getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_rolling_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_rolling_friction(ulong rigidBodyHandle, nint rollingFriction);

    /// <summary>
    /// The quaternion is returned by value, so there is no status code to check.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_rotation", CallingConvention = CallingConvention.Cdecl)]
    private static extern RbfxQuaternion rbfx_rigidbody_get_rotation(ulong rigidBodyHandle);

    /// <summary>
    /// pointer is a caller buffer sized for maxShapes entries.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_shapes", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_shapes(ulong rigidBodyHandle, nint pointer, int maxShapes);

    /// <summary>
    /// Two generations and two cleared counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot(ulong rigidBodyHandle, out int outTransitionResetGeneration, out int outReasonResetGeneration, out int outLastClearedSleepTransitionCount, out int outLastClearedWakeTransitionCount);

    /// <summary>
    /// Two reason codes and two init flags come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta(ulong rigidBodyHandle, out int outLastClearedSleepReasonCode, out int outLastClearedWakeReasonCode, out int outTransitionSnapshotInitialized, out int outReasonSnapshotInitialized);

    /// <summary>
    /// The sleep and wake counts come back together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_sleep_transition_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_sleep_transition_diagnostics(ulong rigidBodyHandle, out int sleepTransitionCount, out int wakeTransitionCount);

    /// <summary>
    /// This is the address form of the transition getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_sleep_transition_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_sleep_transition_diagnostics(ulong rigidBodyHandle, nint sleepTransitionCount, nint wakeTransitionCount);

    /// <summary>
    /// The friction comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_spinning_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_spinning_friction(ulong rigidBodyHandle, out float spinningFriction);

    /// <summary>
    /// This is the address form of the spinning friction getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_spinning_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_spinning_friction(ulong rigidBodyHandle, nint spinningFriction);

    /// <summary>
    /// The trigger flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_trigger", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_trigger(ulong rigidBodyHandle, out int marshaledTrigger);

    /// <summary>
    /// This is the address form of the trigger getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_trigger", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_trigger(ulong rigidBodyHandle, nint marshaledTrigger);

    /// <summary>
    /// The gravity flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_use_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_use_gravity(ulong rigidBodyHandle, out int raw);

    /// <summary>
    /// This is the address form of the use-gravity getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_use_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_get_use_gravity(ulong rigidBodyHandle, nint raw);

    /// <summary>
    /// The point goes as three floats and the vector is returned by value, so there is no status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_get_velocity_at_point", CallingConvention = CallingConvention.Cdecl)]
    private static extern RbfxVector3 rbfx_rigidbody_get_velocity_at_point(ulong rigidBodyHandle, float worldX, float worldY, float worldZ);

    /// <summary>
    /// This returns a four-byte BOOL.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_remove_shape", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_rigidbody_remove_shape(ulong rigidBodyHandle, ulong shapeHandle);

    /// <summary>
    /// This takes the body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_reset_forces", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_reset_forces(ulong rigidBodyHandle);

    /// <summary>
    /// This takes the body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_reset_last_sleep_transition_reason", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_reset_last_sleep_transition_reason(ulong rigidBodyHandle);

    /// <summary>
    /// This takes the body handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_reset_sleep_transition_diagnostics", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_reset_sleep_transition_diagnostics(ulong rigidBodyHandle);

    /// <summary>
    /// The damping is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_angular_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_angular_damping(ulong rigidBodyHandle, float angularDamping);

    /// <summary>
    /// The factor vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_angular_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_angular_factor(ulong rigidBodyHandle, RbfxVector3 angularFactor);

    /// <summary>
    /// The threshold is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_angular_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_angular_rest_threshold(ulong rigidBodyHandle, float threshold);

    /// <summary>
    /// The angular velocity is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_angular_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_angular_velocity(ulong rigidBodyHandle, RbfxVector3 angularVelocity);

    /// <summary>
    /// The friction vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_anisotropic_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_anisotropic_friction(ulong rigidBodyHandle, RbfxVector3 anisotropicFriction);

    /// <summary>
    /// The mode is a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_ccd_enabled_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_ccd_enabled_mode(ulong rigidBodyHandle, int ccdEnabledMode);

    /// <summary>
    /// The reason code is a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_ccd_enabled_reason_code", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_ccd_enabled_reason_code(ulong rigidBodyHandle, int ccdEnabledReasonCode);

    /// <summary>
    /// The threshold is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_ccd_motion_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_ccd_motion_threshold(ulong rigidBodyHandle, float ccdMotionThreshold);

    /// <summary>
    /// The radius is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_ccd_radius", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_ccd_radius(ulong rigidBodyHandle, float ccdRadius);

    /// <summary>
    /// The mode is a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_collision_event_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_collision_event_mode(ulong rigidBodyHandle, int collisionEventMode);

    /// <summary>
    /// The layer is a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_collision_layer", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_collision_layer(ulong rigidBodyHandle, uint layer);

    /// <summary>
    /// The mask is a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_collision_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_collision_mask(ulong rigidBodyHandle, uint mask);

    /// <summary>
    /// The damping is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_contact_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_contact_damping(ulong rigidBodyHandle, float contactDamping);

    /// <summary>
    /// This returns a four-byte BOOL rather than an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_contact_event_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_rigidbody_set_contact_event_mode(ulong rigidBodyHandle, int mode);

    /// <summary>
    /// The threshold is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_contact_processing_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_contact_processing_threshold(ulong rigidBodyHandle, float contactProcessingThreshold);

    /// <summary>
    /// The stiffness is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_contact_stiffness", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_contact_stiffness(ulong rigidBodyHandle, float contactStiffness);

    /// <summary>
    /// The time is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_deactivation_time", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_deactivation_time(ulong rigidBodyHandle, float deactivationTime);

    /// <summary>
    /// The friction is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_friction(ulong rigidBodyHandle, float friction);

    /// <summary>
    /// The override vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_gravity_override", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_gravity_override(ulong rigidBodyHandle, RbfxVector3 gravityOverride);

    /// <summary>
    /// The kinematic flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_kinematic", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_kinematic(ulong rigidBodyHandle, int isKinematic);

    /// <summary>
    /// The damping is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_linear_damping", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_linear_damping(ulong rigidBodyHandle, float linearDamping);

    /// <summary>
    /// The factor vector is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_linear_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_linear_factor(ulong rigidBodyHandle, RbfxVector3 linearFactor);

    /// <summary>
    /// The threshold is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_linear_rest_threshold", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_linear_rest_threshold(ulong rigidBodyHandle, float threshold);

    /// <summary>
    /// The velocity is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_linear_velocity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_linear_velocity(ulong rigidBodyHandle, RbfxVector3 velocity);

    /// <summary>
    /// The mass is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_mass", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_mass(ulong rigidBodyHandle, float mass);

    /// <summary>
    /// The restitution is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_restitution", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_restitution(ulong rigidBodyHandle, float restitution);

    /// <summary>
    /// The friction is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_rolling_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_rolling_friction(ulong rigidBodyHandle, float rollingFriction);

    /// <summary>
    /// The friction is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_spinning_friction", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_spinning_friction(ulong rigidBodyHandle, float spinningFriction);

    /// <summary>
    /// The trigger flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_trigger", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_trigger(ulong rigidBodyHandle, int isTrigger);

    /// <summary>
    /// The gravity flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_set_use_gravity", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_rigidbody_set_use_gravity(ulong rigidBodyHandle, int useGravity);

    /// <summary>
    /// The offset goes as three floats, and a four-byte BOOL comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_rigidbody_shape_set_offset", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool rbfx_rigidbody_shape_set_offset(ulong rigidBodyHandle, ulong shapeHandle, float offsetX, float offsetY, float offsetZ);

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_save_visual_proof", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_save_visual_proof();

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_clear_runtime", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_clear_runtime();

    /// <summary>
    /// The name is marshaled to UTF-8, and one node handle comes back.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_find_node_by_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_find_node_by_name([MarshalAs(UnmanagedType.LPUTF8Str)] string nodeName, out ulong nodeHandle);

    /// <summary>
    /// The index picks among same-named nodes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_find_node_by_name_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_find_node_by_name_at([MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint index, out ulong nodeHandle);

    /// <summary>
    /// The count bounds the index for find_node_by_name_at.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_find_node_count_by_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_find_node_count_by_name([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out uint count);

    /// <summary>
    /// count goes by reference, carrying the capacity in and the value the native side wrote back
    /// out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_find_nodes_by_name_prefix", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_find_nodes_by_name_prefix(ulong sceneHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string namePrefix, ulong[] nativeNodeHandles, ref uint count);

    /// <summary>
    /// The count comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_animated_model_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_animated_model_count(out uint count);

    /// <summary>
    /// The count comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_camera_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_camera_count(out uint count);

    /// <summary>
    /// The type name is marshaled to UTF-8, and the index is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_component_by_type_at", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_component_by_type_at([MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, uint index, out ulong componentHandle);

    /// <summary>
    /// The count bounds the by-type index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_component_count_by_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_component_count_by_type([MarshalAs(UnmanagedType.LPUTF8Str)] string typeName, out uint count);

    /// <summary>
    /// This counts every component in the scene.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_component_count_total", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_component_count_total(out uint count);

    /// <summary>
    /// The count comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_light_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_light_count(out uint count);

    /// <summary>
    /// The count comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_node_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_node_count(out uint count);

    /// <summary>
    /// The count bounds the root child index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_root_child_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_root_child_count(out uint count);

    /// <summary>
    /// The index is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_root_child_handle_by_index", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_root_child_handle_by_index(uint index, out ulong nodeHandle);

    /// <summary>
    /// The scene state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_runtime_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_runtime_state_snapshot(ulong sceneHandle, out RbfxSceneRuntimeStateSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw scene snapshot export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_runtime_state_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_runtime_state_snapshot_raw(ulong sceneHandle, nint outValue);

    /// <summary>
    /// The count comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_static_model_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_static_model_count(out uint count);

    /// <summary>
    /// The stats come back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_stats", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_stats(out RbfxSceneStats stats);

    /// <summary>
    /// This is the address form of the stats getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_stats", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_stats(nint stats);

    /// <summary>
    /// This returns six counts separately rather than as a struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_stats_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_stats_snapshot(ulong sceneHandle, out uint nodeCount, out uint componentCount, out uint staticModelCount, out uint lightCount, out uint animatedModelCount, out uint rigidbodyCount);

    /// <summary>
    /// The time scale comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_time_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_time_scale(out float outTimeScale);

    /// <summary>
    /// The flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_get_update_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_get_update_enabled(out int outEnabled);

    /// <summary>
    /// The path is marshaled to UTF-8 and named as an absolute path.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_load_xml", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_load_xml([MarshalAs(UnmanagedType.LPUTF8Str)] string absolutePath);

    /// <summary>
    /// This returns the hit node, position and distance through outs.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_raycast", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_raycast(RbfxVector3 origin, RbfxVector3 direction, float maxDistance, out ulong hitNodeHandle, out RbfxVector3 hitPosition, out float hitDistance);

    /// <summary>
    /// This is the address form of the raycast.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_raycast", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_raycast(RbfxVector3 origin, RbfxVector3 direction, float maxDistance, nint hitNodeHandle, nint hitPosition, nint hitDistance);

    /// <summary>
    /// The path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_save_xml", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_save_xml([MarshalAs(UnmanagedType.LPUTF8Str)] string absolutePath);

    /// <summary>
    /// The time scale is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_set_time_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_set_time_scale(float timeScale);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_scene_set_update_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_scene_set_update_enabled(int enabled);

    /// <summary>
    /// The rectangle and scale factor are passed as floats.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_set_external_view_rect", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_set_external_view_rect(float x, float y, float width, float height, float scaleFactor);

    /// <summary>
    /// This adds the source window's width and height to the plain rect call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_set_external_view_rect_ex", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_set_external_view_rect_ex(float x, float y, float width, float height, float scaleFactor, float sourceWindowWidth, float sourceWindowHeight);

    /// <summary>
    /// This takes a camera node handle.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_set_main_camera", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_set_main_camera(ulong cameraNodeHandle);

    /// <summary>
    /// This takes no arguments.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_shutdown", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_shutdown();

    /// <summary>
    /// The attenuation comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_attenuation", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_attenuation(ulong componentHandle, out float outAttenuation);

    /// <summary>
    /// The far distance comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_far_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_far_distance(ulong componentHandle, out float outFarDistance);

    /// <summary>
    /// This is the address form of the far distance getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_far_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_far_distance(ulong componentHandle, nint outFarDistance);

    /// <summary>
    /// The inner angle comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_inner_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_inner_angle(ulong componentHandle, out float outInnerAngle);

    /// <summary>
    /// This is the address form of the inner angle getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_inner_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_inner_angle(ulong componentHandle, nint outInnerAngle);

    /// <summary>
    /// The near distance comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_near_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_near_distance(ulong componentHandle, out float outNearDistance);

    /// <summary>
    /// This is the address form of the near distance getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_near_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_near_distance(ulong componentHandle, nint outNearDistance);

    /// <summary>
    /// The outer angle comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_outer_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_outer_angle(ulong componentHandle, out float outOuterAngle);

    /// <summary>
    /// This is the address form of the outer angle getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_outer_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_outer_angle(ulong componentHandle, nint outOuterAngle);

    /// <summary>
    /// The rolloff comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_rolloff_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_rolloff_factor(ulong componentHandle, out float outRolloffFactor);

    /// <summary>
    /// This is the address form of the rolloff getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_get_rolloff_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_get_rolloff_factor(ulong componentHandle, nint outRolloffFactor);

    /// <summary>
    /// The far distance is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_set_far_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_set_far_distance(ulong componentHandle, float farDistance);

    /// <summary>
    /// The inner angle is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_set_inner_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_set_inner_angle(ulong componentHandle, float innerAngle);

    /// <summary>
    /// The near distance is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_set_near_distance", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_set_near_distance(ulong componentHandle, float nearDistance);

    /// <summary>
    /// The outer angle is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_set_outer_angle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_set_outer_angle(ulong componentHandle, float outerAngle);

    /// <summary>
    /// The rolloff is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_3d_set_rolloff_factor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_3d_set_rolloff_factor(ulong componentHandle, float rolloffFactor);

    /// <summary>
    /// The mode comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_auto_remove_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_auto_remove_mode(ulong componentHandle, out int outAutoRemoveMode);

    /// <summary>
    /// This is the address form of the auto-remove getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_auto_remove_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_auto_remove_mode(ulong componentHandle, nint outAutoRemoveMode);

    /// <summary>
    /// The frequency comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_frequency", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_frequency(ulong componentHandle, out float outFrequency);

    /// <summary>
    /// This is the address form of the frequency getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_frequency", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_frequency(ulong componentHandle, nint outFrequency);

    /// <summary>
    /// The gain comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_gain", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_gain(ulong componentHandle, out float outGain);

    /// <summary>
    /// This is the address form of the gain getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_gain", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_gain(ulong componentHandle, nint outGain);

    /// <summary>
    /// The panning comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_panning", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_panning(ulong componentHandle, out float outPanning);

    /// <summary>
    /// This is the address form of the panning getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_panning", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_panning(ulong componentHandle, nint outPanning);

    /// <summary>
    /// The playback state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_playback_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_playback_snapshot(ulong soundSourceHandle, out RbfxSoundPlaybackSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw playback export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_playback_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_playback_snapshot_raw(ulong soundSourceHandle, nint outValue);

    /// <summary>
    /// The parameter is named inout but marshaled as out only, so no value goes in.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_sound_looped", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_sound_looped(ulong componentHandle, out int inout);

    /// <summary>
    /// The type text fills a pinned byte[] whose length goes as a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_sound_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_sound_type(ulong componentHandle, byte[] buf, int bufLength);

    /// <summary>
    /// Here the address overload comes first.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_time_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_time_position(ulong componentHandle, nint outTimePosition);

    /// <summary>
    /// The time position comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_get_time_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_get_time_position(ulong componentHandle, out float outTimePosition);

    /// <summary>
    /// The flag is a uint marshaled as out only, despite the name.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_is_playing", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_is_playing(ulong componentHandle, out uint inout);

    /// <summary>
    /// The sound path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_play_sound", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_play_sound(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string soundPath);

    /// <summary>
    /// The mode is a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_auto_remove_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_auto_remove_mode(ulong componentHandle, int autoRemoveMode);

    /// <summary>
    /// The frequency is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_frequency", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_frequency(ulong componentHandle, float frequency);

    /// <summary>
    /// The gain is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_gain", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_gain(ulong componentHandle, float gain);

    /// <summary>
    /// The panning is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_panning", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_panning(ulong componentHandle, float panning);

    /// <summary>
    /// The looped flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_sound_looped", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_sound_looped(ulong componentHandle, int looped);

    /// <summary>
    /// The type string is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_set_sound_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_set_sound_type(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string typeStr);

    /// <summary>
    /// This takes the component handle only.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_sound_source_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_sound_source_stop(ulong componentHandle);

    /// <summary>
    /// The cast flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_cast_shadows(ulong componentHandle, out int raw);

    /// <summary>
    /// This is the _raw static cast-shadow export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_cast_shadows_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_cast_shadows_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The count bounds the geometry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_geometry_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_geometry_count(ulong componentHandle, out uint count);

    /// <summary>
    /// This is the _raw static geometry count export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_geometry_count_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_geometry_count_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The handle written to h is what the geometry data calls take.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_geometry_data_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_geometry_data_handle(ulong componentHandle, uint geometryIndex, out ulong h);

    /// <summary>
    /// The LOD bias comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_lod_bias(ulong componentHandle, out float lodBias);

    /// <summary>
    /// The material handle is looked up per geometry slot.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_material_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_material_handle(ulong componentHandle, uint geometryIndex, out ulong materialHandle);

    /// <summary>
    /// This is the _raw static material handle export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_material_handle_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_material_handle_raw(ulong componentHandle, uint geometryIndex, nint outValue);

    /// <summary>
    /// This uses the buffer, capacity and required-length pattern.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_material_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_material_path(ulong componentHandle, uint geometryIndex, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// This uses the same pattern without a geometry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_model_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_model_path(ulong componentHandle, nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen);

    /// <summary>
    /// The flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_occludee", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_occludee(ulong componentHandle, out int raw);

    /// <summary>
    /// The flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_occluder", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_occluder(ulong componentHandle, out int raw);

    /// <summary>
    /// This takes a caller buffer with a signed capacity plus an out struct, like the animated
    /// model snapshot.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_state_snapshot(ulong componentHandle, nint ptr, int capacity, out RbfxStaticModelStateSnapshotNative native);

    /// <summary>
    /// The view mask comes back as a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_view_mask(ulong componentHandle, out uint viewMask);

    /// <summary>
    /// This is the _raw static view mask export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_get_view_mask_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_get_view_mask_raw(ulong componentHandle, nint outValue);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_cast_shadows", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_cast_shadows(ulong componentHandle, int castShadows);

    /// <summary>
    /// The LOD bias is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_lod_bias", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_lod_bias(ulong componentHandle, float lodBias);

    /// <summary>
    /// The two parallel pinned arrays are read together up to materialCount.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_material_batch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_material_batch(ulong componentHandle, ulong[] handlesArray, uint[] indicesArray, uint materialCount);

    /// <summary>
    /// The colour goes as four floats for the whole model, with no geometry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_material_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_material_color(ulong componentHandle, float r, float g, float b, float a);

    /// <summary>
    /// Unlike the animated model setter, this takes no geometry index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_material_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_material_handle(ulong componentHandle, ulong materialHandle);

    /// <summary>
    /// The path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_material_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_material_path(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string materialPath);

    /// <summary>
    /// The path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_model_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_model_path(ulong componentHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_occludee", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_occludee(ulong componentHandle, int enable);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_occluder", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_occluder(ulong componentHandle, int enable);

    /// <summary>
    /// The mask is a uint.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_static_model_set_view_mask", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_static_model_set_view_mask(ulong componentHandle, uint viewMask);

    /// <summary>
    /// The delta is a double, the only double argument in this list.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_tick", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_tick(double deltaSeconds);

    /// <summary>
    /// The colour comes back as four components.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_ambient_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_ambient_color(ulong zoneHandle, out RbfxVector4 outColor);

    /// <summary>
    /// This is the _raw ambient colour export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_ambient_color_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_ambient_color_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The gradient flag comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_ambient_gradient", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_ambient_gradient(ulong zoneHandle, out int outEnable);

    /// <summary>
    /// This is the _raw gradient export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_ambient_gradient_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_ambient_gradient_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The fog colour comes back as four components.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_color(ulong zoneHandle, out RbfxVector4 outColor);

    /// <summary>
    /// This is the _raw fog colour export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_color_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_color_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The fog end comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_end", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_end(ulong zoneHandle, out float outEnd);

    /// <summary>
    /// This is the _raw fog end export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_end_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_end_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The fog height comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_height(ulong zoneHandle, out float outHeight);

    /// <summary>
    /// This is the _raw fog height export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_height_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_height_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The height scale comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_height_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_height_scale(ulong zoneHandle, out float outScale);

    /// <summary>
    /// This is the _raw height scale export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_height_scale_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_height_scale_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The fog start comes back as a float.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_start", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_start(ulong zoneHandle, out float outStart);

    /// <summary>
    /// This is the _raw fog start export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_fog_start_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_fog_start_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The override flag comes back as a raw int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_override_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_override_enabled(ulong zoneHandle, out int raw);

    /// <summary>
    /// The source zone handle comes back through the out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_override_source_zone_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_override_source_zone_handle(ulong zoneHandle, out ulong sourceZoneHandle);

    /// <summary>
    /// The priority comes back as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_priority", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_priority(ulong zoneHandle, out int outPriority);

    /// <summary>
    /// This is the _raw priority export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_priority_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_priority_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The zone state comes back as one struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_state_snapshot", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_state_snapshot(ulong zoneHandle, out RbfxZoneStateSnapshotNative snapshot);

    /// <summary>
    /// This is the _raw zone snapshot export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_state_snapshot_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_state_snapshot_raw(ulong zoneHandle, nint outValue);

    /// <summary>
    /// The path fills a pinned byte[] whose length goes as a signed int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_zone_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_zone_texture_path(ulong zoneHandle, byte[] outPathBuf, int outPathLen);

    /// <summary>
    /// The _raw form takes the buffer as an address plus the same int length.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_get_zone_texture_path_raw", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_get_zone_texture_path_raw(ulong zoneHandle, nint outValue, int outPathLen);

    /// <summary>
    /// The ambient colour is passed as four components.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_ambient_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_ambient_color(ulong zoneHandle, RbfxVector4 color);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_ambient_gradient", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_ambient_gradient(ulong zoneHandle, int enable);

    /// <summary>
    /// The box goes as two vectors by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_bounding_box", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_bounding_box(ulong zoneHandle, RbfxVector3 min, RbfxVector3 max);

    /// <summary>
    /// The fog colour is passed as four components.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_fog_color", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_fog_color(ulong zoneHandle, RbfxVector4 color);

    /// <summary>
    /// The fog end is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_fog_end", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_fog_end(ulong zoneHandle, float end);

    /// <summary>
    /// The fog height is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_fog_height", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_fog_height(ulong zoneHandle, float height);

    /// <summary>
    /// The height scale is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_fog_height_scale", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_fog_height_scale(ulong zoneHandle, float scale);

    /// <summary>
    /// The fog start is passed by value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_fog_start", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_fog_start(ulong zoneHandle, float start);

    /// <summary>
    /// The flag is passed as an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_override_enabled", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_override_enabled(ulong zoneHandle, int enabled);

    /// <summary>
    /// This takes the target zone first and the source zone second.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_override_source_zone_handle", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_override_source_zone_handle(ulong zoneHandle, ulong sourceZoneHandle);

    /// <summary>
    /// The priority is an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_priority", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_priority(ulong zoneHandle, int priority);

    /// <summary>
    /// The path is marshaled to UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "rbfx_zone_set_zone_texture_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_zone_set_zone_texture_path(ulong zoneHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
}
